using System.Windows;

namespace SoftstarterServiceTool.Dialogs
{
    /// <summary>
    /// Asks a yes/no question: Yes sets DialogResult to true, No or closing leaves it not true.
    /// </summary>
    public partial class ConfirmWindow : Window
    {
        public ConfirmWindow()
        {
            InitializeComponent();
        }

        public string Text
        {
            set { txtText.Text = value; }
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
