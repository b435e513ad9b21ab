using System;
using System.Collections.Generic;
using System.Linq;
using ObsaRia.USBInterface;
using Common;
using System.Threading;
using System.Runtime.InteropServices;
using ObsaRia.WindowsDeviceManagementRoutines;

namespace ObsaRia.USBInterface
{
    public class USBCommunicationHandler : IUSBCommunicationHandler
    {
        /// <summary>
        /// One USBCommunication per handler; every connect, read and write goes through it.
        /// </summary>
        private USBCommunication usbComm = new USBCommunication();
        /// <summary>
        /// Serializes bulk writes, synchronous reads and write completions, since blkOutData is a
        /// single shared buffer.
        /// </summary>
        private object thisLock = new Object();

        // callbacks for USB INPUT TRANSFERS 
        AsyncCallback pfnCallBackEndPoint1;
        AsyncCallback pfnCallBackEndPoint21;
        AsyncCallback pfnCallBackEndPoint12;
        AsyncCallback pfnCallBackEndPoint22;
        
 
        /// <summary>
        /// Two buffers per IN pipe so a second read can already be posted while the first one's
        /// data is being handled.
        /// </summary>
        BulkData blkDataEndPoint1;
        BulkData blkDataEndPoint2;
        BulkData blkDataEndPoint12;
        BulkData blkDataEndPoint22;

        /// <summary>
        /// Bulk out write status for the async bulk write calls
        /// </summary>
        BulkData blkOutData;
        
        // flags 
        bool bStopBulkInEndPoint1Read = false;
        /// <summary>
        /// Set by NotifyDeviceStatus and used by UnregisterDevice; stays zero if registration was
        /// never done.
        /// </summary>
        IntPtr _deviceNotificationHandle = IntPtr.Zero;
                 
        /// <summary>
        /// Method get the USB Vendor and Product IDs
        /// </summary>
        internal void GetDeviceInfo(out int VendorID, out int ProductID)
        {
            VendorID = usbComm.DevInfo.PSRx_VID;
            ProductID = usbComm.DevInfo.PSRx_PID;
        }

        /// <summary>
        /// Method set the USB Vendor and Product IDs
        /// </summary>
        internal void SetDeviceInfo(int VendorID, int ProductID,string GUID,string deviceName)
        {
            usbComm.DevInfo.PSRx_VID = VendorID;
            usbComm.DevInfo.PSRx_PID = ProductID;
            usbComm.DevInfo.GuidString = GUID;
            usbComm.DevInfo.ClassGuid = new Guid(GUID);
            usbComm.DevInfo.DeviceName = deviceName;
        }

        /// <summary>
        /// Method for connecting with Source Scope device
        /// </summary>
        public Result Connect(string device_str)
        {
            Result result = Result.FAILURE;

            if (usbComm.IsConnected())
            {
               return Result.DEVICE_ALREADY_CONNECTED;
            }

            result = usbComm.SetUPDevice(device_str);
            if(result == Result.SUCCESS)
            {
                if(result == Result.SUCCESS)
                {
                    result = Initialize();
                }
            }
                
            return result;
        }

        public bool IsConnected()
        {
            return usbComm.IsConnected();
        }
        
        public Common.Result Disconnect()
        {
           // Aborts pipe transfers, so pending overlapped reads complete with an error and their
           // chains stop.
           return usbComm.Deinitialize();            
        }

        /// <summary>
        /// Disconnects when the device that a removal notice (the lParam of WM_DEVICECHANGE) names
        /// is the connected one.
        /// </summary>
        public Common.Result Disconnect(IntPtr lParam)
        {
            DeviceManagementAPI.DEV_BROADCAST_DEVICEINTERFACE notice = new DeviceManagementAPI.DEV_BROADCAST_DEVICEINTERFACE();
            Marshal.PtrToStructure(lParam, notice);
            if (string.Compare(notice.dbcc_name, usbComm.DevInfo.DevicePath, true) != 0)
            {
                return Result.NOT_MATCHING_DEVICE;
            }
            return Disconnect();
        }

        internal string DevicePath
        {
            get
            {
                return usbComm.DevInfo.DevicePath;
            }
        }

        public string DeviceName
        {
            get
            {
                return usbComm.DevInfo.DeviceName;
            }
        }

        /// <summary>
        /// Disables, then re-enables the device named in DevInfo, forcing the OS to restart it.
        /// </summary>
        internal void ResetUSBPort()
        {
            try
            {
                DeviceStateChange objDeviceStateChange = new DeviceStateChange(); 
                
               String[] sPorts = new String[1];
               sPorts[0] = usbComm.DevInfo.DeviceName;
               // Waits 2 seconds before the disable and 1 second between disable and enable; both
               // calls block the caller for the whole 3 seconds.
               Thread.Sleep(2 * 1000); 

               objDeviceStateChange.ChangeDeviceState(sPorts, false);

               Thread.Sleep(1 * 1000);

               objDeviceStateChange.ChangeDeviceState(sPorts, true);
            }
            catch (Exception e)
            {
                ErrorHandler.LogError(e,false);
            }
        }

        /// <summary>
        /// Method for initialization of communication structures, create callbacks 
        /// for receiving data, create storage for async transactions for bulk out endpoints
        /// </summary>
        Result Initialize()
        {
            Result result = Result.FAILURE;

            try
            {
                //Initialize the bulk out transfer data holders
                //group 2 is bulk out status queries
                blkOutData = new BulkData(BulkData.OtherPacket);

                //Create callback methods for async bulk transaction processing
                pfnCallBackEndPoint21 = new AsyncCallback(OnReadBulkDataEndPoint21);
                pfnCallBackEndPoint22 = new AsyncCallback(OnReadBulkDataEndPoint22);
                result = Result.SUCCESS;
            }
            catch (Exception e)
            {
                ErrorHandler.LogError(e,false);
            }
            return result;
        }

        /// <summary>
        /// Method for starting BULK IN ENDPOINT 1 data transfers 
        /// The method first creates the bulk in transfer holders
        /// </summary>
        internal bool StartDatalogBulkInEndPoint1Transfers(UInt32 numOfPacketsToBuffer)
        {
            bool bStarted = true;
            // Cleared first so the completion callbacks re-arm their reads once data starts
            // arriving.
            this.bStopBulkInEndPoint1Read = false;
            UInt32 lengthTransferred = 0;

            this.pfnCallBackEndPoint1 = new AsyncCallback(OnReadBulkDataEndPoint1);
            this.pfnCallBackEndPoint12 = new AsyncCallback(OnReadBulkDataEndPoint12);
            
            try
            {
                // Buffers are created before the reads are posted, since each read pins and fills
                // its buffer.
                this.CreateBulkInEndPoint1Buffers(numOfPacketsToBuffer);

                 //Pinning memory is not required as overlapped structure created will pin all the objects passed 
                usbComm.BeginReadBulkInEndPoint1(ref blkDataEndPoint1._byteArray, Convert.ToUInt32(blkDataEndPoint1._byteArray.Length),
                                        ref lengthTransferred, pfnCallBackEndPoint1, blkDataEndPoint1);

                usbComm.BeginReadBulkInEndPoint1(ref blkDataEndPoint12._byteArray, Convert.ToUInt32(blkDataEndPoint12._byteArray.Length),
                                        ref lengthTransferred, pfnCallBackEndPoint12, blkDataEndPoint12);
            }
            catch (Exception e)
            {
                ErrorHandler.LogError(e,false);
                bStarted = false;
            }

            return bStarted;
        }

        /// <summary>
        /// Method for creating buffers for receiving the device data
        /// as well as to receive data status information
        /// </summary>
        private void CreateBulkInEndPoint1Buffers(UInt32 numOfPacketsToBuffer)
        {
            // The buffer size is static state on BulkData, so it must be set before the two
            // DataLogPacket buffers are created.
            BulkData.SetDatalogEndPoint1BufferSize(numOfPacketsToBuffer);
            this.blkDataEndPoint1 = new BulkData(BulkData.DataLogPacket);
            this.blkDataEndPoint12 = new BulkData(BulkData.DataLogPacket);
        }

        /// <summary>
        /// Method to stop BULK in endpoint 1 asynchronous data receipts
        /// </summary>
        internal void StopDatalogBulkInEndPoint1Transfers()
        {
            // Runs only once per start: the flag stops re-arming in the callbacks, and the abort
            // cancels the reads still pending.
            if (this.bStopBulkInEndPoint1Read == false)
            {
                this.bStopBulkInEndPoint1Read = true;
                if (usbComm.IsConnected())
                {
                    usbComm.AbortEndPoint1Pipe();
                }
            }
            
        }

        /// <summary>
        /// Method for the callback on the bulk in transaction once data arrives from the source scope device
        /// </summary>
        private void OnReadBulkDataEndPoint1(IAsyncResult ar)
        {
            try
            {
                 USBAsyncResult usbAsyncResult = (USBAsyncResult)ar;
                 UInt32 lengthTransferred = 0;

                // Object holding the data received between the driver and device
                BulkData currBlkData = (BulkData)usbAsyncResult.AsyncState;

                // End the read request with data
                int bytesTransferred = usbComm.EndReadBulkInEndPoint1(ar);

                // Must finish before the re-post below, because the next read writes into the same
                // byte array.
                SSCommunicationProtocol.Instance.PacketProcessor.InterpretPacket(currBlkData._byteArray, bytesTransferred);

                // re-arm the read pending to retrieve for additional status messages from the device
                if (this.pfnCallBackEndPoint1 == null)
                {
                    pfnCallBackEndPoint1 = new AsyncCallback(OnReadBulkDataEndPoint1);
                }

                // Checked after processing, so a stop request lets the current packet through but
                // posts no further read; a read that ended with an error posts none either.
                if (this.bStopBulkInEndPoint1Read == false && usbAsyncResult.ErrorCode == 0)
                {
                    usbComm.BeginReadBulkInEndPoint1(ref blkDataEndPoint1._byteArray, Convert.ToUInt32(blkDataEndPoint1._byteArray.Length),
                                                    ref lengthTransferred, pfnCallBackEndPoint1, blkDataEndPoint1);
                }
            }

            catch (Exception e)
            {
                ErrorHandler.LogError(e,false);
            }
        }

        /// <summary>
        /// Same as OnReadBulkDataEndPoint1 for the second buffer on endpoint 1.
        /// </summary>
        private void OnReadBulkDataEndPoint12(IAsyncResult ar)
        {
            try
            {
                USBAsyncResult usbAsyncResult = (USBAsyncResult)ar;
                UInt32 lengthTransferred = 0;

                // Object holding the data received between the driver and device
                BulkData currBlkData = (BulkData)usbAsyncResult.AsyncState;

                // End the read request with data
                int bytesTransferred = usbComm.EndReadBulkInEndPoint1(ar);

                SSCommunicationProtocol.Instance.PacketProcessor.InterpretPacket(currBlkData._byteArray, bytesTransferred);

                // re-arm the read pending to retrieve for additional status messages from the device
                if (this.pfnCallBackEndPoint12 == null)
                {
                    pfnCallBackEndPoint12 = new AsyncCallback(OnReadBulkDataEndPoint12);
                }

                if (this.bStopBulkInEndPoint1Read == false && usbAsyncResult.ErrorCode == 0)
                {
                    usbComm.BeginReadBulkInEndPoint1(ref blkDataEndPoint12._byteArray, Convert.ToUInt32(blkDataEndPoint12._byteArray.Length),
                                                    ref lengthTransferred, pfnCallBackEndPoint12, blkDataEndPoint12);
                }
            }

            catch (Exception e)
            {
                ErrorHandler.LogError(e, false);
            }
        }

        /// <summary>
        /// Completion for the first endpoint 2 buffer; it re-arms with no stop flag, so the chain
        /// ends only when a read completes with an error.
        /// </summary>
        private void OnReadBulkDataEndPoint21(IAsyncResult ar)
        {
            try
            {
                USBAsyncResult usbAsyncResult = (USBAsyncResult)ar;
                UInt32 lengthTransferred = 0;

                //Object holding the data received between the driver and device 
                BulkData currBlkData = (BulkData)usbAsyncResult.AsyncState;
                // End the read request with data
                int bytesTransferred = usbComm.EndReadBulkInEndPoint2(ar);
                if (this.pfnCallBackEndPoint21 == null)
                {
                    pfnCallBackEndPoint21 = new AsyncCallback(OnReadBulkDataEndPoint21);
                }
                // Processed before the re-post because the next read reuses blkDataEndPoint2's
                // array.
                SSCommunicationProtocol.Instance.PacketProcessor.InterpretPacket(currBlkData._byteArray, bytesTransferred);
                // re-arm the read pending to retrieve for additional status messages from the device
                if (usbAsyncResult.ErrorCode == 0)
                    usbComm.BeginReadBulkInEndPoint2(ref blkDataEndPoint2._byteArray, Convert.ToUInt32(blkDataEndPoint2._byteArray.Length),
                                                ref lengthTransferred, pfnCallBackEndPoint21, blkDataEndPoint2);

            }
            catch (Exception e)
            {
                ErrorHandler.LogError(e, false);
            }
        }

        /// <summary>
        /// Same as OnReadBulkDataEndPoint21 for the second endpoint 2 buffer.
        /// </summary>
        private void OnReadBulkDataEndPoint22(IAsyncResult ar)
        {
            try
            {
                USBAsyncResult usbAsyncResult = (USBAsyncResult)ar;
                
                UInt32 lengthTransferred = 0;

                //Object holding the data received between the driver and device 
                BulkData currBlkData = (BulkData)usbAsyncResult.AsyncState;
                // End the read request with data
                int bytesTransferred = usbComm.EndReadBulkInEndPoint2(ar);
                if (this.pfnCallBackEndPoint22 == null)
                {
                    pfnCallBackEndPoint22 = new AsyncCallback(OnReadBulkDataEndPoint22);
                }

                SSCommunicationProtocol.Instance.PacketProcessor.InterpretPacket(currBlkData._byteArray, bytesTransferred);
                // re-arm the read pending to retrieve for additional status messages from the device

                if (usbAsyncResult.ErrorCode == 0)
                    usbComm.BeginReadBulkInEndPoint2(ref blkDataEndPoint22._byteArray, Convert.ToUInt32(blkDataEndPoint22._byteArray.Length),
                                                ref lengthTransferred, pfnCallBackEndPoint22, blkDataEndPoint22);

            }
            catch (Exception e)
            {
                ErrorHandler.LogError(e, false);
            }
        }

        /// <summary>
        /// Method for the callback on completion of the write operation on bulk out endpoint of the 
        /// source scope device 
        /// </summary>
        private void OnWriteBulkData(IAsyncResult ar)
        {
            // Takes the same lock as WriteBulkOutData so completion does not overlap a write using
            // the shared buffer.
            lock (thisLock)
            {
                UInt32 bytesTransferred = (UInt32)usbComm.EndWriteBulkTransfer(ar);
            }
        }

        /// <summary>
        /// Copies the caller's bytes into the shared buffer and writes the whole buffer
        /// synchronously; returns false when not connected.
        /// </summary>
        internal bool WriteBulkOutData(Object bulkOutData)
        {
            bool bResult = false;
            
            if (!usbComm.IsConnected())
            {
                return bResult;
            }

            lock (thisLock)
            {
                try
                {
                    if (bulkOutData == null)
                    { throw new ArgumentNullException("BulkOutData", "Bulk out data trying to write to the device is null"); }

                   UInt32 nBytes = 0;

                   ((byte[])bulkOutData).CopyTo(blkOutData._byteArray, 0);
                   bResult = usbComm.WriteBulkOutEndPoint(ref blkOutData._byteArray, Convert.ToUInt32(blkOutData._byteArray.Length),ref nBytes);
                }
                catch (Exception e)
                {
                    ErrorHandler.LogError(e,false);
                }
            }
            return bResult;
            
        }

        internal Result ReadBulkInEndPoint2(ref byte[] byteArray, UInt32 length, ref UInt32 lengthTransferred)
        {
            Result procedureResult = Result.FAILURE;


            // Checked before taking the lock so a disconnected device fails fast with
            // DEVICE_NOT_CONNECTED.
            if (!usbComm.IsConnected())
            {
                procedureResult = Result.DEVICE_NOT_CONNECTED;
                return procedureResult;
            }
                        
            // Held for the whole read, up to the pipe's 2-second timeout, which also blocks bulk
            // writes for that time.
            lock (thisLock)
            {

                try
                {
                    procedureResult = usbComm.ReadBulkInEndPoint2(ref byteArray, length, ref lengthTransferred);  
                }
                catch (Exception e)
                {
                    ErrorHandler.LogError(e,false);
                }
            }
            return procedureResult;

        }

        /// <summary>
        /// Method to receive notifications from the operating system
        /// </summary>
        public bool NotifyDeviceStatus(IntPtr windowHandle)
        {
            bool result = false;
            try
            {
                // A zero window handle skips registration and returns false.
                if (windowHandle != IntPtr.Zero)
                {
                    result = usbComm.DeviceMgr.RegisterDeviceNotification(usbComm.DevInfo.DevicePath, windowHandle,
                                                                    usbComm.DevInfo.ClassGuid, ref this._deviceNotificationHandle);

                }
            }
            catch (Exception e)
            {

                throw;

            }

            return result;
        }

        public bool UnregisterDevice()
        {
            bool result = false;
            try
            {
                // Called with a zero handle when registration never succeeded; any exception is
                // swallowed and false returned.
                result = usbComm.DeviceMgr.UnregisterDeviceNotification(_deviceNotificationHandle);
            }
            catch (Exception e)
            {

            }

            return result;
        }
    }
}
