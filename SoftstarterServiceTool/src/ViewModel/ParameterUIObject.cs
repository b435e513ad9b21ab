/*
 * Wraps one device Parameter for editing. It copies the parameter's value, limits, units and enum
 * names and numbers into local fields, and keeps an indicator icon and tooltip in step with three
 * flags: changed from default, not downloadable and row enabled. Objects built from a
 * ParameterManager and a Parameter write edits to Value, MinValue and MaxValue through the
 * manager, and Value keeps the new local value only when the write returns OK. Objects from the
 * parameterless constructor are marked as coming from a file and only change local fields. Device
 * error codes become exceptions through GenerateErrorMessage, and every notification also marks
 * the parent collection as changed once SetParentCollectionObject has been called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using ObsaRia;
using Common;
using SoftstarterBL;
using System.Globalization;

namespace SoftstarterServiceTool.ViewModel
{
    [Serializable]
    public class ParameterUIObject : INotifyPropertyChanged
    {
        /// <summary>
        /// With the parameterless constructor both stay null, and the bParameterFromFile checks in
        /// the setters keep them from being used then.
        /// </summary>
        ParameterManager objParameterMgr = null;
        Parameter objParameter = null;
        /// <summary>
        /// Stored as object and cast back with as in OnPropertyChanged; it stays null until
        /// SetParentCollectionObject is called.
        /// </summary>
        object objParentCollectionObject = null;

        /// <summary>
        /// After SetPropertyValues, an enum parameter holds its name as a string here and any other
        /// parameter holds its parsed value; the device number of an enum is found through the two
        /// parallel lists.
        /// </summary>
        object objValue = null;
        object objMinValue = null;
        object objMaxValue = null;
        object objDefaultValue = null;
        object objDefaultMax = null;
        object objDefaultMin = null;
        object objDefaultStep = null;
        object objFactoryValue = null;
        object objFactoryMax = null;
        object objFactoryMin = null;
        object objFactoryStep = null;
        object objRangeMax = null;
        object objRangeMin = null;
        object objStepSize = null;

        Int16 nGroupIndex = 0;

        string strName = null;
        string strDescription = null;
        string strIndicatorPath = null;
        string strUnits = null;
        /// <summary>
        /// Type code copied from Parameter.CType and passed to ParseParameterSubElementValue to
        /// turn entered text into a typed value.
        /// </summary>
        Int16 nDataType = 0;

        bool bValueChangedFromDefaultValue = false;
        bool bNotDownloadableFlag = false;
        bool bIsRowEnabled = true;
        /// <summary>
        /// Holds the last message built by GenerateErrorMessage; it is set just before that method
        /// throws.
        /// </summary>
        string strErrorMessage = "";

        /// <summary>
        /// True only for objects from the parameterless constructor; it sends Value, MinValue and
        /// MaxValue down their local-only paths.
        /// </summary>
        bool bParameterFromFile = false;
        string strIndicatorTooltip = null;
        
        /// <summary>
        /// Parallel lists: position i of lstEnumNames names the number at position i of
        /// lstEnumValues. Both stay null for non-enum parameters.
        /// </summary>
        List<int> lstEnumValues = null;
        List<string> lstEnumNames = null;
        /// <summary>
        /// List returned by GetEnumValueNames; a null result means the parameter is not an enum and
        /// the two lists below are not built.
        /// </summary>
        List<EnumNameType> lstEnumNameValues = null;
        bool bIsEnumType = false;
        public event PropertyChangedEventHandler PropertyChanged;
    
        /// <summary>
        /// Leaves the manager and Parameter null, so ChangedFromDefaultValue ignores assignments
        /// and no setter reaches the device.
        /// </summary>
        public ParameterUIObject()
        {
            bParameterFromFile = true;
        }

        /// <summary>
        /// After this call, every OnPropertyChanged sets the collection's IsCollectionChanged,
        /// including calls made while reloading from the Parameter.
        /// </summary>
        public void SetParentCollectionObject(ParameterUIObjectsCollection parent)
        {
            objParentCollectionObject = parent;
        }

        /// <summary>
        /// Rejects null arguments and then fills every field through SetPropertyValues. That method
        /// logs and swallows its own exceptions, so a Parameter that fails part-way yields a partly
        /// filled object instead of a throw. The parent collection is not set yet, so notifications
        /// raised during construction mark no collection.
        /// </summary>
        public ParameterUIObject(ParameterManager paramMgr, Parameter param)
        {
            if (null == paramMgr)
            {
                throw new ArgumentNullException("paramMgr", "ParameterManager instance cannot be null");
            }
            if (null == param)
            {
                throw new ArgumentNullException("param", "Parameter instance cannot be null");
            }
            objParameterMgr = paramMgr;
            objParameter = param;
        
            SetPropertyValues();

        }
        public Parameter Parameter
        {
            get
            {
                return objParameter;
            }
        }
        public Int16 GroupIndex
        {
            get
            {
                return nGroupIndex;
            }
            set
            {
                nGroupIndex = value;
            }
        }
        public string Description
        {
            get
            {
                return strDescription;
            }
            set
            {
                strDescription = value;
            }
        }
        public string Name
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
        public string IndicatorPath
        {
            get
            {
                return strIndicatorPath;
            }
            set
            {
                strIndicatorPath = value;
            }
        }

        public string IndicatorTooltip
        {
            get
            {
                return strIndicatorTooltip;
            }
            set
            {
                strIndicatorTooltip = value;
            }
        }
        public string Units
        {
            get
            {
                return strUnits;
            }
            set
            {
                strUnits = value;
            }
        }
        public object FactoryValue
        {
            get
            {
                return objFactoryValue;
            }
            set
            {
                objFactoryValue = value;
            }
        }
        public object FactoryMin
        {
            get
            {
                return objFactoryMin;
            }
            set
            {
                objFactoryMin = value;
            }
        }
        public object FactoryMax
        {
            get
            {
                return objFactoryMax;
            }
            set
            {
                objFactoryMax = value;
            }
        }
        public object FactoryStep
        {
            get
            {
                return objFactoryStep;
            }
            set
            {
                objFactoryStep = value;
            }
        }
        public object DefaultValue
        {
            get
            {
                return objDefaultValue;
            }
            set
            {
                objDefaultValue = value;
            }
        }
        public object DefaultMin
        {
            get
            {
                return objDefaultMin;
            }
            set
            {
                objDefaultMin = value;
            }
        }
        public object DefaultMax
        {
            get
            {
                return objDefaultMax;
            }
            set
            {
                objDefaultMax = value;
            }
        }
        public object DefaultStep
        {
            get
            {
                return objDefaultStep;
            }
            set
            {
                objDefaultStep = value;
            }
        }
        public object RangeMax
        {
            get
            {
                return objRangeMax;
            }
            set
            {
                objRangeMax = value;
            }
        }
        public object RangeMin
        {
            get
            {
                return objRangeMin;
            }
            set
            {
                objRangeMin = value;
            }
        }
        public object StepSize
        {
            get
            {
                return objStepSize;
            }
            set
            {
                objStepSize = value;
            }
        }
        public Int16 DataType
        {
            get
            {
                return nDataType;
            }
            set
            {
                nDataType = value;
            }
        }
        /// <summary>
        /// Assignments are ignored when there is no Parameter, and parameters flagged
        /// NeverDisplaySettingsChanged always store false. The indicator is then overwritten with
        /// the pencil or a blank, which replaces any lock or not-downloadable icon. Those icons
        /// survive only if IsRowEnabled or NotDownloadble is set after this; SetPropertyValues sets
        /// IsRowEnabled after it.
        /// </summary>
        public bool ChangedFromDefaultValue
        {
            get
            {
                return bValueChangedFromDefaultValue;
            }
            set
            {
                if (null == objParameter) { return; }
      
                if (objParameter.NeverDisplaySettingsChanged)
                {
                    bValueChangedFromDefaultValue = false;
                }
                else
                {
                    bValueChangedFromDefaultValue = value;
                }

                OnPropertyChanged("ChangedFromDefaultValue");
                if (bValueChangedFromDefaultValue)
                {
                    strIndicatorPath = @"/SoftstarterServiceTool;component/Images/Pencil.ico";
                    strIndicatorTooltip = "Changed from default value";
                    OnPropertyChanged("IndicatorPath");
                    OnPropertyChanged("IndicatorTooltip");
                }
                else
                {
                    strIndicatorPath = "";
                    strIndicatorTooltip = "";
                    OnPropertyChanged("IndicatorPath");
                    OnPropertyChanged("IndicatorTooltip");
                }
            }
        }
        /// <summary>
        /// True shows the not-downloadable icon. False falls back to the pencil when the value
        /// differs from the default, or to a blank otherwise, without looking at IsRowEnabled, so a
        /// lock icon is removed too. SetPropertyValues writes bNotDownloadableFlag directly, so the
        /// flag read from the Parameter does not change the indicator.
        /// </summary>
        public bool NotDownloadble
        {
            get
            {
                return bNotDownloadableFlag;
            }
            set
            {
                bNotDownloadableFlag = value;
                OnPropertyChanged("NotDownloadble");
                if (bNotDownloadableFlag)
                {
                    strIndicatorPath = @"/SoftstarterServiceTool;component/Images/NotDownloadable.png";
                    strIndicatorTooltip = "Not downloadable";
                    OnPropertyChanged("IndicatorPath");
                    OnPropertyChanged("IndicatorTooltip");
                }
                else
                {
                    if (bValueChangedFromDefaultValue)
                    {
                        strIndicatorPath = @"/SoftstarterServiceTool;component/Images/Pencil.ico";
                        strIndicatorTooltip = "Changed from default value";
                        OnPropertyChanged("IndicatorPath");
                        OnPropertyChanged("IndicatorTooltip");
                    }
                    else
                    {
                        strIndicatorPath = "";
                        strIndicatorTooltip = "";
                        OnPropertyChanged("IndicatorPath");
                        OnPropertyChanged("IndicatorTooltip");
                    }
                }
            }
        }

        /// <summary>
        /// Disabling always shows the lock. Enabling recomputes the pencil or blank indicator only
        /// when the current path is the empty string. If another icon is showing, or the path is
        /// still null because no indicator setter has run, enabling leaves it unchanged. For
        /// example, a row showing Lock.ico that is set back to enabled keeps Lock.ico.
        /// </summary>
        public bool IsRowEnabled
        {
            get
            {
                return bIsRowEnabled;
            }
            set
            {
                bIsRowEnabled = value;
                OnPropertyChanged("IsRowEnabled");
                if (strIndicatorPath == "")
                {
                    if (bIsRowEnabled == false)
                    {
                        strIndicatorPath = @"/SoftstarterServiceTool;component/Images/Lock.ico";
                        strIndicatorTooltip = "Cannot be edited";
                        OnPropertyChanged("IndicatorPath");
                        OnPropertyChanged("IndicatorTooltip");
                    }
                    else
                    {
                        if (bValueChangedFromDefaultValue)
                        {
                            strIndicatorPath = @"/SoftstarterServiceTool;component/Images/Pencil.ico";
                            strIndicatorTooltip = "Changed from default value";
                            OnPropertyChanged("IndicatorPath");
                            OnPropertyChanged("IndicatorTooltip");
                        }
                        else
                        {
                            strIndicatorPath = "";
                            strIndicatorTooltip = "";
                            OnPropertyChanged("IndicatorPath");
                            OnPropertyChanged("IndicatorTooltip");
                        }
                    }
                }
                else
                {
                    if (bIsRowEnabled == false)
                    {
                        strIndicatorPath = @"/SoftstarterServiceTool;component/Images/Lock.ico";
                        strIndicatorTooltip = "Cannot be edited";
                        OnPropertyChanged("IndicatorPath");
                        OnPropertyChanged("IndicatorTooltip");
                    }
                }
            }
        }
        public bool IsEnumType
        {
            get
            {
                return bIsEnumType;
            }
            set
            {
                bIsEnumType = value;
            }
        }
        public List<string> EnumNames
        {
            get
            {
                return lstEnumNames;
            }
            set
            {
                lstEnumNames = value;
            }
        }
        public List<int> EnumValues
        {
            get
            {
                return lstEnumValues;
            }
            set
            {
                lstEnumValues = value;
            }
        }

        /// <summary>
        /// For enum parameters, this maps the stored name back to its number through the parallel
        /// lists. For example, names ["Off","On"] with values [0,1] and a stored value of "On" give
        /// 1. The stored value must be one of EnumNames. For other parameters objValue is returned
        /// unchanged.
        /// </summary>
        public object GetValueToWriteToDevice
        {
            get
            {
                object ret = null;
                if (bIsEnumType)
                {
                    int index = lstEnumNames.FindIndex(s => s == objValue.ToString());
                    ret = lstEnumValues[index];
                }
                else
                {
                    ret = objValue;
                }
                return ret;
            }
        }

        /// <summary>
        /// The value must be a boxed int, because the unboxing cast accepts no other type, and it
        /// must be one of EnumValues. Non-enum parameters get an empty string.
        /// </summary>
        public string GetEnumNameBasedOnValue(object value)
        {
            string ret = string.Empty;
            if (bIsEnumType)
            {
                int index = lstEnumValues.FindIndex(s => s == (int)value);
                ret = lstEnumNames[index];
            }
            return ret;
        }

        public object Value
        {
            get
            {
                return objValue;
            }
            set
            {
                try
                {
                    // File objects store their first value, and every enum value, exactly as
                    // passed, without parsing or range limits, and then raise Value.
                    if (bParameterFromFile == true)
                    {
                        if (objValue == null || bIsEnumType == true)
                        {
                            objValue = value;
                            OnPropertyChanged("Value");
                            return;
                        }    
                    }
                    

                    object ob;
                    if (bIsEnumType)
                    {
                        // The incoming value is an enum name. A name not in EnumNames gives index
                        // -1, which is logged; the assignment is then dropped without an
                        // exception.
                        int index = lstEnumNames.FindIndex(s => s == value.ToString());
                        if (index < 0 || index > (lstEnumValues.Count - 1))
                        {
                            Logger.WriteMessage(LogType.Error, "Index for Parameter Set value is " + index.ToString(CultureInfo.CurrentCulture));
                            return;
                        }
                        ob = lstEnumValues[index];
                        // The number is written to the device only while
                        // StaticClass.DeviceOnlineFlag is set; otherwise the name is kept locally
                        // and ChangedFromDefaultValue is not recomputed.
                        if (StaticClass.DeviceOnlineFlag)
                        {
                            // The device receives the numeric enum value as text, not the name. On
                            // failure GenerateErrorMessage throws, and the catch below logs it and
                            // passes it on.
                            ResultCodeType ret = objParameterMgr.SetParameterValue(strName, ob.ToString());
                            if (ResultCodeType.OK != ret)
                            {
                                GenerateErrorMessage(ret, strName, "Value");
                            }
                            else
                            {
                                //set local value only if write to device is success
                                objValue = lstEnumNames[index];
                                // The default is compared with the number ob, not with the name
                                // just stored in objValue.
                                if (((IComparable)ob).CompareTo(objDefaultValue) != 0)
                                {
                                    ChangedFromDefaultValue = true;
                                }
                                else
                                {
                                    ChangedFromDefaultValue = false;
                                }
                            }
                        }
                        else
                        {
                            //if device is not online new value is to be set in XML file
                            //set only the local value and not download to Device
                            objValue = value;
                            OnPropertyChanged("Value");
                        }
                    }
                    else
                    {
                        //Parse the value to be set according to the type.
                        ob = ParameterManager.ParseParameterSubElementValue(nDataType, value.ToString());
                        // A null from ParseParameterSubElementValue means the text could not be
                        // parsed for nDataType; the exception reaches the catch below and is
                        // rethrown.
                        if (null == ob)
                        {
                            throw new InvalidOperationException("Value cannot be null or supplied invalid type.");
                        }
                        //Compare for value change
                        IComparable cObj = (IComparable)ob;
                        // An entry equal to the current value does nothing: there is no device
                        // write and no notification.
                        if (cObj.CompareTo(objValue) != 0)
                        {
                            // Out-of-range entries are clamped, not rejected. For example, with
                            // min 10 and max 100, the entry "150" becomes 100, and that is what
                            // gets stored or written. CompareTo needs objMinValue and objMaxValue
                            // to be of the parsed value's type.
                            if (cObj.CompareTo(objMinValue) < 0)
                            {
                                ob = objMinValue;
                            }
                            else if (cObj.CompareTo(objMaxValue) > 0)
                            {
                                ob = objMaxValue;
                            }
                            if (true == bParameterFromFile)
                            {
                                //if parameter is from file dont write to the device
                                //It will be done as part of complete update at the end
                                objValue = ob;
                                OnPropertyChanged("Value");
                            }
                            else
                            {
                                //Call the device driver and set value on the device
                                if (StaticClass.DeviceOnlineFlag)
                                {
                                    // The value is sent as text in the form produced by ToString,
                                    // so the clamped limit is sent when clamping occurred.
                                    ResultCodeType ret = objParameterMgr.SetParameterValue(strName, ob.ToString());
                                    if (ResultCodeType.OK != ret)
                                    {
                                        GenerateErrorMessage(ret, strName, "Value");
                                    }
                                    else
                                    {   //set local value only if write to device is success
                                        objValue = ob;
                                        OnPropertyChanged("Value");
                                        // cObj is the entry as parsed, before any clamping above.
                                        if (cObj.CompareTo(objDefaultValue) != 0)
                                        {
                                            ChangedFromDefaultValue = true;
                                        }
                                        else
                                        {
                                            ChangedFromDefaultValue = false;
                                        }
                                    }
                                }
                                else
                                {
                                    //if device is not online new value is to be set in XML file
                                    //set only the local value and not download to Device
                                    objValue = ob;
                                    OnPropertyChanged("Value");
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Every failure, including device write errors thrown by GenerateErrorMessage,
                    // is logged and passed on, so the binding (ValidatesOnExceptions) shows its
                    // message. The value stays as it was.
                    ErrorHandler.LogError(ex, false);
                    throw;
                }
            }
        }
        public object MinValue
        {
            get
            {
                return objMinValue;
            }
            // On a file object the first assignment stores the value unparsed; later assignments
            // are parsed and compared. For a device-bound object the new minimum goes through
            // SetParameterMinValue, and objMinValue is not updated here and no notification is
            // raised. The local field changes only when SetPropertyValues or
            // UpdatePropertiesAndNotify reads it back from the Parameter. This setter has no
            // catch, so parse and device exceptions reach the caller unlogged.
            set
            {
                //If from file first time initilize to Param min
                if (true == bParameterFromFile && null == objMinValue)
                {
                    objMinValue = value;
                    return;
                }
                object ob = ParameterManager.ParseParameterSubElementValue(nDataType, value.ToString());
                if (null == ob)
                {
                    throw new InvalidOperationException("Min Value cannot be null or supplied invalid type.");
                }
                //Compare for value change
                IComparable cObj = (IComparable)ob;
                if (cObj.CompareTo(objMinValue) != 0)
                {
                    if (true == bParameterFromFile)
                    {
                        objMinValue = ob;
                    }
                    else
                    {
                        //Call the device driver and set minvalue on the device
                        ResultCodeType ret = objParameterMgr.SetParameterMinValue(strName, ob.ToString());
                        if (ResultCodeType.OK != ret)
                        {
                            GenerateErrorMessage(ret, strName, "Min");
                        }
                    }
                }
            }
        }
        public object MaxValue
        {
            get
            {
                return objMaxValue;
            }
            // Same flow as MinValue, using SetParameterMaxValue and "Max" in error messages; on
            // the device path objMaxValue is also left as it was.
            set
            {
                //If from file first time initilize to Param Max
                if (true == bParameterFromFile && null == objMaxValue)
                {
                    objMaxValue = value;
                    return;
                }
                object ob = ParameterManager.ParseParameterSubElementValue(nDataType, value.ToString());
                if (null == ob)
                {
                    throw new InvalidOperationException("Max Value cannot be null or supplied invalid type.");
                }
                //Compare for value change
                IComparable cObj = (IComparable)ob;
                if (cObj.CompareTo(objMaxValue) != 0)
                {
                    if (true == bParameterFromFile)
                    {
                        objMaxValue = ob;
                    }
                    else
                    {
                        //Call the device driver and set maxvalue on the device
                        ResultCodeType ret = objParameterMgr.SetParameterMaxValue(strName, ob.ToString());
                        if (ResultCodeType.OK != ret)
                        {
                            GenerateErrorMessage(ret, strName, "Max");
                        }
                    }
                }
            }
        }

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Besides raising the event, every call marks the parent collection changed. This includes
        /// notifications raised while reloading from the Parameter, not only user edits.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
            if (objParentCollectionObject != null)
            {
                (objParentCollectionObject as ParameterUIObjectsCollection).IsCollectionChanged = true;
            }
        }

        #endregion INotifyPropertyChanged Members

        //Sets all the object values with the values from corresponding Parameter object
        private void SetPropertyValues()
        {
            // Must run only with a non-null Parameter and manager; otherwise the first read throws
            // and the exception is logged and swallowed.
            try
            {
                strName = objParameter.Name;
                strDescription = objParameter.Description;
                objValue = objParameter.Value;
                objMinValue = objParameter.MinValue;
                objMaxValue = objParameter.MaxValue;
                strUnits = objParameterMgr.GetParameterUnit(objParameter);
                //Factory default values
                objFactoryValue = objParameter.FactoryValue;
                //Application Supplied default values
                objDefaultValue = objParameter.DefaultValue;
                objDefaultMax = objParameter.DefaultMax;
                objDefaultMin = objParameter.DefaultMin;
                objDefaultStep = objParameter.DefaultStep;
                //Factory Max/Min/Step values
                objFactoryMax = objParameter.FactoryMax;
                objFactoryMin = objParameter.FactoryMin;
                objFactoryStep = objParameter.FactoryStep;
                //Range values
                objRangeMax = objParameter.RangeMax;
                objRangeMin = objParameter.RangeMin;
                objStepSize = objParameter.StepSize;

                nDataType = objParameter.CType;
                nGroupIndex = objParameter.GroupIndex;
                // Assigned to the field, not through NotDownloadble, so this flag does not change
                // the indicator.
                bNotDownloadableFlag = objParameter.NeverTransferParameter;

                // This runs before the enum swap below, so it compares the raw Parameter.Value
                // with the default; the setter also draws the pencil or blank indicator.
                if (((IComparable)objValue).CompareTo(objDefaultValue) != 0)
                {
                    ChangedFromDefaultValue = true;
                }
                else
                {
                    ChangedFromDefaultValue = false;
                }


                // For enums, objValue becomes the name at GetEnumValueIndex, and both lists are
                // rebuilt from scratch in source order, so repeated calls from
                // UpdatePropertiesAndNotify do not grow them.
                lstEnumNameValues = objParameter.GetEnumValueNames();
                if (lstEnumNameValues != null)
                {
                    objValue = lstEnumNameValues[objParameter.GetEnumValueIndex()].enumString;
                    lstEnumNames = new List<string>();
                    lstEnumValues = new List<int>();
                    foreach (EnumNameType enums in lstEnumNameValues)
                    {
                        lstEnumValues.Add(enums.value);
                        lstEnumNames.Add(enums.enumString);
                    }
                    bIsEnumType = true;
                }

                // This runs after ChangedFromDefaultValue, so a non-writable or internal Parameter
                // gets the lock icon over the pencil or blank. A writable one keeps whatever
                // indicator was drawn above.
                if (objParameter.IsWritable && !(objParameter.IsInternal))
                {
                    IsRowEnabled = true;
                }
                else
                {
                    IsRowEnabled = false;
                }
                
            }
            catch (Exception ex)
            {
                // Fields assigned before the failure keep their new values, and the rest keep
                // their old ones.
                ErrorHandler.LogError(ex, false);
            }
        }

        /// <summary>
        /// Refreshes from the Parameter. Value, MinValue and MaxValue each get their own
        /// notification when they differ, and then SetPropertyValues reloads every field. If there
        /// is no Parameter, the first read throws and is only logged.
        /// </summary>
        internal void UpdatePropertiesAndNotify()
        {
            try
            {
                object newValue = objParameter.Value;
                // Keeps the raw Parameter value for the default comparison, because newValue
                // becomes a name for enum parameters.
                object currentValue = objParameter.Value;
                object newMinValue = objParameter.MinValue;
                object newMaxValue = objParameter.MaxValue;

                if (lstEnumNames != null && lstEnumNames.Count > 0)
                {
                    newValue = lstEnumNames[objParameter.GetEnumValueIndex()];
                }

                // The operands are typed as object, so != compares references, not values.
                if (objValue != newValue)
                {
                    objValue = newValue;
                    // Only sets the flag to true here; the SetPropertyValues call at the end
                    // recomputes it in both directions.
                    if (((IComparable)currentValue).CompareTo(objDefaultValue) != 0)
                    {
                        ChangedFromDefaultValue = true;
                    }

                    OnPropertyChanged("Value");
                }

                if (objMinValue != newMinValue)
                {
                    objMinValue = newMinValue;
                    OnPropertyChanged("MinValue");
                }
                if (objMaxValue != newMaxValue)
                {
                    objMaxValue = newMaxValue;
                    OnPropertyChanged("MaxValue");
                }

                // The reload also rebuilds the enum lists and reapplies the row lock, raising
                // further notifications that mark the parent collection changed.
                SetPropertyValues();
            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex, false);
            }
        }

        /// <summary>
        /// Turns a non-OK result code into an exception whose message names the parameter and the
        /// sub-element, such as "Value", "Min" or "Max". Three codes get their own text, and any
        /// other non-OK code gets a generic one. Every caller in this class invokes it only after a
        /// non-OK result.
        /// </summary>
        private void GenerateErrorMessage(ResultCodeType resCode, string paramName, string paramSubElementName)
        {
            if (resCode == ResultCodeType.PARAMETER_BAD_VALUE)
            {
                strErrorMessage = string.Format(CultureInfo.CurrentCulture, "Parameter \"{0}\" {1} entered is invalid", paramName, paramSubElementName);
            }
            else if (resCode == ResultCodeType.PARAMETER_LOCKED)
            {
                strErrorMessage = string.Format(CultureInfo.CurrentCulture, "Parameter \"{0}\" {1} locked for editing", paramName, paramSubElementName);
            }
            else if (resCode == ResultCodeType.ACTION_DENIED)
            {
                strErrorMessage = string.Format(CultureInfo.CurrentCulture, "Not allowed to set this Parameter \"{0}\" {1} data", paramName, paramSubElementName);
            }
            else if (resCode != ResultCodeType.OK)
            {
                strErrorMessage = string.Format(CultureInfo.CurrentCulture, "Error in setting the Parameter \"{0}\" {1} data", paramName, paramSubElementName);
            }
            // Always throws, so callers never continue past the call.
            throw new Exception(strErrorMessage);
        }
    }
}
