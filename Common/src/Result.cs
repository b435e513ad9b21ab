/*
 * Operation outcomes with implicit values, so FAILURE is 0 and default(Result) is FAILURE, while
 * SUCCESS is 1.
 */
namespace Common
{
    public enum Result
    {
        FAILURE,
        SUCCESS,
        SYNTAX_ERROR,
        FILE_NOT_FOUND,

        /// <summary>
        /// Blank lines only group members and numbering continues, so COMMUNICATION_ERROR is 4.
        /// </summary>
        COMMUNICATION_ERROR,
        /// <summary>
        /// Parameter value and range errors run from 5 to PARAM_PARSE_ERROR at 11.
        /// </summary>
        PARAM_VALUE_LESS_THAN_MIN_VALUE,
        PARAM_VALUE_EXCEEDS_MAX_VALUE,
        PARAM_MIN_VALUE_GREATER_THAN_VALUE,
        PARAM_MIN_VALUE_EXCEEDS_MAX_VALUE,
        PARAM_MAX_VALUE_LESS_THAN_VALUE,
        PARAM_MAX_VALUE_LESS_THAN_MIN_VALUE,
        PARAM_PARSE_ERROR,

        REQUEST_TIMED_OUT,
        INVALID_COMMAND,
        NOT_MATCHING_DEVICE,
        DEVICE_NOT_FOUND,

        /// <summary>
        /// USB and connection codes run from 16 to NOT_YET_IMPL_E at 26.
        /// </summary>
        USB_WRITE_FAILED,
        USB_READ_FAILED,
        USB_READ_TIMEDOUT,
        DEVICE_ALREADY_CONNECTED,
        DEVICE_NOT_CONNECTED,
        COMM_INIT_FAIL,
        DEVICE_IN_BOOT_MODE,
        OLD_FIRMWARE_INSTALLED,
        CAB_FILE_INVALID_SIGNATURE,
        HANDBAG_CONNECT_FAILED,
        NOT_YET_IMPL_E
    };
}
