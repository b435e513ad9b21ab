using System.Windows;

namespace SoftstarterServiceTool
{
    /// <summary>
    /// Lists the fields of the troubleshooting form that are missing or invalid.
    /// </summary>
    public partial class TroubleShootShowMandatoryFields : Window
    {
        public TroubleShootShowMandatoryFields()
        {
            InitializeComponent();
        }

        public TroubleShootShowMandatoryFields(string title) : this()
        {
            Title = title;
        }

        public void SetMessage(string message)
        {
            txtMessage.Text = message;
        }
    }
}
