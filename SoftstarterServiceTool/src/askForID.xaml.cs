using System.Windows;
using System.Windows.Input;

namespace SoftstarterServiceTool
{
    /// <summary>
    /// Interaction logic for AskForID.xaml
    /// </summary>
    public partial class AskForID : Window
    {
        public AskForID()
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

        }

        private void askOkButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void idText_KeyDown(object sender, KeyEventArgs e)
        {
            // Return accepts the dialog the same way as the OK button, so only once a model is
            // chosen and OK is enabled.
            if (e.Key == Key.Return && askOkButton.IsEnabled)
            {
                this.DialogResult = true;                
            }
        }

        private void comboPSTXModel_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The first item, "Select...", is a placeholder, so OK stays disabled until a rating
            // is chosen.
            if (((System.Windows.Controls.ComboBoxItem)comboPSTXModel.SelectedItem).Content.ToString() == "Select...")
            {
                askOkButton.IsEnabled = false;
            }
            else
            {
                askOkButton.IsEnabled = true;
            }
        }
    }
}
