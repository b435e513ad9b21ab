using System;
using System.Threading;
using Common;
using ObsaRia;

namespace SoftstarterBL
{
    /// <summary>
    /// Watches the connected unit between Start and Stop: polls its system message, refreshes the
    /// parameters when the unit reports a changed setup and reads the unread events when it reports
    /// them. It is the handler that the PSE event collection calls once the unread events are read,
    /// and tells its subscribers of them on the poll's thread.
    /// </summary>
    public class EventLogger : IResponseHandler
    {
        /// <summary>
        /// Milliseconds between two polls of the system message.
        /// </summary>
        internal const int PollPeriod = 500;

        public event Action OnNewEventHandler;

        /// <summary>
        /// Null while stopped. Each poll gets its timer as state, so a poll of a timer since
        /// stopped does nothing.
        /// </summary>
        private volatile Timer objPollTimer = null;
        private object pollLock = new object();

        /// <summary>
        /// Clears the connected unit's event log (every log of a PSTX).
        /// </summary>
        public bool ClearEventLog()
        {
            ISSCommunicationProtocol protocol = BLInterface.SSCommManager;
            return protocol != null && protocol.ClearEventLog();
        }

        /// <summary>
        /// Called by the PSE event collection; UNREAD_EVENT tells that the unread events have been
        /// read into its unread list.
        /// </summary>
        public void OnResponse(MsgResponse msgResponse)
        {
            if (Equals(msgResponse.ReturnData, EventFieldTypes.UNREAD_EVENT))
            {
                ReportNewEvents();
            }
        }

        protected void ReportNewEvents()
        {
            Action handler = OnNewEventHandler;
            if (handler != null)
            {
                handler();
            }
        }

        /// <summary>
        /// Reads the unread events; the PSE event collection reports them through OnResponse.
        /// </summary>
        protected virtual void ReadUnreadEvents(ISSCommunicationProtocol protocol)
        {
            protocol.GetUnreadEvent();
        }

        /// <summary>
        /// Starts watching the unit that BLInterface has just connected.
        /// </summary>
        internal void Start()
        {
            Stop();
            BLInterface.SSCommManager.EventCollection.RegisterResponseHandler(this);
            objPollTimer = new Timer(Poll);
            objPollTimer.Change(PollPeriod, PollPeriod);
        }

        /// <summary>
        /// Ends the polling; a poll under way finishes without being waited for.
        /// </summary>
        internal void Stop()
        {
            if (objPollTimer != null)
            {
                objPollTimer.Dispose();
                objPollTimer = null;
            }
        }

        private void Poll(object timer)
        {
            // A poll that is still running when the timer fires again is left to finish.
            if (timer != objPollTimer || !Monitor.TryEnter(pollLock))
            {
                return;
            }
            try
            {
                ISSCommunicationProtocol protocol = BLInterface.SSCommManager;
                SystemMsgResponseFields fields = protocol.ExecuteSystemMessageRequest();
                if (timer != objPollTimer || (fields & SystemMsgResponseFields.WARNING) != 0)
                {
                    return;
                }
                if ((fields & SystemMsgResponseFields.PARAMETER_HAS_CHANGED) != 0)
                {
                    BLInterface.Instance.ParameterMgr.OnParameterChanged();
                }
                if ((fields & SystemMsgResponseFields.UNREAD_EVENT) != 0)
                {
                    ReadUnreadEvents(protocol);
                }
            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex, false);
            }
            finally
            {
                Monitor.Exit(pollLock);
            }
        }
    }
}
