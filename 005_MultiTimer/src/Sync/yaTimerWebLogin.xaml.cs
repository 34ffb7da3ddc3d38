/*
 * Login dialog where Ok and Cancel set DialogResult, which closes the window and tells the caller
 * which was chosen. On load it removes the minimise and maximise buttons and puts focus on the
 * first field that likely needs typing.
 */
using System.Windows;

namespace MultiTimer.Sync
{
    /// <summary>
    /// Interaction logic for yaTimerWebLogin.xaml
    /// </summary>
    public partial class yaTimerWebLogin : Window
    {
    	public yaTimerWebLogin()
    	{
    		this.InitializeComponent();
    	}

    	private void Ok_Click(object sender, RoutedEventArgs e)
    	{
    		DialogResult = true;
    	}

    	private void Cancel_Click(object sender, RoutedEventArgs e)
    	{
    		DialogResult = false;
    	}

    	private void LearnMore_Click(object sender, RoutedEventArgs e)
    	{
    		WebPageConnector.Open("http://go.timerhost.example?1EBD177E");
    	}

    	private void Window_Loaded(object sender, RoutedEventArgs e)
    	{
			SelvevexWpf.WpfHelper.RemoveMinMax(this);
    		// If a company is already filled in, only the password is left to enter, so focus goes
    		// straight there.
    		if (string.IsNullOrEmpty(_companyBox.Text))
    		{
    			_companyBox.Focus();
    		}
    		else
    		{
    			_passwordBox.Focus();
    		}
    	}
    }
}
