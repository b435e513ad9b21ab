using System.Linq;

namespace Common
{
    /// <summary>
    /// WM_DEVICECHANGE is a window message number; the DBT values are the event codes carried with
    /// that message.
    /// </summary>
    public enum USBDeviceChangeEvents
    {
        WM_DEVICECHANGE = 0x0219, //Sent when hardware changes (such as device plug/unplug)
        DBT_DEVNODES_CHANGED = 0x0007, // Sent when device node is changed
        DBT_DEVICEARRIVAL = 0x8000, // Sent when device is plug in
        DBT_DEVICEREMOVECOMPLETE = 0x8004, // Sent when device is removed from system
    };
}
