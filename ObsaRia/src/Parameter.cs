/*
 * Holds one device parameter read from a device type: identity fields, a packed attribute word, an
 * encoding type (CType) and a set of sub-element values such as value, default, factory and range
 * limits. The boolean and small-integer attribute properties decode bit fields of that one
 * attribute word on each read, so changing ParamAttributes changes them all together. Sub-element
 * values are kept twice: in ListSubElements, positioned by sub-element id, and in dedicated fields
 * exposed as properties, and SetSubElementValue writes both. Enum value names are looked up in the
 * enum table of a protocol singleton chosen by the device string given at construction.
 */
using System;
using System.Collections.Generic;
using Common;
using System.Linq;

namespace ObsaRia
{
    /// <summary>
    /// ListSubElements must be filled before SetSubElementValue is called: the six-argument
    /// constructor gives an empty list, the single-argument one leaves it null, and
    /// ParameterCollection.InitializeParameterSubElements replaces it with a deep copy of the
    /// collection's template list.
    /// </summary>
    public class Parameter
    {
        #region "Declarations"

        short intIndex = 0;
        short nGroupIndex = 0;
        string strName = string.Empty;
        short nCType = 0;
        /// <summary>
        /// Packed attribute word: bits 0–5 hold the group, bits 6–8 the visibility level, and bits
        /// 9 to 14 single flags, as decoded by the properties below. For example 0x0143 (bits 0, 1,
        /// 6 and 8 set) gives GroupIndex 3, VisibilityLevel 5 and every flag false.
        /// </summary>
        short intParamAttributes = 0;
        short intUnitIndex = 0;
        /// <summary>
        /// SetSubElementValue indexes this list by the integer value of a
        /// ParameterSubElementNameId, so its order must follow that enum's numbering.
        /// </summary>
        List<ParameterSubElement> lstSubElements;

        //Signal Properties/Attributes
        string strDescription = string.Empty;

        public string Description
        {
            get { return this.strDescription; }
            set { this.strDescription = value; }
        }

        public List<ParameterSubElement> ListSubElements
        {
            get { return this.lstSubElements; }
            set { this.lstSubElements = value; }
        }

        public short ParamAttributes
        {
            get { return this.intParamAttributes; }
            set { this.intParamAttributes = value; }
        }

        // The ID of the parameter group this parameter belongs to
        public short GroupIndex
        {
            /* The group index is stored in the bit 0 - 5 of the parameter symbols attribute word (as defined in the GDD file).
            */
            get
            {
                // Recomputed from the six low bits on every read, so the result is 0–63; it is
                // cached in nGroupIndex, replacing whatever the setter stored there.
                nGroupIndex = Common.Common.GetBits(this.intParamAttributes, 0, 6);
                return nGroupIndex;
            }
            set
            {
                nGroupIndex = value;
            }
        }

        // Visibililty level of the parameter.
        public short VisibilityLevel
        {
            /* The parameter Visibilty level is stored in the bit 6 - 8 of the parameter symbols attribute word (as defined in the GDD file).
            */
            get
            {
                // Three bits wide, so the level is always 0–7.
                return Common.Common.GetBits(this.intParamAttributes, 6, 3);
            }
        }

        // Indicate if parameter is is sent on transparent frames or not
        public bool TransferParameter
        {
            /* The parameter Transfer is stored in the bit 9 of the parameter symbols attribute word (as defined in the GDD file).
            */
            get
            {
                // Convert.ToBoolean on the one-bit result is true only when bit 9 is 1.
                return Convert.ToBoolean(Common.Common.GetBits(this.intParamAttributes, 9, 1));
            }
        }

        public bool NeverTransferParameter
        {
            get
            {
                // Bit 10 is separate from bit 9, so this flag and TransferParameter can both read
                // true for the same word.
                return Convert.ToBoolean(Common.Common.GetBits(this.intParamAttributes, 10, 1));
            }
        }

        public bool NeverDisplaySettingsChanged
        {
            get
            {
                // Bit 11 of the attribute word.
                return Convert.ToBoolean(Common.Common.GetBits(this.intParamAttributes, 11, 1));
            }
        }

        public bool IsConnectedToPreviousParameter
        {
            get
            {
                // Bit 12 of the attribute word.
                return Convert.ToBoolean(Common.Common.GetBits(this.intParamAttributes, 12, 1));
            }
        }
        
        // To check whether this parameter is writeable or not
        public bool IsWritable
        {
            /* The parameter writable attribute is stored in the bit 13 of the parameter symbols attribute word (as defined in the GDD file).
            */
            get
            {
                // Bit 13; for example an attribute word of 0x2000 reads as writable and nothing
                // else.
                return System.Convert.ToBoolean(Common.Common.GetBits(this.intParamAttributes, 13, 1));
            }
        }
       
        // Indicates if this parameter is visible in the Device Browse tree or not.
        public bool IsInternal
        {
            /* The IsInternal attribute is stored in the bit 14 of Parameter Symbol's attribute word (as defined in the GDD file)
            */
            get
            {
                // Bit 14, the highest bit any of these properties reads.
                return System.Convert.ToBoolean(Common.Common.GetBits(this.intParamAttributes, 14, 1));
            }
        }

        // Identifies the index value of the Parameter
        public short Index
        {
            // ParameterCollection.GetParameterObject(int) matches on this index and returns the
            // first parameter that has it.
            get { return this.intIndex; }
            set { this.intIndex = value; }
        }

        // The Parameter name in string
        public string Name
        {
            // ParameterCollection.GetParameterObject(string) matches this name ignoring case, and
            // SetParameterSubElementValue sends it as the parameter identifier.
            get { return this.strName; }
            set { this.strName = value; }
        }

        // The CType value
        public short CType
        {
            // Key into the protocol's enum-name table, used by GetEnumValueIndex and
            // GetEnumValueNames.
            get { return this.nCType; }
            set { this.nCType = value; }
        }

        // The descriptive unit ID of the Parameter
        public short UnitIndex
        {
            get { return this.intUnitIndex; }
            set { this.intUnitIndex = value; }
        }

        /// <summary>
        /// Sub-element values are held as object, so their runtime type is whatever the setter
        /// supplied; GetEnumValueIndex needs Value to hold a boxed int.
        /// </summary>
        object objValue = null;

        public object Value
        {
            get { return this.objValue; }
            set { this.objValue = value; }
        }

        object objMinValue = null;

        public object MinValue
        {
            get { return this.objMinValue; }
            set { this.objMinValue = value; }
        }

        object objMaxValue = null;

        public object MaxValue
        {
            get { return this.objMaxValue; }
            set { this.objMaxValue = value; }
        }

        object objDefaultValue = null;

        public object DefaultValue
        {
            get { return this.objDefaultValue; }
            set { this.objDefaultValue = value; }
        }

        object objDefaultMin = null;

        public object DefaultMin
        {
            get { return this.objDefaultMin; }
            set { this.objDefaultMin = value; }
        }

        object objDefaultMax = null;

        public object DefaultMax
        {
            get { return this.objDefaultMax; }
            set { this.objDefaultMax = value; }
        }

        object objDefaultStep = null;
        public object DefaultStep
        {
            get { return this.objDefaultStep; }
            set { this.objDefaultStep = value; }
        }

        object objFactoryValue = null;

        public object FactoryValue
        {
            get { return this.objFactoryValue; }
            set { this.objFactoryValue = value; }
        }

        object objFactoryMin = null;

        public object FactoryMin
        {
            get { return this.objFactoryMin; }
            set { this.objFactoryMin = value; }
        }

        object objFactoryMax = null;

        public object FactoryMax
        {
            get { return this.objFactoryMax; }
            set { this.objFactoryMax = value; }
        }

        object objFactoryStep = null;

        public object FactoryStep
        {
            get { return this.objFactoryStep; }
            set { this.objFactoryStep = value; }
        }

        object objRangeMin = null;

        public object RangeMin
        {
            get { return this.objRangeMin; }
            set { this.objRangeMin = value; }
        }

        object objRangeMax = null;

        public object RangeMax
        {
            get { return this.objRangeMax; }
            set { this.objRangeMax = value; }
        }

        object objStepSize = null;

        public object StepSize
        {
            get { return this.objStepSize; }
            set { this.objStepSize = value; }
        }

        // Device type param string
        string objDeviceStr = null;

        #endregion
        
        #region "Methods"
        public short GetEnumValueIndex()
        {
            // String equality is ordinal and case-sensitive, so only exactly "PSTX" selects the
            // PSTX protocol; any other string, null included, uses the default protocol singleton.
            if (objDeviceStr == "PSTX")
            {
                ParamNSymbolEnumValueNamesCollection protocolCollection = SSCommunicationProtocolPSTX.Instance.ParamNSymbolEnumValueNamesCollection;
                // The (int) cast unboxes Value: a null Value throws NullReferenceException and a
                // boxed value of another type, such as short, throws InvalidCastException. The
                // result is the zero-based position of the value in this CType's enum list, or -1
                // when the CType or the value is not found.
                return protocolCollection.GetParamNSymbolEnumValueIndex(nCType, (int)objValue);
            }
            else
            {
                ParamNSymbolEnumValueNamesCollection protocolCollection = SSCommunicationProtocol.Instance.ParamNSymbolEnumValueNamesCollection;
                return protocolCollection.GetParamNSymbolEnumValueIndex(nCType, (int)objValue);
            }
        }

        public List<EnumNameType> GetEnumValueNames()
        {
            ParamNSymbolEnumValueNames paramNSymbolEnumValueNames;
            // Same device selection as GetEnumValueIndex.
            if (objDeviceStr == "PSTX")
            {
                ParamNSymbolEnumValueNamesCollection protocolCollection = SSCommunicationProtocolPSTX.Instance.ParamNSymbolEnumValueNamesCollection;
                paramNSymbolEnumValueNames = protocolCollection.GetParamNSymbolEnumValueNames(nCType);
            }
            else
            {
                ParamNSymbolEnumValueNamesCollection protocolCollection = SSCommunicationProtocol.Instance.ParamNSymbolEnumValueNamesCollection;
                paramNSymbolEnumValueNames = protocolCollection.GetParamNSymbolEnumValueNames(nCType);
            }

            // A CType with no table yields null rather than an empty list, so callers must check
            // for null.
            if (paramNSymbolEnumValueNames == null)
            {
                return null;
            }

            // This is the table's own list, not a copy, so a caller changing it changes the shared
            // protocol table.
            return paramNSymbolEnumValueNames.ListEnumStrings;
        }

        /// <summary>
        /// Leaves ListSubElements null and the identity fields at their defaults; they must be set
        /// through the properties before use.
        /// </summary>
        public Parameter(string deviceId)
        {
            this.objDeviceStr = deviceId;
        }

        public Parameter(short Index, string strID, short cType, short attributes, short unit, string deviceId)
        {
            this.objDeviceStr = deviceId;
            this.intIndex = Index;
            this.nCType = cType;
            this.intParamAttributes = attributes;
            this.intUnitIndex = unit;
            this.strName = strID;
            // Starts empty, so SetSubElementValue throws ArgumentOutOfRangeException until the
            // list is filled.
            this.lstSubElements = new List<ParameterSubElement>();
        }

        public void SetSubElementValue(ParameterSubElementNameId paramSubElemNameId, object value)
        {
            // The list is written first, so an id past the end of the list throws before any field
            // changes.
            this.lstSubElements[(int)paramSubElemNameId].Value = value;
            // Mirrors the value into the matching field so the typed properties agree with the
            // list; an id not listed here falls to default and updates only the list.
            switch(paramSubElemNameId)
            {
                case ParameterSubElementNameId.VALUE:
                    {
                        this.objValue = value;
                        break;
                    }

                case ParameterSubElementNameId.DEFAULT_VALUE:
                    {
                        this.objDefaultValue = value;
                        break;
                    }

                case ParameterSubElementNameId.DEFAULT_MAX:
                    {
                        this.objDefaultMax = value;
                        break;
                    }

                case ParameterSubElementNameId.DEFAULT_MIN:
                    {
                        this.objDefaultMin = value;
                        break;
                    }

                case ParameterSubElementNameId.DEFAULT_STEP:
                    {
                        this.objDefaultStep = value;
                        break;
                    }

                case ParameterSubElementNameId.FACTORY_VALUE:
                    {
                        this.objFactoryValue = value;
                        break;
                    }

                case ParameterSubElementNameId.FACTORY_MAX:
                    {
                        this.objFactoryMax = value;
                        break;
                    }

                case ParameterSubElementNameId.FACTORY_MIN:
                    {
                        this.objFactoryMin = value;
                        break;
                    }

                case ParameterSubElementNameId.FACTORY_STEP:
                    {
                        this.objFactoryStep = value;
                        break;
                    }

                case ParameterSubElementNameId.MAX_VALUE:
                    {
                        this.objMaxValue = value;
                        break;
                    }

                case ParameterSubElementNameId.MIN_VALUE:
                    {
                        this.objMinValue = value;
                        break;
                    }

                case ParameterSubElementNameId.RANGE_MAX:
                    {
                        this.objRangeMax = value;
                        break;
                    }

                case ParameterSubElementNameId.RANGE_MIN:
                    {
                        this.objRangeMin = value;
                        break;
                    }

                case ParameterSubElementNameId.STEP_SIZE:
                    {
                        this.objStepSize = value;
                        break;
                    }

                default:
                    {
                        break;
                    }
            }
        }

        #endregion
    }

    /// <summary>
    /// Index is the slot this sub-element fills in the value array built by
    /// ParameterCollection.SetParameterSubElementValue, and StringID is compared there with the
    /// ParameterSubElementNameId name to find the slot to replace.
    /// </summary>
    [Serializable]
    public class ParameterSubElement
    {
        #region "Declarations"
        short intIndex = 0;
        string stringID = string.Empty;
        /// <summary>
        /// Stays null until set; ParameterCollection.SetParameterSubElementValue throws and returns
        /// FAILURE while any sub-element value is still null.
        /// </summary>
        object objValue = null;

        public short Index
        {
            get { return this.intIndex; }
            set 
            { 
                this.intIndex = value;
            }
        }

        public string StringID
        {
            get { return this.stringID; }
            set { this.stringID = value; }
        }


        public object Value
        {
            get { return this.objValue; }
            set { this.objValue = value; }
        }

        #endregion

        #region "Methods"

        public ParameterSubElement()
        {

        }

        public ParameterSubElement(short index, char[] StringID)
        {
            this.intIndex = index;
            if (StringID != null)
            {
                // Keeps the characters before the first NUL; for example {'M','A','X','\0','?'}
                // becomes "MAX". A null array leaves StringID as an empty string.
                this.stringID = new string(StringID.TakeWhile(c => c != '\0').ToArray());
            }
        }

        public ParameterSubElement(short index, string StringID)
        {
            this.intIndex = index;
            // Stored as given, with no NUL trimming, and null is accepted.
            this.stringID = StringID;
        }

        public ParameterSubElement(short index, string StringID, object value)
        {
            this.intIndex = index;
            this.stringID = StringID;
            // Assigned through the Value property, which has the same effect as setting the field.
            this.Value = value;
        }
        #endregion
    }
}
