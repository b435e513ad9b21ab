using Common;

namespace SoftstarterBL
{
    /// <summary>
    /// The event logger of a PSTX. Its event collection calls no handler, so the new events are
    /// told of as soon as the unit's logs have been read anew.
    /// </summary>
    public class EventLoggerPSTX : EventLogger
    {
        protected override void ReadUnreadEvents()
        {
            if (objProtocol.GetUnreadEvent() == Result.SUCCESS)
            {
                ReportNewEvents();
            }
        }
    }
}
