using System;
using Common;

namespace ObsaRia
{
    /// <summary>
    /// holds symbol info
    /// </summary>
    public class Symbol
    {

        private Int16 intIndex;
        private Int16 intSymbolAttributes;
        private Int16 intUnitIndex;
        private Int16 intCType;
        // Minimum value of the symbol.
        private object objMinValue;
        // Maximum value of the symbol.
        private object objMaxValue;
        private String strName;
        // Value associated with the symbol.
        private object objValue = 0;


        /// <summary>
        /// Parameterized constructor
        /// </summary>
        /// <param name="index"></param>
        /// <param name="attributes"></param>
        /// <param name="unitIndex"></param>
        /// <param name="cType"></param>
        public Symbol(Int16 index, Int16 attributes, Int16 unitIndex, Int16 cType, string strID)
        {
            intIndex = index;
            intSymbolAttributes = attributes;
            intUnitIndex = unitIndex;
            // intCType has to be assigned before the switch below, because the switch reads it
            // back through the CType property.
            intCType = cType;
            strName = strID;
            // Set the Min and Max values for this symbol based on its CType
            switch ((UInt16)CType)
            {
                // The boxed type differs by case: int here, for boolean and in the default,
                // otherwise byte, short, ushort, uint, float or long. Convert MinValue and
                // MaxValue before comparing them; don't cast.
                case (UInt16)CDataType.INT8: // signed 8 bit
                    objMinValue = -128;
                    objMaxValue = 127;
                    break;
                case (UInt16)CDataType.UINT8: // unsigned 8 bit
                    objMinValue = Byte.MinValue;
                    objMaxValue = Byte.MaxValue;
                    break;
                case (UInt16)CDataType.INT16: // signed 16 bit
                    objMinValue = Int16.MinValue;
                    objMaxValue = Int16.MaxValue;
                    break;
                case (UInt16)CDataType.UINT16: // unsigned 16 bit
                    objMinValue = UInt16.MinValue;
                    objMaxValue = UInt16.MaxValue;
                    break;
                case (UInt16)CDataType.UINT32: // unsigned 32 bit
                    objMinValue = UInt32.MinValue;
                    objMaxValue = UInt32.MaxValue;
                    break;
                case (UInt16)CDataType.FLOAT32: // 32 bit float
                    // Single.MinValue is the most negative finite float, about -3.4e38, not the
                    // smallest positive one.
                    objMinValue = Single.MinValue;
                    objMaxValue = Single.MaxValue;
                    break;
                case (UInt16)CDataType.BOOL: // boolean
                    objMinValue = 0;
                    objMaxValue = 1;
                    break;
                case (UInt16)CDataType.INT64: // signed 64 bit
                    objMinValue = Int64.MinValue;
                    objMaxValue = Int64.MaxValue;
                    break;
                // This covers codes with no case of their own, such as 4 or 7, and negative codes.
                // The value is cast to UInt16 first, so -1 becomes 65535 and also lands here with
                // the Int32 range.
                default:
                    objMinValue = Int32.MinValue;
                    objMaxValue = Int32.MaxValue;
                    break;

            }
        }

        /// <summary>
        /// default constructor
        /// </summary>
        public Symbol()
        {
        }

        // Address of the symbol (params and signals are seperated)
        // Reads and Writes use index to identify a symbol
        public Int16 Index
        {
            get
            {
                return intIndex;
            }
            set
            {
                intIndex = value;
            }
        }

        /// <summary>
        /// Method to retuen the group index.
        /// </summary>
        public Int16 GroupIndex
        {
            get
            {
                // The attribute word is split by the offsets and widths passed to GetBits: bits
                // 0-5 are the group, 6-8 the read level, 9-11 the write level and 12 the read-only
                // flag. For example, 0x1283 gives group 3, read level 2, write level 1 and
                // read-only set.
                return Common.Common.GetBits(intSymbolAttributes, 0, 6);
            }
        }
        // The Read level that is required to be in to read the symbol's value.
        public Int16 ReadLevel
        {
            get
            {
                return Common.Common.GetBits(intSymbolAttributes, 6, 3);
            }
        }
        // The Write level that is required to be in to write the symbol's value.
        public Int16 WriteLevel
        {
            get
            {
                return Common.Common.GetBits(intSymbolAttributes, 9, 3);
            }
        }
        // Flags the symbol as being read only.
        public Boolean IsReadOnly
        {
            get
            {
                return Convert.ToBoolean(Common.Common.GetBits(intSymbolAttributes, 12, 1));
            }
        }
        /// <summary>
        /// Value starts as boxed int 0 whatever the CType. The setter checks neither
        /// MinValue/MaxValue nor IsReadOnly.
        /// </summary>
        public Object Value
        {
            get
            {
                return objValue;
            }
            set
            {
                objValue = value;
            }
        }
        // Index of the symbol's standard unit.
        public Int16 UnitIndex
        {
            get
            {
                return intUnitIndex;
            }
            set
            {
                intUnitIndex = value;
            }
        }
        // Format of the value being passed to the PC tool.
        public Int16 CType
        {
            get
            {
                return intCType;
            }
            set
            {
                intCType = value;
            }
        }

        public String Name
        {
            get
            {
                return strName;
            }
            set
            {
                strName = value;
            }
        }
        // Minimum value of the symbol.
        public Object MinValue
        {
            get
            {
                return objMinValue;
            }
            set
            {
                objMinValue = value;
            }
        }
        // Maximum value of the symbol.
        public Object MaxValue
        {
            get
            {
                return objMaxValue;
            }
            set
            {
                objMaxValue = value;
            }
        }
    }
}
