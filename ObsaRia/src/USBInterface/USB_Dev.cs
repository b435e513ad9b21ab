using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using Common;
using ObsaRia.WinUSBNativeClasses;
using ObsaRia.WindowsDeviceManagementRoutines;
using System.Linq;
using WindowsDeviceManagementRoutines;
using System.Security.Principal;


namespace ObsaRia.USBInterface
{
    /// <summary>
    /// Class to manage basic communication with the attached device(Source Scope) 
    /// </summary>
    class USBCommunication
    {
        /// <summary>
        /// Object for device information for the connected device(Source Scope)
        /// </summary>
        DeviceInfo objDeviceInfo = new DeviceInfo();
        /// <summary>
        /// Object used for communicating with device
        /// </summary>
        DeviceManager objDeviceManager = new DeviceManager();

        private Object pipeLock = new Object();

        bool bConnected = false;

        /// <summary>
        /// Method returning whether the device is connected
        /// </summary>
        internal bool IsConnected()
        {
            return bConnected;
        }

        /// <summary>
        /// Property for getting DeviceManager object
        /// </summary>
        internal DeviceManager DeviceMgr
        {
            get
            {
                if (objDeviceManager == null)
                {
                    throw new ArgumentNullException("Device Manager not created");
                }
                return objDeviceManager;
            }

        }

        /// <summary>
        /// Property for getting DeviceInformation object of the connected source scope device
        /// </summary>
        internal DeviceInfo DevInfo
        {
            get
            {
                if (objDeviceInfo == null)
                {
                    throw new ArgumentNullException("DeviceInfo object not created");
                }
                return objDeviceInfo;
            }
        }

        /// <summary>
        /// Method for opening device file handles, acquiring interface handle to the source scope device
        /// which is used for performing read/write transactions to the device
        /// </summary>
        internal Result SetUPDevice(string device_str)
        {
            // Stays FAILURE unless Intialize passes; ConfigureDevice runs only after a SUCCESS, and its
            // failure turns the whole setup into FAILURE.
            Result procedureResult = Result.FAILURE;
            try
            {
                // Order matters: ConfigureDevice needs the WinUSB interface handle that Intialize
                // stores in DevInfo, so configuring first would find a zero handle and query
                // nothing.
                if ((procedureResult = Intialize(device_str)) == Result.SUCCESS)
                {
                    if (!ConfigureDevice())
                    {
                        procedureResult = Result.FAILURE;
                        return Result.FAILURE;
                    }
                }
            }
            catch (Exception excp)
            {
                procedureResult = Result.FAILURE;
                ErrorHandler.LogError(excp,false);
                return Result.FAILURE;
            }
            return procedureResult;
        }

        /// <summary>
        /// Opens the device path for overlapped I/O, creates the WinUSB interface handle over it
        /// and binds the file handle to the thread pool so overlapped completions arrive on
        /// IOCompletionCallback delegates.
        /// </summary>
        internal Result Intialize(string device_str)
        {
            Result procedureResult = Result.FAILURE;
            try
            {
                this.DevInfo.DevicePath = device_str;

                //Creating a device handle by opening device file using Win32API-CreateFile
                objDeviceInfo.DeviceHandle = FileIO.CreateDeviceFile(DevInfo.DevicePath,
                                                             FileIO.GENERIC_WRITE | FileIO.GENERIC_READ,
                                                             FileIO.FILE_SHARE_READ | FileIO.FILE_SHARE_WRITE,
                                                             IntPtr.Zero,
                                                             FileIO.OPEN_EXISTING,
                                                             FileIO.FILE_FLAG_OVERLAPPED | FileIO.FILE_ATTRIBUTE_NORMAL,
                                                             0);

                //FileIO.CreateDeviceFile is API 
                //PInvoked within this function to create device handle which is used for creating 
                //WinUSB handle used alternatively to make read/write operations
                //If call to CreateDeviceFile returns a NULL handle then return false

                if (DevInfo.DeviceHandle == null)
                {
                    return Result.FAILURE;
                }

                //Create USB Native Interface to WInUSB layer using the device handle created
                //to perform RW operations

                IntPtr WinUsbInterfaceHandle = IntPtr.Zero;

                // WinUsb_Initialize needs a handle opened with FILE_FLAG_OVERLAPPED; the flag
                // passed above is what lets later reads and writes take a NativeOverlapped
                // pointer.
                bool isSuccess = WinUSBNativeInterface.WinUsb_Initialize(objDeviceInfo.DeviceHandle, out WinUsbInterfaceHandle);
                
                // Stored even when the call fails, so DevInfo always holds whatever handle value
                // WinUSB returned.
                DevInfo.WinUsbInterfaceHandle = WinUsbInterfaceHandle;
                
                //Bind callback method created after successful creation of WInUSB Interface
                if (isSuccess && DevInfo.WinUsbInterfaceHandle != IntPtr.Zero)
                {
                    //Bind device handle to stream
                    ThreadPool.BindHandle(objDeviceInfo.DeviceHandle);
                }
                else
                {
                    // Without a WinUSB handle the device handle is never bound to the thread pool,
                    // and no overlapped request can complete through the callbacks.
                    return Result.FAILURE;
                }
                // Reached only after the device handle opened, WinUSB initialized and the handle
                // was bound.
                bConnected = true;
                procedureResult = Result.SUCCESS;
            }
            catch (Exception e)
            {
                ErrorHandler.LogError(e,false);
            }
            return procedureResult;
        }

        ///<summary>
        /// Method to release the WinUSB interface and close the device handle
        /// after aborting pending transfers on all bulk pipes
        ///</summary>
        internal Result Deinitialize()
        {
            // Remains FAILURE when not connected, so calling this twice returns FAILURE the second time
            // with no native calls.
            Result procedureResult = Result.FAILURE;
            try
            {
                // Pipe aborts come first so any read or write blocked in the driver returns before
                // the interface handle is freed under it.
                if (bConnected)
                {
                    //Aborting transfer to unblock call from driver if any
                    WinUSBNativeInterface.WinUsb_AbortPipe(objDeviceInfo.WinUsbInterfaceHandle, (sbyte)objDeviceInfo.BulkInPipe1);
                    WinUSBNativeInterface.WinUsb_AbortPipe(objDeviceInfo.WinUsbInterfaceHandle, (sbyte)objDeviceInfo.BulkInPipe2);
                    WinUSBNativeInterface.WinUsb_AbortPipe(objDeviceInfo.WinUsbInterfaceHandle, (sbyte)objDeviceInfo.BulkOutPipe);

                    // Freed after the aborts and before the file handle closes, since the WinUSB
                    // handle was created over that file handle.
                    bool result = WinUSBNativeInterface.WinUsb_Free(DevInfo.WinUsbInterfaceHandle);
                    // The IsInvalid check is what lets the finally block below run the same close
                    // without acting twice on the same handle.
                    if (DevInfo.DeviceHandle !=null && !DevInfo.DeviceHandle.IsInvalid)
                    {
                        DevInfo.DeviceHandle.Close();
                    }
                    if (result)
                    {
                        bConnected = false;
                    }
                    else
                    {
                        Logger.WriteMessage(LogType.Warning,"WinUsb Free Failed");
                    }
                    // SUCCESS is reported even when WinUsb_Free fails; that case is only logged as a
                    // warning.
                    procedureResult = Result.SUCCESS;
                }

            }
            catch (Exception e)
            {
                ErrorHandler.LogError(e,false);
                procedureResult = Result.FAILURE;
            }
            finally
            {
                // Runs on every path, including exceptions, so the device handle is closed and the
                // connected flag cleared whatever happened above.
                if (DevInfo.DeviceHandle != null && !DevInfo.DeviceHandle.IsInvalid)
                {
                    DevInfo.DeviceHandle.Close();                    
                }
                this.bConnected = false; 
            }

            return procedureResult;

        }


        /// <summary>
        /// Method to configure the device attached to the system
        /// to perform read and write operations from the  device
        /// </summary>
        private bool ConfigureDevice()
        {
            // Result of the last WinUSB query; returned as the configuration result, so it
            // reflects pipe discovery, not the policy calls below.
            bool bQueryResult = false;

            IntPtr pbSpeed = IntPtr.Zero;
            // One-byte buffer: the device speed query returns a single byte value, and
            // cSpeedLength tells WinUSB that length.
            byte[] sSpeed = new byte[1];
            UInt32 cSpeedLength = 1;

            try
            {
                //Query the device speed
                if (objDeviceInfo.WinUsbInterfaceHandle != IntPtr.Zero)
                {
                    bQueryResult = WinUSBNativeInterface.WinUsb_QueryDeviceInformation(objDeviceInfo.WinUsbInterfaceHandle,
                                   (UInt32)WinUSBNativeInterface.USBD_QUERY_DEVICE_TYPE.DEVICE_SPEED,
                                   ref cSpeedLength, ref sSpeed[0]);

                    //If device handle is not invalid then retreive the device speed
                    if (bQueryResult)
                    {
                        objDeviceInfo.DeviceSpeed = Convert.ToSByte(sSpeed[0]);
                        // Settings for alternate setting 0 of the interface; bNumEndPoints bounds
                        // the pipe loop below.
                        WinUSBNativeInterface.USB_INTEFACE_DESCRIPTOR pSetup = new WinUSBNativeInterface.USB_INTEFACE_DESCRIPTOR();

                        bQueryResult = WinUSBNativeInterface.WinUsb_QueryInterfaceSettings(objDeviceInfo.WinUsbInterfaceHandle,
                                                            0, ref pSetup);

                        //If device has an interface set for the device query returns TRUE
                        if (bQueryResult)
                        {
                            // The first bulk IN pipe found becomes BulkInPipe1, and every later
                            // bulk IN pipe overwrites BulkInPipe2, so with three IN pipes the last
                            // one wins.
                            bool bFirstInEndPoint = false;
                            // Pipe indexes run from 0 to bNumEndPoints-1; a device with zero
                            // endpoints leaves all pipe IDs at their earlier values.
                            for (int iInterfaceIndex = 0; iInterfaceIndex < pSetup.bNumEndPoints; iInterfaceIndex++)
                            {
                                WinUSBNativeInterface.WINUSB_PIPE_INFORMATION PipeInfo = new WinUSBNativeInterface.WINUSB_PIPE_INFORMATION();
                                bQueryResult = WinUSBNativeInterface.WinUsb_QueryPipe(objDeviceInfo.WinUsbInterfaceHandle,
                                       0, Convert.ToSByte(iInterfaceIndex), out PipeInfo);


                                // A failed pipe query only skips that pipe, but it also leaves
                                // bQueryResult false if it was the last one queried.
                                if (bQueryResult)
                                {
                                    //Device is a Bulk Endpoint Device and endpoint direction is IN
                                    if ((PipeInfo.PipeType == WinUSBNativeInterface.USBD_PIPE_TYPE.UsbdPipeTypeBulk) &&
                                        WinUSBNativeInterface.UsbEndPointDirectionIn(PipeInfo.PipeId))
                                    {
                                        if (!bFirstInEndPoint)
                                        {
                                            objDeviceInfo.BulkInPipe1 = PipeInfo.PipeId;
                                            bFirstInEndPoint = true;
                                        }
                                        else
                                        {
                                            objDeviceInfo.BulkInPipe2 = PipeInfo.PipeId;
                                        }
                                    }
                                    //Device is a Bulk Endpoint Device and endpoint direction is OUT
                                    if ((PipeInfo.PipeType == WinUSBNativeInterface.USBD_PIPE_TYPE.UsbdPipeTypeBulk) &&
                                        WinUSBNativeInterface.UsbEndPointDirectionOut(PipeInfo.PipeId))
                                    {
                                        objDeviceInfo.BulkOutPipe = PipeInfo.PipeId;
                                    }
                                }
                            }
                        }                      


                    }
                    // 4 is the byte size of the ULONG timeout value passed to
                    // WinUsb_SetPipePolicy.
                    UInt32 Timeout = Convert.ToUInt32(4);
                    IntPtr ptrTimeout = IntPtr.Zero;
                    IntPtr ptrAcquire = IntPtr.Zero;

                    //Set the time out as 20 seconds for the first bulk IN endpoint and 2 seconds for the others
                    ptrTimeout = new IntPtr(Convert.ToUInt32(20000));
                    // Policy calls run even if pipe discovery failed and their results are not
                    // checked, so a pipe ID that was never found is passed as is.
                    WinUSBNativeInterface.WinUsb_SetPipePolicy(objDeviceInfo.WinUsbInterfaceHandle, (sbyte)(objDeviceInfo.BulkInPipe1),
                                                            WinUSBNativeInterface.PIPE_TRANSFER_TIMEOUT, Timeout, ref ptrTimeout);

                    ptrTimeout = new IntPtr(Convert.ToUInt32(2000));
                    WinUSBNativeInterface.WinUsb_SetPipePolicy(objDeviceInfo.WinUsbInterfaceHandle, (sbyte)(objDeviceInfo.BulkInPipe2),
                                                            WinUSBNativeInterface.PIPE_TRANSFER_TIMEOUT, Timeout, ref ptrTimeout);

                    ptrTimeout = new IntPtr(Convert.ToUInt32(2000));
                    WinUSBNativeInterface.WinUsb_SetPipePolicy(objDeviceInfo.WinUsbInterfaceHandle, (sbyte)(objDeviceInfo.BulkOutPipe),
                                                            WinUSBNativeInterface.PIPE_TRANSFER_TIMEOUT, Timeout, ref ptrTimeout);


                    ptrAcquire = new IntPtr();
                    UInt32 lengthAcquire = 3;
                    // Reads back the first IN pipe's policy; the values read are not used after
                    // this call.
                    WinUSBNativeInterface.WinUsb_GetPipePolicy(objDeviceInfo.WinUsbInterfaceHandle, (sbyte)(objDeviceInfo.BulkInPipe1),
                                                            lengthAcquire, out Timeout, out ptrAcquire);

                }
            }
            catch (Exception e)
            {
                ErrorHandler.LogError(e,false);
                bQueryResult = false;
            }
            return bQueryResult;
        }


        /// <summary>
        /// Method to abort pending transfers on the first bulk IN endpoint of the device
        /// </summary>
        internal void AbortEndPoint1Pipe()
        {
            try
            {
                IntPtr UsbInterfaceHandle = objDeviceInfo.WinUsbInterfaceHandle;
                byte PipeID = objDeviceInfo.BulkInPipe1;

                // Failure is only logged; the caller gets no result.
                if (!WinUSBWrapper.WinUsb_AbortPipe(UsbInterfaceHandle, (sbyte)PipeID))
                {
                    Logger.WriteMessage(LogType.Error, "Abort EndPoint1 Datalog Pipe Failed");
                }

            }
            catch (Exception e)
            {
                ErrorHandler.LogError(e,false);
            }
        }

        /// <summary>
        /// Wrapper method to perform a asynchronous read operation on the Bulk IN endpoint 1 with IO completion 
        /// packing using Win32 API sequences
        /// </summary>
        internal unsafe USBAsyncResult BeginReadBulkInEndPoint1(ref byte[] byteArray, UInt32 length, ref UInt32 lengthTransferred, AsyncCallback userCallBackForBulkData, Object BulkInData)
        {
            // The WinUSB interface handle is passed as the device handle; BeginReadBulkInEndPoint
            // rejects a zero value.
            IntPtr deviceHandle = objDeviceInfo.WinUsbInterfaceHandle;
            byte PipeID = objDeviceInfo.BulkInPipe1;

            return BeginReadBulkInEndPoint(deviceHandle, PipeID, ref byteArray, length, ref lengthTransferred,
                                                    userCallBackForBulkData, BulkInEndPoint1IoCompletionCallback,BulkInData);
        }

        /// <summary>
        /// Synchronous bulk data receive on the Bulk IN endpoint 2
        /// </summary>
        internal Result ReadBulkInEndPoint2(ref byte[] byteArray, UInt32 length, ref UInt32 lengthTransferred)
        {

            Result procedureResult = Result.FAILURE;

            IntPtr deviceHandle = objDeviceInfo.WinUsbInterfaceHandle;
            byte PipeID = objDeviceInfo.BulkInPipe2;

            // Serializes synchronous reads on this pipe so two callers cannot share the same read
            // in flight.
            lock (pipeLock)
            {
                // A zero overlapped pointer makes this a synchronous read even though the handle
                // was opened for overlapped I/O.
                if (WinUSBNativeInterface.WinUsb_ReadPipe(deviceHandle, PipeID, byteArray, length, ref lengthTransferred,
                                                           IntPtr.Zero))
                {
                    procedureResult = Result.SUCCESS;
                }
                else if (Marshal.GetLastWin32Error() == 289)
                {
                    procedureResult = Result.USB_READ_FAILED;
                }
            }

            return procedureResult;
        }

        /// <summary>
        /// Wrapper method to perform a asynchronous read operation on the Bulk IN endpoint 2  
        /// with IO completion packing using Win32 API sequences 
        /// </summary>
        internal unsafe USBAsyncResult BeginReadBulkInEndPoint2(ref byte[] byteArray, UInt32 length, ref UInt32 lengthTransferred, AsyncCallback userCallBackForBulkData, Object BulkInData)
        {
            IntPtr deviceHandle = objDeviceInfo.WinUsbInterfaceHandle;
            byte PipeID = objDeviceInfo.BulkInPipe2;
            return BeginReadBulkInEndPoint(deviceHandle, PipeID, ref byteArray, length, ref lengthTransferred,
                                                    userCallBackForBulkData, BulkInEndPoint2IoCompletionCallback,BulkInData);
        }

        /// <summary>
        /// Method for performing a read operation on the bulk IN endpoint of the source scope device 
        /// </summary>
        private USBAsyncResult BeginReadBulkInEndPoint(IntPtr DeviceHandle, byte PipeId, 
                                                    ref byte[] byteArray, UInt32 length, ref UInt32 lengthTransferred, 
                                                    AsyncCallback userCallBackForBulkInData, IOCompletionCallback ioCompletionCallback,Object BulkInData)
        {
            USBAsyncResult AsyncResult = null;
            UInt32 nBytesRead = 0;
            try
            {

                // Created before the argument checks; a check that throws reaches the caller
                // through the catch below, so no result object stands for a read never posted.
                AsyncResult = new USBAsyncResult(userCallBackForBulkInData, BulkInData);

                if (DeviceHandle == IntPtr.Zero)
                { throw new ArgumentNullException("Invalid Device Handle passed"); }

                // Pipe ID is a byte, so only zero is rejected here; no upper bound is checked on
                // reads.
                if (PipeId <= 0)
                { throw new ArgumentException("Invalid Pipe ID. Value should be within 1 to 3"); }

                if (byteArray == null)
                { throw new ArgumentNullException("Invalid argument. Null pointer passed in byteArray"); }

                if (userCallBackForBulkInData == null)
                { throw new ArgumentNullException("Call back method not registered. Null argument passed"); }

                // At this point, there is no IO pending.
                Overlapped asyncOp = new Overlapped(0, 0, System.IntPtr.Zero, AsyncResult);
                unsafe
                {
                    // Pack pins the Overlapped and ties it to the completion callback; the packed
                    // pointer must stay valid until the completion fires.
                    NativeOverlapped* overlappedBuffer = asyncOp.Pack(ioCompletionCallback, null);
                    // Pin the Buffer and IO Control Buffer memory
                     AsyncResult.PinBuffer(byteArray);
                    // Setup async IO parameters
                    AsyncResult.NativeOverlappedData = overlappedBuffer;

                    // Request an overlapped read on the bulk IN pipe
                    if (!WinUSBNativeInterface.WinUsb_ReadPipe(DeviceHandle, PipeId, byteArray, Convert.ToUInt32(byteArray.Length),
                                                            ref nBytesRead, (IntPtr)overlappedBuffer))
                    {
                        // With overlapped I/O a false return with 997 (ERROR_IO_PENDING) means the
                        // request was posted, so only a log line is written and the result is
                        // returned normally. Any other error completes the read at once with it.
                        Int32 error = Marshal.GetLastWin32Error();
                        if (error == 997)
                        {
                            Logger.WriteMessage("IO Pending waiting for data..."); 
                          
                        }
                        else
                        {
                            ioCompletionCallback((uint)error, 0, overlappedBuffer);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Rethrown, so the caller learns that no read was posted.
                System.Int32 errorcode = Marshal.GetLastWin32Error();
                throw;
            }
            return AsyncResult;
        }

        /// <summary>
        /// Wrapper method implementing IAsyncResult methodology for performing asynchronous read transactions on Endpoint 1
        /// with IO completion packing
        /// </summary>
        internal Int32 EndReadBulkInEndPoint1(IAsyncResult ar)
        {
            Int32 bytesTransferred = 0;
            USBAsyncResult usbAsyncResult = ar as USBAsyncResult;

            if (usbAsyncResult != null)
            {
                // NumOfBytes is set only by the completion callback, so calling this before
                // completion returns 0.
                bytesTransferred = (Int32)usbAsyncResult.NumOfBytes;
                usbAsyncResult.Dispose();
            }
            return bytesTransferred;
        }

        /// <summary>
        /// Wrapper method implementing IAsyncResult methodology for performing asynchronous read transactions on Endpoint 2
        /// with IO completion packing
        /// </summary>
        internal Int32 EndReadBulkInEndPoint2(IAsyncResult ar)
        {
            Int32 bytesTransferred = 0;
            USBAsyncResult usbAsyncResult = ar as USBAsyncResult;

            if (usbAsyncResult != null)
            {
                bytesTransferred = (Int32)usbAsyncResult.NumOfBytes;
                usbAsyncResult.Dispose();
            }
            return bytesTransferred;
        }

        /// <summary>
        /// Method implementing IOCompletion callback mechanism for asynchronous datalog read 
        /// operations for BULK IN Endpoint1
        /// </summary>
        private unsafe void BulkInEndPoint1IoCompletionCallback(uint errorcode, uint numBytes, NativeOverlapped* pOverlapped)
        {
            try
            {

                // A failed read is logged and still handed to the user callback with its error
                // code, so the caller learns that the read ended.
                if (errorcode != 0)
                {
                    ErrorHandler.LogError(new Win32Exception(Convert.ToInt32(errorcode)), false);
                }


                if (pOverlapped != null)
                {
                    // Unpack returns the managed Overlapped holding the USBAsyncResult attached in
                    // BeginReadBulkInEndPoint.
                    Overlapped callbackOverlapped = Overlapped.Unpack(pOverlapped);
                    USBAsyncResult ioWrapperResult = (USBAsyncResult)(callbackOverlapped.AsyncResult);
                    ioWrapperResult.ErrorCode = errorcode;
                    ioWrapperResult.NumOfBytes = numBytes;
                    AsyncCallback userCallback = ioWrapperResult.UserCallBack;

                    if (userCallback != null)
                    {
                        // The user callback runs on this I/O thread and may post the next read
                        // from here.
                        userCallback(ioWrapperResult);
                    }
                }
            }
            catch (Exception e)
            {
                ErrorHandler.LogError(e,false);
            }

        }

        /// <summary>
        /// Method implementing IOCompletion callback mechanism for asynchronous datalog read 
        /// operations for BULK IN Endpoint2
        /// </summary>
        private unsafe void BulkInEndPoint2IoCompletionCallback(uint errorcode, uint numBytes, NativeOverlapped* pOverlapped)
        {
            try
            {

                if (errorcode != 0)
                {
                    ErrorHandler.LogError(new Win32Exception(Convert.ToInt32(errorcode)), false);
                }


                if (pOverlapped != null)
                {
                    Overlapped callbackOverlapped = Overlapped.Unpack(pOverlapped);
                    USBAsyncResult ioWrapperResult = (USBAsyncResult)(callbackOverlapped.AsyncResult);
                    ioWrapperResult.ErrorCode = errorcode;
                    ioWrapperResult.NumOfBytes = numBytes;
                    AsyncCallback userCallback = ioWrapperResult.UserCallBack;

                    if (userCallback != null)
                    {
                        userCallback(ioWrapperResult);
                    }
                }
            }
            catch (Exception e)
            {
                ErrorHandler.LogError(e,false);
            }

        }

        /// <summary>
        /// Resolves the interface handle and OUT pipe from DevInfo and posts an overlapped write.
        /// </summary>
        internal IAsyncResult BeginWriteBulkOutEndPoint(ref byte[] sByteArray, UInt32 length, ref UInt32 lengthTransferred, AsyncCallback callBack, Object BulkOutData)
        {
            IntPtr deviceHandle = objDeviceInfo.WinUsbInterfaceHandle;
            byte PipeID = objDeviceInfo.BulkOutPipe;

            return this.BeginWriteBulkOutEndPoint(deviceHandle, PipeID, ref sByteArray, length, ref lengthTransferred, callBack, BulkOutData);
        }


        /// <summary>
        /// Method for performing a write operation on the bulk out endpoint of the source scope device
        /// </summary>
        private unsafe IAsyncResult BeginWriteBulkOutEndPoint(IntPtr DeviceHandle, Byte PipeId,
                                ref byte[] sByteArray, UInt32 length, ref UInt32 lengthTranferred,
                                AsyncCallback callBack, Object BulkOutInfo)
        {
            UInt32 nBytesWritten = 0;

            if (DeviceHandle == IntPtr.Zero)
            { throw new ArgumentNullException("Device Handle passed is null"); }

            // Accepted pipe IDs are 1 to 3; any other value throws before a write is posted.
            if (PipeId <= 0 || PipeId >= 4)
            { throw new ArgumentOutOfRangeException("SPipe Id value should be within 1 to 3"); }

            if (sByteArray == null)
            { throw new ArgumentNullException("Empty buffer passed as parameter.."); }

            if (callBack == null)
            { throw new ArgumentNullException("Callback passed is null"); }

            USBAsyncResult ioWrapperResult = new USBAsyncResult(callBack, BulkOutInfo);
            try
            {
                 //At this point, there is no IO pending.
                Overlapped asyncOp = new Overlapped(0, 0, System.IntPtr.Zero, ioWrapperResult);
               
                NativeOverlapped* overlappedBuffer = null;
                // Completion is routed to BulkOutEndPoint1IoComplete, which calls the user
                // callback with ioWrapperResult.
                overlappedBuffer = asyncOp.Pack(new IOCompletionCallback(this.BulkOutEndPoint1IoComplete), null);

                ioWrapperResult.NativeOverlappedData = overlappedBuffer;
                // Pinned because the driver reads from the buffer after this method returns.
                ioWrapperResult.PinBuffer(sByteArray);

                // Request the overlapped write on the bulk OUT pipe
                if (!WinUSBNativeInterface.WinUsb_WritePipe(DeviceHandle, PipeId, sByteArray,
                            Convert.ToUInt32(sByteArray.Length), ref nBytesWritten, (IntPtr)overlappedBuffer))
                {
                    Logger.WriteMessage(LogType.Error,"Write to the USB is failed");
                    Int32 error = Marshal.GetLastWin32Error();

                    // 991 is logged as pending; every other code is logged with its number. In
                    // both cases the result object is still returned.
                    if (error == 991)
                    {
                        Logger.WriteMessage("IO Pending waiting for data...");
                    }
                    else
                    {
                        Logger.WriteMessage("Write Pipe Async failed with error code : " + error);
                    }
                }
            }
            catch (Exception e)
            {
                System.Int32 errorcode = Marshal.GetLastWin32Error();
            }


            return ioWrapperResult;
        }

        /// <summary>
        /// Synchronous write with the OUT pipe's 2-second timeout; returns false on failure after
        /// logging the error code.
        /// </summary>
        internal bool WriteBulkOutEndPoint(ref byte[] sByteArray, UInt32 length, ref UInt32 lengthTransferred)
        {
            bool bResult = false;
            try
            {
                IntPtr deviceHandle = objDeviceInfo.WinUsbInterfaceHandle;
                byte PipeID = objDeviceInfo.BulkOutPipe;

                //Synchronous write to the bulk OUT pipe through WinUSB
                
                bResult = WinUSBNativeInterface.WinUsb_WritePipe(deviceHandle, PipeID, sByteArray, length, ref lengthTransferred, IntPtr.Zero);

                if (!bResult)
                {
                    Int32 error = Marshal.GetLastWin32Error();

                    Logger.WriteMessage("Write Pipe failed with error code: " + error); 

                    // Codes 6, 31 and 121 get a specific log line each, as named in the messages;
                    // other codes are only logged by number.
                    if (error == 6)
                    {
                        Logger.WriteMessage("Handle is invalid");
                    }
                    else if (error == 31)
                    {
                        Logger.WriteMessage("Device attached to system is not functioning");
                    }
                    else if (error == 121)
                    {
                        Logger.WriteMessage("Write timed out");
                    }
                }
            }
            catch (Exception e)
            {
                ErrorHandler.LogError(e,false);
            }

            return bResult;
        }


        /// <summary>
        /// Completion for overlapped bulk writes; a nonzero error code is logged and the user
        /// callback is skipped.
        /// </summary>
        private unsafe void BulkOutEndPoint1IoComplete(uint errorcode, uint numofBytes, NativeOverlapped* pOverlapped)
        {
            // Get the original Overlapped object.
            try
            {
                if (errorcode != 0)
                {
                    Logger.WriteMessage(LogType.Error,"Write to USB Failed"); 
                    throw new Win32Exception(Convert.ToInt32(errorcode));
                }
                // Not null-checked, unlike the read callbacks; a null pointer ends in the catch
                // below.
                Overlapped callbackOverlapped = Overlapped.Unpack(pOverlapped);

                USBAsyncResult ioWrapperResult = (USBAsyncResult)(callbackOverlapped.AsyncResult);
                ioWrapperResult.ErrorCode = errorcode;
                ioWrapperResult.NumOfBytes = numofBytes;
                AsyncCallback userCallback = ioWrapperResult.UserCallBack;

                if (userCallback != null)
                {
                    userCallback(ioWrapperResult);
                }
            }
            catch (Exception e)
            {
                ErrorHandler.LogError(e,false);

            }
        }

        /// <summary>
        /// Returns the byte count stored by the write completion and disposes the result; returns 0
        /// for a result of any other type.
        /// </summary>
        internal int EndWriteBulkTransfer(IAsyncResult ar)
        {
            int nBytesWritten = 0;

            USBAsyncResult usbAsyncResult = ar as USBAsyncResult;

            if (usbAsyncResult != null)
            {
                nBytesWritten = (int)usbAsyncResult.NumOfBytes;
                usbAsyncResult.Dispose();
            }
            return nBytesWritten;
        }


        internal UInt32 EndReadControlTransfer(IAsyncResult ar)
        {
            UInt32 nBytesRead = 0;

            USBAsyncResult usbAsyncResult = ar as USBAsyncResult;

            if (usbAsyncResult != null)
            {
                nBytesRead = usbAsyncResult.NumOfBytes;
                usbAsyncResult.Dispose();
            }

            return nBytesRead;
        }

        internal UInt32 EndWriteControlTransfer(IAsyncResult ar)
        {
            UInt32 nBytesWritten = 0;

            USBAsyncResult usbAsyncResult = ar as USBAsyncResult;

            if (usbAsyncResult != null)
            {
                nBytesWritten = usbAsyncResult.NumOfBytes;
                usbAsyncResult.Dispose();
            }

            return nBytesWritten;
        }

    }

    /// <summary>
    /// Wraps registration for OS device-change notifications sent to a window.
    /// </summary>
    class DeviceManager
    {
        internal DeviceManager()
        {

        }

        internal bool RegisterDeviceNotification(string DevicePathName, IntPtr formHandle,
            Guid classGuid, ref IntPtr deviceNotificaitonHandle)
        {
            DeviceManagementAPI.DEV_BROADCAST_DEVICEINTERFACE DevBroadcastDeviceInterface = new DeviceManagementAPI.DEV_BROADCAST_DEVICEINTERFACE();
            IntPtr DevBroadcastDeviceInterfaceBuffer;
            Int32 Size = 0;
            try
            {
                // dbcc_size must equal the marshalled structure size so the OS reads the filter
                // correctly.
                Size = Marshal.SizeOf(DevBroadcastDeviceInterface);
                DevBroadcastDeviceInterface.dbcc_size = Size;
                DevBroadcastDeviceInterface.dbcc_devicetype = DeviceManagementAPI.DBT_DEVTYP_DEVICEINTERFACE;
                DevBroadcastDeviceInterface.dbcc_classguid = classGuid;
                DevBroadcastDeviceInterface.dbcc_reserved = 0;
                // Unmanaged copy of the filter structure; it is freed right after registration.
                DevBroadcastDeviceInterfaceBuffer = Marshal.AllocHGlobal(Size);

                Marshal.StructureToPtr(DevBroadcastDeviceInterface, DevBroadcastDeviceInterfaceBuffer, true);
                // The filter is only needed during this call, which is why the buffer can be freed
                // right after it returns.
                deviceNotificaitonHandle = DeviceMgmtAPIWrapper.RegisterDeviceNotification(formHandle, DevBroadcastDeviceInterfaceBuffer, 0X00000004);
                Marshal.PtrToStructure(DevBroadcastDeviceInterfaceBuffer, DevBroadcastDeviceInterface);
                Marshal.FreeHGlobal(DevBroadcastDeviceInterfaceBuffer);

                // A nonzero handle means registration succeeded and must later be passed to
                // UnregisterDeviceNotification.
                if (deviceNotificaitonHandle != IntPtr.Zero)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                throw;
            }


            return false;
        }


        /// <summary>
        /// Takes the handle returned by RegisterDeviceNotification; exceptions are rethrown to the
        /// caller.
        /// </summary>
        internal bool UnregisterDeviceNotification(IntPtr deviceNotificationHandler)
        {
            bool result = false;
            try
            {
                result = DeviceMgmtAPIWrapper.UnregisterDeviceNotification(deviceNotificationHandler);
            }
            catch (Exception e)
            {

                throw;

            }
            return result;
        }
    }
}
