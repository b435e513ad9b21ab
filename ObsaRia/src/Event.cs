/*
 * Builds one event from its numeric ID and info value. A flag bit in the ID sets the category to
 * fault/protection or to information. A per-instance table then maps known IDs to short display
 * codes. Codes that end in "x" get that placeholder replaced with digits taken from the info
 * value. IDs missing from the table get an empty code.
 */
using System;
using System.Collections.Generic;

namespace ObsaRia
{
    /// <summary>
    /// Describes a PSE Event.
    /// </summary>
    public class Event
    {
        private long lSlNum;
        private ushort intID;
        private short intEventInfo;
        private short intIndex;
        private EventType type;
        private String strDescription;
        private string strEventType;
        private string strEventCodeText = String.Empty;
        private long intTimeStamp;

        /// <summary>
        /// Each Event builds its own copy of this table. Only the IDs listed here get a display
        /// code.
        /// </summary>
        Dictionary<UInt16, string> dictEventTable = new Dictionary<UInt16, string>
            {
                {Convert.ToUInt16(PSEEventID.PSE_EF_START_TEST),"SF20"},
                {(ushort)(PSEEventID.PSE_EF_SPEED_GOVERNOR_FAILURE), "SF3x"},
                {(ushort)(PSEEventID.PSE_EF_INTERNAL_FAULT), "SF50"},
                {(ushort)(PSEEventID.PSE_EF_RELAY_FAILURE), "SF4x"},

                {(ushort)(PSEEventID.PSE_EF_SPEED_SWITCH), "EF1x"},
                {(ushort)(PSEEventID.PSE_EF_AUTO_BRAKE_TIME), "EF20"},
                {(ushort)(PSEEventID.PSE_EF_MOTOR_STALL), "EF4x"},
                {(ushort)(PSEEventID.PSE_EF_SUPPLY_FREQUENCY), "EF50"},
                {(ushort)(PSEEventID.PSE_EF_MOTOR_CONNECT), "EF6x"},
                {(ushort)(PSEEventID.PSE_EF_PHASE_UNBALANCE), "EF3x"},

                {(ushort)(PSEEventID.PSE_EF_OVER_TEMPERATURE), "P1"},
                {(ushort)(PSEEventID.PSE_EF_OVER_CURRENT), "P2"},
                {(ushort)(PSEEventID.PSE_EF_UNDER_CURRENT), "P3"}

            };


        /// <summary>
        /// atomatic conv event id to event text
        /// </summary>
        /// <param name="id"></param>
        public Event(ushort id, short eventInfo)
        {
            this.intID = id;
            this.intEventInfo = eventInfo;

            // Any ID with the fault/protection flag bit set counts as a fault; every other ID
            // counts as information.
            if (Convert.ToBoolean(id & (ushort)PSEEventID.PSE_EF_TYPE_FAULT_PROTECTION))
            {
                this.type = EventType.Fault;
                strEventType = "Fault/Protection";
            }
            else
            {
                this.type = EventType.Information;
                strEventType = "Information";
            }

            //translation of the text shown in the grid
            try
            {
                // For an ID that is not in the table, the indexer throws KeyNotFoundException,
                // which the catch below turns into an empty code.
                strEventCodeText = dictEventTable[id];

                
                // Only codes ending in the "x" placeholder are rewritten; codes such as "SF20" or
                // "P1" stay as they are.
                if (strEventCodeText.EndsWith("x"))
                {
                    if (strEventCodeText.StartsWith("EF3"))
                    {
                        string res = eventInfo.ToString();
                        if (!string.IsNullOrEmpty(res))
                        {
                            if (res.Length > 1)
                            {
                                // EF3x takes the second character of the info text. Info 12 gives
                                // "EF32", info 5 gives "EF35", and info -3 gives "EF33", because
                                // "-3" has "3" as its second character.
                                res = res.Substring(1, 1);
                                strEventCodeText = strEventCodeText.Substring(0, strEventCodeText.Length - 1) + res;
                            }
                            else
                            {
                                strEventCodeText = strEventCodeText.Substring(0, strEventCodeText.Length - 1) + eventInfo.ToString();
                            }
                        }
                    }
                    else
                    {
                        // The whole info text replaces the "x": info 7 on "SF3x" gives "SF37", and
                        // info 12 gives "SF312".
                        strEventCodeText = strEventCodeText.Substring(0, strEventCodeText.Length - 1) + eventInfo.ToString();
                    }
                }
                
            }
            catch (KeyNotFoundException)
            {
                strEventCodeText = string.Empty;
            }
        }


        /// <summary>
        /// Event Description property
        /// </summary>
        public long SerialNum
        {
            get { return lSlNum; }
            set { lSlNum = value; }
        }


        /// <summary>
        /// Event Type property
        /// </summary>
        public EventType Type
        {
            // There is no setter, so the category is fixed by the ID given to the constructor.
            // EventTypeText can be changed on its own afterwards.
            get { return this.type; }
        }

        /// <summary>
        /// Event Type property
        /// </summary>
        public string EventTypeText
        {
            get { return strEventType; }
            set { this.strEventType = value; }
        }

        /// <summary>
        /// Event Code 
        /// </summary>
        public string EventCodeText
        {
            get { return strEventCodeText; }
            set { strEventCodeText = value; }
        }
        /// <summary>
        /// Event Index property
        /// </summary>
        public short Index
        {
            get { return intIndex; }
            set { this.intIndex = value; }
        }
        /// <summary>
        /// Event TimeStamp property
        /// </summary>
        public long TimeStamp
        {
            get { return intTimeStamp; }
            set { intTimeStamp = value; }
        }

        /// <summary>
        /// Event ID property
        /// </summary>
        public ushort ID
        {
            get { return intID; }
            set { this.intID = value; }
        }

        /// <summary>
        /// Event Info property
        /// </summary>
        public short EventInfo
        {
            get { return intEventInfo; }
            set { this.intEventInfo = value; }
        }

        public string Description
        {
            get { return strDescription; }
            set { strDescription = value; }
        }
    }
}
