using System.Windows;

namespace SoftstarterServiceTool
{
    /// <summary>
    /// A borderless notice shown while the program starts or reconnects to the unit.
    /// </summary>
    public partial class SplashWindow : Window
    {
        public SplashWindow(string deviceId, bool startup)
        {
            InitializeComponent();
            txtMessage.Text = startup ? "Starting the service tool..." : "Connecting to the " + deviceId + ", please wait...";
        }
    }
}
