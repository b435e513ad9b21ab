using System.ComponentModel;
using System.Windows;

namespace SoftstarterServiceTool.View
{
    /// <summary>
    /// Shows the progress of a ProgressIndicatorViewModel (its DataContext) and stays open until
    /// the model is Done.
    /// </summary>
    public partial class ProgressIndicator : Window
    {
        public ProgressIndicator()
        {
            InitializeComponent();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = !((ProgressIndicatorViewModel)DataContext).Done;
            base.OnClosing(e);
        }
    }
}
