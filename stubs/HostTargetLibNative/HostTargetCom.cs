// Stand-in for the native half of HostTargetLib: the C++ classes HostTargetComBase, HostTargetComPSE
// and HostTargetComPSTX, the module functions (NativeModule) and release_native, which HostTargetLib calls
// through its native pointer. Behind it sits a simulated PSTX unit instead of a serial link: its
// table is an XML file, pstx_unit.xml beside HostTargetLib.dll, or the files that the PSTX_UNIT
// environment variable names (separated by the path separator, one unit each). connect(com) opens
// the unit whose <pstx port="..."> is com, connect() (the SIL target) the first one. Reads answer
// from the table; writes change it and save the file, as a unit keeps its settings. No PSE unit sits
// behind this library (the simulated PSE is at the Windows USB API), so a PSE connect fails.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace DRAVEVIO.NordeNo
{
    internal static unsafe class NativeModule
    {
        static int winsock_users;

        public static bool initialize_winsock()
        {
            Interlocked.Increment(ref winsock_users);
            return true;
        }

        public static bool deinitialize_winsock()
        {
            // Like WSACleanup, a cleanup without a startup fails.
            if (Interlocked.Decrement(ref winsock_users) >= 0)
            {
                return true;
            }
            Interlocked.Increment(ref winsock_users);
            return false;
        }

        public static void* @new(uint size)
        {
            return (void*)Marshal.AllocHGlobal((int)size);
        }

        public static void delete(void* block, uint size)
        {
            Marshal.FreeHGlobal((IntPtr)block);
        }

        public static HostTargetComPSE* construct_pse(HostTargetComPSE* com)
        {
            com->com.construct(false);
            return com;
        }

        public static HostTargetComPSTX* construct_pstx(HostTargetComPSTX* com)
        {
            com->com.construct(true);
            return com;
        }
    }

    internal struct HostTargetComPSE
    {
        public HostTargetComBase com;
    }

    internal struct HostTargetComPSTX
    {
        public HostTargetComBase com;
    }

    /// <summary>
    /// What a native object keeps: the open unit's table, how far init has gone (0 closed, 1
    /// connected, 2 init_light, 3 init_ext), the parameter items as last read, the event cursors.
    /// </summary>
    internal class HostTargetLink
    {
        public bool pstx;
        public string path;
        public XElement unit;
        public int stage;
        public List<HostTargetLib.SymbolItem> parameter_items;
        public Dictionary<string, int> cursors = new Dictionary<string, int>();
    }

    internal struct HostTargetComBase
    {
        const int MAX_SYMBOLS = 1024;
        IntPtr link_handle;

        HostTargetLink link => (HostTargetLink)GCHandle.FromIntPtr(link_handle).Target;

        public void construct(bool pstx)
        {
            link_handle = GCHandle.ToIntPtr(GCHandle.Alloc(new HostTargetLink { pstx = pstx }));
        }

        public void destruct()
        {
            GCHandle.FromIntPtr(link_handle).Free();
        }

        /// <summary>The unit's table once init has reached the stage, else null.</summary>
        XElement table(int stage)
        {
            return link.stage >= stage ? link.unit : null;
        }

        void save()
        {
            link.unit.Document.Save(link.path);
        }

        /// <summary>Fills T's fields from the element's attributes or child elements of the same names.</summary>
        static T read<T>(XElement e)
        {
            object item = default(T);
            foreach (FieldInfo f in typeof(T).GetFields())
            {
                string text = (string)e.Attribute(f.Name) ?? (string)e.Element(f.Name);
                if (text != null)
                {
                    f.SetValue(item, Convert.ChangeType(text, f.FieldType, CultureInfo.InvariantCulture));
                }
            }
            return (T)item;
        }

        XElement named(string kind, string name, out int ret)
        {
            ret = table(3) == null ? HostTargetLib.E_INIT : HostTargetLib.E_INVALID_ARG;
            return table(3)?.Elements(kind).FirstOrDefault(e => (string)e.Attribute("name") == name);
        }

        List<string> names(string kind, string attribute)
        {
            return table(3)?.Elements(kind).Select(e => (string)e.Attribute(attribute)).ToList();
        }

        List<HostTargetLib.SymbolItem> items(string kind)
        {
            return table(3)?.Elements(kind).Select(read<HostTargetLib.SymbolItem>).ToList();
        }

        public int connect(string com, int baud)
        {
            // The simulated link has no baud rate.
            link.stage = 0;
            if (!link.pstx)
            {
                return HostTargetLib.E_USB_INIT;
            }
            string units = Environment.GetEnvironmentVariable("PSTX_UNIT") ??
                Path.Combine(Path.GetDirectoryName(typeof(HostTargetLink).Assembly.Location), "pstx_unit.xml");
            foreach (string path in units.Split(Path.PathSeparator))
            {
                XDocument unit = XDocument.Load(path);
                if (com == null || string.Equals((string)unit.Root.Attribute("port"), com, StringComparison.OrdinalIgnoreCase))
                {
                    link.path = path;
                    link.unit = unit.Root;
                    link.cursors.Clear();
                    link.stage = 1;
                    return HostTargetLib.S_SUCCESS;
                }
            }
            return HostTargetLib.E_INIT;
        }

        /// <summary>init_light is stage 2, init_ext stage 3; each needs the one before.</summary>
        public int init(int stage)
        {
            if (link.stage < stage - 1)
            {
                return HostTargetLib.E_INIT;
            }
            link.stage = Math.Max(link.stage, stage);
            link.parameter_items = items("parameter");
            return HostTargetLib.S_SUCCESS;
        }

        public void exit(bool reset_anybus)
        {
            // The table holds no Anybus state for a reset to change.
            link.stage = 0;
        }

        public int get_version(string name, ref string version)
        {
            if (table(2) == null)
            {
                return HostTargetLib.E_INIT;
            }
            if (table(2).Element(name) == null)
            {
                return HostTargetLib.E_READ_VERSION;
            }
            version = table(2).Element(name).Value;
            return HostTargetLib.S_SUCCESS;
        }

        public int get_parameter(string name, ref HostTargetLib.ParamItem item)
        {
            XElement parameter = named("parameter", name, out int ret);
            if (parameter == null)
            {
                return ret;
            }
            item = read<HostTargetLib.ParamItem>(parameter);
            return HostTargetLib.S_SUCCESS;
        }

        public int set_parameter(string name, double value)
        {
            XElement parameter = named("parameter", name, out int ret);
            if (parameter == null)
            {
                return ret;
            }
            HostTargetLib.ParamItem limits = read<HostTargetLib.ParamItem>(parameter);
            if (value < limits.min_value || value > limits.max_value)
            {
                return HostTargetLib.E_SET_PARAM;
            }
            parameter.SetAttributeValue("value", value);
            // The unit logs the change under the parameter's number and flags an unread event and a changed setup.
            named("log", "parameter_change", out ret)?.Add(new XElement("event",
                new XAttribute("value", ((int)parameter.Attribute("group") << 8) | (int)parameter.Attribute("index")),
                new XAttribute("type", 4), new XAttribute("timestamp", clock()), new XAttribute("addinfo", 0), new XAttribute("evcount", 1)));
            table(3).SetElementValue("unread_event", true);
            table(3).SetElementValue("parameter_changed", true);
            save();
            return HostTargetLib.S_SUCCESS;
        }

        public int refresh_param_data()
        {
            if (table(3) == null)
            {
                return HostTargetLib.E_INIT;
            }
            link.parameter_items = items("parameter");
            return HostTargetLib.S_SUCCESS;
        }

        public List<HostTargetLib.SymbolItem> parameter_items() => table(3) == null ? null : link.parameter_items;
        public List<HostTargetLib.SymbolItem> symbol_items() => items("symbol");
        public List<string> parameter_list() => names("parameter", "name");
        public List<string> parameter_description_list() => names("parameter", "description");
        public List<string> parameter_sub_element_list() => names("sub_element", "name");
        public List<string> category_description_list() => names("category", "name");
        public List<string> symbol_list() => names("symbol", "name");
        public List<string> unit_list() => names("unit", "name");
        public List<string> unit_description_list() => names("unit", "description");
        public int max_symbol_count() => MAX_SYMBOLS;

        /// <summary>Each enum's items as C strings: NUL-terminated bytes.</summary>
        public HostTargetLib.EnumList[] enum_types()
        {
            return table(3)?.Elements("enum").Select(e => new HostTargetLib.EnumList
            {
                items = e.Elements("item").Select((item, i) => new HostTargetLib.EnumItem
                {
                    index = (short)i,
                    value = (int)item.Attribute("value"),
                    str = Encoding.UTF8.GetBytes(item.Value + "\0")
                }).ToArray(),
                num_items = (short)e.Elements("item").Count()
            }).ToArray();
        }

        public int get_all_symbol_values(ref uint count, double[] values)
        {
            List<HostTargetLib.SymbolItem> symbols = items("symbol");
            if (symbols == null)
            {
                return HostTargetLib.E_INIT;
            }
            count = (uint)Math.Min(symbols.Count, values.Length);
            for (int i = 0; i < count; i++)
            {
                values[i] = symbols[i].value;
            }
            return HostTargetLib.S_SUCCESS;
        }

        public int production_reset()
        {
            if (table(3) == null)
            {
                return HostTargetLib.E_INIT;
            }
            // The unit keeps its bus ID over a factory reset.
            foreach (XElement parameter in table(3).Elements("parameter").Where(p => (string)p.Attribute("name") != "ID"))
            {
                parameter.SetAttributeValue("value", (string)parameter.Attribute("factory_value"));
            }
            save();
            return HostTargetLib.S_SUCCESS;
        }

        public int reset_fault()
        {
            if (table(3) == null)
            {
                return HostTargetLib.E_INIT;
            }
            table(3).SetElementValue("active_fault", 0);
            save();
            return HostTargetLib.S_SUCCESS;
        }

        /// <summary>"" restarts the application, "bootloader" the boot loader; either ends the link.</summary>
        public int reboot(string mode)
        {
            if (table(1) == null)
            {
                return HostTargetLib.E_INIT;
            }
            if (mode != "" && mode != "bootloader")
            {
                return HostTargetLib.E_INVALID_ARG;
            }
            link.stage = 0;
            return HostTargetLib.S_SUCCESS;
        }

        public int clear_event_log(string name)
        {
            XElement log = named("log", name, out int ret);
            if (log == null)
            {
                return ret;
            }
            log.RemoveNodes();
            save();
            return HostTargetLib.S_SUCCESS;
        }

        /// <summary>The first or the next event of a log; past its end E_GET_EVENT.</summary>
        public int get_event(bool first, string name, out int value, out int type, out uint timestamp,
            out int addinfo, out int evcount, out string event_text)
        {
            value = type = addinfo = evcount = 0;
            timestamp = 0;
            event_text = "";
            XElement log = named("log", name, out int ret);
            if (log == null)
            {
                return ret;
            }
            int at = first || !link.cursors.ContainsKey(name) ? 0 : link.cursors[name];
            XElement e = log.Elements("event").ElementAtOrDefault(at);
            if (e == null)
            {
                return HostTargetLib.E_GET_EVENT;
            }
            link.cursors[name] = at + 1;
            value = (int)e.Attribute("value");
            type = (int)e.Attribute("type");
            timestamp = (uint)e.Attribute("timestamp");
            addinfo = (int)e.Attribute("addinfo");
            evcount = (int)e.Attribute("evcount");
            event_text = (string)e.Attribute("event_text") ?? "";
            return HostTargetLib.S_SUCCESS;
        }

        /// <summary>The flags are reported once: reading them clears them.</summary>
        public int system_message(ref HostTargetLib.SystemMsgData message)
        {
            if (table(3) == null)
            {
                return HostTargetLib.E_INIT;
            }
            message = read<HostTargetLib.SystemMsgData>(table(3));
            table(3).SetElementValue("unread_event", false);
            table(3).SetElementValue("parameter_changed", false);
            table(3).SetElementValue("access_level_changed", false);
            save();
            return HostTargetLib.S_SUCCESS;
        }

        /// <summary>The unit's clock runs rtc_offset seconds from the host's.</summary>
        public int get_rtc_time(ref int time)
        {
            if (table(3) == null)
            {
                return HostTargetLib.E_INIT;
            }
            time = clock();
            return HostTargetLib.S_SUCCESS;
        }

        int clock() => (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() + (long)table(3).Element("rtc_offset"));

        public int set_rtc_time(int time)
        {
            if (table(3) == null)
            {
                return HostTargetLib.E_INIT;
            }
            table(3).SetElementValue("rtc_offset", time - DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            save();
            return HostTargetLib.S_SUCCESS;
        }
    }

    public partial class HostTargetLib
    {
        private unsafe void release_native()
        {
            if (_com_instance_ptr == null)
            {
                return;
            }
            _com_instance_ptr->destruct();
            NativeModule.delete(_com_instance_ptr, HOST_TARGET_PSE == _host_target_id ? 22176u : 10324u);
            _com_instance_ptr = null;
        }
    }
}
