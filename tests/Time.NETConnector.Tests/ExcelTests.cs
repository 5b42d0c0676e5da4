/*
 * Checks that converting an .xls workbook to .xlsx keeps the sheet name and its text and numeric
 * cells. It also checks that the new file goes directly into the temp folder and that an existing
 * .xlsx beside the source is left alone. The source is built with NPOI's HSSF and the result is
 * read back with EPPlus.
 */
using System;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using OfficeOpenXml;
using Xunit;

namespace Time.NETConnector.Tests
{
    public class ExcelTests
    {
        [Fact]
        public void AnXlsSheetIsCopiedIntoANewXlsxFileInTheTempFolder()
        {
            // A fresh folder for each run keeps the source and the neighbouring .xlsx apart from
            // other runs.
            string folder = Path.Combine(Path.GetTempPath(), "xls-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string xls = Path.Combine(folder, "competitors.xls");
            HSSFWorkbook workbook = new HSSFWorkbook();
            ISheet sheet = workbook.CreateSheet("Startlist");
            sheet.CreateRow(0).CreateCell(0).SetCellValue("Start Number");
            sheet.GetRow(0).CreateCell(1).SetCellValue("Last Name");
            sheet.CreateRow(1).CreateCell(0).SetCellValue(7);
            sheet.GetRow(1).CreateCell(1).SetCellValue("Müller");
            using (FileStream stream = File.Create(xls))
            {
                workbook.Write(stream);
            }
            // This file has the source's base name with .xlsx. Its content is unchanged
            // afterwards, which shows the conversion wrote somewhere else.
            string earlierExport = Path.Combine(folder, "competitors.xlsx");
            File.WriteAllText(earlierExport, "earlier export");

            string xlsx = ExcelUtil.ConvertXlsToXlsx(xls);
            // GetTempPath ends with a separator and GetDirectoryName does not, hence the trim.
            Assert.Equal(Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar), Path.GetDirectoryName(xlsx));
            Assert.Equal("earlier export", File.ReadAllText(earlierExport));
            using (ExcelPackage package = new ExcelPackage(new FileInfo(xlsx)))
            {
                ExcelWorksheet worksheet = package.Workbook.Worksheets["Startlist"];
                // EPPlus cells are 1-based, so [2, 1] is NPOI's row 1, cell 0, and the number 7
                // reads back as the text "7".
                Assert.Equal("Start Number", worksheet.Cells[1, 1].Text);
                Assert.Equal("7", worksheet.Cells[2, 1].Text);
                Assert.Equal("Müller", worksheet.Cells[2, 2].Text);
            }
            Directory.Delete(folder, true);
            File.Delete(xlsx);
        }
    }
}
