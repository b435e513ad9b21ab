using System;
using System.Collections.Generic;
using System.Linq;
using Common;

namespace ObsaRia
{
    /// <summary>
    /// This class provides the interface to manupulate the parameters. The Instance of this class will be reside in protocol class which
    /// further exposed to the application
    /// </summary>
    public class ParameterCollection
    {
        /// <summary>
        /// Groups are keys compared by reference, because ParameterSymbolGroup does not override
        /// Equals or GetHashCode.
        /// </summary>
        Dictionary<ParameterSymbolGroup, List<Parameter>> dictParameters;
        /// <summary>
        /// Counts only parameters that AddParameter actually placed into a group.
        /// GetParametersCount recounts the lists instead.
        /// </summary>
        int nTotalParametersCount = 0;
        string objDeviceStr = null;

        // Constructor
        public ParameterCollection(string deviceId)
        {
            this.objDeviceStr = deviceId;
            this.dictParameters = new Dictionary<ParameterSymbolGroup, List<Parameter>>();
            this.lstParameterSubElement = new List<ParameterSubElement>();
        }
        /// <summary>
        /// Gets the total count of the parameters imported from device type
        /// </summary>
        public int Count
        {
            get
            {
                return this.nTotalParametersCount;
            }
        }

        /// <summary>
        /// Gets the collection of all the important parameters indexed by Groups
        /// </summary>
        public Dictionary<ParameterSymbolGroup, List<Parameter>> ParametersDictionary
        {
            get
            {
                return this.dictParameters;
            }
        }

        // Sub - Elements list for each parameter gets populated with the sub element Ids mentioned in device type.
        private List<ParameterSubElement> lstParameterSubElement;

        public List<ParameterSubElement> ParameterSubElementList
        {
            get { return this.lstParameterSubElement; }
            set { this.lstParameterSubElement = value; }
        }

        /// <summary>
        /// Gets the list of the parameters by Group (Ex - All the parameters in group "Measurements" are returned in a list).
        /// </summary>
        /// <param name="groupName">Group name</param>
        /// <returns>List<CParameter> - the desired Parameter details in the list</returns>
        public List<Parameter> GetParametersList(string groupName)
        {
            // A linear scan by name. The first group found with that exact, case-sensitive name
            // wins.
            foreach (KeyValuePair<ParameterSymbolGroup, List<Parameter>> keyParamList in this.ParametersDictionary)
            {
                if (keyParamList.Key.Name == groupName)
                {
                    return keyParamList.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Looks up the protocol's group list for "PSE" or "PSTX" only. Any other device string
        /// returns null.
        /// </summary>
        public string GetParamaterGroupNameFromID(int id)
        {
            if (this.objDeviceStr == "PSE")
            {
                foreach (ParameterSymbolGroup group in SSCommunicationProtocol.Instance.ParameterSignalGroupsList)
                {
                    if (group.Index == id)
                    {
                        return group.Name;
                    }
                }
            }
            else if (this.objDeviceStr == "PSTX")
            {
                foreach (ParameterSymbolGroup group in SSCommunicationProtocolPSTX.Instance.ParameterSignalGroupsList)
                {
                    if (group.Index == id)
                    {
                        return group.Name;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Initializes sub elements for all the parameters of the dictionary
        /// </summary>
        internal void InitializeParameterSubElements()
        {
            // Each parameter gets its own copy, so setting a value on one parameter does not
            // change the others. This must run after the template list is filled and after all
            // parameters have been added.
            foreach (KeyValuePair<ParameterSymbolGroup, List<Parameter>> keyParamList in this.dictParameters)
            {
                foreach (Parameter param in keyParamList.Value)
                {
                    param.ListSubElements = Common.Common.DeepCopy(this.lstParameterSubElement);
                }
            }
        }

        /// <summary>
        /// Clear all the Group and parameters from the collection
        /// </summary>
        public void Clear()
        {
            if (this.dictParameters != null)
            {
                this.dictParameters.Clear();
            }
            this.nTotalParametersCount = 0;
        }

        /// <summary>
        /// Adds additinal Group of parameters to the collection
        /// </summary>
        /// <param name="groupName">Name of the new Group to be added</param>
        public void AddGroup(short index, string groupName)
        {
            ParameterSymbolGroup paramGroup = new ParameterSymbolGroup(index, groupName);            
            // A freshly built group never equals an existing key, so this check does not catch a
            // repeated index or name. The same applies to the overload below.
            if (!dictParameters.ContainsKey(paramGroup))
            {
                List<Parameter> lstParameters = new List<Parameter>();
                dictParameters.Add(paramGroup, lstParameters);
            }
            else
            {
                Logger.WriteMessage(Common.LogType.Error, "Trying to create duplicate Parameter Group");
            }
        }

        /// <summary>
        /// Returns true whether or not the group was already present. It returns false only when an
        /// exception occurs.
        /// </summary>
        public bool AddGroup(ParameterSymbolGroup group)
        {
            bool result = false;
            try
            {
                if (!dictParameters.ContainsKey(group))
                {
                    List<Parameter> lstParameters = new List<Parameter>();
                    dictParameters.Add(group, lstParameters);
                }
                result = true;
            }
            catch (Exception exception)
            {
                ErrorHandler.LogError(exception);
            }

            return result;
        }

        /// <summary>
        /// Adds additional parameter to the collection in a particular Group
        /// </summary>
        /// <param name="groupIndex">Index of the Group, when the adding parameter belong to.</param>
        /// <param name="param">Object of class CPrameter</param>
        public void AddParameter(int groupIndex, Parameter param)
        {
            // The parameter goes to the first group with a matching index. If no group matches,
            // the parameter is silently dropped and the count is not increased.
            foreach (KeyValuePair<ParameterSymbolGroup, List<Parameter>> keyParamList in this.dictParameters)
            {
                if (keyParamList.Key.Index == groupIndex)
                {
                    keyParamList.Value.Add(param);
                    this.nTotalParametersCount++;
                    break;
                }
            }
        }

        /// <summary>
        /// Gets the Parameter by specifiying the Parameter Index
        /// </summary>
        /// <param name="parameterIndex">Parameter Index</param>
        /// <returns>CParameter object</returns>
        public Parameter GetParameterObject(int parameterIndex)
        {
            // Returns the first match across all groups, or null if there is none.
            foreach (KeyValuePair<ParameterSymbolGroup, List<Parameter>> KeyParams in this.dictParameters)
            {
                foreach (Parameter param in KeyParams.Value)
                {
                    if (param.Index == parameterIndex)
                    {
                        return param;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the Parameter by specifiying the Parameter Name
        /// </summary>
        /// <param name="parameterName">Name of the Paramater</param>
        /// <returns>CParameter object</returns>
        public Parameter GetParameterObject(string parameterName)
        {

            foreach (KeyValuePair<ParameterSymbolGroup, List<Parameter>> KeyParams in this.dictParameters)//that is group list
            {
                foreach (Parameter param in KeyParams.Value)//parameter
                {
                    // The name comparison ignores case.
                    if (string.Compare(param.Name, parameterName, true) == 0)
                    {
                        return param;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the count of parameter, if any are not present then it returns 0.
        /// This is useful for UI, The one can check how many parameter has been imported and can create the UI accordingly.
        /// </summary>
        /// <returns>Count of the parameters.</returns>
        public int GetParametersCount()
        {
            int count = 0;
            foreach (KeyValuePair<ParameterSymbolGroup, List<Parameter>> KeyParams in this.dictParameters)
            {
                foreach (Parameter param in KeyParams.Value)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Builds the complete sub-element array and sends it through the PSE protocol, whatever
        /// device string this collection holds. Every sub-element must already have a value, which
        /// GetParameter supplies. Any failure, including an unknown parameter name, is logged and
        /// returns FAILURE.
        /// </summary>
        internal Result SetParameterSubElementValue(string parameterName, ParameterSubElementNameId subElementNameId, object newValue)
        {
            Result retVal = Result.SUCCESS;

            // Get value of all sub elements of the particular parameter
            object[] arrSubElementsValueCollector = null;

            try
            {
                Parameter param = this.GetParameterObject(parameterName);
                arrSubElementsValueCollector = new object[param.ListSubElements.Count];

                foreach (ParameterSubElement subElement in param.ListSubElements)
                {
                    //from property grid, it will be changed only that value, for the rest will take current value
                    if (subElement.Value == null)
                    {
                        throw new InvalidOperationException("Error in SetParameter Value as some of the parameter attributes values are null. First call GetParameter API for this parameter.");
                    }

                    // The slot comes from each sub-element's own Index, so those indexes must be
                    // 0..Count-1, or an IndexOutOfRangeException is thrown.
                    arrSubElementsValueCollector[subElement.Index] = subElement.Value;
                    // The slot whose StringID equals the enum name gets the new value. Every other
                    // slot keeps its current value.
                    if (subElement.StringID == subElementNameId.ToString())
                    {
                        arrSubElementsValueCollector[subElement.Index] = newValue;
                    }
                }

                if (arrSubElementsValueCollector != null)
                {
                    retVal = SSCommunicationProtocol.Instance.SendSetParameterRequest(parameterName, arrSubElementsValueCollector);
                }
            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex);
                retVal = Result.FAILURE;
            }
            return retVal;
        }
    }
}
