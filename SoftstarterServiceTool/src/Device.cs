/*
 * Represents one USB device found by id in the device database, reading its location information
 * and location paths when constructed. For a "PSTX" device it also reads the COM port from the
 * device's child entries. ToString builds the display text from these fields and adds the port
 * only for PSTX.
 */
using DRAVEVIO.NordeNo.DevicesDbIf;
using Microsoft.Win32.SafeHandles;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace SoftstarterServiceTool
{
    class Device
    {
        string device_id;
        string device_location_information;
        string device_location_path;
        string type;
        string com_port;
        public string DeviceId
        {
            get { return device_id; }
        }
        public Device(string objDeviceStr, string device)
        {
            this.device_id = device;
            this.type = objDeviceStr;

            DevicesDbIf devices_db = new DevicesDbIf(null, "USB", true);

            DeviceListItem objDevice = devices_db.GetDeviceById(device);

            device_location_information = devices_db.GetProperty(objDevice, DevicesDbIf.SPDRP.SPDRP_LOCATION_INFORMATION);
            device_location_path = devices_db.GetProperty(objDevice, DevicesDbIf.SPDRP.SPDRP_LOCATION_PATHS);

            if (objDeviceStr == "PSTX")
            {
                // Each child overwrites com_port, so the last child's port is kept; with no
                // children com_port stays null.
                foreach (DeviceListItem subdevice in devices_db.GetChildren(objDevice))
                {
                    com_port = devices_db.GetDeviceComPort(subdevice);
                    // A child with no port leaves "unknown" instead of null.
                    if(com_port == null)
                    {
                        com_port = "unknown";
                    }
                }
            }
        }
        public override string ToString()
        {
            if (type == "PSTX")
            {
                // For example, type "PSTX" with port "unknown" gives "PSTX at <location>
                // (unknown)".
                return (type + " at " + device_location_information + " (" + com_port + ")");
            }
            else
            {
                return (type + " at " + device_location_information);
            }
        }
    }
}
