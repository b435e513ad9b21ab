/*
 * Defines one wizard page as six dependency properties for the button flags plus a plain
 * NextStepSize. The Wizard's Next handler reads NextStepSize after NextClick has run. Because the
 * flags are dependency properties, XAML can bind or style them and a change to one reaches
 * anything bound to it; NextStepSize raises no change notice.
 */
using System.Windows;
using System.Windows.Controls;

namespace SoftstarterServiceTool.Controls
{
    /// <summary>
    /// One page of a Wizard. Its flags enable and show the wizard's buttons while it is selected;
    /// by default only Back and Finish are disabled.
    /// </summary>
    public class WizardPage : ContentControl
    {
        /// <summary>
        /// Each default in PropertyMetadata must match the registered type, bool here and
        /// Visibility for the two Show properties, or the registration throws.
        /// </summary>
        public static readonly DependencyProperty CanNextProperty = DependencyProperty.Register("CanNext", typeof(bool), typeof(WizardPage), new PropertyMetadata(true));
        public static readonly DependencyProperty CanPreviousProperty = DependencyProperty.Register("CanPrevious", typeof(bool), typeof(WizardPage), new PropertyMetadata(false));
        public static readonly DependencyProperty CanCancelProperty = DependencyProperty.Register("CanCancel", typeof(bool), typeof(WizardPage), new PropertyMetadata(true));
        public static readonly DependencyProperty CanFinishProperty = DependencyProperty.Register("CanFinish", typeof(bool), typeof(WizardPage), new PropertyMetadata(false));
        /// <summary>
        /// These take Visibility rather than bool, so a page can hide its Finish or Cancel button
        /// instead of only disabling it.
        /// </summary>
        public static readonly DependencyProperty ShowFinishProperty = DependencyProperty.Register("ShowFinish", typeof(Visibility), typeof(WizardPage), new PropertyMetadata(Visibility.Visible));
        public static readonly DependencyProperty ShowCancelProperty = DependencyProperty.Register("ShowCancel", typeof(Visibility), typeof(WizardPage), new PropertyMetadata(Visibility.Visible));

        /// <summary>
        /// WPF's XAML loader and bindings set the value store directly, not through these wrappers,
        /// so any logic added to a getter or setter would be skipped.
        /// </summary>
        public bool CanNext
        {
            get { return (bool)GetValue(CanNextProperty); }
            set { SetValue(CanNextProperty, value); }
        }

        public bool CanPrevious
        {
            get { return (bool)GetValue(CanPreviousProperty); }
            set { SetValue(CanPreviousProperty, value); }
        }

        public bool CanCancel
        {
            get { return (bool)GetValue(CanCancelProperty); }
            set { SetValue(CanCancelProperty, value); }
        }

        public bool CanFinish
        {
            get { return (bool)GetValue(CanFinishProperty); }
            set { SetValue(CanFinishProperty, value); }
        }

        public Visibility ShowFinish
        {
            get { return (Visibility)GetValue(ShowFinishProperty); }
            set { SetValue(ShowFinishProperty, value); }
        }

        public Visibility ShowCancel
        {
            get { return (Visibility)GetValue(ShowCancelProperty); }
            set { SetValue(ShowCancelProperty, value); }
        }

        /// <summary>
        /// How many pages Next moves on from this page.
        /// </summary>
        public int NextStepSize { get; set; } = 1;
    }
}
