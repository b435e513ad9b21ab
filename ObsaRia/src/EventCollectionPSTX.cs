using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Common;

namespace ObsaRia
{
    /// <summary>
    /// Log of up to 535 events kept as a ring; unread events are found by comparing the log with a
    /// snapshot taken at the last read.
    /// </summary>
    public class EventCollectionPSTX : IEnumerable
    {
        public EventCollectionPSTX()
        {
            lstEventIDs = new List<EventPSTX>();
            lstEventsLog = new List<EventPSTX>();
        }


        #region IEnumerable Members

        public IEnumerator GetEnumerator()
        {
            return lstEventsLog.GetEnumerator();
        }

        #endregion

        public List<EventPSTX> EventLog
        {
            get { return lstEventsLog; }
            set { lstEventsLog = value; }
        }

        public List<EventPSTX> EventIDList
        {
            set { lstEventIDs = value; }
            get { return lstEventIDs; }
        }

       
        public void ClearLog()
        {
            try
            {
                lock (EventLogLock)
                {
                    if (lstEventsLog != null)
                    {
                        // The read snapshot is kept, so events added again with the same four key
                        // fields still count as read.
                        lstEventsLog.Clear();
                        nLogWriteIndex = 0;
                    }
                }
            }
            catch (Exception err)
            {
                ErrorHandler.LogError(err, false);
            }
        }
        //***************************************************
        /// <summary>
        /// AddEvenToLog
        /// Description:    this method add an event to the event log.	
        /// Returns:		void
        /// Modification History
        /// 1.0                     June 28, 2013            Created
        //***************************************************
        public void AddEventToLog(EventPSTX objEvent)
        {
            try
            {
                lock (EventLogLock)
                {
                    if (bFirstCall)
                    {
                        Calendar cal = new CultureInfo("en-US", false).Calendar;
                        bFirstCall = false;
                    }
                    // Ring buffer as in EventCollection; 534 is MAX_LOG_SIZE - 1 and must change
                    // with it. Events are stored as passed, with no timestamp conversion or serial
                    // number.
                    if (lstEventsLog.Count < MAX_LOG_SIZE)
                    {
                        lstEventsLog.Add(objEvent);
                        nLogWriteIndex = 0;
                    }
                    else
                    {
                        if (nLogWriteIndex <= 534)
                        {
                            lstEventsLog[nLogWriteIndex] = objEvent;
                            nLogWriteIndex++;
                        }
                        else
                        {
                            nLogWriteIndex = 0;
                            lstEventsLog[nLogWriteIndex] = objEvent;
                            nLogWriteIndex++;
                        }
                    }
                }
            }

            catch (Exception err)
            {
                ErrorHandler.LogError(err, false);
            }
        }   // End of AddEventToLog method

        //***************************************************
        /// <summary>
        /// GetEventLog
        /// Description:    this method adds the events of the event log list, in the order they are stored, to the given list.	
        /// Arguments:	    SortedLog - List of sorted events
        /// Returns:		0
        /// Modification History
        /// 1.0                     June 28, 2013            Created
        //***************************************************

        public int GetEventLog(ref List<EventPSTX> lstSortedEvents)
        {
            lock (EventLogLock)
            {
                // Adds the stored objects themselves, not copies, and the method always returns 0.
                for (int nIndex = 0; nIndex < lstEventsLog.Count; nIndex++)
                {
                    lstSortedEvents.Add(lstEventsLog[nIndex]);
                }
                // The snapshot makes every event now in the log count as read for
                // GetUnreadEventList.
                lstReadEvents = new List<EventPSTX>(lstEventsLog);
            }

            return 0;
        }   // End of GetEventLog method

        /// <summary>
        /// Adds the events of the log that neither GetEventLog nor this method has handed out yet
        /// (the log is read anew from the unit each time), and counts them as read.
        /// Returns:		number of unread events
        /// </summary>
        public int GetUnreadEventList(ref List<EventPSTX> SortedUnreadEvents)
        {
            int nEventCount = 0;
            lock (EventLogLock)
            {
                foreach (EventPSTX objEvent in lstEventsLog)
                {
                    // An event counts as read when category, ID, timestamp and count all match an
                    // entry in the snapshot, so two identical entries are reported or skipped
                    // together. Cost grows with log size times snapshot size, up to 535 by 535.
                    if (!lstReadEvents.Exists(read => read.EventLogCategoryID == objEvent.EventLogCategoryID && read.EventID == objEvent.EventID
                        && read.TimeStamp == objEvent.TimeStamp && read.EventCount == objEvent.EventCount))
                    {
                        SortedUnreadEvents.Add(objEvent);
                        nEventCount++;
                    }
                }
                lstReadEvents = new List<EventPSTX>(lstEventsLog);
            }
            return nEventCount;
        }

        public void RegisterResponseHandler(IResponseHandler handler)
        {
            objResponseHandler = handler;
        }
        #region Private Member Variables


        private List<EventPSTX> lstEventsLog;
        private List<EventPSTX> lstEventIDs;               // list to hold all the IDs
        private List<EventPSTX> lstReadEvents = new List<EventPSTX>();   // events already handed out
        private int nLogWriteIndex = 0;
        public const int MAX_LOG_SIZE = 535;
        private IResponseHandler objResponseHandler;
        private object EventLogLock = new object();
        private bool bFirstCall = true;
        #endregion        

    }    // End class EventCollectionPSTX

}
