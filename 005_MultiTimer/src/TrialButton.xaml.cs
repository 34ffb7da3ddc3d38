/*
 * A Button whose look comes from its XAML; the constructor loads that markup.
 */
using System.Windows.Controls;

namespace MultiTimer
{
    public partial class TrialButton : Button
    {
        public TrialButton()
        {
            InitializeComponent();
        }
    }
}
