using Common;
using ObsaRia;
using DRAVEVIO.NordeNo;
using DRAVEVIO.NordeNo.DevicesDbIf;

namespace SoftstarterBL
{
    /// <summary>
    /// The business layer's single instance: Connect finds the unit of the family in use, connects
    /// the protocol for it and starts the family's event logger; the managers reach the unit through
    /// SSCommManager.
    /// </summary>
    public class BLInterface : IBLInterface
    {
        /// <summary>
        /// USB vendor and product id of a PSE; its boot loader answers on a HID interface of the
        /// same device.
        /// </summary>
        private const uint PseVID = 0x21A2;
        private const uint PsePID = 0x0100;

        private static BLInterface objInstance = null;
        private static ISSCommunicationProtocol objCommManager = null;

        private ParameterManager objParameterMgr = new ParameterManager();
        private SymbolManager objSymbolMgr = new SymbolManager();
        private ConsoleCommandManager objConsoleCmdMgr = new ConsoleCommandManager();
        private DeviceRtc objDeviceRtc = new DeviceRtc();
        private EventLogger objEventLogger = new EventLogger();
        private EventLoggerPSTX objEventLoggerPSTX = new EventLoggerPSTX();

        private BLInterface()
        {
        }

        public static BLInterface Instance
        {
            get
            {
                if (objInstance == null)
                {
                    objInstance = new BLInterface();
                }
                return objInstance;
            }
        }

        /// <summary>
        /// The protocol of the family in use, the same object as CommunicationMgr; null before the
        /// first Connect and after Disconnect.
        /// </summary>
        public static ISSCommunicationProtocol SSCommManager
        {
            get { return objCommManager; }
        }

        /// <summary>
        /// "PSE" or "PSTX": the family that the program works with, which it gives to Connect.
        /// </summary>
        public static string DeviceInUse { get; set; }

        public ParameterManager ParameterMgr
        {
            get { return objParameterMgr; }
        }

        public ConsoleCommandManager ConsoleCMDManager
        {
            get { return objConsoleCmdMgr; }
        }

        public DeviceRtc DeviceRtc
        {
            get { return objDeviceRtc; }
        }

        /// <summary>
        /// The logger that watches a connected PSE; its ClearEventLog clears the log of the unit
        /// connected, of either family.
        /// </summary>
        public EventLogger EvntLogger
        {
            get { return objEventLogger; }
        }

        /// <summary>
        /// The logger that watches a connected PSTX.
        /// </summary>
        public EventLoggerPSTX EvntLoggerPSTX
        {
            get { return objEventLoggerPSTX; }
        }

        public SymbolManager SymblManager
        {
            get { return objSymbolMgr; }
        }

        public ISSCommunicationProtocol CommunicationMgr
        {
            get { return objCommManager; }
        }

        /// <summary>
        /// The PSTX control board's firmware version as read at the last connect.
        /// </summary>
        public string ControlBoardVersion { get; set; }

        /// <summary>
        /// The PSTX protocol's hand-bag mode as the last connect left it: set when the unit was
        /// found but could not be loaded.
        /// </summary>
        public bool handBagMode { get; set; }

        public bool FirmwareInProgress { get; set; }

        public bool IsConnected { get; private set; }

        /// <summary>
        /// True while the protocol still has its link to the unit.
        /// </summary>
        public bool IsOnLine
        {
            get { return objCommManager != null && objCommManager.IsConnected(); }
        }

        /// <summary>
        /// Set by Connect when the PSE found answers only as its boot loader.
        /// </summary>
        public bool IsInBootMode { get; set; }

        /// <summary>
        /// What the unit was found on: "COMn" for a PSTX, the device path for a PSE (the HID path of
        /// its boot loader in boot mode).
        /// </summary>
        public string DeviceComunicationHandle { get; private set; }

        /// <summary>
        /// Finds the unit of the family named ("PSE" or "PSTX") and connects to it. A unit that is
        /// already connected counts as connected.
        /// </summary>
        public bool Connect(string device)
        {
            Result result = Result.DEVICE_NOT_FOUND;
            IsInBootMode = false;
            if (device == "PSTX")
            {
                result = ConnectPstx();
            }
            else if (device == "PSE")
            {
                result = ConnectPse();
            }
            Logger.WriteMessage("Connect " + device + " : " + result);

            IsConnected = result == Result.SUCCESS || result == Result.DEVICE_ALREADY_CONNECTED;
            if (IsConnected)
            {
                (objCommManager is SSCommunicationProtocolPSTX ? objEventLoggerPSTX : objEventLogger).Start();
            }
            return IsConnected;
        }

        /// <summary>
        /// Connects to the port of the first PSTX listed, found as the programmer finds it.
        /// </summary>
        private Result ConnectPstx()
        {
            DataLink.Config config = new DataLink.Config();
            new DRAVEVIO.NordeNo.UdpRelay.Config(ref config, null).ScanPort(ref config);
            if (config.portNr == DriverLayer.DetectDeviceType.CDC_DEVICE_NOT_FOUND)
            {
                return Result.DEVICE_NOT_FOUND;
            }
            DeviceComunicationHandle = "COM" + config.portNr;

            SSCommunicationProtocolPSTX protocol = (SSCommunicationProtocolPSTX)SSCommunicationProtocolPSTX.GetInstance("PSTX", false);
            objCommManager = protocol;
            Result result = protocol.Connect(DeviceComunicationHandle);
            handBagMode = protocol.HandBagMode;
            ControlBoardVersion = protocol.ControlBoardVersion;
            return result;
        }

        /// <summary>
        /// The first interface of a PSE that the device list holds decides: the boot loader's HID
        /// interface puts the layer in boot mode, any other is the unit's own, which is connected.
        /// </summary>
        private Result ConnectPse()
        {
            objCommManager = SSCommunicationProtocol.GetInstance("PSE");
            DevicesDbIf devices = new DevicesDbIf(null, null, true);
            foreach (DeviceListItem unit in devices.GetUsbDevicesByVidPid(PseVID, PsePID))
            {
                DeviceComunicationHandle = devices.GetDeviceDetailDevicePath(unit);
                if (DeviceComunicationHandle != null)
                {
                    IsInBootMode = devices.GetProperty(unit, DevicesDbIf.SPDRP.SPDRP_ENUMERATOR_NAME) == "HID";
                    return IsInBootMode ? Result.DEVICE_IN_BOOT_MODE : objCommManager.Connect(DeviceComunicationHandle);
                }
            }
            return Result.DEVICE_NOT_FOUND;
        }

        /// <summary>
        /// Stops the loggers and disconnects the protocol, which a PSTX also discards.
        /// </summary>
        public Result Disconnect()
        {
            objEventLogger.Stop();
            objEventLoggerPSTX.Stop();
            IsConnected = false;
            if (objCommManager == null)
            {
                return Result.DEVICE_NOT_CONNECTED;
            }
            Result result = objCommManager.Disconnect();
            objCommManager = null;
            return result;
        }
    }
}
