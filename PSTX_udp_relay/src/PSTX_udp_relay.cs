using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Management;
using DataLink;
using DRAVEVIO.NordeNo.UdpRelay;

namespace DRAVEVIO.NordeNo
{
    public class PSTX_udp_relay
    {
        /// <summary>
        /// WMI query text; only serial ports whose Name begins with "PSTX Softstarter" are
        /// returned, and only DeviceID is selected, so each result has one property.
        /// </summary>
        public static string com_port_query = "select DeviceID from Win32_SerialPort where Name LIKE 'PSTX Softstarter%'";
        public PSTX_udp_relay()
        {
        }

        /// <summary>
        /// Gets the serial ports that are used by PSTX devices
        /// </summary>
        /// <remarks>
        /// uses the system (WMI call) to find devices
        /// </remarks>
        /// <returns>
        /// all comports matching the PSTX serial devices
        /// </returns>
        public static List<byte> get_com_ports()
        {
            List<byte> com_ports = new List<byte>();

            ManagementObjectSearcher Searcher = new ManagementObjectSearcher( com_port_query );
            foreach (ManagementObject queryObj in Searcher.Get())
            {
                foreach (PropertyData Property in queryObj.Properties)
                {
                    // DeviceID is expected as "COM" plus a number; dropping the first three
                    // characters leaves the number. "COM7" gives 7. A number above 255 or a
                    // non-numeric id throws here and ends the whole scan.
                    byte id = Convert.ToByte(Property.Value.ToString().Remove(0, 3));
                    com_ports.Add(id);
                }
            }

            return com_ports;
        }

        /// <summary>
        /// Starts the udp relay (ncom) for a PSTX device
        /// </summary>
        /// <param name="com_port">the clients com port used to find the PSTX device</param>
        /// <param name="pc_com_port">the valuable port for commands</param>
        /// <param name="pc_com_log_port">the valuable port for reading log messages</param>
        /// <param name="tftp_port">the valuable port for tftp communication (used by a predefined tftp server)</param>
        /// <param name="hmi_tftp_port">the valuable port for ifx5 device tftp communication, use when available</param>
        /// <returns>
        /// if succes the udp relay control object is returned, otherwise null
        /// </returns>
        public static UdpRelay.UdpRelay start_udp_relay(byte com_port,  ushort pc_com_port , ushort pc_com_log_port=0, ushort tftp_port=0, ushort hmi_tftp_port=0)
        {
            UdpRelay.UdpRelay udp_relay=null;
            DataLink.Config dlConfig = new DataLink.Config();
            List<AddressMapping> addressMappings = new List<AddressMapping>();
            // UseDefault fills the config and a default mapping list; the mappings are cleared
            // below, so only the serial link defaults are kept.
            new UdpRelay.Config(ref dlConfig, null).UseDefault(ref dlConfig, addressMappings);

            // portNr takes the bare COM number, as produced by get_com_ports.
            dlConfig.portNr=com_port;

            // Address mapping rules
            addressMappings.Clear();
            // add 192.168.11.99:PC_COM_PORT => 192.168.12.207:10255
            addressMappings.Add(new AddressMapping("192.168.11.99", pc_com_port, "192.168.12.207", 10255, true));
            // add 192.168.11.99:PC_COM_LOG_PORT => 192.168.12.207:10256
            if (pc_com_log_port != 0)  addressMappings.Add(new AddressMapping("192.168.11.99", pc_com_log_port, "192.168.12.207", 10256, true));
            // add 192.168.11.99:TFTP_PORT => 192.168.12.207:69
            if (tftp_port != 0)  addressMappings.Add(new AddressMapping("192.168.11.99", tftp_port, "192.168.12.207", 69, true));
            if (hmi_tftp_port != 0)  addressMappings.Add(new AddressMapping("192.168.11.99", hmi_tftp_port, "192.168.11.205", 69, true));

            // The data link is created before the relay so it can be disposed if the relay cannot
            // bind its UDP sockets.
            DataLink.DataLink dataLink = new DataLink.DataLink(dlConfig);
            try
            {
                udp_relay = new UdpRelay.UdpRelay(addressMappings, dataLink);
            }
            catch (SocketException)
            {
                // Only a SocketException is caught; the link is released so the serial port is not
                // left held by a relay that never started.
                dataLink.Dispose();
                udp_relay = null;
            }
            return udp_relay;
        }
        /// <summary>
        /// Same as start_udp_relay but on the 192.168.13.x addresses, with the serial baud rate
        /// forced to 921600 and no HMI TFTP mapping.
        /// </summary>
        public static UdpRelay.UdpRelay start_udp_relay_cb(byte com_port, ushort pc_com_port, ushort pc_com_log_port = 0, ushort tftp_port = 0)
        {
            UdpRelay.UdpRelay udp_relay = null;
            DataLink.Config dlConfig = new DataLink.Config();
            List<AddressMapping> addressMappings = new List<AddressMapping>();
            new UdpRelay.Config(ref dlConfig, null).UseDefault(ref dlConfig, addressMappings);

            dlConfig.portNr = com_port;
            dlConfig.baudrate = 921600;

            // Address mapping rules
            addressMappings.Clear();
            // add 192.168.13.99:PC_COM_PORT => 192.168.13.207:10255
            addressMappings.Add(new AddressMapping("192.168.13.99", pc_com_port, "192.168.13.207", 10255, true));
            // add 192.168.13.99:PC_COM_LOG_PORT => 192.168.13.207:10256
            if (pc_com_log_port != 0) addressMappings.Add(new AddressMapping("192.168.13.99", pc_com_log_port, "192.168.13.207", 10256, true));
            // add 192.168.13.99:TFTP_PORT => 192.168.13.207:69
            if (tftp_port != 0) addressMappings.Add(new AddressMapping("192.168.13.99", tftp_port, "192.168.13.207", 69, true));

            DataLink.DataLink dataLink = new DataLink.DataLink(dlConfig);
            try
            {
                udp_relay = new UdpRelay.UdpRelay(addressMappings, dataLink);
            }
            catch (SocketException)
            {
                dataLink.Dispose();
                udp_relay = null;
            }
            return udp_relay;
        }
        /// <summary>
        /// Starts the udp relay (ncom) for a PSTX device
        /// finds the comport of the serial number from the connected PSTX devices
        /// </summary>
        /// <param name="serial">the serial number from the PSTX device, it must be available on the connected comports</param>
        /// <param name="pc_com_port">the valuable port for commands</param>
        /// <param name="pc_com_log_port">the valuable port for reading log messages</param>
        /// <param name="tftp_port">the valuable port for tftp communication (used by a predefined tftp server)</param>
        /// <param name="hmi_tftp_port">the valuable port for ifx5 device tftp communication, use when available</param>
        /// <returns>
        /// if succes the udp relay control object is returned, otherwise null
        /// </returns>
        public static UdpRelay.UdpRelay start_udp_relay_by_serial(string serial, ushort pc_com_port, ushort pc_com_log_port = 0, ushort tftp_port = 0, ushort hmi_tftp_port = 0)
        {
            byte com_port=0;

            // Zero means the serial is not in the port file; a known port is tried first to avoid
            // probing every device.
            com_port = DB_get_comport_by_serial(serial);

            List<byte> com_ports = PSTX_udp_relay.get_com_ports();

            // Each check below disposes the relay and clears the online flag when the stored port
            // no longer holds this serial, then falls through to a full search.
            if (com_port != 0)
            {
                if (com_ports.Contains(com_port))
                {
                    // The relay must be up before hostTarget.init, because the serial number is
                    // read through pc_com_port over the relay.
                    UdpRelay.UdpRelay relay = start_udp_relay(com_port, pc_com_port, pc_com_log_port, tftp_port, hmi_tftp_port);
                    HostTargetLib hostTarget = new HostTargetLib(HostTargetLib.HOST_TARGET_PSTX);
                    hostTarget.init(pc_com_port);
                    string check_sn=""; 
                    // A nonzero result is a read failure; null is returned here without falling
                    // back to the search.
                    if (hostTarget.get_cb_hw_serial_number(ref check_sn) != HostTargetLib.S_SUCCESS)
                    {
                        hostTarget.exit();
                        relay?.Dispose();
                        return null;
                    }
                    if (serial == check_sn)
                    {
                        hostTarget.exit();
                        PSTX_database.Update(com_port, serial, pc_com_port, true);
                        return relay;
                    }
                    else
                    {
                        hostTarget.exit();
                        relay?.Dispose();
                        PSTX_database.Update(com_port, serial, pc_com_port, false);
                    }
                }
                else
                {
                    // The stored port is no longer present, so the entry is kept but marked
                    // offline with no relay port.
                    PSTX_database.Update(com_port, serial, 0, false);
                }
            }



            // Search_cb releases every relay it opens, so a new one is started on the port it
            // finds.
            com_port = Search_cb(serial, com_ports, pc_com_port);

            if (com_port != 0)
            {
                UdpRelay.UdpRelay relay = start_udp_relay(com_port, pc_com_port, pc_com_log_port, tftp_port, hmi_tftp_port);
                PSTX_database.Update(com_port, serial, pc_com_port, true);
                return relay;
            }

            return null;
        }
        /// <summary>
        /// Stops the udp relay (ncom), due to an unresponsive device or an error
        /// </summary>
        /// <param name="udp_relay">the udp relay object</param>
        /// <returns>
        /// Returns true on succes
        /// </returns>
        public static bool Close(UdpRelay.UdpRelay udp_relay)
        {
            // Always returns true; any exception from Dispose propagates instead.
            udp_relay.Dispose();
            return true;
        }
        /// <summary>
        /// starts and udp relay, reads the serial number and stops the relay
        /// </summary>
        /// <param name="com_port">the clients com port connected to the PDTX device</param>
        /// <param name="tmp_port">the temporary valuable port for serial commands</param>
        /// <returns>
        /// the serial number of the PSTX device, or empty if error
        /// </returns>
        public static string Read_serial(byte com_port, ushort tmp_port)
        {
            // Starts a relay with only the command mapping on tmp_port; both the relay and the
            // host link are released before returning, so tmp_port can be reused for the next
            // probe.
            UdpRelay.UdpRelay relay=start_udp_relay(com_port, tmp_port);
            // No relay, no answer: the port is given up as unread.
            if (relay == null) return "";
            HostTargetLib hostTarget = new HostTargetLib(HostTargetLib.HOST_TARGET_PSTX);
            hostTarget.init(tmp_port);
            string serial="";
            // An empty string signals failure to callers, so a failed read is never mistaken for a
            // device serial.
            if (hostTarget.get_cb_hw_serial_number(ref serial) != HostTargetLib.S_SUCCESS)
            {
                serial = "";
            }
            hostTarget.exit();
            relay.Dispose();
            return serial;
        }
        /// <summary>
        /// Search_cb
        /// </summary>
        /// <param name="serial">the searched serial number</param>
        /// <param name="com_ports">clients com ports connected to the PSTX devices</param>
        /// <param name="tmp_port">temporary valuable port for serial commands</param>
        /// <returns>
        /// the comport of the device with the searched serial number otherwise zero
        /// </returns>
        private static byte Search_cb(string serial, List<byte> com_ports, ushort tmp_port)
        {
            List<PSTX_database.PSTX_info> pstx_devices = PSTX_database.Load_database();

            // The first pass tries ports absent from the file; ports already listed are more
            // likely to hold a known, different device.
            foreach (byte com_port in com_ports)
            {
                if (PSTX_database.Comport_exists(com_port, pstx_devices) == false)
                {
                    string read_serial=Read_serial(com_port, tmp_port);
                    if (read_serial == serial)
                    {
                        return com_port;
                    }
                    else if (read_serial != "")
                    {
                        PSTX_database.Update(com_port, read_serial, 0, true);
                    }
                }
            }
            // The second pass covers the listed ports, since a file entry can be stale after
            // devices are swapped.
            foreach (byte com_port in com_ports)
            {
                if (PSTX_database.Comport_exists(com_port, pstx_devices))
                {
                    string read_serial = Read_serial(com_port, tmp_port);
                    if (read_serial == serial)
                    {
                        return com_port;
                    }
                    else if (read_serial != "")
                    {
                        PSTX_database.Update(com_port, read_serial, 0, true);
                    }
                }
            }

            return 0;
        }
        private static byte DB_get_comport_by_serial(string serial)
        {
            return PSTX_database.Get_by_serial(serial).Com_port();
        }
    }
}
