using System;

namespace ObsaRia
{
    /// <summary>
    /// PSTX Event
    /// </summary>
    public class EventPSTX
    {
        private int intEventID;
        private string strEventIDText;
        private string strEventName;

        private int intLogCategory;
        // strLogCategory is only for UI-purposes, so there is no need for a new type just for that.
        private string strLogCategory = String.Empty;

        private EventTypePSTX _evType = EventTypePSTX.State_transition;
        private string strEventType;
        private long intTimeStamp;
        private string strDescription;
        private int intEventCount;
        private int intEventAddInfo;

        /// <summary>
        /// PSE Event
        /// </summary>
        /// <param name="id">The ID for the event that occured</param>
        public EventPSTX(int id, int evType)
        {
            // Only evType values 1 to 5 set a type; any other value keeps State_transition and
            // leaves the type text null.
            this.intEventID = id;
            if (evType == (int)EventTypePSTX.Fault)
            {
                this._evType = EventTypePSTX.Fault;
                strEventType = "Fault";
            }
            if (evType == (int)EventTypePSTX.Protection)
            {
                this._evType = EventTypePSTX.Protection;
                strEventType = "Protection";
            }
            if (evType == (int)EventTypePSTX.Warning)
            {
                this._evType = EventTypePSTX.Warning;
                strEventType = "Warning";
            }
            if (evType == (int)EventTypePSTX.Parameter_change)
            {
                this._evType = EventTypePSTX.Parameter_change;
                strEventType = "Parameter change";
            }
            if (evType == (int)EventTypePSTX.State_transition)
            {
                this._evType = EventTypePSTX.State_transition;
                strEventType = "Run";
            }
        }

        /// <summary>
        /// PSTX EventID property
        /// </summary>      
        public int EventID
        {
            get { return intEventID; }
            set { intEventID = value; }
        }
        /// <summary>
        /// PSTX Event IDText property
        /// </summary>        
        public string EventIDText
        {
            get { return strEventIDText; }
            set { strEventIDText = value; }
        }
        /// <summary>
        /// PSTX Event Name property
        /// </summary>        
        public string EventName
        {
            get { return strEventName; }
            set { strEventName = value; }
        }

        /// <summary>
        /// PSTX Eventlog category Name property
        /// </summary>      
        public string EventLogCategory
        {
            get { return strLogCategory; }
            set { strLogCategory = value; }
        }

        /// <summary>
        /// PSTX Eventlog category ID property
        /// </summary>      
        public int EventLogCategoryID
        {
            get { return intLogCategory; }
            set { intLogCategory = value; }
        }

        /// <summary>
        /// PSTX Event Type property
        /// </summary>        
        public EventTypePSTX Type
        {
            get { return _evType; }
        }
        /// <summary>
        /// PSE Event Type property
        /// </summary>        
        public string EventTypeText
        {
            get { return strEventType; }
            set { strEventType = value; }
        }

        /// <summary>
        /// PSE Event TimeStamp property
        /// </summary>        
        public long TimeStamp
        {
            get { return intTimeStamp; }
            set { intTimeStamp = value; }
        }
        /// <summary>
        /// PSE Event Description property
        /// </summary>        
        public string Description
        {
            get { return strDescription; }
            set { strDescription = value; }
        }
        /// <summary>
        /// PSE Event Count property indicate the total event count 
        /// </summary>        
        public int EventCount
        {
            get { return intEventCount; }
            set { intEventCount = value; }
        }
        /// <summary>
        /// PSE Additional info Count property
        /// </summary>        
        public int EventAddInfo
        {
            get { return intEventAddInfo; }
            set { intEventAddInfo = value; }
        }
    }
}
