/*
 * Holds the shared constants of the PCCOM protocol: the C type codes that Utils converts by, the
 * message IDs that Message maps to response classes, the result codes that replies carry, and the
 * byte offsets and sizes that Factory and Message use to build and read headers. Nothing here has
 * behaviour.
 */
namespace DRAVEVIO.NordeNo.ProgLib.PCCom
{
    public class Constants
    {
        /// <summary>
        /// Values are implicit and count up from 0 in declaration order, so inserting or reordering
        /// a member renumbers every member after it.
        /// </summary>
        public enum CTypes
        {
            INT8_CTYPE = 0,
            UINT8_CTYPE,
            INT16_CTYPE,
            UINT16_CTYPE,
            INT32_CTYPE,
            UINT32_CTYPE,
            FLOAT32_CTYPE,
            CHAR_CTYPE,
            BOOL_CTYPE,
            FIXED_P_CTYPE,         /* Not actually a PCCOM native type, but is the CType of Fixed_Point32 which we treat as an int32. */
            ENABLE_ENUM,
            EOL_ENUM,
            OP_ENUM,
            FB_DP_ENUM,            /* Dual Port Feedback Device. */
            FB_FLT_ENUM,           /* Fault Feedback Device. */
            ENUM_TYPE,
            /// <summary>
            /// This is 16, the count of the members before it; Utils has no case for it, so both
            /// conversions give 0 for it.
            /// </summary>
            SIZE_CTYPE_ENUM
        }

        /// <summary>
        /// Most requests use an even ID and get their reply on the next odd ID, for example 44 and
        /// 45; the data-log data messages 72 and 105 have no partner. Message.GetMessageType maps
        /// only five of the reply IDs.
        /// </summary>
        public struct MessageIDs
        {
            public const byte ID_SYSTEM_MSG_REQ = 10;
            public const byte ID_SYSTEM_MSG_RES = 11;
            public const byte ID_GET_RTC_REQ = 12;
            public const byte ID_GET_RTC_RES = 13;
            public const byte ID_SET_RTC_REQ = 14;
            public const byte ID_SET_RTC_RES = 15;
            public const byte ID_SYMBOL_LIST_REQ = 20;
            public const byte ID_SYMBOL_LIST_RES = 21;
            public const byte ID_GET_SYMBOL_REQ = 22;
            public const byte ID_GET_SYMBOL_RES = 23;
            public const byte ID_SET_SYMBOL_REQ = 24;
            public const byte ID_SET_SYMBOL_RES = 25;
            public const byte ID_DESCR_LIST_REQ = 32;
            public const byte ID_DESCR_LIST_RES = 33;
            public const byte ID_DESCR_STRING_REQ = 34;
            public const byte ID_DESCR_STRING_RES = 35;
            public const byte ID_UNIT_STRING_REQ = 36;
            public const byte ID_UNIT_STRING_RES = 37;
            public const byte ID_ENUM_LIST_REQ = 38;
            public const byte ID_ENUM_LIST_RSP = 39;
            public const byte ID_PARAM_LIST_REQ = 40;
            public const byte ID_PARAM_LIST_RES = 41;
            public const byte ID_PARAM_SUB_ELEMENT_LIST_REQ = 42;
            public const byte ID_PARAM_SUB_ELEMENT_LIST_RES = 43;
            public const byte ID_GET_PARAM_REQ = 44;
            public const byte ID_GET_PARAM_RES = 45;
            public const byte ID_SET_PARAM_REQ = 46;
            public const byte ID_SET_PARAM_RES = 47;
            public const byte ID_CONSOLE_REQ = 62;
            public const byte ID_CONSOLE_RES = 63;
            public const byte ID_DATA_LOG_INFO_MSG = 70;
            public const byte ID_DATA_LOG_INFO_RES = 71;
            public const byte ID_DATA_LOG_DATA_MSG = 72;
            public const byte ID_DATA_LOG_TASK_LIST_REQ = 74;
            public const byte ID_DATA_LOG_TASK_LIST_RES = 75;
            /// <summary>
            /// Several PSTX IDs are the plain ID plus 100, for example 40 and 140 for the parameter
            /// list.
            /// </summary>
            public const byte ID_PSTX_DATA_LOG_DATA_MSG = 105;
            public const byte ID_PSTX_SYSTEM_MSG_REQ = 110;
            public const byte ID_PSTX_SYSTEM_MSG_RES = 111;
            public const byte ID_PSTX_EXT_VERSION_REQ = 116;
            public const byte ID_PSTX_EXT_VERSION_RES = 117;
            public const byte ID_PSTX_SYMBOL_LIST_REQ = 120;
            public const byte ID_PSTX_SYMBOL_LIST_RES = 121;
            public const byte ID_PSTX_GET_ALL_SYMBOLS_REQ = 122;
            public const byte ID_PSTX_GET_ALL_SYMBOLS_RES = 123;
            public const byte ID_PSTX_PARAM_LIST_REQ = 140;
            public const byte ID_PSTX_PARAM_LIST_RES = 141;
            public const byte ID_PSTX_GET_PARAM_REQ = 144;
            public const byte ID_PSTX_GET_PARAM_RES = 145;
            public const byte ID_PSTX_EVENT_INFO_REQ = 180;
            public const byte ID_PSTX_EVENT_INFO_RES = 181;
            public const byte ID_PSTX_EVENT_LOG_REQ = 182;
            public const byte ID_PSTX_EVENT_LOG_RES = 183;
        }

        /// <summary>
        /// Zero means success and every failure is negative; the response classes hold these in
        /// result_code, read as signed 16-bit numbers.
        /// </summary>
        public struct ResCodeTypes
        {
            public const int RESCODE_NOT_ENUM_TYPE = -13;
            public const int RESCODE_NO_EVENT_DATA = -12;
            public const int RESCODE_PARAMETER_LOCKED = -11;
            public const int RESCODE_PARAMETER_BAD_VALUE = -10;
            public const int RESCODE_NOT_WRITABLE = -9;
            public const int RESCODE_ILLEGAL_TASK = -8;
            public const int RESCODE_LOGGING_INACTIVE = -7;
            public const int RESCODE_LOGGING_ACTIVE = -6;
            public const int RESCODE_DATALOG_FULL = -5;
            public const int RESCODE_SIG_NOT_CONNECTED = -4;
            public const int RESCODE_SIG_CONNECTED = -3;
            public const int RESCODE_ACTION_DENIED = -2;
            public const int RESCODE_INDEX_OUT_OF_BOUNDS = -1;
            public const int RESCODE_OK = 0;
        }

        /// <summary>
        /// MAX_REQ_DATA_SIZE is this 64 minus the three standard header bytes, and Message treats
        /// any packet longer than 64 bytes as extended.
        /// </summary>
        public const int PACKET_SIZE = 64;
        /// <summary>
        /// Given in milliseconds, so this is two seconds.
        /// </summary>
        public const int RECEIVE_TIMEOUT_MS = 2000;
        public const int MAX_REQ_DATA_SIZE = 61;
        public const int PSTX_PACKET_LEN = 1500;
        /// <summary>
        /// Standard header: byte 0 is the total length, byte 1 the ID and byte 2 the payload
        /// length, with data from byte 3, so total = payload + 3.
        /// </summary>
        public const int PACKET_LENGTH_INDEX = 0;
        public const int MSG_ID_INDEX = 1;
        public const int MSG_LENGTH_INDEX = 2;
        /// <summary>
        /// Extended header: bytes 0–1 hold a 16-bit total, byte 2 the ID and bytes 3–4 a 16-bit
        /// payload length, so total = payload + 5. Byte 2 is the ID here but the payload length in
        /// a standard header, which is why Message has to test both readings.
        /// </summary>
        public const int LIST_MSG_ID_INDEX = 2;
        public const int LIST_MSG_LENGTH_INDEX = 3;
        public const int LIST_DATA_INDEX = 5;
    }
}
