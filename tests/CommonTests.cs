using System;
using System.IO;
using System.Linq;
using Common;
using Xunit;

namespace Tests
{
    public class TokenParserTests
    {
        [Fact]
        public void SplitsALineIntoTypedTokensWithoutWhitespaceUpToItsLastCharacter()
        {
            var parser = new TokenParser();
            parser.SetSource("setparam motor_current = 4", 0);
            parser.ParseScriptLine();
            var tokens = parser.arlTokenCollection.Cast<TokenInfo>().ToList();
            Assert.Equal(new[] { "setparam", "motor_current", "=", "4" }, tokens.Select(t => t.token));
            Assert.Equal(new[] { Tokentype.Identifier, Tokentype.Identifier, Tokentype.Operator, Tokentype.Number }, tokens.Select(t => t.tokentype).ToArray());
        }
    }

    public class CircularBufferTests
    {
        [Fact]
        public void WritesPastTheEndWrapAndUnreadItemsComeBackOldestFirst()
        {
            var buffer = new CircularBuffer<int>(10);
            var first = Enumerable.Range(1, 8).ToArray();
            buffer.AddItems(ref first, 8);
            var read = new int[10];
            int count = 0;
            buffer.ReadUnreadItems(ref read, -1, ref count);
            var more = new[] { 9, 10, 11, 12, 13 };
            buffer.AddItems(ref more, 5);
            Assert.Equal(3, buffer.GetCurrentWritePosition());
            Assert.Equal(5, buffer.GetUnreadItemsCount());
            buffer.ReadUnreadItems(ref read, -1, ref count);
            Assert.Equal(more, read.Take(count));
        }
    }

    public class ConfigHelperTests
    {
        [Fact]
        public void LoadsADeviceConfigFile()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "<DeviceConfig xmlns=\"urn:DeviceConfig\"><name>PSE</name><SettingsPage><name>Settings</name>" +
                "<ParamGroup ID=\"0\" name=\"Basic\" displayIndex=\"1\"/><ParamGroup ID=\"1\" name=\"Protection\" displayIndex=\"2\"/></SettingsPage></DeviceConfig>");
            var helper = new ConfigHelper(ConfigHelper.Deserialize(file));
            File.Delete(file);
            Assert.Equal(2, helper.GetParamGroups().Length);
            Assert.Equal("Protection", helper.GetParamGroup(1).name);
        }
    }

    public class LoggerTests
    {
        [Fact]
        public void WritesMessagesToItsFile()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            Logger.SetPath(dir);
            Logger.FileName = "LoggerTest";
            Logger.Start();
            Logger.WriteMessage(LogType.Error, "pump stalled");
            Logger.Stop();
            var text = File.ReadAllText(Path.Combine(dir, "LoggerTest.log"));
            Assert.Contains("Error        : pump stalled", text);
        }
    }
}
