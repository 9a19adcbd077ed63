/*
 * Splash window showing one status message, set through SetStatus.
 */
using System.Windows;

namespace TracerWPF
{
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            InitializeComponent();
        }

        public void SetStatus(string message)
        {
            // For example, "Loading" is shown as "Loading...".
            TxtStatus.Text = message + "...";
        }
    }
}
