/*
 * Imports competitors from the first worksheet of an Excel file into a DataTable shown in a
 * DataGrid, in which row 0 holds the field label chosen for each column and every later row holds
 * cell text. LoadedCommand must run first: it builds Data, fills the header row from the labels
 * stored in the registry by the last import or, if none are stored, from the event's field labels
 * in order, and then wires the grid events. Releasing the left mouse button over the grid opens a
 * context menu whose items assign, move or clear labels in row 0. Saving checks required fields,
 * turns each data row into a CompetitorDto keyed by field id, drops empty ones, raises
 * OnCompetitorsAdded, stores the header row in the registry and switches back to the competitor
 * view.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Daldemex.TimingUC.Utils;
using MaterialDesignThemes.Wpf;
using OfficeOpenXml;
using Time.NETConnector;
using Time.NETConnector.Dto;
using TimeNetConnector.Util;

namespace TimeNetConnector.ViewModels
{
    public class CompetitorImportViewModel : BaseViewModel
    {
        /// <summary>
        /// Handlers receive _competitors itself, the same list instance on every save, which is
        /// cleared at the start of the next save.
        /// </summary>
        public delegate void CompetitorsAdded(IList<CompetitorDto> competitors);
        /// <summary>
        /// A column carrying this label fills CompetitorDto.StartNumber instead of UserData.
        /// </summary>
        private const string _STARTNUMBER = "Start Number";
        private const string _FNAME = "First Name";
        private const string _LNAME = "Last Name";
        /// <summary>
        /// Key into each field's View dictionary that gives the label shown in the menu and matched
        /// against row 0.
        /// </summary>
        private const string _LABEL = "label";
        /// <summary>
        /// Combined labels for one column holding both names. They are not event fields, but every
        /// heading check accepts them and saving splits them into the First Name and Last Name
        /// fields.
        /// </summary>
        private const string _LNAME_FNAME = "Lastname Firstname";
        private const string _FNAME_LNAME = "Firstname Lastname";

        /// <summary>
        /// Maps each registration field to its required flag. The constructor stores the caller's
        /// dictionary as is, so EventChanged clears and refills that same object.
        /// </summary>
        private readonly IDictionary<RegistrationFieldDto, bool> _eventColumns;
        public bool PopupEnabled { get => _popupEnabled; set { _popupEnabled = value; RaisePropertyChangedEvent(nameof(PopupEnabled)); } }
        public string PopupText { get => _popupText; set { _popupText = value; RaisePropertyChangedEvent(nameof(PopupText)); } }
        public Visibility ButtonsVisibility { get => _buttonsVisibility; set { _buttonsVisibility = value; RaisePropertyChangedEvent(nameof(ButtonsVisibility)); } }
        public Visibility LoadingVisibility { get => _loadingVisibility; set { _loadingVisibility = value; RaisePropertyChangedEvent(nameof(LoadingVisibility)); } }
        public PackIconKind PopupInfoIcon { get => _popupInfoIcon; set { _popupInfoIcon = value; RaisePropertyChangedEvent(nameof(PopupInfoIcon)); } }
        public ICommand Loaded { get; set; }
        public ICommand SaveCompetitors { get; set; }
        public ICommand ReturnWithoutSave { get; set; }

        private bool _popupEnabled;
        private string _popupText;
        private Visibility _buttonsVisibility;
        private Visibility _loadingVisibility;
        private PackIconKind _popupInfoIcon;

        /// <summary>
        /// Row 0 holds label strings, with "" meaning unassigned. Columns are named "Column 1",
        /// "Column 2" and so on, in worksheet order.
        /// </summary>
        public DataTable Data { get; set; }

        /// <summary>
        /// Set in LoadedCommand. The menu and key handlers read its CurrentColumn and
        /// SelectedIndex.
        /// </summary>
        private DataGrid _grid = default;
        private readonly IList<CompetitorDto> _competitors;
        private string _path;
        private readonly ContextMenu _contextMenu;
        /// <summary>
        /// Both are built by InitializeDialog in the constructor.
        /// </summary>
        private Border _dialog;
        private TextBlock _textBlock;
        private readonly INotificationHandler _notificationHandler;

        public event CompetitorsAdded OnCompetitorsAdded;
        public CompetitorImportViewModel(IDictionary<RegistrationFieldDto, bool> columns, string filepath, INotificationHandler uiNotificationHandler)
        {
            InitializeDialog();
            _contextMenu = new ContextMenu();
            _eventColumns = columns;
            _competitors = new List<CompetitorDto>();

            Loaded = new BaseCommand(LoadedCommand);
            SaveCompetitors = new BaseCommand(SaveCompetitorsCommand);
            ReturnWithoutSave = new BaseCommand(ReturnWithoutSaveCommand);
            _path = filepath;
            _notificationHandler = uiNotificationHandler;
        }

        /// <summary>
        /// Rebuilds the field map from the new event, taking each required flag from
        /// Validation.Required. It then blanks row-0 labels that no longer match a field, so Data
        /// must already hold its header row. Dispatcher.Invoke runs the menu rebuild on the UI
        /// thread, where the ContextMenu was created.
        /// </summary>
        public override void EventChanged(SportEventDetailDto dto)
        {
            _eventColumns.Clear();
            foreach (var column in dto.CompetitorData.Data)
            {
                _eventColumns.Add(column, column.Validation.Required);
            }
            RemoveInvalidColumnHeadings();
            Application.Current.Dispatcher.Invoke(() =>
            {
                InitializeContextMenu();
            });
        }

        /// <summary>
        /// A header cell is kept if it is a combined name label or equals a current field label;
        /// otherwise it becomes "". For example, "Club" is blanked when the new event has no Club
        /// field.
        /// </summary>
        private void RemoveInvalidColumnHeadings()
        {
            for (int i = 0; i < Data.Columns.Count; i++)
            {
                bool match = (string)Data.Rows[0][i] == _LNAME_FNAME || (string)Data.Rows[0][i] == _FNAME_LNAME;
                foreach (var field in _eventColumns)
                {
                    if (field.Key.View[_LABEL] == (string)Data.Rows[0][i])
                    {
                        match = true;
                        break;
                    }
                }
                if (!match)
                {
                    Data.Rows[0][i] = "";
                }
            }
        }

        /// <summary>
        /// Clears and refills the menu in a fixed order: Unassigned, a separator, the two combined
        /// name labels, then one item per field in dictionary order. Required fields get a red
        /// background at 25% opacity, which the save notification refers to. Only the item Header
        /// is used when an item is clicked.
        /// </summary>
        private void InitializeContextMenu()
        {
            _contextMenu.Items.Clear();
            MenuItem unassigned = new MenuItem() { Header = "Unassigned" };
            unassigned.Click += Unassign;

            MenuItem lnameFname = new MenuItem() { Header = _LNAME_FNAME };
            lnameFname.Click += MoveColumnHeading;
            MenuItem fnameLname = new MenuItem() { Header = _FNAME_LNAME };
            fnameLname.Click += MoveColumnHeading;

            _contextMenu.Items.Add(unassigned);
            _contextMenu.Items.Add(new Separator());
            _contextMenu.Items.Add(lnameFname);
            _contextMenu.Items.Add(fnameLname);

            foreach (var col in _eventColumns)
            {
                MenuItem item = new MenuItem() { Header = col.Key.View[_LABEL] };
                item.Click += MoveColumnHeading;
                item.IsChecked = true;
                item.Tag = col.Key.Id;
                if (col.Value)
                {
                    SolidColorBrush brush = new SolidColorBrush(Colors.Red)
                    {
                        Opacity = 0.25
                    };
                    item.Background = brush;
                }
                _contextMenu.Items.Add(item);
            }
        }

        /// <summary>
        /// Stored headings are blanked rather than dropped if they match no current field, so they
        /// still line up with columns by position.
        /// </summary>
        private void InitializeDatatable()
        {
            List<string> previousImportHeadings = RegistryHelper.LoadRegistryListValue(RegistryHelper._REGISTRY_KEY, RegistryHelper._COL_MAPPING_REGISTRY_VALUE);
            RemoveInvalidHeadings(previousImportHeadings);

            // .xls files are converted first, because ExcelPackage reads only the xlsx format.
            // _path is then replaced by the path the converter returns.
            if (_path.EndsWith(".xls"))
            {
                _path = ExcelUtil.ConvertXlsToXlsx(_path);
            }
            try
            {
                using (var package = new ExcelPackage())
                {
                    using (var fileStream = File.OpenRead(_path))
                    {
                        package.Load(fileStream);
                    }
                    var worksheet = package.Workbook.Worksheets.First();

                    Data = new DataTable();
                    var headers = worksheet.Cells[1, 1, 1, worksheet.Dimension.End.Column];
                    // headers[1, i].Start.Column equals i, so the columns are named "Column 1" up
                    // to "Column N", with N the last used worksheet column.
                    for (var i = 1; i <= worksheet.Dimension.End.Column; i++)
                    {
                        Data.Columns.Add(string.Format("Column {0}", headers[1, i].Start.Column));
                    }

                    var headerRow = Data.NewRow();
                    // A null list means nothing is stored yet; the event's own labels are then
                    // assigned left to right.
                    if (previousImportHeadings != null)
                    {
                        PopulateStoredHeaders(previousImportHeadings, headerRow, worksheet);
                    }
                    else
                    {
                        PopulateEventHeader(headerRow, worksheet);
                    }
                    
                    Data.Rows.Add(headerRow);

                    // Worksheet row 1 is copied as a data row as well, and the user can delete it
                    // with the Delete key. Text gives each cell's formatted display text.
                    for (var row = 1; row <= worksheet.Dimension.End.Row; row++)
                    {
                        headers = worksheet.Cells[row, 1, row, worksheet.Dimension.End.Column];
                        var dataRow = Data.Rows.Add();

                        for (var col = 1; col <= worksheet.Dimension.End.Column; col++)
                        {
                            dataRow[col - 1] = headers[row, col].Text;
                        }
                    }
                }

                // Index 0, the header row, is always kept. Every other row is dropped when all its
                // cells are DBNull or whitespace, for example "", "  ". CopyToDataTable makes a
                // new table, so Data now points at a different object.
                Data = Data.Rows.Cast<DataRow>()
                      .Where((row, index) => index == 0 || !row.ItemArray.All(field => field is DBNull || string.Compare((field as string).Trim(), string.Empty) == 0))
                      .CopyToDataTable();
            }
            catch (Exception e)
            {
                // Any exception from converting, opening or reading ends up here. After the notice
                // and the view-switch request, control returns to LoadedCommand, which still
                // builds the menu and attaches the grid handlers.
                Logging.Error("Failed to open excel file: " + e.Message);
                _notificationHandler.Notify("Excel file could not be loaded. Please check the file format and/or if the file is used by another process." + Environment.NewLine + e.Message);
                this.OnViewSwitchRequested(View.COMPETITOR_IMPORT, View.COMPETITOR);
            }
        }

        /// <summary>
        /// Uses the same position-based assignment as stored headings, with the labels in
        /// dictionary enumeration order.
        /// </summary>
        private void PopulateEventHeader(DataRow row, ExcelWorksheet ws)
        {
            List<string> headings = new List<string>();
            foreach (var item in _eventColumns)
            {
                headings.Add(item.Key.View[_LABEL]);
            }
            PopulateStoredHeaders(headings, row, ws);
        }

        /// <summary>
        /// The i-th remaining heading goes to the i-th column. Columns past the end of the list get
        /// "", surplus headings are ignored, and headings that fail IsValidHeading become "".
        /// </summary>
        private void PopulateStoredHeaders(List<string> headings, DataRow row, ExcelWorksheet ws)
        {
            RemoveAmbiguousHeaders(headings);
            var previousHeadings = headings.GetEnumerator();
            var headers = ws.Cells[1, 1, 1, ws.Dimension.End.Column];
            for (var i = 1; i <= ws.Dimension.End.Column; i++)
            {
                string colLabel = string.Empty;
                if (previousHeadings.MoveNext())
                {
                    colLabel = previousHeadings.Current;
                }
                if (!string.IsNullOrEmpty(colLabel) && !IsValidHeading(colLabel))
                {
                    colLabel = string.Empty;
                }
                // Start.Column is 1-based, so subtracting 1 gives the DataTable column index.
                row[headers[1, i].Start.Column - 1] = colLabel;
            }
        }

        /// <summary>
        /// A combined label claims both the first and the last name. Any later heading that claims
        /// a part already taken is queued. RemoveAll then deletes every occurrence of the queued
        /// strings, which shifts later headings one position left. Example: ["Firstname Lastname",
        /// "Last Name", "Club"] becomes ["Firstname Lastname", "Club"], so Club moves to column 2.
        /// </summary>
        private void RemoveAmbiguousHeaders(List<string> headings)
        {
            bool fnameSet = false;
            bool lnameSet = false;
            List<string> toRemove = new List<string>();
            foreach (var it in headings)
            {
                if (it == _FNAME ||it == _FNAME_LNAME || it == _LNAME_FNAME)
                {
                    if (fnameSet)
                    {
                        toRemove.Add(it);
                    }
                    fnameSet = true;
                }
                if (it == _LNAME || it == _FNAME_LNAME || it == _LNAME_FNAME)
                {
                    if (lnameSet)
                    {
                        toRemove.Add(it);
                    }
                    lnameSet = true;
                }
            }
            headings.RemoveAll(x => toRemove.Contains(x));
        }

        /// <summary>
        /// The combined-label test sits inside the loop. With no event fields the loop never runs,
        /// so every heading, combined ones included, returns false.
        /// </summary>
        private bool IsValidHeading(string text)
        {
            foreach (var column in _eventColumns)
            {
                if (column.Key.View[_LABEL] == text || text == _LNAME_FNAME || text == _FNAME_LNAME)
                {
                    return true;
                }
            }
            return false;
        }

        private void RemoveInvalidHeadings(List<string> headings)
        {
            // Null means no mapping was stored in the registry.
            if (headings == null) { return; }

            List<string> toRemove = new List<string>();
            foreach (var heading in headings)
            {
                bool valid = heading == _LNAME_FNAME || heading == _FNAME_LNAME;
                foreach (var field in _eventColumns)
                {
                    // Empty headings are accepted, which keeps earlier blanks in place.
                    if (field.Key.View[_LABEL] == heading || heading == string.Empty)
                    {
                        valid = true;
                        break;
                    }
                }
                if (!valid)
                {
                    toRemove.Add(heading);
                }
            }
            // blanked, not removed: the headings are mapped to the columns by position
            for (int i = 0; i < headings.Count; i++)
            {
                if (toRemove.Contains(headings[i]))
                {
                    headings[i] = string.Empty;
                }
            }
        }

        /// <summary>
        /// Leaves the registry and OnCompetitorsAdded untouched.
        /// </summary>
        private void ReturnWithoutSaveCommand(object obj)
        {
            this.OnViewSwitchRequested(View.COMPETITOR_IMPORT, View.COMPETITOR);
        }

        /// <summary>
        /// The body runs on a thread-pool thread through Task.Run. Notifications,
        /// OnCompetitorsAdded handlers and the view-switch request are therefore called from that
        /// thread, not the UI thread.
        /// </summary>
        private async void SaveCompetitorsCommand(object obj)
        {
             await Task.Run(() =>
            {
                if (!CheckRequiredFields())
                {
                    // The message lists every required label, including the name fields that
                    // CheckRequiredFields handles separately.
                    var requiredFields = _eventColumns.Where(e => e.Value).Select(x => x.Key.View[_LABEL]);
                    _notificationHandler.Notify("Please assign all required fields to import your data. The required fields are marked red in the context menu: " + String.Join(", ", requiredFields));
                    return;
                }

                try
                {
                    // Without the clear, a second save would append duplicates to the list from
                    // the first save.
                    _competitors.Clear();
                    // Starts at 1 to skip the header row.
                    for (var i = 1; i < Data.Rows.Count; i++)
                    {
                        var comp = new CompetitorDto()
                        {
                            UserData = new Dictionary<string, string>()
                        };
                        for (var j = 0; j < Data.Columns.Count; j++)
                        {
                            var entry = Data.Rows[i][j];
                            var column = Data.Rows[0][j].ToString();

                            // "12" becomes 12; "", "12a" or a null entry leave StartNumber null.
                            if (column == _STARTNUMBER)
                            {
                                if (int.TryParse(entry?.ToString(), out int b))
                                {
                                    comp.StartNumber = b;
                                }
                                else
                                {
                                    comp.StartNumber = null;
                                }
                            }
                            else if (column == _LNAME_FNAME)
                            {
                                // Split() with no arguments splits on whitespace. The first token
                                // is the last name, and the rest after it, trimmed, is the first
                                // name: "Doe Jane Ann" gives last "Doe" and first "Jane Ann". If
                                // the event has no field labelled Last Name or First Name,
                                // FirstOrDefault yields a pair with a null Key, and the resulting
                                // exception is handled by the catch below.
                                string[] names = entry.ToString().TrimStart().Split();
                                if (names.Length == 1)
                                {
                                    comp.UserData.Add(_eventColumns.Where(e => e.Key.View[_LABEL] == _LNAME).FirstOrDefault().Key.Id, names[0]);
                                }
                                else
                                {
                                    comp.UserData.Add(_eventColumns.Where(e => e.Key.View[_LABEL] == _LNAME).FirstOrDefault().Key.Id, names[0]);
                                    comp.UserData.Add(_eventColumns.Where(e => e.Key.View[_LABEL] == _FNAME).FirstOrDefault().Key.Id, entry.ToString().TrimStart().Substring(names[0].Length).TrimStart());
                                }
                            }
                            else if (column == _FNAME_LNAME)
                            {
                                // Mirror of the case above: the first token is the first name, and
                                // the remainder goes to Last Name.
                                string[] names = entry.ToString().TrimStart().Split();
                                if (names.Length == 1)
                                {
                                    comp.UserData.Add(_eventColumns.Where(e => e.Key.View[_LABEL] == _FNAME).FirstOrDefault().Key.Id, names[0]);
                                }
                                else
                                {
                                    comp.UserData.Add(_eventColumns.Where(e => e.Key.View[_LABEL] == _FNAME).FirstOrDefault().Key.Id, names[0]);
                                    comp.UserData.Add(_eventColumns.Where(e => e.Key.View[_LABEL] == _LNAME).FirstOrDefault().Key.Id, entry.ToString().TrimStart().Substring(names[0].Length).TrimStart());
                                }

                            }
                            else if (!string.IsNullOrEmpty(column))
                            {
                                // Unlabelled columns are skipped. Dictionary.Add throws when a
                                // second column maps to the same field id, which aborts the whole
                                // save through the catch below.
                                comp.UserData.Add(_eventColumns.Where(e => e.Key.View[_LABEL] == column).FirstOrDefault().Key.Id, entry?.ToString());
                            }
                        }
                        _competitors.Add(comp);
                    }
                }
                catch (Exception e)
                {
                    _notificationHandler.Notify("Could not save competitors. " + e.Message);
                    return;
                }
                // Fully blank rows are dropped before handlers see the list.
                RemoveEmptyCompetitors(_competitors);
                OnCompetitorsAdded.Invoke(_competitors);

                // Header cells are all strings, so blanks are saved too. This keeps each label at
                // its column position for PopulateStoredHeaders on the next import.
                var headersToSave = new List<string>();
                foreach (var item in Data.Rows[0].ItemArray)
                {
                    if (item is string)
                    {
                        headersToSave.Add(item as string);
                    }
                }
                RegistryHelper.SaveRegistryValue(RegistryHelper._REGISTRY_KEY, RegistryHelper._COL_MAPPING_REGISTRY_VALUE, headersToSave);
                this.OnViewSwitchRequested(View.COMPETITOR_IMPORT, View.COMPETITOR);
            });
        }

        /// <summary>
        /// Counts the required non-name fields whose label appears in row 0 and compares that with
        /// the number required. Example: Club and Birth Year required, only Club assigned, so 1 ≠ 2
        /// and the result is false. Name fields are checked by CheckRequiredNameFields. A null or
        /// empty Data fails at once.
        /// </summary>
        private bool CheckRequiredFields()
        {
            var requiredFields = _eventColumns.Where(e => e.Value && e.Key.View[_LABEL] != _FNAME && e.Key.View[_LABEL] != _LNAME);
            var count = 0;
            if (Data == null || Data.Rows.Count == 0) { return false; }

            for (var i = 0; i < Data.Columns.Count; i++)
            {
                count += requiredFields.Where(r => r.Key.View[_LABEL] == Data.Rows[0][i].ToString()).Count();
            }
            var containsValidNameFields = CheckRequiredNameFields();

            // The non-short-circuit & still calls CheckRequiredNameFields; both sides only read
            // state.
            return requiredFields.Count() == count & containsValidNameFields;
        }

        /// <summary>
        /// A combined label column meets both name requirements. Otherwise each required name part
        /// must have its own column, while name parts that are not required are never demanded.
        /// </summary>
        private bool CheckRequiredNameFields()
        {
            if (IsLabelSelectedAsHeader(_FNAME_LNAME) || IsLabelSelectedAsHeader(_LNAME_FNAME))
            {
                return true;
            }
            var fnameRequired = IsLabelRequired(_FNAME);
            var lnameRequired = IsLabelRequired(_LNAME);
            
            if (!lnameRequired && !fnameRequired)
            {
                return true;
            }
            if (fnameRequired && !IsLabelSelectedAsHeader(_FNAME))
            {
                return false;
            }
            if (lnameRequired && !IsLabelSelectedAsHeader(_LNAME))
            {
                return false;
            }

            return true;
        }

        private bool IsLabelRequired(string label)
        {
            return _eventColumns.Any(e => e.Value && e.Key.View[_LABEL] == label);
        }

        private bool IsLabelSelectedAsHeader(string label)
        {
            for (int i = 0; i < Data.Columns.Count; i++)
            {
                if (Data.Rows[0][i].ToString() == label)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not shift entries still to be visited. A
        /// competitor is kept if any UserData value is non-empty or a start number was parsed.
        /// </summary>
        private void RemoveEmptyCompetitors(IList<CompetitorDto> competitors)
        {
            for (var c = competitors.Count - 1; c >= 0; c--)
            {
                var markedForDeletion = true;
                foreach (var field in competitors[c].UserData)
                {
                    if (!string.IsNullOrEmpty(field.Value))
                    {
                        markedForDeletion = false;
                        break;
                    }
                }
                if (competitors[c].StartNumber != null)
                {
                    markedForDeletion = false;
                }
                if (markedForDeletion)
                {
                    competitors.RemoveAt(c);
                }
            }
        }

        /// <summary>
        /// obj is expected to be the DataGrid passed as the command parameter. The property change
        /// is raised after the table is built, so the binding picks up the new Data object.
        /// </summary>
        private void LoadedCommand(object obj)
        {
            InitializeDatatable();
            InitializeContextMenu();
            RaisePropertyChangedEvent(nameof(Data));
            _grid = obj as DataGrid;
            _grid.PreviewMouseLeftButtonUp += MouseUp;
            _grid.PreviewKeyUp += DeleteRow;
        }

        /// <summary>
        /// SelectedIndex &gt; 0 protects the header row. The grid index is used directly as the
        /// Data row index.
        /// </summary>
        private void DeleteRow(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete && _grid.SelectedIndex > 0)
            {
                Data.Rows.Remove(Data.Rows[_grid.SelectedIndex]);
            }
        }

        /// <summary>
        /// Every left-button release over the grid opens the menu; the chosen item then acts on the
        /// grid's CurrentColumn.
        /// </summary>
        private void MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                _contextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// DisplayIndex is used as the Data column index, which matches while grid columns keep
        /// their original order.
        /// </summary>
        private void Unassign(object sender, RoutedEventArgs e)
        {
            if (_grid.CurrentColumn != null)
            {
                Data.Rows[0][_grid.CurrentColumn.DisplayIndex] = "";
            }
        }

        /// <summary>
        /// Each label stays unique. If the label already sits in another column, that cell is
        /// cleared before the current column takes it. Example: Club in column 3, picked for column
        /// 1, leaves column 3 "" and column 1 "Club". Name conflicts are then cleared, even when no
        /// column is current.
        /// </summary>
        private void MoveColumnHeading(object sender, RoutedEventArgs e)
        {
            var name = (string)(sender as MenuItem).Header;
            var col = _grid.CurrentColumn;
            
            if (col != null)
            {
                if (ContainsColumnHeading(name, out int i))
                {
                    Data.Rows[0][i] = "";
                }
                Data.Rows[0][col.DisplayIndex] = name;
            }
            if (name == _FNAME || name == _LNAME || name == _FNAME_LNAME || name == _LNAME_FNAME)
            {
                RemoveOverlappingNameLabels(name);
            }
        }

        /// <summary>
        /// A single name part clears both combined labels. A combined label clears both single
        /// parts and the other combined label. The label just assigned is never in the list, so it
        /// survives. Other labels reach the default branch, which returns before scanning.
        /// </summary>
        private void RemoveOverlappingNameLabels(string label)
        {
            var labelsToRemove = new List<string>();
            switch (label)
            {
                case _LNAME:
                    labelsToRemove.AddRange(new List<string>() { _FNAME_LNAME, _LNAME_FNAME });
                    break;
                case _FNAME:
                    labelsToRemove.AddRange(new List<string>() { _FNAME_LNAME, _LNAME_FNAME });
                    break;
                case _FNAME_LNAME:
                    labelsToRemove.AddRange(new List<string>() { _LNAME, _FNAME, _LNAME_FNAME });
                    break;
                case _LNAME_FNAME:
                    labelsToRemove.AddRange(new List<string>() { _LNAME, _FNAME, _FNAME_LNAME });
                    break;
    
                default:
                    break;
            }
            if (labelsToRemove.Count == 0) { return; }

            for (int i = 0; i < Data.Rows[0].ItemArray.Length; i++)
            {
                if (labelsToRemove.Contains(Data.Rows[0][i].ToString()))
                {
                    Data.Rows[0][i] = "";
                }
            }
        }

        /// <summary>
        /// Returns the first matching column, or false with index -1.
        /// </summary>
        private bool ContainsColumnHeading(string heading, out int index)
        {
            index = -1;
            for (int i = 0; i < Data.Rows[0].ItemArray.Length; i++)
            {
                if (Data.Rows[0][i].ToString() == heading)
                {
                    index = i;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each setter raises its own change notification, so the view updates the popup piece by
        /// piece.
        /// </summary>
        private void ShowPopup(string message)
        {
            PopupEnabled = true;
            PopupText = message;
            PopupInfoIcon = PackIconKind.AlertCircleOutline;
            LoadingVisibility = Visibility.Hidden;
        }

        /// <summary>
        /// Builds a Border holding a Viewbox with a minimum size of 400×100. Inside it, a yellow
        /// alert icon and _textBlock sit side by side in a horizontal panel.
        /// </summary>
        private void InitializeDialog()
        {
            _dialog = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CCCCCC"))
            };
            var viewBox = new Viewbox
            {
                MinWidth = 400,
                MinHeight = 100
            };
            var stackPanel = new StackPanel
            {
                Margin = new Thickness(10)
            };
            var horizontalPanel = new StackPanel()
            {
                Orientation = Orientation.Horizontal
            };
            var icon = new PackIcon
            {
                Kind = PackIconKind.AlertCircleOutline,
                Foreground = new SolidColorBrush(Colors.Yellow),
                Height = 30,
                Width = 30,
                VerticalAlignment = VerticalAlignment.Center
            };
            _textBlock = new TextBlock()
            {
                Margin = new Thickness(10, 0, 0, 10),
                Text = "Test",
                Background = new SolidColorBrush(Colors.Transparent),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 10
            };

            horizontalPanel.Children.Add(icon);
            horizontalPanel.Children.Add(_textBlock);
            stackPanel.Children.Add(horizontalPanel);
            viewBox.Child = stackPanel;

            _dialog.Child = viewBox;
        }
    }
}
