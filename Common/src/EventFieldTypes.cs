/*
 * Event-log field kinds: EVENT_LOG is 0, UNREAD_EVENT is set to 3, so the members after it are 4
 * and 5.
 */
namespace Common
{
    public enum EventFieldTypes
    {
        EVENT_LOG,
        UNREAD_EVENT = 3,
        CLEAR_EVENT_LOG,
        PRINT_OUT_MESSAGE
    }
}
