using System;
using System.Collections.Generic;
using ObsaRia;
using Common;

namespace SoftstarterBL
{
    /// <summary>
    /// This class will be called to interact with connected 
    /// SPB device for performing Parameter related actions
    /// </summary>
    public class ParameterManager
    {
        /// <summary>
        /// Raised after RefreshParameters in OnParameterChanged, so subscribers see refreshed
        /// values; invoked on the thread that calls OnParameterChanged.
        /// </summary>
        public event Action OnParameterChangedHandler;
        /// <summary>
        /// Serialises parse-and-set in SetParameterSubElementValue so two threads never interleave
        /// writes through this instance.
        /// </summary>
        private object thisLock = new object();	

        /// <summary>
        /// Parameter types whose values are parsed as 32 bit integers
        /// when converting by parameter type
        /// </summary>
        private static readonly short[] Int32ParsedCTypes =
        {
            (short)CDataType.INT32, (short)CDataType.ENABLE_ENUM, (short)CDataType.EOL_ENUM,
            (short)CDataType.OP_ENUM, (short)CDataType.FB_DP_ENUM, (short)CDataType.FB_FLT_ENUM,
            (short)CDataType.FB_IF_ENUM, (short)CDataType.MB_BR_ENUM, (short)CDataType.MB_FMT_ENUM
        };

        public ParameterManager()
        {
        }

        /// <summary>
        /// Returns Parameter object for given unique name
        /// </summary>
        /// <param name="parameterName">String. Unique name of the parameter</param>
        /// <returns>Parameter</returns>
        public Parameter GetParameter(string parameterName)
        {
            return BLInterface.SSCommManager.GetParameter(parameterName);
        }


        /// <summary>
        /// Gets the unit of the parameter for given Paraeter object.
        /// Unit is used to indicate like
        /// Volts,Hz,deg etc.
        /// </summary>
        /// <param name="param">Parameter Object</param>
        /// <returns>String. Unit corresponds to parameter</returns>
        public string GetParameterUnit(Parameter param)
        {
            // Stays empty when no unit index matches or the lookup throws, so callers always get a
            // string.
            string unit = "";
            try
            {
                foreach (Unit units in BLInterface.SSCommManager.UnitList)
                {
                    // First matching unit wins; later duplicates with the same index are ignored.
                    if (units.Index == param.UnitIndex)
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
        /// Gets the unit of the parameter for given name to search for 
        /// Paraeter object from our list
        /// </summary>
        /// <param name="parameterName">String. Unit corresponds to parameter</param>
        /// <returns>String. Unit corresponds to parameter</returns>
        public string GetParameterUnit(string parameterName)
        {
            try
            {
                // A missing parameter or a null collection lands in the catch below and returns
                // the empty unit.
                Parameter param = BLInterface.SSCommManager.ParameterCollection.GetParameterObject(parameterName);
                return GetParameterUnit(param);
            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex, false);
            }
            return "";
        }

        /// <summary>
        /// Gets the group name to which a given Parameter Id belongs.
        /// Parameters are grouped for easy access.
        /// </summary>
        /// <param name="id">Int. Parameter ID</param>
        /// <returns>String. Group name.
        /// Returns null if there is no group with given id
        /// </returns>
        public string GetParameterGroupNameFromID(int id)
        {
            // A null manager gives null here, while the symbol counterpart returns an empty
            // string.
            if (BLInterface.SSCommManager == null)
            {
                return null;
            }

            return BLInterface.SSCommManager.ParameterCollection.GetParamaterGroupNameFromID(id);


        }

        /// <summary>
        /// Parse a value of given Sub-element of the given Parameter
        /// to convert it from string to data type as per Parameter specifications
        /// </summary>
        /// <param name="parameterName">String. Unique name for parameter</param>
        /// <param name="value">String. Value to be parsed</param>
        /// <returns>Object. type data of Subelement like VU8, VS16, VU16 etc.
        /// Null on Fail</returns>
        public static object ParseParameterSubElementValue(string parameterName, string value)
        {
            object parsedValue = null;

            // Nothing is parsed while disconnected, since the type comes from the connected
            // device's parameter collection.
            if (!BLInterface.SSCommManager.IsConnected())
            {
                return null;
            }
            try
            {
                //Get Paramete info from the data store fo extracting
                //information
                int dataType =
                BLInterface.SSCommManager.ParameterCollection.GetParameterObject(parameterName).CType;


                //Parse value as per the data Type of Current element
                switch (dataType)
                {
                    case (int)(ParameterSymbolParseTypes.UINT8):
                        parsedValue = System.Byte.Parse(value);
                        break;
                    case (int)(ParameterSymbolParseTypes.INT8):
                        parsedValue = System.SByte.Parse(value);
                        break;
                    case (int)(ParameterSymbolParseTypes.BIT):
                        // BIT accepts only 0 or 1; "2" parses as a byte but is turned into null.
                        parsedValue = System.Byte.Parse(value);
                        if (Convert.ToByte(parsedValue) != 0 && Convert.ToByte(parsedValue) != 1)
                        {
                            parsedValue = null;
                        }
                        break;
                    case (int)(ParameterSymbolParseTypes.INT16):
                        parsedValue = System.Int16.Parse(value);
                        break;
                    case (int)(ParameterSymbolParseTypes.UINT16):
                        parsedValue = System.UInt16.Parse(value);
                        break;
                    case (int)(ParameterSymbolParseTypes.UINT32):
                        parsedValue = System.UInt32.Parse(value);
                        break;
                    // Uses the current culture as given, unlike the Int16 overload which
                    // normalises the separator first.
                    case (int)(ParameterSymbolParseTypes.FLOAT):
                        parsedValue = System.Single.Parse(value);
                        break;
                    case (int)(ParameterSymbolParseTypes.INT64):
                        parsedValue = System.Int64.Parse(value);
                        break;
                    case (int)(ParameterSymbolParseTypes.STRING):
                        parsedValue = value;
                        break;
                    // Any unlisted type is parsed as Int32 here, with no filter list.
                    default:
                        parsedValue = System.Int32.Parse(value);
                        break;
                }

            }
            catch (Exception exc)
            {
                // Format, overflow and null-input errors are logged and turn into a null result.
                ErrorHandler.LogError(exc, false);
                parsedValue = null;
            }
            return parsedValue;
        }

        /// <summary>
        /// Converts value of given Sub-element of the given Parameter
        /// to its appropriate value as per Parameter specifications
        /// </summary>
        /// <param name="parameterCType">Parameter Type for the parameter</param>
        /// <param name="value">String. Value to be parsed</param>
        /// <returns>Object. type data of Parameter like VU8, VS16, VU16 etc.
        /// Null on Fail or for unsupported types</returns>
        public static object ParseParameterSubElementValue(Int16 parameterCType, string value)
        {
            object parsedValue = null;

            try
            {
                //Parse value as per the data Type of Current element
                switch (parameterCType)
                {
                    case (int)(ParameterSymbolParseTypes.UINT8):
                        parsedValue = System.Byte.Parse(value);
                        break;
                    case (int)(ParameterSymbolParseTypes.INT8):
                        parsedValue = System.SByte.Parse(value);
                        break;
                    case (int)(ParameterSymbolParseTypes.BIT):
                        {
                            parsedValue = System.Byte.Parse(value);
                            if (Convert.ToByte(parsedValue) != 0 && Convert.ToByte(parsedValue) != 1)
                            {
                                parsedValue = null;
                            }
                            break;
                        }
                    case (int)(ParameterSymbolParseTypes.INT16):
                        parsedValue = System.Int16.Parse(value);
                        break;
                    case (int)(ParameterSymbolParseTypes.UINT16):
                        parsedValue = System.UInt16.Parse(value);
                        break;
                    case (int)(ParameterSymbolParseTypes.UINT32):
                        parsedValue = System.UInt32.Parse(value);
                        break;
                    case (int)(ParameterSymbolParseTypes.FLOAT):
                        {
                            // Assumes the culture's separator is one character; Char.Parse throws
                            // on a longer one and the catch returns null.
                            char decimalSeparator = Char.Parse(System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                            // Both ',' and '.' become the culture separator, so "1,5" and "1.5"
                            // read as 1.5 in any culture; a grouped "1,000.5" becomes two
                            // separators and fails.
                            value = value.Replace(',', decimalSeparator).Replace('.', decimalSeparator);
                            parsedValue = System.Single.Parse(value);
                            break;
                        }
                    case (int)(ParameterSymbolParseTypes.INT64):
                        parsedValue = System.Int64.Parse(value);
                        break;
                    case (int)(ParameterSymbolParseTypes.STRING):
                        parsedValue = value;
                        break;
                    default:
                        // Array.IndexOf on short[] compares the boxed Int16, so parameterCType
                        // must stay Int16 for a match.
                        if (Array.IndexOf(Int32ParsedCTypes, parameterCType) >= 0)
                        {
                            parsedValue = System.Int32.Parse(value);
                        }
                        break;
                }

            }
            catch (Exception exc)
            {
                ErrorHandler.LogError(exc, false);
                parsedValue = null;
            }
            return parsedValue;
        }

        /// <summary>
        /// Sets the given Sub-element to a given value for given parameter
        /// e.g. sets the UnValue element's value for NominalCurrent
        /// </summary>
        /// <param name="parameterName">String. Unique Name for parameter</param>
        /// <param name="value">String. Value for the parameter</param>
        /// <returns>Common.ResultCodeType. 
        /// ResultSuccess on success
        /// Whatever value is returned by device/driver.
        /// InContactor,InDominate,OutContactor,OutDominate on Failure
        /// DEVICE_NOT_CONNECTED,MEMNOTALLOCATED,CONNECTIONTIMEOUT,NODOSERROR on Fail</returns>

        public ResultCodeType SetParameterValue(string parameterName, string value)
        {
            // Writes the live value sub-element; the min and max setters below go through the same
            // parse-and-set path.
            return SetParameterSubElementValue(parameterName, ParameterSubElementNameId.VALUE, value);
        }

        /// <summary>
        /// Sets the Minimum Value of the parameter to the given string
        /// </summary>
        /// <param name="parameterName">String. Unique Name for parameter</param>
        /// <param name="minValue"> String. Miinmum value parameter can have</param>
        /// <returns>Common.ResultCodeType. 
        /// ResultSuccess on success
        /// Whatever value is returned by device/driver.
        /// InContactor,InDominate,OutContactor,OutDominate on Failure
        /// DEVICE_NOT_CONNECTED,MEMNOTALLOCATED,CONNECTIONTIMEOUT,NODOSERROR on Fail</returns>
        public ResultCodeType SetParameterMinValue(string parameterName, string minValue)
        {
            return SetParameterSubElementValue(parameterName, ParameterSubElementNameId.MIN_VALUE, minValue);
        }

        /// <summary>
        /// Sets the Maximum Value of the parameter to the given string.
        /// </summary>
        /// <param name="parameterName">String. Unique Name for parameter</param>
        /// <param name="maxValue"> String. Maximum value parameter can have</param>
        /// <returns>Common.ResultCodeType. 
        /// ResultSuccess on success
        /// Whatever value is returned by device/driver.
        /// InContactor,InDominate,OutContactor,OutDominate on Failure
        /// DEVICE_NOT_CONNECTED,MEMNOTALLOCATED,CONNECTIONTIMEOUT,NODOSERROR on Fail</returns>
        public ResultCodeType SetParameterMaxValue(string parameterName, string maxValue)
        {
            return SetParameterSubElementValue(parameterName, ParameterSubElementNameId.MAX_VALUE, maxValue);
        }

        /// <summary>
        /// Sets the given sub-element's value to the given string for the
        /// given parameter.
        /// If the Parameter is in contactor for read/write, this call blocks
        /// the GUI thread until the Contactor to call SetValue function has been allowed
        /// for read/write.
        /// </summary>
        /// <param name="parameterName">String. Unique Name for parameter</param>
        /// <param name="subElementNameId">ParameterSubElementNameId. Sub-Element Name ID</param>
        /// <param name="value">String. Value for the Sub-Element</param>
        /// <returns>Common.ResultCodeType. 
        /// ResultSuccess on success
        /// Whatever value is returned by device/driver.
        /// InContactor,InDominate,OutContactor,OutDominate on Failure
        /// DEVICE_NOT_CONNECTED,MEMNOTALLOCATED,CONNECTIONTIMEOUT,NODOSERROR on Fail</returns>
        private ResultCodeType SetParameterSubElementValue(string parameterName,
            ParameterSubElementNameId subElementNameId, string value)
        {
            // Stays DEVICE_NOT_CONNECTED when the set call throws, so exceptions are reported as not
            // connected.
            ResultCodeType result =
                ResultCodeType.DEVICE_NOT_CONNECTED;


            object parsedValue = null;

            // multi thread lock
            lock (thisLock)
            {
                try
                {
                    //Parse the value as per its valuetYpe
                    //so that it can be appropriately set.
                    parsedValue = ParseParameterSubElementValue(parameterName, value);

                    // Parse failure, including a disconnected device, is reported as
                    // DEVICE_NOT_CONNECTED, the same code as a real disconnect.
                    if (parsedValue == null)
                    {
                        Logger.WriteMessage("Parameter Parsing error.....");
                        // Returning inside the lock is allowed; the lock is released on the way
                        // out.
                        return ResultCodeType.DEVICE_NOT_CONNECTED;
                    }

                    //Now set the value
                    result = BLInterface.SSCommManager.SetParameter(parameterName,
                        subElementNameId,
                        parsedValue);

                }
                catch (Exception ex)
                {
                    ErrorHandler.LogError(ex, false);
                }
            }

            return result;
        }


        /// <summary>
        /// Called when Parameters are changed.
        /// Refreshes parameters and notifies subscribers
        /// </summary>
        internal void OnParameterChanged()
        {
            //Refresh Parameter for device 
            RefreshParameters();

            if (OnParameterChangedHandler != null)
            {
                OnParameterChangedHandler();
            }

        }

        /// <summary>
        /// Refreshes Parameters for current device
        /// </summary>
        public void RefreshParameters()
        {
            // The per-parameter loop runs only when the bulk update reports failure.
            if(!BLInterface.SSCommManager.UpdateAllParameters())
            {
                //Read each parameters wont be called if
                //Reding complete collecgtion succeds . This is more efficient mean
                foreach (KeyValuePair<ParameterSymbolGroup, List<Parameter>> pd in BLInterface.SSCommManager.ParameterCollection.ParametersDictionary)
                {
                    foreach (Parameter param in pd.Value)
                    {
                        // The return value is discarded; each call makes the manager fetch that
                        // parameter one at a time.
                        GetParameter(param.Name);
                    }
                }
            }
        }
    }
}
