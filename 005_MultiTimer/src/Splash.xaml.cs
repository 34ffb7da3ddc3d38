/*
 * Splash window that is its own binding source, so its XAML can show VersionName: the application
 * version with the word Version in front.
 */
using System;
using System.Windows;

namespace MultiTimer
{
    /// <summary>
    /// Interaction logic for Splash.xaml
    /// </summary>
    public partial class Splash : Window
    {
        public Splash()
        {
            DataContext = this;
            InitializeComponent();
        }

        public string VersionName
        {
            get
            {
                return "Version " + ApplicationData.VersionName;
            }
        }
    }
}
