/*
 * Keeps a plain-text table of PSTX devices in a fixed file under ProgramData, one line per device
 * holding COM port, serial number, UDP port and online flag. Get_by_serial and Update reload the
 * whole file through Load_database; Update edits that list in memory and rewrites the file through
 * Store_database only when something changed. Get_by_serial returns a blank record with COM port 0
 * when nothing matches. Store_database asks PSTX_udp_relay.get_com_ports for the ports present now
 * and marks every record on an absent port offline.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DRAVEVIO.NordeNo
{
    public class PSTX_database
    {
        /// <summary>
        /// One device record, read and changed through overloaded getter and setter method pairs of
        /// the same name.
        /// </summary>
        public class PSTX_info
        {
            private byte com_port;
            private string serial;
            private ushort port;
            private bool online;
            public PSTX_info(byte comport, string serial, ushort port=0, bool online=false)
            {
                this.com_port = comport;
                this.serial = serial;
                this.port = port;
                this.online = online;
            }
            /// <summary>
            /// Parses the text form written by Store_database, e.g. "COM7 X1 5000 Online" gives
            /// com_port 7, port 5000, online true. The COM check ignores case. com_port stays 0 for
            /// "COM" alone, a missing prefix, or a number that won't fit a byte, such as COM300. An
            /// unparsable port gives 0, and any word other than "online" means offline.
            /// </summary>
            public PSTX_info(string comport, string serial, string port = "0", string online = "offline")
            {
                if (comport.Length >= 4 && ( comport.Substring(0, 3).ToUpper() == "COM"))
                {
                    try
                    {
                        this.com_port = byte.Parse(comport.Substring(3));
                    }
                    catch
                    {
                        this.com_port = 0;
                    }
                }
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
            public byte Com_port()
            {
                return com_port;
            }
            public void Com_port(byte comport)
            {
                this.com_port = comport;
            }
            public string Serial()
            {
                return serial;
            }
            public void Serial(string serial)
            {
                this.serial = serial;
            }
            public ushort Port()
            {
                return port;
            }
            public void Port(ushort port)
            {
                this.port = port;
            }
            public bool Online()
            {
                return online;
            }
            public void Online(bool online)
            {
                this.online = online;
            }
        }
        /// <summary>
        /// Linear search on a freshly loaded list, so the first record with that serial wins.
        /// </summary>
        public static PSTX_info Get_by_serial(string serial)
        {
            List<PSTX_info> pstx_devices = Load_database();
            foreach (PSTX_info info in pstx_devices)
            {
                if (info.Serial() == serial)
                {
                    return info;
                }
            }
            return new PSTX_info(0, "", 0, false);

        }
        /// <summary>
        /// Merges one observation into the table. The first record matching either the COM port or
        /// the serial takes all four new values, and every later match is dropped. For example,
        /// with "COM3 A" and "COM5 B" stored, Update(5, "A") turns the first into "COM5 A" and
        /// removes "COM5 B". Afterwards no two records share that port or that serial.
        /// </summary>
        public static void Update(byte comport, string serial, ushort port = 0, bool online = false)
        {
            List<PSTX_info> pstx_devices = Load_database();

            List<PSTX_info> to_remove = new List<PSTX_info>();
            bool dirty = false;
            bool found = false;
            //find and update
            foreach (PSTX_info info in pstx_devices)
            {
                // if the com port is known or the serial number is known then update or delete
                // the com port re-used so accept this if serial number not in the list
                // the serial is unique in theory, all added serial numbers are added, maybe remove not in the list
                // but the serial numbers are known, so are added once
                // two equal serial numbers connected result in a error for the client

                if ((info.Com_port() == comport) || (info.Serial() == serial))
                {
                    if (found == false)
                    {
                        found = true;
                        // first found, update
                        if (info.Com_port() != comport)
                        {
                            info.Com_port(comport);
                            dirty = true;
                        }
                        if (info.Serial() != serial)
                        {
                            info.Serial(serial);
                            dirty = true;
                        }
                        if (info.Port() != port)
                        {
                            info.Port(port);
                            dirty = true;
                        }
                        if (info.Online() != online)
                        {
                            info.Online(online);
                            dirty = true;
                        }
                    }
                    else
                    {
                        to_remove.Add(info);
                        dirty = true;
                    }
                }
            }

            // Removal happens after the loop because removing from a List while a foreach
            // enumerates it throws.
            foreach (PSTX_info info in to_remove)
            {
                pstx_devices.Remove(info);
            }

            // Neither the port nor the serial was known, so a new record is appended.
            if (found == false)
            {
                PSTX_info info = new PSTX_info(comport, serial, port, online);
                pstx_devices.Add(info);
                dirty = true;
            }

            if (dirty)
            {
                Store_database(pstx_devices);
            }
        }
        public static List<PSTX_info> Load_database()
        {
            List<PSTX_info> pstx_devices = new List<PSTX_info>();
            // Same path as in Store_database; both must change together.
            string filename = "C:\\ProgramData\\DRAVEVIO NordeNo\\PSTX NCom" + "\\PSTX_devices.db";

            try
            {
                StreamReader reader = new StreamReader(filename);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Fields are split on whitespace, so lines with fewer than four fields are
                    // skipped and extra fields are ignored.
                    string[] words = line.Split(new char[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length >= 4)
                    {
                        pstx_devices.Add(new PSTX_info(
                            words[0],
                            words[1],
                            words[2],
                            words[3]));
                    }
                }
                reader.Close();
            }
            catch
            {
                // whatever missing or corrupt, ignore the known PSTX devices except the one in the current search
            }
            return pstx_devices;
        }
        /// <summary>
        /// Checks only the list passed in, not the file, so callers can test many ports against one
        /// load.
        /// </summary>
        public static bool Comport_exists(byte com_port, List<PSTX_info> pstx_devices)
        {
            foreach (PSTX_info info in pstx_devices)
            {
                if (info.Com_port() == com_port)
                {
                    return true;
                }
            }
            return false;
        }
        public static void Store_database(List<PSTX_info> pstx_devices)
        {
            string filename = "C:\\ProgramData\\DRAVEVIO NordeNo\\PSTX NCom" + "\\PSTX_devices.db";

            // The ports found now by WMI; records on other ports cannot be online.
            List<byte> com_ports = PSTX_udp_relay.get_com_ports();

            // Creates or overwrites the whole file with the list given.
            StreamWriter writer = new StreamWriter(filename);
            foreach (PSTX_info info in pstx_devices)
            {
                // info reused, so cleanup the online flag when we know it is removed
                if (com_ports.Contains(info.Com_port()) == false)
                {
                    info.Online(false);
                }
                string online = "Offline";
                if (info.Online())
                {
                    online = "Online";
                }
                // Writes the "COMn serial port Online|Offline" layout that the string constructor
                // parses back.
                writer.WriteLine("COM{0} {1} {2} {3}",info.Com_port(), info.Serial(), info.Port(), online);
            }
            writer.Close();
        }
    }
}
