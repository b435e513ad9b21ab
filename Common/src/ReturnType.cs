/*
 * Return value types, with NO_RETURN_VALUE at 0 and INT8 1 through C_TYPE 9.
 */
namespace Common
{
    public enum ReturnType
    {
        NO_RETURN_VALUE = 0,
        INT8,
        UINT8,
        INT16,
        UINT16,
        INT32,
        UINT32,
        FLOAT32,
        CHAR_PTR,
        C_TYPE
    };
}
