// Stand-in for DevicesDbIf, the C++/CLI wrapper over the Windows setup API (setupapi) that lists
// device nodes by class GUID and enumerator, by VID/PID or class name, with their parents,
// children, properties (SPDRP_*), COM ports and device interface paths. It lists the simulated
// units of DevicesDbIf.xml beside this assembly, or of the file that the DEVICESDBIF_FILE
// environment variable names, read anew by each instance as setupapi takes a new snapshot.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

[assembly: InternalsVisibleTo("Wmi")]

namespace DRAVEVIO.NordeNo.DevicesDbIf
{
    public class DeviceListItem
    {
        internal readonly XElement Node;

        internal DeviceListItem(XElement node)
        {
            Node = node;
        }
    }

    public class DevicesDbIf
    {
        public enum SPDRP : uint
        {
            SPDRP_DEVICEDESC = 0x00,
            SPDRP_LOCATION_INFORMATION = 0x0D,
            SPDRP_ENUMERATOR_NAME = 0x16,
            SPDRP_LOCATION_PATHS = 0x23
        }

        readonly List<DeviceListItem> _devices;

        /// <summary>Every device that the list took, for the WMI stand-in.</summary>
        internal List<DeviceListItem> Devices
        {
            get { return _devices; }
        }

        /// <summary>
        /// Takes the devices whose class or interface GUID is classGuid and whose instance id starts
        /// with enumerator; a null filter takes all. The simulated units are all present.
        /// </summary>
        public DevicesDbIf(string classGuid, string enumerator, bool present)
        {
            string file = Environment.GetEnvironmentVariable("DEVICESDBIF_FILE")
                ?? Path.Combine(Path.GetDirectoryName(typeof(DevicesDbIf).Assembly.Location), "DevicesDbIf.xml");
            _devices = XDocument.Load(file).Descendants("device")
                .Where(d => classGuid == null || SameGuid(d, "classGuid", classGuid) || SameGuid(d, "interfaceGuid", classGuid))
                .Where(d => enumerator == null || string.Equals(Enumerator(d), enumerator, StringComparison.OrdinalIgnoreCase))
                .Select(d => new DeviceListItem(d)).ToList();
        }

        static bool SameGuid(XElement device, string attribute, string guid)
        {
            return device.Attribute(attribute) != null && new Guid((string)device.Attribute(attribute)) == new Guid(guid);
        }

        static string Enumerator(XElement device)
        {
            return ((string)device.Attribute("id")).Split('\\')[0];
        }

        public List<DeviceListItem> GetUsbDevicesByVidPid(uint vid, uint pid)
        {
            string hardwareId = string.Format("VID_{0:X4}&PID_{1:X4}", vid, pid);
            return _devices.Where(d => GetDeviceId(d).ToUpperInvariant().Contains(hardwareId)).ToList();
        }

        public DeviceListItem GetDeviceById(string deviceId)
        {
            return _devices.FirstOrDefault(d => string.Equals(GetDeviceId(d), deviceId, StringComparison.OrdinalIgnoreCase));
        }

        public List<DeviceListItem> GetUsbDevicesByClass(string className)
        {
            return _devices.Where(d => (string)d.Node.Attribute("class") == className).ToList();
        }

        public List<DeviceListItem> GetChildren(DeviceListItem device)
        {
            return device.Node.Elements("device").Select(d => new DeviceListItem(d)).ToList();
        }

        public DeviceListItem GetParent(DeviceListItem device)
        {
            return device.Node.Parent.Name == "device" ? new DeviceListItem(device.Node.Parent) : null;
        }

        public string GetDeviceId(DeviceListItem device)
        {
            return (string)device.Node.Attribute("id");
        }

        public string GetDeviceComPort(DeviceListItem device)
        {
            return (string)device.Node.Attribute("comPort");
        }

        public string GetDeviceDetailDevicePath(DeviceListItem device)
        {
            return (string)device.Node.Attribute("path");
        }

        public string GetProperty(DeviceListItem device, SPDRP property)
        {
            switch (property)
            {
                case SPDRP.SPDRP_ENUMERATOR_NAME:
                    return Enumerator(device.Node);
                case SPDRP.SPDRP_DEVICEDESC:
                    return (string)device.Node.Attribute("description");
                case SPDRP.SPDRP_LOCATION_INFORMATION:
                    return (string)device.Node.Attribute("location");
                case SPDRP.SPDRP_LOCATION_PATHS:
                    return (string)device.Node.Attribute("locationPaths");
            }
            return null;
        }
    }
}
