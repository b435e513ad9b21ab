using System.Windows;

namespace SoftstarterServiceTool
{
    /// <summary>
    /// A borderless notice shown while the program reconnects to the unit.
    /// </summary>
    public partial class SplashWindow : Window
    {
        public SplashWindow(string deviceId, bool startup)
        {
            InitializeComponent();
            txtMessage.Text = "Connecting to the " + deviceId + ", please wait...";
        }
    }
}
