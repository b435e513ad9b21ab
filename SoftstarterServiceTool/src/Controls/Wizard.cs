using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SoftstarterServiceTool.Controls
{
    /// <summary>
    /// A wizard whose items are its WizardPages. The selected page is shown above the Back, Next,
    /// Finish and Cancel buttons (its template is in App.xaml), which follow the page's flags. Next
    /// raises NextClick and then moves on by the NextStepSize that the page has then, so a handler
    /// keeps the wizard on the page with 0 or skips a page with 2; Back raises PreviousClick and
    /// goes one page back. No page is selected until the window selects one.
    /// </summary>
    public class Wizard : Selector
    {
        public event RoutedEventHandler NextClick;
        public event RoutedEventHandler PreviousClick;
        public event RoutedEventHandler FinishClick;
        public event RoutedEventHandler CancelClick;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            ((Button)GetTemplateChild("PART_Back")).Click += (sender, e) =>
            {
                PreviousClick?.Invoke(this, e);
                SelectedIndex--;
            };
            ((Button)GetTemplateChild("PART_Next")).Click += (sender, e) =>
            {
                WizardPage page = (WizardPage)SelectedItem;
                NextClick?.Invoke(this, e);
                SelectedIndex += page.NextStepSize;
            };
            ((Button)GetTemplateChild("PART_Finish")).Click += (sender, e) => FinishClick?.Invoke(this, e);
            ((Button)GetTemplateChild("PART_Cancel")).Click += (sender, e) => CancelClick?.Invoke(this, e);
        }
    }
}
