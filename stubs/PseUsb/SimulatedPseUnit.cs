// Stand-in for a PSE soft starter on USB, the device behind the WinUSB, CreateFile, setupapi and
// device-notification stand-ins of this folder. Its table (identity, version, languages,
// categories, units, parameters with their sub-elements, symbols, enum names, event ids, event
// log, console commands, datalog tasks, clock) is an XML file: PseUnit.xml beside this assembly,
// another file named by the PSE_UNIT_TABLE environment variable, or the file given to Load. The
// unit decodes each request packet as ObsaRia's PacketDataProcessor encodes it, answers from the
// table and queues the answer packets for ReadPipe. Writes change the table and are saved to its
// file, as the unit keeps its settings over a power cycle.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Common;

namespace PseUsb
{
    public class SimulatedPseUnit
    {
        /// <summary>
        /// Endpoints in pipe index order: datalog IN, answer IN, request OUT.
        /// </summary>
        internal static readonly byte[] Pipes = { 0x81, 0x82, 0x01 };
        const int PacketSize = 64;
        const int DescriptionPartChars = 24;

        static readonly List<SimulatedPseUnit> attached = new List<SimulatedPseUnit>();
        static readonly Dictionary<IntPtr, SimulatedPseUnit> handles = new Dictionary<IntPtr, SimulatedPseUnit>();
        static int lastHandle;

        readonly string file;
        readonly XElement table;
        readonly Queue<byte[]> answers = new Queue<byte[]>();
        readonly Queue<string> printouts;
        readonly string[] subElements;
        internal readonly Dictionary<string, IntPtr> PipePolicies = new Dictionary<string, IntPtr>();
        internal bool Enabled = true;
        long clockOffset;
        int logCursor = -1;
        bool dataChanged;
        bool inBootLoader;

        SimulatedPseUnit(string tableFile)
        {
            file = tableFile;
            table = XElement.Load(tableFile);
            clockOffset = (long)table.Attribute("clock") - Now();
            printouts = new Queue<string>(table.Elements("printout").Select(p => p.Value));
            subElements = table.Element("subElements").Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static string DefaultTable
        {
            get
            {
                return Environment.GetEnvironmentVariable("PSE_UNIT_TABLE")
                    ?? Path.Combine(Path.GetDirectoryName(typeof(SimulatedPseUnit).Assembly.Location), "PseUnit.xml");
            }
        }

        /// <summary>
        /// Plugs in a unit with the table of that file, in place of an attached unit with the same
        /// device path.
        /// </summary>
        public static SimulatedPseUnit Load(string tableFile)
        {
            SimulatedPseUnit unit = new SimulatedPseUnit(tableFile);
            lock (attached)
            {
                attached.RemoveAll(u => string.Equals(u.DevicePath, unit.DevicePath, StringComparison.OrdinalIgnoreCase));
                attached.Add(unit);
            }
            return unit;
        }

        public string DevicePath
        {
            get { return (string)table.Attribute("path"); }
        }

        public string Description
        {
            get { return (string)table.Attribute("description"); }
        }

        internal byte Speed
        {
            get { return (byte)(int)table.Attribute("speed"); }
        }

        internal bool Disableable
        {
            get { return (bool?)table.Attribute("disableable") ?? true; }
        }

        /// <summary>
        /// The attached units; the default table's unit is plugged in when none is.
        /// </summary>
        internal static List<SimulatedPseUnit> Attached
        {
            get
            {
                lock (attached)
                {
                    if (attached.Count == 0)
                    {
                        attached.Add(new SimulatedPseUnit(DefaultTable));
                    }
                    return attached;
                }
            }
        }

        internal static SimulatedPseUnit Find(string devicePath)
        {
            return Attached.FirstOrDefault(u => string.Equals(u.DevicePath, devicePath, StringComparison.OrdinalIgnoreCase));
        }

        internal static int Open(SimulatedPseUnit unit)
        {
            lock (handles)
            {
                handles[new IntPtr(++lastHandle)] = unit;
                return lastHandle;
            }
        }

        internal static bool Close(IntPtr handle)
        {
            lock (handles)
            {
                return handles.Remove(handle);
            }
        }

        internal static SimulatedPseUnit FromHandle(IntPtr handle)
        {
            lock (handles)
            {
                SimulatedPseUnit unit;
                return handles.TryGetValue(handle, out unit) ? unit : null;
            }
        }

        internal bool Read(byte[] buffer, uint length, ref uint lengthTransferred)
        {
            lock (this)
            {
                // With nothing queued the read fails at once, whereas a WinUSB read on a real
                // device waits for data until its pipe timeout.
                if (answers.Count == 0)
                {
                    return false;
                }
                byte[] packet = answers.Dequeue();
                lengthTransferred = Math.Min(length, (uint)packet.Length);
                Array.Copy(packet, buffer, lengthTransferred);
                return true;
            }
        }

        /// <summary>
        /// Takes one request packet: [total length] then [message id][payload length][payload] for
        /// each message.
        /// </summary>
        internal void Receive(byte[] packet)
        {
            lock (this)
            {
                for (int i = 1; i + 1 < packet[0] && !inBootLoader; i += packet[i + 1] + 2)
                {
                    Answer((MessageID)packet[i], new Reader(packet, i + 2));
                }
            }
        }

        void Answer(MessageID request, Reader r)
        {
            Payload p = new Payload();
            switch (request)
            {
                case MessageID.SYSTEM_MSG_REQ:
                    p.Byte(dataChanged ? 1 : 0).Byte(0);
                    dataChanged = false;
                    break;
                case MessageID.GET_RTC_REQ:
                    p.Int((int)(Now() + clockOffset));
                    break;
                case MessageID.SET_RTC_REQ:
                    clockOffset = r.UInt() - Now();
                    p.Short(ResultCodeType.OK);
                    break;
                case MessageID.VERSION_REQUEST:
                    XElement v = table.Element("version");
                    p.UInt((uint)v.Attribute("interface"));
                    foreach (string field in new[] { "serial", "revision", "boot", "application" })
                    {
                        p.Ascii((string)v.Attribute(field)).Byte(0);
                    }
                    break;
                case MessageID.LANGUAGE_SUPPORT_REQ:
                    string[] languages = Languages();
                    p.Short(languages.Length);
                    foreach (string language in languages)
                    {
                        p.Ascii(language);
                    }
                    break;
                case MessageID.DESCRIPTION_LISTS_REQ:
                    p.Short(4).Short((int)LangDescriptionList.PARAMETER_LIST).Short((int)LangDescriptionList.EVENT_LIST)
                        .Short((int)LangDescriptionList.UNIT_LIST).Short((int)LangDescriptionList.CATEGORY_LIST);
                    break;
                case MessageID.DESCRIPTION_STRING_REQ:
                    DescriptionString(p, r.Short(), r.Short(), r.Short(), r.Ascii(2));
                    break;
                case MessageID.SYMBOL_LIST_REQ:
                case MessageID.PARAMETER_LIST_REQ:
                    short cursor = r.Short();
                    XElement item = Item(request == MessageID.SYMBOL_LIST_REQ ? "symbols" : "parameters", cursor);
                    p.Short(cursor);
                    if (item == null)
                    {
                        p.Short(ResultCodeType.INDEX_OUT_OF_BOUNDS);
                        break;
                    }
                    p.Short(ResultCodeType.OK).Short((int)item.Attribute("attributes")).Short((int)item.Attribute("unit"))
                        .Short((int)item.Attribute("ctype")).Ascii((string)item.Attribute("name"));
                    break;
                case MessageID.UNIT_LIST_REQ:
                case MessageID.DATALOG_TASK_LIST_REQUEST:
                    cursor = r.Short();
                    item = Item(request == MessageID.UNIT_LIST_REQ ? "units" : "tasks", cursor);
                    p.Short(cursor).Short(item == null ? ResultCodeType.INDEX_OUT_OF_BOUNDS : ResultCodeType.OK);
                    if (item != null)
                    {
                        p.Ascii((string)item.Attribute("name"));
                    }
                    break;
                case MessageID.PARAMETER_SUB_ELEMENT_LIST_REQ:
                    cursor = r.Short();
                    p.Short(cursor).Short(cursor < subElements.Length ? ResultCodeType.OK : ResultCodeType.INDEX_OUT_OF_BOUNDS);
                    if (cursor < subElements.Length)
                    {
                        p.Ascii(subElements[cursor]);
                    }
                    break;
                case MessageID.ENUMTYPES_LIST_REQ:
                    EnumString(p, r.Short(), r.Short(), r.Ascii(2));
                    break;
                case MessageID.GET_PARAMETER_REQ:
                    short index = r.Short();
                    item = Item("parameters", index);
                    p.Short(index).Short(item == null ? ResultCodeType.INDEX_OUT_OF_BOUNDS : ResultCodeType.OK);
                    if (item != null)
                    {
                        foreach (double value in Values(item))
                        {
                            p.Value((int)item.Attribute("ctype"), value, 4);
                        }
                    }
                    break;
                case MessageID.SET_PARAMETER_REQ:
                    index = r.Short();
                    item = Item("parameters", index);
                    double[] values = item == null ? null : subElements.Select(s => r.Value((int)item.Attribute("ctype"), 4)).ToArray();
                    p.Short(index).Short(item == null ? ResultCodeType.INDEX_OUT_OF_BOUNDS : SetParameter(item, values));
                    break;
                case MessageID.GET_SYMOBL_REQ:
                    index = r.Short();
                    item = Item("symbols", index);
                    p.Short(index).Short(item == null ? ResultCodeType.INDEX_OUT_OF_BOUNDS : ResultCodeType.OK);
                    if (item != null)
                    {
                        p.Value((int)item.Attribute("ctype"), (double)item.Attribute("value"), 4);
                    }
                    break;
                case MessageID.CONSOLE_COMMAND_LIST_REQUEST:
                    cursor = r.Short();
                    item = Item("commands", cursor);
                    p.Short(cursor).Short(item == null ? ResultCodeType.INDEX_OUT_OF_BOUNDS : ResultCodeType.OK);
                    if (item != null)
                    {
                        int[] args = ArgumentTypes(item);
                        p.Ascii(((string)item.Attribute("name")).PadRight(10, '\0')).Short((int)item.Attribute("return")).Short(args.Length);
                        foreach (int type in args)
                        {
                            p.Short(type);
                        }
                    }
                    break;
                case MessageID.CONSOLE_COMMAND:
                    ConsoleCommand(p, r);
                    break;
                case MessageID.EVENT_ID_LIST_REQUEST:
                    cursor = r.Short();
                    item = Item("events", cursor);
                    p.Short(cursor).Short(item == null ? ResultCodeType.INDEX_OUT_OF_BOUNDS : ResultCodeType.OK).Short(item == null ? 0 : (int)item.Attribute("id"));
                    break;
                case MessageID.EVENT_LOG_REQUEST:
                    EventLog(p, r.Short());
                    break;
                case MessageID.FIRMWARE_UPDATE_REQUEST:
                    p.Short(ResultCodeType.OK);
                    inBootLoader = true;
                    break;
                default:
                    return;
            }
            Send(request + 1, p);
        }

        /// <summary>
        /// Queues one answer packet; a pending printout goes in front of the answer when both fit.
        /// </summary>
        void Send(MessageID id, Payload p)
        {
            List<byte> packet = new List<byte> { 0 };
            if (printouts.Count > 0 && 1 + 2 + 13 + printouts.Peek().Length + 2 + p.Bytes.Count <= PacketSize)
            {
                string text = printouts.Dequeue();
                Payload printout = new Payload().Short(1).Short(text.Length + 1).UInt((uint)(Now() + clockOffset)).UInt(0).Ascii(text).Byte(0);
                packet.Add((byte)MessageID.PRINTOUT_MESSAGE);
                packet.Add((byte)printout.Bytes.Count);
                packet.AddRange(printout.Bytes);
            }
            packet.Add((byte)id);
            packet.Add((byte)p.Bytes.Count);
            packet.AddRange(p.Bytes);
            packet[0] = (byte)packet.Count;
            byte[] bytes = new byte[PacketSize];
            packet.CopyTo(bytes);
            answers.Enqueue(bytes);
        }

        /// <summary>
        /// A description goes out in parts of 24 UTF-16 characters, its closing NUL counted; the
        /// reply is [part][status][list][entry][entries in list][total characters][text].
        /// </summary>
        void DescriptionString(Payload p, short list, short entry, short part, string language)
        {
            string[] lists = { "parameters", "events", "units", "categories" };
            XElement item = list >= 0 && list < lists.Length ? Item(lists[list], entry) : null;
            string text = item == null ? null : (string)item.Attribute(list == (int)LangDescriptionList.CATEGORY_LIST ? "name" : "description") ?? "";
            int total = text == null ? 0 : text.Length + 1;
            bool found = text != null && Languages().Contains(language) && part * DescriptionPartChars < total;
            p.Short(part).Short(found ? ResultCodeType.OK : ResultCodeType.INDEX_OUT_OF_BOUNDS).Short(list).Short(entry)
                .Short(item == null ? 0 : item.Parent.Elements().Count()).Short(total);
            if (found)
            {
                p.Unicode((text + "\0").Substring(part * DescriptionPartChars, Math.Min(DescriptionPartChars, total - part * DescriptionPartChars)));
            }
        }

        /// <summary>
        /// Reply [C type][result][names left after this one][value][index][UTF-16 name and NUL]. A
        /// C type above the highest one with names ends the enum lists.
        /// </summary>
        void EnumString(Payload p, short ctype, short index, string language)
        {
            List<XElement> names = table.Element("enums").Elements().Where(e => (int)e.Attribute("ctype") == ctype).ToList();
            bool last = !table.Element("enums").Elements().Any(e => (int)e.Attribute("ctype") >= ctype);
            bool found = index < names.Count && Languages().Contains(language);
            p.Short(ctype).Short(last ? ResultCodeType.NOT_ENUM_TYPE : found ? ResultCodeType.OK : ResultCodeType.INDEX_OUT_OF_BOUNDS);
            if (found && !last)
            {
                p.Short(names.Count - index - 1).Int((int)names[index].Attribute("value")).Short(index).Unicode((string)names[index].Attribute("name") + "\0");
            }
        }

        /// <summary>
        /// A request for the logged events starts a pass over the events already read; requests for
        /// unread events carry that pass on, and once it has ended hand out the unread events, each
        /// then marked read. Reply [field][result][time][event id][event info].
        /// </summary>
        void EventLog(Payload p, short field)
        {
            List<XElement> log = table.Element("log").Elements().ToList();
            XElement entry = null;
            if (field == (short)EventFieldTypes.CLEAR_EVENT_LOG)
            {
                table.Element("log").RemoveNodes();
                logCursor = -1;
                Save();
                p.Short(field).Short(ResultCodeType.OK);
                return;
            }
            if (field == (short)EventFieldTypes.EVENT_LOG)
            {
                logCursor = 0;
            }
            if (logCursor >= 0)
            {
                entry = log.Skip(logCursor).FirstOrDefault(e => !(bool)e.Attribute("unread"));
                logCursor = entry == null ? -1 : log.IndexOf(entry) + 1;
            }
            else if (field == (short)EventFieldTypes.UNREAD_EVENT)
            {
                entry = log.FirstOrDefault(e => (bool)e.Attribute("unread"));
                if (entry != null)
                {
                    entry.SetAttributeValue("unread", false);
                    Save();
                }
            }
            p.Short(field).Short(entry == null ? ResultCodeType.NO_EVENT_DATA : ResultCodeType.OK);
            if (entry != null)
            {
                p.UInt((uint)entry.Attribute("time")).Short((int)entry.Attribute("id")).Short((int)entry.Attribute("info"));
            }
        }

        /// <summary>
        /// Runs a console command of the table: [command index][arguments] in, [command index]
        /// [result][value] out, the value in the command's return type (a data type plus one, or a
        /// NUL-ended string).
        /// </summary>
        void ConsoleCommand(Payload p, Reader r)
        {
            short index = r.Short();
            XElement command = Item("commands", index);
            p.Short(index);
            if (command == null)
            {
                p.Short(ResultCodeType.INDEX_OUT_OF_BOUNDS);
                return;
            }
            double[] args = ArgumentTypes(command).Select(type => r.Value(type, 0)).ToArray();
            ResultCodeType result = ResultCodeType.OK;
            object value = null;
            XElement parameter = args.Length > 0 ? Item("parameters", (int)args[0]) : null;
            int sub = args.Length > 1 ? (int)args[1] : -1;
            bool subFound = sub >= 0 && sub < subElements.Length;
            switch ((string)command.Attribute("name"))
            {
                case "getp":
                    if (parameter == null || !subFound)
                        result = ResultCodeType.INDEX_OUT_OF_BOUNDS;
                    else
                        value = Values(parameter)[sub];
                    break;
                case "setp":
                    if (parameter == null || !subFound || args.Length < 3)
                    {
                        result = ResultCodeType.INDEX_OUT_OF_BOUNDS;
                        break;
                    }
                    double[] values = Values(parameter);
                    values[sub] = args[2];
                    result = SetParameter(parameter, values);
                    break;
                case "gets":
                    XElement symbol = args.Length > 0 ? Item("symbols", (int)args[0]) : null;
                    if (symbol == null)
                        result = ResultCodeType.INDEX_OUT_OF_BOUNDS;
                    else
                        value = (double)symbol.Attribute("value");
                    break;
                case "ver":
                    value = (string)table.Element("version").Attribute("application");
                    break;
                default:
                    result = ResultCodeType.ACTION_DENIED;
                    break;
            }
            p.Short(result);
            int returnType = (int)command.Attribute("return");
            if (result == ResultCodeType.OK && value is string)
            {
                p.Ascii((string)value).Byte(0);
            }
            else if (result == ResultCodeType.OK && value != null && returnType > (int)ReturnType.NO_RETURN_VALUE)
            {
                p.Value(returnType - 1, (double)value, 4);
            }
        }

        /// <summary>
        /// Stores the sub-element values of a writable parameter, its range kept, when its value
        /// lies within its new limits and those within its range.
        /// </summary>
        ResultCodeType SetParameter(XElement parameter, double[] values)
        {
            double[] old = Values(parameter);
            Func<string, int> at = name => Array.IndexOf(subElements, name);
            values[at("RANGE_MIN")] = old[at("RANGE_MIN")];
            values[at("RANGE_MAX")] = old[at("RANGE_MAX")];
            if (((int)parameter.Attribute("attributes") & (1 << 13)) == 0)
            {
                return ResultCodeType.NOT_WRITABLE;
            }
            if (values[at("MIN_VALUE")] < values[at("RANGE_MIN")] || values[at("MAX_VALUE")] > values[at("RANGE_MAX")]
                || values[at("VALUE")] < values[at("MIN_VALUE")] || values[at("VALUE")] > values[at("MAX_VALUE")])
            {
                return ResultCodeType.PARAMETER_BAD_VALUE;
            }
            parameter.SetAttributeValue("values", string.Join(" ", values.Select(v => v.ToString("R", CultureInfo.InvariantCulture))));
            dataChanged = true;
            Save();
            return ResultCodeType.OK;
        }

        void Save()
        {
            table.SetAttributeValue("clock", Now() + clockOffset);
            table.Save(file);
        }

        XElement Item(string list, int index)
        {
            return index < 0 ? null : table.Element(list).Elements().ElementAtOrDefault(index);
        }

        string[] Languages()
        {
            return ((string)table.Attribute("languages")).Split(' ');
        }

        static int[] ArgumentTypes(XElement command)
        {
            return ((string)command.Attribute("args") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
        }

        static double[] Values(XElement parameter)
        {
            return ((string)parameter.Attribute("values")).Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        }

        static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Little-endian answer payload.
        /// </summary>
        class Payload
        {
            internal readonly List<byte> Bytes = new List<byte>();

            internal Payload Byte(int value) { Bytes.Add((byte)value); return this; }
            internal Payload Short(int value) { Bytes.AddRange(BitConverter.GetBytes((short)value)); return this; }
            internal Payload Short(ResultCodeType value) { return Short((int)value); }
            internal Payload Int(int value) { Bytes.AddRange(BitConverter.GetBytes(value)); return this; }
            internal Payload UInt(uint value) { Bytes.AddRange(BitConverter.GetBytes(value)); return this; }
            internal Payload Ascii(string text) { Bytes.AddRange(Encoding.ASCII.GetBytes(text)); return this; }
            internal Payload Unicode(string text) { Bytes.AddRange(Encoding.Unicode.GetBytes(text)); return this; }

            /// <summary>
            /// A value in its C type, padded to the slot width the protocol gives it.
            /// </summary>
            internal Payload Value(int ctype, double value, int slot)
            {
                int start = Bytes.Count;
                switch ((CDataType)ctype)
                {
                    case CDataType.INT8: Bytes.Add((byte)(sbyte)value); break;
                    case CDataType.UINT8:
                    case CDataType.BOOL: Bytes.Add((byte)value); break;
                    case CDataType.INT16: Short((int)value); break;
                    case CDataType.UINT16: Bytes.AddRange(BitConverter.GetBytes((ushort)value)); break;
                    case CDataType.UINT32: UInt((uint)value); break;
                    case CDataType.FLOAT32: Bytes.AddRange(BitConverter.GetBytes((float)value)); break;
                    case CDataType.INT64: UInt((uint)(value / 1000000)).UInt((uint)(value % 1000000)); break;
                    default: Int((int)value); break;
                }
                while (Bytes.Count < start + slot)
                {
                    Bytes.Add(0);
                }
                return this;
            }
        }

        /// <summary>
        /// Little-endian request payload.
        /// </summary>
        class Reader
        {
            readonly byte[] packet;
            int index;

            internal Reader(byte[] packet, int index)
            {
                this.packet = packet;
                this.index = index;
            }

            internal short Short() { index += 2; return BitConverter.ToInt16(packet, index - 2); }
            internal uint UInt() { index += 4; return BitConverter.ToUInt32(packet, index - 4); }
            internal string Ascii(int length) { index += length; return Encoding.ASCII.GetString(packet, index - length, length); }

            /// <summary>
            /// A value in its C type; a slot wider than the type is skipped whole.
            /// </summary>
            internal double Value(int ctype, int slot)
            {
                int start = index;
                double value;
                switch ((CDataType)ctype)
                {
                    case CDataType.INT8: value = (sbyte)packet[index++]; break;
                    case CDataType.UINT8:
                    case CDataType.BOOL: value = packet[index++]; break;
                    case CDataType.INT16: value = Short(); break;
                    case CDataType.UINT16: value = (ushort)Short(); break;
                    case CDataType.UINT32: value = UInt(); break;
                    case CDataType.FLOAT32: value = BitConverter.ToSingle(packet, index); index += 4; break;
                    default: value = (int)UInt(); break;
                }
                index = Math.Max(index, start + slot);
                return value;
            }
        }
    }
}
