using System;
using Common;


namespace ObsaRia.USBInterface
{
    /// <summary>
    /// enable or disable the PSE USB device communication port 
    /// </summary>
    public class DeviceStateChange
    {
        /// <summary>
        /// to enable or disable a USB device
        /// </summary>
        /// <param name="match">clue of the device</param>
        /// <param name="bEnable">enable or disable</param>
        /// <returns>true if successful otherwise false</returns>
        public bool ChangeDeviceState(string[] match, bool bEnable)
        {
            // The method returns true after a completed scan in which no device matched or the
            // matched device changed its state. It returns false when the device list cannot be
            // opened or the state change fails.
            bool bResult = true;
            try
            {
                // Creat nil GUID to request for all device information
                Guid guidNil = Guid.Empty;

                // Get device information for all devices
                IntPtr hDevInfo = Native.SetupDiGetClassDevs(
                    ref guidNil, 0, IntPtr.Zero, Native.DIGCF_PRESENT | Native.DIGCF_ALLCLASSES);

                // SetupDiGetClassDevs returns INVALID_HANDLE_VALUE (-1) on failure. No list exists
                // in that case, so there is nothing to destroy.
                if (hDevInfo == new IntPtr(-1))
                {
                    return false;
                }

                // Assign DeviceInfoData structure and its size
                Native.SP_DEVINFO_DATA DeviceInfoData = new Native.SP_DEVINFO_DATA();
                // 28 = 4 for cbSize + 16 for the class GUID + 4 for DevInst + 4 for a 4-byte
                // Reserved pointer. SetupAPI rejects the struct when cbSize does not match the
                // size it expects.
                DeviceInfoData.cbSize = 28;
                DeviceInfoData.devInst = 0;
                DeviceInfoData.classGuid = Guid.Empty;
                DeviceInfoData.reserved = 0;

                // Create buffer to store device detail
                System.Text.StringBuilder detail = new System.Text.StringBuilder("");
                // Keep this in step with the 1000 passed as the buffer size in the call below.
                detail.Capacity = 1000;

                //Get detail information
                UInt32 i = 0;

                // SetupDiEnumDeviceInfo returns false once i passes the last device, which ends
                // the loop. Every path must increment i, or the same device is read again forever.
                while (Native.SetupDiEnumDeviceInfo(hDevInfo, i, DeviceInfoData))
                {
                    // Property 0 is the device description
                    if (!Native.SetupDiGetDeviceRegistryProperty(
                            hDevInfo, DeviceInfoData, 0,
                            0, detail, 1000, IntPtr.Zero))
                    {
                        i++;  //skip to the next device
                        continue;
                    }

                    bool bFound = false;
                    foreach (string str in match)
                    {
                        // This is a whole-string, case-insensitive match, not a substring search.
                        // An empty match array finds nothing, and a null entry throws, which the
                        // outer catch wraps.
                        if (detail.ToString().ToLower().Equals(str.ToLower()))
                        {
                            bFound = true;
                            break;
                        }
                    }

                    if (bFound)
                    {
                        bResult = ChangeState(hDevInfo, DeviceInfoData, bEnable);
                        Logger.WriteMessage("PSE device changes state to : " + bEnable.ToString());
                        // Only the first matching device is changed.
                        break;
                    }

                    i++;  //to enumerate the next device
                }
                // Call destroy to free the device information data
                Native.SetupDiDestroyDeviceInfoList(hDevInfo);

            }
            catch (Exception ex)
            {
                throw new Exception("Failed to enumerate device tree!", ex);
            }

            return bResult;
        }


        bool ChangeState(IntPtr hDevInfo, Native.SP_DEVINFO_DATA devInfoData, bool bEnable)
        {
            try
            {
                IntPtr pHeader, pParam;
                // Setup buffers
                Native.SP_PROPCHANGE_PARAMS PSE_Propchange = new Native.SP_PROPCHANGE_PARAMS();

                // Enable sends DICS_ENABLE twice, first with global scope and then with
                // config-specific scope. Disable sends DICS_DISABLE with config-specific scope
                // only. HwProfile 0 means the current hardware profile.
                if (bEnable)
                {
                    // Prepare parameter structure to set the device properties
                    PSE_Propchange.ClassInstallHeader.cbSize = System.Runtime.InteropServices.Marshal.SizeOf(
                        typeof(Native.SP_CLASSINSTALL_HEADER));
                    // This must match the DIF_PROPERTYCHANGE passed to SetupDiCallClassInstaller,
                    // or the installer ignores the parameters.
                    PSE_Propchange.ClassInstallHeader.InstallFunction = Native.DIF_PROPERTYCHANGE;
                    PSE_Propchange.StateChange = Native.DICS_ENABLE;
                    PSE_Propchange.Scope = Native.DICS_FLAG_GLOBAL;
                    PSE_Propchange.HwProfile = 0;

                    pHeader = System.Runtime.InteropServices.Marshal.AllocHGlobal(
                        System.Runtime.InteropServices.Marshal.SizeOf(PSE_Propchange));

                    System.Runtime.InteropServices.Marshal.StructureToPtr(PSE_Propchange, pHeader, true);

                    pParam = System.Runtime.InteropServices.Marshal.AllocHGlobal(
                        System.Runtime.InteropServices.Marshal.SizeOf(devInfoData));

                    System.Runtime.InteropServices.Marshal.StructureToPtr(devInfoData, pParam, true);

                    // Change state
                    if (Native.SetupDiSetClassInstallParams(
                        hDevInfo, pParam, pHeader,
                        System.Runtime.InteropServices.Marshal.SizeOf(
                        typeof(Native.SP_PROPCHANGE_PARAMS))))
                    {
                        Native.SetupDiCallClassInstaller(Native.DIF_PROPERTYCHANGE, hDevInfo, pParam);
                    }
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(pHeader);
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(pParam);

                    // Prepare parameter structure to set the device properties, scope=config-specific
                    PSE_Propchange.ClassInstallHeader.cbSize = System.Runtime.InteropServices.Marshal.SizeOf(
                        typeof(Native.SP_CLASSINSTALL_HEADER));
                    PSE_Propchange.ClassInstallHeader.InstallFunction = Native.DIF_PROPERTYCHANGE;
                    PSE_Propchange.StateChange = Native.DICS_ENABLE;
                    PSE_Propchange.Scope = Native.DICS_FLAG_CONFIGSPECIFIC;
                    PSE_Propchange.HwProfile = 0;
                }
                else
                {
                    // Prepare parameter structure to set the device properties
                    PSE_Propchange.ClassInstallHeader.cbSize = System.Runtime.InteropServices.Marshal.SizeOf(
                        typeof(Native.SP_CLASSINSTALL_HEADER));
                    PSE_Propchange.ClassInstallHeader.InstallFunction = Native.DIF_PROPERTYCHANGE;
                    PSE_Propchange.StateChange = Native.DICS_DISABLE;
                    PSE_Propchange.Scope = Native.DICS_FLAG_CONFIGSPECIFIC;
                    PSE_Propchange.HwProfile = 0;
                }

                pHeader = System.Runtime.InteropServices.Marshal.AllocHGlobal(
                    System.Runtime.InteropServices.Marshal.SizeOf(PSE_Propchange));

                System.Runtime.InteropServices.Marshal.StructureToPtr(PSE_Propchange, pHeader, true);

                pParam = System.Runtime.InteropServices.Marshal.AllocHGlobal(
                    System.Runtime.InteropServices.Marshal.SizeOf(devInfoData));

                // SetupAPI reads the device from this unmanaged copy, not from the managed struct.
                System.Runtime.InteropServices.Marshal.StructureToPtr(devInfoData, pParam, true);

                // Change state
                bool bSetClassInstall = Native.SetupDiSetClassInstallParams(
                    hDevInfo, pParam, pHeader,
                    System.Runtime.InteropServices.Marshal.SizeOf(typeof(Native.SP_PROPCHANGE_PARAMS)));

                // Both calls run in all cases. If either fails, the throw below is turned into a
                // logged false by the catch.
                bool bCallClassInstaller = Native.SetupDiCallClassInstaller(
                    Native.DIF_PROPERTYCHANGE, hDevInfo, pParam);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(pHeader);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(pParam);

                if (!bSetClassInstall || !bCallClassInstaller)
                {
                    throw new Exception("Unable to change device state!");
                }

                return true;
            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex, false);
                return false;
            }
        }

    }
}
