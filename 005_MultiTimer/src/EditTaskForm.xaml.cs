/*
 * Edits one timer task inside a repository transaction that begins when the window loads. The
 * transaction is committed by Ok and disposed on any other close. On load the window either edits
 * the task handed in through the editor interface or creates one, which it then starts or fills
 * from a template passed as the creation parameter. The client and project pickers get a "(none)"
 * marker at the top that stands in for null while editing and is turned back into null before
 * saving. Buttons run the timer, preset its total, manage activation timing lines, pick and
 * preview a sound file, and quick-add clients and projects through static helpers that other
 * windows can also call.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using LorriNo.Core.ActionInterfaces;
using LorriNo.Wpf.GenericControllers;
using LorriNo.Wpf.UIInterfaces;
using System.Collections.ObjectModel;
using LorriNo.Core.DataAccess;

namespace MultiTimer
{
    /// <summary>
    /// Interaction logic for EditTaskForm.xaml
    /// </summary>
    public partial class EditTaskForm : Window, IObjectEditor<TimerData>
    {
        /// <summary>
        /// Holds the active clients with the "(none)" marker at index 0, plus the task's own client
        /// when it is inactive. It is bound to ClientList, and quick add appends to it.
        /// </summary>
        private ObservableCollection<ClientData> _allClients;
        /// <summary>
        /// Holds the active projects with the "(none)" marker at index 0, plus the task's own
        /// project when it is inactive. It is bound to ProjectList, and quick add appends to it.
        /// </summary>
        private ObservableCollection<ProjectData> _allProjects;
        private readonly Repository _repository;
        /// <summary>
        /// Only read in Loaded, and only when no task was supplied. Any bool starts the new task; a
        /// TaskTemplate has its fields copied.
        /// </summary>
        private object _creationParameter;
        /// <summary>
        /// Opened in Loaded and committed in Ok_Click; Closed disposes it when the dialog did not
        /// end with DialogResult true.
        /// </summary>
        private DbTransaction _transaction;
        /// <summary>
        /// A fresh placeholder made by AddNull on each load. It is compared by reference, so only
        /// this one instance means "no client".
        /// </summary>
        private ClientData _clientNullMarker;
        private ProjectData _projectNullMarker;

        private readonly IFactory<TimerData> _taskFactory;
        private readonly IFactory<TimerActivation> _activationFactory;
        private readonly IFactory<ProjectData> _projectFactory;
        private readonly IFactory<ClientData> _clientFactory;

        /// <summary>
        /// Dependency property behind Task, so the XAML bindings can follow the edited object.
        /// </summary>
        public static readonly DependencyProperty TaskProperty =
            DependencyProperty.Register("Task", typeof(TimerData), typeof(EditTaskForm));

        private PlaySoundController _playSound;
        public PlaySoundController PlaySound { get { return _playSound; } }

        private ITaskNotificationsCoordinator _notifications;

        private EditTaskForm(Repository repository,
                                IFactory<TimerData> taskFactory,
                                IFactory<TimerActivation> activationFactory,
                                IFactory<ProjectData> projectFactory,
                                IFactory<ClientData> clientFactory,
                                PlaySoundController playSound,
                                ITaskNotificationsCoordinator notifications)
        {
            _repository = repository;
            _taskFactory = taskFactory;
            _activationFactory = activationFactory;
            _projectFactory = projectFactory;
            _clientFactory = clientFactory;

            _playSound = playSound;
            // Every failure this controller reports through PlayResult is shown to the user as a
            // message box.
            _playSound.PlayResult += PlaySound_PlayResult;

            _notifications = notifications;

            InitializeComponent();
        }

        #region Editor Events

        /// <summary>
        /// Runs on every close but only acts when DialogResult is not true, which covers Cancel and
        /// closing the window directly.
        /// </summary>
        private void EditTaskForm_Closed(object sender, EventArgs e)
        {
            if (DialogResult != true)
            {
                // Read first because Task becomes null below for a new task.
                bool wasNew = Task.IsNew;

                if (wasNew)
                {
                    Task.Stop();     // if new stop it and it'll delete from light repository
                    Task = null;
                }
                // This path is only reached when Ok_Click did not run to its Commit, so this is
                // still the transaction opened in Loaded.
                _transaction.Dispose();
                _transaction = null;

                // Tested with the saved flag because, for a new task, Task is already null at this
                // point.
                if (!wasNew) 
                    Task.Rollback();    // rollback TimerData timings and full repository
            }
        }

        /// <summary>
        /// Copies the list into a new collection, so the caller's list is unchanged. It then
        /// inserts a factory-made object at index 0 whose Name property is set to "(none)" by
        /// reflection, so T needs a public writable Name. For example, three active clients become
        /// four items with the marker first.
        /// </summary>
        private ObservableCollection<T> AddNull<T>(IList<T> list, IFactory<T> factory, out T nullMarker) where T : ILookupObject
        {
            var result = new ObservableCollection<T>(new List<T>(list));
            nullMarker = factory.Create();
            typeof(T).GetProperty("Name").SetValue(nullMarker, "(none)", null);
            result.Insert(0, nullMarker);
            return result;
        }

        public TimerData Task
        {
            get { return (TimerData)GetValue(TaskProperty); }
            set { SetValue(TaskProperty, value); }
        }

        private void EditTaskForm_Loaded(object sender, RoutedEventArgs e)
        {
            // The transaction begins before any task is created or changed, so every edit made in
            // the window happens while it is open.
            _transaction = _repository.BeginTransaction();

            WpfHelper.RemoveMin(this);

            if (Task == null)
            {
                Task = _taskFactory.Create();
                // The lambda reads the Task property when the repository invokes it, not at
                // registration.
                _repository.CallOnCommit(() => _notifications.NotifyTaskCreated(Task));
                // Creation time is kept to whole minutes, so 14:37:52.4 becomes 14:37:00.
                Task.CreatedAt = TruncateToMinutes(DateTime.Now);
                Task.LoadActivations();

                // Both true and false pass this test; the bool's value itself is never read.
                if (_creationParameter is bool)
                {
                    Task.Start();
                }
                else if (_creationParameter is TaskTemplate)
                {
                    // Only the fields copied below come from the template; the rest keep what the
                    // factory produced.
                    TaskTemplate template = (TaskTemplate)_creationParameter;
                    Task.Brush = template.Brush;
                    Task.Client = template.Client;
                    Task.Comment = template.Comment;
                    Task.CountFrom = template.CountFrom;
                    Task.Direction = template.Direction;
                    Task.Project = template.Project;
                    Task.SoundFile = template.SoundFile;
                    Task.TaskName = template.TaskName;
                    Task.NotBillable = template.NotBillable;
                    Task.FixedRate = template.FixedRate;
                    Task.HourlyRate = template.HourlyRate;
                    Task.TimeEstimate = template.TimeEstimate;
                    
                }
            }

            _allClients = AddNull(_repository.FindActive<ClientData>(), _clientFactory, out _clientNullMarker);
            _allProjects = AddNull(_repository.FindActive<ProjectData>(), _projectFactory, out _projectNullMarker);

            // An inactive current client is appended so the picker still contains the task's
            // selection.
            if (Task.Client != null && Task.Client.Inactive)
                _allClients.Add(Task.Client);

            if (Task.Project != null && Task.Project.Inactive)
                _allProjects.Add(Task.Project);

            ClientList.ItemsSource = _allClients;
            ProjectList.ItemsSource = _allProjects;

            Task.PrepareToEdit();

            // Null shows as the "(none)" marker while editing, and Ok_Click maps it back to null.
            if (Task.Client == null)
                Task.Client = _clientNullMarker;

            if (Task.Project == null)
                Task.Project = _projectNullMarker;

            DataContext = Task;

            NewTaskName.Focus();

            // SelectAll is queued on the dispatcher rather than called now, so it runs after the
            // current loading and focus work has been processed.
            if (Task.IsNew)
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, 
                    new Action<object>(o => NewTaskName.SelectAll()), this);
        }

        // http://stackoverflow.com/questions/3487113/truncate-datetime-to-loss-of-precision
        private DateTime TruncateToMinutes(DateTime dateTime)
        {
            // Drops seconds and sub-second ticks. The Kind is not carried over, so the result is
            // always Unspecified.
            return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, 0);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Moving focus makes the box being typed in lose focus, so a binding that updates on
            // lost focus writes its text into Task before validation runs.
            if (NewTaskName.IsFocused)
                NewTaskComment.Focus();
            else
                NewTaskName.Focus();

            if (!_validationFrame.ValidateWithUi(this))
                return;

            // A countdown from zero is refused here and in StartTask_Click, and focus moves to the
            // start-at box.
            if (Task.IsDown && Task.CountFrom == TimeSpan.Zero)
            {
                MessageBox.Show("Can't start a countdown starting at 0:00:00,\nthis will just cause the timer to stop immediately",
                                    "Can't save task", MessageBoxButton.OK, MessageBoxImage.Hand);
                StartAtBox.Focus();
                return;
            }

            // The markers become null before SaveEdit, so the placeholder objects are never saved
            // on the task.
            if (Task.Client == _clientNullMarker)
                Task.Client = null;

            if (Task.Project == _projectNullMarker)
                Task.Project = null;

            Task.SaveEdit();

            // A non-null Tag marks a save-and-start button; only the presence of the Tag is
            // checked, not its value.
            if (((System.Windows.Controls.Control)sender).Tag != null)
                Task.Start();

            // Commit comes after SaveEdit and the optional Start, so both happen while the
            // transaction is open.
            _transaction.Commit();
            _transaction = null;

            // Setting DialogResult to true closes the window, and Closed then leaves the saved
            // task as it is.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes the window; Closed then stops a new task and rolls back an existing one.
            DialogResult = false;
        }

        #endregion

        #region Presets

        private void PresetTime_Click(object sender, RoutedEventArgs e)
        {
            // DataContext is the task set in Loaded.
            TimerData t = (TimerData)DataContext;
            GetTime dlg = new GetTime();
            dlg.Owner = this;
            // The dialog starts from the task's current full total.
            dlg.OldValue = t.FullTotalTime;
            if (dlg.ShowDialog() == true)
            {
                // Mode 0 passes the entered value, mode 1 passes its negation, and mode 2 passes
                // the value with true. Any other mode changes nothing, but the times are still
                // recalculated.
                switch (dlg.Mode)
                {
                    case 0: t.Preset(dlg.Value, false); break;
                    case 1: t.Preset(-dlg.Value, false); break;
                    case 2: t.Preset(dlg.Value, true); break;
                }

                t.RecalcTimes();
            }
        }
        #endregion

        #region Timer Operations

        private void StartTask_Click(object sender, RoutedEventArgs e)
        {
            // Starting from the window uses the same zero-countdown rule as saving, checked
            // against the values currently being edited.
            if (Task.IsDown && Task.CountFrom == TimeSpan.Zero)
            {
                MessageBox.Show("Can't start a countdown starting at 0:00:00,\nthis will just cause the timer to stop immediately",
                                    "Can't start task", MessageBoxButton.OK, MessageBoxImage.Hand);
                StartAtBox.Focus();
                return;
            }
            Task.Start();
        }

        private void StopTask_Click(object sender, RoutedEventArgs e)
        {
            Task.Stop();
        }

        private void ResetTask_Click(object sender, RoutedEventArgs e)
        {
            Task.Reset();
        }

        private void CompleteTask_Click(object sender, RoutedEventArgs e)
        {
            Task.Complete = true;
        }

        private void UndoCompleteTask_Click(object sender, RoutedEventArgs e)
        {
            Task.Complete = false;
        }
        #endregion

        #region Sound File
        private void BrowseForSound_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new LorriNo.Wpf.CommonDialogs.OpenFileDialog();
            dlg.CheckFileExists = true;
            // Three filter entries, so the dialog offers .wav, .mp3 or .wma one type at a time,
            // with .wav as the default extension.
            dlg.Filter = "WAVE Files (*.wav)|*.wav|MP3 Files (*.mp3)|*.mp3|Windows Media Audio Files (*.wma)|*.wma";
            dlg.DefaultExt = "wav";

            if (dlg.ShowDialog(this) == true)
            {
                ((TimerData)DataContext).SoundFile = dlg.FileName;
            }
        }

        /// <summary>
        /// Reports failures raised through PlayResult; exceptions that Play throws directly are
        /// caught in PlaySound_Click instead.
        /// </summary>
        void PlaySound_PlayResult(object sender, PlaySoundController.PlayResultEventArgs e)
        {
            if (!e.Success)
            {
                MessageBox.Show("Can't play that sound file\nDetails: " + e.Error.Message, 
                    "Error Playing File", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void PlaySound_Click(object sender, RoutedEventArgs e)
        {
            // The same button toggles playback: while a sound is playing, a click stops it and
            // returns.
            if (PlaySound.Playing)
            {
                PlaySound.Stop();
                return;
            }

            var soundFile = ((TimerData)DataContext).SoundFile;

            if (String.IsNullOrEmpty(soundFile))
            {
                MessageBox.Show("You didn't set a sound file", "Error Playing File", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            try
            {
                PlaySound.Play(soundFile);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Can't play that sound file\nDetails: " + ex.Message, 
                    "Error Playing File", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        #endregion

        #region Quick Add Client/Project

        // the code is in a static function to allow the main window to call this as well

        public static void AddClient(
                                Window uiOwner, 
                                Repository repository, 
                                IFactory<ClientData> clientFactory, 
                                ObservableCollection<ClientData> allClients,
                                Action<ClientData> setClient)
        {
            // The validator keeps the dialog open for an empty or all-whitespace name, or a
            // trimmed name that matches an existing client. A null result means the user cancelled
            // and nothing is added.
            string name = GetString.ShowDialog(uiOwner,
                                                "Add New Client",
                                                String.Empty,
                                                "New Client Name:",
                                                String.Empty,
                                                "Clicking Ok will add a new client, to edit or delete\nclients select \"Client List\" from the main menu",
                                                (dlg, value) =>
                                                {
                                                    if (String.IsNullOrEmpty(value) || (value.Trim().Length == 0))
                                                    {
                                                        MessageBox.Show(dlg, "Client must have a name",
                                                                "Add New Client", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                        return false;
                                                    }

                                                    // The duplicate check uses the trimmed text, so "
                                                    // Alpha " is looked up as "Alpha".
                                                    if (repository.FindClientByName(value.Trim()) != null)
                                                    {
                                                        MessageBox.Show(dlg, "A client with this name already exists",
                                                                "Add New Client", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                        return false;
                                                    }

                                                    return true;

                                                });

            if (name != null)
            {
                ClientData cl = clientFactory.Create();
                // The value the dialog returns is stored without trimming here.
                cl.Name = name;
                // When called from this form, the client is saved while the transaction opened in
                // Loaded is still open.
                repository.Save(cl);
                allClients.Add(cl);
                // The callback lets each caller decide where the new client goes; NewClient
                // assigns it to Task.Client.
                setClient(cl);
            }
        }

        private void NewClient(object sender, RoutedEventArgs e)
        {
            AddClient(this, _repository, _clientFactory, _allClients, c => Task.Client = c);
        }

        private void ActivationGridEditGotFocus(object sender, RoutedEventArgs e)
        {
            // Selects the activation row whose editor got focus, so DeleteActivationClick acts on
            // the line being edited.
            FrameworkElement src = sender as FrameworkElement;
            TimerActivation activation = src.DataContext as TimerActivation;
            if (activation != null)
                _activationGrid.SelectedItem = activation;
        }

        public static void AddProject(
                               Window uiOwner,
                               Repository repository,
                               IFactory<ProjectData> projectFactory,
                               ObservableCollection<ProjectData> allProjects,
                               Action<ProjectData> setProject)
        {
            // Works like AddClient, with FindProjectByName as the duplicate check and the result
            // handed to setProject.
            string name = GetString.ShowDialog(uiOwner,
                                                "Add New Project",
                                                String.Empty,
                                                "New Project Name:",
                                                String.Empty,
                                                "Clicking Ok will add a new project, to edit or delete\nprojects select \"Project List\" from the main menu",
                                                (dlg, value) =>
                                                {
                                                    if (String.IsNullOrEmpty(value) || (value.Trim().Length == 0))
                                                    {
                                                        MessageBox.Show(dlg, "Project must have a name",
                                                                "Add New Project", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                        return false;
                                                    }

                                                    if (repository.FindProjectByName(value.Trim()) != null)
                                                    {
                                                        MessageBox.Show(dlg, "A project with this name already exists",
                                                                "Add New Project", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                        return false;
                                                    }

                                                    return true;

                                                });

            if (name != null)
            {
                ProjectData proj = projectFactory.Create();
                proj.Name = name;
                repository.Save(proj);
                allProjects.Add(proj);
                setProject(proj);
            }
        }
        private void NewProject(object sender, RoutedEventArgs e)
        {
            AddProject(this, _repository, _projectFactory, _allProjects, (p) => Task.Project = p);
        }

        #endregion

        #region Activation Timings

        private void NewActivationClick(object sender, RoutedEventArgs e)
        {
            NewActivation dlg = new NewActivation();
            dlg.Owner = this;
            if (dlg.ShowDialog() == true)
            {
                TimerActivation activation = _activationFactory.Create();
                // The owner is set before FillActivation copies the dialog input into the new
                // line.
                activation.Owner = Task;
                dlg.FillActivation(activation);

                Task.Activations.Add(activation);
                // Re-sorting and recalculating keeps the list in order and the totals in step with
                // the new line.
                Task.SortActivations();
                Task.RecalcTimes();
            }
        }

        private void DeleteActivationClick(object sender, RoutedEventArgs e)
        {
            // The focus handlers keep this selection in step with the cell being edited.
            var activation = _activationGrid.SelectedItem as TimerActivation;
            if (activation == null)
            {
                MessageBox.Show(this, "No selected timing line, please select a line before trying to delete it",
                    "Delete Timing", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // No is the default button, so pressing Enter does not delete the line.
            if (MessageBox.Show(this, "Delete timing starting at " + activation.Date.ToShortDateString() + " " + activation.StartText,
                 "Delete Timing", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            // The line is removed from the task's list and deleted from the repository, then the
            // totals are recalculated without it.
            Task.Activations.Remove(activation);
            _repository.Delete(activation);
            Task.RecalcTimes();
        }
        #endregion

        #region IObjectEditorBase Members

        /// <summary>
        /// Must be set before the window loads, since only Loaded reads it.
        /// </summary>
        object IObjectEditorBase.CreationParameter
        {
            get
            {
                return _creationParameter;
            }
            set
            {
                _creationParameter = value;
            }
        }
       
        /// <summary>
        /// Setting a task before showing makes Loaded edit that task instead of creating one.
        /// </summary>
        object IObjectEditorBase.EditedObject
        {
            get
            {
                return Task;
            }
            set
            {
                Task = (TimerData)value;
            }
        }

        /// <summary>
        /// Returns true only when the dialog ended with DialogResult true, which happens only
        /// through Ok_Click.
        /// </summary>
        bool IObjectEditorBase.ShowDialog(Window owner)
        {
            Owner = owner;
            return ShowDialog() == true;
        }
        #endregion

        #region more fixes

        // CellEditTempaltes that are using TextBox don't get Keyboard focus correctly
        private void GridTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // The row object is taken from the text box's DataContext and made the grid's selected
            // item.
            var dep = sender as System.Windows.Controls.TextBox;
            var obj = dep.DataContext;

            if (obj != null)
            {
                _activationGrid.SelectedItem = obj;
            }
        }
        #endregion
    }
}
