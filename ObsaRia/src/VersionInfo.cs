/*
 * Stores a device's version details as plain settable values: a numeric communication interface
 * version; serial numbers, revisions and firmware versions for the main board and the HMI; the
 * Anybus type, firmware version, serial number and MAC address; and a callback that takes a bool.
 * No member parses, validates or compares these values. Each property simply reads or replaces its
 * backing field, so whoever fills the object decides what each string holds.
 */
using System;


namespace ObsaRia
{
    /// <summary>
    /// Holds all version information related data
    /// </summary>
    public class VersionInfo
    {


        /// <summary>
        /// Backing field for CommunicationInterfaceVersion. It starts at zero, and because uint and
        /// UInt32 are the same type, the property passes it through without conversion.
        /// </summary>
        uint uintCommunicationInterfaceVersion;
        //Delegate-Eventhandler to handle the communication completion for Update Version Information
        private Action<bool> actVersionInfoCompletionHandler;

        /// <summary>
        /// Assigning this property replaces any delegate held before rather than combining with it,
        /// and null may be stored, so code that invokes the handler must check for null first.
        /// </summary>
        public Action<bool> VersionInfoCompletionHandler
        {
            get
            {
                return actVersionInfoCompletionHandler;
            }

            set
            {
                actVersionInfoCompletionHandler = value;
            }
        }

        /// <summary>
        /// Communication Version
        /// </summary>
        public UInt32 CommunicationInterfaceVersion
        {
            get
            {
                return uintCommunicationInterfaceVersion;
            }

            set
            {
                uintCommunicationInterfaceVersion = value;
            }
        }


        /// <summary>
        /// Main Board Serial Number
        /// </summary>
        public String MainBoardSerialNumber
        {
            get
            {
                // The string properties return backing fields declared near the end of the class.
                // Those fields start as empty strings, so a getter read before any assignment
                // returns an empty string rather than null, unless null has been set.
                return strMainBoardSerialNumber;
            }

            set
            {
                strMainBoardSerialNumber = value;
            }
        }

        /// <summary>
        /// Main Board Revision
        /// </summary>
        public String MainBoardRevision
        {
            get
            {
                return strMainBoardRevision;
            }

            set
            {
                strMainBoardRevision = value;
            }
        }


        /// <summary>
        /// Main Board Boot Firmware Version
        /// </summary>
        public String BootFirmwareVersion
        {
            get
            {
                return strMainBoardBootFirmwareVersion;
            }

            set
            {
                strMainBoardBootFirmwareVersion = value;
            }
        }
        /// <summary>
        /// Main Board Application Firmware Version
        /// </summary>
        public String ApplicationFirmwareVersion
        {
            get
            {
                return strMainBoardApplicationFirmwareVersion;
            }

            set
            {
                strMainBoardApplicationFirmwareVersion = value;
            }
        }

        /// <summary>
        /// HMI Serial Number
        /// </summary>
        public String HMISerialNumber
        {
            get
            {
                return strHMIBoardSerialNumber;
            }

            set
            {
                strHMIBoardSerialNumber = value;
            }
        }

        /// <summary>
        /// HMI Revision
        /// </summary>
        public String HMIRevision
        {
            get
            {
                return strHMIBoardRevision;
            }

            set
            {
                strHMIBoardRevision = value;
            }
        }


        /// <summary>
        /// HMI Boot Firmware Version
        /// </summary>
        public String HMIBootFirmwareVersion
        {
            get
            {
                return strHMIBootFirmwareVersion;
            }

            set
            {
                strHMIBootFirmwareVersion = value;
            }
        }
        /// <summary>
        /// HMI Application Firmware Version
        /// </summary>
        public String HMIApplicationFirmwareVersion
        {
            get
            {
                return strHMIApplicationFirmwareVersion;
            }

            set
            {
                strHMIApplicationFirmwareVersion = value;
            }
        }

        /// <summary>
        /// AnyBus Type
        /// </summary>
        public String AnybusType
        {
            get
            {
                // The Anybus values are held separately from the board values, so setting one
                // property never changes another.
                return strAnybusType;
            }

            set
            {
                strAnybusType = value;
            }
        }

        /// <summary>
        /// AnyBus Firmware Version
        /// </summary>
        public String AnybusFirmwareVersion
        {
            get
            {
                return strAnybusFirmwareVersion;
            }

            set
            {
                strAnybusFirmwareVersion = value;
            }
        }
        /// <summary>
        /// AnyBus Serial Number
        /// </summary>
        public String AnybusSerialNum
        {
            get
            {
                return strAnybusSerialNum;
            }

            set
            {
                strAnybusSerialNum = value;
            }
        }
        /// <summary>
        /// AnyBus MacAddress
        /// </summary>
        public String AnybusMacAddress
        {
            get
            {
                return strAnybusMacAddress;
            }

            set
            {
                strAnybusMacAddress = value;
            }
        }

        /// <summary>
        /// Every string field starts as an empty string, so a fresh instance can be read and
        /// concatenated without null checks. A setter can still store null, which then replaces the
        /// empty string.
        /// </summary>
        string strMainBoardSerialNumber = "";
        string strMainBoardRevision = "";
        string strMainBoardBootFirmwareVersion = "";
        string strMainBoardApplicationFirmwareVersion = "";

        string strHMIBoardSerialNumber = "";
        string strHMIBoardRevision = "";
        string strHMIBootFirmwareVersion = "";
        string strHMIApplicationFirmwareVersion = "";

        /// <summary>
        /// The four Anybus fields follow the same rule and are filled only through their own
        /// properties.
        /// </summary>
        string strAnybusType = "";
        string strAnybusFirmwareVersion = "";
        string strAnybusSerialNum = "";
        string strAnybusMacAddress = "";


        /// <summary>
        /// The parameterless constructor adds nothing to the field initialisers: the version stays
        /// zero, the handler stays null and all strings stay empty until the properties are set.
        /// </summary>
        public VersionInfo()
        {
        }
    }
}
