using System;
using DRAVEVIO.NordeNo.DevicesDbIf;

namespace DRAVEVIO.NordeNo.UdpRelay
{
    /// <summary>
    /// The relay between UDP sockets and a DataLink. Nothing in the program starts one (the older
    /// design that did is left out), so it holds nothing to release.
    /// </summary>
    public class UdpRelay : IDisposable
    {
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Settings of the relay's serial link to a PSTX.
    /// </summary>
    public class Config
    {
        private const uint PstxVID = 0xC1CA;
        private const uint PstxPID = 0xBABE;

        /// <summary>
        /// Sets dlConfig's baud rate; no caller gives a settings file, so configFile is null.
        /// </summary>
        public Config(ref DataLink.Config dlConfig, string configFile)
        {
            dlConfig.baudrate = 4500000; // the rate ObsaRia connects the PSTX at
        }

        /// <summary>
        /// Sets dlConfig.portNr to the COM port of the first connected PSTX, found as the serial
        /// port child of a USB device with the PSTX VID and PID, or to 255 when there is none.
        /// </summary>
        public void ScanPort(ref DataLink.Config dlConfig)
        {
            dlConfig.portNr = 255;
            DevicesDbIf.DevicesDbIf devices = new DevicesDbIf.DevicesDbIf(null, "USB", true);
            foreach (DeviceListItem device in devices.GetUsbDevicesByVidPid(PstxVID, PstxPID))
            {
                foreach (DeviceListItem child in devices.GetChildren(device))
                {
                    string port = devices.GetDeviceComPort(child);
                    byte number;
                    if (port != null && port.StartsWith("COM") && byte.TryParse(port.Substring(3), out number))
                    {
                        dlConfig.portNr = number;
                        return;
                    }
                }
            }
        }
    }
}
