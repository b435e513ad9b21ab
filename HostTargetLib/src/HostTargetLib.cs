/*
 * Wraps a native host-target communication object for two target kinds, PSE and PSTX, together
 * with the status codes and data structures used to exchange symbols, parameters, enumerations and
 * system messages. A target id is checked with test_and_set_host_target_id before
 * create_com_instance runs, because create_com_instance and set_host_target_id only assert the id.
 * create_com_instance allocates raw native memory of a fixed size for the chosen kind, constructs
 * the object in place and keeps it behind a base-class pointer. Dispose later hands that object to
 * release_native. The event overloads fill unused outputs and forward to seven-argument readers.
 */
using System;

namespace DRAVEVIO.NordeNo
{
    public partial class HostTargetLib : IDisposable
    {
        /// <summary>
        /// Zero means success, one means timeout and each negative value names a failed operation.
        /// The last three values are the library version reported by the get_library_*_version
        /// methods.
        /// </summary>
        public static int S_TIMEOUT = 1, S_SUCCESS = 0, E_ERROR = -1, E_INVALID_ARG = -2, E_INIT = -3, E_USB_INIT = -4,
            E_USB_CONFIG = -5, E_READ_VERSION = -6, E_WRITE_DATA = -7, E_READ_DATA = -8, E_GET_SYMBOL = -9, E_SET_SYMBOL = -10, E_GET_PARAM = -11,
            E_SET_PARAM = -12, E_START_LOG = -13, E_STOP_LOG = -14, E_GET_RTC = -15, E_SET_RTC = -16, E_GET_EVENT = -17,
            E_CONSOLE_CMD = -18, E_SYSTEM_MSG = -19, E_PIPE_INIT = -20, E_EVENT_INFO = -21, E_DESCR_INFO = -22, E_LIST = -23,
            E_NOT_SUPPORTED = -24, LIBRARY_VERSION_MAJOR = 4, LIBRARY_VERSION_MINOR = 0, LIBRARY_VERSION_PATCH = 3;

        public struct EnumItem
        {
            public short index;
            public int value;
            /// <summary>
            /// Text is kept as raw bytes here, while NewEnumItem holds it as a string.
            /// </summary>
            public byte[] str;
        }

        public struct EnumList
        {
            public EnumItem[] items;
            /// <summary>
            /// The count is stored separately from the array, so it is not read from items.Length.
            /// </summary>
            public short num_items;
        }

        public struct NewEnumItem
        {
            public short index;
            public int value;
            public string str;
        }

        public struct ParamItem
        {
            public double default_value, default_max_value, default_min_value, default_step_size_value, factory_value,
                factory_max_value, factory_min_value, factory_step_size_value, max_value, min_value, range_max, range_min,
                step_size_value;
        }

        public struct ParamRuntimeData
        {
            public double value;
            public short attribute;
        }

        public struct SymbolItem
        {
            public short c_type, attribute, unit_type, string_id_length;
            public byte enum_type;
            public double value;
        }

        public struct SystemMsgData
        {
            public int access_level;
            public bool unread_event, parameter_changed, access_level_changed;
        }

        /// <summary>
        /// These are the only two ids accepted by the validation methods below.
        /// </summary>
        public static int HOST_TARGET_PSTX = 1, HOST_TARGET_PSE = 2;
        private static int HOST_TARGET_INVALID = 3;
        /// <summary>
        /// These are per-target limits on enum values, with the PSTX limit higher than the PSE
        /// limit.
        /// </summary>
        private static short MAX_ENUM_TYPES_VALUES_PSTX = 50, MAX_ENUM_TYPES_VALUES_PSE = 35;
        public static short MAX_ENUM_TYPES = 45;
        public bool IsInvalid = false;

        /// <summary>
        /// Forwards to the native module and returns its success flag.
        /// </summary>
        public unsafe static bool InitializeWinsock()
        {
            return NativeModule.initialize_winsock();
        }

        public unsafe static bool DeinitializeWinsock()
        {
            return NativeModule.deinitialize_winsock();
        }

        /// <summary>
        /// Always throws, so one instance cannot be built from another.
        /// </summary>
        private HostTargetLib(HostTargetLib other)
        {
            throw new InvalidOperationException("HostTargetLib cannot be copy-constructed");
        }

        private unsafe void release()
        {
            release_native();
        }

        /// <summary>
        /// Calls the exit overload with true.
        /// </summary>
        public void exit()
        {
            exit(true);
        }

        /// <summary>
        /// The ref arguments are passed on as out arguments, so their incoming values are ignored
        /// and overwritten. The event text is dropped.
        /// </summary>
        public int get_next_event(string name, ref int value, ref int type, ref uint timestamp, ref int addinfo,
            ref int evcount)
        {
            string event_text = "";
            return get_next_event(name, out value, out type, out timestamp, out addinfo, out evcount, out event_text);
        }

        /// <summary>
        /// The locals only satisfy the seven-argument overload. The caller gets only value and
        /// type.
        /// </summary>
        public int get_next_event(string name, out int value, out int type)
        {
            string event_text;
            int addinfo;
            uint timestamp = 0;
            int evcount = 0;
            event_text = "";
            addinfo = 0;
            return get_next_event(name, out value, out type, out timestamp, out addinfo, out evcount, out event_text);
        }

        /// <summary>
        /// Works like the get_next_event overload above, but forwards to get_first_event.
        /// </summary>
        public int get_first_event(string name, ref int value, ref int type, ref uint timestamp, ref int addinfo,
            ref int evcount)
        {
            string event_text = "";
            return get_first_event(name, out value, out type, out timestamp, out addinfo, out evcount, out event_text);
        }

        public int get_library_major_version()
        {
            return LIBRARY_VERSION_MAJOR;
        }

        public int get_library_minor_version()
        {
            return LIBRARY_VERSION_MINOR;
        }

        public int get_library_patch_version()
        {
            return LIBRARY_VERSION_PATCH;
        }

        /// <summary>
        /// Returns true only for 1 (PSTX) or 2 (PSE). For example, 3, the private invalid id,
        /// returns false.
        /// </summary>
        private unsafe bool is_valid_host_target_id(short host_target_id)
        {
            if (HOST_TARGET_PSE == host_target_id || HOST_TARGET_PSTX == host_target_id)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private unsafe void set_host_target_id(short host_target_id)
        {
            // Debug.Assert is checked only in debug builds, so callers must validate the id first.
            System.Diagnostics.Debug.Assert(HOST_TARGET_PSE == host_target_id ||
                                            HOST_TARGET_PSTX == host_target_id);
            _host_target_id = host_target_id;
        }

        private unsafe bool test_and_set_host_target_id(short host_target_id)
        {
            // On a rejected id the stored id is left unchanged and false is returned.
            if (!(HOST_TARGET_PSE == host_target_id || HOST_TARGET_PSTX == host_target_id))
            {
                return false;
            }

            set_host_target_id(host_target_id);
            return true;
        }

        private unsafe void create_com_instance(short host_target_id)
        {
            System.Diagnostics.Debug.Assert(HOST_TARGET_PSE == host_target_id ||
                                            HOST_TARGET_PSTX == host_target_id);
            // Cleared first, so the pointer stays null if native allocation returns null.
            _com_instance_ptr = null;

            if (HOST_TARGET_PSE == host_target_id)
            {
                // The size given to new must match the size given to delete in release_native for the PSE
                // object, so change both together.
                HostTargetComPSE* com_instance_pse = (HostTargetComPSE*) NativeModule.@new(22176u);
                // If the constructor throws, construct_completed stays false and the finally block
                // frees the raw block with the same size. On success the constructed object owns
                // the memory.
                HostTargetComPSE* constructed_pse;
                bool construct_completed = false;
                try
                {
                    // A null allocation skips construction and leaves constructed_pse null.
                    constructed_pse = com_instance_pse != null ? NativeModule.construct_pse(com_instance_pse) : null;
                    construct_completed = true;
                }
                finally
                {
                    if (construct_completed == false)
                    {
                        NativeModule.delete(com_instance_pse, 22176u);
                    }
                }

                // Stored as the base type so later calls can treat PSE and PSTX alike.
                _com_instance_ptr = (HostTargetComBase*) constructed_pse;
            }
            else if (HOST_TARGET_PSTX == host_target_id)
            {
                // The size here must match the size given to delete in release_native for the PSTX object.
                HostTargetComPSTX* com_instance_ptr = (HostTargetComPSTX*) NativeModule.@new(10324u);
                HostTargetComPSTX* constructed_ptr;
                bool construct_completed = false;
                try
                {
                    // Follows the same guarded allocation pattern as the PSE branch, using the
                    // PSTX size.
                    constructed_ptr = com_instance_ptr != null ? NativeModule.construct_pstx(com_instance_ptr) : null;
                    construct_completed = true;
                }
                finally
                {
                    if (construct_completed == false)
                    {
                        NativeModule.delete(com_instance_ptr, 10324u);
                    }
                }

                _com_instance_ptr = (HostTargetComBase*) constructed_ptr;
            }
        }

        /// <summary>
        /// Marks the method so it may handle corrupted-state exceptions raised from native code.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions()]
        protected virtual void Dispose(bool disposing) 
        {
            // Both branches release native state, so cleanup does not depend on whether managed
            // disposal was requested.
            if (disposing)
            {
                release_native();
            }
            else
            {
                release_native();
            }
        }

        /// <summary>
        /// Points to the constructed native PSE or PSTX object. It is null until
        /// create_com_instance succeeds.
        /// </summary>
        unsafe private HostTargetComBase* _com_instance_ptr;

        /// <summary>
        /// Written only through set_host_target_id.
        /// </summary>
        private int _host_target_id;

        private bool _is_connected;

        public void Dispose()
        {
            this.Dispose(true);
            // Tells the garbage collector that this object needs no finalization after its native
            // state is released.
            GC.SuppressFinalize(this);
        }
    }
}
