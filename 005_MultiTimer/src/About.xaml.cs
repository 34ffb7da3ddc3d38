/*
 * A dialog window whose bindings read from the trial controller. Its buttons open web pages,
 * request an activation code, start an update check through a factory-created controller, or show
 * the credits window modally.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MultiTimer.UIControllers;
using LorriNo.Core.ActionInterfaces;
using SelvevexWpf;

namespace MultiTimer
{
  public partial class About : Window
  {
    private IFactory<UpdatesController> _updateFactory;
    public About(TrialController trialUI, IFactory<UpdatesController> updateFactory)
    {
      _updateFactory = updateFactory;
      // Set before InitializeComponent so the XAML bindings resolve against the trial controller
      // as soon as they are created.
      DataContext = trialUI;
      InitializeComponent();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
      base.OnSourceInitialized(e);
      // Called here rather than in the constructor because the native window handle exists only
      // from source initialization on.
      WpfHelper.RemoveMinMax(this);
    }

    private void Buy_Click(object sender, RoutedEventArgs ea)
    {
      WebPageConnector.Open("http://go.vendor.example?CD3463F0");
    }

    private void HaveCode_Click(object sender, RoutedEventArgs ea)
    {
      ApplicationData.RequestActivationCode(this);
    }

    private void CheckForUpdates_Click(object sender, RoutedEventArgs ea)
    {
      // Each click gets a new controller from the factory.
      var controller = _updateFactory.Create();
      controller.CheckForUpdates(true);
    }

    private void SendFeedback_Click(object sender, RoutedEventArgs ea)
    {
      WebPageConnector.Open("http://go.vendor.example?913AC448");
    }

    private void Credits_Click(object sender, RoutedEventArgs e)
    {
      // Owner ties the credits window to this one, and ShowDialog blocks until it closes.
      new Credits { Owner=this }.ShowDialog();
    }
  }
}
