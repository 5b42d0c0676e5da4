/*
 * Backs a WPF grid of one sport event's competitors. A DataTable whose columns come from the
 * event's registration fields is filled from the event snapshot, kept current by websocket add,
 * update and delete notifications, edited by the user, and written back through REST commands.
 * Several pieces of state are shared between UI handlers, websocket callbacks and the background
 * save: the event snapshot (_event), the table (Data), the field map (EventColumns) and the
 * pending deletions (_toDelete). Most of these code paths take _dataLock around their changes, and
 * websocket work is first marshalled to the dispatcher. Saving turns rows back into CompetitorDto
 * objects and validates required fields, dates and nation codes, optionally mapping nations
 * through a local Excel file. It then sends creates, updates and deletes. loadedView must run
 * before EventChanged rebuilds columns, since only loadedView sets the DataGrid reference.
 */
using Daldemex.TimingUC.Utils;
using MaterialDesignThemes.Wpf;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TimeNetConnector.Communication;
using TimeNetConnector.Views;
using Time.NETConnector.Api.Exceptions;
using Time.NETConnector.Api.Rest.RestCommands;
using Time.NETConnector.Api.WS;
using Time.NETConnector.Api.WS.Args;
using Time.NETConnector.Dto;

namespace TimeNetConnector.ViewModels
{
    /// <summary>
    /// The first table column is always "id" and is hidden in the grid; the other columns follow
    /// the event's registration fields in order.
    /// </summary>
    public class CompetitorViewModel : BaseViewModel
    {
        /// <summary>
        /// Dates in user data are validated against, and normalised to, this invariant
        /// year-month-day pattern.
        /// </summary>
        private const string _DATE_FORMAT = "yyyy-MM-dd";
        private const string _ID = "id";
        /// <summary>
        /// Caption (field id) of the start number column, used by rowToCompetitor to recognise it.
        /// </summary>
        private const string _STARTNUMBER = "startNumber";
        /// <summary>
        /// Column name (view label) of the start number column; most row lookups and the grid
        /// header check use this name rather than the caption.
        /// </summary>
        private const string _STARTNUMBER_LABEL = "Start Number";
        private const string _NATION = "nation";
        private const string _LABEL = "label";
        private const string _ALTERNATIVE_COL = "Alternative";
        /// <summary>
        /// Header texts searched in row 1 of the country code sheet.
        /// </summary>
        private const string _ALTERNATIVE_ISO = "ISO";
        private const string _ALTERNATIVE_IOC = "IOC or ISO";
        /// <summary>
        /// Number of sheet columns that are not "AlternativeN" columns; the rest are read as
        /// Alternative1, Alternative2 and so on.
        /// </summary>
        private const int _ALTERNATIVE_FIXED_COLS = 5;

        private SportEventDetailDto _event;
        /// <summary>
        /// Maps each registration field to its Validation.Required flag; rebuilt from _event by
        /// InitializeDataTable and EventChanged.
        /// </summary>
        public IDictionary<RegistrationFieldDto, bool> EventColumns { get; private set; }
        private IList<String> _columns;

        private RestInvoker _api;

        private GeneralHandler<CompetitorDto> _competitorHandler;

        public DataTable Data { get; set; }

        /// <summary>
        /// Competitors already known to the server that the user removed; sent as one
        /// RemoveCompetitorsCommand on the next save and cleared afterwards.
        /// </summary>
        private ISet<CompetitorDto> _toDelete;
        /// <summary>
        /// Upper-case IOC codes loaded once from the API; Validate rejects any non-empty nation not
        /// in this set, so if loading fails every non-empty nation is rejected.
        /// </summary>
        private ISet<String> _nations;

        /// <summary>
        /// The {0} placeholder is for the event id; the regex accepts any id of letters, digits and
        /// hyphens between the fixed prefix and "/update".
        /// </summary>
        private string _competitorTopic = "/topic/sportevents/{0}/update";

        private Regex _competitorRegex = new Regex(@"^/topic/sportevents/[0-9A-Za-z-]*/update$");

        /// <summary>
        /// Set only in loadedView from the command parameter.
        /// </summary>
        private DataGrid _dataGrid;

        /// <summary>
        /// Monitor lock, so code that already holds it (the save task calling
        /// addIDToCreatedCompetitors) can re-enter without blocking.
        /// </summary>
        private readonly object _dataLock = new object();

        /// <summary>
        /// Shows the yes/no buttons only for confirm dialogs; ShowPopup collapses them.
        /// </summary>
        public Visibility ButtonsVisibility
        {
            get
            {
                return _buttonsVisibility;
            }
            set
            {
                _buttonsVisibility = value;
                RaisePropertyChangedEvent("ButtonsVisibility");
            }
        }

        public Visibility LoadingVisibility
        {
            get
            {
                return _loadingVisibility;
            }
            set
            {
                _loadingVisibility = value;
                RaisePropertyChangedEvent("LoadingVisibility");
            }
        }

        public bool PopupEnabled
        {
            get
            {
                return _popupEnabled;
            }
            set
            {
                _popupEnabled = value;
                RaisePropertyChangedEvent("PopupEnabled");
            }
        }

        public string PopupText
        {
            get
            {
                return _popupText;
            }
            set
            {
                _popupText = value;
                RaisePropertyChangedEvent("PopupText");
            }
        }

        public PackIconKind PopupInfoIcon
        {
            get
            {
                return _popupInfoIcon;
            }
            set
            {
                _popupInfoIcon = value;
                RaisePropertyChangedEvent("PopupInfoIcon");
            }
        }

        /// <summary>
        /// Read-only and computed from Data on each get, so nothing raises a change notification
        /// for it.
        /// </summary>
        public bool IsTableFilled
        {
            get
            {
                return Data.Rows.Count > 0;
            }
        }

        private Visibility _buttonsVisibility;
        private Visibility _loadingVisibility;

        private bool _popupEnabled;
        private string _popupText;
        private PackIconKind _popupInfoIcon;

        private string _eventName;
        public string EventName
        {
            get
            {
                return _eventName;
            }
            set
            {
                _eventName = value;
                RaisePropertyChangedEvent("EventName");
            }
        }

        private ICommand _confirmNo;
        /// <summary>
        /// Both dialog commands are replaced per confirm dialog and reset to null by ShowPopup.
        /// </summary>
        public ICommand ConfirmDialogNo
        {
            get
            {
                return _confirmNo;
            }
            set
            {
                _confirmNo = value;
                RaisePropertyChangedEvent("ConfirmDialogNo");
            }
        }
        private ICommand _confirmYes;
        public ICommand ConfirmDialogYes
        {
            get
            {
                return _confirmYes;
            }
            set
            {
                _confirmYes = value;
                RaisePropertyChangedEvent("ConfirmDialogYes");
            }
        }

        public ICommand Loaded { get; set; }
        public ICommand SaveCompetitors { get; set; }
        public ICommand ReturnWithoutSave { get; set; }
        public ICommand ExcelExport { get; set; }
        public ICommand ClearTable { get; set; }

        /// <summary>
        /// Order matters: EventColumns must exist before InitializeDataTable fills it, and the
        /// columns must exist before PopulateDataTable adds rows. On this first call Data is still
        /// null, so no old rows are copied.
        /// </summary>
        public CompetitorViewModel(RestInvoker api, SportEventDetailDto dto)
        {
            _api = api;
            _event = dto;
            EventName = _event.Name;
            _columns = new List<String>();
            _toDelete = new HashSet<CompetitorDto>();
            InitWebsocket();
            SaveCompetitors = new BaseCommand((a) => saveCompetitors(a));
            ReturnWithoutSave = new BaseCommand((a) => returnWithoutSave(a));
            Loaded = new BaseCommand((a) => loadedView(a));
            ExcelExport = new BaseCommand((a) => exportCompetitors(a));
            ClearTable = new BaseCommand((a) => clearTable(a));
            EventColumns = new Dictionary<RegistrationFieldDto, bool>();
            InitializeNations();
            lock (_dataLock)
            {
                InitializeDataTable();
            }

            PopulateDataTable();
        }

        /// <summary>
        /// Connect runs in the constructor; the handlers below subscribe to this event's topic once
        /// the connection is up or comes back.
        /// </summary>
        private void InitWebsocket()
        {
            _competitorHandler = new GeneralHandler<CompetitorDto>(_competitorTopic, _competitorRegex, MainViewModel.IsDev, "/devices/websocket");
            _competitorHandler.ConnectionEstablished += ConnectionEstablished;
            _competitorHandler.ConnectionReconnected += ConnectionReconnected;
            _competitorHandler.Connect();
        }

        /// <summary>
        /// After a reconnect only the topic subscription is renewed; the EntityReceived handler is
        /// not attached again here.
        /// </summary>
        private void ConnectionReconnected()
        {
            _competitorHandler.SubscribeById(_event.Id);
        }

        /// <summary>
        /// Does nothing on an empty table; otherwise the "no" choice just closes the popup.
        /// </summary>
        private void clearTable(object obj)
        {
            if (Data.Rows.Count > 0)
            {
                ShowConfirmDialog("Do you really want to delete all competitors?", PackIconKind.Alert, (a) => { deleteAllCompetitors(a); }, (a) => { PopupEnabled = false; });
            }
        }

        /// <summary>
        /// Only rows whose id matches a competitor in the event snapshot are queued, because rows
        /// never saved have nothing to delete on the server. After Data is cleared, saveCompetitors
        /// converts zero rows, so Validate passes trivially and UpdateCompetitors only runs the
        /// deletion step.
        /// </summary>
        private void deleteAllCompetitors(object obj)
        {
            foreach (DataRow row in Data.Rows)
            {
                CompetitorDto c = rowToCompetitor(row);
                lock (_dataLock)
                {
                    foreach (CompetitorDto comp in _event.Competitors)
                    {
                        if (c.Id != null && comp.Id.Equals(c.Id))
                        {
                            _toDelete.Add(c);
                            break;
                        }
                    }
                }
            }

            DialogHost.CloseDialogCommand.Execute(null, null);
            Data.Clear();
            RaisePropertyChangedEvent("Data");
            saveCompetitors(null);
        }

        /// <summary>
        /// A failure is reported and logged but not rethrown, so the view still opens with an empty
        /// nation set.
        /// </summary>
        private void InitializeNations()
        {
            _nations = new HashSet<string>();
            try
            {
                foreach (NationDto nation in _api.Invoke(new GetNationsCommand()))
                {
                    _nations.Add(nation.Ioc3);
                }
            }
            catch (Exception ex)
            {
                ShowPopup("Could not load nations", PackIconKind.InformationOutline, false);
                Logging.Error($"Could not load nations: { ex.GetType().Name } - {ex.Message}");
            }
        }

        /// <summary>
        /// Works on a copy, so dropping the id column (index 0) and resetting captions does not
        /// touch the bound table. Captions normally hold field ids; here they are set to the
        /// visible column names before the sheet is written. Nothing is written when the save
        /// dialog is cancelled.
        /// </summary>
        private void exportCompetitors(object obj)
        {
            using (ExcelPackage package = new ExcelPackage())
            {
                DataTable dataTable = Data.Copy();
                dataTable.Columns.RemoveAt(0);
                foreach (DataColumn column in dataTable.Columns)
                {
                    column.Caption = column.ColumnName;
                }
                package.Workbook.Worksheets.Add("Competitors").Cells["A1"].LoadFromDataTable(dataTable, true);
                System.Windows.Forms.SaveFileDialog fileDialog = new System.Windows.Forms.SaveFileDialog();
                fileDialog.FileName = $"{_event.Name}_competitors.xlsx";
                fileDialog.Filter = "Excel|*.xlsx";
                if (fileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    using (FileStream stream = new FileStream(fileDialog.FileName, FileMode.Create))
                    {
                        package.SaveAs(stream);
                        Logging.Info("Saved excel export: " + fileDialog.FileName);
                    }
                }
            }
        }

        /// <summary>
        /// The entity handler is attached before subscribing, so the first notification for the
        /// event is not missed.
        /// </summary>
        private void ConnectionEstablished()
        {
            _competitorHandler.EntityReceived += CompetitorEntityReceived;
            _competitorHandler.SubscribeById(_event.Id);
        }

        /// <summary>
        /// Applies a full event snapshot on the UI thread under the lock. Columns are rebuilt only
        /// when the registration fields no longer match, and the rebuilt id column is hidden again.
        /// Existing rows are then overwritten by id. Competitors in the snapshot that have no row
        /// are not added here. Finally, rows that carry an id absent from the snapshot are removed.
        /// </summary>
        public override void EventChanged(SportEventDetailDto dto)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                lock (_dataLock)
                {
                    _event = dto;
                    EventName = _event.Name;
                    EventColumns.Clear();
                    foreach (RegistrationFieldDto field in _event.CompetitorData.Data)
                    {
                        EventColumns.Add(field, field.Validation.Required);
                    }

                    if (eventRegistrationFieldsChanged(dto))
                    {
                        InitializeDataTable();
                        if (_dataGrid.Columns.Count > 0)
                            _dataGrid.Columns[0].Visibility = Visibility.Hidden;
                    }

                    IList<CompetitorDto> comps = dto.Competitors;
                    foreach (CompetitorDto c in comps)
                    {
                        updateCompetitor(c);
                    }
                    // The view sort also decides the row order ConvertToList uses, and therefore
                    // the row numbers in validation messages.
                    Data.DefaultView.Sort = _STARTNUMBER_LABEL;

                    // Rows are collected first and deleted after the loop, because deleting during
                    // the foreach would change Rows while it is being enumerated.
                    ISet<DataRow> toDelete = new HashSet<DataRow>();
                    foreach (DataRow row in Data.Rows)
                    {
                        if (!string.IsNullOrEmpty(row[_ID].ToString()) && comps.Where((c) => c.Id == row[_ID].ToString()).Count() == 0)
                        {
                            toDelete.Add(row);
                            comps.Remove(rowToCompetitor(row));
                        }
                    }

                    Array.ForEach(toDelete.ToArray(), r => r.Delete());
                }
            });

            RaisePropertyChangedEvent("Data");
        }

        /// <summary>
        /// Builds the expected column names ("id" plus each field's view label) and reports a
        /// change if the count differs or any name is missing. Example: fields labelled "Start
        /// Number" and "Name" expect 3 columns; a table with id, Start Number, Name and Nation has
        /// 4, so it reports true.
        /// </summary>
        private bool eventRegistrationFieldsChanged(SportEventDetailDto dto)
        {
            IList<String> columns = new List<String>();
            columns.Add(_ID);
            foreach (RegistrationFieldDto field in dto.CompetitorData.Data)
            {
                columns.Add(field.View[_LABEL]);
            }
            DataColumnCollection t = Data.Columns;
            if (t.Count != columns.Count)
            {
                return true;
            }
            foreach (String column in columns)
            {
                if (!t.Contains(column))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Single notifications are applied on the UI thread under the lock. Adds and deletes also
        /// update _event.Competitors, which competitorChanged compares against; updates only touch
        /// the row.
        /// </summary>
        private void CompetitorEntityReceived(EntityReceivedArgs<CompetitorDto> args)
        {
            if (args.IsBulk)
            {
                BulkUpdateCompetitors(args.Entities, args.NotificationType);
                return;
            }
            CompetitorDto comp = args.Entity;
            Application.Current.Dispatcher.Invoke(() =>
            {
                lock (_dataLock)
                {
                    switch (args.NotificationType)
                    {
                        case NotificationType.ENTITY_ADD:
                            _event.Competitors.Add(comp);
                            addCompetitorToTable(args.Entity);
                            break;

                        case NotificationType.ENTITY_UPDATE:
                            updateCompetitor(comp);
                            break;

                        case NotificationType.ENTITY_DELETE:
                            _event.Competitors.Remove(comp);
                            deleteCompetitor(comp);
                            break;
                    }

                    RaisePropertyChangedEvent("Data");
                }
            });
        }

        /// <summary>
        /// Any type other than BULK_ADD is handled as a deletion of matching rows;
        /// _event.Competitors is only changed for additions.
        /// </summary>
        private void BulkUpdateCompetitors(List<CompetitorDto> comps, NotificationType type)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                lock (_dataLock)
                {
                    Logging.Info("Competitor bulk update received");
                    foreach (CompetitorDto comp in comps)
                    {
                        if (type == NotificationType.BULK_ADD)
                        {
                            _event.Competitors.Add(comp);
                            addCompetitorToTable(comp);
                        }
                        else
                        {
                            deleteCompetitor(comp);
                        }
                    }

                    RaisePropertyChangedEvent("Data");
                }
            });
        }

        /// <summary>
        /// Drops pending deletions and leaves; edits in Data are not sent to the server.
        /// </summary>
        private void returnWithoutSave(object obj)
        {
            _toDelete.Clear();
            OnViewSwitchRequested(View.COMPETITOR, View.TRIGGER, _event.Id, null);
        }

        /// <summary>
        /// Replaces Data with a new table built from the current EventColumns and re-adds the old
        /// rows. Each column is named by its view label, or by the field id if that label is
        /// already taken, and its caption is always the field id. Old rows are carried over through
        /// rowToCompetitor, which keys values by caption, so they land in the matching new columns
        /// even when labels changed. Values that no longer fit a column's type are dropped by
        /// addCompetitorToTable.
        /// </summary>
        private void InitializeDataTable()
        {
            EventColumns.Clear(); // remove outdated columns

            foreach (RegistrationFieldDto field in _event.CompetitorData.Data)
            {
                EventColumns.Add(field, field.Validation.Required);
            }

            DataTable t = Data;

            Data = new DataTable();

            _columns.Add(_ID);
            Data.Columns.Add(_ID);

            foreach (KeyValuePair<RegistrationFieldDto, bool> column in EventColumns)
            {
                _columns.Add(column.Key.Id);
                DataColumn c = Data.Columns.Add(Data.Columns.Contains(column.Key.View[_LABEL]) ? column.Key.Id : column.Key.View[_LABEL]);
                c.Caption = column.Key.Id;
                c.DataType = GetType(column.Key.Type);
            }

            if (t != null)
            {
                foreach (DataRow r in t?.Rows)
                {
                    addCompetitorToTable(rowToCompetitor(r));
                }
            }
            RaisePropertyChangedEvent("Data");
        }

        /// <summary>
        /// Expects the DataGrid itself as the command parameter; column 0 is the id column.
        /// </summary>
        private void loadedView(object obj)
        {
            _dataGrid = obj as DataGrid;
            _dataGrid.Columns[0].Visibility = Visibility.Hidden;
            _dataGrid.CellEditEnding += cellEdit;
            _dataGrid.PreviewKeyDown += handleDelete;
        }

        /// <summary>
        /// Runs in PreviewKeyDown, before the grid handles the key, and only queues the server
        /// deletion; the row itself is not removed here. The is-check precedes row.IsEdit, so a
        /// null row from the as-cast is never dereferenced. Rows without an id are skipped.
        /// </summary>
        private void handleDelete(object sender, KeyEventArgs e)
        {
            DataGrid dg = sender as DataGrid;
            DataRowView row = dg.SelectedItem as DataRowView;
            if (e.Key == Key.Delete && (dg.SelectedItem is DataRowView) && !row.IsEdit && row.Row[_ID] != DBNull.Value)
            {
                CompetitorDto c = rowToCompetitor(row.Row);
                lock (_dataLock)
                {
                    foreach (CompetitorDto comp in _event.Competitors)
                    {
                        if (c.Id != null && comp.Id.Equals(c.Id))
                        {
                            _toDelete.Add(c);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks a committed Start Number edit before it reaches the row; at this point the row
        /// still holds its old value. An empty entry becomes "0", meaning no start number, and
        /// zeros are exempt from the duplicate check. Example: rows hold 5, 7, 9 and the third row
        /// is edited to 7; the match is at index 1, not 2, so the edit is cancelled and a popup
        /// shown. Entering "0" never matches, because rows holding "0" are skipped.
        /// </summary>
        private void cellEdit(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction == DataGridEditAction.Commit && e.Column.Header.ToString() == _STARTNUMBER_LABEL && e.EditingElement is TextBox)
            {
                TextBox change = e.EditingElement as TextBox;

                if (string.IsNullOrEmpty(change.Text))
                {
                    change.Text = "0";
                    return;
                }

                DataColumn start = Data.Columns[_STARTNUMBER_LABEL];
                int index = 0;
                int indexOfDuplicate = -1;

                // find duplicate of startnumber
                foreach (DataRow row in Data.Rows)
                {
                    if (row[start].ToString().Trim() != "0" && row[start].ToString() == change.Text)
                    {
                        indexOfDuplicate = index;
                    }
                    index++;
                }

                int curIndex = e.Row.GetIndex();

                // if duplicate found and it is not the changed row, cancel this change and show error message
                if (index > 0 && indexOfDuplicate >= 0 && indexOfDuplicate != curIndex)
                {
                    e.Cancel = true;
                    (sender as DataGrid).CancelEdit();
                    (sender as DataGrid).CancelEdit();
                    ShowPopup("Startnumber is already in use.", PackIconKind.InformationOutline, false);
                }
            }
        }

        /// <summary>
        /// Overload of object.GetType chosen by the FieldType argument. DATE and any unlisted type
        /// map to string columns, so dates are kept as text.
        /// </summary>
        private Type GetType(FieldType type)
        {
            switch (type)
            {
                case FieldType.BOOLEAN:
                    return typeof(Boolean);

                case FieldType.DATE:
                    return typeof(String);

                case FieldType.FLOAT:
                    return typeof(float);

                case FieldType.INTEGER:
                    return typeof(int);

                case FieldType.STRING:
                    return typeof(String);
            }

            return typeof(String);
        }

        /// <summary>
        /// Rows are read and validated on the UI thread, then the uniqueness check and REST calls
        /// run on a worker thread under the lock. Validate may rewrite nation values in comps, and
        /// those rewritten values are what gets sent. A return inside the lambda only leaves the
        /// task, so success stays false and no success popup appears. Exceptions from the task
        /// surface at the await; for example, an empty start number cell makes int.Parse in
        /// CheckStartNumberUniqueness throw and lands in the general catch.
        /// </summary>
        private async void saveCompetitors(object obj)
        {
            List<CompetitorDto> comps = ConvertToList(Data);

            if (Validate(comps.ToArray()))
            {
                try
                {
                    bool success = false;
                    await Task.Run(() =>
                    {
                        lock (_dataLock)
                        {
                            if (!CheckStartNumberUniqueness())
                            {
                                ShowPopup("Saving competitors failed. Multiple occurences of startnumbers found." + Environment.NewLine + "Please adjust the startnumbers to continue.",
                                PackIconKind.InformationOutline);
                                return;
                            }

                            ShowPopup("Saving Competitors", PackIconKind.Update, true);
                            success = UpdateCompetitors(comps);
                            RaisePropertyChangedEvent("Data");
                        }
                    });

                    if (success)
                    {
                        ShowPopup("Competitors successfully saved.", PackIconKind.Update);
                    }
                }
                catch (RestApiException e)
                {
                    Logging.Error($"Rest-Request failed. {e.Message}");
                    ShowPopup($"Saving competitors failed. {Environment.NewLine}{e.Message}", PackIconKind.InformationOutline);
                }
                catch (Exception e)
                {
                    Logging.Error($"Rest-Request failed. {e.Message}");
                    ShowPopup("Saving competitors failed. Please try again later.",
                    PackIconKind.InformationOutline);
                }
            }
        }

        /// <summary>
        /// Drops rows with start number 0, groups the rest by start number, and fails if any group
        /// has more than one row. Example: 0, 0, 3, 3 leaves 3, 3, a group of two, so it returns
        /// false.
        /// </summary>
        private bool CheckStartNumberUniqueness()
        {
            return Data.AsEnumerable()
                .Except(Data.AsEnumerable().Where((r) => int.Parse(r[_STARTNUMBER_LABEL].ToString()) == 0))
                .GroupBy((r) => r[_STARTNUMBER_LABEL])
                .Where((gr) => gr.Count() > 1)
                .ToList().Count == 0;
        }

        /// <summary>
        /// Sends one update per existing competitor that differs from the snapshot, then one batch
        /// create for rows without an id, then one batch delete. If the create returns nothing, it
        /// returns false before deletions and _toDelete is kept. Otherwise _toDelete is cleared
        /// whether or not the deletion succeeded. Example: rows (no id, 12), (a, unchanged), (b,
        /// start number changed) produce one update for b and one create with start number 12.
        /// </summary>
        private bool UpdateCompetitors(List<CompetitorDto> competitors)
        {
            bool success = true;
            List<CompetitorCreateDto> creation = new List<CompetitorCreateDto>();
            try
            {
                // categorize competitors by update and create
                for (int i = 0; i < competitors.Count; i++)
                {
                    CompetitorDto comp = competitors[i];
                    if (comp.Id == null)
                    {
                        creation.Add(new CompetitorCreateDto { StartNumber = comp.StartNumber, UserData = comp.UserData });
                    }
                    else
                    {
                        if (competitorChanged(comp))
                        {
                            _api.Invoke(new UpdateCompetitorCommand(_event.Id, comp.Id, comp.StartNumber, comp.UserData));
                        }
                    }
                }

                // create new competitors
                if (creation.Count > 0)
                {
                    List<CompetitorDto> created = _api.Invoke(new AddCompetitorsCommand(_event.Id, creation));


                    // add ids to created competitors
                    if (created == null || created.Count == 0)
                    {
                        return false;
                    }

                    addIDToCreatedCompetitors(created);
                }

                // delete removed competitors
                if (_toDelete.Count > 0)
                {
                    success = deleteCompetitors();
                }
                _toDelete.Clear();

                RaisePropertyChangedEvent("Data");

                return success;
            }
            catch (Exception e)
            {
                ShowPopup("Competitors update failed.", PackIconKind.InformationOutline);
                Logging.Error($"Competitor update failed: {e.GetType().Name} - {e.Message}");
            }
            return false;
        }

        /// <summary>
        /// Matches each created competitor to the first row that has no id yet and the same start
        /// number, then copies the server's id and user data into it. Because filled rows stop
        /// matching, two created competitors with start number 0 go to two different rows.
        /// </summary>
        private void addIDToCreatedCompetitors(List<CompetitorDto> competitors)
        {
            lock (_dataLock)
            {
                foreach (CompetitorDto c in competitors)
                {
                    foreach (DataRow row in Data.Rows)
                    {
                        if (string.IsNullOrEmpty(row[_ID].ToString()) && int.Parse(row[_STARTNUMBER_LABEL].ToString()) == c.StartNumber)
                        {
                            row[_ID] = c.Id;
                            foreach (DataColumn column in Data.Columns)
                            {
                                if (column.ToString() != _STARTNUMBER_LABEL && column.ToString() != _ID && c.UserData != null && c.UserData.ContainsKey(column.Caption))
                                {
                                    if (c.UserData[column.Caption] == null)
                                    {
                                        row[column] = DBNull.Value;
                                    }
                                    else
                                    {
                                        row[column] = c.UserData[column.Caption];
                                    }
                                }
                            }
                            break;
                        }
                    }
                }
            }
        }

        private void removeCompetitorByStartnumber(int? startNumber)
        {
            if (startNumber != null)
            {
                lock (_dataLock)
                {
                    DataRow row = null;
                    foreach (DataRow r in Data.Rows)
                    {
                        if (int.Parse(r[_STARTNUMBER_LABEL].ToString()) == startNumber.Value)
                        {
                            row = r;
                            break;
                        }
                    }

                    if (row != null)
                        Data.Rows.Remove(row);
                }
            }
        }

        /// <summary>
        /// Sends the ids of all queued competitors in one call; the first item of the returned
        /// tuple is the success flag. On failure the rebuild is queued on the dispatcher rather
        /// than run on this worker thread. PopulateDataTable then restores rows for snapshot
        /// competitors the user removed and resets existing rows to snapshot values.
        /// </summary>
        private bool deleteCompetitors()
        {
            List<String> comps = new List<String>();
            foreach (CompetitorDto comp in _toDelete)
            {
                if (comp.Id != null)
                {
                    comps.Add(comp.Id);
                }
            }
            try
            {
                return _api.Invoke(new RemoveCompetitorsCommand(_event.Id, comps)).Item1;
            }
            catch (Exception e)
            {
                Logging.Error("Competitor deletion failed: " + e.Message);
                ShowPopup("Competitors deletion failed. Some competitors may already started.", PackIconKind.Update);
                Application.Current.Dispatcher.BeginInvoke(new Action(() => PopulateDataTable()));
                return false;
            }
        }

        private void removeFirstRow()
        {
            lock (_dataLock)
            {
                Data.Rows[0].Delete();
            }
        }

        /// <summary>
        /// Adds every snapshot competitor; addCompetitorToTable turns ones already present into
        /// updates.
        /// </summary>
        private void PopulateDataTable()
        {
            foreach (CompetitorDto c in _event.Competitors)
            {
                addCompetitorToTable(c);
            }
        }

        /// <summary>
        /// Compares a table competitor with the snapshot entry of the same id; with no such entry
        /// it reports no change, so no update is sent. A table competitor has one user data key per
        /// data column, with empty cells as null. Any difference in key count, key set, value or
        /// start number counts as a change. Example: snapshot start 5 and row start 6 with equal
        /// user data gives true.
        /// </summary>
        private bool competitorChanged(CompetitorDto c)
        {
            CompetitorDto foundCompetitor = null;
            foreach (CompetitorDto dto in _event.Competitors)
            {
                if (dto.Id != null && c.Id != null && dto.Id.Equals(c.Id))
                {
                    foundCompetitor = dto;
                    break;
                }
            }

            if (foundCompetitor == null)
            {
                return false;
            }

            if (foundCompetitor.UserData.Count != c.UserData.Count)
            {
                return true;
            }

            foreach (KeyValuePair<string, string> data in c.UserData)
            {
                if (!foundCompetitor.UserData.ContainsKey(data.Key) || foundCompetitor.UserData[data.Key] != data.Value)
                {
                    return true;
                }
            }

            return foundCompetitor.StartNumber != c.StartNumber;
        }

        /// <summary>
        /// Stops at the first problem and shows one popup, giving the row number as 1-based. For
        /// each field it checks, in order: required values are present; date fields parse as the
        /// date format or as an integer; the nation field is mapped through the alternatives file
        /// and then checked against _nations, case-insensitively.
        /// </summary>
        private bool Validate(params CompetitorDto[] comps)
        {
            bool nationAlternativeExists = true;
            bool alternativeFileInUse = false;
            IDictionary<string, string> nationsAlternatives = null;
            try
            {
                nationsAlternatives = ReadNationAlternatives();
            }
            catch (FileNotFoundException)
            {
                nationAlternativeExists = false;
            }
            catch (IOException)
            {
                alternativeFileInUse = true;
            }
            for (int i = 0; i < comps.Length; i++)
            {
                CompetitorDto c = comps[i];
                foreach (KeyValuePair<RegistrationFieldDto, bool> ec in EventColumns)
                {
                    string label = ec.Key.View[_LABEL];

                    if (ec.Value) // required
                    {
                        if (label == _STARTNUMBER_LABEL && !c.StartNumber.HasValue)
                        {
                            ShowPopup($"Invalid startnumber in row: {i + 1}", PackIconKind.InformationOutline);
                            return false;
                        }

                        if (label != _STARTNUMBER_LABEL)
                        {
                            // Required non-start fields are looked up by field id, because user
                            // data is keyed by caption.
                            label = ec.Key.Id;

                            if (!c.UserData.ContainsKey(label) || c.UserData[label] == null)
                            {
                                ShowPopup($"Invalid \"{ec.Key.View[_LABEL]}\" in row: {i + 1}", PackIconKind.InformationOutline);
                                return false;
                            }
                        }
                    }

                    if (ec.Key.Type == FieldType.DATE) // date format check
                    {
                        label = ec.Key.Id;
                        if (!string.IsNullOrEmpty(c.UserData[label]))
                        {
                            DateTime d;
                            bool isDate = DateTime.TryParseExact(c.UserData[label], _DATE_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out d);

                            // A whole number is also accepted, so a value such as 17 passes.
                            bool isInt = int.TryParse(c.UserData[label], out int result);
                            if (!isDate && !isInt)
                            {
                                ShowPopup($"Invalid date format in field: \"{ec.Key.View[_LABEL]}\" in row: {i + 1}", PackIconKind.InformationOutline);
                                return false;
                            }
                        }
                    }

                    label = ec.Key.Id;
                    if (label == _NATION)
                    {
                        // Lookup in the alternatives map is case-sensitive, while the _nations
                        // check below upper-cases the value; for example "abc" is checked as
                        // "ABC".
                        if (nationsAlternatives != null && !string.IsNullOrEmpty(c.UserData[label]) && nationsAlternatives.ContainsKey(c.UserData[label]))
                        {
                            c.UserData[label] = nationsAlternatives[c.UserData[label]].ToUpper();
                        }

                        if (!string.IsNullOrEmpty(c.UserData[label]) && !_nations.Contains(c.UserData[label].ToUpper()))
                        {
                            StringBuilder messageStringBuilder = new StringBuilder($"Invalid nation format in field: \"{ec.Key.View[_LABEL]}\" in row: {i + 1}{Environment.NewLine}" +
                                $"Nation is expected as ISO 3166-1 alpha-3 code.");
                            if (nationAlternativeExists && alternativeFileInUse)
                            {
                                messageStringBuilder.Append(Environment.NewLine + Environment.NewLine + "The alternative country code file seems to be in use by another process.");
                            }
                            ShowPopup(messageStringBuilder.ToString(), PackIconKind.InformationOutline);
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Reads Documents/TimeNETConnector/Country Codes.xlsx from the first sheet and maps each
        /// alternative spelling, and each ISO code, to the code in the "IOC or ISO" column. The
        /// alternative columns read are Alternative1 to AlternativeN, where N is the used column
        /// count minus 5; a sheet with 7 columns reads two. The first occurrence of a key wins, and
        /// header cells are skipped. A missing header or empty header cell throws inside the try,
        /// which is logged at debug level, and the entries gathered so far are returned.
        /// </summary>
        private IDictionary<string, string> ReadNationAlternatives()
        {
            IDictionary<string, string> nationAlternatives = new Dictionary<string, string>();
            using (ExcelPackage package = new ExcelPackage())
            {
                string path = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/TimeNETConnector/Country Codes.xlsx";
                if (!File.Exists(path))
                {
                    throw new FileNotFoundException();
                }
                using (FileStream stream = File.OpenRead(path))
                {
                    package.Load(stream);
                }
                ExcelWorksheet worksheet = package.Workbook.Worksheets.First();
                try
                {
                    int iocIndex = GetColumnIndex(worksheet, _ALTERNATIVE_IOC);
                    ExcelRange iocColumn = GetWholeColumn(worksheet, iocIndex);
                    int isoIndex = GetColumnIndex(worksheet, _ALTERNATIVE_ISO);
                    ExcelRange isoColumn = GetWholeColumn(worksheet, isoIndex);
                    for (int i = 1; i <= worksheet.Dimension.Columns - _ALTERNATIVE_FIXED_COLS; i++)
                    {
                        int alternativeIndex = GetColumnIndex(worksheet, _ALTERNATIVE_COL + i);
                        ExcelRange alternativeColumn = GetWholeColumn(worksheet, alternativeIndex);
                        for (int j = 1; j <= worksheet.Dimension.End.Row; j++)
                        {
                            var currentAlternativeCell = alternativeColumn[j, alternativeIndex].Text;
                            var iocCell = iocColumn[j, iocIndex].Text;
                            var isoCell = isoColumn[j, isoIndex].Text;
                            if (!string.IsNullOrEmpty(currentAlternativeCell) && !nationAlternatives.ContainsKey(currentAlternativeCell) && currentAlternativeCell != _ALTERNATIVE_COL + i)
                            {
                                nationAlternatives.Add(currentAlternativeCell, iocCell);
                                if (!nationAlternatives.ContainsKey(isoCell))
                                {
                                    nationAlternatives.Add(isoCell, iocCell);
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    Logging.Debug($"Country table did not contain one of the following rows: ({_ALTERNATIVE_COL}, {_ALTERNATIVE_COL}, {_ALTERNATIVE_ISO}).");
                }
            }
            return nationAlternatives;
        }

        /// <summary>
        /// Returns the first column in row 1 whose value text equals the header; First throws if
        /// none matches.
        /// </summary>
        private int GetColumnIndex(ExcelWorksheet ws, string columnheader)
        {
            var conv = ws.Cells["1:1"].First(c => c.Value.ToString() == columnheader);

            return conv.Start.Column;
        }

        /// <summary>
        /// Spans row 1 down to the sheet's last used row.
        /// </summary>
        private ExcelRange GetWholeColumn(ExcelWorksheet ws, int columnIndex)
        {
            return ws.Cells[1, columnIndex, ws.Dimension.End.Row, columnIndex];
        }

        /// <summary>
        /// Informational popup: hides the yes/no buttons and clears their commands, so a previous
        /// confirm dialog cannot be answered afterwards.
        /// </summary>
        private void ShowPopup(string message, PackIconKind icon, bool loadingBar = false)
        {
            PopupText = message;
            PopupEnabled = true;
            PopupInfoIcon = icon;
            LoadingVisibility = loadingBar ? Visibility.Visible : Visibility.Hidden;
            ButtonsVisibility = Visibility.Collapsed;
            ConfirmDialogYes = null;
            ConfirmDialogNo = null;
        }

        private void ShowConfirmDialog(string message, PackIconKind icon, Action<object> confirmYes, Action<object> confirmNo)
        {
            PopupEnabled = true;
            PopupText = message;
            PopupInfoIcon = icon;
            LoadingVisibility = Visibility.Hidden;
            ButtonsVisibility = Visibility.Visible;
            ConfirmDialogYes = new BaseCommand((a) => confirmYes(a));
            ConfirmDialogNo = new BaseCommand((a) => confirmNo(a));
        }

        /// <summary>
        /// Reads through DefaultView.ToTable, so rows follow the current view sort and rows marked
        /// deleted are left out.
        /// </summary>
        private List<CompetitorDto> ConvertToList(DataTable dt)
        {
            List<CompetitorDto> competitors = new List<CompetitorDto>();
            lock (_dataLock)
            {
                foreach (DataRow dr in dt.DefaultView.ToTable().Rows)
                {
                    competitors.Add(rowToCompetitor(dr));
                }
            }
            return competitors;
        }

        /// <summary>
        /// Uses each column's caption to decide where a value goes: "startNumber" becomes
        /// StartNumber and "id" becomes Id. Every other column becomes a user data entry keyed by
        /// caption, with an empty cell (DBNull prints as "") stored as null. An error in one column
        /// is reported and the loop continues, so the returned competitor may lack that field.
        /// </summary>
        private CompetitorDto rowToCompetitor(DataRow dr)
        {
            CompetitorDto c = new CompetitorDto();
            c.UserData = new Dictionary<string, string>();
            for (int i = 0; i < dr.ItemArray.Length; i++)
            {
                string key = dr.Table.Columns[i].Caption;
                string originalKey = dr.Table.Columns[i].ColumnName;
                try
                {
                    switch (key)
                    {
                        case _STARTNUMBER:
                            if (dr[_STARTNUMBER_LABEL] != DBNull.Value)
                            {
                                c.StartNumber = Convert.ToInt32(dr[_STARTNUMBER_LABEL]);
                            }
                            break;

                        case _ID:
                            if (dr[_ID] != DBNull.Value)
                            {
                                c.Id = dr[_ID].ToString();
                            }
                            break;

                        default:
                            c.UserData.Add(key, dr[originalKey].ToString() == string.Empty ? null : dr[originalKey].ToString());
                            break;
                    }
                }
                catch (Exception e)
                {
                    ShowPopup("Failed to convert row to competitor. See log file for more details", PackIconKind.InformationOutline);
                    Logging.Error("Failed to convert row to competitor: " + e.Message);
                }
            }

            return c;
        }

        /// <summary>
        /// A row without an id reads as "" and a competitor without an id is null; these never
        /// match, so unsaved competitors are never found here.
        /// </summary>
        private bool isCompetitorInDataTable(CompetitorDto comp)
        {
            foreach (DataRow row in Data.Rows)
            {
                if (row[_ID].ToString() == comp.Id)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rejects a new competitor whose non-zero start number is already in the table, and turns
        /// a known id into an update. Otherwise it adds a row: a null start number becomes 0, and
        /// each user data value is copied only if the column was built for that field's type and
        /// the text parses as that type. Example: "12a" for an INTEGER field fails int.TryParse and
        /// the cell stays empty.
        /// </summary>
        private void addCompetitorToTable(CompetitorDto comp)
        {
            if (!isCompetitorInDataTable(comp) && comp.StartNumber != null)
            {
                if (comp.StartNumber != 0 && IsStartnumberInUse(comp))
                {
                    ShowPopup("Column 'Start Number' is constrained to be unique.\nMultiple occurences of startnumbers have been removed.", PackIconKind.InformationOutline);
                    return;
                }
            }

            foreach (DataRow r in Data.Rows)
            {
                if (r[_ID].ToString() == comp.Id)
                {
                    Logging.Info("Updating competitor " + comp.Id);
                    updateCompetitor(comp);
                    return;
                }
            }

            DataRow newRow = Data.NewRow();
            Logging.Info($"Adding new competitor: {comp}");
            newRow[_STARTNUMBER_LABEL] = comp.StartNumber != null ? comp.StartNumber : 0;

            if (comp.Id != null)
            {
                newRow[_ID] = comp.Id;
            }

            foreach (DataColumn column in Data.Columns)
            {
                if (column.ToString() != _STARTNUMBER_LABEL && column.ToString() != _ID && comp.UserData != null && comp.UserData.ContainsKey(column.Caption))
                {
                    if (comp.UserData[column.Caption] == null)
                    {
                        newRow[column] = DBNull.Value;
                    }
                    else
                    {
                        if (CheckUserDataDatatype(column) && IsParseable(column.DataType, comp.UserData[column.Caption]))
                        {
                            newRow[column] = comp.UserData[column.Caption];
                        }
                    }
                }
            }

            try
            {
                Data.Rows.Add(newRow);
                RaisePropertyChangedEvent("Data");
            }
            catch (ConstraintException)
            {
                ShowPopup("Column 'Start Number' is constrained to be unique.\nMultiple occurences of startnumbers have been removed.", PackIconKind.InformationOutline);
            }
        }

        /// <summary>
        /// Compares start numbers as text and reports whether any row matches.
        /// </summary>
        private bool IsStartnumberInUse(CompetitorDto comp)
        {
            DataColumn start = Data.Columns[_STARTNUMBER_LABEL];
            int index = 0;
            int indexOfDuplicate = -1;

            // find duplicate of startnumber
            foreach (DataRow row in Data.Rows)
            {
                if (row[start].ToString() == comp.StartNumber.ToString())
                {
                    indexOfDuplicate = index;
                }
                index++;
            }
            return indexOfDuplicate >= 0;
        }

        /// <summary>
        /// Decides by CLR type name; DateTime and String accept any text, and unlisted types accept
        /// nothing. The int, float and bool parses use the current culture.
        /// </summary>
        private bool IsParseable(Type dataType, string value)
        {
            switch (dataType.Name)
            {
                case ("DateTime"):
                case ("String"):
                    return true;

                case ("Int32"):
                    int i;
                    return int.TryParse(value, out i);

                case ("Float"):
                case ("Single"):
                    float f;
                    return float.TryParse(value, out f);

                case ("Boolean"):
                    bool b;
                    return bool.TryParse(value, out b);
            }

            return false;
        }

        /// <summary>
        /// True when the registration field whose id equals the column caption still maps to the
        /// column's DataType; columns with no such field, like id, give false.
        /// </summary>
        private bool CheckUserDataDatatype(DataColumn column)
        {
            foreach (RegistrationFieldDto rfd in _event.CompetitorData.Data)
            {
                if (rfd.Id == column.Caption)
                {
                    return GetType(rfd.Type) == column.DataType;
                }
            }

            return false;
        }

        /// <summary>
        /// Before adding, rewrites date field values that DateTime.TryParse reads under the current
        /// culture into the date format, leaving other values unchanged. Rows are only added to the
        /// table; nothing reaches the server until a save.
        /// </summary>
        public void AddCompetitors(IList<CompetitorDto> competitors)
        {
            lock (_dataLock)
            {
                foreach (CompetitorDto c in competitors) // date formatting
                {
                    foreach (KeyValuePair<RegistrationFieldDto, bool> e in EventColumns.Where((ec) => ec.Key.Type == FieldType.DATE))
                    {
                        string id = e.Key.Id;
                        if (c.UserData.ContainsKey(id) && !string.IsNullOrEmpty(c.UserData[id]) && DateTime.TryParse(c.UserData[id], out DateTime date))
                        {
                            c.UserData[id] = date.ToString(_DATE_FORMAT);
                        }
                    }
                    
                    addCompetitorToTable(c);
                }
            }
        }

        /// <summary>
        /// Overwrites the first row with the competitor's id; a null start number becomes 0.
        /// Columns whose caption is missing from the competitor's user data keep their old value.
        /// </summary>
        private void updateCompetitor(CompetitorDto competitor)
        {
            foreach (DataRow r in Data.Rows)
            {
                if (r[_ID].ToString() == competitor.Id)
                {
                    r[_STARTNUMBER_LABEL] = competitor.StartNumber != null ? competitor.StartNumber : 0;
                    r[_ID] = competitor.Id;
                    foreach (DataColumn column in Data.Columns)
                    {
                        if (column.ToString() != _STARTNUMBER_LABEL && column.ToString() != _ID && competitor.UserData != null && competitor.UserData.ContainsKey(column.Caption))
                        {
                            if (competitor.UserData[column.Caption] == null)
                            {
                                r[column] = DBNull.Value;
                            }
                            else
                            {
                                r[column] = competitor.UserData[column.Caption];
                            }
                        }
                    }
                    break;
                }
            }
            RaisePropertyChangedEvent("Data");
        }

        /// <summary>
        /// Removes only the first row with a matching id; a competitor without an id matches
        /// nothing.
        /// </summary>
        private void deleteCompetitor(CompetitorDto competitor)
        {
            foreach (DataRow r in Data.Rows)
            {
                if (r[_ID].ToString() == competitor.Id)
                {
                    r.Delete();
                    break;
                }
            }

            RaisePropertyChangedEvent("Data");
        }

        /// <summary>
        /// Closes the websocket handler if one was created.
        /// </summary>
        public override void Close()
        {
            _competitorHandler?.Close();
        }
    }
}
