/*
 * Message identifiers grouped in numbered blocks: system from 10, description from 30, console
 * from 60, data log from 70, event log from 80, then printout at 90 and firmware update at 94.
 */
namespace Common
{
    public enum MessageID
    {
        // System messages
        SYSTEM_MSG_REQ = 10,
        /// <summary>
        /// Each request is followed by its response, so in the system block requests are even and
        /// responses odd, for example GET_RTC_REQ is 12 and GET_RTC_RESPONSE is 13.
        /// </summary>
        SYSTEM_MSG_RESPONSE,
        GET_RTC_REQ,
        GET_RTC_RESPONSE,
        SET_RTC_REQ,
        SET_RTC_RESPONSE,
        OLD_VERSION_REQUEST,
        OLD_VERSION_RESPONSE,
        VERSION_REQUEST,
        VERSION_RESPONSE,
        SYMBOL_LIST_REQ,
        SYMBOL_LIST_RESPONSE,
        GET_SYMOBL_REQ,
        GET_SYMBOL_RESPONSE,
        SET_SYMBOL_REQ,
        SET_SYMBOL_RESPONSE,
        // Description messages

        LANGUAGE_SUPPORT_REQ = 30,
        LANGUAGE_SUPPORT_RESPONSE,
        DESCRIPTION_LISTS_REQ,
        DESCRIPTION_LISTS_RESPONSE,
        DESCRIPTION_STRING_REQ,
        DESCRIPTION_STRING_RESPONSE,
        UNIT_LIST_REQ,
        UNIT_LIST_RESPONSE,
        ENUMTYPES_LIST_REQ,
        ENUMTYPES_LIST_RESPONSE,
        PARAMETER_LIST_REQ,
        PARAMETER_LIST_RESPONSE,
        PARAMETER_SUB_ELEMENT_LIST_REQ,
        PARAMETER_SUB_ELEMENT_LIST_RESPONSE,
        GET_PARAMETER_REQ,
        GET_PARAMETER_RESPONSE,
        SET_PARAMETER_REQ,
        /// <summary>
        /// The description block runs from 30 to this member at 47.
        /// </summary>
        SET_PARAMETER_RESPONSE,
        // Console
        CONSOLE_COMMAND_LIST_REQUEST = 60,
        CONSOLE_COMMAND_LIST_RESPONSE,
        CONSOLE_COMMAND,
        CONSOLE_COMMAND_RESPONSE,
        // DataLog
        DATALOG_INFO_MSG = 70,
        DATLOG_INFO_RESPONSE,
        DATALOG_DATA_MESSAGE,
        /// <summary>
        /// Set explicitly to 74, so 73 names no member after DATALOG_DATA_MESSAGE at 72.
        /// </summary>
        DATALOG_TASK_LIST_REQUEST = 74,
        DATALOG_TASK_LIST_RESPONSE,

        // EventLog
        EVENT_ID_LIST_REQUEST = 80,
        EVENT_ID_LIST_RESPONSE,
        EVENT_LOG_REQUEST,
        EVENT_LOG_RESPONSE,

        PRINTOUT_MESSAGE=90,
        /// <summary>
        /// Printout stays at 90 and this jumps to 94, with its response at 95.
        /// </summary>
        FIRMWARE_UPDATE_REQUEST=94,
        FIRMWARE_UPDATE_RESPONSE,
    }
}
