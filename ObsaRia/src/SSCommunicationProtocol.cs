/*
 * Drives a USB device through request and reply exchanges. Each operation builds a packet with
 * PacketDataProcessor.CreatePacket and writes it through SendPacket, then reads one packet from
 * bulk-in endpoint 2 into a shared buffer and hands it to InterpretPacket. One instance is kept in
 * a static field: GetInstance creates it, and Deinitialize, reached through Disconnect(true),
 * clears it. Connect opens the USB link and then runs Initialize, which drains endpoint 2 and
 * downloads the device tables in a fixed order, closing the link again if any step fails. Most
 * public request methods check IsConnected, hold dataLock across the send and the read, and raise
 * the device-not-responding Action when a write fails. Console commands are matched against the
 * downloaded command table, and their arguments are parsed by the table's C types before sending.
 */
namespace ObsaRia
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading;

    using ObsaRia.USBInterface;
    using Common;   
    using Common = global::Common;
    
    #region Comment
    /// <summary>
    /// This is the core driver class with which clients(UX) communicate.
    /// Inorder to create this communication protocol object,use GetInstance function only.
    /// </summary>
    #endregion
    public partial class SSCommunicationProtocol : ISSCommunicationProtocol
    {

        #region Data Members to hold symbols,parameters,command responses etc

        

        /// <summary>
        /// Deinitialize disposes it and sets it to null. ReadDatalogInfoMessage calls its
        /// OnDatalogInfoChange after each datalog info packet is read.
        /// </summary>
        private DataLog objDataLog = null;

        /// <summary>
        /// Owns the USB link: connection state, bulk out writes and bulk in reads on endpoint 2.
        /// Deinitialize does not drop it, so IsConnected, Connect and Disconnect keep working on
        /// this object afterwards.
        /// </summary>
        private USBCommunicationHandler objUSBCommHandler = null;
        /// <summary>
        /// Built with the device id. It is cleared at the start of each initialization, and its
        /// Count is the cursor sent with the symbol list request. SendGetSymbolRequest uses it to
        /// map an upper-cased name to the index sent to the device.
        /// </summary>
        private SymbolCollection objSymbolCollection = null;

        /// <summary>
        /// Holds the console command table and CmdResponse, the one reply object that the syntax
        /// checks fill when a command is rejected before sending. Deinitialize keeps it.
        /// </summary>
        private CommandCollection objCommandCollection = null;

        /// <summary>
        /// Datalog task table. It is emptied before each download so the task list request starts
        /// from cursor 0, and ProcessConsoleCommand refuses every command while it is empty.
        /// </summary>
        private DatalogTaskCollection objDatalogTaskCollection = null;

        /// <summary>
        /// Parameter table built with the device id, plus the shared ParameterSubElementList. Both
        /// are cleared at initialization and filled from the list replies. After that, each
        /// parameter's value is requested by name.
        /// </summary>
        private ParameterCollection objParameterCollection = null;

        /// <summary>
        /// Enum value names for parameters and symbols. Cleared at each initialization before
        /// GetParameterNSymbolEnumStrings asks for them again.
        /// </summary>
        private ParamNSymbolEnumValueNamesCollection objParamNSymbolEnumValueNamesCollection = null;

        /// <summary>
        /// Cleared at each initialization and handed out unchanged through
        /// ParameterSignalGroupsList. Its count after the language steps decides whether a default
        /// group is created.
        /// </summary>
        private List<ParameterSymbolGroup> lstParameterSignalGroups = null;

        /// <summary>
        /// Unit table. GetUnitList resumes after the last entry's Index, so RetrieveAllMessageLists
        /// clears it right before the download to get the whole table.
        /// </summary>
        private List<Unit> lstUnit = null;

        /// <summary>
        /// Holds the language lists and CurrentLanguage. The current language string goes out as
        /// the last argument of every description string and enum string request.
        /// </summary>
        LanguageSupportHandler objLanguageSupportHandler = null;

        /// <summary>
        /// Event ID list, event log and related lists. Deinitialize sets each of these lists to
        /// null before dropping the collection.
        /// </summary>
        EventCollection objEventCollection = null;

        /// <summary>
        /// Called when a send ends in DEVICE_NOT_CONNECTED. It runs on the caller's thread while
        /// dataLock is still held. A null value means nothing is notified.
        /// </summary>
        Action eventDeviceNotResponding = null;

        /// <summary>
        /// Builds outgoing packets and decodes replies. It is created first and given this object.
        /// </summary>
        PacketDataProcessor objPacketDataProcessor = null;

        /// <summary>
        /// Only stored and returned through DeviceConfigHelper in this class.
        /// </summary>
        Common.ConfigHelper objDeviceConfigurationHelper = null;

        #endregion

        #region Other Data Members

        /// <summary>
        /// The single instance. The first GetInstance call sets it, Deinitialize clears it, and
        /// Instance reads it.
        /// </summary>
        private static SSCommunicationProtocol SSCommProtocol = null;

        private static AutoResetEvent areListRetrievalComplete = new AutoResetEvent(false);

        VersionInfo objVersionInfo = new VersionInfo();

        /// <summary>
        /// Shared receive buffer for endpoint 2. Every exchange in this class except
        /// ReadDatalogInfoMessage reads its reply into this one array, so two exchanges must not
        /// interleave. Most public request methods hold dataLock across the send and the read for
        /// that reason.
        /// </summary>
        BulkData blkDataEndPoint2 = new BulkData(USBInterface.Endpoint._ENDPOINT_2);

        /// <summary>
        /// Serializes the write inside SendPacket only. It does not cover the read of the reply
        /// that follows.
        /// </summary>
        object WriteLock = new object();

        /// <summary>
        /// Held by the public request methods from the send through the decoding of the reply. C#
        /// locks are reentrant, so ReadDatalogInfoMessage can take it again while
        /// ExecuteConsoleCommand already holds it on the same thread.
        /// </summary>
        private object dataLock = new object();

        private object datalogInfoLock = new object();
         
        /// <summary>
        /// This is a private constructor based on singleton design patterns.
        /// Client can not create an object of this class by using new keyword.
        /// </summary>
        #endregion
        #region Comment
        /// <summary>
        /// Constructor taking the device id
        /// </summary>
        #endregion
        private SSCommunicationProtocol(string deviceId)
        {
            // Any failure here is logged and rethrown. The assignment in GetInstance then never
            // happens, the static field stays null, and the next GetInstance call tries again.
            try
            {
                // Receives this object before the fields below are set. Anything it reads from the
                // protocol during its own construction therefore still sees them as null.
                objPacketDataProcessor = new PacketDataProcessor(this);
                objDataLog = new DataLog();

                objUSBCommHandler = new USBCommunicationHandler();
                // The symbol and parameter collections are the only members built with the device
                // id.
                objSymbolCollection = new SymbolCollection(deviceId);

                objCommandCollection = new CommandCollection();

                objDatalogTaskCollection = new DatalogTaskCollection();

                objParameterCollection = new ParameterCollection(deviceId);

                objLanguageSupportHandler = new LanguageSupportHandler();

                objEventCollection = new EventCollection();

                lstParameterSignalGroups = new List<ParameterSymbolGroup>();

                objParamNSymbolEnumValueNamesCollection = new ParamNSymbolEnumValueNamesCollection();

                lstUnit = new List<Unit>();


            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Returns the single protocol instance, creating it for the given device on first use.
        /// </summary>
        /// <param name="deviceId">Device identifier</param>
        /// <returns>ISSCommunicationProtocol</returns>
        public static ISSCommunicationProtocol GetInstance(string deviceId)
        {
            // The deviceId only matters on the call that creates the instance. Later calls return
            // the existing object whatever id they pass, until Deinitialize clears the field.
            if (SSCommProtocol == null)
            {
                SSCommProtocol = new SSCommunicationProtocol(deviceId);
            }
            return SSCommProtocol;
        }

        /// <summary>
        /// Checks whether connected to device or not
        /// </summary>
        /// <returns>true if connected</returns>
        public bool IsConnected()
        {
            // A null handler counts as not connected instead of throwing.
            return objUSBCommHandler == null ? false : objUSBCommHandler.IsConnected(); 
        }

       
        /// <summary>
        /// Connects again to the device path of the last connect.
        /// </summary>
        public Result Connect()
        {
            // Runs the whole Connect(string) sequence again, including the table download in
            // Initialize.
            return Connect(objUSBCommHandler.DevicePath);
        }

        /// <summary>
        /// This is the first communication protocol method any client(UX) must call,inorder to establish connection with device.
        /// </summary>
        /// <returns>Result</returns>
        public Result Connect(string device_str)
        {
            // Returns the USB connect result if opening fails. Otherwise it returns the result of
            // Initialize.
            Result result = Result.FAILURE;
            {
                result = objUSBCommHandler.Connect(device_str);
                if (result == Result.SUCCESS)
                {
                    // The link is kept only if every table download succeeds. For example, a
                    // failed symbol list request returns its code here, and the USB link is closed
                    // again.
                    result = Initialize();
                    if (result != Result.SUCCESS)
                    {
                        // The Disconnect result is dropped, so the caller sees the Initialize
                        // failure code.
                        objUSBCommHandler.Disconnect();
                    }
                }
            }            
            return result;
        }

        /// <summary>
        /// Disconnects from device
        /// </summary>
        /// <returns>Result of the USB disconnect</returns>
        public Result Disconnect()
        {
            // Only closes the USB link. Downloaded tables and the static instance stay, so a later
            // Connect reuses this object and downloads every table again.
            return objUSBCommHandler.Disconnect();           
        }

        /// <summary>
        /// Disconnects from device
        /// </summary>
        /// <returns>Result of the USB disconnect</returns>
        public bool Disconnect(bool dispose)
        {
            // The disconnect outcome is taken first. When dispose is true, Deinitialize then runs
            // whether or not the disconnect worked.
            bool result = objUSBCommHandler.Disconnect() == Result.SUCCESS;
            //Eventhough USB device disconnect fails,HidLibrary destruction need to happen for dispose option.
            //if hid device connect is not established neither driver initialize nor dipose has to be happened.
            if (dispose)
            {
                // Drops the tables and clears the static instance. Instance then returns null, and
                // the next GetInstance call builds a new object with new collections.
                Deinitialize();
            }
            return result;
        }
        /// <summary>
        /// Passes the handle-sized argument straight to the USB handler's overload and returns its
        /// result unchanged.
        /// </summary>
        public Result Disconnect(IntPtr lParam)
        {
            return objUSBCommHandler.Disconnect(lParam);
        }
        
        /// <summary>
        /// This method must be called by clients inorder to register to device notification events i.,e device connection
        /// or device removal events.
        /// <param name="windowHandle"> IntPtr </param>
        /// </summary>
        /// <returns>boolean</returns>
        public bool NotifyDeviceStatus(IntPtr windowHandle)
        {
            // Forwards the window handle to the USB handler, which does the registration.
            return objUSBCommHandler.NotifyDeviceStatus(windowHandle);
                
        }


        /// <summary>
        /// This method must be called by clients inorder to unregister from device notification events i.,e device connection
        /// or device removal events.
        /// </summary>
        /// <returns>Yes or No</returns>
        public bool UnregisterDevice()
        {
            return objUSBCommHandler.UnregisterDevice();
            
        }

        /// <summary>
        /// This function returns the device information such as Product ID and VendorID.
        /// </summary>
        /// <param name="VendorID">Output Argument VendorID of the device.</param>
        /// <param name="ProductID">Output Argument ProductID of the device.</param>
        public void GetDeviceInfo(out int VendorID, out int ProductID)
        {
            objUSBCommHandler.GetDeviceInfo( out VendorID ,out ProductID );
        }

        #region Initialize related methods

        /// <summary>
        /// This is private method.DriverLayer calls this function internally.
        /// </summary>
        /// <returns>Result</returns>
        private Result Initialize()
        {
            Result result = Result.FAILURE;
            try
            {
                // Returns DEVICE_NOT_CONNECTED without touching the endpoint if the link is
                // down.
                if( !IsConnected() )
                {
                    result = Result.DEVICE_NOT_CONNECTED;
                    return result;
                }
                
                #region Flush bulk In end point 2 input buffer
                // Each later request reads exactly one packet as its reply. Anything left in
                // endpoint 2 from before would otherwise be taken as the reply to the first
                // language request.
                flushBulkInEndPoint2();
                #endregion

                
                

                // On any exception, result keeps its last value. A throw before this call
                // therefore returns FAILURE.
                result = RetrieveAllMessageLists();
            }            
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex); 
            }

            return result;
        }
        /// <summary>
        /// This is a private method called internally by DriverLayer and never allowed to call by clients(UX).
        /// </summary>
        private void Deinitialize()
        {


            //Destroy objects internally holded by drivers.

            try
            {
                #region DataLog dispose
                // Only the data log is disposed. The other tables are just dropped.
                if (objDataLog != null)
                {
                    objDataLog.Dispose();
                    objDataLog = null;
                }
                #endregion

                // Several members are kept, among them the USB handler, command collection,
                // language handler and packet processor.
                objSymbolCollection = null;
                objDatalogTaskCollection = null;
                lstUnit = null;
                lstParameterSignalGroups = null;

                objParameterCollection = null;

                // The event lists are nulled on the collection object itself, so any caller still
                // holding that EventCollection reference also sees null lists.
                if (objEventCollection != null)
                {
                    objEventCollection.EventIDList = null;
                    objEventCollection.EventLog = null;
                    objEventCollection.UnreadEventsList = null;
                    objEventCollection.PrintOutMessage = null;
                    objEventCollection = null;
                }

                // Cleared last. After this, Instance returns null and GetInstance creates a new
                // object.
                SSCommProtocol = null;
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so Disconnect(true) still returns the USB
                // disconnect outcome.
                ErrorHandler.LogError(ex); 
            }
        }
        /// <summary>
        /// Flushes the input buffer
        /// </summary>
        private void flushBulkInEndPoint2()
        {
            // Starts at SUCCESS so the loop reads at least once.
            Result res = Result.SUCCESS;
            UInt32 dwTotalBytesRead = 0;

            // Reads and discards packets until a read returns anything other than SUCCESS. The
            // data and the byte count are thrown away; only the stop condition matters.
            while (res == Result.SUCCESS)
            {
                res = objUSBCommHandler.ReadBulkInEndPoint2(ref blkDataEndPoint2._byteArray, Convert.ToUInt32(blkDataEndPoint2._byteArray.Length), ref dwTotalBytesRead);
            }
        }

        #endregion

        #region Methods interacting with device and fetching message data

        /// <summary>
        /// Gets a Parameter from the device..
        /// </summary>
        /// <param name="parameterName"></param>
        /// <returns></returns>
        public Parameter GetParameter(String parameterName)
        {
            Parameter objParameter = null;
            Result res = Result.SUCCESS;
            lock (dataLock)
            {
                // Returns null without sending. The device-not-responding handler is not raised on
                // this path.
                if (IsConnected() == false)
                {
                    Logger.WriteMessage("Device not connected : GetParameter() ");
                    return objParameter;
                }

                // A FAILURE here, for example for an unknown name, returns null without a read and
                // without calling the handler.
                res = SendGetParameterRequest(parameterName);

                if (res == Result.SUCCESS)
                {
                    UInt32 dwTotalBytesRead = 0;

                    //read MsgGetParamResponse from the hardware through Bulk In Endpoint 2
                    res = this.objUSBCommHandler.ReadBulkInEndPoint2(ref blkDataEndPoint2._byteArray, Convert.ToUInt32(blkDataEndPoint2._byteArray.Length), ref dwTotalBytesRead);
                    // A failed read also returns null without raising the handler. Only a failed
                    // send, reported as DEVICE_NOT_CONNECTED, raises it.
                    if (res == Result.SUCCESS)
                    {
                        //interpret the response and fill params object accordingly,call the relevant msg interpreter based on MsgID
                        MsgResponse objResponse = objPacketDataProcessor.InterpretPacket(blkDataEndPoint2._byteArray, (int)dwTotalBytesRead);

                        if (objResponse != null)
                        {
                            if (objResponse.ResultCode == ResultCodeType.OK)
                            {
                                // The parameter comes from the decoded reply. Any result code
                                // other than OK leaves the return value null.
                                objParameter = (Parameter)objResponse.ReturnData;
                            }
                        }
                    }
                }              

                else if (res == Result.DEVICE_NOT_CONNECTED)
                {
                    // Raised while dataLock is still held, so a handler that calls back into this
                    // object from another thread waits until this method returns.
                    if (eventDeviceNotResponding != null)
                    {
                        eventDeviceNotResponding();
                    }
                }
            }

            return objParameter;
        }

        /// <summary>
        /// Not supported by this driver.
        /// </summary>
        /// <returns>false</returns>
        public bool UpdateAllParameters()
        {
            return false;
        }

        /// <summary>
        /// Not supported by this driver.
        /// </summary>
        /// <returns>false</returns>
        public bool FetchAllSymbols()
        {
            return false;
        }
      

        /// <summary>
        /// sets the parameter sub element value based on the subelement index provided by client.
        /// </summary>
        /// <param name="paramName"> Parameter name string</param>
        /// <param name="paramSubElemNameId"> Parameter sub element name Id</param>
        /// <param name="newValue"> new value to be set for parameter subelement</param>
        /// <returns>result</returns>
        public ResultCodeType SetParameter(string paramName, ParameterSubElementNameId paramSubElemNameId, object newValue)
        {
            // ERROR is returned for every local failure as well: not connected, failed collection
            // call or failed read. The code alone does not tell these apart from a device
            // rejection.
            ResultCodeType retVal = ResultCodeType.ERROR;

            Result res = Result.SUCCESS;
            lock (dataLock)
            {
                if (IsConnected() == false)
                {
                    Logger.WriteMessage("Device not connected  : SetParameter() ");
                    return retVal;
                }


                // This collection call takes the place of a send. On SUCCESS the code goes
                // straight to reading the reply from endpoint 2. On DEVICE_NOT_CONNECTED it raises
                // the handler, as the direct sends do.
                res = objParameterCollection.SetParameterSubElementValue(paramName, paramSubElemNameId, newValue);
                if (res == Result.SUCCESS)
                {
                    UInt32 dwTotalBytesRead = 0;

                    //read MsgGetParamResponse from the hardware through Bulk In Endpoint 2
                    res = this.objUSBCommHandler.ReadBulkInEndPoint2(ref blkDataEndPoint2._byteArray, Convert.ToUInt32(blkDataEndPoint2._byteArray.Length), ref dwTotalBytesRead);
                    if (res == Result.SUCCESS)
                    {
                        //interpret the response and fill params object accordingly,call the relevant msg interpreter based on MsgID
                        MsgResponse objResponse = objPacketDataProcessor.InterpretPacket(blkDataEndPoint2._byteArray, (int)dwTotalBytesRead);

                        if (objResponse != null)
                        {
                            // A reply with any other message id leaves retVal at ERROR,
                            // even if the reply itself is valid.
                            if (objResponse.MsgID == MessageID.SET_PARAMETER_RESPONSE)
                            {
                                // The device's own result code is passed through, so OK or any
                                // error code the device sets reaches the caller unchanged.
                                retVal = objResponse.ResultCode;
                            }
                        }
                    }
                }                
                else if (res == Result.DEVICE_NOT_CONNECTED)
                {
                    if (eventDeviceNotResponding != null)
                    {
                        eventDeviceNotResponding();
                    }
                }
            }

            return retVal;
        }
                
        /// <summary>
        /// Gets a symbol from the hardware based on name of the symbol..
        /// </summary>
        /// <param name="symbolName"></param>
        /// <returns></returns>
        public Symbol GetSymbol(String symbolName)
        {
            Symbol objSymbol = null;
            Result res = Result.SUCCESS;
            lock (dataLock)
            {
                // Returns null without sending or raising the handler.
                if (IsConnected() == false)
                {
                    Logger.WriteMessage("Device not connected : GetSymbol() ");
                    return objSymbol;
                }

                // An unknown symbol name gives FAILURE without sending anything, so no read is
                // attempted and null is returned.
                res = SendGetSymbolRequest(symbolName);
                if (res == Result.SUCCESS)
                {
                    UInt32 dwTotalBytesRead = 0;

                    //read Symbol response from the hardware through Bulk In Endpoint 2
                    res = this.objUSBCommHandler.ReadBulkInEndPoint2(ref blkDataEndPoint2._byteArray, Convert.ToUInt32(blkDataEndPoint2._byteArray.Length), ref dwTotalBytesRead);

                    if (res == Result.SUCCESS)
                    {
                        //interpret response and fill the symbol accordingly.,allocate interpret procedures based on MsgID
                        MsgResponse objResponse = objPacketDataProcessor.InterpretPacket(blkDataEndPoint2._byteArray, (int)dwTotalBytesRead);

                        if (objResponse != null)
                        {
                            if (objResponse.ResultCode == ResultCodeType.OK)
                            {
                                // The reply is cast to Symbol whenever its result code is OK. The
                                // message id is not checked.
                                objSymbol = (Symbol)objResponse.ReturnData;
                            }
                        }
                    }
                }
                else if (res == Result.DEVICE_NOT_CONNECTED)
                {
                    if (eventDeviceNotResponding != null)
                    {
                        eventDeviceNotResponding();
                    }
                }
            }
            return objSymbol;
        }

        /// <summary>
        /// This method is used to clear event log on the harware. 
        /// </summary>
        /// <returns> Success or Failure</returns>
        public Boolean ClearEventLog()
        {
            Boolean bResult = false;
            Result res = Result.SUCCESS;
            lock (dataLock)
            {
                if (IsConnected() == false)
                {
                    Logger.WriteMessage("Device not connected : ClearEventLog()");
                    return bResult;
                }

                // Sends EVENT_LOG_REQUEST with the CLEAR_EVENT_LOG field type. GetEventLog and
                // GetUnreadEvent use the same message id with other field types.
                res = SendClearEventLogRequest();

                if (res == Result.SUCCESS)
                {
                    UInt32 dwTotalBytesRead = 0;

                    res = this.objUSBCommHandler.ReadBulkInEndPoint2(ref blkDataEndPoint2._byteArray, Convert.ToUInt32(blkDataEndPoint2._byteArray.Length), ref dwTotalBytesRead);

                    if (res == Result.SUCCESS)
                    {

                        MsgResponse objResponse = objPacketDataProcessor.InterpretPacket(blkDataEndPoint2._byteArray, (int)dwTotalBytesRead);

                        if (objResponse != null)
                        {
                            // The reply carries a field type in ReturnData. Only a reply for
                            // CLEAR_EVENT_LOG with an OK code gives true, so a reply read here for
                            // another event log request gives false.
                            if ((EventFieldTypes)objResponse.ReturnData == EventFieldTypes.CLEAR_EVENT_LOG)
                            {
                                if (objResponse.ResultCode == ResultCodeType.OK)
                                {
                                    bResult = true;
                                }
                                else
                                {
                                    bResult = false;
                                }
                            }
                            else
                            {
                                bResult = false;
                            }
                        }
                    }
                }                
                else if (res == Result.DEVICE_NOT_CONNECTED)
                {
                    if (eventDeviceNotResponding != null)
                    {
                        eventDeviceNotResponding();
                    }
                }
            }
            return bResult;
        }

        /// <summary>
        /// This function executes any console command..
        /// </summary>
        /// <param name="commandLine"></param>
        /// <param name="tokenCollection"></param>
        /// <returns></returns>
        public ConsoleCommandResponse ExecuteConsoleCommand(string commandLine, ArrayList tokenCollection)
        {            
            ConsoleCommandResponse objCommandResponse = null;
      
            lock (dataLock)
            {
                if (IsConnected() == false)
                {
                    Logger.WriteMessage("Device not connected : ExecuteConsoleCommand()");
                    // Returns null here, not CmdResponse, so callers get a null result when
                    // disconnected but a filled object on a local rejection.
                    return null;
                }

                // False means the command was refused before sending or the send failed.
                // CmdResponse then holds whatever the checks wrote into it.
                if (ProcessConsoleCommand(tokenCollection, commandLine))
                {
                    UInt32 dwTotalBytesRead = 0;
                    Result res = this.objUSBCommHandler.ReadBulkInEndPoint2(ref blkDataEndPoint2._byteArray, Convert.ToUInt32(blkDataEndPoint2._byteArray.Length), ref dwTotalBytesRead);

                    if (res == Result.SUCCESS)
                    {
                        //interpret the response and fill params object accordingly,call the relevant msg interpreter based on MsgID
                        MsgResponse objResponse = objPacketDataProcessor.InterpretPacket(blkDataEndPoint2._byteArray, (int)dwTotalBytesRead);

                        if (objResponse != null)
                        {
                            // Any other message id leaves the result null even though the read
                            // succeeded.
                            if (objResponse.MsgID == MessageID.CONSOLE_COMMAND_RESPONSE)
                            {
                                objCommandResponse = (ConsoleCommandResponse)objResponse.ReturnData;

                            }
                        }
                        // The check is case-sensitive on the raw line. 'dls 5' and ' dlb ' match;
                        // 'DLS 5' and 'dlb 1' do not. On a match a second packet is read as the
                        // datalog info message, whatever message id the first reply had.
                        if ((commandLine.StartsWith("dls ")) || (String.Equals(commandLine.Trim(), "dlb")))
                        {                        
                            ReadDatalogInfoMessage();                        
                        }
                    }

                }
                else
                {
                    // The same CmdResponse object is returned for every local rejection. A later
                    // call overwrites what an earlier caller received.
                    objCommandResponse = objCommandCollection.CmdResponse;
                }
                 
            }


            return objCommandResponse;

        }

        /// <summary>
        /// When DLS/DLB is called, datalog varints would change and datalog info message will get
        /// updated. Application synchronization relies on datalog info for the datalog time stamp seconds
        /// and datalog size. This method will be used to read the datalog info message from the device.
        /// </summary>
        private void ReadDatalogInfoMessage()
        {
            UInt32 dwTotalBytesRead = 0;
            BulkData bulkData = null;
            // ExecuteConsoleCommand already holds dataLock when it calls this. The lock is
            // reentrant on the same thread, so this does not block.
            lock (dataLock)
            {
                // Uses its own buffer instead of blkDataEndPoint2, so the console reply just
                // decoded from the shared buffer is left intact.
                bulkData = new BulkData(USBInterface.Endpoint._ENDPOINT_2);
                if (
                        objUSBCommHandler.ReadBulkInEndPoint2(
                            ref bulkData._byteArray,
                            Convert.ToUInt32(bulkData._byteArray.Length), ref dwTotalBytesRead
                            ) == Result.SUCCESS
                   )
                {
                    // The decoded message is not kept here.
                    objPacketDataProcessor.InterpretPacket( bulkData._byteArray, (int)dwTotalBytesRead);
                    // Raised only when the read succeeded. After a failed read the data log is not
                    // told of any change.
                    objDataLog.OnDatalogInfoChange();
                }
            }
        }
        /// <summary>
        /// Ignores state and forwards to the data log. The single object parameter fits callback
        /// shapes such as WaitCallback.
        /// </summary>
        private void RaiseOnDatalogInfoChangeEventHandler(object state)
        {
            objDataLog.OnDatalogInfoChange();
        }

        /// <summary>
        /// This method is used to read the System Status fields.
        /// </summary>
        /// <returns>SystemMsgResponseFields</returns>
        public SystemMsgResponseFields ExecuteSystemMessageRequest()
        {
            Result res = Result.SUCCESS;
            // WARNING is returned on every failure path, including disconnection and a caught
            // exception, so it doubles as the no-reply value.
            SystemMsgResponseFields devStatusFields = SystemMsgResponseFields.WARNING;
            try
            {
                lock (dataLock)
                {
                    if (IsConnected() == false)
                    {
                        Logger.WriteMessage("Device not connected : ExecuteSystemMessageRequest() ");
                        return devStatusFields;
                    }
                    res = SendSystemMsgRequest();
                    if (res == Result.SUCCESS)
                    {
                        UInt32 dwTotalBytesRead = 0;
                        res = objUSBCommHandler.ReadBulkInEndPoint2(ref blkDataEndPoint2._byteArray, Convert.ToUInt32(blkDataEndPoint2._byteArray.Length), ref dwTotalBytesRead);
                        if (res == Result.SUCCESS)
                        {
                            MsgResponse objResponse = objPacketDataProcessor.InterpretPacket(blkDataEndPoint2._byteArray, (int)dwTotalBytesRead);
                            if (objResponse != null)
                            {
                                // Any decoded reply is cast without checking its message id or
                                // result code. If the cast throws, the exception is caught below
                                // and WARNING is returned.
                                devStatusFields = (SystemMsgResponseFields)objResponse.ReturnData;

                            }
                        }
                    }
                    else if (res == Result.DEVICE_NOT_CONNECTED)
                    {
                        if (eventDeviceNotResponding != null)
                        {
                            eventDeviceNotResponding();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Common.ErrorHandler.LogError(ex);
            }
            return devStatusFields;
        }

        /// <summary>
        /// Gets the soft starter ON time in seconds..
        /// </summary>
        /// <returns>System Time</returns>
        public int GetSoftstarterTime()
        {
            // 0 is returned on every failure, so it cannot be told apart from a device time of 0.
            int systemTime = 0;
            Result res = Result.SUCCESS;
            lock (dataLock)
            {
                if (IsConnected() == false)
                {
                    Logger.WriteMessage("Device not connected : GetSoftstarterTime() ");
                    return systemTime;
                }

                res = SendGetRtcValueRequest();
                if (res == Result.SUCCESS)
                {
                    UInt32 dwTotalBytesRead = 0;

                    //read GetSoftstarterTime response from the hardware through Bulk In Endpoint 2
                    res = this.objUSBCommHandler.ReadBulkInEndPoint2(ref blkDataEndPoint2._byteArray, Convert.ToUInt32(blkDataEndPoint2._byteArray.Length), ref dwTotalBytesRead);

                    if (res == Result.SUCCESS)
                    {
                        MsgResponse objResponse = objPacketDataProcessor.InterpretPacket(blkDataEndPoint2._byteArray, (int)dwTotalBytesRead);

                        if (objResponse != null)
                        {
                            systemTime = (int)objResponse.ReturnData;
                        }
                    }
                }
                else if (res == Result.DEVICE_NOT_CONNECTED)
                {
                    if (eventDeviceNotResponding != null)
                    {
                        eventDeviceNotResponding();
                    }
                }
            }
            return systemTime;
        }
        /// <summary>
        /// Sets the soft starter ON time in seconds..
        /// </summary>
        /// <param name="timestamp"></param>
        /// <returns></returns>
        public ResultCodeType SetSoftStarterTime(int timestamp)
        {
            Result res = Result.SUCCESS;
            ResultCodeType result = ResultCodeType.ERROR;
            lock (dataLock)
            {
                if (IsConnected() == false)
                {
                    Logger.WriteMessage("Device not connected : SetSoftStarterTime() ");
                    return result;
                }

                // The timestamp goes out unchanged as one INT32 argument.
                res = SendSetRtcValueRequest(timestamp);

                if (res == Result.SUCCESS)
                {
                    UInt32 dwTotalBytesRead = 0;

                    //read SetSoftstarterTime response from the hardware through Bulk In Endpoint 2
                    res = this.objUSBCommHandler.ReadBulkInEndPoint2(ref blkDataEndPoint2._byteArray, Convert.ToUInt32(blkDataEndPoint2._byteArray.Length), ref dwTotalBytesRead);
                    if (res == Result.SUCCESS)
                    {
                        MsgResponse objResponse = objPacketDataProcessor.InterpretPacket(blkDataEndPoint2._byteArray, (int)dwTotalBytesRead);
                        if (objResponse != null)
                        {
                            // Any decoded reply sets the result, whatever its message id.
                            result = objResponse.ResultCode;
                        }
                    }
                }
                else if (res == Result.DEVICE_NOT_CONNECTED)
                {
                    if (eventDeviceNotResponding != null)
                    {
                        eventDeviceNotResponding();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Before DLR, to read datalog value, client/UX has to call this method for synchronization..
        /// </summary>
        /// <returns></returns>
        /// 
        public Result SendDatalogInfoResponse()
        {
            Result Res = Result.FAILURE;
            lock (dataLock)
            {
                if (IsConnected() == false)
                {
                    Logger.WriteMessage("Device not connected : SendDatalogInfoResponse() ");
                    return Res;
                }

                try
                {

                    int nPacketLength = 0;
                    Packet pktSendCommand = new Packet();
                    Byte[] pBuf = pktSendCommand.PacketBuffer;

                    // No arguments: the message id alone forms the request. This method only sends
                    // and reads nothing back, so the result only tells whether the write worked.
                    objPacketDataProcessor.CreatePacket(ref pBuf, (UInt16)MessageID.DATLOG_INFO_RESPONSE, null, out nPacketLength);

                    Res = SendPacket(pBuf);
                    if (Res == Result.SUCCESS)
                    {
                        Logger.WriteMessage("Sent the Data log info response.");
                    }
                    else if (Res == Result.DEVICE_NOT_CONNECTED)
                    {
                        if (eventDeviceNotResponding != null)
                        {
                            eventDeviceNotResponding();
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorHandler.LogError(ex);
                }

            }
            return Res;
        }       

        public void SetCurrentLanguage(string Language)
        {
            // Later description and enum string requests send this string as their language
            // argument. Tables already downloaded are not fetched again here.
            objLanguageSupportHandler.CurrentLanguage = Language;
        }

        /// <summary>
        /// Retrieves Next Unread Event message from the device.
        /// </summary>
        /// <returns></returns>
        public Result GetUnreadEvent()
        {
            Result Res = Result.FAILURE;
            lock (dataLock)
            {
                if (IsConnected() == false)
                {
                    Logger.WriteMessage("Device not connected : GetUnreadEvent() ");
                    return Res;
                }

                try
                {

                    int nPacketLength = 0;
                    Packet pktSendCommand = new Packet();
                    Byte[] pBuf = pktSendCommand.PacketBuffer;


                    List<Argument> argumentDefinitions = new List<Argument>();


                    Argument awList = new Argument();
                    awList.cDataType = (ushort)CDataType.INT16;
                    // The field type argument tells this EVENT_LOG_REQUEST apart from the full log
                    // and clear requests that use the same message id.
                    awList.Data = (short)EventFieldTypes.UNREAD_EVENT;
                    argumentDefinitions.Add(awList);

                    objPacketDataProcessor.CreatePacket(ref pBuf, (UInt16)MessageID.EVENT_LOG_REQUEST, argumentDefinitions, out nPacketLength);

                    Res = SendPacket(pBuf);
                    if (Res == Result.SUCCESS)
                    {
                        UInt32 dwTotalBytesRead = 0;

                        Res = this.objUSBCommHandler.ReadBulkInEndPoint2(ref blkDataEndPoint2._byteArray, Convert.ToUInt32(blkDataEndPoint2._byteArray.Length), ref dwTotalBytesRead);

                        if (Res == Result.SUCCESS)
                        {
                            // The decoded response is not returned. The Result only reports
                            // whether the send and the read succeeded.
                            MsgResponse objResponse = objPacketDataProcessor.InterpretPacket(blkDataEndPoint2._byteArray, (int)dwTotalBytesRead);
                        }
                    }
                    else if (Res == Result.DEVICE_NOT_CONNECTED)
                    {
                        if (eventDeviceNotResponding != null)
                        {
                            eventDeviceNotResponding();
                        }
                    }


                }
                catch (Exception ex)
                {
                    ErrorHandler.LogError(ex);
                }

            }
            return Res;
        }
        
        /// <summary>
        /// This method will be called by the UX to initiate firmware update.
        /// </summary>
        /// <returns></returns>
        public ResultCodeType InitiateFirmwareUpdate()
        {
            
            Logger.WriteMessage("Initiated Firmware Update..");
            Result res = Result.SUCCESS;
            ResultCodeType result = ResultCodeType.ERROR;
            // Unlike the other public requests, this one makes no IsConnected check. A failed
            // write still comes back as DEVICE_NOT_CONNECTED and raises the handler.
            lock (dataLock)
            {
                res = SendFirmwareUpdateInitiateRequest();
                if (res == Result.SUCCESS)
                {
                    UInt32 dwTotalBytesRead = 0;

                    res = this.objUSBCommHandler.ReadBulkInEndPoint2(ref blkDataEndPoint2._byteArray, Convert.ToUInt32(blkDataEndPoint2._byteArray.Length), ref dwTotalBytesRead);

                    if (res == Result.SUCCESS)
                    {
                        MsgResponse objResponse = objPacketDataProcessor.InterpretPacket(blkDataEndPoint2._byteArray, (int)dwTotalBytesRead);
                        if (objResponse != null)
                        {
                            // The device's code is passed back. ERROR also covers a failed send or
                            // read.
                            result = objResponse.ResultCode;
                        }
                    }
                }
                else if (res == Result.DEVICE_NOT_CONNECTED)
                {
                    if (eventDeviceNotResponding != null)
                    {
                        eventDeviceNotResponding();
                    }
                }
            }
            return result;
        }

        #region Internal methods to process all console commands, retrieve all message lists etc

        /// <summary>
        /// Returns true only when CheckForSyntax got a packet out to the device. On a local refusal
        /// CmdResponse holds the explanation. On a failed send CmdResponse keeps the command line
        /// with a null ReturnValue.
        /// </summary>
        internal bool ProcessConsoleCommand(ArrayList tokenCollection, String strCommandLine)
        {
            try
            {

                // All five tables are filled by RetrieveAllMessageLists. Before a successful
                // Connect, every command is therefore refused with this message.
                if (objCommandCollection.CommandList.Count == 0 ||
                    objDatalogTaskCollection.TaskList.Count == 0 ||
                    objSymbolCollection.GetSymbolsCount() == 0 ||
                    objParameterCollection.GetParametersCount() == 0 ||
                    objParameterCollection.ParameterSubElementList.Count == 0)
                {
                    objCommandCollection.CmdResponse.CommandLine = new string(strCommandLine.ToCharArray());
                    objCommandCollection.CmdResponse.SyntaxError = true;
                    objCommandCollection.CmdResponse.ReturnValueType = (byte)ReturnType.CHAR_PTR;
                    objCommandCollection.CmdResponse.ReturnValue = "One of Command,Symbol,Parameter and Datalogtask Lists are Empty";
                    return false;
                }
                if (CheckForSyntax(tokenCollection, strCommandLine))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a null table after Deinitialize, produces the same reply
                // text as the empty-table case.
                ErrorHandler.LogError(ex);
                objCommandCollection.CmdResponse.CommandLine = new string(strCommandLine.ToCharArray());
                objCommandCollection.CmdResponse.SyntaxError = true;
                objCommandCollection.CmdResponse.ReturnValueType = (byte)ReturnType.CHAR_PTR;
                objCommandCollection.CmdResponse.ReturnValue = "One of Command,Symbol,Parameter and Datalogtask Lists are Empty";

                return false;
            }
            return false;
        }

        /// <summary>
        /// Downloads every device table in a fixed order and stops at the first step that does not
        /// return SUCCESS, returning that code. Tables fetched before the failing step keep their
        /// data; later ones stay cleared or as they were. An exception is logged and turned into
        /// FAILURE.
        /// </summary>
        private Result RetrieveAllMessageLists()
        {
            Result result = Result.SUCCESS;
            
            try
            {
                // Clearing first makes the cursors, which come from a count or the last entry's
                // index, start at 0, so each table is fetched from its beginning.
                objParameterCollection.Clear();
                objSymbolCollection.Clear();
                lstParameterSignalGroups.Clear();
                objParamNSymbolEnumValueNamesCollection.Clear();
                objParameterCollection.ParameterSubElementList.Clear();
                objLanguageSupportHandler.LanguagesList.Clear();
                objLanguageSupportHandler.LanguageSupportedListTypes.Clear();
                #region Language Information retrieval
                // The language lists come first. Every description and enum string request after
                // this sends CurrentLanguage.
                result = GetLanguageSupportList();
                if (result != Result.SUCCESS)
                {
                    return result;
                }
                result = GetLanguageDescriptionList();
                if (result != Result.SUCCESS)
                {
                    return result;
                }
                result = GetDescriptionString((int)DescriptionListID.DESC_ID_LIST_OF_LANGUAGE_ID,0, 0);
                if (result != Result.SUCCESS)
                {
                    return result;
                }
                #endregion

                #region defining device related messages
                // True when the unit named no categories above; then every symbol and parameter
                // goes into this one default group.
                if (lstParameterSignalGroups.Count == 0)
                {
                    objPacketDataProcessor.CreateDefaultParameterSymbolGroup();
                }
                #endregion

                #region Symbol related messages

                // Fetched after the group check above.
                result = GetSymbolList();
                if (result != Result.SUCCESS)
                {
                    return result;
                }
                #endregion

                #region Version information related messages
                result = GetVersionInfo();
                if (result != Result.SUCCESS)
                {
                    return result;
                }
                #endregion

                #region Event Log Related messages

                // Emptying the list makes GetEventIDList send start position 0.
                objEventCollection.EventIDList.Clear();//Call  GetEventIDList for new device initialization.
                result = GetEventIDList();
                if (result != Result.SUCCESS)
                {
                    return result;
                }
                
                #endregion

                #region  Parameters related messages
                result = GetParameterList();
                if (result != Result.SUCCESS)
                {
                    return result;
                }

                #region Parameter sub element list

                result = GetParameterSubElementList();
                if (result != Result.SUCCESS)
                {
                    return result;
                }

                #region Get Parameter Value

                // Asks for each parameter's current value by name. GetParameter's result is
                // ignored, so a parameter that gives no reply does not stop initialization. Each
                // call takes dataLock and checks IsConnected itself.
                for (int indx = 0; indx < objParameterCollection.Count; indx++)
                {
                    Parameter param = null;

                    param = objParameterCollection.GetParameterObject(indx);

                    if (param != null)
                    {
                        string paramName = param.Name;
                        GetParameter(paramName);                       
                    }
                }

                #endregion


                result = GetParameterNSymbolEnumStrings(0, 0); //USLTraw,REFraw can be 0,or 1 as it doesn't make sense.
                if (result != Result.SUCCESS)
                {
                    return result;
                }               


                #endregion

                #region Unit
                // Cleared just before its own download, so GetUnitList sends cursor 0.
                lstUnit.Clear();

                result = GetUnitList();
                if (result != Result.SUCCESS)
                {
                    return result;
                }
                #endregion


                #endregion

                #region Console Command Table

                // Emptying the table makes GetConsoleCommandList send cursor 0.
                objCommandCollection.CommandList.Clear();//Call get Console Commands for new device initialization.
                result = GetConsoleCommandList();
                if (result != Result.SUCCESS)
                {
                    return result;
                }

                #endregion
               

                #region Datalog Task table

                objDatalogTaskCollection.TaskList.Clear();//Call GetDatalog Task for new device initialization. 
                result = GetDatalogTaskList();
                if (result != Result.SUCCESS)
                {
                    return result;
                }
                #endregion

                #region Getting rest of the descriptor strings
                result = GetDescriptionString((int)DescriptionListID.DESC_ID_LIST_OF_COM_ERR_CODE, 0,0);
                if (result != Result.SUCCESS)
                {
                    return result;
                }


                result = GetDescriptionString((int)DescriptionListID.DESC_ID_LIST_OF_SYMBOL_ENUM, 0, 0);
                if (result != Result.SUCCESS)
                {
                    return result;
                }


                result = GetDescriptionString((int)DescriptionListID.DESC_ID_LIST_OF_JOB_ID, 0, 0);
                if (result != Result.SUCCESS)
                {
                    return result;
                }
               #endregion

               #region Event Logs

                // The log is emptied on the collection before the latest log is requested.
                objEventCollection.ClearLog();//Call GetEventLog for new device initialization. 
                result = GetEventLog();
                if (result != Result.SUCCESS)
                {
                    return result;
                }


               #endregion


            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex); 
                result = Result.FAILURE;
            }


            return result;
        }

        /// <summary>
        /// Asks for event IDs starting after the last one held. With no entries the start is 0;
        /// with a last entry of Index 41 it is 42. The cast to short wraps past 32767. This method
        /// takes no lock itself.
        /// </summary>
        internal Result GetEventIDList()
        {
            Result result = Result.SUCCESS;
            Int32 packetLength = 0;

            List<Argument> argumentDefinitions = new List<Argument>();


            Argument awStartPostion = new Argument();
            awStartPostion.cDataType = (ushort)CDataType.INT16;
            if (objEventCollection.EventIDList.Count == 0)
            {
                awStartPostion.Data = (short)0;//The information about all events will be downloaded if 0 is passed in start position.
            }
            else
            {
                awStartPostion.Data = (short)(objEventCollection.EventIDList[objEventCollection.EventIDList.Count - 1].Index + 1);
            }
            argumentDefinitions.Add(awStartPostion);

            Packet packetPacketSend = new Packet();
            Byte[] pSendPacketBuf = packetPacketSend.PacketBuffer;
            objPacketDataProcessor.CreatePacket(ref pSendPacketBuf, (UInt16)MessageID.EVENT_ID_LIST_REQUEST, argumentDefinitions, out packetLength);
            result = SendPacket(pSendPacketBuf);

            if (result == Result.SUCCESS)
            {
                UInt32 dwTotalBytesRead = 0;                
                result = objUSBCommHandler.ReadBulkInEndPoint2(ref blkDataEndPoint2._byteArray, Convert.ToUInt32(blkDataEndPoint2._byteArray.Length), ref dwTotalBytesRead);
                if (result == Result.SUCCESS)
                {
                    // The decoded reply is not inspected here. The result only reflects the send
                    // and the read.
                    objPacketDataProcessor.InterpretPacket(blkDataEndPoint2._byteArray, (int)dwTotalBytesRead);

                }
            }
            return result;
        }

        /// <summary>
        /// Uses the current symbol count as the cursor, not a last index. After clearing it is 0;
        /// with 25 symbols held it would be 25.
        /// </summary>
        internal Result GetSymbolList()
        {
            Result result = Result.SUCCESS;
            Int32 packetLength = 0;

            List<Argument> argumentDefinitions = new List<Argument>();


            Argument awNumOfSymbols = new Argument();
            awNumOfSymbols.cDataType = (ushort)CDataType.INT16;
            awNumOfSymbols.Data = (short)objSymbolCollection.Count;
            argumentDefinitions.Add(awNumOfSymbols);

            Packet packetPacketSend = new Packet();
            Byte[] pSendPacketBuf = packetPacketSend.PacketBuffer;
            objPacketDataProcessor.CreatePacket(ref pSendPacketBuf, (UInt16)MessageID.SYMBOL_LIST_REQ, argumentDefinitions, out packetLength);

            result = SendPacket(pSendPacketBuf);
            if (result == Result.SUCCESS)
            {
                UInt32 dwTotalBytesRead = 0;

                result = objUSBCommHandler.ReadBulkInEndPoint2(ref blkDataEndPoint2._byteArray, Convert.ToUInt32(blkDataEndPoint2._byteArray.Length), ref dwTotalBytesRead);
                if (result == Result.SUCCESS)
                {
                    objPacketDataProcessor.InterpretPacket(blkDataEndPoint2._byteArray, (int)dwTotalBytesRead);
                }
            }

            return result;

        }
        /// <summary>
        /// Resumes after the last unit held. An empty list sends 0; a last unit with Index 7 sends
        /// 8.
        /// </summary>
        internal Result GetUnitList()
        {
            Result result = Result.SUCCESS;
            Int32 packetLength = 0;

            List<Argument> argumentDefinitions = new List<Argument>();


            Argument awStartPostion = new Argument();
            awStartPostion.cDataType = (ushort)CDataType.INT16;
            if (lstUnit.Count == 0)
            {
                awStartPostion.Data = (short)0;//The information about all units will be downloaded if 0 is passed in start position.
            }
            else
            {
                awStartPostion.Data = (short)(lstUnit[lstUnit.Count - 1].Index + 1);
            }
            argumentDefinitions.Add(awStartPostion);

            Packet packetPacketSend = new Packet();
            Byte[] pSendPacketBuf = packetPacketSend.PacketBuffer;
            objPacketDataProcessor.CreatePacket(ref pSendPacketBuf, (UInt16)MessageID.UNIT_LIST_REQ, argumentDefinitions, out packetLength);
            result = SendPacket(pSendPacketBuf);
            if (result == Result.SUCCESS)
            {
                UInt32 dwTotalBytesRead = 0;

                result = objUSBCommHandler.ReadBulkInEndPoint2(ref blkDataEndPoint2._byteArray, Convert.ToUInt32(blkDataEndPoint2._byteArray.Length), ref dwTotalBytesRead);
                if (result == Result.SUCCESS)
                {
                    objPacketDataProcessor.InterpretPacket(blkDataEndPoint2._byteArray, (int)dwTotalBytesRead);

                }
            }
            return result;
        }

        /// <summary>
        /// No arguments; the message id alone forms the request.
        /// </summary>
        private Result GetLanguageDescriptionList()
        {
            Result result = Result.SUCCESS;
            Packet packetPacketSend = new Packet();
            Byte[] pSendPacketBuf = packetPacketSend.PacketBuffer;
            Int32 packetLength = 0;
            objPacketDataProcessor.CreatePacket(ref pSendPacketBuf, (UInt16)MessageID.DESCRIPTION_LISTS_REQ, null, out packetLength);
            result = SendPacket(pSendPacketBuf);
            if (result == Result.SUCCESS)
            {
                UInt32 dwTotalBytesRead = 0;

                result = objUSBCommHandler.ReadBulkInEndPoint2(ref blkDataEndPoint2._byteArray, Convert.ToUInt32(blkDataEndPoint2._byteArray.Length), ref dwTotalBytesRead);
                if (result == Result.SUCCESS)
                {
                    objPacketDataProcessor.InterpretPacket(blkDataEndPoint2._byteArray, (int)dwTotalBytesRead);

                }
            }
            return result;
        }

        /// <summary>
        /// No arguments. RetrieveAllMessageLists sends this before any other request after the
        /// flush.
        /// </summary>
        private Result GetLanguageSupportList()
        {
            Result result = Result.SUCCESS;
            Packet packetPacketSend = new Packet();
            Byte[] pSendPacketBuf = packetPacketSend.PacketBuffer;
            Int32 packetLength = 0;
            objPacketDataProcessor.CreatePacket(ref pSendPacketBuf, (UInt16)MessageID.LANGUAGE_SUPPORT_REQ, null, out packetLength);
            result = SendPacket(pSendPacketBuf);
            if (result == Result.SUCCESS)
            {
                UInt32 dwTotalBytesRead = 0;

                result = objUSBCommHandler.ReadBulkInEndPoint2(ref blkDataEndPoint2._byteArray, Convert.ToUInt32(blkDataEndPoint2._byteArray.Length), ref dwTotalBytesRead);
                if (result == Result.SUCCESS)
                {
                    objPacketDataProcessor.InterpretPacket(blkDataEndPoint2._byteArray, (int)dwTotalBytesRead);

                }
            }
            return result;
        }

        /// <summary>
        /// Sends four arguments in this order: list id, index and sequence number as INT16, then
        /// CurrentLanguage as a string. RetrieveAllMessageLists passes 0 for both index and
        /// sequence number on every call.
        /// </summary>
        internal Result GetDescriptionString(int DescriptionListId,int index, int descStringSeqNr)
        {
            Result result = Result.SUCCESS;
            Int32 packetLength = 0;

            List<Argument> argumentDefinitions = new List<Argument>();


            Argument awDescriptionStrID = new Argument();
            awDescriptionStrID.cDataType = (ushort)CDataType.INT16;
            awDescriptionStrID.Data = (short)DescriptionListId;
            argumentDefinitions.Add(awDescriptionStrID);

            Argument awDescriptionId = new Argument();
            awDescriptionId.cDataType = (ushort)CDataType.INT16;
            awDescriptionId.Data = (short)index;
            argumentDefinitions.Add(awDescriptionId);

            Argument awPartindex = new Argument();
            awPartindex.cDataType = (ushort)CDataType.INT16;
            awPartindex.Data = (short)descStringSeqNr;
            argumentDefinitions.Add(awPartindex);

            Argument awLanguageID = new Argument();
            awLanguageID.cDataType = (ushort)CDataType.CHAR_PTR;
            awLanguageID.Data = objLanguageSupportHandler.CurrentLanguage;
            argumentDefinitions.Add(awLanguageID);
            

            Packet packetPacketSend = new Packet();
            Byte[] pSendPacketBuf = packetPacketSend.PacketBuffer;
            objPacketDataProcessor.CreatePacket(ref pSendPacketBuf, (UInt16)MessageID.DESCRIPTION_STRING_REQ, argumentDefinitions, out packetLength);

            result = SendPacket(pSendPacketBuf);
            if (result == Result.SUCCESS)
            {
                UInt32 dwTotalBytesRead = 0;

                result = objUSBCommHandler.ReadBulkInEndPoint2(ref blkDataEndPoint2._byteArray, Convert.ToUInt32(blkDataEndPoint2._byteArray.Length), ref dwTotalBytesRead);
                if (result == Result.SUCCESS)
                {
                    objPacketDataProcessor.InterpretPacket(blkDataEndPoint2._byteArray, (int)dwTotalBytesRead);

                }
            }
            return result;
        }

        /// <summary>
        /// The cursor is the last task's TaskIndex plus 1. An empty list sends 0; a last TaskIndex
        /// of 4 sends 5.
        /// </summary>
        internal Result GetDatalogTaskList()
        {
        	Result result = Result.SUCCESS;
            Int32 packetLength = 0;

            List<Argument> argumentDefinitions = new List<Argument>();


            Argument awDatalogListCursor = new Argument();
            awDatalogListCursor.cDataType = (ushort)CDataType.INT16;
           
            if (objDatalogTaskCollection.TaskList.Count == 0)
            {
                awDatalogListCursor.Data = (short)0;
            }
            else
            {
                awDatalogListCursor.Data = (short)(objDatalogTaskCollection.TaskList[objDatalogTaskCollection.TaskList.Count - 1].TaskIndex+1);
            }
            argumentDefinitions.Add(awDatalogListCursor);

            Packet packetPacketSend = new Packet();
            Byte[] pSendPacketBuf = packetPacketSend.PacketBuffer;
            objPacketDataProcessor.CreatePacket(ref pSendPacketBuf, (UInt16)MessageID.DATALOG_TASK_LIST_REQUEST, argumentDefinitions, out packetLength);

            result = SendPacket(pSendPacketBuf);
            if (result == Result.SUCCESS)
            {
                UInt32 dwTotalBytesRead = 0;

                result = objUSBCommHandler.ReadBulkInEndPoint2(ref blkDataEndPoint2._byteArray, Convert.ToUInt32(blkDataEndPoint2._byteArray.Length), ref dwTotalBytesRead);
                if (result == Result.SUCCESS)
                {
                    objPacketDataProcessor.InterpretPacket(blkDataEndPoint2._byteArray, (int)dwTotalBytesRead);
                }
            }
            return result;
        }
        /// <summary>
        /// The cursor is the last command's Index plus 1, or 0 for an empty table.
        /// </summary>
        internal Result GetConsoleCommandList()
        {
            Result result = Result.SUCCESS;
            Int32 packetLength = 0;

            List<Argument> argumentDefinitions = new List<Argument>();


            Argument awConsoleCommandCursor = new Argument();
            awConsoleCommandCursor.cDataType = (ushort)CDataType.INT16;
            if (objCommandCollection.CommandList.Count == 0)
            {
                awConsoleCommandCursor.Data = (short)0;
            }
            else
            {
                awConsoleCommandCursor.Data = (short)(objCommandCollection.CommandList[objCommandCollection.CommandList.Count - 1].Index+1);
            }
            argumentDefinitions.Add(awConsoleCommandCursor);

            Packet packetPacketSend = new Packet();
            Byte[] pSendPacketBuf = packetPacketSend.PacketBuffer;
            objPacketDataProcessor.CreatePacket(ref pSendPacketBuf, (UInt16)MessageID.CONSOLE_COMMAND_LIST_REQUEST, argumentDefinitions, out packetLength);

            result = SendPacket(pSendPacketBuf);
            if (result == Result.SUCCESS)
            {
                UInt32 dwTotalBytesRead = 0;

                result = objUSBCommHandler.ReadBulkInEndPoint2(ref blkDataEndPoint2._byteArray, Convert.ToUInt32(blkDataEndPoint2._byteArray.Length), ref dwTotalBytesRead);

                if (result == Result.SUCCESS)
                {                    
                    objPacketDataProcessor.InterpretPacket(blkDataEndPoint2._byteArray, (int)dwTotalBytesRead);

                }
            }
            return result;
        }

        /// <summary>
        /// Uses the current parameter count as the cursor: 0 right after clearing.
        /// </summary>
        internal Result GetParameterList()
        {
            Result result = Result.SUCCESS;
            Int32 packetLength = 0;

            List<Argument> argumentDefinitions = new List<Argument>();


            Argument awParameterNumCursor = new Argument();
            awParameterNumCursor.cDataType = (ushort)CDataType.INT16;
            awParameterNumCursor.Data = (short)objParameterCollection.Count;
            argumentDefinitions.Add(awParameterNumCursor);

            Packet packetPacketSend = new Packet();
            Byte[] pSendPacketBuf = packetPacketSend.PacketBuffer;
            objPacketDataProcessor.CreatePacket(ref pSendPacketBuf, (UInt16)MessageID.PARAMETER_LIST_REQ, argumentDefinitions, out packetLength);


            result = SendPacket(pSendPacketBuf);

            if (result == Result.SUCCESS)
            {
                UInt32 dwTotalBytesRead = 0;

                result = objUSBCommHandler.ReadBulkInEndPoint2(ref blkDataEndPoint2._byteArray, Convert.ToUInt32(blkDataEndPoint2._byteArray.Length), ref dwTotalBytesRead);
                if (result == Result.SUCCESS)
                {
                    objPacketDataProcessor.InterpretPacket(blkDataEndPoint2._byteArray, (int)dwTotalBytesRead);

                }
            }
            return result;
        }

        /// <summary>
        /// The cursor is the last sub-element's Index plus 1, or 0 when the shared sub-element list
        /// is empty.
        /// </summary>
        internal Result GetParameterSubElementList()
        {
            Result result = Result.SUCCESS;
            Int32 packetLength = 0;

            List<Argument> argumentDefinitions = new List<Argument>();


            Argument awParameterSubElemetsNumCursor = new Argument();
            awParameterSubElemetsNumCursor.cDataType = (ushort)CDataType.INT16;
            if (objParameterCollection.ParameterSubElementList.Count == 0)
            {
                awParameterSubElemetsNumCursor.Data = (short )0;
            }
            else
            {
                awParameterSubElemetsNumCursor.Data = (short)(objParameterCollection.ParameterSubElementList[objParameterCollection.ParameterSubElementList.Count - 1].Index + 1);
            }

            argumentDefinitions.Add(awParameterSubElemetsNumCursor);

            Packet packetPacketSend = new Packet();
            Byte[] pSendPacketBuf = packetPacketSend.PacketBuffer;

            objPacketDataProcessor.CreatePacket(ref pSendPacketBuf, (UInt16)MessageID.PARAMETER_SUB_ELEMENT_LIST_REQ, argumentDefinitions, out packetLength);
            result = SendPacket(pSendPacketBuf);
            if (result == Result.SUCCESS)
            {
                UInt32 dwTotalBytesRead = 0;

                result = objUSBCommHandler.ReadBulkInEndPoint2(ref blkDataEndPoint2._byteArray, Convert.ToUInt32(blkDataEndPoint2._byteArray.Length), ref dwTotalBytesRead);
                if (result == Result.SUCCESS)
                {
                    objPacketDataProcessor.InterpretPacket(blkDataEndPoint2._byteArray, (int)dwTotalBytesRead);

                }
            }
            return result;
        }

        /// <summary>
        /// Sends the C type index and the enum string index, followed by CurrentLanguage.
        /// Initialization calls it once with 0 and 0.
        /// </summary>
        internal Result GetParameterNSymbolEnumStrings(Int16 cTypeIndex, int enumStringIndex)
        {
            Array cTypesArray = Enum.GetValues(typeof(CDataType));

            Result result = Result.SUCCESS;
            Int32 packetLength = 0;

            List<Argument> argumentDefinitions = new List<Argument>();


            Argument awCtypeIndex = new Argument();
            awCtypeIndex.cDataType = (ushort)CDataType.INT16;
            awCtypeIndex.Data = cTypeIndex;
            argumentDefinitions.Add(awCtypeIndex);

            Argument awEnumStrIndex = new Argument();
            awEnumStrIndex.cDataType = (ushort)CDataType.INT16;
            awEnumStrIndex.Data = enumStringIndex;
            argumentDefinitions.Add(awEnumStrIndex);

            Argument awLanguageID = new Argument();
            awLanguageID.cDataType = (ushort)CDataType.CHAR_PTR;
            awLanguageID.Data = objLanguageSupportHandler.CurrentLanguage;
            argumentDefinitions.Add(awLanguageID);
            

            Packet packetPacketSend = new Packet();
            Byte[] pSendPacketBuf = packetPacketSend.PacketBuffer;
            
            objPacketDataProcessor.CreatePacket(ref pSendPacketBuf, (UInt16)MessageID.ENUMTYPES_LIST_REQ, argumentDefinitions, out packetLength);
            result = SendPacket(pSendPacketBuf);
            if (result == Result.SUCCESS)
            {
                UInt32 dwTotalBytesRead = 0;

                result = objUSBCommHandler.ReadBulkInEndPoint2(ref blkDataEndPoint2._byteArray, Convert.ToUInt32(blkDataEndPoint2._byteArray.Length), ref dwTotalBytesRead);
                if (result == Result.SUCCESS)
                {
                    objPacketDataProcessor.InterpretPacket(blkDataEndPoint2._byteArray, (int)dwTotalBytesRead);

                }
            }
            return result;
        }

        /// <summary>
        /// Parses a string into a value of the given C data type.
        /// </summary>
        /// <param name="strData"></param>
        /// <param name="CType"></param>
        /// <returns></returns>
        private object ParseStringForData(String strData, ushort CType)
        {
            // Parse failures of any kind are caught and turned into null.
            // ValidateArgumentsAndSendCommand reports that null as an invalid argument. For
            // example, '300' for UINT8 overflows a byte and gives null.
            try
            {
                switch (CType)
                {

                    
                    // All three of these types parse as byte, so only 0 to 255 are accepted.
                    case (ushort)CDataType.INT8:
                    case (ushort)CDataType.UINT8:
                    case (ushort)CDataType.CTYPE_EVENT_8:
                        return byte.Parse(strData);

                    case (ushort)CDataType.INT16:
                         return short.Parse(strData);                        

                    case (ushort)CDataType.UINT16:
                         return ushort.Parse(strData);

                    case (ushort)CDataType.UINT32:
                        return uint.Parse(strData);

                    // These 32-bit kinds all parse as a signed int.
                    case (ushort)CDataType.INT32:
                    case (ushort)CDataType.CTYPE_EVENT_32:
                    case (ushort)CDataType.CTYPE_BITFIELD_32:
                    case (ushort)CDataType.VTYPE_ENUM_32:
                    case (ushort)CDataType.VTYPE_SUBSTRING_32:
                    case (ushort)CDataType.VTYPE_LANG_STRING:
                    case (ushort)CDataType.VTYPE_STATES_MASK_32:
                    case (ushort)CDataType.CTYPE_DISPLAY_32:
                        return int.Parse(strData);

                    // float.Parse uses the current culture's number format, including its decimal
                    // separator.
                    case (ushort)CDataType.FLOAT32:                        
                        return float.Parse(strData);

                    // Strings and any type not listed pass through unchanged, so they never fail
                    // to parse.
                    case (ushort)CDataType.CHAR_PTR:
                        {
                            return strData;
                           
                        }
                    default:
                        {
                            return strData;
                          
                        }
                }

            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex); 
                return null;
            }
        }

        private bool CheckForSyntax(ArrayList tokenCollection, String strCommandLine)
        {
            Int32 commandIndex = -1;

            TokenInfo command;

            try
            {
                  // An empty token collection throws here and ends in the 'Error in Syntax' reply
                  // below.
                  command = (TokenInfo)tokenCollection[0];
                  string strCommand = command.token.ToUpper();
                  // Matching is case-insensitive: 'dls' and 'DLS' both find a command whose string
                  // upper-cases to 'DLS'. The position found in CommandList is what gets sent as
                  // the command id.
                  commandIndex = objCommandCollection.CommandList.FindIndex(consoleCommand => consoleCommand.CommandString.ToUpper() == strCommand);
              
                  // CommandLine and ReturnValue are set before any check, so CmdResponse always
                  // describes the latest line.
                  objCommandCollection.CmdResponse.CommandLine = new String(strCommandLine.ToCharArray());                
                  objCommandCollection.CmdResponse.ReturnValue = null;

                if (commandIndex >= 0)
                {
                    // Recorded before anything is sent, even when the argument count check below
                    // fails.
                    objCommandCollection.CmdUnderProgress = objCommandCollection.CommandList[commandIndex];
                    int numOfArgs = objCommandCollection.CommandList[commandIndex].NumArguments;

                    // Example: for a command with 2 arguments, 'set 1 5' gives 3 tokens and 3 - 1
                    // = 2, so it passes. 'set 1' gives 1 and is refused.
                    if ((tokenCollection.Count - 1) != numOfArgs)//Excluding command itself from the counting..
                    {
                        objCommandCollection.CmdResponse.SyntaxError = true;
                        objCommandCollection.CmdResponse.ReturnValueType = (byte)ReturnType.CHAR_PTR;
                        objCommandCollection.CmdResponse.ReturnValue = "Mismatch in the number of arguments typed";
                        return false;


                    }
                    else if (numOfArgs > 0)
                    {
                        if (ValidateArgumentsAndSendCommand(tokenCollection, commandIndex))
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }

                    else
                    {
                        // A command without arguments goes out with only its command index as an
                        // INT16.
                        Int32 packetLength = 0;

                        Packet packetPacketSend = new Packet();
                        Byte[] pSendPacketBuf = packetPacketSend.PacketBuffer;

                        List<Argument> argumentDefinitions = new List<Argument>();

                        Argument consoleCordID = new Argument();
                        consoleCordID.cDataType = (ushort)CDataType.INT16;
                        consoleCordID.Data = (short)commandIndex;
                        argumentDefinitions.Add(consoleCordID);



                        objPacketDataProcessor.CreatePacket(ref pSendPacketBuf, (UInt16)MessageID.CONSOLE_COMMAND, argumentDefinitions, out packetLength);

                        if (SendPacket(pSendPacketBuf) == Result.SUCCESS)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }

                    }
                }
                else
                {
                    objCommandCollection.CmdResponse.SyntaxError = true;
                    objCommandCollection.CmdResponse.ReturnValueType = (byte)ReturnType.CHAR_PTR;
                    // Splitting with an empty separator array splits on white space. For 'foo 1 2'
                    // the reply text is Command "FOO" not found.
                    objCommandCollection.CmdResponse.ReturnValue = String.Format("Command \"{0}\" not found", strCommandLine.Split("".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)[0].ToUpper());
                    return false;
                }

            }
            catch (Exception ex)
            {
                // Any exception, including a token that is not a TokenInfo, is logged and reported
                // as a syntax error.
                ErrorHandler.LogError(ex); 
                objCommandCollection.CmdResponse.SyntaxError = true;
                objCommandCollection.CmdResponse.ReturnValueType = (byte)ReturnType.CHAR_PTR;
                objCommandCollection.CmdResponse.ReturnValue = "Error in Syntax";
                return false;
            }

        }

        /// <summary>
        /// Parses each argument token with the C type that the command table gives it and sends
        /// the command as [command index][arguments]. A token that does not parse fills
        /// CmdResponse with a syntax error and nothing is sent.
        /// </summary>
        private bool ValidateArgumentsAndSendCommand(ArrayList tokenCollection, int commandIndex)
        {
            ConsoleCommand command = objCommandCollection.CommandList[commandIndex];
            List<Argument> argumentDefinitions = new List<Argument>();

            Argument consoleCordID = new Argument();
            consoleCordID.cDataType = (ushort)CDataType.INT16;
            consoleCordID.Data = (short)commandIndex;
            argumentDefinitions.Add(consoleCordID);

            for (int i = 0; i < command.NumArguments; i++)
            {
                // Token 0 is the command itself, so argument i is token i + 1. CheckForSyntax has
                // already made the token count match NumArguments.
                string token = ((TokenInfo)tokenCollection[i + 1]).token;
                Argument argument = new Argument();
                // The C type comes from the command table, not from the token text.
                argument.cDataType = command.ArrayArguments[i];
                argument.Data = ParseStringForData(token, argument.cDataType);
                if (argument.Data == null)
                {
                    objCommandCollection.CmdResponse.SyntaxError = true;
                    objCommandCollection.CmdResponse.ReturnValueType = (byte)ReturnType.CHAR_PTR;
                    objCommandCollection.CmdResponse.ReturnValue = String.Format("Invalid argument \"{0}\"", token);
                    return false;
                }
                argumentDefinitions.Add(argument);
            }

            Int32 packetLength = 0;
            Packet packetPacketSend = new Packet();
            Byte[] pSendPacketBuf = packetPacketSend.PacketBuffer;
            objPacketDataProcessor.CreatePacket(ref pSendPacketBuf, (UInt16)MessageID.CONSOLE_COMMAND, argumentDefinitions, out packetLength);
            // A failed send returns false and leaves CmdResponse as CheckForSyntax set it.
            return SendPacket(pSendPacketBuf) == Result.SUCCESS;
        }

        #endregion

        #region Form all the messages to be send to the device
        /// <summary>
        /// Send only, with no arguments. ExecuteSystemMessageRequest reads the reply.
        /// </summary>
        internal Result SendSystemMsgRequest()
        {
            Packet packetPacketSend = new Packet();
            Byte[] pSendPacketBuf = packetPacketSend.PacketBuffer;
            Int32 packetLength = 0;
            objPacketDataProcessor.CreatePacket(ref pSendPacketBuf, (UInt16)MessageID.SYSTEM_MSG_REQ, null, out packetLength);
            return SendPacket(pSendPacketBuf);

        }

        /// <summary>
        /// Form a send symbol request and call SendPackets to send the packet.
        /// </summary>
        /// <param name="symbolName">The name of the Symbol for which the request is sent.</param>
        /// <returns>Result</returns>
        internal Result SendGetSymbolRequest(String symbolName)
        {
            Result result = Result.FAILURE;
            try
            {                
                // Upper-casing makes the lookup case-insensitive for callers. A null name throws
                // here and is caught, giving FAILURE.
                String upperSymbolName = symbolName.ToUpper();
                Int16 index = objSymbolCollection.GetSymbolIndex(upperSymbolName);
                // A negative index means the symbol is unknown. The method returns FAILURE
                // without sending anything.
                if (index < 0)
                {
                    return result;
                }
                Packet packetPacketSend = new Packet();
                Byte[] pSendPacketBuf = packetPacketSend.PacketBuffer;
                Int32 packetLength = 0;
                List<Argument> argumentDefinitions = new List<Argument>();

                Argument awSymbolId = new Argument();
                awSymbolId.cDataType = (ushort)CDataType.INT16;
                awSymbolId.Data = (short)index;
                argumentDefinitions.Add(awSymbolId);

                objPacketDataProcessor.CreatePacket(ref pSendPacketBuf, (UInt16)MessageID.GET_SYMOBL_REQ, argumentDefinitions, out packetLength);
                result = SendPacket(pSendPacketBuf);
            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex); 
            }
            return result;
        }



        /// <summary>
        /// Form a SendGetParameter request and call SendPackets to send the packet.
        /// </summary>
        /// <param name="name">Parameter name for which the request is sent.</param>
        /// <returns>Result</returns>
        internal Result SendGetParameterRequest(String name)
        {
            Result result = Result.FAILURE;
            try
            {
                // Lookup is by upper-cased name. An unknown parameter gives FAILURE and nothing
                // is sent.
                String paramName = name.ToUpper();

                Parameter pTemp = objParameterCollection.GetParameterObject(paramName);
                if (pTemp == null)
                {
                    return result;
                }
                // The id sent is the parameter's own Index, not its position in the collection.
                short index = pTemp.Index;
                Packet packetPacketSend = new Packet();
                Byte[] pSendPacketBuf = packetPacketSend.PacketBuffer;
                Int32 packetLength = 0;
                List<Argument> argumentDentitions = new List<Argument>();

                Argument awParameterId = new Argument();
                awParameterId.cDataType = (ushort)CDataType.INT16;
                awParameterId.Data = index;
                argumentDentitions.Add(awParameterId);




                objPacketDataProcessor.CreatePacket(ref pSendPacketBuf, (UInt16)MessageID.GET_PARAMETER_REQ, argumentDentitions, out packetLength);
                result = SendPacket(pSendPacketBuf);
            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex); 
            }
            return result;
        }

        /// <summary>
        /// Form a SendSetParameter request and call SendPackets to send the packet.
        /// </summary>
        /// <param name="name">Parameter name for which the request is sent.</param>
        /// <param name="values">New values of the parameter subelements.</param>
        /// <returns>Result</returns>
        internal Result SendSetParameterRequest(String name, Object[] values)
        {
            Result result = Result.FAILURE;
            try
            {
                String paramName = name.ToUpper();
                Parameter pTemp = objParameterCollection.GetParameterObject(paramName);

                if (pTemp == null)
                {
                    return result;
                }
                // Every value argument is sent with the parameter's C type.
                UInt16 theCType = (UInt16)pTemp.CType;
                short index = pTemp.Index;


                Packet packetPacketSend = new Packet();
                Byte[] pSendPacketBuf = packetPacketSend.PacketBuffer;
                Int32 packetLength = 0;
                List<Argument> argumentDefinitions = new List<Argument>();

                Argument awParameterId = new Argument();
                awParameterId.cDataType = (ushort)CDataType.INT16;
                awParameterId.Data = index;
                argumentDefinitions.Add(awParameterId);

                // One value is sent per entry in the sub-element list. If values is shorter, the
                // index exception is caught and FAILURE is returned without sending.
                for (int i = 0; i < objParameterCollection.ParameterSubElementList.Count; i++)
                {
                    Argument awParameterValue = new Argument();
                    // The value count comes from the collection-wide sub-element list. With three
                    // sub-elements the packet carries the id plus three four-byte values, four
                    // arguments in all.
                    awParameterValue.cDataType = theCType;

                    awParameterValue.Data = values[i];

                    awParameterValue.boolFourBytesWidth = true;
                    argumentDefinitions.Add(awParameterValue);

                }

                objPacketDataProcessor.CreatePacket(ref pSendPacketBuf, (UInt16)MessageID.SET_PARAMETER_REQ, argumentDefinitions, out packetLength);
                result = SendPacket(pSendPacketBuf);
            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex);
            }
            return result;
        }
        
        private Result GetVersionInfo()
        {
            Result result = Result.FAILURE;

            try
            {
                Int32 packetLength = 0;

                Packet packetPacketSend = new Packet();
                Byte[] pSendPacketBuf = packetPacketSend.PacketBuffer;
                objPacketDataProcessor.CreatePacket(ref pSendPacketBuf, (UInt16)MessageID.VERSION_REQUEST, null, out packetLength);

                result = SendPacket(pSendPacketBuf);
                if (result == Result.SUCCESS)
                {
                    UInt32 dwTotalBytesRead = 0;

                    result = objUSBCommHandler.ReadBulkInEndPoint2(ref blkDataEndPoint2._byteArray, Convert.ToUInt32(blkDataEndPoint2._byteArray.Length), ref dwTotalBytesRead);
                    //If detecting the application device after the bootloader, there might not be a response to the first version 
                    //request.  Send it again in this case.

                    if (result == Result.FAILURE)
                    {
                        // On a failed first read, the version request is sent again using the
                        // same buffer and length variables, then read once. A second failure is
                        // returned as is.
                        objPacketDataProcessor.CreatePacket(ref pSendPacketBuf, (UInt16)MessageID.VERSION_REQUEST, null, out packetLength);

                        result = SendPacket(pSendPacketBuf);
                        if (result != Result.SUCCESS)
                        {
                            return result;
                        }
                        result = objUSBCommHandler.ReadBulkInEndPoint2(ref blkDataEndPoint2._byteArray, Convert.ToUInt32(blkDataEndPoint2._byteArray.Length), ref dwTotalBytesRead);
                    }

                    // Reached after the first read or after the retry. The retry runs only when
                    // the first read gave FAILURE, so any other error from that read is returned
                    // without resending.
                    if (result == Result.SUCCESS)
                    {                        
                        objPacketDataProcessor.InterpretPacket(blkDataEndPoint2._byteArray, (int)dwTotalBytesRead);
                    }
                }

            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex); 
            }
            return result;
        }

        /// <summary>
        /// This method is used to get the latest event logs from the device.
        /// </summary>
        /// <returns></returns>
        private Result GetEventLog()
        {
            Result result = Result.FAILURE;

            try
            {
                Int32 packetLength = 0;

                Packet packetPacketSend = new Packet();
                Byte[] pSendPacketBuf = packetPacketSend.PacketBuffer;


                List<Argument> argumentDefinitions = new List<Argument>();


                Argument awList = new Argument();
                awList.cDataType = (ushort)CDataType.INT16;
                // EVENT_LOG selects the full log on the shared EVENT_LOG_REQUEST message.
                awList.Data = (short)EventFieldTypes.EVENT_LOG;
                argumentDefinitions.Add(awList);

                objPacketDataProcessor.CreatePacket(ref pSendPacketBuf, (UInt16)MessageID.EVENT_LOG_REQUEST, argumentDefinitions, out packetLength);

                result = SendPacket(pSendPacketBuf);
                if (result == Result.SUCCESS)
                {
                    UInt32 dwTotalBytesRead = 0;

                    result = objUSBCommHandler.ReadBulkInEndPoint2(ref blkDataEndPoint2._byteArray, Convert.ToUInt32(blkDataEndPoint2._byteArray.Length), ref dwTotalBytesRead);

                    if (result == Result.SUCCESS)
                    {   
                        objPacketDataProcessor.InterpretPacket(blkDataEndPoint2._byteArray, (int)dwTotalBytesRead);
                    }
                }


            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex);
            }
            return result;

        }

        /// <summary>
        /// This method is used to send a request for clearing the event logs
        /// </summary>
        /// <returns></returns>
        internal Result SendClearEventLogRequest()
        {
            // Send only. ClearEventLog reads the reply and checks it.
            Result result = Result.FAILURE;

            try
            {
                Int32 packetLength = 0;

                Packet packetPacketSend = new Packet();
                Byte[] pSendPacketBuf = packetPacketSend.PacketBuffer;


                List<Argument> argumentDefinitions = new List<Argument>();


                Argument awList = new Argument();
                awList.cDataType = (ushort)CDataType.INT16;
                awList.Data = (short)EventFieldTypes.CLEAR_EVENT_LOG;
                argumentDefinitions.Add(awList);

                objPacketDataProcessor.CreatePacket(ref pSendPacketBuf, (UInt16)MessageID.EVENT_LOG_REQUEST, argumentDefinitions, out packetLength);

                result = SendPacket(pSendPacketBuf);               

            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex);
            }
            return result;

        }

        internal void SendSetSymbolRequest(string name, Object value)
        {

        }
               
        /// <summary>
        /// Send only, with no arguments. GetSoftstarterTime reads the reply.
        /// </summary>
        internal Result SendGetRtcValueRequest()
        {
            Result result = Result.FAILURE;

            try
            {
                Int32 packetLength = 0;

                Packet packetPacketSend = new Packet();
                Byte[] pSendPacketBuf = packetPacketSend.PacketBuffer;
                objPacketDataProcessor.CreatePacket(ref pSendPacketBuf, (UInt16)MessageID.GET_RTC_REQ, null, out packetLength);
                result = SendPacket(pSendPacketBuf);

            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex);
            }
            return result;
        }

        /// <summary>
        /// Send only. SetSoftStarterTime reads the reply.
        /// </summary>
        internal Result SendSetRtcValueRequest(int timestamp)
        {
            Result result = Result.FAILURE;

            try
            {
                Int32 packetLength = 0;

                Packet packetPacketSend = new Packet();
                Byte[] pSendPacketBuf = packetPacketSend.PacketBuffer;
                List<Argument> argumentDefinitions = new List<Argument>();

                Argument awRTCValue = new Argument();
                awRTCValue.cDataType = (ushort)CDataType.INT32;
                awRTCValue.Data = timestamp;
                argumentDefinitions.Add(awRTCValue);

                objPacketDataProcessor.CreatePacket(ref pSendPacketBuf, (UInt16)MessageID.SET_RTC_REQ, argumentDefinitions, out packetLength);

                result = SendPacket(pSendPacketBuf);

            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex);
            }
            return result;
        }

        /// <summary>
        /// This method will be called as part of initiate firmware update packet creation and dispatch.
        /// </summary>
        /// <returns></returns>
        internal Result SendFirmwareUpdateInitiateRequest()
        {
            // Send only, with no arguments. InitiateFirmwareUpdate reads the reply.
            Result result = Result.FAILURE;

            try
            {
                Int32 packetLength = 0;

                Packet packetPacketSend = new Packet();
                Byte[] pSendPacketBuf = packetPacketSend.PacketBuffer;
                objPacketDataProcessor.CreatePacket(ref pSendPacketBuf, (UInt16)MessageID.FIRMWARE_UPDATE_REQUEST, null, out packetLength);                
                result = SendPacket(pSendPacketBuf);

            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex);
            }
            return result;
        }

        private Result SendPacket(byte[] buffer)
        {
            Result returnCode = Result.FAILURE;

            // A null buffer throws instead of returning a code. Callers with a try block log it
            // and keep their FAILURE result.
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer", "buffer argument to SendPacket cannot be null");
            }

            lock (WriteLock)
            {
                // Any write failure is reported as DEVICE_NOT_CONNECTED. Callers treat that code
                // as the signal to raise the device-not-responding handler.
                if (!objUSBCommHandler.WriteBulkOutData(buffer))
                {
                    // Whatever the cause of the failed write, the code returned is
                    // DEVICE_NOT_CONNECTED.
                    returnCode = Result.DEVICE_NOT_CONNECTED;
                }
                else
                {
                    returnCode = Result.SUCCESS;
                }
            }
            return returnCode;
        }
        #endregion

        #endregion

        internal PacketDataProcessor PacketProcessor
        {
            get
            {
                // Exposes the same processor this class builds and decodes packets with.
                return objPacketDataProcessor;
            }
        }
        public List<ParameterSymbolGroup> ParameterSignalGroupsList
        {
            get
            {
                // Returns the live list. It is cleared and refilled at every initialization, so
                // anything a caller adds is lost then.
                return lstParameterSignalGroups;
            }
        }
        public List<Unit> UnitList
        {
            get
            {
                return lstUnit;
            }
            set
            {
                // Replaces the list that GetUnitList resumes from. If set to null, the Clear in
                // RetrieveAllMessageLists throws, and that method turns it into FAILURE.
                lstUnit = value;
            }
        }

        public Common.ConfigHelper DeviceConfigHelper
        {
            set
            {
                objDeviceConfigurationHelper = value;
            }
            get
            {
                return objDeviceConfigurationHelper;
            }
        }

        public EventCollection EventCollection
        {
            get
            {
                // Returns the live collection, which is null after Deinitialize.
                return objEventCollection;
            }
        }

        public EventCollectionPSTX EventCollectionPSTX
        {
            get
            {
                return null;
            }
        }

        public VersionInfo VersionInformation
        {
            get
            {
                // Created with the object and never replaced by this class.
                return objVersionInfo;
            }
        }

        public LanguageSupportHandler LangSupportHandler
        {
            get
            {
                return objLanguageSupportHandler;
            }
        }

        public Action DeviceNotRespondingEventHandler
        {
            get
            {
                // The handler runs while dataLock is held, on whichever thread made the failing
                // request.
                return eventDeviceNotResponding;
            }
            set
            {
                // Assignment replaces any earlier handler; null turns the notification off.
                eventDeviceNotResponding = value;
            }
        }

        public ParameterCollection ParameterCollection
        {
            get
            {
                return objParameterCollection;
            }
        }

        public ParamNSymbolEnumValueNamesCollection ParamNSymbolEnumValueNamesCollection
        {
            get
            {
                return objParamNSymbolEnumValueNamesCollection;
            }
        }

        public DatalogTaskCollection DatalogTaskCollection
        {
            get
            {
                return objDatalogTaskCollection;
            }
        }

        public USBCommunicationHandler USBCommHandler
        {
            get
            {
                // The same handler every request uses. Calls made directly through it do not take
                // WriteLock or dataLock.
                return objUSBCommHandler;
            }
        }

        public SymbolCollection SymbolCollection
        {
            get
            {
                return objSymbolCollection;
            }
        }

        public CommandCollection CommandCollection
        {
            get
            {
                return objCommandCollection;
            }
        }

        public DataLog DataLog
        {
            get
            {
                // Null after Deinitialize.
                return objDataLog;
            }
        }

        public string DeviceName
        {
            get
            {
                // Read from the USB handler on each access.
                return objUSBCommHandler.DeviceName;
            }
        }

        public static SSCommunicationProtocol Instance
        {
            get
            {
                // Unlike GetInstance, this never creates the object. It is null before the first
                // GetInstance call and after Deinitialize.
                return SSCommProtocol;
            }
        }
    }
}
