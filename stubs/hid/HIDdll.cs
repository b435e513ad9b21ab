// Stand-in for HIDdll, the declarations of the Windows HID and file API (hid.dll, kernel32.dll)
// that PseHidDevice and PseHidDevicesInterface call. A device path opens when DevicesDbIf lists it
// as a HID interface; its handles then reach the simulated PSE boot loader of that path.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace DRAVEVIO.NordeNo.PseHidDevices
{
    /// <summary>
    /// Ignores lpOverlapped and cancels nothing. It returns true for any open handle, unlike
    /// kernel32, which returns false with ERROR_NOT_FOUND when no I/O is pending.
    /// </summary>
    public static class HIDdll
    {
        public struct HIDP_CAPS
        {
            public short FeatureReportByteLength;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_ATTRIBUTES
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        static readonly Guid HidGuid = new Guid("4d1e55b2-f16f-11cf-88cb-001111000030");
        static readonly Dictionary<int, PseBootLoader> Handles = new Dictionary<int, PseBootLoader>();
        static int _lastHandle = 0x100;

        public static void HidD_GetHidGuid(ref Guid hidGuid)
        {
            hidGuid = HidGuid;
        }

        public static IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, int dwShareMode,
            ref SECURITY_ATTRIBUTES lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, IntPtr hTemplateFile)
        {
            var devices = new DevicesDbIf.DevicesDbIf(HidGuid.ToString(), null, true);
            if (!devices.GetUsbDevicesByClass("HIDClass").Any(d =>
                string.Equals(devices.GetDeviceDetailDevicePath(d), lpFileName, StringComparison.OrdinalIgnoreCase)))
            {
                return new IntPtr(-1);
            }
            lock (Handles)
            {
                Handles[++_lastHandle] = PseBootLoader.At(lpFileName);
                return new IntPtr(_lastHandle);
            }
        }

        static PseBootLoader Unit(long handle)
        {
            lock (Handles)
            {
                PseBootLoader unit;
                return Handles.TryGetValue((int)handle, out unit) ? unit : null;
            }
        }

        public static bool CloseHandle(IntPtr hObject)
        {
            lock (Handles)
            {
                return Handles.Remove(hObject.ToInt32());
            }
        }

        public static bool CancelIoEx(IntPtr hFile, IntPtr lpOverlapped)
        {
            return Unit(hFile.ToInt64()) != null;
        }

        public static bool HidD_GetPreparsedData(IntPtr hidDeviceObject, ref IntPtr preparsedData)
        {
            preparsedData = hidDeviceObject;
            return Unit(hidDeviceObject.ToInt64()) != null;
        }

        public static bool HidD_FreePreparsedData(IntPtr preparsedData)
        {
            // Always returns true, unlike hid.dll, which returns false for a buffer that is not
            // preparsed data.
            return true;
        }

        public static int HidP_GetCaps(IntPtr preparsedData, ref HIDP_CAPS capabilities)
        {
            capabilities.FeatureReportByteLength = PseBootLoader.FeatureReportByteLength;
            // Ignores preparsedData and always succeeds, unlike hid.dll, which rejects an invalid
            // pointer.
            return 0x00110000; // HIDP_STATUS_SUCCESS
        }

        public static unsafe bool HidD_SetFeature(int hidDeviceObject, ref byte lpReportBuffer, int reportBufferLength)
        {
            PseBootLoader unit = Unit(hidDeviceObject);
            if (unit == null || reportBufferLength != PseBootLoader.FeatureReportByteLength)
            {
                return false;
            }
            byte[] report = new byte[reportBufferLength];
            fixed (byte* buffer = &lpReportBuffer)
            {
                Marshal.Copy((IntPtr)buffer, report, 0, reportBufferLength);
            }
            return unit.SetFeature(report);
        }

        public static unsafe bool HidD_GetFeature(int hidDeviceObject, ref byte lpReportBuffer, int reportBufferLength)
        {
            PseBootLoader unit = Unit(hidDeviceObject);
            if (unit == null || reportBufferLength != PseBootLoader.FeatureReportByteLength)
            {
                return false;
            }
            byte[] report = unit.GetFeature();
            fixed (byte* buffer = &lpReportBuffer)
            {
                Marshal.Copy(report, 0, (IntPtr)buffer, reportBufferLength);
            }
            return true;
        }
    }
}
