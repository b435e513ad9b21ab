// Stand-in for user32's RegisterDeviceNotification and UnregisterDeviceNotification and the
// DEV_BROADCAST_DEVICEINTERFACE filter that USB_Dev and USBCommunicationHandler pass. It keeps the
// registrations (window and device interface class) and gives out their handles.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ObsaRia.WindowsDeviceManagementRoutines
{
    public static class DeviceManagementAPI
    {
        public const int DBT_DEVTYP_DEVICEINTERFACE = 5;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string dbcc_name;
        }
    }
}

namespace WindowsDeviceManagementRoutines
{
    using ObsaRia.WindowsDeviceManagementRoutines;

    public static class DeviceMgmtAPIWrapper
    {
        /// <summary>
        /// The window and device interface class of each registration, by its handle.
        /// </summary>
        public static readonly Dictionary<IntPtr, KeyValuePair<IntPtr, Guid>> Registrations = new Dictionary<IntPtr, KeyValuePair<IntPtr, Guid>>();
        static int lastHandle;

        public static IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags)
        {
            DeviceManagementAPI.DEV_BROADCAST_DEVICEINTERFACE filter = new DeviceManagementAPI.DEV_BROADCAST_DEVICEINTERFACE();
            Marshal.PtrToStructure(notificationFilter, filter);
            if (recipient == IntPtr.Zero || filter.dbcc_devicetype != DeviceManagementAPI.DBT_DEVTYP_DEVICEINTERFACE)
            {
                return IntPtr.Zero;
            }
            lock (Registrations)
            {
                IntPtr handle = new IntPtr(++lastHandle);
                Registrations[handle] = new KeyValuePair<IntPtr, Guid>(recipient, filter.dbcc_classguid);
                return handle;
            }
        }

        public static bool UnregisterDeviceNotification(IntPtr handle)
        {
            lock (Registrations)
            {
                return Registrations.Remove(handle);
            }
        }
    }
}
