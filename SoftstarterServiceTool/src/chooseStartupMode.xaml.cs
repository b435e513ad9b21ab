/*
 * Startup dialog, centered on screen, where clicking an image picks the mode and closes the
 * window. The PSE image sets DialogResult to true and the PSTX image sets it to false, so the
 * caller reads the choice from the dialog result.
 */
using System.Windows;
using System.Windows.Input;

namespace SoftstarterServiceTool
{
    /// <summary>
    /// Interaction logic for ChooseStartupMode.xaml
    /// </summary>
    public partial class ChooseStartupMode : Window
    {
        public ChooseStartupMode()
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

        }

        private void imgPSE_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.DialogResult = true;
        }

        private void imgPSTX_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
