using System;

namespace SoftstarterServiceTool
{
    /// <summary>
    /// Raised by MainWindow.DeviceChangeEvent when the unit in use comes online (connected) or goes
    /// offline (removed).
    /// </summary>
    public class DeviceChangeEventArgs : EventArgs
    {
        public DeviceChangeEventArgs(bool online)
        {
            Online = online;
        }

        public bool Online { get; private set; }
    }
}
