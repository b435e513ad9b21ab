// Stand-in for the setupapi calls with which DeviceStateChange disables and enables a device:
// the device information set lists the attached simulated units, property 0 is a unit's
// description, and a DIF_PROPERTYCHANGE disables or enables the unit; the class installer refuses
// to disable a unit whose table marks it not disableable.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using PseUsb;

namespace ObsaRia.USBInterface
{
    public static class Native
    {
        public const int DIGCF_PRESENT = 0x02;
        public const int DIGCF_ALLCLASSES = 0x04;
        public const int DIF_PROPERTYCHANGE = 0x12;
        public const int DICS_ENABLE = 1;
        public const int DICS_DISABLE = 2;
        public const int DICS_FLAG_GLOBAL = 1;
        public const int DICS_FLAG_CONFIGSPECIFIC = 2;

        [StructLayout(LayoutKind.Sequential)]
        public class SP_DEVINFO_DATA
        {
            public int cbSize;
            public Guid classGuid;
            public int devInst;
            public int reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SP_CLASSINSTALL_HEADER
        {
            public int cbSize;
            public int InstallFunction;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SP_PROPCHANGE_PARAMS
        {
            public SP_CLASSINSTALL_HEADER ClassInstallHeader;
            public int StateChange;
            public int Scope;
            public int HwProfile;
        }

        static readonly Dictionary<IntPtr, List<SimulatedPseUnit>> sets = new Dictionary<IntPtr, List<SimulatedPseUnit>>();
        static readonly Dictionary<int, SP_PROPCHANGE_PARAMS> pending = new Dictionary<int, SP_PROPCHANGE_PARAMS>();
        static int lastSet;

        /// <summary>
        /// All arguments are ignored and every attached unit is listed, whereas setupapi filters by
        /// the class GUID and the DIGCF flags.
        /// </summary>
        public static IntPtr SetupDiGetClassDevs(ref Guid classGuid, int enumerator, IntPtr hwndParent, int flags)
        {
            lock (sets)
            {
                IntPtr set = new IntPtr(++lastSet);
                sets[set] = new List<SimulatedPseUnit>(SimulatedPseUnit.Attached);
                return set;
            }
        }

        public static bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, uint memberIndex, SP_DEVINFO_DATA deviceInfoData)
        {
            List<SimulatedPseUnit> set;
            if (!sets.TryGetValue(deviceInfoSet, out set) || memberIndex >= set.Count)
            {
                return false;
            }
            // cbSize goes unchecked here, while setupapi rejects a wrong one.
            deviceInfoData.devInst = (int)memberIndex + 1;
            return true;
        }

        public static bool SetupDiGetDeviceRegistryProperty(IntPtr deviceInfoSet, SP_DEVINFO_DATA deviceInfoData, uint property,
            uint propertyRegDataType, StringBuilder propertyBuffer, int propertyBufferSize, IntPtr requiredSize)
        {
            SimulatedPseUnit unit = Member(deviceInfoSet, deviceInfoData.devInst);
            // The buffer size is compared with a character count, where setupapi counts bytes, and
            // requiredSize is never written.
            if (unit == null || property != 0 || unit.Description.Length >= propertyBufferSize)
            {
                return false;
            }
            propertyBuffer.Length = 0;
            propertyBuffer.Append(unit.Description);
            return true;
        }

        public static bool SetupDiSetClassInstallParams(IntPtr deviceInfoSet, IntPtr deviceInfoData, IntPtr classInstallParams, int classInstallParamsSize)
        {
            SP_DEVINFO_DATA data = new SP_DEVINFO_DATA();
            Marshal.PtrToStructure(deviceInfoData, data);
            SP_PROPCHANGE_PARAMS change = (SP_PROPCHANGE_PARAMS)Marshal.PtrToStructure(classInstallParams, typeof(SP_PROPCHANGE_PARAMS));
            if (Member(deviceInfoSet, data.devInst) == null || change.ClassInstallHeader.InstallFunction != DIF_PROPERTYCHANGE)
            {
                return false;
            }
            pending[data.devInst] = change;
            return true;
        }

        public static bool SetupDiCallClassInstaller(int installFunction, IntPtr deviceInfoSet, IntPtr deviceInfoData)
        {
            SP_DEVINFO_DATA data = new SP_DEVINFO_DATA();
            Marshal.PtrToStructure(deviceInfoData, data);
            SimulatedPseUnit unit = Member(deviceInfoSet, data.devInst);
            SP_PROPCHANGE_PARAMS change;
            if (unit == null || installFunction != DIF_PROPERTYCHANGE || !pending.TryGetValue(data.devInst, out change)
                || change.StateChange == DICS_DISABLE && !unit.Disableable)
            {
                return false;
            }
            // Any state other than DICS_ENABLE disables the unit, Scope and HwProfile are ignored,
            // and a refusal sets no last error as setupapi would.
            unit.Enabled = change.StateChange == DICS_ENABLE;
            return true;
        }

        public static bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet)
        {
            lock (sets)
            {
                return sets.Remove(deviceInfoSet);
            }
        }

        static SimulatedPseUnit Member(IntPtr deviceInfoSet, int devInst)
        {
            List<SimulatedPseUnit> set;
            return sets.TryGetValue(deviceInfoSet, out set) && devInst >= 1 && devInst <= set.Count ? set[devInst - 1] : null;
        }
    }
}
