/*
 * Declares the USB-level connection contract: connecting by device string, disconnecting, status
 * checks and device notification registration.
 */
using System;

namespace ObsaRia.USBInterface
{
    public interface IUSBCommunicationHandler
    {
        string DeviceName { get; }

        Common.Result Connect(string device_str);
        Common.Result Disconnect();
        bool IsConnected();
        bool NotifyDeviceStatus(IntPtr formHandle);
        bool UnregisterDevice();
    }
}
