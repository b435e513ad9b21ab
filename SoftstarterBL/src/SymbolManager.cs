using System;
using Common;
using ObsaRia;


namespace SoftstarterBL
{
    /// <summary>
    /// This class will be called to interact with connected 
    /// device for performing Symbol related actions
    /// </summary>
    public class SymbolManager
    {
        
        private object thisLock = new object();	
        public SymbolManager()
        {
        }

        /// <summary>
        /// Returns Symbol  for a given unique name
        /// </summary>
        /// <param name="symbolName">String. Unique Name for the symbol</param>
        /// <returns>Symbol. Symbol Object corresponding to the name</returns>
        public Symbol GetSymbol(string symbolName)
        {

            // Returns null rather than throwing when no communication manager exists yet.
            if (BLInterface.SSCommManager == null)
            {
                return null;
            }

            return BLInterface.SSCommManager.GetSymbol(symbolName);
        }


        /// <summary>
        /// Fetches all the Symbols for connected device
        /// </summary>
        /// <returns>Bool. True if the symbols were fetched</returns>
        public bool FetchAllSymbols()
        {
            bool ret = false;
            try
            {
                 // An exception here is logged and reported as false, the same as a plain fetch
                 // failure.
                 ret= BLInterface.SSCommManager.FetchAllSymbols();
            }
            catch(Exception ex)
            {
                ErrorHandler.LogError(ex, false);
            }
            return ret;
           
        }

        /// <summary>
        /// Returns value of the requested symbol
        /// </summary>
        /// <param name="symbolName">String. Unique Name for the symbol</param>
        /// <returns>Object. Symbol Value corresponding to the name</returns>
        public object GetSymbolValue(string symbolName)
        {
            // Null when there is no manager or no symbol by that name, so a null value and a
            // missing symbol look alike.
            Symbol sym = GetSymbol(symbolName);
            if (sym != null)
            {
                return sym.Value;
            }
            return null;
        }

        /// <summary>
        /// Gets the unit of the given Symbol.
        /// Unit is used to indicate like
        /// Volts,Hz,deg etc.
        /// </summary>
        /// <param name="symbol">Symbol. Symbol Object for which unit is needed</param>
        /// <returns>String. Unit corresponds to Symbol</returns>
        public string GetSymbolUnit(Symbol symbol)
        {
            // Empty when the symbol is null, no unit index matches, or the unit list throws.
            string unit = "";
            try
            {
                foreach (Unit units in BLInterface.SSCommManager.UnitList)
                {
                    if (units.Index == symbol.UnitIndex)
                    {
                        unit = units.Description;
                        break;
                    }
                }

            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex, false);
            }
            return unit;

        }


        /// <summary>
        /// Gets the unit of the Symbol for a given symbol name.
        /// </summary>
        /// <param name="symbolName">String. Name of the symbol whose
        /// unit is needed</param>
        /// <returns>String. Unit corresponds to Symbol</returns>
        public string GetSymbolUnit(string symbolName)
        {
            try
            {
                // An unknown name ends in the catch below through GetSymbolUnit and comes back as
                // an empty string.
                Symbol sym = BLInterface.SSCommManager.SymbolCollection.GetSymbolObject(symbolName);
                return GetSymbolUnit(sym);
            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex, false);
            }
            return "";
        }

        /// <summary>
        /// Gets the Group name for a give Symbol Id.
        /// </summary>
        /// <param name="id">Int. Symbol ID</param>
        /// <returns>String. Group name to which Symbol with given ID belongs</returns>
        public string GetSymbolGroupNameFromID(int id)
        {
            // Empty rather than null when there is no manager or the lookup throws.
            string groupName = "";
            if (BLInterface.SSCommManager != null)
            {
                try
                {
                    groupName = BLInterface.SSCommManager.SymbolCollection.GetSymbolGroupNameFromID(id);
                }
                catch (Exception ex)
                {
                    ErrorHandler.LogError(ex, false);
                }
            }
            return groupName;
        }

        /// <summary>
        /// Parses and converts given value to its data type
        /// as per symbol specifications
        /// </summary>
        /// <param name="value">String. Value to be converted</param>
        /// <param name="cType">Int16. Data type of the value</param>
        /// <returns>Object. Symbol Value after conversion.
        ///  Returns null on fail</returns>
        public static object ParseValue(string value, Int16 cType)
        {
            object parsedValue = null;

            try
            {
                switch (cType)
                {
                    case (int)(ParameterSymbolParseTypes.UINT8):
                        // Convert.ToByte returns 0 for a null string, so null input gives 0 rather
                        // than a failure.
                        parsedValue = Convert.ToByte(value);
                        break;
                    case (int)(ParameterSymbolParseTypes.INT8):
                        parsedValue = Convert.ToSByte(value);
                        break;
                    case (int)(ParameterSymbolParseTypes.BIT):
                        // Unlike the parameter parser, BIT is not limited to 0 or 1 here; any byte
                        // 0 to 255 passes.
                        parsedValue = Convert.ToByte(value);
                        break;
                    case (int)(ParameterSymbolParseTypes.INT16):
                        parsedValue = Convert.ToInt16(value);
                        break;
                    case (int)(ParameterSymbolParseTypes.UINT16):
                        parsedValue = Convert.ToUInt16(value);
                        break;
                    case (int)(ParameterSymbolParseTypes.UINT32):
                        parsedValue = Convert.ToUInt32(value);
                        break;
                    case (int)(ParameterSymbolParseTypes.FLOAT):
                        // Uses the current culture, so "1.5" fails where ',' is the decimal
                        // separator.
                        parsedValue = Convert.ToSingle(value);
                        break;
                    case (int)(ParameterSymbolParseTypes.INT64):
                        parsedValue = Convert.ToInt64(value);
                        break;
                    // There is no STRING case; string types fall through to Int32 and non-numeric
                    // text gives null.
                    default:
                        parsedValue = Convert.ToInt32(value);
                        break;
                }

            }
            catch (Exception exc)
            {
                // Null on failure, because parsedValue is only assigned after a successful
                // conversion.
                ErrorHandler.LogError(exc, false);
            }
            return parsedValue;

        }
    }
}
