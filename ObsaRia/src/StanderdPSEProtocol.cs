using Common;

namespace ObsaRia
{
    /// <summary>
    /// Wire constants of the PSE USB protocol, as PacketDataProcessor reads them. A packet is
    /// [total length][message id][payload length][payload]...; a list reply starts its payload with
    /// [entry index][status], and any status other than SPSE_STATUS_OK ends the list. Result codes
    /// are the device's signed 16-bit codes of ResultCodeType.
    /// </summary>
    internal static class StanderdPSEProtocol
    {
        // Reply message ids
        internal const int SPSE_MSG_ID_SYSTEMMESSAGE_RESPONSE = (int)MessageID.SYSTEM_MSG_RESPONSE;
        internal const int SPSE_MSG_ID_GETRTC_RESPONSE = (int)MessageID.GET_RTC_RESPONSE;
        internal const int SPSE_MSG_ID_SETRTC_RESPONSE = (int)MessageID.SET_RTC_RESPONSE;
        internal const int SPSE_MSG_ID_GETCRITICALINFO_RESPONSE = (int)MessageID.OLD_VERSION_RESPONSE;
        internal const int SPSE_MSG_ID_VERSIONREQUEST_RESPONSE = (int)MessageID.VERSION_RESPONSE;
        internal const int SPSE_MSG_ID_SYMBOLLIST_RESPONSE = (int)MessageID.SYMBOL_LIST_RESPONSE;
        internal const int SPSE_MSG_ID_GETSYMBOL_RESPONSE = (int)MessageID.GET_SYMBOL_RESPONSE;
        internal const int SPSE_MSG_ID_LANGUAGESUPPORT_RESPONSE = (int)MessageID.LANGUAGE_SUPPORT_RESPONSE;
        internal const int SPSE_MSG_ID_DETAILEDDESCRIPTIONLIST_RESPONSE = (int)MessageID.DESCRIPTION_LISTS_RESPONSE;
        internal const int SPSE_MSG_ID_DETAILEDDESCRIPTIONSTRING_RESPONSE = (int)MessageID.DESCRIPTION_STRING_RESPONSE;
        internal const int SPSE_MSG_ID_UNITLIST_RESPONSE = (int)MessageID.UNIT_LIST_RESPONSE;
        internal const int SPSE_MSG_ID_ENUMSTRING_RESPONSE = (int)MessageID.ENUMTYPES_LIST_RESPONSE;
        internal const int SPSE_MSG_ID_PARAMETERLIST_RESPONSE = (int)MessageID.PARAMETER_LIST_RESPONSE;
        internal const int SPSE_MSG_ID_PARAMETERSUBELEMENTLIST_RESPONSE = (int)MessageID.PARAMETER_SUB_ELEMENT_LIST_RESPONSE;
        internal const int SPSE_MSG_ID_GETPARAMETER_RESPONSE = (int)MessageID.GET_PARAMETER_RESPONSE;
        internal const int SPSE_MSG_ID_SETPARAMETER_RESPONSE = (int)MessageID.SET_PARAMETER_RESPONSE;
        internal const int SPSE_MSG_ID_COMMANDLIST_RESPONSE = (int)MessageID.CONSOLE_COMMAND_LIST_RESPONSE;
        internal const int SPSE_MSG_ID_CONSOLECOMMAND_RESPONSE = (int)MessageID.CONSOLE_COMMAND_RESPONSE;
        internal const int SPSE_MSG_ID_DATALOGINFO_MESSAGE = (int)MessageID.DATALOG_INFO_MSG;
        internal const int SPSE_MSG_ID_DATALOGMESSAGE_RESPONSE = (int)MessageID.DATALOG_DATA_MESSAGE;
        internal const int SPSE_MSG_ID_DATALOGTASKLIST_RESPONSE = (int)MessageID.DATALOG_TASK_LIST_RESPONSE;
        internal const int SPSE_MSG_ID_EVENTIDLIST_RESPONSE = (int)MessageID.EVENT_ID_LIST_RESPONSE;
        internal const int SPSE_MSG_ID_GETEVENTLOG_RESPONSE = (int)MessageID.EVENT_LOG_RESPONSE;
        internal const int SPSE_MSG_ID_PRINTOUT_MESSAGE = (int)MessageID.PRINTOUT_MESSAGE;
        internal const int SPSE_MSG_ID_FIRMWAREUPDATE_RESPONSE = (int)MessageID.FIRMWARE_UPDATE_RESPONSE;

        // Data types of values on the wire
        internal const int SPSE_DATA_TYPE_UCHAR_T = (int)CDataType.INT8;
        internal const int SPSE_DATA_TYPE_UINT8_T = (int)CDataType.UINT8;
        internal const int SPSE_DATA_TYPE_SHORT_T = (int)CDataType.INT16;
        internal const int SPSE_DATA_TYPE_USHORT_T = (int)CDataType.UINT16;
        internal const int SPSE_DATA_TYPE_INT_T = (int)CDataType.INT32;
        internal const int SPSE_DATA_TYPE_UINT_T = (int)CDataType.UINT32;
        internal const int SPSE_DATA_TYPE_FLOAT_T = (int)CDataType.FLOAT32;
        internal const int SPSE_DATA_TYPE_CHAR_PTR = (int)CDataType.CHAR_PTR;
        internal const int SPSE_DATA_TYPE_BOOL_T = (int)CDataType.BOOL;
        internal const int SPSE_DATA_TYPE_UINT64_T = (int)CDataType.INT64;
        internal const int SPSE_DATA_TYPE_CHAR_PTR_UNICODE = (int)CDataType.CHAR_PTR_UNICODE;

        // Console command return types (a data type plus one, as in ReturnType)
        internal const int SPSE_CMD_CALL_RETURN_VALUETYPE = (int)ReturnType.NO_RETURN_VALUE;
        internal const int SPSE_QUERY_CALL_VALUETYPE = (int)ReturnType.C_TYPE;

        // Result codes
        internal const short SPSE_RESULT_CODE_OKAY = (short)ResultCodeType.OK;
        internal const short SPSE_RESULT_CODE_NACK_BUSY = (short)ResultCodeType.ACTION_DENIED;
        internal const short SPSE_RESULT_CODE_NACK_BUSY_STREAMING = (short)ResultCodeType.LOGGING_ACTIVE;
        internal const short SPSE_RESULT_CODE_EVENT_NOT_AVAILABLE = (short)ResultCodeType.NO_EVENT_DATA;
        internal const short SPSE_RESULT_CODE_END_OF_ENUM_LIST = (short)ResultCodeType.INDEX_OUT_OF_BOUNDS;
        internal const short SPSE_RESULT_CODE_EMPTY_LIST = (short)ResultCodeType.NOT_ENUM_TYPE;
        // The first and the last of the device's error codes
        internal const short SPSE_RESULT_CODE_ERROR_PROCESSING_INTERRUPTED = (short)ResultCodeType.INDEX_OUT_OF_BOUNDS;
        internal const short SPSE_RESULT_CODE_ERROR_TERMINATED = (short)ResultCodeType.NOT_ENUM_TYPE;

        // Status of a list entry
        internal const short SPSE_STATUS_OK = (short)ResultCodeType.OK;
        internal const short SPSE_STATUS_ERROR = (short)ResultCodeType.INDEX_OUT_OF_BOUNDS;

        // Event log request fields, echoed in the reply
        internal const short SPSE_EVENT_FIELD_ALLEVENTS = (short)EventFieldTypes.EVENT_LOG;
        internal const short SPSE_EVENT_FIELD_UNREADEVENTS = (short)EventFieldTypes.UNREAD_EVENT;
        internal const short SPSE_EVENT_FIELD_GETEVENTIDDESCR = (short)EventFieldTypes.CLEAR_EVENT_LOG;

        // Description string lists
        internal const int SPSE_DESCR_PARAMETER = (int)LangDescriptionList.PARAMETER_LIST;
        internal const int SPSE_DESCR_EVENT = (int)LangDescriptionList.EVENT_LIST;
        internal const int SPSE_DESCR_UNIT = (int)LangDescriptionList.UNIT_LIST;
        internal const int SPSE_DESCR_SYMBOL_GROUP = (int)LangDescriptionList.CATEGORY_LIST;

        // Flag of the first part of a printout message
        internal const short SPSE_PRINTOUT_FIRST_PACKET = 1;
    }

    /// <summary>
    /// The description lists that connect loads, by the list numbers that a description string
    /// reply carries. The category names come first, because symbols and parameters are sorted
    /// into those groups as they load.
    /// </summary>
    internal enum DescriptionListID
    {
        DESC_ID_LIST_OF_LANGUAGE_ID = (int)LangDescriptionList.CATEGORY_LIST,
        DESC_ID_LIST_OF_COM_ERR_CODE = (int)LangDescriptionList.EVENT_LIST,
        DESC_ID_LIST_OF_SYMBOL_ENUM = (int)LangDescriptionList.PARAMETER_LIST,
        DESC_ID_LIST_OF_JOB_ID = (int)LangDescriptionList.UNIT_LIST
    }
}
