/*
 * Keeps two bounded in-memory event lists, a log and an unread list, each capped at 150 entries
 * and overwritten in ring fashion once full, plus an ID list used to look up descriptions.
 * AddEventToLog converts a seconds-since-1970 timestamp to DateTime ticks and stamps a serial
 * number before storing. AddEventToUnreadEventsList stores events as given. GetEventLog and
 * GetUnreadEventList append copies to the caller's list under the matching lock, and the latter
 * also empties the unread list. Each list has its own lock object, and failures are passed to
 * Common.ErrorHandler.LogError.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace ObsaRia
{
    public class EventCollection : IEnumerable
    {
        /// <summary>
        /// All three lists start empty, so GetEventDescriptionFromID returns null until EventIDList
        /// is assigned; the response handler starts null.
        /// </summary>
        public EventCollection()
        {
            lstEventIDs = new List<Event>();
            lstUnreadEvents = new List<Event>();
            lstEventsLog = new List<Event>();
            objPrintOutMessage = new PrintOutMessage();
        }

        /// <summary>
        /// Reads and writes the same field as RegisterResponseHandler; this class only stores the
        /// handler and never calls it.
        /// </summary>
        public IResponseHandler ResponseHandler
        {
            get { return objResponseHandler; }
            set { objResponseHandler = value; }
        }
        /// <summary>
        /// Returns the live log list rather than a copy; GetEventLog is the locked way to obtain
        /// copies.
        /// </summary>
        public List<Event> EventLog
        {
            get { return lstEventsLog; }
            set { lstEventsLog = value; }
        }

        public List<Event> UnreadEventsList
        {
            set { lstUnreadEvents = value; }
            get { return lstUnreadEvents; }
        }

        public PrintOutMessage PrintOutMessage
        {
            get { return objPrintOutMessage; }
            set { objPrintOutMessage = value; }
        }

        /// <summary>
        /// Stored value only; nothing in this class reads it.
        /// </summary>
        public int PrintOutMessageLength
        {
            get { return intPrintOutMessageLength; }
            set { intPrintOutMessageLength = value; }
        }

        public void RegisterResponseHandler(IResponseHandler handler)
        {
            objResponseHandler = handler;
        }
        
        #region IEnumerable Members
        
        /// <summary>
        /// Enumerates the event log only, not the unread list, and takes no lock.
        /// </summary>
        public IEnumerator GetEnumerator() 
        {
            return lstEventsLog.GetEnumerator();
        }
        
        #endregion

        /// <summary>
        /// Slot the next unread event overwrites once that list holds MAX_LOG_SIZE entries; a value
        /// above 149 makes the next add wrap to slot 0.
        /// </summary>
        public int UnreadListWriteIndex
        {
            set { nUnreadEventListWriteIndex = value; }
            get { return nUnreadEventListWriteIndex; }
        }

        /// <summary>
        /// Ring position for the event log, used the same way once the log is full.
        /// </summary>
        public int LogWriteIndex
        {
            set { nLogWriteIndex = value; }
            get { return nLogWriteIndex; }
        }

        /// <summary>
        /// Static, so one flag value is shared by every instance; this class itself never reads it.
        /// </summary>
        public static bool EventLogFlag
        {
            set { blnEventLogFlag = value; }
            get { return blnEventLogFlag; }
        }

        //***************************************************
        /// <summary>
        /// AddEvenToLog
        /// Description:    this method add an event to the event log.	
        /// Returns:		void
        /// Modification History
        /// 1.0                     June 28, 2013            Created
        //***************************************************
        public void AddEventToLog(Event objEvent)
        {
            try
            {
                lock (EventLogLock)
                {
                    // The 1970-01-01 epoch in ticks is computed once, on the first add, and kept
                    // in startTick for every later conversion.
                    if (bFirstCall)
                    {
                        Calendar cal = new CultureInfo("en-US", false).Calendar;
                        startTick = new DateTime(1970, 1, 1, 0, 0, 0, 0, cal).Ticks;
                        bFirstCall = false;
                    }
                    // Treats the incoming TimeStamp as seconds since 1970 and rewrites it in place
                    // as DateTime ticks (100 ns units); for example, 60 becomes startTick +
                    // 600,000,000.
                    objEvent.TimeStamp = startTick + (objEvent.TimeStamp * 10000000);
                    // Post-increment, so the first event after start or ClearLog gets serial 1.
                    // The counter is static, so all instances draw from one sequence.
                    objEvent.SerialNum = lEventSerialNum++;

                    // Below capacity, events are appended and the index is kept at 0, so the first
                    // overwrite after the list fills replaces slot 0, the oldest entry.
                    if (lstEventsLog.Count < MAX_LOG_SIZE)
                    {
                        lstEventsLog.Add(objEvent);
                        nLogWriteIndex = 0;
                    }
                    else
                    {
                        // 149 is the last slot of a 150-entry list. Example: with index 149 the
                        // event goes to slot 149 and the index becomes 150; the next add takes the
                        // else branch, writing slot 0 and leaving the index at 1.
                        if (nLogWriteIndex <= 149)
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
                // Errors are logged here and not rethrown to the caller.
                Common.ErrorHandler.LogError(err, false);
            }
        }   // End of AddEventToLog method

        public void ClearLog()
        {
            try
            {
                lock (EventLogLock)
                {
                    if (lstEventsLog != null)
                    {
                        lstEventsLog.Clear();
                        nLogWriteIndex = 0;
                        // Resetting the static serial counter also restarts numbering for every
                        // other instance.
                        lEventSerialNum = 1;
                    }
                }
            }
            catch (Exception err)
            {
                Common.ErrorHandler.LogError(err, false);
            }
        }

        public void ClearUnreadEventsList()
        {
            try
            {
                lock (UnreadEventsListLock)
                {
                    if (lstUnreadEvents != null)
                    {
                        lstUnreadEvents.Clear();
                    }
                    // Reset even when the list is null, so the next overwrite cycle starts at slot
                    // 0.
                    nUnreadEventListWriteIndex = 0;
                }
            }
            catch (Exception err)
            {
                Common.ErrorHandler.LogError(err, false);
            }
        }

        //***************************************************
        /// <summary>
        /// GetEventLog
        /// Description:    this method copies the events of the event log list, in the order they are stored, into the given list.	
        /// Arguments:	    SortedLog - List of sorted events
        /// Returns:		number of events in the log
        /// Modification History
        /// 1.0                     June 28, 2013            Created
        //***************************************************

        public int GetEventLog(ref List<Event> SortedLog)
        {
            int nEventCount = 0;
            try
            {
                lock (EventLogLock)
                {
                    // An empty log returns 0 and leaves the caller's list untouched.
                    if (lstEventsLog.Count == 0)
                    {
                        return nEventCount;
                    }
                    for (int nIndex = 0; nIndex < lstEventsLog.Count; nIndex++)
                    {
                        // Each entry is rebuilt as a new Event from ID, EventInfo, TimeStamp,
                        // Description and SerialNum, so reassigning these fields on the copies
                        // does not touch the log. The order is slot order, which after wrapping is
                        // not arrival order.
                        Event objEvent = new Event(lstEventsLog[nIndex].ID, lstEventsLog[nIndex].EventInfo);
                        objEvent.TimeStamp = lstEventsLog[nIndex].TimeStamp;
                        objEvent.Description = lstEventsLog[nIndex].Description;
                        objEvent.SerialNum = lstEventsLog[nIndex].SerialNum;
                        SortedLog.Add(objEvent);
                    }
                    nEventCount = lstEventsLog.Count;
                }
            }
            catch (Exception err)
            {
                Common.ErrorHandler.LogError(err, false);
                // On failure the result is 0, though events already appended to the caller's list
                // stay there.
                nEventCount = 0;
            }
            return nEventCount;
        }   // End of GetEventLog method

        //***************************************************
        /// <summary>
        /// GetUnreadEventList
        /// Description:    this method copies the events of the UnreadMessages list, in the order they are stored, into the given list. 
        ///                 It also clears the Unreadevents list once it returns the list of unread events.
        /// Arguments:	    SortedUnreadEvents - List of sorted unread events
        /// Returns:		number of events in the unread list
        /// Modification History
        /// 1.0                     June 28, 2013            Created
        //***************************************************

        public int GetUnreadEventList(ref List<Event> SortedUnreadEvents)
        {
            int nEventCount = 0;
            try
            {
                lock (UnreadEventsListLock)
                {
                    // Nothing is cleared when the list is empty.
                    if (lstUnreadEvents.Count == 0)
                    {
                        return nEventCount;
                    }
                    for (int nIndex = 0; nIndex < lstUnreadEvents.Count; nIndex++)
                    {
                        Event objEvent = new Event(lstUnreadEvents[nIndex].ID, lstUnreadEvents[nIndex].EventInfo);
                        objEvent.TimeStamp = lstUnreadEvents[nIndex].TimeStamp;
                        objEvent.Description = lstUnreadEvents[nIndex].Description;
                        objEvent.SerialNum = lstUnreadEvents[nIndex].SerialNum;
                        SortedUnreadEvents.Add(objEvent);
                    }
                    nEventCount = lstUnreadEvents.Count;
                    // The write index is not reset here; the next add finds the list below
                    // capacity and sets it back to 0.
                    lstUnreadEvents.Clear();
                }
            }
            catch (Exception err)
            {
                Common.ErrorHandler.LogError(err, false);
                nEventCount = 0;
            }
            return nEventCount;
        }   // End of GetUnreadEventList method

        //***************************************************
        /// <summary>
        /// AddEventToUnreadEventsList
        /// Description:    this method adds new events to the UnreadEvents list	
        /// Returns:		void
        /// Modification History
        /// 1.0                     June 28, 2013            Created
        //***************************************************
        public void AddEventToUnreadEventsList(Event objEvent)
        {
            try
            {
                lock (UnreadEventsListLock)
                {
                    // Same ring scheme as the log, but the event is stored as passed, with no
                    // timestamp conversion or serial number.
                    if (lstUnreadEvents.Count < MAX_LOG_SIZE)
                    {
                        lstUnreadEvents.Add(objEvent);
                        nUnreadEventListWriteIndex = 0;
                    }
                    else
                    {
                        if (nUnreadEventListWriteIndex <= 149)
                        {
                            lstUnreadEvents[nUnreadEventListWriteIndex] = objEvent;
                            nUnreadEventListWriteIndex++;
                        }
                        else
                        {
                            nUnreadEventListWriteIndex = 0;
                            lstUnreadEvents[nUnreadEventListWriteIndex] = objEvent;
                            nUnreadEventListWriteIndex++;
                        }
                    }
                }
            }
            catch (Exception err)
            {
                Common.ErrorHandler.LogError(err, false);
            }
        }   // End of AddEventToUnreadEventsList method

        //***************************************************
        /// <summary>
        /// GetEventDescriptionFromID
        /// Description:    this method get the event description for a given event id by searching the eventID list	
        /// Returns:		event desription
        /// Modification History
        /// 1.0                     June 28, 2013            Created
        //***************************************************
        public string GetEventDescriptionFromID(int eventID)
        {
            string sEventDescription = null;

            // Linear scan that takes the first entry whose ID matches, returning null when none
            // does; no lock is taken.
            foreach (var item in lstEventIDs)
            {
                if (eventID == item.ID)
                {
                    sEventDescription = item.Description;
                    break;
                }
            }
            return sEventDescription;
        }   // End of GetEventDescriptionFromID method

        #region Private Member Variables
        private PrintOutMessage objPrintOutMessage;
        private int intPrintOutMessageLength;
        private List<Event> lstEventsLog;
        private List<Event> lstUnreadEvents;
        private IResponseHandler objResponseHandler;
        private List<Event> lstEventIDs;               // list to hold all the IDs
        /// <summary>
        /// Separate lock objects let log and unread-list operations proceed without blocking each
        /// other.
        /// </summary>
        private object EventLogLock = new object();
        private object UnreadEventsListLock = new object();
        private bool bFirstCall = true;
        /// <summary>
        /// Capacity of both lists; the overwrite branches use 149 as its last index.
        /// </summary>
        public const int MAX_LOG_SIZE = 150;                    // maximum events log 
        private int nLogWriteIndex = 0;
        private int nUnreadEventListWriteIndex = 0;
        static private bool blnEventLogFlag = false;
        private static long lEventSerialNum = 1;                // Serial Number for events
        /// <summary>
        /// Ticks for 1970-01-01 in the en-US calendar, set by the first AddEventToLog call.
        /// </summary>
        private long startTick;
        public List<Event> EventIDList
        {
            set { lstEventIDs = value; }
            get { return lstEventIDs; }
        }
        #endregion        

    }    // End class EventCollection

}
