/*
 * Shows every project from the repository in an editable dialog list. Each row is a ProjectWrapper
 * that keeps its own copy of the name and inactive flag, and a blank row from the factory, marked
 * IsNew, always sits at the end for adding projects. Typing into that blank row makes it a real
 * row and appends a new blank one. Edited rows are tracked, and their name boxes are flagged when
 * two names differ only in case. OK writes only the tracked rows inside one repository
 * transaction, and Cancel leaves every ProjectData untouched.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.ComponentModel;
using LorriNo.Wpf.UIInterfaces;
using LorriNo.Wpf.Basic;
using LorriNo.Core.DataAccess;
using System.Collections.ObjectModel;
using LorriNo.Core.ActionInterfaces;

namespace MultiTimer {
    public partial class ProjectListWindow : Window, IListEditor<ProjectData> {
        private bool _showInactive;
        private ObservableCollection<ProjectWrapper> _allProjectsList;
        private ListCollectionView _allProjectsView;
        /// <summary>
        /// Used as a set of edited rows; the values are always null and only the keys matter.
        /// </summary>
        private Dictionary<ProjectWrapper, Object> _changed = new Dictionary<ProjectWrapper, object>();
        private Repository _repository;
        private IFactory<ProjectData> _projectFactory;

        /// <summary>
        /// The constructor is protected, so the window is only created from a derived type.
        /// </summary>
        protected ProjectListWindow(Repository repository, IFactory<ProjectData> projectFactory) {
            _repository = repository;
            _projectFactory = projectFactory;

            Loaded += ProjectListWindow_Loaded;

            _allProjectsList = new ObservableCollection<ProjectWrapper>();
            foreach (ProjectData project in _repository.FindAllProjects())
                _allProjectsList.Add(new ProjectWrapper(this, project));
            // The trailing blank row starts with IsNew set, so the duplicate check ignores it and
            // it is never saved unless its name is typed into.
            _allProjectsList.Add(new ProjectWrapper(this, projectFactory.Create()) { IsNew = true });
            _allProjectsView = new ListCollectionView(_allProjectsList);

            _allProjectsView.Filter = OnlyActive;

            // DataContext is set before InitializeComponent so XAML bindings to AllProjects and
            // ShowInactive resolve against this window.
            DataContext = this;

            InitializeComponent();
        }

        void ProjectListWindow_Loaded(object sender, RoutedEventArgs e) {
            WpfHelper.RemoveMinMax(this);
            // Run once the list has generated its row containers, since CheckDuplicates can only
            // mark rows that have one.
            CheckDuplicates();
        }

        /// <summary>
        /// Keeps rows whose DbId is -1 (not yet stored) even when they are inactive, plus every
        /// stored active row.
        /// </summary>
        bool OnlyActive(Object cd) {
            ProjectWrapper pw = (ProjectWrapper)cd;
            return pw.DbId == -1 || !pw.Inactive;
        }

        public bool ShowInactive {
            get { return _showInactive; }
            set {
                if (_showInactive != value) {
                    // A null filter shows every row, including inactive stored projects.
                    if (value) _allProjectsView.Filter = null;
                    else _allProjectsView.Filter = OnlyActive;
                    _showInactive = value;
                    _allProjectsView.Refresh();
                    // Deferred to ContextIdle so that rows made visible by the refresh have their
                    // containers generated before their name boxes are checked and marked.
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, (Action<object>)((o) => CheckDuplicates()), null);
                }
            }
        }

        public CollectionView AllProjects {
            get { return _allProjectsView; }
        }

        /// <summary>
        /// Every edit marks the row as changed, even if the text ends up back at its original
        /// value.
        /// </summary>
        private void ProjectNameChanged(object sender, TextChangedEventArgs e) {
            ProjectWrapper wrapper = ((TextBox)sender).DataContext as ProjectWrapper;
            if (!_changed.ContainsKey(wrapper))
                _changed.Add(wrapper, null);
            // Only the trailing unsaved row spawns a new blank row. Clearing IsNew makes the row
            // count in duplicate checks, and because it is already in _changed it is saved on OK.
            if(wrapper.DbId == -1 && _allProjectsList.IndexOf(wrapper) == _allProjectsList.Count - 1) {
                wrapper.IsNew = false;
                _allProjectsList.Add(new ProjectWrapper(this, _projectFactory.Create()) { IsNew = true });
            }
        }

        private void ProjectNameLostFocus(object sender, RoutedEventArgs e) {
            CheckDuplicates();
         }

        /// <summary>
        /// Counts names case-insensitively over all non-new rows and returns true if any count
        /// exceeds one. For example, "Alpha" and "alpha" both count as "alpha" with a count of 2,
        /// so both are flagged. Rows without a container, such as inactive ones that are filtered
        /// out, still affect the result but are not marked.
        /// </summary>
        private bool CheckDuplicates() {
            bool bFound = false;

            DataTemplate dt = (DataTemplate)Resources["NameTemplate"];

            Dictionary<string, int> namesCount = new Dictionary<string, int>();
            // Names held by an inactive row, including the row being checked, are used only to
            // choose the wording of the error.
            Dictionary<string, object> allTaken = new Dictionary<string, object>();

            foreach (ProjectWrapper pw in _allProjectsList) {
                if (!pw.IsNew) {
                    string s = (pw.Name ?? "").ToLower();
                    int i;
                    // For a name that has not been seen yet, TryGetValue leaves i at 0, so the
                    // first occurrence stores 1.
                    namesCount.TryGetValue(s, out i);
                    namesCount[s] = i + 1;

                    if (pw.Inactive)
                        allTaken[s] = null;
                }
            }

            foreach (ProjectWrapper pw in _allProjectsList) {
                if (!pw.IsNew) {
                    // A duplicate counts whether or not its row has a container.
                    if (namesCount[(pw.Name ?? "").ToLower()] > 1)
                        bFound = true;
                    // ContainerFromItem returns null for rows that have no generated container, so
                    // such rows are skipped for marking.
                    DependencyObject cp = _listView.ItemContainerGenerator.ContainerFromItem(pw);

                    if (cp != null) {
                        TextBox tb = dt.FindName("NameBox", FindContentPresenter(cp)) as TextBox;
                        BindingExpression be = tb.GetBindingExpression(TextBox.TextProperty);

                        string s = (pw.Name ?? "").ToLower();
                        if (namesCount[s] > 1 && !pw.IsNew) {
                            bFound = true;
                            ReadOnlyObservableCollection<ValidationError> eslist = Validation.GetErrors(tb);
                            // An error is added only when the box has none, so repeated checks do
                            // not stack duplicate errors.
                            if(eslist == null || eslist.Count == 0)
                                Validation.MarkInvalid(be, new ValidationError(new ExceptionValidationRule(), be, 
                                        allTaken.ContainsKey(s) ? "An (inactive) project with this name already exists" : "A project with this name already exists" , new Exception()));
                        } else {
                            // Clears an earlier mark once the name has become unique.
                            Validation.ClearInvalid(be);
                        }
                    }
                }
            }

            return bFound;
        }

        /// <summary>
        /// Searches the visual tree depth-first and returns the first ContentPresenter found, or
        /// null if there is none.
        /// </summary>
        private ContentPresenter FindContentPresenter(DependencyObject container) {
            int count = VisualTreeHelper.GetChildrenCount(container);

            for (int i = 0; i < count; i++) {
                DependencyObject child = VisualTreeHelper.GetChild(container, i);

                ContentPresenter presenter = child as ContentPresenter;
                if (presenter != null)
                    return presenter;
                else {
                    presenter = FindContentPresenter(child);
                    if (presenter != null)
                        return presenter;
                }
            }

            return null;
        }

        private void DeleteClick(object sender, RoutedEventArgs e) {
            ProjectWrapper pw = ((Button)sender).DataContext as ProjectWrapper;
            // Only rows that were never stored can be removed, and clicks on stored rows are
            // ignored. Removing the row from _changed keeps it from being saved.
            if (pw.DbId == -1) {
                if (_allProjectsList.IndexOf(pw) == _allProjectsList.Count - 1) {
                    MessageBox.Show("You can not delete the last line,\n this line is only used to add new projects", "yaTimer", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
               _changed.Remove(pw);
                _allProjectsList.Remove(pw);
                CheckDuplicates();
            }
        }
        private void ToggleActivationClick(object sender, RoutedEventArgs e) {
            ProjectWrapper pw = ((Button)sender).DataContext as ProjectWrapper;
            // Both stored and unsaved rows can be toggled, except the trailing blank row, and the
            // toggle alone is enough to put the row in _changed.
            if (pw.DbId == -1 && _allProjectsList.IndexOf(pw) == _allProjectsList.Count - 1) {
                MessageBox.Show("You can not deactivate the last line,\n this line is only used to add new projects", "yaTimer", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            pw.Inactive = !pw.Inactive;
            _changed[pw] = null;
        }

        private void OkClick(object sender, RoutedEventArgs e) {
            ((Button)sender).Focus();

            // The user may still save duplicate names after confirming; the dialog defaults to No.
            if (CheckDuplicates())
                if (MessageBox.Show(this, "There are projects with duplicate names,\nAre you sure you want to continue?", "yaTimer", MessageBoxButton.YesNo, MessageBoxImage.Error, MessageBoxResult.No) != MessageBoxResult.Yes)
                    return;
            // Every changed row is saved within the same transaction, and Commit is only reached
            // if no Save throws.
            using (DbTransaction t = _repository.BeginTransaction()) {
                foreach (ProjectWrapper pw in _changed.Keys)
                    pw.Save();

                DialogResult = true;

                t.Commit();
            }
        }

        private void CancelClick(object sender, RoutedEventArgs e) {
            DialogResult = false;
        }

        /// <summary>
        /// Explicit interface implementation that returns true only when the dialog was closed
        /// through OK.
        /// </summary>
        bool IListEditorBase.ShowDialog(Window owner) {
            Owner = owner;
            return ShowDialog() == true;
        }

        /// <summary>
        /// Holds editable copies of Name and Inactive. The wrapped ProjectData is only written in
        /// Save, which then stores it through the owning window's repository.
        /// </summary>
        class ProjectWrapper : INotifyPropertyChanged {
            private ProjectData _project;
            private string _name;
            private bool _inactive;
            private ProjectListWindow _owner;
            private bool _isNew;

            public ProjectWrapper(ProjectListWindow owner, ProjectData project) {
                _owner = owner;
                _project = project;
                _name = project.Name;
                _inactive = project.Inactive;
            }

            public void Save() {
                _project.Name = _name;
                _project.Inactive = _inactive;
                _owner._repository.Save(_project);
            }

            public void Delete() {
                _owner._repository.Delete(_project);
            }

            /// <summary>
            /// The window treats a DbId of -1 as a project that has not yet been stored.
            /// </summary>
            public int DbId {
                get { return _project.DbId; }
            }

            public string Name {
                get { return _name; }
                set {
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }

            public bool Inactive {
                get { return _inactive; }
                set {
                    _inactive = value;
                    OnPropertyChanged("Inactive");
                }
            }

            public bool IsNew {
                get { return _isNew; }
                set {
                    _isNew = value;
                    OnPropertyChanged("IsNew");
                }
            }

            public override string ToString() {
                return Name;
            }

            private void OnPropertyChanged(string property) {
                if(PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(property));
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public bool External {
                get { return _project.External; }
            }
        }
    }
}
