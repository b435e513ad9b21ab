// Stand-in for the PSTX at the far end of DataLink's serial link, for firmware work. It takes the
// IPv4/UDP frames that RawNetIfWrite hands it and queues its answers for RawNetIfRead. Its control
// board (cb) and HMI each serve TFTP (RFC 1350) on port 69 of their address: /boot_mode reads the
// board's mode, the command files switch it, /firmware and the resource files are stored. While its
// application runs, the cb answers PC-COM on its PC-COM port: the symbol and parameter lists, get
// symbol, set parameter and the console commands. Its state is the table pstx_datalink.xml beside
// DataLink.dll, or the file that the PSTX_DATALINK environment variable names (its comment gives the
// layout); what is written to a board is kept in the folder beside the table that is named as the
// table with "_files", a folder per board. The unit answers on the COM port of its table, and only
// while its table file exists: removing the file unplugs it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace DRAVEVIO.NordeNo
{
    class SimulatedPstx
    {
        const int TFTP_PORT = 69;
        const int BLOCK_SIZE = 512;
        const int LIST_ITEMS = 26; // 56-byte list records that fit in one 1500-byte frame
        const int RESCODE_INDEX_OUT_OF_BOUNDS = -1;
        const int RESCODE_PARAMETER_BAD_VALUE = -10;

        class Transfer
        {
            public XElement Board;
            public IPAddress Client;
            public int ClientPort;
            public string File;
            public byte[] Read;
            public MemoryStream Written;
            public int Block;
        }

        readonly string _path;
        readonly XDocument _table;
        readonly Dictionary<int, Transfer> _transfers = new Dictionary<int, Transfer>();
        int _next_port = 49152;

        public readonly BlockingCollection<byte[]> Answers = new BlockingCollection<byte[]>();

        /// <summary>The unit on COM port portNr, or none when its table names another port.</summary>
        public SimulatedPstx(byte portNr)
        {
            _path = Environment.GetEnvironmentVariable("PSTX_DATALINK") ??
                Path.Combine(Path.GetDirectoryName(typeof(SimulatedPstx).Assembly.Location), "pstx_datalink.xml");
            if (File.Exists(_path))
            {
                _table = XDocument.Load(_path);
                if ((string)_table.Root.Attribute("port") != "COM" + portNr)
                {
                    _table = null;
                }
            }
        }

        XElement Root => _table.Root;

        public void Take(byte[] frame)
        {
            if (_table == null || !File.Exists(_path))
            {
                return;
            }
            int udp = (frame[0] & 15) * 4;
            var client = new IPAddress(frame.Skip(12).Take(4).ToArray());
            string address = new IPAddress(frame.Skip(16).Take(4).ToArray()).ToString();
            int clientPort = frame[udp] << 8 | frame[udp + 1];
            int port = frame[udp + 2] << 8 | frame[udp + 3];
            byte[] payload = frame.Skip(udp + 8).Take((frame[udp + 4] << 8 | frame[udp + 5]) - 8).ToArray();
            XElement board = Root.Elements().FirstOrDefault(b => (string)b.Attribute("ip") == address);
            Transfer transfer;
            if (board == null || payload.Length < 4)
            {
                return;
            }
            if (port == TFTP_PORT)
            {
                Request(new Transfer { Board = board, Client = client, ClientPort = clientPort }, payload);
            }
            else if (port == (int?)board.Attribute("pccom") && (string)board.Attribute("mode") == "application")
            {
                PcCom(board, client, clientPort, payload);
            }
            else if (_transfers.TryGetValue(port, out transfer) && transfer.Board == board)
            {
                Continue(port, transfer, payload);
            }
        }

        void Send(XElement board, int port, IPAddress client, int clientPort, byte[] payload)
        {
            byte[] frame = new byte[28 + payload.Length];
            frame[0] = 0x45;
            frame[8] = 64;
            frame[9] = 17;
            BigEndian(frame, 2, frame.Length);
            IPAddress.Parse((string)board.Attribute("ip")).GetAddressBytes().CopyTo(frame, 12);
            client.GetAddressBytes().CopyTo(frame, 16);
            BigEndian(frame, 20, port);
            BigEndian(frame, 22, clientPort);
            BigEndian(frame, 24, 8 + payload.Length);
            payload.CopyTo(frame, 28);
            Answers.Add(frame);
        }

        static void BigEndian(byte[] buffer, int index, int value)
        {
            buffer[index] = (byte)(value >> 8);
            buffer[index + 1] = (byte)value;
        }

        static byte[] Tftp(int opcode, int number, byte[] data, int offset, int count)
        {
            return new byte[] { 0, (byte)opcode, (byte)(number >> 8), (byte)number }.Concat(data.Skip(offset).Take(count)).ToArray();
        }

        void Reply(int port, Transfer transfer, byte[] packet)
        {
            Send(transfer.Board, port, transfer.Client, transfer.ClientPort, packet);
        }

        /// <summary>A read (1) or write (2) request on port 69 starts a transfer from a port of its own.</summary>
        void Request(Transfer transfer, byte[] request)
        {
            transfer.File = Encoding.ASCII.GetString(request, 2, request.Length - 2).Split('\0')[0];
            int port = _next_port++;
            if (request[1] == 1 && (transfer.Read = ReadFile(transfer.Board, transfer.File)) != null)
            {
                transfer.Block = 1;
                _transfers[port] = transfer;
                Reply(port, transfer, Tftp(3, 1, transfer.Read, 0, Math.Min(BLOCK_SIZE, transfer.Read.Length)));
            }
            else if (request[1] == 2 && Writable(transfer.Board, transfer.File))
            {
                transfer.Written = new MemoryStream();
                _transfers[port] = transfer;
                Reply(port, transfer, Tftp(4, 0, new byte[0], 0, 0));
            }
            else
            {
                byte[] message = Encoding.ASCII.GetBytes(request[1] == 1 ? "File not found\0" : "Access violation\0");
                Reply(port, transfer, Tftp(5, request[1] == 1 ? 1 : 2, message, 0, message.Length));
            }
        }

        /// <summary>An ACK of a read sends the next block, a repeated ACK the block again; DATA of a write is acknowledged.</summary>
        void Continue(int port, Transfer transfer, byte[] packet)
        {
            int block = packet[2] << 8 | packet[3];
            if (packet[1] == 4 && transfer.Read != null)
            {
                if (block == transfer.Block)
                {
                    if (block * BLOCK_SIZE > transfer.Read.Length)
                    {
                        _transfers.Remove(port);
                        return;
                    }
                    transfer.Block++;
                }
                int offset = (transfer.Block - 1) * BLOCK_SIZE;
                Reply(port, transfer, Tftp(3, transfer.Block, transfer.Read, offset, Math.Min(BLOCK_SIZE, transfer.Read.Length - offset)));
            }
            else if (packet[1] == 3 && transfer.Written != null)
            {
                if (block == transfer.Block + 1)
                {
                    transfer.Written.Write(packet, 4, packet.Length - 4);
                    transfer.Block = block;
                    if (packet.Length - 4 < BLOCK_SIZE)
                    {
                        _transfers.Remove(port);
                        Written(transfer);
                    }
                }
                Reply(port, transfer, Tftp(4, transfer.Block, new byte[0], 0, 0));
            }
        }

        string FilePath(XElement board, string file)
        {
            return Path.Combine(Path.ChangeExtension(_path, null) + "_files", board.Name.LocalName, file.TrimStart('/'));
        }

        byte[] ReadFile(XElement board, string file)
        {
            if (file == "/boot_mode")
            {
                return Encoding.ASCII.GetBytes((string)board.Attribute("mode") + "\n");
            }
            return File.Exists(FilePath(board, file)) ? File.ReadAllBytes(FilePath(board, file)) : null;
        }

        XElement Command(XElement board, string file)
        {
            return board.Elements("command").FirstOrDefault(c => (string)c.Attribute("file") == file);
        }

        bool Writable(XElement board, string file)
        {
            return Command(board, file) != null || board.Elements("store").Any(s =>
                file.StartsWith((string)s.Attribute("file")) && (string)s.Attribute("mode") == (string)board.Attribute("mode"));
        }

        void Written(Transfer transfer)
        {
            XElement command = Command(transfer.Board, transfer.File);
            if (command == null)
            {
                string file = FilePath(transfer.Board, transfer.File);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, transfer.Written.ToArray());
                return;
            }
            if ((bool?)command.Attribute("erase") == true)
            {
                string folder = FilePath(transfer.Board, "");
                Directory.CreateDirectory(folder);
                foreach (string entry in Directory.GetFileSystemEntries(folder).Where(e => Path.GetFileName(e) != "firmware"))
                {
                    if (Directory.Exists(entry))
                    {
                        Directory.Delete(entry, true);
                    }
                    else
                    {
                        File.Delete(entry);
                    }
                }
            }
            if (command.Attribute("mode") != null)
            {
                SetMode(transfer.Board, (string)command.Attribute("mode"));
            }
            Save();
        }

        /// <summary>The symbol that a board names as "started" reads 1 while its application runs.</summary>
        void SetMode(XElement board, string mode)
        {
            board.SetAttributeValue("mode", mode);
            XElement started = Named("symbol").FirstOrDefault(s => (string)s.Attribute("name") == (string)board.Attribute("started"));
            if (started != null)
            {
                started.SetAttributeValue("value", mode == "application" ? 1 : 0);
            }
        }

        void Save()
        {
            if (File.Exists(_path))
            {
                _table.Save(_path);
            }
        }

        XElement[] Named(string kind)
        {
            return Root.Elements(kind).ToArray();
        }

        /// <summary>
        /// PC-COM request [length][id][payload length][index, u16][arguments]: a list from an index,
        /// a symbol's value, a parameter's new value (u32) or a console command by its index.
        /// </summary>
        void PcCom(XElement cb, IPAddress client, int clientPort, byte[] request)
        {
            int id = request[1];
            int index = BitConverter.ToUInt16(request, 3);
            XElement[] symbols = Named("symbol"), parameters = Named("parameter"), console = Named("console");
            byte[] answer;
            if (id == 120 || id == 140)
            {
                answer = List(id + 1, id == 120 ? symbols : parameters, index);
            }
            else if (id == 22)
            {
                answer = index < symbols.Length ? Standard(23, index, 0, Raw(symbols[index])) : Standard(23, index, RESCODE_INDEX_OUT_OF_BOUNDS);
            }
            else if (id == 46)
            {
                answer = Standard(47, index, index < parameters.Length
                    ? SetParameter(parameters[index], BitConverter.ToUInt32(request, 5)) : RESCODE_INDEX_OUT_OF_BOUNDS);
            }
            else if (id == 62)
            {
                answer = Standard(63, index, index < console.Length
                    ? ConsoleCommand((string)console[index].Attribute("name"), request[5]) : RESCODE_INDEX_OUT_OF_BOUNDS);
            }
            else
            {
                return;
            }
            Send(cb, (int)cb.Attribute("pccom"), client, clientPort, answer);
        }

        /// <summary>Standard answer: [length][id][payload length][index, u16][result code, i16][value].</summary>
        static byte[] Standard(int id, int index, int result, params byte[] value)
        {
            byte[] answer = new byte[7 + value.Length];
            answer[0] = (byte)answer.Length;
            answer[1] = (byte)id;
            answer[2] = (byte)(answer.Length - 3);
            BitConverter.GetBytes((ushort)index).CopyTo(answer, 3);
            BitConverter.GetBytes((short)result).CopyTo(answer, 5);
            value.CopyTo(answer, 7);
            return answer;
        }

        /// <summary>
        /// Extended answer: [length, u16][id][payload length, u16][start, u16][result, i16][count,
        /// u16] and 56-byte records: attribute, unit type (i16), C type, enum type, name (NUL ended).
        /// </summary>
        static byte[] List(int id, XElement[] items, int start)
        {
            XElement[] part = items.Skip(start).Take(LIST_ITEMS).ToArray();
            byte[] answer = new byte[11 + 56 * part.Length];
            BitConverter.GetBytes((ushort)answer.Length).CopyTo(answer, 0);
            answer[2] = (byte)id;
            BitConverter.GetBytes((ushort)(answer.Length - 5)).CopyTo(answer, 3);
            BitConverter.GetBytes((ushort)start).CopyTo(answer, 5);
            BitConverter.GetBytes((short)(start > items.Length ? RESCODE_INDEX_OUT_OF_BOUNDS : 0)).CopyTo(answer, 7);
            BitConverter.GetBytes((ushort)part.Length).CopyTo(answer, 9);
            for (int i = 0; i < part.Length; i++)
            {
                int record = 11 + 56 * i;
                BitConverter.GetBytes((short)(int)part[i].Attribute("attribute")).CopyTo(answer, record);
                BitConverter.GetBytes((short)(int)part[i].Attribute("unit_type")).CopyTo(answer, record + 2);
                answer[record + 4] = (byte)(int)part[i].Attribute("c_type");
                answer[record + 5] = (byte)((int?)part[i].Attribute("enum_type") ?? 0);
                Encoding.ASCII.GetBytes((string)part[i].Attribute("name")).Take(49).ToArray().CopyTo(answer, record + 6);
            }
            return answer;
        }

        /// <summary>The value as its C type puts it in 32 bits: FLOAT32 (6) as IEEE bits, the others as integers.</summary>
        static byte[] Raw(XElement item)
        {
            double value = (double)item.Attribute("value");
            return (int)item.Attribute("c_type") == 6 ? BitConverter.GetBytes((float)value) : BitConverter.GetBytes((uint)(long)value);
        }

        static double Value(uint raw, int c_type)
        {
            switch (c_type)
            {
                case 6: return BitConverter.ToSingle(BitConverter.GetBytes(raw), 0);
                case 0: case 7: return (sbyte)raw;
                case 2: return (short)raw;
                case 1: case 3: case 5: case 8: return raw;
                default: return (int)raw;
            }
        }

        int SetParameter(XElement parameter, uint raw)
        {
            double value = Value(raw, (int)parameter.Attribute("c_type"));
            if (value < (double)parameter.Attribute("min_value") || value > (double)parameter.Attribute("max_value"))
            {
                return RESCODE_PARAMETER_BAD_VALUE;
            }
            parameter.SetAttributeValue("value", value);
            Save();
            return 0;
        }

        /// <summary>set_default: every parameter that has a default takes it. reboot: the cb restarts its application and the HMI its application, or service mode when the argument is 1.</summary>
        int ConsoleCommand(string command, byte argument)
        {
            if (command == "set_default")
            {
                foreach (XElement parameter in Named("parameter").Where(p => p.Attribute("default_value") != null))
                {
                    parameter.SetAttributeValue("value", (double)parameter.Attribute("default_value"));
                }
            }
            else if (command == "reboot")
            {
                SetMode(Root.Element("cb"), "application");
                SetMode(Root.Element("hmi"), argument == 1 ? "service" : "application");
            }
            else
            {
                return RESCODE_INDEX_OUT_OF_BOUNDS;
            }
            Save();
            return 0;
        }
    }
}
