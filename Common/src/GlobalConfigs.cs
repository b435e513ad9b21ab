/*
 * Two int-backed enumerations of value types. ArgumentType runs consecutively from 0 to 13, so
 * inserting a member shifts the values after it.
 */
namespace Common
{
    #region Enumerations
    public enum ArgumentType : int
    {
        INT8 = 0,
        UINT8,
        INT16,
        UINT16,
        INT32,
        UINT32,
        FLOAT32,
        CHAR_PTR,
        EMPTY,
        SYMBOL_STRING_ID,
        PARAMETER_STRING_ID,
        PARAMETER_SUB_STRING_ID,
        TASK_STRING_ID,
        C_TYPE
    };

    public enum CDataType : int
    {
        INT8 = 0,
        UINT8,
        INT16,
        UINT16,
        INT32,
        UINT32,
        FLOAT32,
        CHAR_PTR,
        BOOL,
        FIXED_POINT,
        ENABLE_ENUM,
        EOL_ENUM,
        OP_ENUM,
        FB_DP_ENUM,
        FB_FLT_ENUM,
        ENUM_TYPE,
        FB_IF_ENUM,
        MB_BR_ENUM,
        MB_FMT_ENUM,
        /// <summary>
        /// INT64 is pinned at 100, so CDataType has a gap after MB_FMT_ENUM (18); the members after
        /// it run from 101 up to CTYPE_DISPLAY_32 at 109.
        /// </summary>
        INT64 = 100,
        CHAR_PTR_UNICODE,
        CTYPE_EVENT_8,
        CTYPE_EVENT_32,
        CTYPE_BITFIELD_32,
        VTYPE_ENUM_32,
        VTYPE_SUBSTRING_32,
        VTYPE_LANG_STRING,
        VTYPE_STATES_MASK_32,
        CTYPE_DISPLAY_32
    };

    #endregion
}
