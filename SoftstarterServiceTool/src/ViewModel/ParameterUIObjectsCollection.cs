using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Common;
using ObsaRia;
using SoftstarterBL;

namespace SoftstarterServiceTool.ViewModel
{
    /// <summary>
    /// The parameters of a parameter window by group name. Online they are the connected unit's
    /// and an edit is written to the unit; offline they come from a parameter file and edits stay
    /// here until Serialize saves them or DownloadParameters writes them to the unit.
    /// The file: the root Parameters (DeviceName, DateTime, ToolVersion) holds ParameterGroups,
    /// the unit's group names by group id, and ParameterUIObjectsDictionary, each group name with
    /// its ParameterUIObjects as XmlSerializer writes them.
    /// </summary>
    public class ParameterUIObjectsCollection : IDisposable
    {
        private static readonly XmlSerializer groupNamesSerializer = new XmlSerializer(typeof(SerializableDictionary<int, string>), new XmlRootAttribute("ParameterGroups"));
        private static readonly XmlSerializer parametersSerializer = new XmlSerializer(typeof(SerializableDictionary<string, ObservableCollection<ParameterUIObject>>), new XmlRootAttribute("ParameterUIObjectsDictionary"));

        private SerializableDictionary<int, string> dictGroupNames = new SerializableDictionary<int, string>();
        private SerializableDictionary<string, ObservableCollection<ParameterUIObject>> dictParameterUIObjects = new SerializableDictionary<string, ObservableCollection<ParameterUIObject>>();
        private bool bOnline;

        /// <summary>
        /// The connected unit's parameters, refreshed when the unit reports a changed setup. With
        /// no unit connected the collection is empty until LoadParameterUIObjects.
        /// </summary>
        public ParameterUIObjectsCollection()
        {
            bOnline = true;
            LoadParameterUIObjects();
            BLInterface.Instance.ParameterMgr.OnParameterChangedHandler += OnParameterChanged;
        }

        /// <summary>
        /// The parameters of a file that Serialize wrote; a file of another layout throws.
        /// </summary>
        public ParameterUIObjectsCollection(string filePath)
        {
            using (XmlReader reader = XmlReader.Create(filePath))
            {
                reader.MoveToContent();
                reader.ReadStartElement("Parameters");
                dictGroupNames = (SerializableDictionary<int, string>)groupNamesSerializer.Deserialize(reader);
                dictParameterUIObjects = (SerializableDictionary<string, ObservableCollection<ParameterUIObject>>)parametersSerializer.Deserialize(reader);
            }

            foreach (ParameterUIObject parameter in dictParameterUIObjects.Values.SelectMany(group => group))
            {
                parameter.SetParentCollectionObject(this);
            }
        }

        public Dictionary<string, ObservableCollection<ParameterUIObject>> ParameterUIObjectsDictionary
        {
            get { return dictParameterUIObjects; }
        }

        /// <summary>
        /// True once a parameter has changed since the collection was loaded or saved.
        /// </summary>
        public bool IsCollectionChanged { get; set; }

        /// <summary>
        /// After DownloadParameters: the parameters that the unit never takes from a file, those it
        /// does not let be written, and those whose write failed.
        /// </summary>
        public string[] ListParametersNotDownloadable { get; private set; }

        public string[] ListParametersNotWritable { get; private set; }

        public string[] ListParametersFailedDuringDownload { get; private set; }

        public ObservableCollection<ParameterUIObject> GetParameterUIObjectCollection(string groupName)
        {
            return dictParameterUIObjects[groupName];
        }

        /// <summary>
        /// The name of the group with the unit's group id; null if there is none.
        /// </summary>
        public string GetParameterGroupNameFromID(int id)
        {
            string groupName;
            return dictGroupNames.TryGetValue(id, out groupName) ? groupName : null;
        }

        /// <summary>
        /// Reads the parameters of the connected unit anew, by group.
        /// </summary>
        public void LoadParameterUIObjects()
        {
            dictGroupNames.Clear();
            dictParameterUIObjects.Clear();
            if (BLInterface.Instance.CommunicationMgr == null)
            {
                return;
            }

            foreach (KeyValuePair<ParameterSymbolGroup, List<Parameter>> group in BLInterface.Instance.CommunicationMgr.ParameterCollection.ParametersDictionary)
            {
                dictGroupNames[group.Key.Index] = group.Key.Name;
                dictParameterUIObjects[group.Key.Name] = new ObservableCollection<ParameterUIObject>(group.Value.Select(parameter => new ParameterUIObject(BLInterface.Instance.ParameterMgr, parameter)));
                foreach (ParameterUIObject parameter in dictParameterUIObjects[group.Key.Name])
                {
                    parameter.SetParentCollectionObject(this);
                }
            }
        }

        /// <summary>
        /// Writes the file, with an xml-stylesheet instruction that names the style sheet beside
        /// the program, so that a browser shows it as the report that Print makes.
        /// </summary>
        public void Serialize(string filePath, string styleSheetFileName)
        {
            using (XmlWriter writer = XmlWriter.Create(filePath, new XmlWriterSettings { Indent = true }))
            {
                writer.WriteProcessingInstruction("xml-stylesheet", string.Format("type='text/xsl' href='{0}'", AppDomain.CurrentDomain.BaseDirectory + styleSheetFileName));
                writer.WriteStartElement("Parameters");
                writer.WriteAttributeString("DeviceName", StaticClass.GetDeviceNameAndID());
                writer.WriteAttributeString("DateTime", DateTime.Now.ToString("HH:mm dddd dd/MMMM/yyyy"));
                writer.WriteAttributeString("ToolVersion", StaticClass.AssemblyVersion);
                groupNamesSerializer.Serialize(writer, dictGroupNames);
                parametersSerializer.Serialize(writer, dictParameterUIObjects);
                writer.WriteEndElement();
            }

            IsCollectionChanged = false;
        }

        public ResultCodeType DownloadParameters()
        {
            return DownloadParameters(null);
        }

        /// <summary>
        /// Writes every value of the collection to the connected unit, reporting the percentage
        /// done. What the unit holds decides: a parameter that it never transfers, or that it does
        /// not let be written, is listed and left. Returns OK, or the code of the last failed write.
        /// </summary>
        public ResultCodeType DownloadParameters(IProgress<int> progress)
        {
            List<string> notDownloadable = new List<string>();
            List<string> notWritable = new List<string>();
            List<string> failed = new List<string>();
            ResultCodeType result = ResultCodeType.OK;
            List<ParameterUIObject> parameters = dictParameterUIObjects.Values.SelectMany(group => group).ToList();
            for (int i = 0; i < parameters.Count; i++)
            {
                Parameter unitParameter = BLInterface.Instance.ParameterMgr.GetParameter(parameters[i].Name);
                ResultCodeType written = ResultCodeType.ERROR;
                if (unitParameter != null && unitParameter.NeverTransferParameter)
                {
                    notDownloadable.Add(parameters[i].Name);
                }
                else if (unitParameter != null && (!unitParameter.IsWritable || unitParameter.IsInternal))
                {
                    notWritable.Add(parameters[i].Name);
                }
                else if (unitParameter == null || (written = BLInterface.Instance.ParameterMgr.SetParameterValue(parameters[i].Name, parameters[i].GetValueToWriteToDevice.ToString())) != ResultCodeType.OK)
                {
                    failed.Add(parameters[i].Name);
                    result = written;
                }

                progress?.Report((i + 1) * 100 / parameters.Count);
            }

            ListParametersNotDownloadable = notDownloadable.ToArray();
            ListParametersNotWritable = notWritable.ToArray();
            ListParametersFailedDuringDownload = failed.ToArray();
            return result;
        }

        private void OnParameterChanged()
        {
            foreach (ParameterUIObject parameter in dictParameterUIObjects.Values.SelectMany(group => group))
            {
                parameter.UpdatePropertiesAndNotify();
            }
        }

        public void Dispose()
        {
            if (bOnline)
            {
                BLInterface.Instance.ParameterMgr.OnParameterChangedHandler -= OnParameterChanged;
            }
        }
    }
}
