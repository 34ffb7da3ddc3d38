/*
 * Shows every client from the repository in an editable list and saves the edits on OK. Each
 * client is wrapped in a ClientWrapper that holds the edited name and inactive flag, so the
 * underlying ClientData changes only when OK saves it. One blank row always sits at the end of the
 * list for adding clients. Typing into that row turns it into a real row and appends a fresh blank
 * row. Each wrapper that is edited or toggled is recorded in _changed, and OK saves all recorded
 * wrappers in one repository transaction. CheckDuplicates runs when the window loads, when a name
 * box loses focus, after a delete and after a filter change, and marks name boxes whose name
 * appears more than once, ignoring case.
 */
namespace MultiTimer
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Media;
    using LorriNo.Wpf.UIInterfaces;
    using System.ComponentModel;
    using LorriNo.Core.ActionInterfaces;

    /// <summary>
    /// Interaction logic for ClientListWindow.xaml
    /// </summary>
    public partial class ClientListWindow : Window, IListEditor<ClientData>
    {
        /// <summary>
        /// Used as a set of wrappers to save on OK; the values are always null.
        /// </summary>
        private Dictionary<ClientWrapper, Object> _changed = new Dictionary<ClientWrapper, object>();

        private bool _showInactive = false;
        private ObservableCollection<ClientWrapper> _allClientsList;
        private ListCollectionView _allClientsView;
        private Repository _repository;
        private IFactory<ClientData> _clientFactory;

        private ClientListWindow(Repository repository, IFactory<ClientData> clientFactory)
        {
            _repository = repository;
            _clientFactory = clientFactory;

            // Duplicate marking needs the generated list item containers, so it waits for Loaded
            // rather than running in the constructor.
            this.Loaded += ClientListWindow_Loaded;

            _allClientsList = new ObservableCollection<ClientWrapper>();
            foreach (var client in _repository.FindAllClients())
                _allClientsList.Add(new ClientWrapper(this, client));
            // This trailing row has IsNew set and is the add-new line; the delete and toggle
            // handlers refuse to act on the last row while its DbId is -1.
            _allClientsList.Add(new ClientWrapper(this, _clientFactory.Create()) {IsNew = true});

            _allClientsView = new ListCollectionView(this._allClientsList);
            // The filter starts on, which matches _showInactive being false.
            _allClientsView.Filter = OnlyActive;

            // DataContext is set before InitializeComponent, so the XAML bindings to AllClients
            // and ShowInactive have a source when they are created.
            this.DataContext = this;
            InitializeComponent();
        }

        void ClientListWindow_Loaded(object sender, RoutedEventArgs e)
        {
            WpfHelper.RemoveMinMax(this);
            CheckDuplicates();
        }

        private bool OnlyActive(object cd)
        {
            var wrapper = ((ClientWrapper)cd);
            // Rows with DbId -1 stay visible even when inactive, so the blank row and rows added
            // in this session are never hidden by the filter.
            return ((wrapper.DbId == -1) || !wrapper.Inactive);
        }

        public bool ShowInactive
        {
            get { return this._showInactive; }
            set
            {
                if (this._showInactive == value) return;
                if (value)
                    this._allClientsView.Filter = null;
                else
                    this._allClientsView.Filter = OnlyActive;
                this._showInactive = value;
                this._allClientsView.Refresh();
                // The check is queued at Background priority so that it runs after the refreshed
                // view has generated containers for the rows that just became visible; running it
                // at once would skip those rows because they have no container yet.
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action<Object>)delegate(object o)
                {
                    this.CheckDuplicates();
                }, (object)null);
            }
        }

        public CollectionView AllClients
        {
            get { return _allClientsView; }
        }

        /// <summary>
        /// Buffers a name and an inactive flag copied from a ClientData, so editing and then
        /// cancelling leaves the ClientData untouched. It raises PropertyChanged so that bound
        /// controls update when the edits come from code.
        /// </summary>
        private class ClientWrapper : INotifyPropertyChanged
        {
            private ClientData _client;
            private string _name;
            private bool _inactive;
            private ClientListWindow _owner;
            private bool _isNew;

            public ClientWrapper(ClientListWindow owner, ClientData client)
            {
                this._client = client;
                this._name = client.Name;
                this._inactive = client.Inactive;
                this._owner = owner;
            }

            /// <summary>
            /// Copies the buffered values into the ClientData and then saves it. OkClick calls this
            /// inside its transaction.
            /// </summary>
            public void Save()
            {
                _client.Name = _name;
                _client.Inactive = _inactive;
                _owner._repository.Save(_client);
            }

            public void Delete()
            {
                _owner._repository.Delete(_client);
            }

            public int DbId { get { return this._client.DbId; } }
            public String Name { get { return this._name; } set { this._name = value; this.OnPropertyChanged("Name"); } }
            public bool Inactive { get { return this._inactive; } set { this._inactive = value; this.OnPropertyChanged("Inactive"); } }
            public bool IsNew { get { return this._isNew; } set { this._isNew = value; this.OnPropertyChanged("IsNew"); } }
            public bool External { get { return this._client.External; } }

            public override string ToString()
            {
                return this.Name;
            }

            private void OnPropertyChanged(string property)
            {
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(property));
            }

            #region INotifyPropertyChanged Members

            public event PropertyChangedEventHandler PropertyChanged;

            #endregion
        }

        /// <summary>
        /// Runs on every keystroke. The edited row is recorded for saving. If it is the last row
        /// and has DbId -1, it stops being the add-new line. For example, with the list [A, B,
        /// blank], typing "C" into the blank row gives [A, B, C, blank], and C will be saved on OK.
        /// </summary>
        private void ClientNameChanged(object sender, TextChangedEventArgs e)
        {
            var wrapper = ((TextBox)sender).DataContext as ClientWrapper;
            // Dictionary.Add throws on a key that is already present, so the check is needed
            // because the handler fires again for each later keystroke.
            if (!_changed.ContainsKey(wrapper)) _changed.Add(wrapper, null);
            if ((wrapper.DbId == -1) && (_allClientsList.IndexOf(wrapper) == (_allClientsList.Count - 1)))
            {
                wrapper.IsNew = false;
                _allClientsList.Add(new ClientWrapper(this, _clientFactory.Create()) { IsNew = true });
            }
        }

        private void ClientNameLostFocus(object sender, RoutedEventArgs e)
        {
            CheckDuplicates();
        }

        /// <summary>
        /// Returns false if no duplicates found; true otherwise.
        /// Also adds or removes validation errors
        /// for all clients
        /// </summary>
        /// <returns>Indicates if any duplicates are found</returns>
        private bool CheckDuplicates()
        {
            // The first pass counts names over the whole list, including rows hidden by the
            // filter, after lowercasing them with null treated as "". For example, "Acme" and
            // "ACME" both count under "acme", giving 2. The second dictionary records names that
            // are held by at least one inactive row.
            bool result = false;
            var duplicates = new Dictionary<String, int>();
            var inactive = new Dictionary<String, Object>();
            foreach (ClientWrapper wrapper in _allClientsList)
            {
                // The blank add-new row is skipped, so its empty name never counts as a duplicate
                // of another empty name.
                if (!wrapper.IsNew)
                {
                    var name = (wrapper.Name ?? "").ToLower();
                    int count;
                    duplicates.TryGetValue(name, out count);
                    duplicates[name] = count + 1;
                    if (wrapper.Inactive) inactive[name] = null;
                }
            }
            var template = (DataTemplate)this.Resources["NameTemplate"];
            foreach (ClientWrapper wrapper in _allClientsList)
            {
                if (!wrapper.IsNew)
                {
                    // Rows without a realized container, such as rows hidden by the filter, are
                    // not marked and do not set the result. They still counted in the first pass,
                    // so an active row that shares its name with a hidden inactive row gets the
                    // "(inactive)" message.
                    var listViewItem = _listView.ItemContainerGenerator.ContainerFromItem(wrapper);
                    if (listViewItem != null)
                    {
                        var contentPresenter = this.FindContentPresenter(listViewItem);
                        // FindName looks up NameBox inside the template instance that the
                        // presenter applied, not inside the window's own name scope.
                        var textBox = template.FindName("NameBox", contentPresenter) as TextBox;
                        var bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
                        var key = (wrapper.Name ?? "").ToLower();
                        if (duplicates[key] > 1)
                        {
                            result = true;
                            var errors = Validation.GetErrors(textBox);
                            // A box that already has an error keeps it, so its message is not
                            // replaced, for example after the inactive state of the name changes,
                            // until the error is cleared.
                            if ((errors == null) || (errors.Count == 0))
                                Validation.MarkInvalid(bindingExpression,
                                    new ValidationError(new ExceptionValidationRule(), bindingExpression,
                                                        inactive.ContainsKey(key) ? "An (inactive) client with this name already exists" : "A client with this name already exists"
                                                        , new Exception()));
                        }
                        else
                        {
                            Validation.ClearInvalid(bindingExpression);
                        }
                    }
                }
            }
            // True only if at least one row with a realized container is a duplicate.
            return result;
        }

        /// <summary>
        /// Searches the visual tree depth first and returns the first ContentPresenter found, or
        /// null if there is none.
        /// </summary>
        private ContentPresenter FindContentPresenter(DependencyObject container)
        {
            int childCount = VisualTreeHelper.GetChildrenCount(container);
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(container, i);
                var presenter = child as ContentPresenter;
                if (presenter != null) return presenter;
                presenter = this.FindContentPresenter(child);
                if (presenter != null) return presenter;
            }
            return null;
        }

        /// <summary>
        /// Only rows with DbId -1 are removed here; the handler does nothing for other rows. The
        /// removed row is also dropped from _changed so that OK does not save it.
        /// </summary>
        private void DeleteClick(object sender, RoutedEventArgs e)
        {
            var wrapper = ((Button)sender).DataContext as ClientWrapper;
            if (wrapper.DbId == -1)
            {
                if (_allClientsList.IndexOf(wrapper) == (_allClientsList.Count - 1))
                {
                    MessageBox.Show("You can not delete the last line,\n this line is only used to add new clients", "yaTimer", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
                _changed.Remove(wrapper);
                _allClientsList.Remove(wrapper);
                CheckDuplicates();
            }
        }

        /// <summary>
        /// Flips the buffered flag and records the row for saving. The blank last row is refused,
        /// because deactivating it would leave no add-new line.
        /// </summary>
        private void ToggleActivationClick(object sender, RoutedEventArgs e)
        {
            var wrapper = ((Button)sender).DataContext as ClientWrapper;
            if ((wrapper.DbId == -1) && (_allClientsList.IndexOf(wrapper) == (_allClientsList.Count-1)))
            {
                MessageBox.Show("You can not deactivate the last line,\n this line is only used to add new clients", "yaTimer", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            wrapper.Inactive = !wrapper.Inactive;
            _changed[wrapper] = null;
        }

        /// <summary>
        /// Moving focus to the button first makes the focused name box lose focus, so a TextBox
        /// Text binding with the default LostFocus trigger pushes its text into the wrapper before
        /// the check and the save.
        /// </summary>
        private void OkClick(object sender, RoutedEventArgs e)
        {
            ((Button)sender).Focus();
            // If duplicates exist, the user must answer Yes to continue; No is the default button.
            if (CheckDuplicates() &&
                (MessageBox.Show(this, "There are clients with duplicate names,\nAre you sure you want to continue?", "yaTimer",
                    MessageBoxButton.YesNo, MessageBoxImage.Hand, MessageBoxResult.No) != MessageBoxResult.Yes))
                return;
            // All saves share one transaction. If a Save throws, DialogResult is never set and
            // Commit is never reached.
            using (var transaction = _repository.BeginTransaction())
            {
                foreach (var wrapper in _changed.Keys)
                {
                    wrapper.Save();
                }
                DialogResult = true;
                transaction.Commit();
            }
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            // Nothing is written, because edits live only in the wrappers.
            DialogResult = false;
        }

        /// <summary>
        /// A null result from ShowDialog counts as false.
        /// </summary>
        bool IListEditorBase.ShowDialog(Window owner)
        {
            Owner = owner;
            return ShowDialog() ?? false;
        }
    }
}
