/*
 * Shows the tasks flagged as deleted inside a chosen date range and lets the user restore them one
 * at a time. The constructor makes the nested Data object the DataContext, and Data loads the list
 * at once for the last seven days up to today. The filter button reloads that list using whatever
 * dates are bound at the time. The undelete button clears the task's Deleted flag, saves and
 * commits inside a repository transaction, and only then drops the row from the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using LorriNo.Core.DataAccess;
using LorriNo.Wpf.UIInterfaces;

namespace MultiTimer
{
    public partial class DeletedTasksWindow : Window
    {
        private IEditingUIController _editingUi;
        private Repository _repository;

        public DeletedTasksWindow(Repository repository, IEditingUIController editingUi)
        {
            _repository = repository;
            _editingUi = editingUi;
            InitializeComponent();

            // Data runs its first query in its constructor, so the list is already filled when the
            // window appears.
            DataContext = new Data(repository);
        }

        void FilterClick(object sender, RoutedEventArgs e)
        {
            ((Data)DataContext).RunFilter();
        }

        void UndeleteTaskClick(object sender, RoutedEventArgs e)
        {
            using(var tran = _repository.BeginTransaction())
            {
                // The clicked button inherits the row's DataContext from the item template, so it
                // is the TimerData of that row.
                var task = (TimerData)((FrameworkElement) sender).DataContext;
                task.Deleted = false;
                task.Save();
                // The row is removed only after the commit succeeds; if Save or Commit throws, the
                // task stays listed.
                tran.Commit();

                ((Data)DataContext).Tasks.Remove(task);
            };
        }

        class Data: INotifyPropertyChanged
        {
            IList<TimerData> _tasks = new ObservableCollection<TimerData>();
            DateTime _startDisplayDate;
            DateTime _endDisplayDate;

            /// <summary>
            /// Neither date setter raises PropertyChanged; a new value only takes effect at the
            /// next RunFilter.
            /// </summary>
            public DateTime StartDisplayDate
            {
                get { return _startDisplayDate; }
                set { _startDisplayDate = value; }
            }

            public DateTime EndDisplayDate
            {
                get { return _endDisplayDate; }
                set { _endDisplayDate = value; }
            }

            private Repository _repository;

            public Data(Repository repository)
            {
                _repository = repository;
                _endDisplayDate = DateTime.Now.Date;
                // The range starts at midnight seven days before today.
                _startDisplayDate = _endDisplayDate.AddDays(-7);
                RunFilter();
            }

            public IList<TimerData> Tasks
            {
                get { return _tasks; }
            }
        
            public void RunFilter()
            {
                // The same ObservableCollection is cleared and refilled rather than replaced, so
                // bound views see each removal and addition.
                _tasks.Clear();
                // The end date is a midnight value, so adding one day makes the upper bound the
                // following midnight and covers the whole end day.
                foreach (var task in _repository.FindTasksByDeleteTime(_startDisplayDate, _endDisplayDate.AddDays(1)))
                {
                    _tasks.Add(task);
                }

                // The Tasks reference itself never changes; the item changes are already reported
                // by the collection.
                OnPropertyChanged("Tasks");
            }

            protected void OnPropertyChanged(string prop)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(prop));
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }

    }
}
