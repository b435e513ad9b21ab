using System.ComponentModel;

namespace SoftstarterServiceTool.View
{
    /// <summary>
    /// What a ProgressIndicator shows: a title, a text and the progress in percent; Done once the
    /// work has ended.
    /// </summary>
    public class ProgressIndicatorViewModel : INotifyPropertyChanged
    {
        private int nProgress;
        private string strTitle;
        private string strText;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Title
        {
            get { return strTitle; }
            set
            {
                strTitle = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Title"));
            }
        }

        public string Text
        {
            get { return strText; }
            set
            {
                strText = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Text"));
            }
        }

        public bool Done { get; set; }

        /// <summary>
        /// Set from any thread; the binding follows it.
        /// </summary>
        public int Progress
        {
            get { return nProgress; }
            set
            {
                nProgress = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Progress"));
            }
        }
    }
}
