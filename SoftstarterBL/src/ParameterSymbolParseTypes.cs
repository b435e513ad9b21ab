using Common;

namespace SoftstarterBL
{
    /// <summary>
    /// The C types by which ParameterManager and SymbolManager parse a value: Common.CDataType's
    /// numbers under the names the parsers use.
    /// </summary>
    public enum ParameterSymbolParseTypes
    {
        INT8 = CDataType.INT8,
        UINT8 = CDataType.UINT8,
        INT16 = CDataType.INT16,
        UINT16 = CDataType.UINT16,
        UINT32 = CDataType.UINT32,
        FLOAT = CDataType.FLOAT32,
        STRING = CDataType.CHAR_PTR,
        BIT = CDataType.BOOL,
        INT64 = CDataType.INT64
    }
}
