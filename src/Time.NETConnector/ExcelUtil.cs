/*
 * Converts a binary .xls workbook to .xlsx. ExcelDataReader reads the rows, and EPPlus
 * (OfficeOpenXml) writes each cell's value into a new package saved under the temp folder.
 */
using System;
using System.IO;
using System.Text;
using ExcelDataReader;
using OfficeOpenXml;

namespace Time.NETConnector
{
    public class ExcelUtil
    {
        /**
         * Copies the first sheet of an .xls file into a new .xlsx file in the temp folder and returns the path of the copy.
         */
        public static string ConvertXlsToXlsx(string path)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // A new GUID in the name keeps repeated conversions of the same file apart; for
            // example, Race.xls gives Race-<32 hex digits>.xlsx.
            string xlsxPath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(path) + "-" + Guid.NewGuid().ToString("N") + ".xlsx");

            using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read))
            using (IExcelDataReader reader = ExcelReaderFactory.CreateBinaryReader(stream))
            using (ExcelPackage package = new ExcelPackage())
            {
                ExcelWorksheet worksheet = package.Workbook.Worksheets.Add(reader.Name ?? "Sheet1");
                int row = 1;
                while (reader.Read())
                {
                    for (int col = 0; col < reader.FieldCount; col++)
                    {
                        // Reader columns start at 0 and EPPlus cells start at 1, so reader column
                        // 0 goes to column A.
                        worksheet.Cells[row, col + 1].Value = reader.GetValue(col);
                    }
                    row++;
                }
                package.SaveAs(new FileInfo(xlsxPath));
            }
            return xlsxPath;
        }
    }
}
