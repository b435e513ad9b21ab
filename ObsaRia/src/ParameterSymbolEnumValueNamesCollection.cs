/*
 * Stores, for each parameter encoding type (CType), the list of enum values and their display
 * names, and answers lookups from Parameter. AddEnumValueName finds the table for a CType or
 * creates one, so tables built through it are one per CType and keep their entries in insertion
 * order. Lookups return null or -1 when the CType or value is absent rather than throwing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ObsaRia
{
    public class ParamNSymbolEnumValueNamesCollection
    {
        List<ParamNSymbolEnumValueNames> lstDeviceEnumValueStrings = new List<ParamNSymbolEnumValueNames>();

        public void Clear()
        {
            lstDeviceEnumValueStrings.Clear();
        }

        /// <summary>
        /// A repeated enumValue is appended again, not replaced; lookups by value then find the
        /// first entry.
        /// </summary>
        public void AddEnumValueName(short cTypeIndex, int enumValue, string enumName)
        {
            ParamNSymbolEnumValueNames found = GetParamNSymbolEnumValueNames(cTypeIndex);

            if (found != null)
            {
                found.AddEnumNameValue(enumValue, enumName);
            }
            else
            {
                // The CType index is passed as both index and value, so later CTypeValue lookups
                // match the cTypeIndex given here.
                ParamNSymbolEnumValueNames paramNSymbolEnumValueNames = new ParamNSymbolEnumValueNames(cTypeIndex, cTypeIndex);

                paramNSymbolEnumValueNames.AddEnumNameValue(enumValue, enumName);

                lstDeviceEnumValueStrings.Add(paramNSymbolEnumValueNames);
            }
        }

        public int GetEnumValueNamesCount(short cTypeIndex)
        {
            ParamNSymbolEnumValueNames found = GetParamNSymbolEnumValueNames(cTypeIndex);

            if (found == null)
            {
                // -1 marks an unknown CType, distinct from a count of 0.
                return -1;
            }

            return found.ListEnumStrings.Count;
        }

        public ParamNSymbolEnumValueNames GetParamNSymbolEnumValueNames(int cTypeValue)
        {
            return lstDeviceEnumValueStrings.FirstOrDefault(r => r.CTypeValue == cTypeValue);
        }

        public short GetParamNSymbolEnumValueIndex(int cTypeValue, int objValue)
        {
            // Position counter within the CType's list; for example names added as (0,"Off"),
            // (1,"On"), (5,"Auto") give 2 for objValue 5 and -1 for 3.
            short index = 0;

            foreach (ParamNSymbolEnumValueNames nSymbolEnumValueName in lstDeviceEnumValueStrings)
            {
                if (nSymbolEnumValueName.CTypeValue == cTypeValue)
                {
                    foreach (EnumNameType enumNameType in nSymbolEnumValueName.ListEnumStrings)
                    {
                        if (enumNameType.value == objValue)
                            return index;
                        index++;
                    }
                }
            }

            return -1;
        }
    }

    public class ParamNSymbolEnumValueNames
    {
        private short nCTypeIndex = 0;

        public short CTypeIndex
        {
            get
            {
                return this.nCTypeIndex;
            }
        }

        //CType is Encoding type of the parameter
        private int nCTypeValue = 0;

        public int CTypeValue
        {
            get { return this.nCTypeValue; }
        }


        List<EnumNameType> lstEnumStrings = null;
        
        public List<EnumNameType> ListEnumStrings
        {
            get { return this.lstEnumStrings; }
        }
        
        public ParamNSymbolEnumValueNames(short cTypeIndex, int cTypeValue)
        {
            this.nCTypeIndex = cTypeIndex;
            this.nCTypeValue = cTypeValue;
            this.lstEnumStrings = new List<EnumNameType>();
        }

        public void AddEnumNameValue(int enumValue, string name)
        {
            EnumNameType enumNameType = new EnumNameType();
            enumNameType.value = enumValue;
            enumNameType.enumString = name;
            lstEnumStrings.Add(enumNameType);
        }
    }
}
