/*
 * Lists tasks completed within a date range, which defaults to the seven days before today through
 * today, and lets the user edit a task or flip its completed flag. The nested Data object is the
 * DataContext. It holds the range and the list of tasks, and it re-queries the repository when
 * RunFilter is called. Completing or uncompleting a task saves it in its own transaction but does
 * not re-run the query, so the list changes only on the next filter.
 */
namespace MultiTimer
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows;
    using LorriNo.Wpf.UIInterfaces;

    public partial class CompletedTasksWindow : Window
    {
        private IEditingUIController _editingUi;
        private Repository _repository;

        public CompletedTasksWindow(Repository repository, IEditingUIController editingUi)
        {
            _repository = repository;
            _editingUi = editingUi;
            InitializeComponent();
            this.DataContext = new Data(repository);
        }

        private void FilterClick(object sender, RoutedEventArgs e)
        {
            ((Data)this.DataContext).RunFilter();
        }

        private void EditTaskClick(object sender, RoutedEventArgs e)
        {
            // The row's bound object, presumably a TimerData, is passed to the editing controller
            // together with this window.
            _editingUi.EditObject(this, ((FrameworkElement)sender).DataContext);
        }

        private void CompleteTaskClick(object sender, RoutedEventArgs e)
        {
            // The row's DataContext must be a TimerData, or the cast throws. The flag change and
            // the save are committed together.
            using (var transaction = _repository.BeginTransaction())
            {
                var task = (TimerData)((FrameworkElement)sender).DataContext;
                task.Complete = true;
                task.Save();
                transaction.Commit();
            }
        }

        private void UncompleteTaskClick(object sender, RoutedEventArgs e)
        {
            using (var transaction = _repository.BeginTransaction())
            {
                var task = (TimerData)((FrameworkElement)sender).DataContext;
                task.Complete = false;
                task.Save();
                transaction.Commit();
            }
        }

        private class Data : INotifyPropertyChanged
        {
            private IList<TimerData> _tasks;
            private DateTime _startDisplayDate;
            private DateTime _endDisplayDate;
            private Repository _repository;

            public Data(Repository repository)
            {
                _repository = repository;
                // DateTime.Now.Date gives midnight today, and the start is midnight seven days
                // earlier.
                _endDisplayDate = DateTime.Now.Date;
                _startDisplayDate = _endDisplayDate.AddDays(-7);
                RunFilter();
            }

            public void RunFilter()
            {
                // The upper bound is midnight after the end date, so tasks completed during the
                // end day fall in the range. For example, an end of day D gives a bound of D+1 at
                // 00:00.
                _tasks = _repository.FindTasksByCompleteTime(_startDisplayDate, _endDisplayDate.AddDays(1));
                OnPropertyChanged("Tasks");
            }

            /// <summary>
            /// Neither setter raises PropertyChanged or re-queries; a new range takes effect on the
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

            public IList<TimerData> Tasks
            {
                get { return _tasks; }
            }

            protected void OnPropertyChanged(string prop)
            {
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(prop));
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }
    }
}
