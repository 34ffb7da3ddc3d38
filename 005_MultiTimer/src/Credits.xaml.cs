using System.Windows;

namespace MultiTimer
{
    /// <summary>
    /// Names the libraries the program uses.
    /// </summary>
    public partial class Credits : Window
    {
        public Credits()
        {
            InitializeComponent();
        }
    }
}
