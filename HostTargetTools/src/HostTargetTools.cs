/*
 * Lists serial ports that the Windows device database reports, and finds which plugged port
 * belongs to a board with a given hardware serial number. GetPstxComPorts walks USB parents
 * matching a vendor and product id and collects the COM ports of their children, while
 * GetAllComPorts lists the ports class without that filter. GetPstxComPortBySerial first tries the
 * port remembered for that serial in a text cache, confirming it by connecting and reading the
 * serial back. If that fails, Search_cb probes the plugged ports and records each answer. The
 * cache keeps no state in memory: every lookup reads the whole file, and every store rewrites it.
 */
using System;
using System.Collections.Generic;
using DRAVEVIO.NordeNo.DevicesDbIf;
using System.IO;

namespace DRAVEVIO.NordeNo
{
    public class HostTargetTools
    {

        /// <summary>
        /// Vendor and product ids passed to GetUsbDevicesByVidPid, so that GetPstxComPorts only
        /// walks matching USB devices.
        /// </summary>
        private const uint PstxVID = 0xC1CA;
        private const uint PstxPID = 0xBABE;
        private const uint PseVID = 0x21A2;
        private const uint PsePID = 0x0100;

        //######################PSTX DEVICES#####################

        public static List<ComPort> GetPstxComPorts()
        {
            List<ComPort> com_ports = new List<ComPort>();
            // The database is opened on the USB enumerator, and each matching device is a parent
            // whose children are checked for a port, so one device with two serial functions
            // yields two entries sharing a device id and location.
            DevicesDbIf.DevicesDbIf dbIf = new DevicesDbIf.DevicesDbIf(null, "USB", true);
            var pstx_devices = dbIf.GetUsbDevicesByVidPid(PstxVID, PstxPID);
            foreach (DeviceListItem dev in pstx_devices)
            {
                var children = dbIf.GetChildren(dev);
                foreach (DeviceListItem child in children)
                {
                    var comport = dbIf.GetDeviceComPort(child);
                    // Only a null port name skips the child here; an empty name is kept, unlike in
                    // GetAllComPorts.
                    if (comport != null)
                    {
                        // Device id and location come from the USB parent, while the description
                        // comes from the child that owns the port.
                        var devid = dbIf.GetDeviceId(dev);
                        var description = dbIf.GetProperty(child, DevicesDbIf.DevicesDbIf.SPDRP.SPDRP_DEVICEDESC);
                        var locInfo = dbIf.GetProperty(dev, DevicesDbIf.DevicesDbIf.SPDRP.SPDRP_LOCATION_INFORMATION);
                        var locPath = dbIf.GetProperty(dev, DevicesDbIf.DevicesDbIf.SPDRP.SPDRP_LOCATION_PATHS);
                        ComPort _comport = new ComPort(comport, devid, description, locInfo, locPath);
                        com_ports.Add(_comport);
                    }
                }
            }
            return com_ports;
        }


        public static List<ComPort> GetAllComPorts()
        {
            List<ComPort> com_ports = new List<ComPort>();
            // Opened with a class id and no enumerator, and the ports are listed by the class name
            // Ports, so no vendor or product filter is applied.
            DevicesDbIf.DevicesDbIf dbIf = new DevicesDbIf.DevicesDbIf("4d36e978-e325-11ce-bfc1-08002be10318", null, true);
            var ports = dbIf.GetUsbDevicesByClass("Ports");
            foreach (DeviceListItem dev in ports)
            {
                var comport = dbIf.GetDeviceComPort(dev);
                if (comport != null && comport != "")
                {
                    // Here the port node is the listed device itself, so id and location are read
                    // from its parent to match the parent-level values that GetPstxComPorts
                    // reports.
                    var parent = dbIf.GetParent(dev);
                    var devid = dbIf.GetDeviceId(parent);
                    var description = dbIf.GetProperty(dev, DevicesDbIf.DevicesDbIf.SPDRP.SPDRP_DEVICEDESC);
                    var locInfo = dbIf.GetProperty(parent, DevicesDbIf.DevicesDbIf.SPDRP.SPDRP_LOCATION_INFORMATION);
                    var locPath = dbIf.GetProperty(parent, DevicesDbIf.DevicesDbIf.SPDRP.SPDRP_LOCATION_PATHS);
                    ComPort _comport = new ComPort(comport, devid, description, locInfo, locPath);
                    com_ports.Add(_comport);
                }
            }
            return com_ports;
        }


        /// <summary>
        /// Returns the port name whose board reports exactly this serial, or "" when no plugged
        /// board does; finding the answer may open a connection to several ports.
        /// </summary>
        public static string GetPstxComPortBySerial(string serial)
        {
            // An empty value means nothing is cached; a cached port is used only if it is
            // enumerated now and also answers with the same serial.
            string com_port = "";
            var pstx_info = PSTX_database.Get_by_serial(serial);
            if (pstx_info != null)
            {
                com_port = pstx_info.Com_port;
            }

            var com_ports_pstx = GetPstxComPorts();
            List<string> plugged_ports = new List<string>();
            foreach (var c in com_ports_pstx)
            {
                plugged_ports.Add(c.Port);
            }

            // Example: the cache maps serial A to COM7, COM7 is plugged and its board reports A,
            // so COM7 is returned without probing other ports; if it reports B, the search below
            // runs instead.
            if (com_port != "" && plugged_ports.Exists(value => value == com_port))
            {
                if (PSTX_ReadSerial(com_port) == serial)
                {
                    return com_port;
                }
            }

            // Search_cb probes the plugged ports again, including the cached one that just failed,
            // and rewrites the cache with what it reads.
            com_port = Search_cb(serial, plugged_ports);
            if (com_port != "")
            {
                return com_port;
            }
            return "";
        }

        /// <summary>
        /// Connects, runs the light init and reads the board serial; every failure path returns "",
        /// so callers treat an empty result as no board answering.
        /// </summary>
        private static string PSTX_ReadSerial(string com_port)
        {
            HostTargetLib hostTargetLib_PSTX = new HostTargetLib(HostTargetLib.HOST_TARGET_PSTX);
            if (hostTargetLib_PSTX.connect(com_port) == HostTargetLib.S_SUCCESS &&
                hostTargetLib_PSTX.init_light() == HostTargetLib.S_SUCCESS)
            {
                string serial_from_cb = "";
                // The ref value may hold something after a failed read, so it is reset to keep
                // failure equal to "".
                if (hostTargetLib_PSTX.get_cb_hw_serial_number(ref serial_from_cb) != HostTargetLib.S_SUCCESS)
                {
                    serial_from_cb = "";
                }
                hostTargetLib_PSTX.exit();
                return serial_from_cb;
            }
            // A connect whose init failed is closed too, so the port is not left held; exit does
            // nothing when the connect failed.
            hostTargetLib_PSTX.exit();
            return "";
        }

        /// <summary>
        /// Ports unknown to the cache are probed first, then known ones. Each port that answers is
        /// written to the cache with port number 0, whether or not it matches, and the first match
        /// ends the search, leaving later ports unprobed. Comport_exists reloads the file on each
        /// call, so a port written in the first pass counts as cached in the second and is probed
        /// again.
        /// </summary>
        private static string Search_cb(string serial, List<string> com_ports)
        {
            foreach (var com_port in com_ports)
            {
                if (PSTX_database.Comport_exists(com_port) == false)
                {
                    string serial_from_cb = PSTX_ReadSerial(com_port);
                    if (serial_from_cb != "")
                    {
                        PSTX_database.Update(com_port, serial_from_cb, 0, true);
                        if (serial_from_cb == serial)
                        {
                            return com_port;
                        }
                    }
                }
            }
            foreach (var com_port in com_ports)
            {
                if (PSTX_database.Comport_exists(com_port))
                {
                    string serial_from_cb = PSTX_ReadSerial(com_port);
                    if (serial_from_cb != "")
                    {
                        PSTX_database.Update(com_port, serial_from_cb, 0, true);
                        if (serial_from_cb == serial)
                        {
                            return com_port;
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Static access to the cache file; every call reads the file anew, and Update may rewrite
        /// it.
        /// </summary>
        public class PSTX_database
        {

            public static PSTX_info Get_by_serial(string serial)
            {
                // An unreadable file is treated as empty for lookups; the first record with an
                // equal serial wins.
                var pstx_devices = Load_database() ?? new List<PSTX_info>();
                foreach (var pstx_device in pstx_devices)
                {
                    if (pstx_device.Serial == serial)
                    {
                        return pstx_device;
                    }
                }
                return null;
            }

            /// <summary>
            /// Every record whose port or serial matches is treated as one device: the first such
            /// record takes all four values and any later ones are deleted. Example: records (COM3,
            /// A) and (COM5, B) with Update(COM5, A) leave one record (COM5, A). The file is
            /// written only when something changed.
            /// </summary>
            public static void Update(string comport, string serial, ushort port = 0, bool online = false)
            {
                var pstx_devices = Load_database();
                // Without a readable list nothing is merged, so the call leaves the file as it is.
                if (pstx_devices == null)
                {
                    return;
                }
                List<PSTX_info> _remove = new List<PSTX_info>();
                bool wrt = false;
                bool found = false;
                foreach (var pstx_device in pstx_devices)
                {
                    if (pstx_device.Com_port == comport || pstx_device.Serial == serial)
                    {
                        if (found == false)
                        {
                            found = true;
                            if (pstx_device.Com_port != comport)
                            {
                                pstx_device.Com_port = comport;
                                wrt = true;
                            }
                            if (pstx_device.Serial != serial)
                            {
                                pstx_device.Serial = serial;
                                wrt = true;
                            }
                            if (pstx_device.Port != port)
                            {
                                pstx_device.Port = port;
                                wrt = true;
                            }
                            if (pstx_device.Online != online)
                            {
                                pstx_device.Online = online;
                                wrt = true;
                            }
                        }
                        else
                        {
                            // Duplicates are collected and removed after the loop, because
                            // removing from the list inside its foreach would throw.
                            _remove.Add(pstx_device);
                            wrt = true;
                        }
                    }
                }

                foreach (var p in _remove)
                {
                    pstx_devices.Remove(p);
                }

                // A record is added only for a non-empty port name; an empty port with no match
                // changes nothing.
                if (found == false && comport != "")
                {
                    PSTX_info new_device = new PSTX_info(comport, serial, port, online);
                    pstx_devices.Add(new_device);
                    wrt = true;
                }
                if (wrt)
                {
                    // Store_database recomputes each Online flag from the plugged ports, so the
                    // online value given here does not decide what is stored.
                    Store_database(pstx_devices);
                }
            }

            /// <summary>
            /// Each line is split on spaces and tabs with empty entries dropped; lines with fewer
            /// than four fields are skipped and extra fields are ignored. A missing file or folder
            /// gives an empty list rather than null.
            /// </summary>
            private static List<PSTX_info> Load_database()
            {
                List<PSTX_info> pstx_devices = new List<PSTX_info>();

                var db_path = @"C:\ProgramData\DRAVEVIO NordeNo\PSTX NCom" + @"\PSTX_devices.db";
                try
                {
                    StreamReader sr = new StreamReader(db_path);
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        var items = line.Split(new char[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        if (items.Length >= 4)
                        {
                            // The string constructor parses the port number and the online text.
                            pstx_devices.Add(new PSTX_info(items[0], items[1], items[2], items[3]));
                        }
                    }
                    sr.Close();
                }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
                catch
                {
                    // A file that is there but cannot be read, e.g. while another writer holds it,
                    // is no empty database: null keeps Update from writing over its devices.
                    return null;
                }

                return pstx_devices;
            }

            /// <summary>
            /// Port names are compared exactly, so case and spacing must match what enumeration
            /// returns.
            /// </summary>
            public static bool Comport_exists(string com_port)
            {
                var pstx_devices = Load_database() ?? new List<PSTX_info>();
                foreach (var device in pstx_devices)
                {
                    if (device.Com_port == com_port)
                    {
                        return true;
                    }
                }
                return false;
            }


            /// <summary>
            /// Enumerates the plugged ports first and resets each record's Online flag to whether
            /// its port is plugged now, changing the records in place. It then replaces the whole
            /// file with one line per record.
            /// </summary>
            public static void Store_database(List<PSTX_info> pstx_devices)
            {

                var db_path = @"C:\ProgramData\DRAVEVIO NordeNo\PSTX NCom" + @"\PSTX_devices.db";
                List<string> com_ports = new List<string>();
                var com_port_list = GetPstxComPorts();
                foreach (var port in com_port_list)
                {
                    com_ports.Add(port.Port);
                }

                StreamWriter sw = new StreamWriter(db_path);
                foreach (var pstx_device in pstx_devices)
                {
                    if (com_port_list.Exists(item => item.Port == pstx_device.Com_port))
                    {
                        pstx_device.Online = true;
                    }
                    else
                    {
                        pstx_device.Online = false;
                    }
                    var online = pstx_device.Online ? "Online" : "Offline";
                    // A line looks like "COM7 ABC 0 Online", which Load_database reads back as its
                    // four fields.
                    sw.WriteLine("{0} {1} {2} {3}", pstx_device.Com_port, pstx_device.Serial, pstx_device.Port, online);
                }
                sw.Close();
            }

            /// <summary>
            /// One cache record, holding a port name, a board serial, a number and an online flag.
            /// </summary>
            public class PSTX_info
            {
                string com_port;
                string serial;
                ushort port;
                bool online;

                public PSTX_info(string comport, string serial, ushort port = 0, bool online = false)
                {
                    this.com_port = comport;
                    this.serial = serial;
                    this.port = port;
                    this.online = online;
                }
                /// <summary>
                /// Port text that does not parse as a ushort, such as "70000" or "abc", becomes 0.
                /// The online text is compared after ToUpper, so "Online" and "online" both give
                /// true and anything else gives false.
                /// </summary>
                public PSTX_info(string comport, string serial, string port = "0", string online = "offline")
                {
                    this.com_port = comport;
                    this.serial = serial;
                    try
                    {
                        this.port = ushort.Parse(port);
                    }
                    catch
                    {
                        this.port = 0;
                    }
                    if (online.ToUpper() == "ONLINE")
                    {
                        this.online = true;
                    }
                    else
                    {
                        this.online = false;
                    }
                }

                public string Com_port
                {
                    get { return com_port; }
                    set { com_port = value; }
                }
                public string Serial
                {
                    get { return serial; }
                    set { serial = value; }
                }
                public ushort Port
                {
                    get { return port; }
                    set { port = value; }
                }
                public bool Online
                {
                    get { return online; }
                    set { online = value; }
                }
            }
        }


        /// <summary>
        /// Holds the values one enumeration step read for a port: its name, the device id, the
        /// description and the location information and path.
        /// </summary>
        public class ComPort
        {

            private string _comport;
            private string _device_id;
            private string _desciption;
            private string _location_information;
            private string _location_path;

            public ComPort(string comport, string device_id, string desciption, string location_information, string location_path)
            {
                _comport = comport;
                _device_id = device_id;
                _desciption = desciption;
                _location_information = location_information;
                _location_path = location_path;
            }

            public string Port
            {
                get { return _comport; }
                set { _comport = value; }
            }

            public string DeviceId
            {
                get { return _device_id; }
                set { _device_id = value; }
            }

            public string Desciption
            {
                get { return _desciption; }
                set { _desciption = value; }
            }

            public string LocationInformation
            {
                get { return _location_information; }
                set { _location_information = value; }
            }

            public string LocationPath
            {
                get { return _location_path; }
                set { _location_path = value; }
            }
        }
    }
}
