/*
 * Drives a report-selection dialog: it loads the report list from an IoC container, offers client,
 * project, color, billing and grouping filters, and restores the last-used choices from
 * ApplicationData. The Print, Preview, XPS, CSV, page setup and customize buttons all go through
 * one PrintOrPreview routine. That routine builds ReportParameters, validates them and counts
 * matching tasks. When nothing matches, it relaxes one filter at a time to find the likely cause
 * and shows a popup, which can rerun the action with the count check skipped. The report then runs
 * against a secondary repository that is closed afterwards, and any exception is logged and shown
 * in a message box.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace MultiTimer
{
    public partial class SelectReport : Window
    {
        /// <summary>
        /// The page setup, customize and print paths share this controller, so a page setup
        /// accepted here carries over to later prints.
        /// </summary>
        private LorriNo.Wpf.Reports.UI.PrintingUIController _printController;

        /// <summary>
        /// Built once per dialog; it creates every report and also supplies the Repository that
        /// PrintOrPreview opens as a secondary store for each run.
        /// </summary>
        private LorriNo.Core.IoC.Container _reportsContainer;
        /// <summary>
        /// The main task store: it fills the filter lists, counts matching tasks and supplies the
        /// path the report repository opens.
        /// </summary>
        private Repository _systemRepository;

        /// <summary>
        /// Supplies the named ranges for the combo and turns custom start and end dates into a
        /// range.
        /// </summary>
        private NamedTimeRange.NamedTimeRangeManager _namedRanges;

        /// <summary>
        /// Filled in the constructor and sorted by ReportName.
        /// </summary>
        private List<MultiTimer.Reports.ReportBase> _allReports;

        /// <summary>
        /// Wraps a filter choice so one list can hold an "(All)" entry, a "(None)" entry and real
        /// objects. All has IsAll true and a null InnerObject; None has IsAll false and a null
        /// InnerObject; real items have a non-null InnerObject.
        /// </summary>
        public class NoneAndAllWrapper
        {
            public readonly object InnerObject;
            public readonly bool IsAll;

            /// <summary>
            /// The result is an ObservableCollection, so items added later by AddToList show up in
            /// any bound control. "(All)" is always at index 0 and, when includeNone is true,
            /// "(None)" is at index 1.
            /// </summary>
            public static IList<NoneAndAllWrapper> GetList(System.Collections.IEnumerable innerObjectsList, bool includeNone)
            {
                ObservableCollection<NoneAndAllWrapper> list = new ObservableCollection<NoneAndAllWrapper>();
                // The constructor's default selection relies on "(All)" being the first entry.
                list.Add(new NoneAndAllWrapper(null, true));
                if (includeNone)
                    list.Add(new NoneAndAllWrapper(null, false));

                AddToList(list, innerObjectsList);

                return list;
            }

            /// <summary>
            /// Appends each object as a plain entry. Used both to build the list and to add
            /// inactive items later.
            /// </summary>
            public static void AddToList(IList<NoneAndAllWrapper> list, System.Collections.IEnumerable innerObjectsList)
            {
                foreach (object obj in innerObjectsList)
                    list.Add(new NoneAndAllWrapper(obj, false));
            }

            private NoneAndAllWrapper(object innerObject, bool isAll)
            {
                InnerObject = innerObject;
                IsAll = isAll;
            }

            /// <summary>
            /// Gives the display text: "(All)", "(None)" for a null inner object, or the inner
            /// object's own text.
            /// </summary>
            public override string ToString()
            {
                if (!IsAll)
                {
                    if (InnerObject != null)
                        return InnerObject.ToString();

                    return "(None)";
                }

                return "(All)";
            }

            public object Value
            {
                get { return InnerObject; }
            }
        }

        /// <summary>
        /// The client, project and color lists are wrapper lists; billing and grouping are fixed
        /// string arrays, and their index positions carry meaning in PrintOrPreview.
        /// </summary>
        private IList<NoneAndAllWrapper> _allClients;
        private IList<NoneAndAllWrapper> _allProjects;
        private IList<NoneAndAllWrapper> _allColors;
        private IList<string> _allBilling;
        private IList<string> _allGroupings;

        /// <summary>
        /// These hold the current choices. The setters only store the value and raise no change
        /// notification.
        /// </summary>
        private MultiTimer.Reports.ReportBase _selectedReport;
        private NoneAndAllWrapper _selectedClient;
        private NoneAndAllWrapper _selectedProject;
        private NoneAndAllWrapper _selectedColor;
        private string _selectedBilling;
        private string _selectedGrouping;

        /// <summary>
        /// Sets up the container and reports before InitializeComponent, then fills the filter
        /// lists and selects their first entries. Loading the saved report comes last, so saved
        /// values replace the defaults.
        /// </summary>
        protected SelectReport(Repository repository, LorriNo.Wpf.Reports.UI.PrintingUIController printController, NamedTimeRange.NamedTimeRangeManager namedRanges)
        {
            _namedRanges = namedRanges;
            _reportsContainer = ContainerConfiguration.CreateContainer();

            _allReports = new List<MultiTimer.Reports.ReportBase>();
            // Every object the container returns as IReport is cast to ReportBase; an IReport that
            // is not a ReportBase makes the cast in this loop throw.
            foreach (MultiTimer.Reports.ReportBase report in _reportsContainer.ActivateAll<MultiTimer.Reports.IReport>())
                _allReports.Add(report);
            // Uses string.Compare, which compares culturally, so the reports appear alphabetically
            // by name in the combo.
            _allReports.Sort((MultiTimer.Reports.ReportBase r1, MultiTimer.Reports.ReportBase r2) => 
            {
                return string.Compare(r1.ReportName, r2.ReportName);
            });
            
            _systemRepository = repository;

            // The named controls used below, such as _namedRangesCombo, only exist after
            // InitializeComponent.
            InitializeComponent();

            // Clients and projects get both "(All)" and "(None)". Index 0 is "(All)", so every
            // filter starts unrestricted.
            _allClients = NoneAndAllWrapper.GetList(repository.FindActive<ClientData>(), true);
            _selectedClient = _allClients[0];

            _allProjects = NoneAndAllWrapper.GetList(repository.FindActive<ProjectData>(), true);
            _selectedProject = _allProjects[0];

            // Colors get no "(None)" entry, so a color choice is either "(All)" or a real color.
            _allColors = NoneAndAllWrapper.GetList(LorriNo.Wpf.Basic.ColorHelper.Colors, false);
            _selectedColor = _allColors[0];

            // Order matters: PrintOrPreview maps index 0 to a null NotBillable (all), index 1 to
            // false and anything else to true.
            _allBilling = new string[] { "All Tasks", "Billable Only", "Not Billable Only" };
            _selectedBilling = _allBilling[0];

            // Index 0, "None", becomes a null Grouping in the report parameters.
            _allGroupings = new string[] { "None", "Clients", "Projects" };
            _selectedGrouping = _allGroupings[0];

            // Bindings in the XAML resolve against this window's public properties, such as
            // AllReports and SelectedClient.
            this.DataContext = this;

            // Setting the index raises NamedRangesCombo_SelectionChanged, which copies the range's
            // dates into the two date pickers.
            _namedRangesCombo.SelectedIndex = 2;

            _printController = printController;

            // Restores the page setup string saved by PageSetup_Click; an empty or null value
            // keeps the controller's current setup.
            string settings = ApplicationData.PageSetup;
            if (!string.IsNullOrEmpty(settings))
                _printController.CurrentPageSetup = settings;

            // The default report is picked first so that a missing or unreadable saved report
            // still leaves a sensible choice.
            SetDefaultReport();
            LoadLastReportExceptTimeRange();
        }

        /// <summary>
        /// Picks the report named "Timesheet Report" if there is one; otherwise SelectedReport
        /// falls back to the first report.
        /// </summary>
        private void SetDefaultReport()
        {
            foreach (var r in _allReports)
            {
                if (r.ReportName == "Timesheet Report")
                {
                    SelectedReport = r;
                    break;
                }
            }
        }

        /// <summary>
        /// Called from the Loaded handler and restores only the time range from the saved template.
        /// Any failure, such as a parse error, is swallowed and leaves the current range in place.
        /// </summary>
        private void LoadLastReportTimeRange()
        {
            try
            {
                string lastReport = ApplicationData.LastReport;
                if (string.IsNullOrEmpty(lastReport))
                    return;

                MultiTimer.Reports.ReportTemplate loaded = MultiTimer.Reports.ReportTemplate.Parse(lastReport);

                // A saved custom range selects the last named range, ticks the specify-range box
                // and copies the saved start and end dates into the pickers.
                if (loaded.TimeRange.Type == NamedTimeRange.RangeType.Other)
                {
                    _namedRangesCombo.SelectedItem = AllNamedRanges[AllNamedRanges.Length - 1];
                    _specifyRangeCheck.IsChecked = true;
                    _startTime.SelectedDate = loaded.TimeRange.StartTime;
                    _endTime.SelectedDate = loaded.TimeRange.EndTime;
                }
                else
                {
                    // Otherwise the first named range with the same Type is selected; if none
                    // matches, the selection stays unchanged.
                    foreach (var r in AllNamedRanges)
                        if (r.Type == loaded.TimeRange.Type)
                        {
                            _namedRangesCombo.SelectedItem = r;
                            break;
                        }
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Restores the report, client, project, color, billing and grouping from the saved
        /// template. An exception at any step is swallowed, so the choices restored before it stay
        /// and the rest keep their defaults.
        /// </summary>
        private void LoadLastReportExceptTimeRange()
        {
            try
            {
                string lastReport = ApplicationData.LastReport;
                if (string.IsNullOrEmpty(lastReport))
                    return;

                MultiTimer.Reports.ReportTemplate loaded = MultiTimer.Reports.ReportTemplate.Parse(lastReport);

                foreach (var r in _allReports)
                {
                    if (r.ReportName == loaded.ReportName)
                    {
                        SelectedReport = r;
                        break;
                    }
                }

                // ClientId uses the same codes that SaveLastReport writes: 0 means "(All)" and is
                // skipped here, -1 picks "(None)", and any other value picks the client with that
                // DbId. For example, a saved 7 selects the client whose DbId is 7, and nothing
                // changes if no such active client exists.
                if (loaded.ClientId != 0)
                    foreach (var c in _allClients)
                        if ((!c.IsAll && c.InnerObject == null && loaded.ClientId == -1) ||
                            (c.InnerObject != null && ((ClientData)c.InnerObject).DbId == loaded.ClientId))
                        {
                            SelectedClient = c;
                            break;
                        }

                if (loaded.ProjectId != 0)
                    foreach (var p in _allProjects)
                        if ((!p.IsAll && p.InnerObject == null && loaded.ProjectId == -1) ||
                            (p.InnerObject != null && ((ProjectData)p.InnerObject).DbId == loaded.ProjectId))
                        {
                            SelectedProject = p;
                            break;
                        }

                // An empty Color string stands for "(All)", so only a non-empty name is looked up
                // among the real colors.
                if (loaded.Color.Length > 0)
                    foreach (var c in _allColors)
                        if (c.InnerObject != null && ((LorriNo.Wpf.Basic.ColorHelper)c.InnerObject).Name == loaded.Color)
                        {
                            SelectedColor = c;
                            break;
                        }

                // Billing and grouping are matched by exact string, so a saved value that is not
                // in the fixed arrays leaves the default.
                if (loaded.Billing != null)
                    foreach (var b in _allBilling)
                        if (b.Equals(loaded.Billing))
                        {
                            SelectedBilling = b;
                            break;
                        }

                if (loaded.Grouping != null)
                    foreach (var g in _allGroupings)
                        if (g.Equals(loaded.Grouping))
                        {
                            SelectedGrouping = g;
                            break;
                        }
            }
            catch
            { }
        }

        /// <summary>
        /// Writes the current choices as an invariant string template. Clients and projects are
        /// stored as 0 for "(All)", -1 for "(None)" or the DbId, and color as an empty string for
        /// "(All)" or the color's Name. LoadLastReportExceptTimeRange and LoadLastReportTimeRange
        /// read it back.
        /// </summary>
        private void SaveLastReport()
        {
            ApplicationData.LastReport = new MultiTimer.Reports.ReportTemplate()
            {
                ReportName = SelectedReport.ReportName,
                TimeRange = this.TimeRange,
                ClientId = _selectedClient.IsAll ? 0 :
                                _selectedClient.InnerObject == null ? -1 : ((ClientData)_selectedClient.InnerObject).DbId,
                ProjectId = _selectedProject.IsAll ? 0 :
                                _selectedProject.InnerObject == null ? -1 : ((ProjectData)_selectedProject.InnerObject).DbId,
                Color = _selectedColor.IsAll ? string.Empty : ((LorriNo.Wpf.Basic.ColorHelper)_selectedColor.InnerObject).Name,
                Billing = _selectedBilling,
                Grouping = _selectedGrouping
            }.ToInvariantString();
        }

        /// <summary>
        /// The saved time range is applied here, after loading, and not in the constructor with the
        /// other saved choices.
        /// </summary>
        private void SelectReport_Loaded(object sender, RoutedEventArgs e)
        {
            WpfHelper.RemoveMinMax(this);
            LoadLastReportTimeRange();
        }

        public IList<MultiTimer.Reports.ReportBase> AllReports
        {
            get { return _allReports; }
        }

        /// <summary>
        /// Falls back to the first report when nothing is selected; with an empty report list,
        /// reading AllReports[0] throws.
        /// </summary>
        public MultiTimer.Reports.ReportBase SelectedReport
        {
            get
            {
                if (_selectedReport == null)
                    _selectedReport = AllReports[0];

                return _selectedReport;
            }
            set { _selectedReport = value; }
        }

        public IList<NoneAndAllWrapper> AllClients
        {
            get { return _allClients; }
        }

        public NoneAndAllWrapper SelectedClient
        {
            get { return _selectedClient; }
            set { _selectedClient = value; }
        }

        public IList<NoneAndAllWrapper> AllProjects
        {
            get { return _allProjects; }
        }

        public NoneAndAllWrapper SelectedProject
        {
            get { return _selectedProject; }
            set { _selectedProject = value; }
        }

        public IList<NoneAndAllWrapper> AllColors
        {
            get { return _allColors; }
        }

        public NoneAndAllWrapper SelectedColor
        {
            get { return _selectedColor; }
            set { _selectedColor = value; }
        }

        public IList<string> AllGroupings
        {
            get { return _allGroupings; }
        }

        public string SelectedGrouping
        {
            get { return _selectedGrouping; }
            set { _selectedGrouping = value; }
        }

        public IList<string> AllBilling
        {
            get { return _allBilling; }
        }

        public string SelectedBilling
        {
            get { return _selectedBilling; }
            set { _selectedBilling = value; }
        }

        /// <summary>
        /// Returns the manager's array directly; LoadLastReportTimeRange treats its last element as
        /// the custom-range entry.
        /// </summary>
        public NamedTimeRange[] AllNamedRanges
        {
            get
            {
                return _namedRanges.AllNamedRanges;
            }
        }

        /// <summary>
        /// Copies the chosen range's dates into the pickers so that switching to a custom range
        /// starts from them. A change that only removes a selection has no added item and is
        /// ignored.
        /// </summary>
        void NamedRangesCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count < 1)
                return;

            NamedTimeRange newRange = (NamedTimeRange)e.AddedItems[0];
            _startTime.SelectedDate = newRange.StartTime;
            _endTime.SelectedDate = newRange.EndTime;
        }

        /// <summary>
        /// Runs the shared checks without saving the template or closing the dialog, prepares the
        /// report's data, then opens the page setup dialog. The accepted setup is stored so the
        /// constructor can restore it next time.
        /// </summary>
        void PageSetup_Click(object sender, RoutedEventArgs e)
        {
            this.PrintOrPreview((MultiTimer.Reports.ReportBase r, MultiTimer.Reports.ReportParameters p) =>
            {
                r.CallPrepareData(p);
                if (_printController.ShowPageSetupDialog(this, r))
                    ApplicationData.PageSetup = _printController.CurrentPageSetup;
            }, false, false, false);
        }

        /// <summary>
        /// Opens the customize window for the selected report. When ApplicationData.IsTrial is set,
        /// it only shows an information dialog and returns; two of its items open web pages, and
        /// Cancel has no click action.
        /// </summary>
        void Customize_Click(object sender, RoutedEventArgs e)
        {
            ActualPrint actualPrint = null;

            if (ApplicationData.IsTrial)
            {
                LorriNo.Wpf.Controls.TaskDialog.ShowDialog(
                    this,
                    "Customize Reports",
                    null,
                    "This feature is not available in the trial version",
                    null,
                    new LorriNo.Wpf.Controls.TaskDialogItem()
                    {
                        Title = "More Information",
                        Description = "Learn about yaTimer's report customization capabilities",
                        Click = (LorriNo.Wpf.Controls.TaskDialog s, LorriNo.Wpf.Controls.TaskDialogItem i) =>
                        {
                            WebPageConnector.Open("http://go.vendor.example?51B1C304");
                            return true;
                        }
                    },
                    new LorriNo.Wpf.Controls.TaskDialogItem()
                    {
                        Title = "Buy Now",
                        Description = "Buy the full version of yaTimer, it will only take a couple of minutes",
                        Click = (LorriNo.Wpf.Controls.TaskDialog s, LorriNo.Wpf.Controls.TaskDialogItem i) =>
                        {
                            WebPageConnector.Open("http://go.vendor.example?CD3463F0");
                            return true;
                        }
                    },
                    new LorriNo.Wpf.Controls.TaskDialogItem()
                    {
                        Title = "Cancel",
                        Description = "Return to the select report window"
                    }
                );
                return;
            }

            // The customize window starts from the stored settings. On OK the edited settings are
            // saved; otherwise the report's Settings are set back to the stored value.
            actualPrint = (MultiTimer.Reports.ReportBase r, MultiTimer.Reports.ReportParameters p) =>
            {
                CustomizeReportsWindow crw = new CustomizeReportsWindow(r, p, _printController);
                crw.Settings = ApplicationData.ReportSettings;

                crw.Owner = this;
                bool? result = crw.ShowDialog();

                // ShowDialog returns a nullable bool, so only an explicit true counts as
                // confirmation.
                if (result.HasValue && result.Value)
                    ApplicationData.ReportSettings = crw.Settings;
                else
                    r.Settings = ApplicationData.ReportSettings;
            };

            PrintOrPreview(actualPrint, false, false, false);
        }

        /// <summary>
        /// The four output buttons differ only in the render target passed to the print controller.
        /// </summary>
        void Print_Click(object sender, RoutedEventArgs e)
        {
            PrintOrPreview(LorriNo.Wpf.Reports.UI.PrintingUIController.RenderTarget.Printer);
        }

        void Preview_Click(object sender, RoutedEventArgs e)
        {
            PrintOrPreview(LorriNo.Wpf.Reports.UI.PrintingUIController.RenderTarget.Preview);
        }

        void ExportXps_Click(object sender, RoutedEventArgs e)
        {
            PrintOrPreview(LorriNo.Wpf.Reports.UI.PrintingUIController.RenderTarget.Xps);
        }

        void ExportCsv_Click(object sender, RoutedEventArgs e)
        {
            PrintOrPreview(LorriNo.Wpf.Reports.UI.PrintingUIController.RenderTarget.Csv);
        }

        /// <summary>
        /// The action PrintOrPreview runs once the parameters pass its checks; it receives the
        /// selected report and the built parameters.
        /// </summary>
        public delegate void ActualPrint(MultiTimer.Reports.ReportBase report, MultiTimer.Reports.ReportParameters param);

        /// <summary>
        /// Output actions save the template and close the dialog on success, and they still go
        /// through the no-data checks.
        /// </summary>
        private void PrintOrPreview(LorriNo.Wpf.Reports.UI.PrintingUIController.RenderTarget target)
        {
            PrintOrPreview((MultiTimer.Reports.ReportBase r, MultiTimer.Reports.ReportParameters p) =>
            {
                r.CallPrepareData(p);
                _printController.Print(this, r, target);
            }, true, true, false);
        }

        /// <summary>
        /// saveLastReport and closeDialog control what happens after a successful run; printAnyway
        /// skips the task count check. Every exception inside, including ones from actualPrint, is
        /// caught at the end.
        /// </summary>
        private void PrintOrPreview(ActualPrint actualPrint, bool saveLastReport, bool closeDialog, bool printAnyway)
        {
            try
            {
                // The start-before-end check only runs for a custom range with both dates set, and
                // it shows a popup with no generate-anyway option.
                if (!_namedTimeRangeCheck.IsChecked.GetValueOrDefault())
                {
                    if (_startTime != null && _endTime != null &&
                        _startTime.SelectedDate.HasValue && _endTime.SelectedDate.HasValue)
                    {
                        if (_startTime.SelectedDate.Value > _endTime.SelectedDate.Value)
                        {
                            this.OpenErrorPopup(_startTime, null, false, false, "Start time is after end time", "Please correct the time range and try again", false);
                            return;
                        }
                    }
                }
                // "(All)" gives AllX true with a null object, and "(None)" gives AllX false with a
                // null object. Billing index 0 gives a null NotBillable, index 1 false and index 2
                // true; grouping index 0 gives a null Grouping.
                MultiTimer.Reports.ReportParameters param = new MultiTimer.Reports.ReportParameters()
                {
                    TimeRange = this.TimeRange,
                    AllClients = SelectedClient.IsAll,
                    Client = (ClientData)SelectedClient.InnerObject,
                    AllProjects = SelectedProject.IsAll,
                    Project = (ProjectData)SelectedProject.InnerObject,
                    AllColors = SelectedColor.IsAll,
                    Color = (LorriNo.Wpf.Basic.ColorHelper)SelectedColor.InnerObject,
                    NotBillable = SelectedBilling == AllBilling[0] ? (bool?)null :
                                    (SelectedBilling == AllBilling[1] ? false : true),
                    Grouping = SelectedGrouping == AllGroupings[0] ? null : SelectedGrouping
                };

                string msg;
                // The selected report can reject the parameters with its own message, shown next
                // to the report combo.
                if (!SelectedReport.ValidateParameters(param, out msg))
                {
                    this.OpenErrorPopup(_reportsCombo, null, false, false, null, msg, false);
                    return;
                }

                // Skipped when the popup's generate-anyway command calls back here with
                // printAnyway true.
                if (!printAnyway)
                {
                    // Counts tasks matching every current filter over the range from StartTime to
                    // RealEndTime.
                    int count = _systemRepository.FindTasks(param.TimeRange.StartTime, param.TimeRange.RealEndTime,
                        true, true, false, param.NotBillable, param.AllClients, param.Client == null ? (int?)null : param.Client.DbId,
                        param.AllProjects, param.Project == null ? (int?)null : param.Project.DbId,
                        param.AllColors, param.Color == null ? null : param.Color.ToString()).Count();
                    // With no matches, each check below reruns the query with exactly one filter
                    // relaxed: color, then project, client, billing and finally the time range.
                    // The first one that finds tasks points the popup at that control. For
                    // example, with a project chosen and no task carrying it, relaxing color still
                    // finds nothing, and relaxing the project finds tasks, so the popup appears on
                    // the project control.
                    if (count == 0)
                    {
                        if (!param.AllColors)
                        {
                            if (_systemRepository.FindTasks(param.TimeRange.StartTime, param.TimeRange.RealEndTime,
                                   true, true, false, param.NotBillable, param.AllClients, param.Client == null ? (int?)null : param.Client.DbId,
                                   param.AllProjects, param.Project == null ? (int?)null : param.Project.DbId,
                                   true, null).Count() > 0)
                            {
                                this.OpenErrorPopup(_colorControl, actualPrint, saveLastReport, closeDialog, null, "It looks like you accidentally set the color, if you set the color to (All) the report will have data", true);
                                return;
                            }
                        }

                        if (!param.AllProjects)
                        {
                            if (_systemRepository.FindTasks(param.TimeRange.StartTime, param.TimeRange.RealEndTime,
                                   true, true, false, param.NotBillable, param.AllClients, param.Client == null ? (int?)null : param.Client.DbId,
                                   true, null,
                                   param.AllColors, param.Color == null ? null : param.Color.ToString()).Count() > 0)
                            {
                                this.OpenErrorPopup(_projectControl, actualPrint, saveLastReport, closeDialog, null, "It looks like you accidentally set the project, if you set the project to (All) the report will have data", true);
                                return;
                            }
                        }

                        if (!param.AllClients)
                        {
                            if (_systemRepository.FindTasks(param.TimeRange.StartTime, param.TimeRange.RealEndTime,
                                   true, true, false, param.NotBillable, true, null,
                                   param.AllProjects, param.Project == null ? (int?)null : param.Project.DbId,
                                   param.AllColors, param.Color == null ? null : param.Color.ToString()).Count() > 0)
                            {
                                this.OpenErrorPopup(_clientControl, actualPrint, saveLastReport, closeDialog, null, "It looks like you accidentally set the client, if you set the client to (All) the report will have data", true);
                                return;
                            }
                        }

                        if (param.NotBillable != null)
                        {
                            if (_systemRepository.FindTasks(param.TimeRange.StartTime, param.TimeRange.RealEndTime,
                                   true, true, false, null, param.AllClients, param.Client == null ? (int?)null : param.Client.DbId,
                                   param.AllProjects, param.Project == null ? (int?)null : param.Project.DbId,
                                   param.AllColors, param.Color == null ? null : param.Color.ToString()).Count() > 0)
                            {
                                this.OpenErrorPopup(_billingControl, actualPrint, saveLastReport, closeDialog, null, "It looks like you accidentally set the billing, if you set the billing to All Tasks the report will have data", true);
                                return;
                            }
                        }

                        // Only tried when the range has a start or an end; passing null for both
                        // searches all dates.
                        if (param.TimeRange.StartTime.HasValue || param.TimeRange.RealEndTime.HasValue)
                        {
                            if (_systemRepository.FindTasks(null, null,
                                   true, true, false, param.NotBillable, param.AllClients, param.Client == null ? (int?)null : param.Client.DbId,
                                   param.AllProjects, param.Project == null ? (int?)null : param.Project.DbId,
                                   param.AllColors, param.Color == null ? null : param.Color.ToString()).Count() > 0)
                            {
                                this.OpenErrorPopup(_startTime, actualPrint, saveLastReport, closeDialog, null, "There are no matching tasks in this time range", true);
                                return;
                            }
                        }

                        // When no single relaxation finds tasks, a general message is shown, which
                        // can still generate anyway.
                        this.OpenErrorPopup(_reportsCombo, actualPrint, saveLastReport, closeDialog, null, "Please check you reports settings and try again", true);
                        return;
                    }
                }

                // Saved only after every check has passed, so a report that was blocked does not
                // replace the stored template.
                if (saveLastReport)
                    SaveLastReport();

                // The report runs against a repository from the reports container opened on the
                // same path as the main store.
                Repository reportRepository = _reportsContainer.GetObject<Repository>();

                reportRepository.OpenSecondary(_systemRepository.Path);
                try
                {
                    actualPrint(SelectedReport, param);

                    if (closeDialog)
                        this.DialogResult = true;
                }
                finally
                {
                    // Closes the report repository even when actualPrint throws; the exception
                    // then reaches the outer catch.
                    reportRepository.Close();
                }
            }
            catch (Exception ex)
            {
                // Failures are logged under "Printing" and shown to the user. The dialog stays
                // open because DialogResult is only set after a successful run.
                CyvaRio.Utils.ErrorLog.LogError(ex, "Printing");
                MessageBox.Show(this, "Printing failed with error message:\n" + ex.Message, "Printing Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows the "NoDataTemplate" popup anchored at the control at fault. A null title becomes
        /// the default no-tasks heading. The data keeps the pending action and flags so the
        /// generate-anyway command can repeat the call.
        /// </summary>
        private void OpenErrorPopup(System.Windows.FrameworkElement control, ActualPrint actualPrint, bool saveLastReport, bool closeDialog, string title, string message, bool canGenerateAnyway)
        {
            System.Windows.FrameworkElement popupAnchor = control;
            object popupData = new NoDataData()
            {
                Owner = this,
                ActualPrint = actualPrint,
                SaveLastReport = saveLastReport,
                CloseDialog = closeDialog,
                Title = title ?? "There are no tasks that match your filter",
                Message = message,
                CanGenerateAnyway = canGenerateAnyway
            };
            System.Windows.DataTemplate popupTemplate = (System.Windows.DataTemplate)Resources["NoDataTemplate"];

            LorriNo.Wpf.Controls.LightWeightPopup.ShowPopup(popupAnchor, popupData, popupTemplate);
        }

        /// <summary>
        /// Data context for the no-data popup. It holds everything needed to rerun PrintOrPreview
        /// and exposes two commands for the template.
        /// </summary>
        private class NoDataData
        {
            public SelectReport Owner { get; set; }
            public ActualPrint ActualPrint { get; set; }
            public bool SaveLastReport { get; set; }
            public bool CloseDialog { get; set; }

            public string Title { get; set; }
            public string Message { get; set; }
            public bool CanGenerateAnyway { get; set; }

            /// <summary>
            /// The commands look up their methods by name through reflection, so renaming
            /// GenerateAnywayExecute or CancelReportExecute would leave GetMethod returning null.
            /// </summary>
            public NoDataData()
            {
                Type myType = typeof(NoDataData);
                this.GenerateAnyway = new LorriNo.Wpf.Framework.ReflectionCommand(this, myType.GetMethod("GenerateAnywayExecute"));
                this.CancelReport = new LorriNo.Wpf.Framework.ReflectionCommand(this, myType.GetMethod("CancelReportExecute"));
            }

            public System.Windows.Input.ICommand GenerateAnyway { get; private set; }
            public System.Windows.Input.ICommand CancelReport { get; private set; }

            /// <summary>
            /// Closes the popup and repeats the same call with printAnyway true, so the task count
            /// check is skipped but validation still runs.
            /// </summary>
            public void GenerateAnywayExecute()
            {
                LorriNo.Wpf.Controls.LightWeightPopup.ClosePopup();
                Owner.PrintOrPreview(this.ActualPrint, this.SaveLastReport, this.CloseDialog, true);
            }

            public void CancelReportExecute()
            {
                LorriNo.Wpf.Controls.LightWeightPopup.ClosePopup();
            }
        }

        /// <summary>
        /// With the named-range box ticked, this is the combo's selected range; otherwise the
        /// manager builds a range from the two picker dates, either of which may be null.
        /// </summary>
        public NamedTimeRange TimeRange
        {
            get
            {
                return (_namedTimeRangeCheck.IsChecked.GetValueOrDefault())
                    ? (NamedTimeRange)_namedRangesCombo.SelectedItem
                    : _namedRanges.FromDates(_startTime.SelectedDate, _endTime.SelectedDate);
            }
        }

        /// <summary>
        /// Adds inactive clients and projects after the active ones in both lists. Setting the
        /// text replaces the link, so it can be clicked only once.
        /// </summary>
        private void AddInactive_Click(object sender, RoutedEventArgs e)
        {
            // The client and project lists are ObservableCollections from GetList, so the appended
            // inactive items appear in the bound lists at once.
            NoneAndAllWrapper.AddToList(_allClients, _systemRepository.FindInactive<ClientData>());
            NoneAndAllWrapper.AddToList(_allProjects, _systemRepository.FindInactive<ProjectData>());

            InactiveLink.Text = "(Inactive client and projects added)";
        }
    }
}
