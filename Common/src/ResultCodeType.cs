/*
 * Result codes where OK is zero and every other member is negative, so a sign check tells success
 * from error.
 */
namespace Common
{
    public enum ResultCodeType
    {
        OK = 0,
        INDEX_OUT_OF_BOUNDS = -1,
        ACTION_DENIED = -2,
        SIGNAL_CONNECTED = -3,
        SIGNAL_NOT_CONNECTED = -4,
        DATALOG_FULL = -5,
        LOGGING_ACTIVE = -6,
        LOGGING_INACTIVE = -7,
        ILLEGAL_TASK = -8,
        NOT_WRITABLE = -9,
        PARAMETER_BAD_VALUE = -10,
        PARAMETER_LOCKED = -11,
        NO_EVENT_DATA = -12,
        NOT_ENUM_TYPE = -13,
        /// <summary>
        /// ERROR and DEVICE_NOT_CONNECTED sit at -100 and -101, apart from the -1 to -13 range.
        /// </summary>
        ERROR = -100,
        DEVICE_NOT_CONNECTED = -101,
    };
}
