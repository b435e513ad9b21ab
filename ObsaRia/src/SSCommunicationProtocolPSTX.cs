/*
 * Connects to a PSTX soft starter through a HostTargetLib handler, either on a COM port or in
 * simulator mode, and copies its metadata and values into collections that callers read through
 * properties. A single instance is kept in a static field. Connect loads categories, symbols,
 * versions, parameters, enum strings and units in a fixed order, then builds the event log by
 * matching device events against three XML resource files. Handler calls run under dataLock, and
 * many public operations refuse to run until isConnected is true. Disconnect with disposal
 * releases everything and clears the static instance, so the next GetInstance builds a fresh
 * object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Reflection;
using System.Security.Permissions;
using System.Xml;
using System.Management;
using System.Diagnostics;
using System.IO;
using DRAVEVIO.NordeNo;
using Common;
using Datalink = DRAVEVIO.NordeNo.DataLink;
using ComLib = DRAVEVIO.NordeNo.UdpRelay;


namespace ObsaRia
{
    /// <summary>
    /// State is kept per instance, except for the static fields below. Those keep their values
    /// through Deinitialize and are seen by the next instance that GetInstance creates.
    /// </summary>
    public class SSCommunicationProtocolPSTX : ISSCommunicationProtocol
    {
        #region VARIABLES USED
        private object WriteLock = new object();
        /// <summary>
        /// Holds the instance returned by GetInstance and Instance. It is null before the first
        /// GetInstance call and again after Deinitialize.
        /// </summary>
        private static SSCommunicationProtocolPSTX SSCommProtocol = null;
        private static AutoResetEvent areListRetrievalComplete = new AutoResetEvent(false);
        /// <summary>
        /// simulatorMode, cb_version and bHandBagMode are static, so they keep their values when
        /// Deinitialize drops the instance. GetInstance applies simulator mode only when it creates
        /// a new object.
        /// </summary>
        private static bool simulatorMode = false;
        private static string cb_version = null;
        private static bool bHandBagMode = false;

        private VersionInfo objVersionInfo = new VersionInfo();
        private DataLog objDataLog;
        /// <summary>
        /// Guards the handler calls and the cached lists. A C# lock is re-entrant for the same
        /// thread, so Connect can hold it while RetrieveAllMessageLists, GetParameter and the other
        /// loaders lock it again.
        /// </summary>
        private object dataLock = new object();

        private object datalogInfoLock = new object();

        /// <summary>
        /// Created in the constructor with the PSTX target id. Only Deinitialize disposes and nulls
        /// it, and after that this instance has no handler left to connect with.
        /// </summary>
        private HostTargetLib objCommHandler;

        private SymbolCollection objSymbolCollection;
        private CommandCollection objCommandCollection;
        private DatalogTaskCollection objDatalogTaskCollection;
        private ParameterCollection objParameterCollection;
        private ParamNSymbolEnumValueNamesCollection objParamNSymbolEnumValueNamesCollection;
        private List<ParameterSymbolGroup> lstParameterSignalGroups;
        private List<Unit> lstUnit;

        private LanguageSupportHandler objLanguageSupportHandler;

        private EventCollection objEventCollection;
        private Action eventDeviceNotResponding;
        /// <summary>
        /// Connect sets this to true just before the lists are loaded, so the connection checks
        /// inside the loaders pass. It stays true only if loading returns SUCCESS, and Disconnect
        /// clears it.
        /// </summary>
        private bool isConnected;

        private DRAVEVIO.NordeNo.DataLink objDataLink;
        private DRAVEVIO.NordeNo.UdpRelay.UdpRelay objUdpRelay;
        /// <summary>
        /// Number of valid entries in objSymbolValueList, written by get_all_symbol_values through
        /// a ref. Zero means no values are cached, which makes GetSymbol fetch them.
        /// </summary>
        private uint objNumSymbols;
        /// <summary>
        /// Sized once in the constructor to the handler's max_symbol_count and filled in place by
        /// FetchAllSymbols. Positions follow the symbol order used by GetSymbolIndex.
        /// </summary>
        double[] objSymbolValueList;
        /// <summary>
        /// Port of the last physical connect. The parameterless Connect reuses it, and Disconnect
        /// clears it.
        /// </summary>
        string ComPort;
        
        private EventCollectionPSTX objEventCollectionPSTX;
        private List<EventData> eventlist = new List<EventData>();
        private List<EventParamData> eventParamlist = new List<EventParamData>();
        private List<EventRunData> eventRunlist = new List<EventRunData>();
        /// <summary>
        /// The position in this array sets each event's EventLogCategoryID as index plus one (fault
        /// 1, protection 2, warning 3, state_transition 4, parameter_change 5). It also sets the
        /// order in which GetEventLog reads the categories.
        /// </summary>
        private string[] events = { "fault", "protection", "warning", "state_transition", "parameter_change" };

        /// <summary>
        /// Tick count of the Unix epoch, set by GetEventLog before any event is built.
        /// </summary>
        long startTick;

        private ConfigHelper objDeviceConfigurationHelper;

        #endregion

        #region INTERFACE PROPERTIES

        /// <summary>
        /// Get control board version
        /// </summary>
        public string ControlBoardVersion {
            get {
                // Backed by a static field, so the value is shared across instances and replaced
                // on every connect by CheckForOldFirmware.
                return cb_version;
            }
            set {
                cb_version = value;
            }
        }

        /// <summary>
        /// Property to check whether the SoftStarter Device connected to host is in Handbag mode or not
        /// </summary>
        public bool HandBagMode {
            get {
                // Connect sets this to false on a full success and to true on any other outcome.
                // The exceptions are an early OLD_FIRMWARE_INSTALLED return and
                // DEVICE_ALREADY_CONNECTED, both of which leave it unchanged.
                return bHandBagMode;
            }
            set {
                bHandBagMode = value;
            }
        }

        /// <summary>
        /// List of the ParameterSymbolGroups available in the device.
        /// </summary>
        public List<ParameterSymbolGroup> ParameterSignalGroupsList {
            get {
                // Filled from the device's category list. GetSymbolList and GetParameterList use
                // its positions as group indexes, so it has to be loaded before them.
                return lstParameterSignalGroups;
            }
        }

        /// <summary>
        /// List of the Units available in the device.
        /// </summary>
        public List<Unit> UnitList {
            get {
                return lstUnit;
            }
            set {
                lstUnit = value;
            }
        }

        /// <summary>
        /// The ConfigHelper object which contains the configuration parameters and method to access the same.
        /// </summary>
        public ConfigHelper DeviceConfigHelper {
            get {
                return objDeviceConfigurationHelper;
            }
            set {
                objDeviceConfigurationHelper = value;
            }
        }

        /// <summary>
        /// Implementation of EventCollection property of ISSCommunicationProtocol Interface
        /// </summary>
        public EventCollection EventCollection {
            get {
                return objEventCollection;
            }
        }

        public EventCollectionPSTX EventCollectionPSTX {
            get {
                // Null after Deinitialize. Before that, GetUnreadEvent and Connect empty and
                // refill its log.
                return objEventCollectionPSTX;
            }
        }

        /// <summary>
        /// Implementation of VersionInformaion property of ISSCommunicationProtocolInterface
        /// </summary>
        public VersionInfo VersionInformation {
            get {
                // Filled by GetVersionInfo during a normal connect. It is also filled when
                // CheckForOldFirmware rejects the firmware, so version details are present even
                // when Connect returns OLD_FIRMWARE_INSTALLED.
                return objVersionInfo;
            }
        }

        /// <summary>
        /// Implementation of LangSupportHandler property of ISSCommunicationProtocolInterface
        /// </summary>
        public LanguageSupportHandler LangSupportHandler {
            get {
                return objLanguageSupportHandler;
            }
        }

        /// <summary>
        /// This is actual implementation of the CommunicationInterface and ISSCommunicationProtocol interfaces.
        /// Only one instance of this class is allowed.
        /// </summary>
        public static SSCommunicationProtocolPSTX Instance {
            get {
                // Does not create an instance. It returns null until GetInstance first runs, and
                // again after Deinitialize.
                return SSCommProtocol;
            }
        }

        /// <summary>
        /// Implementation of EventhandlerDeviceNotResponding() property of ISSCommunicationProtocol interface.
        /// Property used to subscribe to the device not responding action.
        /// </summary>
        public Action DeviceNotRespondingEventHandler {
            get {
                return eventDeviceNotResponding;
            }
            set {
                eventDeviceNotResponding = value;
            }
        }

        /// <summary>
        /// Implementation of ParameterCollection property of ISSCommunicationProtocol interface
        /// </summary>
        public ParameterCollection ParameterCollection {
            get {
                return objParameterCollection;
            }
        }

        /// <summary>
        /// Implementation of ParamNSymbolEnumValueNames property of ISSCommunicationProtocol interface
        /// </summary>        
        public ParamNSymbolEnumValueNamesCollection ParamNSymbolEnumValueNamesCollection {
            get {
                return objParamNSymbolEnumValueNamesCollection;
            }
        }

        /// <summary>
        /// Implementation of DatalogTaskCollection property of ISSCommunicationProtocol interface
        /// </summary>
        public DatalogTaskCollection DatalogTaskCollection {
            get {
                return objDatalogTaskCollection;
            }
        }

        /// <summary>
        /// Implementation of USBCommHandler property of ISSCommunicationProtocol Interface.
        /// </summary>
        public DRAVEVIO.NordeNo.HostTargetLib USBCommHandler {
            get {
                return objCommHandler;
            }
        }

        /// <summary>
        /// Implementation of SymbolCollection property of ISSCommunicationProtocol Interface.
        /// </summary>
        public SymbolCollection SymbolCollection {
            get {
                return objSymbolCollection;
            }
        }

        /// <summary>
        /// Implementation of CommandCollection property of ISSCommunicationProtocol Interface.
        /// </summary>
        public CommandCollection CommandCollection {
            get {
                return objCommandCollection;
            }
        }

        /// <summary>
        /// Implementation of interface property
        /// </summary>
        public DataLog DataLog {
            get {
                return objDataLog;
            }
        }

        /// <summary>
        /// Implementation of DeviceName property of ISSCommunicationProtocol Interface.
        /// Returns the name of the device as "PSTX"
        /// </summary>
        public string DeviceName {
            get {
                return "PSTX";
            }
        }

        /// <summary>
        /// property to set and get simulator mode
        /// </summary>
        public bool SimulatorMode {
            get {
                // Connect reads this to choose between connecting to the given COM port and
                // connecting to the simulator target with no port.
                return simulatorMode;
            }
            set {
                simulatorMode = value;
            }
        } 
        #endregion

        #region PUBLIC METHODS

        /// <summary>
        /// PSTX implementation of the USBCommProtocol.GetInstance().
        /// STATIC method that allows only one instance of the USBCommProtocol to be created.
        /// </summary>
        /// <param name="deviceId">Device ID.</param>
        /// <param name="simMode"></param>
        /// <returns>USBCommProtocol instance</returns>
        public static ISSCommunicationProtocol GetInstance(string deviceId, bool simMode) {
            // deviceId and simMode take effect only when no instance exists; later calls return
            // the existing object unchanged. If the constructor throws, the field stays null and
            // the exception reaches the caller.
            if (SSCommProtocol == null) {
                SSCommProtocol = new SSCommunicationProtocolPSTX(deviceId);
                SSCommProtocol.SimulatorMode = simMode;
            }
            return SSCommProtocol;
        }

        /// <summary>
        /// Calls the USBCommHandler.connect() with default com port on PSTX
        /// </summary>
        /// <returns></returns>
        public Result Connect() {
            // A port from an earlier physical connect wins over simulator mode. After Disconnect
            // clears ComPort, a call outside simulator mode returns NOT_YET_IMPL_E because no port
            // is known.
            if (ComPort != null){
                return this.Connect(ComPort);
            }
            else if (simulatorMode) {
                // In simulator mode Connect(string) ignores this name and calls the handler's
                // connect() without arguments.
                return this.Connect("COM0");
            }
            return Result.NOT_YET_IMPL_E;
        }

        /// <summary>
        /// Desconecta com e faz dispose do commHandler
        /// </summary>
        /// <returns></returns>
        public Result Disconnect() {
            return Disconnect(true);
        }
        /// <summary>
        /// Desconectar o com
        /// </summary>
        /// <param name="dispose">True - Realiza a destruição do commHandler</param>
        /// <returns></returns>
        public Result Disconnect(Boolean dispose) {
            // Handler shutdown and the state reset take dataLock, so they cannot interleave with a
            // request in progress. Zeroing objNumSymbols stops cached symbol values from being
            // reused after a reconnect.
            lock (this.dataLock) {
                if (objCommHandler != null) {
                    objCommHandler.exit(false);  // Anybusreset variable is sent to false
                }
                this.isConnected = false;
                objNumSymbols = 0;

                ComPort = null;
            }
            // Deinitialize runs after the first lock is released and then takes the lock itself.
            // It disposes the handler and clears the static instance, so after Disconnect() the
            // caller must call GetInstance again. Disconnect(false) keeps the handler for a later
            // reconnect.
            if (dispose) this.Deinitialize();
            return Result.SUCCESS;
        }

        /// <summary>
        /// Implementation of ISSCommunicationProtocol.Connect(com_port).
        /// 
        /// </summary>
        /// <param name="com_port">
        /// COM port of the physical target. Not used in simulator mode.
        /// </param>
        /// <returns>Result.SUCCESS if connect is successful, otherwise an error result</returns>
        public Result Connect(string com_port) {
            // Starts as COMM_INIT_FAIL, so a failure at any handler stage falls through to the
            // handbag branch below.
            Result result = Result.COMM_INIT_FAIL;
            // Returns at once, before the lock, and leaves HandBagMode untouched.
            if (isConnected) {
                return Result.DEVICE_ALREADY_CONNECTED;
            }
            lock (this.dataLock) {
                int ret;
                if (simulatorMode == false) {
                    // connect with physical target
                    ret = objCommHandler.connect(com_port, 4500000);
                    ComPort = com_port;
                }
                else {
                    // connect with SIL target
                    ret = objCommHandler.connect();
                }

                // Each stage must succeed before the next runs: connect must return a non-negative
                // value, init_light must return exactly zero, the firmware check must pass, and
                // init_ext must return a non-negative value.
                if (ret >= 0) {
                    if (objCommHandler.init_light() == 0) {
                        // CheckForOldFirmware returns its argument unchanged unless the firmware
                        // is in the rejected range, so on the normal path result is still
                        // COMM_INIT_FAIL here.
                        result = CheckForOldFirmware(result);
                        if (result == Result.OLD_FIRMWARE_INSTALLED) {
                            // Returning from inside the lock leaves isConnected false and skips
                            // the HandBagMode update below.
                            return result;
                        }

                        if (objCommHandler.init_ext() >= 0) {
                            // isConnected is raised before loading because GetParameter,
                            // UpdateAllParameters and the other guarded calls made during loading
                            // check it. It is lowered again if loading does not return SUCCESS.
                            this.isConnected = true;
                            result = RetrieveAllMessageLists();
                            this.isConnected = result == Result.SUCCESS;

                        }
                    }
                }
            }
            // Example: if init_ext fails, result stays COMM_INIT_FAIL and is reported as
            // HANDBAG_CONNECT_FAILED with HandBagMode set to true. A SUCCESS sets HandBagMode to
            // false.
            if (result == Result.SUCCESS) {
                bHandBagMode = false;
            }
            else if (result != Result.DEVICE_ALREADY_CONNECTED) {
                result = Result.HANDBAG_CONNECT_FAILED;
                bHandBagMode = true;
            }
            return result;
        }

        /// <summary>
        /// Checks if the savebook's firmware is not old. If it's old, 
        /// returns OLD_FIRMWARE_INSTALLED.
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        private Result CheckForOldFirmware(Result result) {
            // GetVersionControlBoard stores the version in the static cb_version. On a read
            // failure it is null, which makes the Version constructor throw and gives 0.0.0.
            cb_version = GetVersionControlBoard() == Result.SUCCESS ? ControlBoardVersion : null;
            // Only versions from 1.0.0 up to, but not including, 1.22.0 are rejected. For example,
            // "1.21.3" gives OLD_FIRMWARE_INSTALLED, and "1.22.0" or higher passes. "0.9.0", or an
            // unreadable version taken as 0.0.0, is below 1.0.0 and also passes.
            string firmware_version = "1.22.0";
            System.Version installed_version;
            try {
                installed_version = new Version(cb_version);
            }
            catch {
                installed_version = new Version("0.0.0");
            }
            System.Version min_supported_version = new Version(firmware_version);
            if (installed_version.CompareTo(min_supported_version) < 0) {
                firmware_version = "1.0.0";
                if (new Version(firmware_version).CompareTo(installed_version) <= 0) {
                    GetVersionInfo();
                    return Result.OLD_FIRMWARE_INSTALLED;
                }
            }
            // On the passing path the incoming result is returned as it is, not SUCCESS.
            return result;
        } 
        
        /// <summary>
        /// Implementation of ISSCommunicationProtocol.NotifyDeviceStatus() method in PSTX.
        /// </summary>
        /// <param name="windowHandle"></param>
        /// <returns></returns>
        public bool NotifyDeviceStatus(System.IntPtr windowHandle) {
            return false;
        }

        /// <summary>
        /// Implementation of ISSCommunicationProtocol.UnregisterDevice() method in PSTX.
        /// </summary>
        /// <returns></returns>
        public bool UnregisterDevice() {
            return false;
        }

        /// <summary>
        /// Implementation of ISSCommunicationProtocol.GetDeviceInfo() method in PSTX.
        /// </summary>
        /// <param name="VendorID"></param>
        /// <param name="ProductID"></param>
        public void GetDeviceInfo(out int VendorID, out int ProductID) {
            VendorID = 0;
            ProductID = 0;
        }

        /// <summary>
        /// deallocates all the resources used by the PSTX implementation of USBCommProtocol.
        /// </summary>
        private void Deinitialize() {
            // Releases the data log and cached collections first, then the UDP relay and data
            // link, and the handler last, after exit(). An exception ends the teardown at the
            // point where it occurs and is only logged.
            lock (this.dataLock) {
                try {
                    if (this.objDataLog != null) {
                        this.objDataLog.Dispose();
                        this.objDataLog = null;
                    }

                    this.objNumSymbols = 0;
                    this.objSymbolCollection = null;
                    this.objDatalogTaskCollection = null;
                    this.lstUnit = null;
                    this.lstParameterSignalGroups = null;
                    this.objParameterCollection = null;
                    if (this.objEventCollectionPSTX != null)
                    {
                        // The event lists are detached before the collection is dropped, so a
                        // caller still holding the collection sees them as null.
                        this.objEventCollectionPSTX.EventIDList = null;
                        this.objEventCollectionPSTX.EventLog = null;
                    }
                    this.objEventCollectionPSTX = null;

                    // After this, Instance returns null and the next GetInstance creates a new
                    // object, even while callers still hold this one.
                    SSCommProtocol = null;
                    if (this.objUdpRelay != null) {
                        this.objUdpRelay.Dispose();
                        this.objUdpRelay = null;
                    }
                    if (this.objDataLink != null) {
                        this.objDataLink.Dispose();
                        this.objDataLink = null;
                    }
                    if (this.objCommHandler != null) {
                        this.objCommHandler.exit();
                        this.objCommHandler.Dispose();
                        this.objCommHandler = null;
                    }
                }
                catch (Exception ex) {
                    ErrorHandler.LogError(ex, false);
                }
            }
        }

        /// <summary>
        /// Implementation of the ISSCommunicationProtocl.GetParameter(string) method in PSTX.
        /// </summary>
        /// <param name="parameterName">Name of the parameter.</param>
        /// <returns>Parameter</returns>
        public Parameter GetParameter(string parameterName) {
            HostTargetLib.ParamItem paramItem = new HostTargetLib.ParamItem();
            
            lock (this.dataLock) {
                if (!this.IsConnected()) {
                    Logger.WriteMessage("Device not connected : GetParameter() ");
                    return null;
                }
                
                // A non-negative return means paramItem was filled. The parameter must already
                // exist from GetParameterList; an unknown name returns null even when the device
                // answered.
                if (this.objCommHandler.get_parameter(parameterName, ref paramItem) >= 0) {
                    Parameter parameter = this.ParameterCollection.GetParameterObject(parameterName);
                    if (parameter != null) {
                        // Each limit and default is converted to the parameter's CType before it
                        // is stored. A value that does not fit, such as 300 for an 8-bit type,
                        // reaches SetSubElementValue as null from ConvertDoubleData.
                        parameter.SetSubElementValue(ParameterSubElementNameId.DEFAULT_MAX,
                            this.ConvertDoubleData(paramItem.default_max_value, parameter.CType));
                        parameter.SetSubElementValue(ParameterSubElementNameId.DEFAULT_MIN,
                            this.ConvertDoubleData(paramItem.default_min_value, parameter.CType));
                        parameter.SetSubElementValue(ParameterSubElementNameId.DEFAULT_STEP,
                            this.ConvertDoubleData(paramItem.default_step_size_value, parameter.CType));
                        parameter.SetSubElementValue(ParameterSubElementNameId.DEFAULT_VALUE,
                            this.ConvertDoubleData(paramItem.default_value, parameter.CType));
                        parameter.SetSubElementValue(ParameterSubElementNameId.FACTORY_MAX,
                            this.ConvertDoubleData(paramItem.factory_max_value, parameter.CType));
                        parameter.SetSubElementValue(ParameterSubElementNameId.FACTORY_MIN,
                            this.ConvertDoubleData(paramItem.factory_min_value, parameter.CType));
                        parameter.SetSubElementValue(ParameterSubElementNameId.FACTORY_STEP,
                            this.ConvertDoubleData(paramItem.factory_step_size_value, parameter.CType));
                        parameter.SetSubElementValue(ParameterSubElementNameId.FACTORY_VALUE,
                            this.ConvertDoubleData(paramItem.factory_value, parameter.CType));
                        parameter.SetSubElementValue(ParameterSubElementNameId.MAX_VALUE,
                            this.ConvertDoubleData(paramItem.max_value, parameter.CType));
                        parameter.SetSubElementValue(ParameterSubElementNameId.MIN_VALUE,
                            this.ConvertDoubleData(paramItem.min_value, parameter.CType));
                        parameter.SetSubElementValue(ParameterSubElementNameId.RANGE_MAX,
                            this.ConvertDoubleData(paramItem.range_max, parameter.CType));
                        parameter.SetSubElementValue(ParameterSubElementNameId.RANGE_MIN,
                            this.ConvertDoubleData(paramItem.range_min, parameter.CType));
                        parameter.SetSubElementValue(ParameterSubElementNameId.STEP_SIZE,
                            this.ConvertDoubleData(paramItem.step_size_value, parameter.CType));
                        return parameter;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// PSTX implementation of the ISSCommunicationProtocol.UpdateAllparameters() method.
        /// </summary>
        /// <returns>Boolean</returns>
        public Boolean UpdateAllParameters() {
            lock (this.dataLock) {
                Parameter objParameter;
                int index = 0;
                // The device data is refreshed first. A negative return gives false and leaves
                // every parameter untouched.
                if (this.objCommHandler.refresh_param_data() >= 0)
                {
                    List<HostTargetLib.SymbolItem> ParameterItemsList = this.objCommHandler.parameter_items;
                    if (!this.IsConnected()) {
                        Logger.WriteMessage("Device not connected : UpdateAllParameters() ");
                        return false;
                    }

                    // Parameter i is paired with parameter_items[i], so the collection order must
                    // match the device order. If conversion fails, Value is null and the VALUE
                    // sub-element keeps its old value.
                    for (index = 0; index < this.ParameterCollection.GetParametersCount(); index++) {
                        objParameter = this.ParameterCollection.GetParameterObject(index);
                        if (objParameter != null) {
                            // Attributes are replaced on every pass, even when the value
                            // conversion below fails.
                            objParameter.ParamAttributes = ParameterItemsList[index].attribute;
                            objParameter.Value = this.ConvertDoubleData(ParameterItemsList[index].value, objParameter.CType);
                            if (objParameter.Value != null) {
                                objParameter.SetSubElementValue(ParameterSubElementNameId.VALUE, objParameter.Value);
                            }
                        }
                    }
                    // true means the refresh succeeded, not that every value converted.
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// PSTX implementation of the ISSCommunicationProtocol.SetParameter(string, byte, object) method.
        /// </summary>
        /// <param name="paramName">Name of the Parameter</param>
        /// <param name="paramSubElemNameId">Subelement ID Number</param>
        /// <param name="newValue">New Value you wan to set</param>
        /// <returns>ResultCodeType</returns>
        public ResultCodeType SetParameter(String paramName, ParameterSubElementNameId paramSubElemNameId, object newValue) {
            // ERROR is the failure value for this method, including when not connected. OK means
            // the device accepted the write.
            ResultCodeType result = ResultCodeType.ERROR;

            lock (this.dataLock) {
                if (!this.IsConnected()) {
                    Logger.WriteMessage("Device not connected  : SetParameter() ");
                    return result;
                }

                // The value is sent as a double whatever its type. For example, an int 5 and the
                // string "5" both become 5.0. An object that Convert cannot turn into a double
                // throws out of the method, and the lock statement releases dataLock.
                int count = this.objCommHandler.set_parameter(paramName, Convert.ToDouble(newValue));
                if (count >= 0) {
                    result = ResultCodeType.OK;
                }
            }
            return result;
        }

        /// <summary>
        /// PSTX implementation of the ISSCommunicationProtocol.ResetToFactory() method.
        /// </summary>
        /// <returns>ResultCodeType</returns>
        public ResultCodeType ResetToFactory() {
            ResultCodeType result = ResultCodeType.ERROR;

            lock (this.dataLock) {
                if (!this.IsConnected()) {
                    Logger.WriteMessage("Device not connected  : ResetToFactory() ");
                    return result;
                }

                // Any non-negative return from production_reset counts as OK. The cached parameter
                // values are not refreshed here, so UpdateAllParameters is needed to see the new
                // values.
                int count = this.objCommHandler.production_reset();
                if (count >= 0) {
                    result = ResultCodeType.OK;
                }
            }
            return result;
        }

        /// <summary>
        /// PSTX implementation of the ISSCommunicationProtocol.ResetFaults() method.
        /// </summary>
        /// <returns>ResultCodeType</returns>
        public ResultCodeType ResetFaults() {
            ResultCodeType result = ResultCodeType.ERROR;
            
            lock (this.dataLock) {
                if (!this.IsConnected()) {
                    Logger.WriteMessage("Device not connected  : ResetFaults() ");
                    return result;
                }

                // Follows the same rule as ResetToFactory: ERROR when not connected or when
                // reset_fault returns a negative code.
                int count = this.objCommHandler.reset_fault();
                if (count >= 0) {
                    result = ResultCodeType.OK;
                }
            }
            return result;
        }

        /// <summary>
        /// PSTX implementation of the ISSCommunicationProtocol.RebootDevice method
        /// </summary>
        /// <returns>ResultCodeType</returns>
        public ResultCodeType RebootDevice() {
            ResultCodeType result = ResultCodeType.ERROR;

            lock (this.dataLock) {
                if (!this.IsConnected()) {
                    Logger.WriteMessage("Device not connected  : RebootDevice() ");
                    return result;
                }

                // reboot gets an empty argument here and "bootloader" in InitiateFirmwareUpdate.
                // Unlike that method, this one leaves isConnected and the handler as they are.
                int count = this.objCommHandler.reboot("");
                if (count >= 0) {
                    result = ResultCodeType.OK;
                }

            }
            return result;
        }

        /// <summary>
        /// PSTX implementation of ISSCommunicationProtocol.GetSymbol(SymbolID) method.
        /// </summary>
        /// <param name="symbolName">Symbol name.</param>
        /// <returns>Symbol</returns>
        public Symbol GetSymbol(String symbolName) {
            // Once values are cached, this reads the array without refreshing it, so the value is
            // as old as the last FetchAllSymbols. The device is queried only when no values are
            // cached. Example: with 40 cached values, a name at index 39 returns a symbol, while
            // index 40 or a negative index returns null.
            Int16 symbolIndex = 0;
            if (this.isConnected) {
                if (this.objNumSymbols > 0) {
                    symbolIndex = this.objSymbolCollection.GetSymbolIndex(symbolName);
                    if (symbolIndex >= 0 && symbolIndex < this.objNumSymbols) {
                        // A new Symbol is built on each call. It carries only the name and value,
                        // and its other constructor fields are zero.
                        Symbol symbol = new Symbol(0, 0, 0, 0, symbolName);
                        symbol.Value = objSymbolValueList[symbolIndex];
                        return symbol;
                    }
                }
                else if (FetchAllSymbols()) {
                    symbolIndex = this.objSymbolCollection.GetSymbolIndex(symbolName);
                    if (symbolIndex >= 0 && symbolIndex < this.objNumSymbols) {
                        Symbol symbol = new Symbol(0, 0, 0, 0, symbolName);
                        symbol.Value = objSymbolValueList[symbolIndex];
                        return symbol;
                    }

                }
            }
            return null;
        }

        /// <summary>
        /// PSTX implementation of the ISSCommunicationProtocol.FetchAllSymbols() method.
        /// </summary>
        /// <returns>Boolean</returns>
        public Boolean FetchAllSymbols() {
            Boolean result = false;
            lock (this.dataLock) {
                if (!this.IsConnected()) {
                    Logger.WriteMessage("Device not connected : GetAllSymbols() ");
                    return result;
                }

                // The handler fills objSymbolValueList in place and writes the count of valid
                // entries to objNumSymbols through the ref. GetSymbol then uses that count as its
                // upper bound.
                if (this.objCommHandler.get_all_symbol_values(ref this.objNumSymbols, objSymbolValueList) >= 0) {
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// PSTX implementation of the ISSCommunicationProtocol.ClearEventLog().
        /// Used to clear the event log.
        /// </summary>
        /// <returns></returns>
        public Boolean ClearEventLog() {
            Boolean result = false;

            lock (this.dataLock) {
                if (!this.IsConnected()) {
                    Logger.WriteMessage("Device not connected : ClearEventLog()");
                    return result;
                }

                // result becomes true when any one of the five categories is cleared, so true does
                // not mean all were cleared. The cached log in EventCollectionPSTX is not touched
                // here; GetUnreadEvent rebuilds it.
                if (this.objCommHandler.clear_event_log("fault") >= 0)
                    result = true;
                if (this.objCommHandler.clear_event_log("protection") >= 0)
                    result = true;
                if (this.objCommHandler.clear_event_log("warning") >= 0)
                    result = true;
                if (this.objCommHandler.clear_event_log("parameter_change") >= 0)
                    result = true;
                if (this.objCommHandler.clear_event_log("state_transition") >= 0)
                    result = true;
            }
            return result;
        }

        public ConsoleCommandResponse ExecuteConsoleCommand(String commandLine, ArrayList tokenCollection) {
            //Not implemented for PSTX Communication
            return null;
        }

        /// <summary>
        /// PSTX implementation of the ISSCommunicationProtocol.SendSystemMessageRequest() method.
        /// </summary>
        /// <returns>SystemResponseFields</returns>
        public SystemMsgResponseFields ExecuteSystemMessageRequest() {
            // Flags are OR-ed onto NONE. For example, an unread event plus a changed parameter
            // returns UNREAD_EVENT | PARAMETER_HAS_CHANGED.
            SystemMsgResponseFields result = SystemMsgResponseFields.NONE;

            HostTargetLib.SystemMsgData sysmsg_result = new HostTargetLib.SystemMsgData();
            try {
                lock (this.dataLock) {
                    if (!this.IsConnected()) {
                        Logger.WriteMessage("Device not connected : ExecuteSystemMessageRequest() ");
                        return result;
                    }
                    if (this.objCommHandler.system_message(ref sysmsg_result) >= 0) {
                        if (sysmsg_result.unread_event) {
                            result |= SystemMsgResponseFields.UNREAD_EVENT;
                        }
                        if (sysmsg_result.parameter_changed) {
                            result |= SystemMsgResponseFields.PARAMETER_HAS_CHANGED;
                        }
                        // A level flag is added only when the access level changed. OBSERVER,
                        // OPERATOR and ENGINEER map to USER_LEVEL, ADVANCED_LEVEL and
                        // SERVICE_LEVEL; any other level adds only ACCESS_LEVEL_CHANGED.
                        if (sysmsg_result.access_level_changed) {
                            result |= SystemMsgResponseFields.ACCESS_LEVEL_CHANGED;
                            if (sysmsg_result.access_level == (byte)AccessLevel.OBSERVER) {
                                result |= SystemMsgResponseFields.USER_LEVEL;
                            }
                            if (sysmsg_result.access_level == (byte)AccessLevel.OPERATOR) {
                                result |= SystemMsgResponseFields.ADVANCED_LEVEL;
                            }
                            if (sysmsg_result.access_level == (byte)AccessLevel.ENGINEER) {
                                result |= SystemMsgResponseFields.SERVICE_LEVEL;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) {
                // The exception is logged, and the flags gathered before it are returned.
                ErrorHandler.LogError(ex, false);
            }
            return result;
        }

        /// <summary>
        /// PSTX implementation of the ISSCommunicationProtocol.GetSoftstarterTime() method.
        /// </summary>
        /// <returns>SoftStarter Time</returns>
        public int GetSoftstarterTime() {
            int result = 0;

            lock (this.dataLock) {
                // There is no connection check, and the handler's return code is not examined. The
                // method returns whatever get_rtc_time wrote through the ref, or 0 if it wrote
                // nothing.
                this.objCommHandler.get_rtc_time(ref result);
            }
            return result;
        }

        /// <summary>
        /// PSTX implementation of ISSCommunicationProtocol.SetSoftstarterTime() method.
        /// </summary>
        /// <param name="timestamp">timestamp</param>
        /// <returns>ResultCodeType</returns>
        public ResultCodeType SetSoftStarterTime(int timestamp) {
            ResultCodeType result = ResultCodeType.ERROR;

            lock (this.dataLock) {
                // There is no connection check here. ERROR is returned on failure.
                if(this.objCommHandler.set_rtc_time(timestamp) >= 0) {
                    result = ResultCodeType.OK;
                }
            }
            return result;
        }

        /// <summary>
        /// PSTX implementation of the method
        /// </summary>
        /// <returns></returns>
        public Result SendDatalogInfoResponse() {
            return Result.FAILURE;
        }

        /// <summary>
        /// PSTX implemenation of the method
        /// </summary>
        /// <param name="Language"></param>
        public void SetCurrentLanguage(String Language) {
            this.LangSupportHandler.CurrentLanguage = Language;
        }

        /// <summary>
        /// PSTX implemenation of the method
        /// </summary>
        /// <returns></returns>
        public Result GetUnreadEvent() {

            Result result = Result.FAILURE;
            // The three resource files are reread before the log is rebuilt, so event names come
            // from their current content. The loaders have no exception handling of their own, so
            // a file that cannot be opened or parsed throws out of this method. During Connect,
            // RetrieveAllMessageLists catches the same exception instead.
            GetXmlData();
            GetParameterXmlData();
            GetRunXmlData();
            // The log is emptied first, so afterwards it holds only events read in this call.
            this.objEventCollectionPSTX.ClearLog();
            // GetEventLog has no connection check and returns SUCCESS once it enters its lock. The
            // result therefore does not show whether any events were read.
            result = GetEventLog();
            return result;
        }

        /// <summary>
        /// PSTX implemenation of the method
        /// </summary>
        /// <returns></returns>
        public ResultCodeType InitiateFirmwareUpdate() {
            ResultCodeType result = ResultCodeType.ERROR;

            Logger.WriteMessage("Initiated Firmware Update..");
            lock (this.dataLock) {
                // There is no isConnected check. Once the device accepts the bootloader reboot,
                // Disconnect(false) marks this side disconnected but keeps the handler, so a later
                // Connect can reach the device again.
                if (this.objCommHandler.reboot("bootloader") >= 0) {
                    this.Disconnect(false);
                    result = ResultCodeType.OK;
                    // The two-second pause runs while dataLock is still held, so every other
                    // locked call on this instance waits for it.
                    Thread.Sleep(2000);
                }
            }
            return result;
        }

        #endregion

        #region PRIVATE/INTERNAL METHODS

        /// <summary>
        /// Private constructor which allows only creation of one instance of this class.
        /// </summary>
        private SSCommunicationProtocolPSTX(String deviceStr) {
            // The symbol buffer is sized from the new handler's max_symbol_count, so the handler
            // must be created first. An exception is logged and rethrown, so GetInstance never
            // stores a partly built instance.
            try {
                this.objDataLog = new DataLog();
                this.objCommHandler = new DRAVEVIO.NordeNo.HostTargetLib(DRAVEVIO.NordeNo.HostTargetLib.HOST_TARGET_PSTX);
                this.objSymbolValueList = new double[objCommHandler.max_symbol_count];
                this.objSymbolCollection = new SymbolCollection(deviceStr);
                this.objCommandCollection = new CommandCollection();
                this.objDatalogTaskCollection = new DatalogTaskCollection();
                this.objParameterCollection = new ParameterCollection(deviceStr);
                this.objLanguageSupportHandler = new LanguageSupportHandler();
                this.objEventCollection = new EventCollection();
                this.objEventCollectionPSTX = new EventCollectionPSTX();
                this.lstParameterSignalGroups = new List<ParameterSymbolGroup>();
                this.objParamNSymbolEnumValueNamesCollection = new ParamNSymbolEnumValueNamesCollection();
                this.lstUnit = new List<Unit>();
            } catch (Exception ex) {
                ErrorHandler.LogError(ex, false);
                throw ex;
            }
        }

        /// <summary>
        /// PSTX implementation of the ISSCommunicationProtocol.IsConnected() method.
        /// </summary>
        /// <returns>Boolean</returns>
        public Boolean IsConnected() {
            // Reports the flag only and does not query the device. A device that stops answering
            // still reads as connected until Disconnect.
            return this.isConnected;
        }

        private void ReadDatalogInfoMessage() {
        }

        private void RaiseOnDatalogInfoChangeEventHandler(object state) {
            this.objDataLog.OnDatalogInfoChange();
        }

        /// <summary>
        ///     Retrieves common information about the device, such as languages, etc. 
        /// </summary>
        /// <returns></returns>
        private Result RetrieveAllMessageLists() {
            Result result = Result.FAILURE;
            try {

                // Clearing first keeps a reconnect from adding duplicates. The order below
                // matters: categories fill ParameterSignalGroupsList, which the symbol and
                // parameter loaders use for grouping. Parameters must exist before their
                // descriptions, and units before theirs, because descriptions are assigned by
                // position.
                this.objParameterCollection.Clear();
                this.objSymbolCollection.Clear();
                this.lstParameterSignalGroups.Clear();
                this.objParamNSymbolEnumValueNamesCollection.Clear();

                // Get Category descriptions
                result = this.GetDescriptionString((int)LangDescriptionList.CATEGORY_LIST);
                if (result != Result.SUCCESS) {
                    return result;
                }


                // Get Symbol List
                result = this.GetSymbolList();
                if (result != Result.SUCCESS) {
                    return result;
                }

                // A failed version read stops loading, even though the firmware check already read
                // the control board version.
                result = this.GetVersionInfo();
                if (result != Result.SUCCESS) {
                    return result;
                }

                // Get Parameter List
                result = this.GetParameterList();
                if (result != Result.SUCCESS) {
                    return result;
                }

                // Get all Parameter Description Strings
                result = this.GetDescriptionString((int)LangDescriptionList.PARAMETER_LIST);
                if (result != Result.SUCCESS) {
                    return result;
                }

                // Each parameter's limits and defaults are read one at a time through
                // GetParameter. A null result for one parameter is not checked, and loading goes
                // on.
                for (int iCount = 0; iCount < this.objParameterCollection.Count; iCount++) {
                    Parameter param = null;
                    if ((param = this.objParameterCollection.GetParameterObject(iCount)) != null) {
                        String paramName = param.Name;
                        this.GetParameter(paramName);
                    }
            
                }
                // Current values and attributes are then read in one batch, and a false result
                // does not stop loading.
                this.UpdateAllParameters();

                // Get all the enum strings
                result = this.GetParameterNSymbolEnumStrings(0, 0);
                if (result != Result.SUCCESS) {
                    return result;
                }

                // Get Unit List       
                lstUnit.Clear();
                // GetUnitList appends to the list, which is why the list is cleared just before
                // this call.
                result = this.GetUnitList();
                if (result != Result.SUCCESS) {
                    return result;
                }

                // Get all Unit Description Strings
                result = this.GetDescriptionString((int)LangDescriptionList.UNIT_LIST);
                if (result != Result.SUCCESS) {
                    return result;
                }

                // Get Language Support List
                result = this.GetDescriptionString((int)LangDescriptionList.SUPPORTED_LANGUAGE);
                if (result != Result.SUCCESS) {
                    return result;
                }
                // The resource files are read before GetEventLog because SetEventData looks up
                // event names in the lists they fill.
                GetXmlData();
                GetParameterXmlData();
                GetRunXmlData();
                this.objEventCollectionPSTX.ClearLog();
                result = this.GetEventLog();
                if (result != Result.SUCCESS) {
                    return result;
                }

            } catch (Exception e) {
                // Any exception ends loading with FAILURE, for example an XML file that cannot be
                // opened or more unit descriptions than units. Connect then lowers isConnected and
                // reports HANDBAG_CONNECT_FAILED.
                ErrorHandler.LogError(e, false);
                result = Result.FAILURE;
            }
            return result;
        }

        internal Result GetEventIDList() {
            return Result.SUCCESS;
        }

        /// <summary>
        ///     Internal method for the initialize() method. Retrieves all the symbols available in the device. 
        /// </summary>
        internal Result GetSymbolList() {
            Result result = Result.FAILURE;
            try {

                lock (dataLock) {
                    List<HostTargetLib.SymbolItem> SymbolItemsList = this.objCommHandler.symbol_items;
                    List<string> symbols = this.objCommHandler.symbol_list;
                    Int16 iCount = 0;
                    foreach (string symbolname in symbols) {
                        // symbol_list and symbol_items are matched by position. The list of names
                        // gives the count, so symbol_items must be at least as long, or the
                        // indexer throws and the method returns FAILURE.
                        Symbol symbolResponse = new Symbol(iCount, SymbolItemsList[iCount].attribute,
                            SymbolItemsList[iCount].unit_type, SymbolItemsList[iCount].c_type, symbolname);
                        iCount++;
                        // GroupIndex comes from the Symbol built above. With exactly one category,
                        // every symbol goes to it. Otherwise a symbol whose group index is not
                        // below the category count is not stored (for example index 5 with 3
                        // categories). A symbol is also skipped when AddGroup returns false.
                        int index = symbolResponse.GroupIndex;
                        if (this.ParameterSignalGroupsList.Count == 1) {
                            index = 0;
                        }
                        if (this.ParameterSignalGroupsList.Count > index) {
                            ParameterSymbolGroup grp = ParameterSignalGroupsList[index];
                            if (grp != null && this.SymbolCollection.AddGroup(grp)) {
                                this.SymbolCollection.AddSymbol(grp.Index, symbolResponse);
                            }
                        }
                    }
                }
                result = Result.SUCCESS;
            } catch (Exception e) {
                Logger.WriteMessage(Assembly.GetEntryAssembly().GetName().Name.ToString() + ": Exception "+ e.Message.ToString());
            }
            return result;
        }

        /// <summary>
        ///     Internal method for the initialize() method. Retrieves all the units belonging to the device from the device. 
        /// </summary>
        internal Result GetUnitList() {
            Result result = Result.SUCCESS;
            lock (dataLock) {
                List<string> UnitItemsList = this.objCommHandler.unit_list;
                Int16 iCount = 0;
                // Units are numbered 0, 1, 2 in list order, and GetDescriptionString later assigns
                // unit descriptions by the same positions. A null list still returns SUCCESS with
                // no units added.
                if (UnitItemsList != null) {
                    foreach (string unitname in UnitItemsList) {
                        Unit unit = new Unit(iCount++, unitname);
                        UnitList.Add(unit);
                    }
                    result = Result.SUCCESS;
                }
            }

            return result;
        }

        /// <summary>
        /// Internal method for the initialize() method. Retrieves the languages supported by the device.
        /// </summary>
        /// <returns></returns>
        private Result GetLanguageDescriptionList() {
            Result result = Result.SUCCESS;
            this.LangSupportHandler.LanguagesList.Add("EN");
            return result;
        }

        private Result GetLanguageSupportList() {
            Result result = Result.SUCCESS;
            return result;
        }

        /// <summary>
        /// Internal method for the initialize() method. Retrieves the Description strings from the device. 
        /// </summary>
        internal Result GetDescriptionString(int DescriptionListId) {
            Int16 iCount = 0;
            Result isSuccess = Result.FAILURE;
            lock (dataLock) 
            {
                // Each list id is handled in its own branch, and an id not covered here returns
                // FAILURE.
                if (DescriptionListId == Convert.ToInt32(LangDescriptionList.CATEGORY_LIST))
                {
                    List<String> CategoryDesString = this.objCommHandler.category_description_list;
                    if (CategoryDesString == null)
                    {
                        return isSuccess;
                    }
                    foreach (String CatDesString in CategoryDesString)
                    {
                        {
                            // Groups get indexes 0, 1, 2 in the order the device lists the
                            // categories. A category named "Diagnostic" is added under the name
                            // "Pump cleaning" and keeps its index.
                            if (CatDesString == "Diagnostic")
                            {
                                ParameterSignalGroupsList.Add(new ParameterSymbolGroup(iCount++, "Pump cleaning"));
                            }
                            else
                            {
                                ParameterSignalGroupsList.Add(new ParameterSymbolGroup(iCount++, CatDesString));
                            }
                        }
                    }
                    isSuccess = Result.SUCCESS;

                }
                else if (DescriptionListId == Convert.ToInt32(LangDescriptionList.PARAMETER_LIST))
                {
                    List<String> ParamaDesString = this.objCommHandler.parameter_description_list;
                    if (ParamaDesString == null)
                    {
                        return isSuccess;
                    }
                    // Descriptions are matched to parameters by position: the first string goes to
                    // parameter 0, and so on. If a position has no parameter object, the exception
                    // is logged, the remaining strings are skipped, and SUCCESS is still returned.
                    try
                    {
                        foreach (String ParaDesString in ParamaDesString) {
                        {
                            this.ParameterCollection.GetParameterObject(iCount++).Description = ParaDesString;
                        }
                    }
                    }catch(Exception e){
                        ErrorHandler.LogError(e, false);
                    }
                    isSuccess = Result.SUCCESS;
                }
                    // Get all Unit Description Strings
                else if (DescriptionListId == Convert.ToInt32(LangDescriptionList.UNIT_LIST)) {

                    // This list is not checked for null. A null list, or more descriptions than
                    // units, throws out of the method and fails RetrieveAllMessageLists. Example:
                    // with 4 units, a fifth description makes UnitList[4] throw.
                    foreach (String UniDesString in this.objCommHandler.unit_description_list) {
                        {
                            UnitList[iCount++].Description = UniDesString;
                        }
                    }
                    isSuccess = Result.SUCCESS;
                }
                // Get Language/Supported language Description Strings
                else if (DescriptionListId == Convert.ToInt32(LangDescriptionList.SUPPORTED_LANGUAGE)) {
                    // Nothing is read from the device for this id; the branch only reports
                    // SUCCESS.
                    isSuccess = Result.SUCCESS;
                }
            }

            return isSuccess;
        }

        internal Result GetDatalogTaskList() {
            Result result = Result.SUCCESS;
            return result;
        }

        internal Result GetConsoleCommandList() {
            Result result = Result.SUCCESS;
            return result;
        }

        /// <summary>
        ///     Internal method for the initialize() method. Retrieves the list of Parameters available in the device.
        /// </summary>
        internal Result GetParameterList() {
            Result result = Result.FAILURE;
            try {
                lock (dataLock)
                {
                    Int16 iCount = 0, iCount_group = 0;
                    List<HostTargetLib.SymbolItem> ParameterItemsList = this.objCommHandler.parameter_items;
                    List<string> parameters = this.objCommHandler.parameter_list;
                    List<String> parameterSubElementsName = this.objCommHandler.parameter_sub_element_list;
                    // Sub-element names are appended with indexes 0, 1, 2 in the device's order
                    // before any parameter is built.
                    foreach (String paramSubElement in parameterSubElementsName)
                    {
                        ParameterSubElement paramSubElementResponse = new ParameterSubElement(iCount_group++, paramSubElement);
                        this.ParameterCollection.ParameterSubElementList.Add(paramSubElementResponse);
                    }
                    foreach (string paramName in parameters)
                    {
                        // Names from parameter_list are paired with parameter_items by position,
                        // so parameter_items must be at least as long or the method returns
                        // FAILURE.
                        Parameter parameterResponse = new Parameter(iCount, paramName, ParameterItemsList[iCount].c_type,
                            ParameterItemsList[iCount].attribute, ParameterItemsList[iCount].unit_type, "PSTX");
                        // For enum parameters the CType becomes ENUM_TYPE plus the device's
                        // enum_type, the same key that GetParameterNSymbolEnumStrings gives the
                        // enum list at that position. Example: enum_type 2 gives ENUM_TYPE + 2,
                        // which matches the third list in enum_types. A sum above 255 makes
                        // Convert.ToByte throw, and the method returns FAILURE.
                        if (ParameterItemsList[iCount].c_type == (int)CDataType.ENUM_TYPE)
                        {
                            int enum_type = ParameterItemsList[iCount].enum_type + (int)CDataType.ENUM_TYPE;
                            parameterResponse.CType = Convert.ToByte(enum_type);
                        }
                        iCount++;
                        // Grouping follows the same rule as in GetSymbolList: one category takes
                        // every parameter, and an out-of-range group index leaves the parameter
                        // out.
                        int index = parameterResponse.GroupIndex;
                        if (this.ParameterSignalGroupsList.Count == 1)
                        {
                            index = 0;
                        }
                        if (this.ParameterSignalGroupsList.Count > index)
                        {
                            ParameterSymbolGroup grp = this.ParameterSignalGroupsList[index];
                            if (grp != null && this.ParameterCollection.AddGroup(grp))
                            {
                                this.ParameterCollection.AddParameter(grp.Index, parameterResponse);
                            }
                        }
                    }
                }
                // Runs once, after every parameter has been added. An exception here also makes
                // the method return FAILURE.
                this.ParameterCollection.InitializeParameterSubElements();
                result = Result.SUCCESS;
            } catch (Exception e) {
                Logger.WriteMessage(Assembly.GetEntryAssembly().GetName().Name.ToString() + ": Exception "+ e.Message.ToString());
            }
            return result;
        }

        /// <summary>
        ///     Retrieves Enum strings for the enumerated parameters in the device. 
        /// </summary>
        internal Result GetParameterNSymbolEnumStrings(Int16 cTypeIndex, Int32 enumStringIndex) {
            // Keys start at ENUM_TYPE and rise by one for each entry of enum_types, so the list at
            // position k is stored under ENUM_TYPE + k.
            Int16 count = (Int16)CDataType.ENUM_TYPE;
            Result result = Result.SUCCESS;
            lock (dataLock) {

                foreach (var enumlist in this.objCommHandler.enum_types) {
                    foreach (var enumtype in enumlist) {
                        // Reading a list stops at its first entry whose text begins with a NUL
                        // character, and values added before that are kept. An empty string makes
                        // str[0] throw, and that exception is not caught here. Trailing NUL
                        // characters are trimmed from each stored text.
                        if (enumtype.str[0] == 0) break;
                        objParamNSymbolEnumValueNamesCollection.AddEnumValueName(count, enumtype.value, enumtype.str.TrimEnd('\0'));
                    }
                    ++count;
                }
            }

            // Without an exception the result is always SUCCESS.
            return result;
        }

        /// <summary>
        /// Converts a double value to 'byte', 'Int16', 'UInt16', 'Int32', 'UInt32', 'float' or 'Int8'
        /// based on the CType value.
        /// </summary>
        /// <param name="value">
        /// Double data to be converted.
        /// </param>
        /// <param name="CType">
        /// CType of the parameter or symbol.
        /// </param>
        /// <returns>
        /// Data converted to 'byte', 'Int16', 'UInt16', 'Int32', 'UInt32', 'float' or 'Int8'
        /// based on the CType value.
        /// </returns>
        private Object ConvertDoubleData(double value, Int16 CType) {
            try {
                // Convert rounds to the nearest integer, with halves going to the even value: 2.5
                // becomes 2 and 3.5 becomes 4. A value outside the target range, such as -1 for
                // UINT16 or 300 for UINT8, throws OverflowException, which is logged and returned
                // as null.
                switch (CType) {
                    case (short)CDataType.UINT8:
                    case (short)CDataType.BOOL:
                        return Convert.ToByte(value);
                    case (short)CDataType.INT16:
                        return Convert.ToInt16(value);
                    case (short)CDataType.UINT16:
                        return Convert.ToUInt16(value);
                    case (short)CDataType.UINT32:
                        return Convert.ToUInt32(value);
                    case (short)CDataType.FLOAT32:
                        return Convert.ToSingle(value);
                    case (short)CDataType.INT8:
                    case (short)CDataType.CHAR_PTR:
                        return Convert.ToSByte(value);
                    // Any CType not listed above, INT32 included, is converted to Int32.
                    default:
                        return Convert.ToInt32(value);
                }
            }
            catch (Exception ex) {
                ErrorHandler.LogError(ex, false);
                return null;
            }
        }

        /// <summary>
        /// Retrieves the firmware version of the control board.
        /// </summary>
        /// <returns>Result</returns>
        Result GetVersionControlBoard() {
            Result result = Result.FAILURE;
            // Read CB firmware version
            try {
                string strCBVer = null;

                lock (this.dataLock) {
                    // On success the version is stored in the static cb_version through the
                    // property. On failure cb_version keeps its earlier value and FAILURE is
                    // returned.
                    if (this.objCommHandler.get_cb_firmware_version(ref strCBVer) >= 0) {
                        ControlBoardVersion = strCBVer;
                        result = Result.SUCCESS;
                    }

                }
            }
            catch (Exception ex) {
                ErrorHandler.LogError(ex, false);
            }

            return result;
        }

        /// <summary>
        /// Implementation of the ISSCommunicationProtocol.GetVersionInfo method of PSTX.
        /// Retrieves the firmware versions of the Control board and the HMI 
        /// </summary>
        /// <returns>Result.SUCCESS if retrieve is successful.</returns>
        private Result GetVersionInfo() {
            Result result = Result.FAILURE;

            try {
                int tmp_res;
                string strCBBootVer = null, strCBAppVer = null, strCBHwRev = null, strCBSerialNum = null;
                lock (this.dataLock) {
                    // Each read runs only if the one before it returned a non-negative code.
                    // tmp_res carries the last code from one group of reads to the next, so the
                    // HMI reads run only after every control board read succeeded.
                    if ((tmp_res = this.objCommHandler.get_cb_bootloader_version(ref strCBBootVer)) >= 0) {
                        VersionInformation.BootFirmwareVersion = strCBBootVer;
                        if ((tmp_res = this.objCommHandler.get_cb_firmware_version(ref strCBAppVer)) >= 0) {
                            VersionInformation.ApplicationFirmwareVersion = strCBAppVer;
                            if ((tmp_res = this.objCommHandler.get_cb_hw_revision(ref strCBHwRev)) >= 0) {
                                VersionInformation.MainBoardRevision = strCBHwRev;
                                if ((tmp_res = this.objCommHandler.get_cb_hw_serial_number(ref strCBSerialNum)) >= 0) {
                                    VersionInformation.MainBoardSerialNumber = strCBSerialNum;
                                }
                            }
                        }
                    }

                }
                if (tmp_res >= 0) {
                    // Read HMI firmware version
                    string strHMIBootVer = null, strHMIAppVer = null, strHMIHwRev = null, strHMISerialNum = null;
                    lock (this.dataLock) {
                        if ((tmp_res = this.objCommHandler.get_hmi_bootloader_version(ref strHMIBootVer)) >= 0) {
                            VersionInformation.HMIBootFirmwareVersion = strHMIBootVer;
                            if ((tmp_res = this.objCommHandler.get_hmi_firmware_version(ref strHMIAppVer)) >= 0) {
                                VersionInformation.HMIApplicationFirmwareVersion = strHMIAppVer;
                                if ((tmp_res = this.objCommHandler.get_hmi_hw_revision(ref strHMIHwRev)) >= 0) {
                                    VersionInformation.HMIRevision = strHMIHwRev;
                                    if ((tmp_res = this.objCommHandler.get_hmi_hw_serial_number(ref strHMISerialNum)) >= 0) {
                                        VersionInformation.HMISerialNumber = strHMISerialNum;
                                        // SUCCESS is decided here, and it needs every control
                                        // board read and every HMI read to succeed.
                                        result = Result.SUCCESS;
                                    }
                                }
                            }
                        }
                    }
                }
                // The last group of reads runs only after the HMI chain succeeded. Their failures
                // do not change result, which is already SUCCESS by then.
                if (tmp_res >= 0) {
                    string strIntBrdType = null, strIntBrdAppVer = null, strIntBrdSerialNum = null, strIntBrdMacAddr = null;

                    lock (this.dataLock) {
                        if ((tmp_res = this.objCommHandler.get_anybus_module_type(ref strIntBrdType)) >= 0) {
                            // An empty type string from a successful call is shown as "Not
                            // responding", while a failed call leaves the type empty.
                            if (strIntBrdType == "") {
                                VersionInformation.AnybusType = "Not responding";
                            }
                            else {
                                VersionInformation.AnybusType = strIntBrdType;
                            }
                            if ((tmp_res = this.objCommHandler.get_anybus_module_fw_version(ref strIntBrdAppVer)) >= 0) {
                                VersionInformation.AnybusFirmwareVersion = strIntBrdAppVer;
                                if ((tmp_res = this.objCommHandler.get_anybus_module_serial_number(ref strIntBrdSerialNum)) >= 0) {
                                    VersionInformation.AnybusSerialNum = strIntBrdSerialNum;
                                    if ((tmp_res = this.objCommHandler.get_anybus_module_mac_address(ref strIntBrdMacAddr)) >= 0) {
                                        VersionInformation.AnybusMacAddress = strIntBrdMacAddr;
                                        result = Result.SUCCESS;
                                    }
                                }
                            }
                        }
                        else {
                            VersionInformation.AnybusType = "";
                        }

                    }
                }

            }
            catch (Exception ex) {
                ErrorHandler.LogError(ex, false);
            }

            return result;
        }

        /// <summary>
        /// Rebuilds the event log from the device, one category at a time in the order of the
        /// events array, and holds dataLock for the whole read.
        /// </summary>
        private Result GetEventLog() {
            Result result = Result.FAILURE;

            try {
                int temp_value = 0;
                int temp_type = 0;
                uint timestamp = 0;
                int temp_addinfo = 0;
                int evcount = 0;
                int ret = -1;
                EventPSTX newEvent = null;
                lock (this.dataLock) {
                    // An empty log, as clear_event_log leaves it, is read as an empty list.
                    result = Result.SUCCESS;
                    for (int i = 0; i < events.Length; i++)
                    {
                        // A negative return from get_first_event skips the category, including its
                        // get_next_event loop.
                        ret = this.USBCommHandler.get_first_event(events[i], ref temp_value, ref temp_type, ref timestamp, ref temp_addinfo, ref evcount);
                        if (ret >= 0)
                        {
                            // startTick is recomputed for each category that has events.
                            // SetEventData adds the device timestamp to it.
                            System.Globalization.Calendar myCal = new System.Globalization.CultureInfo("en-US", false).Calendar;
                            startTick = new DateTime(1970, 1, 1, 0, 0, 0, 0, myCal).Ticks;                           
                            try
                            {
                                // The category index i sets the category name and id. The event
                                // type, not the category, decides which resource list supplies the
                                // name.
                                newEvent = SetEventData(new EventPSTX(temp_value, temp_type), i, temp_value, temp_type, timestamp, temp_addinfo, evcount);
                                objEventCollectionPSTX.AddEventToLog(newEvent);
                            }
                            catch (Exception ex)
                            {
                                ErrorHandler.LogError(ex, false);
                            }
                            // Reading continues until get_next_event returns a negative value. The
                            // failure of one event's lookup, the first one's too, does not stop
                            // the log.
                            do
                            {
                                ret = this.USBCommHandler.get_next_event(events[i], ref temp_value, ref temp_type, ref timestamp, ref temp_addinfo, ref evcount);

                                if (ret >= 0)
                                {
                                    try
                                    {
                                        newEvent = SetEventData(new EventPSTX(temp_value, temp_type), i, temp_value, temp_type, timestamp, temp_addinfo, evcount);
                                        objEventCollectionPSTX.AddEventToLog(newEvent);
                                    }
                                    catch (Exception ex)
                                    {
                                        ErrorHandler.LogError(ex, false);
                                    }
                                }
                            } while (ret >= 0);

                        }
                    }
                }
            }
            catch (Exception ex) {
                ErrorHandler.LogError(ex, false);
            }
            return result;
        }

        private EventPSTX SetEventData(EventPSTX newEvent, int i, int value, int type, uint timestamp, int addinfo, int evcount)
        {
            int groupI = 0, indexI = 0;
            // value is the device event id used in every lookup below. addinfo is appended to the
            // displayed id for fault, protection and warning events.
            newEvent.EventID = value;
            newEvent.EventLogCategory = SetLogCategory(events[i]);
            newEvent.EventLogCategoryID = i+1;
            // The device timestamp counts seconds and a tick is 100 ns, so it is multiplied by
            // 10,000,000. Example: a timestamp of 90 gives startTick + 900,000,000, which is 90
            // seconds after the epoch.
            newEvent.TimeStamp = startTick + ((long)timestamp * (long)10000000);
            newEvent.EventCount = evcount;
            newEvent.EventAddInfo = addinfo;
            if (type == (int)EventTypePSTX.Fault)
            {   // Fault event
                // First() throws InvalidOperationException when no loaded record has this event
                // id. The catch around the call in GetEventLog skips that one event.
                newEvent.EventName = eventlist.Where(item => (item.event_id).ToString() == (value).ToString()).First().short_name_1033;
                newEvent.Description = eventlist.Where(item => (item.event_id).ToString() == (value).ToString()).First().help_1033;
                // Example: value 26 and addinfo 3 give "F 1A03", which is the id in hexadecimal
                // followed by the extra info padded to at least two decimal digits.
                newEvent.EventIDText = "F " + value.ToString("X") + addinfo.ToString("D2");
            }
            else if (type == (int)EventTypePSTX.Protection)
            {   // Protection event
                newEvent.EventName = eventlist.Where(item => (item.event_id).ToString() == (value).ToString()).First().short_name_1033;
                newEvent.Description = eventlist.Where(item => (item.event_id).ToString() == (value).ToString()).First().help_1033;
                newEvent.EventIDText = "P " + value.ToString("X") + addinfo.ToString("D2");
            }
            else if (type == (int)EventTypePSTX.Warning)
            {   // Warning event
                newEvent.EventName = eventlist.Where(item => (item.event_id).ToString() == (value).ToString()).First().short_name_1033;
                newEvent.Description = eventlist.Where(item => (item.event_id).ToString() == (value).ToString()).First().help_1033;
                newEvent.EventIDText = "W " + value.ToString("X") + addinfo.ToString("D2");
            }
            else if (type == (int)EventTypePSTX.Parameter_change)
            {   // Parameter change event
                // Ids are compared as strings, so value 780 matches an entry whose event_id is
                // 780. The displayed id is the group and index with two digits each; for example,
                // group 3 and index 12 give "03.12".
                newEvent.EventName = eventParamlist.Where(item => (item.event_id).ToString() == (value).ToString()).First().name_1033;
                newEvent.Description = eventParamlist.Where(item => (item.event_id).ToString() == (value).ToString()).First().help_1033;
                groupI = int.Parse(eventParamlist.Where(item => (item.event_id).ToString() == (value).ToString()).First().group);
                indexI = int.Parse(eventParamlist.Where(item => (item.event_id).ToString() == (value).ToString()).First().index);
                newEvent.EventIDText = groupI.ToString("D2") + "." + indexI.ToString("D2");
            }
            else if (type == (int)EventTypePSTX.State_transition)
            {   // State transition event
                // State transitions take only a name from the run text list. Their description is
                // "N/A" and their displayed id is "-".
                newEvent.EventName = eventRunlist.Where(item => (item.event_id).ToString() == (value).ToString()).First().text_1033;
                newEvent.EventIDText = "-";
                newEvent.Description = "N/A";
            }

            // For a type outside these five, no name, description or id text is set here.
            return newEvent;
        }

        private string SetLogCategory(string evCat)
        {
            // Maps the device's category name to the label shown in the log. A name not listed
            // returns an empty string.
            string logCategory="";
            if (evCat == "fault")
            {
                logCategory = "Faults";
            }
            else if (evCat == "protection")
            {
                logCategory = "Protections";
            }
            else if (evCat == "warning")
            {
                logCategory = "Warnings";
            }
            else if (evCat == "parameter_change")
            {
                logCategory = "Parameter changed";
            }
            else if (evCat == "state_transition")
            {
                logCategory = "Run";
            }
            return logCategory;
        }

        private void GetXmlData()
        {
            // Get data from xml with XmlReader
            EventData newEvent = new EventData();
            bool doSave = false;
            eventlist.Clear();
            // The path is relative, so the file found depends on the process's current directory.
            using (XmlReader reader = XmlReader.Create("resources\\event_resources.xml"))
            {
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        // Elements are read regardless of nesting. Each known tag overwrites its
                        // field in the record being built, and other tags are ignored.
                        switch (reader.Name.ToString())
                        {
                            case "event_id": newEvent.event_id = reader.ReadString(); break;
                            case "event_type": newEvent.event_type = reader.ReadString(); break;
                            case "c_name": newEvent.c_name = reader.ReadString(); break;
                            case "short_name_1033": newEvent.short_name_1033 = reader.ReadString(); break;
                            // A record is stored only when a help_1033 follows a text_1033. A
                            // help_1033 with no text_1033 before it is read into the current
                            // record but does not store it.
                            case "text_1033": newEvent.text_1033 = reader.ReadString(); doSave = true; break;
                            case "help_1033":
                                newEvent.help_1033 = reader.ReadString();
                                if (doSave)
                                { 
                                    // eventlist is cleared first, so each call reads the file
                                    // anew. The same holds for eventParamlist and eventRunlist.
                                    eventlist.Add(newEvent);
                                    doSave = false;
                                    newEvent = new EventData();
                                }
                                break;
                        }
                    }
                }
            }
        }

        private void GetParameterXmlData()
        {
            EventParamData newEvent = new EventParamData();
            bool doSave = false;
            int group=0;
            int index=0;
            eventParamlist.Clear();
            using (XmlReader reader = XmlReader.Create("resources\\parameters.xml"))
            {
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.Name.ToString())
                        {
                            case "group": newEvent.group = reader.ReadString(); break;
                            case "index": newEvent.index = reader.ReadString(); break;
                            case "name_1033": newEvent.name_1033 = reader.ReadString(); doSave = true; break;
                            case "help_1033":
                                newEvent.help_1033 = reader.ReadString();
                                // A record is stored when help_1033 follows name_1033 and both
                                // group and index are non-empty. Its id shifts group left eight
                                // bits and ORs in index, which is group times 256 plus index for
                                // an index below 256. For example, group 3 and index 12 give 780,
                                // the id that SetEventData looks up for a parameter-change event.
                                // A group or index that is not an integer makes int.Parse throw
                                // out of the method.
                                if (doSave && newEvent.group != "" && newEvent.index != "")
                                {
                                    group = int.Parse(newEvent.group);
                                    index = int.Parse(newEvent.index);
                                    newEvent.event_id = (group << 8) | index;
                                    eventParamlist.Add(newEvent);
                                    doSave = false;
                                    newEvent = new EventParamData();
                                }
                                break;
                        }
                    }
                }
            }
        }

        private void GetRunXmlData() 
        {
            EventRunData newEvent = new EventRunData();
            bool doSave = false;
            eventRunlist.Clear();
            using (XmlReader reader = XmlReader.Create("resources\\text_resources.xml"))
            {
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.Name.ToString())
                        {
                            case "low_id":
                                string lowId = reader.ReadString();
                                // Only a low_id containing the digit string checked here starts a
                                // record. Any other low_id is skipped and leaves doSave unchanged.
                                if (lowId.Contains("630000")) { newEvent.low_id = lowId; doSave = true; }
                                break;
                            case "text_1033":
                                newEvent.text_1033 = reader.ReadString();
                                if (doSave && newEvent.low_id != "")
                                {
                                    // The first five characters of low_id are dropped and the rest
                                    // is parsed as hexadecimal, giving the id that SetEventData
                                    // matches for state transitions. Text that is not valid
                                    // hexadecimal throws out of the method.
                                    int event_id = Convert.ToInt32(newEvent.low_id.Remove(0, 5), 16);
                                    string event_str = char.ConvertFromUtf32(event_id);
                                    newEvent.event_id = event_id;
                                    eventRunlist.Add(newEvent);
                                    doSave = false;
                                    newEvent = new EventRunData();
                                }
                                break;
                        }
                    }
                }
            }
        }


        #endregion

        #region OBSOLETE METHODS

        /// <summary>
        /// This has been marked as Obsolete for PSTX.
        /// </summary>
        /// <returns></returns>
        internal Result SendClearEventLogRequest() {
            // Returns SUCCESS without contacting the device; ClearEventLog does the clearing for
            // PSTX.
            return Result.SUCCESS;
        }
        #endregion

    }
}
