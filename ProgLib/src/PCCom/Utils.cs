/*
 * Converts between a caller's double and the integer bit pattern for a value of a given C type.
 * ConvertToUint narrows the double to the type's width and widens it to 32 bits. ConvertToDouble
 * cuts the integer back to that width and reinterprets it, so a value that fits its type survives
 * the round trip.
 */
using System;
using System.Text;

namespace DRAVEVIO.NordeNo.ProgLib.PCCom
{
    class Utils
    {
        public static uint ConvertToUint(double value, Constants.CTypes ctype)
        {
            uint retVal = 0;
            switch (ctype)
            {
                case Constants.CTypes.INT8_CTYPE:
                case Constants.CTypes.CHAR_CTYPE:
                    // Signed narrow types are sign-extended: -2 as INT8 becomes 0xFFFFFFFE, and
                    // ConvertToDouble's sbyte cast reads the low byte back as -2.
                    retVal = (uint)((sbyte)value);
                    break;
                case Constants.CTypes.UINT8_CTYPE:
                    retVal = (byte)value;
                    break;
                case Constants.CTypes.INT16_CTYPE:
                    retVal = (uint)((Int16)value);
                    break;
                case Constants.CTypes.UINT16_CTYPE:
                    retVal = (UInt16)value;
                    break;
                case Constants.CTypes.INT32_CTYPE:
                    retVal = (uint)((int)value);
                    break;
                case Constants.CTypes.FLOAT32_CTYPE:
                    // This reinterprets the float's bits rather than its value, so 1.0 becomes
                    // 0x3F800000.
                    retVal = BitConverter.ToUInt32(BitConverter.GetBytes(Convert.ToSingle(value)), 0);
                    break;
                case Constants.CTypes.BOOL_CTYPE:
                    // Any nonzero value, including 0.5 or -1, becomes 1.
                    retVal = (uint)(Convert.ToBoolean(value) ? 1 : 0);
                    break;
                case Constants.CTypes.UINT32_CTYPE:
                case Constants.CTypes.FIXED_P_CTYPE:
                case Constants.CTypes.ENABLE_ENUM:
                case Constants.CTypes.EOL_ENUM:
                case Constants.CTypes.OP_ENUM:
                case Constants.CTypes.FB_DP_ENUM:
                case Constants.CTypes.FB_FLT_ENUM:
                case Constants.CTypes.ENUM_TYPE:
                    // Negatives go as their signed 32-bit pattern, as ConvertToDouble reads them.
                    retVal = value < 0 ? (uint)((int)value) : (uint)value;
                    break;
            }
            // C types with no case, such as SIZE_CTYPE_ENUM, return 0.
            return retVal;
        }

        public static double ConvertToDouble(ulong integer_value, Constants.CTypes ctype)
        {
            switch (ctype)
            {
                case Constants.CTypes.INT8_CTYPE:
                case Constants.CTypes.CHAR_CTYPE:
                    return (sbyte)integer_value;
                case Constants.CTypes.UINT8_CTYPE:
                    return (byte)integer_value;
                case Constants.CTypes.INT16_CTYPE:
                    return (Int16)integer_value;
                case Constants.CTypes.UINT16_CTYPE:
                    return (UInt16)integer_value;
                case Constants.CTypes.INT32_CTYPE:
                case Constants.CTypes.FIXED_P_CTYPE:
                case Constants.CTypes.ENABLE_ENUM:
                case Constants.CTypes.EOL_ENUM:
                case Constants.CTypes.OP_ENUM:
                case Constants.CTypes.FB_DP_ENUM:
                case Constants.CTypes.FB_FLT_ENUM:
                case Constants.CTypes.ENUM_TYPE:
                    // This keeps the low 32 bits as a signed value, so 0xFFFFFFFF reads as -1.
                    return (int)integer_value;
                case Constants.CTypes.UINT32_CTYPE:
                    // The value is returned whole, so bits above 32 from an eight-byte value are
                    // kept.
                    return integer_value;
                case Constants.CTypes.FLOAT32_CTYPE:
                    // Convert.ToUInt32 is checked, so a value above uint.MaxValue throws
                    // OverflowException instead of being truncated.
                    return BitConverter.ToSingle(BitConverter.GetBytes(Convert.ToUInt32(integer_value)), 0);
                case Constants.CTypes.BOOL_CTYPE:
                    if (integer_value == 0)
                    {
                        return 0.0;
                    }
                    else
                    {
                        return 1.0;
                    }
                default:
                    return 0.0;
            }
        }
    }
}
