using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Management;
using System.Threading;
using Common;

namespace DriverLayer
{
    /// <summary>
    /// Class for detecting which type of device is connected; PSE, PSTX or NODEVICE.
    /// </summary>
    public static class DetectDeviceType
    {
        /// <summary>
        /// Devices is detected by checking available devices on all USB ports and look for specific devices
        /// </summary>
        /// <returns>The type of devices, PSE, PSTX or NODEVICE</returns>
        public static string GetDeviceType()
        {
            // Every call blocks the caller for two seconds before the first WMI query, so this
            // must not run on a UI thread that has to stay responsive.
            Thread.Sleep(2000);//Allow time for USB Ports to return a good result

            // The PSE check runs first; a PSTX found as well gives "TWODEVICE" rather than either
            // single name.
            if (SoftStarterInfo.LookForPSE())
            {
                if (!COMPortInfo.LookForPSTX())
                {
                    deviceType = "PSE";
                }
                else
                {
                    deviceType = "TWODEVICE";
                }
            }
            else if (COMPortInfo.LookForPSTX())
            {
                deviceType = "PSTX";
            }
            else
            {
                deviceType = "NODEVICE";
            }

            return deviceType;
        }
        /// <summary>
        /// Looks for PSTX Device to check if there exists some PSTX device connected.
        /// </summary>
        /// <returns>True if the device is connected, else false.</returns>
        public static bool LookForPSTX()
        {
            return COMPortInfo.LookForPSTX();
        }

        /// <summary>
        /// Returns the COM interface port number of the PSTX Device connected to the system
        /// </summary>
        /// <returns>
        /// COM Port number of the connected PSTX Device
        /// If there exists multiple PSTX Device connected to the system, the port number of the first found device will be returned
        /// If there is no PSTX Device connected to the system, -1 will be returned
        /// </returns>               
        /// <remarks>
        /// The COM port number of the connected PSTX Device can be used as a parameter for the OpenConnection function call.
        /// If there exists multiple PSTX Device connected to the system, the port number of the first found device will be returned
        /// If there is no PSTX Device connected to the system, -1 will be returned.
        /// </remarks>
        public static int GetCOMDevice(IntPtr lParam)
        {
            return COMPortInfo.GetCOMDevice(lParam);
        }

        /// <summary>
        /// Gets if the connected device is a PSE or PSTX
        /// </summary>
        /// <param name="lParam">Substract from the DeviceChanged Event</param>
        /// <returns>
        /// returns if the connected device is a PSE, also acounting for the PSTX:es running PSE mode
        /// </returns>
        public static bool DeviceIsSoftstarter(IntPtr lParam)
        {
            return COMPortInfo.DeviceIsSoftstarter(lParam);
        }

        /// <summary>
        /// Returned by ScanPort when no PSTX port is listed. Port numbers of 255 or above cannot be
        /// told apart from this value there.
        /// </summary>
        public static byte CDC_DEVICE_NOT_FOUND = 255;
        /// <summary>
        /// Static and shared by every call; it is overwritten on every call to GetDeviceType, so
        /// concurrent callers can see each other's result.
        /// </summary>
        static string deviceType = string.Empty;
    }

    /// <summary>
    /// Lists serial ports through WMI and reads the structures Windows passes with device-change
    /// notices.
    /// </summary>
    internal class COMPortInfo
    {
        private const int DBT_DEVTYP_PORT = 0x00000003;

        public string Name { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Layout mirrors the Win32 DEV_BROADCAST_DEVICEINTERFACE header. Field order and sizes
        /// must not change, or PtrToStructure reads the name from the wrong offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string dbcc_name;
        };


        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        struct DEV_BROADCAST_PORT
        {
            public int dbcp_size;
            public int dbcp_devicetype;
            public int dbcp_reserved;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string dbcp_name;
        }
        
        /// <summary>
        /// Common header shared by all DEV_BROADCAST structures; only dbch_devicetype is used to
        /// decide which full structure to read.
        /// </summary>
        struct DEV_BROADCAST_HDR
        {
            public int dbch_size;
            public int dbch_devicetype;
            public int dbch_reserved;
        }

        
        /// <summary>
        /// Returns every working Plug and Play entity whose caption contains "(COM", with Name set
        /// to the text after the last "(COM" minus parentheses, e.g. "Foo (COM7)" gives "COM7".
        /// Returns an empty list if WMI fails twice.
        /// </summary>
        private static List<COMPortInfo> GetCOMPortsInfo()
        {
            //PSTX service appears under the Caption "PSTX Softstarter VCP_USB communication port"

            List<COMPortInfo> comPortInfoList = new List<COMPortInfo>();
            ConnectionOptions options = ProcessConnection.ProcessConnectionOptions();
            ManagementScope connectionScope = ProcessConnection.ConnectionScope(Environment.MachineName, options, @"\root\CIMV2");

            // ConfigManagerErrorCode = 0 keeps only devices Windows reports as working, so a PSTX
            // with a driver problem is not listed.
            ObjectQuery objectQuery = new ObjectQuery("SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0");
            ManagementObjectSearcher comPortSearcher = new ManagementObjectSearcher(connectionScope, objectQuery);
            using (comPortSearcher)
            {
                String caption = null;
                ManagementObjectCollection comPortCollection;
                // One retry after a three-second wait; a second failure yields an empty list,
                // which callers treat the same as no device.
                try{
                    comPortCollection = comPortSearcher.Get();
                }
                catch (SystemException)
                {
                    //Problem with WMI, try again after 3 seconds
                    System.Threading.Thread.Sleep(3000);
                    try
                    {
                        comPortCollection = comPortSearcher.Get();
                    }
                    catch (Exception)
                    {
                        return comPortInfoList;
                    }
                }

                using (comPortCollection)
                {
                    foreach (ManagementObject pnpEntity in comPortCollection)
                    {
                        if (pnpEntity != null)
                        {
                            object captionObj = pnpEntity["Caption"];
                            if (captionObj != null)
                            {
                                caption = captionObj.ToString();
                                if (caption.Contains("(COM"))
                                {
                                    COMPortInfo comPortInfo = new COMPortInfo();
                                    comPortInfo.Name = caption.Substring(caption.LastIndexOf("(COM")).Replace("(", string.Empty).Replace(")", string.Empty);
                                    comPortInfo.Description = caption;
                                    comPortInfoList.Add(comPortInfo);
                                }
                            }

                        }
                    }
                }
            }

            return comPortInfoList;
        }

        public static byte ScanPort()
        {
            List<COMPortInfo> devices = GetCOMPortsInfo();
            foreach (COMPortInfo item in devices)
            {
                if (item.Description.Contains("PSTX Softstarter"))
                {
                    // "COM12" becomes 12 and only its low byte is returned, so 256 wraps to 0 and
                    // 255 matches CDC_DEVICE_NOT_FOUND. A name that does not parse as a number
                    // throws here.
                    return BitConverter.GetBytes(Convert.ToInt32(item.Name.TrimStart(new Char[] { 'C', 'O', 'M' })))[0];
                }
            }
            return DetectDeviceType.CDC_DEVICE_NOT_FOUND;
        }

        /// <summary>
        /// Matches on the caption substring "PSTX Softstarter"; any number of matches gives true.
        /// </summary>
        public static bool LookForPSTX()
        {
            bool isPSTXConnected = false;
            List<COMPortInfo> devices = GetCOMPortsInfo();
            foreach (COMPortInfo item in devices)
            {
                if (item.Description.Contains("PSTX Softstarter"))
                {
                    isPSTXConnected = true;
                }
            }
            return isPSTXConnected;
        }




        /// <summary>
        /// Converts connected device event handle to a COM port of the device     
        /// </summary>
        /// <param name="lParam">Event handle pointer</param>
        /// <returns>The COM port of the connected PSTX device</returns>
        public static int GetCOMDevice(IntPtr lParam)
        {
            try
            {
                //The lParam pointer is the address of a structure corresponding to the content of the wParam...
                DEV_BROADCAST_HDR dbch = (DEV_BROADCAST_HDR)Marshal.PtrToStructure(lParam, typeof(DEV_BROADCAST_HDR));
                // Only port notices are decoded; any other device type, a name not starting with
                // "COM", or any exception gives -1.
                if (dbch.dbch_devicetype == DBT_DEVTYP_PORT)
                {
                    DEV_BROADCAST_PORT portInfo = (DEV_BROADCAST_PORT)Marshal.PtrToStructure(lParam, typeof(DEV_BROADCAST_PORT));
                    string port = portInfo.dbcp_name;
                    //Ports are generally announced as 'COM"
                    if (port.Length > "COM".Length && port.Substring(0, 3) == "COM")
                    {
                        // "COM4" gives 4. A non-numeric suffix throws and is caught, giving -1.
                        return Convert.ToInt32(port.Substring(3));
                    }
                }
                return -1;
            }
            catch (Exception)
            { return -1; }
        }

        // Most computers will use DBT_DEVTYP_PORT
        // Usb serial adapters <em>may</em> use DBT_DEVTYP_DEVICEINTERFACE
        const int DBT_DEVTYP_DEVICEINTERFACE = 0x00000005;

        /// <summary>
        /// Gets if the connected device is a PSE or PSTX
        /// </summary>
        /// <param name="lParam">Substract from the DeviceChanged Event</param>
        /// <returns>
        /// returns if the connected device is a PSE, also acounting for the PSTX:es running PSE mode
        /// </returns>
        public static bool DeviceIsSoftstarter(IntPtr lParam)
        {
            try
            {
                int broadcastType;
                // Offset 4 skips the 4-byte size field and reads dbch_devicetype directly from the
                // header.
                broadcastType = Marshal.ReadInt32(lParam + 4);
                if (broadcastType == DBT_DEVTYP_DEVICEINTERFACE)
                {
                    //This struct appear to report correctly for usb's
                    DEV_BROADCAST_DEVICEINTERFACE lpdbv = (DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(lParam, typeof(DEV_BROADCAST_DEVICEINTERFACE));
                    //DBCC_CLASSGUID: {86E0D1E0-8089-11D0-9CE4-08003E301F73}
                    string interfaceName = lpdbv.dbcc_name;

                    // Case-sensitive substring test on the device interface path; any other notice
                    // type gives false.
                    if (interfaceName.Contains("PSE") || interfaceName.Contains("PSTX"))
                        return true;
                }
                return false;
            }
            catch (Exception)
            { return false; }
        }
    }

    internal class SoftStarterInfo
    {
        public string Description { get; set; }

        

        
        /// <summary>
        /// Unlike the COM port query this one has no ConfigManagerErrorCode filter, so devices
        /// Windows reports as failing also count.
        /// </summary>
        private static List<SoftStarterInfo> GetSoftStarterInfo()
        {
            //PSE appears under the Caption "PSEx Service"

            List<SoftStarterInfo> SoftStarterInfoList = new List<SoftStarterInfo>();
            ConnectionOptions options = ProcessConnection.ProcessConnectionOptions();
            ManagementScope connectionScope = ProcessConnection.ConnectionScope(Environment.MachineName, options, @"\root\CIMV2");

            ObjectQuery objectQuery = new ObjectQuery("SELECT * FROM Win32_PnPEntity");
            ManagementObjectSearcher PSESearcher = new ManagementObjectSearcher(connectionScope, objectQuery);
            using (PSESearcher)
            {
                String caption = null;
                ManagementObjectCollection PSECollection;
                try
                {
                    PSECollection = PSESearcher.Get();
                }
                catch (SystemException)
                {
                    //Problem with WMI, try again after 3 seconds
                    System.Threading.Thread.Sleep(3000);
                    try
                    {
                        PSECollection = PSESearcher.Get();
                    }
                    catch (Exception)
                    {
                        return SoftStarterInfoList;
                    }
                }

                using (PSECollection)
                {
                    foreach (ManagementObject pnpEntity in PSECollection)
                    {
                        if (pnpEntity != null)
                        {
                            object captionObj = pnpEntity["Caption"];
                            if (captionObj != null)
                            {
                                caption = captionObj.ToString();
                                // Any caption containing "PSE" is kept, whether or not it is a
                                // serial port.
                                if (caption.Contains("PSE"))
                                {
                                    SoftStarterInfo SoftStarterInfo = new SoftStarterInfo();
                                    SoftStarterInfo.Description = caption;
                                    SoftStarterInfoList.Add(SoftStarterInfo);
                                }
                            }

                        }
                    }
                }
            }

            return SoftStarterInfoList;
        }

        //This function used to determine if a PSE-device exists in the list 

        /// <summary>
        /// Looks for PSE Device in list of connected devices to check if there exists some PSE device connected.
        /// </summary>
        /// <returns>True if the device is connected, else false.</returns>
        public static bool LookForPSE()
        {
            bool isPSEConnected = false;
            List<SoftStarterInfo> devices = GetSoftStarterInfo();
            foreach (SoftStarterInfo item in devices)
            {
                if (item.Description.Contains("PSE"))
                {
                    isPSEConnected = true;
                }
            }

            return isPSEConnected;
        }
    }
}
