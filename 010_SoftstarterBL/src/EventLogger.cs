using System;
using System.Threading;
using Common;
using ObsaRia;

namespace SoftstarterBL
{
    /// <summary>
    /// Watches the connected unit: polls its system message, refreshes the parameters when the unit
    /// reports a changed setup and reads the unread events when it reports them. It is the handler
    /// that the PSE event collection calls once the unread events are read, and tells its
    /// subscribers of them on the poll's thread.
    /// </summary>
    public class EventLogger : IResponseHandler
    {
        /// <summary>
        /// Milliseconds between two polls of the system message.
        /// </summary>
        internal const int PollPeriod = 500;

        public event Action OnNewEventHandler;

        /// <summary>
        /// The protocol that the logger was started on; a poll after Disconnect finds it
        /// disconnected.
        /// </summary>
        protected readonly ISSCommunicationProtocol objProtocol = BLInterface.SSCommManager;
        private readonly Timer objPollTimer;
        private readonly object pollLock = new object();
        private volatile bool bStopped = false;

        internal EventLogger()
        {
            objProtocol.EventCollection.RegisterResponseHandler(this);
            objPollTimer = new Timer(Poll, null, PollPeriod, PollPeriod);
        }

        /// <summary>
        /// Clears the unit's event log (every log of a PSTX).
        /// </summary>
        public bool ClearEventLog()
        {
            return objProtocol.ClearEventLog();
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
        protected virtual void ReadUnreadEvents()
        {
            objProtocol.GetUnreadEvent();
        }

        /// <summary>
        /// Ends the polling; a poll under way finishes without waiting for it here.
        /// </summary>
        internal void Stop()
        {
            bStopped = true;
            objPollTimer.Dispose();
        }

        private void Poll(object state)
        {
            // A poll that is still running when the timer fires again is left to finish.
            if (bStopped || !Monitor.TryEnter(pollLock))
            {
                return;
            }
            try
            {
                SystemMsgResponseFields fields = objProtocol.ExecuteSystemMessageRequest();
                if (bStopped || (fields & SystemMsgResponseFields.WARNING) != 0)
                {
                    return;
                }
                if ((fields & SystemMsgResponseFields.PARAMETER_HAS_CHANGED) != 0)
                {
                    BLInterface.Instance.ParameterMgr.OnParameterChanged();
                }
                if ((fields & SystemMsgResponseFields.UNREAD_EVENT) != 0)
                {
                    ReadUnreadEvents();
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
