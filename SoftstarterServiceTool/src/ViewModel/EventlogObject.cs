/*
 * Holds one event-log row for data binding; most setters store a field and raise PropertyChanged
 * for that property. Assigning EventCodeText sorts the code by prefix and sets both the type text
 * and the icon. Assigning EventType sets only the icon, so after it the type text can still
 * describe an older code. The hex constructor writes its fields directly and raises nothing, and
 * it leaves type text, icon, date and time null.
 */
using ObsaRia;
using System;
using System.ComponentModel;

namespace SoftstarterServiceTool.ViewModel
{
    /// <summary>
    /// One event-log row for binding. EventTypeText and ImagePath are derived from EventType or
    /// EventCodeText, whichever was set last.
    /// </summary>
    public class EventlogObject : INotifyPropertyChanged
    {
        long lSlNum;
        /// <summary>
        /// Written by EventCodeText and by the EventTypeText setter, never by EventType.
        /// </summary>
        string strEventType;
        EventType objEventType;
        string strImagePath;
        string strDate;
        string strTime;
        /// <summary>
        /// These three start empty rather than null, so reading them before the first assignment
        /// gives "" and not null.
        /// </summary>
        string strDescription = string.Empty;
        short nEventInfo;
        string strEventCode = string.Empty;
        string strEventCodeText = string.Empty;

        public long SerialNum
        {
            get { return lSlNum; }
            set 
            { 
                lSlNum = value;
                OnPropertyChanged("SerialNum");
            }
        }
        public string EventTypeText
        {
            get { return strEventType; }
            // Stores without notifying, so a bound view sees a new type text only when
            // EventCodeText raises EventTypeText.
            set { strEventType = value; }
        }
        /// <summary>
        /// Only Information gets the information icon. Every other value gets the error icon.
        /// EventTypeText is left as it was.
        /// </summary>
        public EventType EventType
        {
            get { return objEventType; }
            set 
            { 
                objEventType = value;
                if (objEventType == EventType.Information)
                {
                    strImagePath = @"/SoftstarterServiceTool;component/Images/Information.ico";
                    OnPropertyChanged("ImagePath");
                }
                else
                {
                    strImagePath = @"/SoftstarterServiceTool;component/Images/Error.png";
                    OnPropertyChanged("ImagePath");
                }

            }
        }
        public string ImagePath
        {
            get { return strImagePath; }
            // Raises nothing, so a bound view sees a new icon only when EventType or EventCodeText
            // raises ImagePath.
            set { strImagePath = value; }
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
        public string Date
        {
            get { return strDate; }
            set 
            { 
                strDate = value;
                OnPropertyChanged("Date");
            }
        }
        public string Time
        {
            get { return strTime; }
            set 
            { 
                strTime = value;
                OnPropertyChanged("Time");
            }
        }
        public short EventInfo
        {
            get { return nEventInfo; }
            set 
            { 
                nEventInfo = value;
                OnPropertyChanged("EventInfo");
            }
        }
        public string EventCode
        {
            get { return strEventCode; }
            set
            { 
                strEventCode = value;
                OnPropertyChanged("EventCode");
            }
        }
        public string EventCodeText
        {
            get { return strEventCodeText; }
            set
            {
                strEventCodeText = value;
                // Raised before the prefix test, so on a null value listeners are told of the
                // change just before StartsWith throws. Traced: "SF03" and "EF1" give Fault, "P7"
                // gives Protection, "E1" and "sf03" give Information.
                OnPropertyChanged("EventCodeText");
                // "SF" and "EF" are tested before "P", so fault codes never fall into Protection.
                // The match is case-sensitive. Anything not matched is Information. A null value
                // throws at StartsWith.
                if (strEventCodeText.StartsWith("SF") || strEventCodeText.StartsWith("EF"))
                {
                    strEventType = "Fault";
                    OnPropertyChanged("EventTypeText");
                    strImagePath = @"/SoftstarterServiceTool;component/Images/Error.png";
                    OnPropertyChanged("ImagePath");
                }
                else if (strEventCodeText.StartsWith("P"))
                {
                    strEventType = "Protection";
                    OnPropertyChanged("EventTypeText");
                    strImagePath = @"/SoftstarterServiceTool;component/Images/Protection.png";
                    OnPropertyChanged("ImagePath");
                }
                else
                {
                    strEventType = "Information";
                    OnPropertyChanged("EventTypeText");
                    strImagePath = @"/SoftstarterServiceTool;component/Images/Information.ico";
                    OnPropertyChanged("ImagePath");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            // With no handler attached, setters just store their values and nothing is raised.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Every field keeps its initializer, so the only non-null strings are Description,
        /// EventCode and EventCodeText.
        /// </summary>
        public EventlogObject()
        {

        }
        /// <summary>
        /// The code is written as unpadded lowercase hex, so 10 gives "0xa" and 0x1A2 gives
        /// "0x1a2". No type is set, so ImagePath stays null.
        /// </summary>
        public EventlogObject(UInt16 eventCode, Int16 eventInfo)
        {
            this.nEventInfo = eventInfo;
            // The UInt16 argument widens to int for the conversion, so the whole range stays
            // positive; 65535 gives "0xffff", and 0 gives "0x0".
            this.strEventCode = "0x" + Convert.ToString(eventCode, 16);
        } 
    }
}
