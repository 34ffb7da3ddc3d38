/*
 * Exposes trial-license state to WPF bindings and offers a command that shows a buy-or-activate
 * dialog. The constructor subscribes to ApplicationData.IsTrialChanged and caches IsTrial. While
 * in trial, it schedules UpdateDaysLeft for one minute past the next midnight. Each run raises
 * change notifications for IsTrial and DaysLeft, then schedules the next run while the trial
 * lasts. The other properties read ApplicationData directly and raise no notifications of their
 * own.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using LorriNo.Wpf.Controls;

namespace MultiTimer.UIControllers
{
    [LorriNo.Core.IoC.ServiceProvider(LorriNo.Core.IoC.ReusePolicy.AlwaysCreateNew), LorriNo.Wpf.IoC.CommandTarget]
    public class TrialController : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public TrialController()
        {
            ApplicationData.IsTrialChanged += ApplicationData_IsTrialChanged;
            _isTrial = ApplicationData.IsTrial;
            if (_isTrial)
            {
                var now = DateTime.Now;
                // The target is one minute past the coming midnight. For example, at 22:30 this is
                // 00:01 the next day, a delay of 1 h 31 min, so the refresh lands just after the
                // date has changed.
                var tomorrow = now.Date
                    .AddDays(1)
                    .AddMinutes(1);
                var diff = tomorrow - DateTime.Now;
                DelayDispatch.DelayRun(diff, UpdateDaysLeft);
            }
        }

        private void UpdateDaysLeft()
        {
            RaisePropertyChanged();
            // Rescheduling depends on the cached flag, so the daily chain stops at the first run
            // after the trial ends.
            if (_isTrial)
            {
                {
                    var now = DateTime.Now;
                    var tomorrow = now.Date
                        .AddDays(1)
                        .AddMinutes(1);
                    var diff = tomorrow - DateTime.Now;
                    DelayDispatch.DelayRun(diff, UpdateDaysLeft);
                }
            }
        }

        private void ApplicationData_IsTrialChanged(object sender, EventArgs e)
        {
            // Refreshes the cached flag before notifying, so bindings read the new value.
            _isTrial = ApplicationData.IsTrial;
            this.RaisePropertyChanged();
        }

        public int DaysLeft
        { get { return ApplicationData.DaysLeft; } }
        
        public bool IsTrial 
        { get { return _isTrial; } }
        
        public string FullVersionString
        { get { return "Version " + ApplicationData.VersionName; } }

        /// <summary>
        /// True when ApplicationData.OneMoreTime is false.
        /// </summary>
        public bool IsOneLastTime
        { get {return !ApplicationData.OneMoreTime; } }

        private bool _isTrial;

        private void RaisePropertyChanged()
        {
            // A local copy keeps the null check and the calls on the same delegate, even if a
            // handler unsubscribes in between.
            var local = PropertyChanged;
            if (local != null)
            {
                local(this, new PropertyChangedEventArgs("IsTrial"));
                local(this, new PropertyChangedEventArgs("DaysLeft"));
            }
        }

        public static readonly RoutedCommand ActivateCommand = new RoutedCommand("ActivateCommand", typeof(TrialController));

        private void ActivateCommandExecute()
        {
            TaskDialog.ShowDialog(
                null,
                "Buy and Activate yaTimer",
                null,
                "Buy and Activate yaTimer",
                "After you buy a yaTimer license on the Contoso web site you will receive your activation code via e-mail",
                new TaskDialogItem[]
                {
                new TaskDialogItem
                {
                    Title = "Buy A yaTimer License Now",
                    Description = "Go to the Contoso web site and buy a yaTimer license",
                    Click = (sender, item) =>
                    {
                        WebPageConnector.Open("http://go.contoso.example?CD3463F0");
                        return false;
                    },
                },
                new TaskDialogItem
                {
                    Title = "I Already Have an Activation Code",
                    Description = "I already received my activation code and I want to activate yaTimer now",
                    Click = (sender, item) =>
                    {
                        // The activation request's result is this item's Click return value,
                        // unlike the buy item's fixed false.
                        return ApplicationData.RequestActivationCode(sender);
                    }
                },
                new TaskDialogItem
                {
                    Title = "Cancel",
                    Description = "Return to yaTimer, activate at a later time"
                }
                });
        }
    }
}
