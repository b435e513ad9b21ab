using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.IO.Packaging;

namespace Common
{
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:DeviceConfig")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "urn:DeviceConfig", IsNullable = false)]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class DeviceConfig
    {
        private string nameField;

        private SettingsPage settingsPageField;

        private SignalGroup[] signalsPageField;

        private PBSignal[] packedBooleanSignalsField;

        public string name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }

        public SettingsPage SettingsPage
        {
            get
            {
                return this.settingsPageField;
            }
            set
            {
                this.settingsPageField = value;
            }
        }

        [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable = false)]
        public SignalGroup[] SignalsPage
        {
            get
            {
                return this.signalsPageField;
            }
            set
            {
                this.signalsPageField = value;
            }
        }

        [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable = false)]
        public PBSignal[] PackedBooleanSignals
        {
            get
            {
                return this.packedBooleanSignalsField;
            }
            set
            {
                this.packedBooleanSignalsField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:DeviceConfig")]
    public partial class SettingsPage
    {
        private string nameField;

        private ParamGroup[] paramGroupField;

        public string name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("ParamGroup")]
        public ParamGroup[] ParamGroup
        {
            get
            {
                return this.paramGroupField;
            }
            set
            {
                this.paramGroupField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:DeviceConfig")]
    public partial class ParamGroup
    {
        private int idField;

        private string nameField;

        private int displayIndexField;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int ID
        {
            get
            {
                return this.idField;
            }
            set
            {
                this.idField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int displayIndex
        {
            get
            {
                return this.displayIndexField;
            }
            set
            {
                this.displayIndexField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:DeviceConfig")]
    public partial class Bit
    {
        private int positionField;

        private string nameField;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int position
        {
            get
            {
                return this.positionField;
            }
            set
            {
                this.positionField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:DeviceConfig")]
    public partial class PBSignal
    {
        private string nameField;

        private Bit[] bitField;

        public string name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("Bit")]
        public Bit[] Bit
        {
            get
            {
                return this.bitField;
            }
            set
            {
                this.bitField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:DeviceConfig")]
    public partial class SignalGroup
    {
        private int idField;

        private string nameField;

        private int displayIndexField;

        private int updateRateField;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int ID
        {
            get
            {
                return this.idField;
            }
            set
            {
                this.idField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int displayIndex
        {
            get
            {
                return this.displayIndexField;
            }
            set
            {
                this.displayIndexField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int updateRate
        {
            get
            {
                return this.updateRateField;
            }
            set
            {
                this.updateRateField = value;
            }
        }
    }


    public class ConfigHelper
    {
        private DeviceConfig objDeviceConfig;

        public DeviceConfig DeviceConfig
        {
            get { return objDeviceConfig; }
            set { objDeviceConfig = value; }
        }
        public ConfigHelper(DeviceConfig configuration)
        {
            this.DeviceConfig = configuration;
        }

        public static void Serialize(DeviceConfig config, string configFile)
        {
            XmlSerializer xsSub = new XmlSerializer(typeof(DeviceConfig));

            XmlWriterSettings xmlWriterSettings = new XmlWriterSettings
            {
                Indent = true,
                
            };

            using (XmlWriter writer = XmlWriter.Create(configFile, xmlWriterSettings))
            {

                xsSub.Serialize(writer, config);
            }
        }

        public static DeviceConfig Deserialize(string configFile)
        {
            DeviceConfig config;
            XmlSerializer xsSub = new XmlSerializer(typeof(DeviceConfig));
            using (FileStream xmlFile = new FileStream(configFile, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                config = (DeviceConfig)xsSub.Deserialize(xmlFile);
            }

            return config;
        }

        #region Utility functions to retrive parameter and signals
        public ParamGroup GetParamGroup(int id)
        {
            // Return the Param Group corresponding to the ID given                                                            
            return Array.Find(this.objDeviceConfig.SettingsPage.ParamGroup, paramGroup => paramGroup.ID == id);
        }

        public ParamGroup[] GetParamGroups()
        {
            // Return the Param Groups
            return this.objDeviceConfig.SettingsPage.ParamGroup;
        }

        public SignalGroup[] GetSignalGroups()
        {
            // return the signal groups
            return objDeviceConfig.SignalsPage;
        }

        public PBSignal[] GetPackedBooleanSignals()
        {
            return objDeviceConfig.PackedBooleanSignals;
        }
        #endregion
    }

    public class ZipPackageUtility
    {
        public static bool AddFileToZip(string zipFilePath, string fileNameToAdd)
        {
            #region Dedicated Zip Writing as one file in zip

            using (Package zipPackage = Package.Open(zipFilePath, FileMode.OpenOrCreate))
            {
                Uri partUriDocument = PackUriHelper.CreatePartUri(new Uri(fileNameToAdd, UriKind.Relative));

                Stream partStream = zipPackage.CreatePart(partUriDocument, "file/file").GetStream();
                using (FileStream inputStream = new FileStream(fileNameToAdd, FileMode.Open, FileAccess.Read))
                {
                    CopyStream(inputStream, partStream);
                }
            }
            #endregion

            return true;
        }

        private static void CopyStream(Stream source, Stream target)
        {
            const int bufSize = 0x1000;
            byte[] buf = new byte[bufSize];
            int bytesRead;
            while ((bytesRead = source.Read(buf, 0, bufSize)) > 0)
                target.Write(buf, 0, bytesRead);
        }
    }
}
