using Common;
using ObsaRia;

namespace SoftstarterBL
{
    /// <summary>
    /// The event logger of a PSTX. Its event collection calls no handler, so the new events are
    /// told of as soon as the unit's logs have been read anew.
    /// </summary>
    public class EventLoggerPSTX : EventLogger
    {
        protected override void ReadUnreadEvents(ISSCommunicationProtocol protocol)
        {
            if (protocol.GetUnreadEvent() == Result.SUCCESS)
            {
                ReportNewEvents();
            }
        }
    }
}
