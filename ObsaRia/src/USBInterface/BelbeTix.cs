using System;
using System.Linq;
using HIDLibrary;
using System.Threading;
using System.Runtime.InteropServices;
namespace ObsaRia.USBInterface
{
    public class BelbeTix
    {
        /// <summary>
        /// 每包数据包的大小。注意：在ARM端目前一次接受4byte的大小。
        /// </summary>
        uint ReportByteLength, _SendpackLength;
        byte[] obuf;
        byte[] tmpdata;
        public uint SendPackLength { get { return _SendpackLength; } }

        HidDevice hiddev;
        int TheVendID, TheProdID;

        /// <summary>
        /// Contruct the device.
        /// </summary>
        /// <param name="_Vid">VID of the device.</param>
        /// <param name="_Pid">PID of the device.</param>
        public BelbeTix(int _Vid, int _Pid)
        {
            TheVendID = _Vid; TheProdID = _Pid;
        }

        /// <summary>
        /// Using HID way to connect the OKT2.
        /// </summary>
        /// <returns>Return true if succeed, otherwise return false.</returns>
        public bool Open()
        {
            bool retval = false;
            HidDevice[] hidDevices = HidDevices.Enumerate(TheVendID, TheProdID);
            if ((hidDevices == null) || (hidDevices.Length == 0))
            {
                return false;
            }
            // Only the first matching device is used. If more than one is attached, the others are
            // ignored.
            hiddev = hidDevices[0];
            hiddev.Open(HidDevice.DeviceMode.Overlapped, HidDevice.DeviceMode.Overlapped);
            if (!hiddev.IsOpen)
            {
                return false;
            }

            // The buffers are sized from the device's feature report length. All sends and reads
            // need Open to have succeeded first, because before that obuf is null.
            ReportByteLength = (uint)hiddev.Capabilities.FeatureReportByteLength;
            obuf = new byte[ReportByteLength];
            tmpdata = new byte[ReportByteLength];

            // Payload excludes the report ID and length bytes, rounded down to a multiple of 4 so
            // every data packet stays 4-byte aligned. For example, a 65-byte report gives 63,
            // which rounds down to 60.
            _SendpackLength = (ReportByteLength - 2) - ((ReportByteLength - 2) % 4);
            retval = true;
            return retval;
        }

        /// <summary>
        /// Close the device.
        /// </summary>
        /// <returns>Return true if succeed, otherwise return false.</returns>
        public bool Close()
        {
            bool bret = false;
            if (hiddev != null)
            {
                if (hiddev.IsOpen)
                {
                    hiddev.Close();
                }
                else
                {
                    // A device that was found but is not open counts as a failed close. Close also
                    // returns true when Open never found a device.
                    return bret;
                }
            }
            bret = true;
            return bret;
        }

        /// <summary>
        /// Send the data to the device.
        /// </summary>
        /// <param name="data">The data will be send.</param>
        /// <param name="dlength">The length of the data will be send.</param>
        /// <returns>Return true if succeed, otherwise return false.</returns>
        public bool HIDSend(byte[] data, uint dlength)
        {
            // Two bytes of the report are taken by the report ID and the length, so dlength must
            // fit in the rest.
            if (dlength > (ReportByteLength - 2))
            {
                return false;
            }

            obuf[0] = 0x00;
            // The length byte tells the device how many of the following bytes are real data. The
            // whole report is always sent, whatever that length is.
            obuf[1] = (byte)dlength;
            Array.Copy(data, 0, obuf, 2, dlength);

            if (!myHidD_SetFeature(hiddev.WriteHandle, obuf, ReportByteLength))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Set the address(32 Bits) packet.
        /// </summary>
        /// <param name="addr">The address which will be written.</param>
        public void HIDSet_Addr(uint addr)
        {
            obuf[2] = 0x00;
            // The address goes into bytes 5 to 8, most significant byte first. Byte 2 holds the
            // command code, 0x00 for set address.
            obuf[5] = (byte)(addr >> 24);
            obuf[6] = (byte)(addr >> 16);
            obuf[7] = (byte)(addr >> 8);
            obuf[8] = (byte)addr;
            // With length 0, HIDSend copies nothing. It only rewrites byte 0 with the report ID
            // and byte 1 with the length, so the command bytes written above stay in the report.
            HIDSend(obuf, 0);
        }

        /// <summary>
        /// Make the device excute the bin.
        /// </summary>
        public void HIDStart_App()
        {
            // Command code 0x01 starts the application. Bytes 5 to 8 keep whatever the last
            // address packet or data packet left there.
            obuf[2] = 0x01;
            HIDSend(obuf, 0);
        }

        /// <summary>
        /// Write the date to the OKT2.
        /// </summary>
        /// <param name="data">The data will be written.</param>
        /// <param name="length">The length of the data.</param>
        /// <returns>Return true if succeed, otherwise return false.</returns>
        public bool HIDWrite(byte[] data, uint length)
        {
            uint i = 0;
            uint send_len = _SendpackLength;
            while (length > 0)
            {
                // The cast to byte relies on _SendpackLength fitting in a byte. With a report
                // longer than 257 bytes, cur_len would wrap around.
                byte cur_len = (byte)(length < send_len ? length : send_len);
                // The chunk can only be zero when the device has no room for payload, for example
                // a feature report of 5 bytes or fewer. Returning here stops an endless loop.
                if (cur_len == 0)
                {
                    return false;
                }

                Array.Copy(data, i, tmpdata, 0, cur_len);
                if (!this.HIDSend(tmpdata, cur_len))
                {
                    return false;
                }

                length -= cur_len;
                i += cur_len;
            }

            return true;
        }

        /// <summary>
        /// Read the data from OKT2.
        /// </summary>
        /// <param name="data">The data will be written.</param>
        /// <param name="length">The length of the data.</param>
        /// <returns>Return true if succeed, otherwise return false.</returns>
        public bool HIDRead(byte[] data, uint length)
        {
            uint i = 0, _RecvPackLength;

            obuf[0] = 0;
            while (length > 0)
            {
                if (!myHidD_GetFeature(hiddev.ReadHandle, obuf, ReportByteLength))
                {
                    return false;
                }
                // Every report after the report ID byte is copied as data, so no length byte is
                // read back. The last chunk is cut to the bytes still wanted.
                _RecvPackLength = (uint)((ReportByteLength - 1) > length ? length : (ReportByteLength - 1));
                Array.Copy(obuf, 1, data, i, _RecvPackLength);

                i += _RecvPackLength;
                length -= _RecvPackLength;
            }

            return true;
        }

        /// <summary>
        /// Send_Feature 函数.
        /// </summary>
        public static bool myHidD_SetFeature(int hWrite, byte[] data, uint dlength)
        {
            // Passing data[0] by ref pins the whole array for the native call. An empty array
            // throws before the call is made.
            return myNativeMethods.HidD_SetFeature(hWrite, ref data[0], (int)dlength);
        }

        /// <summary>
        /// Get_Feature 函数.
        /// </summary>
        public static bool myHidD_GetFeature(int hRead, byte[] data, uint dlength)
        {
            return myNativeMethods.HidD_GetFeature( hRead, ref data[0], (int)dlength);
        }
    }

	/// <summary>
    ///myNativeMethods 包含所有用于对WIN32的访问API
    /// </summary>
    internal sealed class myNativeMethods
    {
		/// <summary>
        /// HIDD_GetFeature函数，获取特征报表
        /// </summary>
        /// <param name="HidDeviceObject">HID设备对应的句柄</param>
        /// <param name="lpReportBuffer">要发送的数据报文缓冲区</param>
        /// <param name="ReportBufferLength">数据报文的长度</param>
        [DllImport("hid.dll", EntryPoint = "HidD_GetFeature")]
        internal static extern bool HidD_GetFeature(Int32 HidDeviceObject, ref byte lpReportBuffer, Int32 ReportBufferLength);

        /// <summary>
        /// HidD_SetFeature 函数
        /// </summary>
        /// <param name="HidDeviceObject">HID设备对应的句柄</param>
        /// <param name="lpReportBuffer">要发送的数据报文缓冲区</param>
        /// <param name="ReportBufferLength">数据报文的长度</param>
        [DllImport("hid.dll", EntryPoint = "HidD_SetFeature")]
        internal static extern bool HidD_SetFeature(Int32 HidDeviceObject, ref byte lpReportBuffer, Int32 ReportBufferLength);
    }
}
