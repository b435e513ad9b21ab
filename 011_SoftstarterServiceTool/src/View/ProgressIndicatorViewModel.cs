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

        public event PropertyChangedEventHandler PropertyChanged;

        public string Title { get; set; }

        public string Text { get; set; }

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
