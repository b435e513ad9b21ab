/*
 * Describes one navigation entry: an image source path, a display name and a tag, all given at
 * construction, plus a selection flag. Name and Tag cannot change afterwards, and Source is the
 * only property whose setter raises PropertyChanged, so a bound view follows image swaps but is
 * not told when IsSelected changes.
 */
using System.ComponentModel;

namespace SoftstarterServiceTool.ViewModel
{
    public class NavigationImage : System.ComponentModel.INotifyPropertyChanged
    {
        private string strSource = null;
        private string strTag = null;
        private string strName = null;

        private bool bSelected = false;
        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
        public NavigationImage(string path, string name, string tag)
        {
            strSource = path;
            strName = name;
            strTag = tag;
            OnPropertyChanged("Tag");
        }
        public bool IsSelected
        {
            get { return bSelected; }
            // Stores the flag without raising PropertyChanged.
            set { bSelected = value; }
        }
        public string Tag
        {
            get { return strTag; }
        }
        public string Name
        {
            get { return strName; }
        }
        public string Source 
        {
            get { return strSource; }
            set { strSource = value; OnPropertyChanged("Source"); }
        }
        protected void OnPropertyChanged(string name)
        {
            // Copies the delegate to a local so that the null check and the call use the same
            // handler list.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) 
            {
                 handler(this, new PropertyChangedEventArgs(name)); 
            }
        }
    }
}
