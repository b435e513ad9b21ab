/*
 * Wraps a native com instance behind the HostTargetLib API. The constructor creates the native
 * object for a host target id, and nearly every member then forwards to it through
 * _com_instance_ptr and returns its int result. The only managed state kept here is the
 * _is_connected flag: connect sets it from a non-negative result and exit clears it. enum_types is
 * the one member that converts native data, turning enum lists into managed lists of NewEnumItem.
 * The version getters share one native call and pick the field by a fixed key.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DRAVEVIO.NordeNo
{
    public partial class HostTargetLib
    {
        /// <summary>
        /// An id other than PSTX or PSE leaves no native object and marks the instance invalid.
        /// </summary>
        public unsafe HostTargetLib(int host_target_id)
        {
            // The id field is marked invalid before the check. IsInvalid is later taken from the
            // native pointer rather than from this field, so it tells whether create_com_instance
            // actually produced an object.
            _host_target_id = HOST_TARGET_INVALID;
            if (test_and_set_host_target_id((short)host_target_id))
            {
                create_com_instance((short)host_target_id);
            }
            IsInvalid = _com_instance_ptr == null;
        }

        /// <summary>
        /// Passes false, the dispose pattern's flag for a call from the finalizer rather than from
        /// user code.
        /// </summary>
        ~HostTargetLib()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Connects to the SIL target.
        /// </summary>
        public int connect()
        {
            // Goes through the full overload with no port and a zero baud rate, so the connected
            // flag is updated here the same way as for the other overloads.
            return connect(null, 0);
        }

        public int connect(string com)
        {
            // 4500000 baud is the default when only a port is given.
            return connect(com, 4500000);
        }

        public unsafe int connect(string com, int baud)
        {
            int ret = _com_instance_ptr->connect(com, baud);
            // Any non-negative native result counts as connected; exit relies on this flag to
            // decide whether to call the native exit.
            _is_connected = ret >= 0;
            return ret;
        }

        public unsafe int init_light()
        {
            // The two init variants differ only in the mode number handed to the native init.
            return _com_instance_ptr->init(2);
        }

        public unsafe int init_ext()
        {
            return _com_instance_ptr->init(3);
        }

        public unsafe void exit(bool reset_anybus)
        {
            // Without a successful connect the native exit is skipped. The flag is cleared either
            // way, so calling exit twice reaches the native side at most once.
            if (_is_connected)
            {
                _com_instance_ptr->exit(reset_anybus);
            }
            _is_connected = false;
        }

        /// <summary>
        /// Like the remaining members, this forwards to the native instance without checking
        /// IsInvalid, so it needs an instance built with a supported id.
        /// </summary>
        public unsafe int get_parameter(string name, ref ParamItem item)
        {
            return _com_instance_ptr->get_parameter(name, ref item);
        }

        public unsafe int set_parameter(string name, double value)
        {
            return _com_instance_ptr->set_parameter(name, value);
        }

        public unsafe int refresh_param_data()
        {
            return _com_instance_ptr->refresh_param_data();
        }

        public unsafe List<SymbolItem> parameter_items
        {
            // Each read of this and the other list properties calls the native side again, because
            // no list is kept here.
            get { return _com_instance_ptr->parameter_items(); }
        }

        public unsafe List<SymbolItem> symbol_items
        {
            get { return _com_instance_ptr->symbol_items(); }
        }

        public unsafe List<string> parameter_list
        {
            get { return _com_instance_ptr->parameter_list(); }
        }

        public unsafe List<string> parameter_sub_element_list
        {
            get { return _com_instance_ptr->parameter_sub_element_list(); }
        }

        public unsafe List<string> parameter_description_list
        {
            get { return _com_instance_ptr->parameter_description_list(); }
        }

        public unsafe List<string> category_description_list
        {
            get { return _com_instance_ptr->category_description_list(); }
        }

        public unsafe List<string> symbol_list
        {
            get { return _com_instance_ptr->symbol_list(); }
        }

        public unsafe List<string> unit_list
        {
            get { return _com_instance_ptr->unit_list(); }
        }

        public unsafe List<string> unit_description_list
        {
            get { return _com_instance_ptr->unit_description_list(); }
        }

        /// <summary>
        /// The native enum lists with their C strings as text; each text keeps its terminating
        /// NUL, so an empty one starts with NUL.
        /// </summary>
        public unsafe List<List<NewEnumItem>> enum_types
        {
            get
            {
                EnumList[] native_types = _com_instance_ptr->enum_types();
                // A null native answer stays null rather than becoming an empty list, while an
                // empty native array gives an empty outer list.
                if (native_types == null)
                {
                    return null;
                }
                List<List<NewEnumItem>> types = new List<List<NewEnumItem>>();
                foreach (EnumList native_type in native_types)
                {
                    List<NewEnumItem> items = new List<NewEnumItem>();
                    // The loop bound is num_items, not the length of items, so the native count
                    // decides how many entries are read; for example, num_items 2 yields two
                    // NewEnumItems in that inner list.
                    for (int i = 0; i < native_type.num_items; i++)
                    {
                        EnumItem item = native_type.items[i];
                        items.Add(new NewEnumItem { index = item.index, value = item.value, str = Encoding.UTF8.GetString(item.str) });
                    }
                    types.Add(items);
                }
                return types;
            }
        }

        public unsafe int max_symbol_count
        {
            get { return _com_instance_ptr->max_symbol_count(); }
        }

        public unsafe int get_all_symbol_values(ref uint count, double[] values)
        {
            // count is passed by reference, so the native call can read the caller's value and
            // hand back a new one; values is passed as the caller's own array.
            return _com_instance_ptr->get_all_symbol_values(ref count, values);
        }

        public unsafe int production_reset()
        {
            return _com_instance_ptr->production_reset();
        }

        public unsafe int reset_fault()
        {
            return _com_instance_ptr->reset_fault();
        }

        public unsafe int reboot(string mode)
        {
            return _com_instance_ptr->reboot(mode);
        }

        public unsafe int clear_event_log(string name)
        {
            return _com_instance_ptr->clear_event_log(name);
        }

        public unsafe int system_message(ref SystemMsgData message)
        {
            return _com_instance_ptr->system_message(ref message);
        }

        public unsafe int get_rtc_time(ref int time)
        {
            return _com_instance_ptr->get_rtc_time(ref time);
        }

        public unsafe int set_rtc_time(int time)
        {
            return _com_instance_ptr->set_rtc_time(time);
        }

        public unsafe int get_first_event(string name, out int value, out int type, out uint timestamp, out int addinfo,
            out int evcount, out string event_text)
        {
            // get_first_event and get_next_event share the native get_event and differ only in the
            // leading flag: true for the first read of the named log, false for each later one.
            return _com_instance_ptr->get_event(true, name, out value, out type, out timestamp, out addinfo, out evcount, out event_text);
        }

        public unsafe int get_next_event(string name, out int value, out int type, out uint timestamp, out int addinfo,
            out int evcount, out string event_text)
        {
            return _com_instance_ptr->get_event(false, name, out value, out type, out timestamp, out addinfo, out evcount, out event_text);
        }

        public unsafe int get_cb_bootloader_version(ref string version)
        {
            // Every version getter passes a fixed key to the one native get_version, and the key
            // selects which value fills the ref string.
            return _com_instance_ptr->get_version("cb_bootloader_version", ref version);
        }

        public unsafe int get_cb_firmware_version(ref string version)
        {
            return _com_instance_ptr->get_version("cb_firmware_version", ref version);
        }

        public unsafe int get_cb_hw_revision(ref string revision)
        {
            return _com_instance_ptr->get_version("cb_hw_revision", ref revision);
        }

        public unsafe int get_cb_hw_serial_number(ref string serial_number)
        {
            return _com_instance_ptr->get_version("cb_hw_serial_number", ref serial_number);
        }

        public unsafe int get_hmi_bootloader_version(ref string version)
        {
            return _com_instance_ptr->get_version("hmi_bootloader_version", ref version);
        }

        public unsafe int get_hmi_firmware_version(ref string version)
        {
            return _com_instance_ptr->get_version("hmi_firmware_version", ref version);
        }

        public unsafe int get_hmi_hw_revision(ref string revision)
        {
            return _com_instance_ptr->get_version("hmi_hw_revision", ref revision);
        }

        public unsafe int get_hmi_hw_serial_number(ref string serial_number)
        {
            return _com_instance_ptr->get_version("hmi_hw_serial_number", ref serial_number);
        }

        public unsafe int get_anybus_module_type(ref string module_type)
        {
            return _com_instance_ptr->get_version("anybus_module_type", ref module_type);
        }

        public unsafe int get_anybus_module_fw_version(ref string version)
        {
            return _com_instance_ptr->get_version("anybus_module_fw_version", ref version);
        }

        public unsafe int get_anybus_module_serial_number(ref string serial_number)
        {
            return _com_instance_ptr->get_version("anybus_module_serial_number", ref serial_number);
        }

        public unsafe int get_anybus_module_mac_address(ref string mac_address)
        {
            return _com_instance_ptr->get_version("anybus_module_mac_address", ref mac_address);
        }
    }
}
