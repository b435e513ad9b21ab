using System;
using System.IO;
using DRAVEVIO.NordeNo;
using Xunit;

namespace Tests
{
    public class UdpRelayTests
    {
        [Fact]
        public void ScanPortFindsThePstxComPortOr255()
        {
            var config = new DataLink.Config();
            var relay = new DRAVEVIO.NordeNo.UdpRelay.Config(ref config, null);
            relay.ScanPort(ref config);
            Assert.Equal(3, config.portNr);

            string list = Path.GetTempFileName();
            File.WriteAllText(list, "<devices><device id=\"USB\\VID_21A2&amp;PID_0100\\1\" class=\"USB\" /></devices>");
            Environment.SetEnvironmentVariable("DEVICESDBIF_FILE", list);
            try
            {
                relay.ScanPort(ref config);
                Assert.Equal(255, config.portNr);
            }
            finally
            {
                Environment.SetEnvironmentVariable("DEVICESDBIF_FILE", null);
                File.Delete(list);
            }
        }
    }
}
