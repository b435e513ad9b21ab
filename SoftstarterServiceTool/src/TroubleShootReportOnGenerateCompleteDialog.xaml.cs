/*
 * Shows a message and a directory path that the caller supplies through the two setters before
 * display; one button launches that path and closes the window, the other only closes it.
 */
using System.Windows;


namespace SoftstarterServiceTool
{
    /// <summary>
    /// Interaction logic for TroubleShootReportOnGenerateCompleteDialog.xaml
    /// </summary>
    public partial class TroubleShootReportOnGenerateCompleteDialog : Window
    {
        public TroubleShootReportOnGenerateCompleteDialog()
        {
            InitializeComponent();
        }


        public void SetReportMessage(string strMessage)
        {
            txtReportMessage.Text = strMessage;
        }

        public void SetReportDirectory(string strReportDirectory)
        {
            txtReportDirectory.Text = strReportDirectory;
        }

       
        private void btnOpenDirectory_Click(object sender, RoutedEventArgs e)
        {
            // Starts whatever the directory box holds, so SetReportDirectory should run first; an
            // empty path makes Process.Start throw, and Close is then skipped.
            System.Diagnostics.Process.Start(txtReportDirectory.Text);
            Close();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
