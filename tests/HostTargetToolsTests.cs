using System;
using System.IO;
using System.Xml.Linq;
using DRAVEVIO.NordeNo;
using Xunit;

namespace Tests
{
    /// <summary>
    /// HostTargetTools' PSTX port search over the units that DevicesDbIf lists, reading each unit's serial
    /// through HostTargetLib from the simulated PSTX of pstx_unit.xml.
    /// </summary>
    public class HostTargetToolsTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "ncom-" + Guid.NewGuid().ToString("N"));
        readonly string directory = Environment.CurrentDirectory;

        public HostTargetToolsTests()
        {
            // The port database lives in a folder that the setup makes; Mono takes its Windows path
            // relative to the working directory.
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
            Directory.CreateDirectory("C:/ProgramData/DRAVEVIO NordeNo/PSTX NCom");
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = directory;
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ThePortSearchFindsTheSimulatedPstxBySerialAndRecordsIt()
        {
            string serial = (string)XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pstx_unit.xml"))
                .Root.Element("cb_hw_serial_number");
            HostTargetTools.ComPort port = Assert.Single(HostTargetTools.GetPstxComPorts());
            Assert.Equal("COM3", port.Port);
            Assert.Equal("USB\\VID_C1CA&PID_BABE\\PSTX0001", port.DeviceId);

            Assert.Equal("COM3", HostTargetTools.GetPstxComPortBySerial(serial));
            Assert.Equal("COM3", HostTargetTools.PSTX_database.Get_by_serial(serial).Com_port);
            Assert.True(HostTargetTools.PSTX_database.Get_by_serial(serial).Online);
            Assert.Equal("", HostTargetTools.GetPstxComPortBySerial("1SIM9999999"));
        }

        [Fact]
        public void ADatabaseThatCannotBeReadIsNotWrittenOver()
        {
            string db = "C:/ProgramData/DRAVEVIO NordeNo/PSTX NCom/PSTX_devices.db";
            File.WriteAllText(db, "COM9 1SIM0000999 0 Offline\n");
            // Held for reading and shared for writing only: the search cannot read the file but could write it.
            using (new FileStream(db, FileMode.Open, FileAccess.Read, FileShare.Write))
            {
                Assert.Equal("COM3", HostTargetTools.GetPstxComPortBySerial("1SIM0000123"));
            }
            Assert.Equal("COM9", HostTargetTools.PSTX_database.Get_by_serial("1SIM0000999").Com_port);
        }
    }
}
