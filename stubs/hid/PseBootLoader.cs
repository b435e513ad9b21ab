// Stand-in for the PSE unit in boot mode (its boot loader), as PseHidDevice talks to it through
// feature reports: byte 0 the report number, byte 1 the payload length, the payload from byte 2.
// A report without payload is a command in byte 2: 0 sets the address (bytes 5 to 8, most
// significant first) and starts a new image there, 1 starts the application. Each payload is
// written at the address, which then moves on. A read report returns the image from the address.
// The unit keeps what it received, so a run can compare it with the file sent.
using System;
using System.Collections.Generic;
using System.IO;

namespace DRAVEVIO.NordeNo.PseHidDevices
{
    public class PseBootLoader
    {
        public const short FeatureReportByteLength = 65;

        static readonly Dictionary<string, PseBootLoader> Units = new Dictionary<string, PseBootLoader>(StringComparer.OrdinalIgnoreCase);

        readonly MemoryStream _image = new MemoryStream();

        /// <summary> The unit at a device path; it keeps its state for the life of the process. </summary>
        public static PseBootLoader At(string devicePath)
        {
            lock (Units)
            {
                PseBootLoader unit;
                if (!Units.TryGetValue(devicePath, out unit))
                {
                    Units[devicePath] = unit = new PseBootLoader();
                }
                return unit;
            }
        }

        public uint StartAddress { get; private set; }

        public uint Address { get; private set; }

        public bool ApplicationStarted { get; private set; }

        public byte[] Image
        {
            get { lock (_image) return _image.ToArray(); }
        }

        internal bool SetFeature(byte[] report)
        {
            lock (_image)
            {
                int length = report[1];
                if (length > report.Length - 2)
                {
                    return false;
                }
                if (length > 0)
                {
                    _image.Position = Address - StartAddress;
                    _image.Write(report, 2, length);
                    Address += (uint)length;
                    return true;
                }
                switch (report[2])
                {
                    case 0:
                        StartAddress = Address = (uint)(report[5] << 24 | report[6] << 16 | report[7] << 8 | report[8]);
                        _image.SetLength(0);
                        ApplicationStarted = false;
                        return true;
                    case 1:
                        ApplicationStarted = true;
                        return true;
                }
                return false;
            }
        }

        internal byte[] GetFeature()
        {
            lock (_image)
            {
                byte[] report = new byte[FeatureReportByteLength];
                _image.Position = Address - StartAddress;
                Address += (uint)_image.Read(report, 1, report.Length - 1);
                return report;
            }
        }
    }
}
