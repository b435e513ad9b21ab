using System;
using Microsoft.Win32.SafeHandles;

namespace ObsaRia.USBInterface
{
    /// <summary>
    /// Identity of the USB device and the handles and pipes opened on it.
    /// </summary>
    internal class DeviceInfo
    {
        internal int PSRx_VID;
        internal int PSRx_PID;
        internal string GuidString;
        internal Guid ClassGuid;
        internal string DeviceName;
        internal string DevicePath;
        internal SafeFileHandle DeviceHandle;
        internal IntPtr WinUsbInterfaceHandle;
        internal byte BulkInPipe1;
        internal byte BulkInPipe2;
        internal byte BulkOutPipe;
        internal sbyte DeviceSpeed;
    }

    /// <summary>
    /// Bulk IN endpoints, by the BulkData packet type that their buffers take.
    /// </summary>
    internal static class Endpoint
    {
        internal const int _ENDPOINT_2 = BulkData.OtherPacket;
    }
}
