/*
 * Holds one event-log entry for data binding and raises PropertyChanged for most of its settable
 * properties. The category text and icon are not set directly but derived: assigning EventCodeName
 * picks them from the name's prefix, and assigning EventType picks them from the enum value. Both
 * setters write the same two fields, strEventType and strImagePath, so whichever of the two is
 * assigned last decides what EventTypeText and ImagePath return. EventTypeText, ImagePath and
 * IsExpanded can also be written directly, but those setters raise no notification, so bound views
 * are not told of such writes.
 */
using ObsaRia;
using System;
using System.ComponentModel;

namespace SoftstarterServiceTool.ViewModel
{
    public class EventlogPSTXObject : INotifyPropertyChanged
    {
        int intEventCount = 0;
        int intEventCode = 0;
        string strEventCodeText = string.Empty;
        string strEventCodeName = string.Empty;
        /// <summary>
        /// The field starts as State_transition, but the EventType setter does not run for this
        /// initial value, so strEventType and strImagePath stay null until EventCodeName or
        /// EventType is assigned.
        /// </summary>
        ObsaRia.EventTypePSTX objEventType = EventTypePSTX.State_transition;
        string strEventLogCategory = string.Empty;
        string strSortCategory = string.Empty;
        /// <summary>
        /// Backing field shared by EventCodeName, EventType and EventTypeText; each assignment to
        /// EventCodeName or EventType replaces it.
        /// </summary>
        string strEventType;
        DateTime dtDateTime;
        int nEventAddInfo;
        string strDescription = string.Empty;
        /// <summary>
        /// Relative component path of the icon image, written by EventCodeName and EventType and
        /// read through ImagePath; null until one of those setters runs.
        /// </summary>
        string strImagePath;
        /// <summary>
        /// Starts true; the IsExpanded setter only stores the flag and raises no PropertyChanged.
        /// </summary>
        private bool _isExpanded = true;

        public int EventCount
        {
            get { return intEventCount; }
            set 
            { 
                intEventCount = value;
                OnPropertyChanged("EventCount");
            }
        }
        public int EventCode
        {
            get { return intEventCode; }
            set 
            { 
                intEventCode = value;
                OnPropertyChanged("EventCode");
            }
        }
        public string EventCodeText
        {
            get { return strEventCodeText; }
            set 
            { 
                strEventCodeText = value;
                OnPropertyChanged("EventCodeText");
            }
        }
        public string EventCodeName
        {
            get { return strEventCodeName; }
            set 
            { 
                // EventCodeName is announced before the derived text and icon change, so handlers
                // of this first notification still see the previous EventTypeText and ImagePath.
                strEventCodeName = value;
                OnPropertyChanged("EventCodeName");
                // The prefixes are tested in this order with case-sensitive StartsWith, so any
                // name beginning with "F" is a Fault, and "Pro", "War" and "Par" are checked only
                // after that. For example, "Protection2" gives "Protection" and Protection.png,
                // while "fault" in lower case falls through to "Run". The name must not be null,
                // because StartsWith is called on it after the EventCodeName notification has
                // already been raised.
                if (strEventCodeName.StartsWith("F"))
                {
                    strEventType = "Fault";
                    OnPropertyChanged("EventTypeText");
                    strImagePath = @"/SoftstarterServiceTool;component/Images/Error.png";
                    OnPropertyChanged("ImagePath");
                }
                else if (strEventCodeName.StartsWith("Pro"))
                {
                    strEventType = "Protection";
                    OnPropertyChanged("EventTypeText");
                    strImagePath = @"/SoftstarterServiceTool;component/Images/Protection.png";
                    OnPropertyChanged("ImagePath");
                }

                else if (strEventCodeName.StartsWith("War"))
                {
                    strEventType = "Warning";
                    OnPropertyChanged("EventTypeText");
                    strImagePath = @"/SoftstarterServiceTool;component/Images/Warning.png";
                    OnPropertyChanged("ImagePath");
                }
                else if (strEventCodeName.StartsWith("Par"))
                {
                    strEventType = "Parameter Change";
                    OnPropertyChanged("EventTypeText");
                    strImagePath = @"/SoftstarterServiceTool;component/Images/Pencil.ico";
                    OnPropertyChanged("ImagePath");
                }
                else
                {
                    strEventType = "Run";
                    OnPropertyChanged("EventTypeText");
                    strImagePath = @"/SoftstarterServiceTool;component/Images/Information.ico";
                    OnPropertyChanged("ImagePath");
                }
                
            }
        }
        /// <summary>
        /// Maps the enum to the same text and icon that EventCodeName uses. Parameter, Fault,
        /// Warning and Protection get their own icon. Every other value, including the initial
        /// State_transition, gets Run and the information icon. Only ImagePath is raised.
        /// </summary>
        public ObsaRia.EventTypePSTX EventType
        {
            get { return objEventType; }
            set 
            { 
                objEventType = value;
                if (objEventType == EventTypePSTX.Parameter_change)
                {
                    strImagePath = @"/SoftstarterServiceTool;component/Images/Pencil.ico";
                    strEventType = "Parameter Change";
                    OnPropertyChanged("ImagePath");
                }
                else if (objEventType == EventTypePSTX.Fault)
                {
                    strImagePath = @"/SoftstarterServiceTool;component/Images/Error.png";
                    strEventType = "Fault";
                    OnPropertyChanged("ImagePath");
                }
                else if (objEventType == EventTypePSTX.Warning)
                {
                    strImagePath = @"/SoftstarterServiceTool;component/Images/Warning.png";
                    strEventType = "Warning";
                    OnPropertyChanged("ImagePath");
                }
                else if (objEventType == EventTypePSTX.Protection)
                {
                    strImagePath = @"/SoftstarterServiceTool;component/Images/Protection.png";
                    strEventType = "Protection";
                    OnPropertyChanged("ImagePath");
                }
                else
                {
                    
                    strImagePath = @"/SoftstarterServiceTool;component/Images/Information.ico";
                    strEventType = "Run";
                    OnPropertyChanged("ImagePath");
                }
            }
        }
        /// <summary>
        /// The getter returns whatever the last EventCodeName, EventType or direct assignment
        /// stored, and it is null before any of them.
        /// </summary>
        public string EventTypeText
        {
            get { return strEventType; }
            // Writes only the backing field without notification; the next EventCodeName or
            // EventType assignment overwrites it.
            set { strEventType = value; }
        }
        public string EventLogCategory
        {
            get { return strEventLogCategory; }
            set 
            { 
                strEventLogCategory = value;
                OnPropertyChanged("EventLogCategory");
            }
        }
        public string EventSortCategory
        {
            get { return strSortCategory; }
            set 
            { 
                strSortCategory = value;
                OnPropertyChanged("EventSortCategory");
            }
        }
        public DateTime DateTime
        {
            get { return dtDateTime; }
            set 
            { 
                dtDateTime = value;
                OnPropertyChanged("DateTime");
            }
        }
        public int EventAddInfo
        {
            get { return nEventAddInfo; }
            set 
            { 
                nEventAddInfo = value;
                OnPropertyChanged("EventAddInfo");
            }
        }
        public string Description
        {
            get { return strDescription; }
            set 
            { 
                strDescription = value;
                OnPropertyChanged("Description");
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged when a handler is attached; the string passed must match the
        /// property name exactly for a binding to refresh.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        public EventlogPSTXObject()
        {

        }
        /// <summary>
        /// Sets only the event code field, without raising EventCode, and leaves the name, category
        /// text and icon unset.
        /// </summary>
        public EventlogPSTXObject(int eventCode)
        {
            this.intEventCode = eventCode;
        } 

        public string ImagePath
        {
            get { return strImagePath; }
            // No notification is raised here, and the next EventCodeName or EventType assignment
            // replaces this value.
            set { strImagePath = value; }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                _isExpanded = value;
            }
        }
    }
}
