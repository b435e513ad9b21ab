/*
 * Unit tests for four helpers: a script line tokenizer, a generic ring buffer with a read
 * position, a loader for device configuration XML, and a static file logger that ErrorHandler also
 * writes through. Each test builds its own object, except the logger, whose path and file name are
 * static and so persist between calls. The ring buffer tests trace write and read positions across
 * the end of the buffer, where most of its edge cases lie.
 */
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
            // The expected kinds are two identifiers, one operator and one number, in the order
            // the words appear.
            Assert.Equal(new[] { Tokentype.Identifier, Tokentype.Identifier, Tokentype.Operator, Tokentype.Number }, tokens.Select(t => t.tokentype).ToArray());

            parser = new TokenParser();
            // With no spaces around the equals sign the same three tokens come out, so an operator
            // alone ends a token, and the final "4" still counts as a token.
            parser.SetSource("motor_current=4", 0);
            parser.ParseScriptLine();
            Assert.Equal(new[] { "motor_current", "=", "4" }, parser.arlTokenCollection.Cast<TokenInfo>().Select(t => t.token));
        }
    }

    public class CircularBufferTests
    {
        [Fact]
        public void WritesPastTheEndWrapAndUnreadItemsComeBackOldestFirst()
        {
            // Capacity 10: the eight items take slots 0 to 7 and the read consumes them all, so
            // only the next five count as unread.
            var buffer = new CircularBuffer<int>(10);
            var first = Enumerable.Range(1, 8).ToArray();
            buffer.AddItems(ref first, 8);
            var read = new int[10];
            int count = 0;
            buffer.ReadUnreadItems(ref read, -1, ref count);
            var more = new[] { 9, 10, 11, 12, 13 };
            // The five new items land in slots 8, 9, 0, 1 and 2, so the write position wraps to (8
            // + 5) mod 10 = 3.
            buffer.AddItems(ref more, 5);
            Assert.Equal(3, buffer.GetCurrentWritePosition());
            Assert.Equal(5, buffer.GetUnreadItemsCount());
            buffer.ReadUnreadItems(ref read, -1, ref count);
            // A read that crosses the end of the storage still returns 9 to 13 in the order
            // written, and count tells how many slots of read hold them.
            Assert.Equal(more, read.Take(count));
        }

        [Fact]
        public void ReadingEverythingAfterAWrapLeavesNothingUnread()
        {
            var read = new int[4];
            int count = 0;
            // Filling exactly to capacity brings the write position back to 0, where reading
            // starts, so the buffer must tell full from empty: all four are unread.
            var filled = new CircularBuffer<int>(4);
            for (int i = 1; i <= 4; i++)
            {
                int item = i;
                filled.AddItem(ref item);
            }
            filled.ReadUnreadItems(ref read, -1, ref count);
            Assert.Equal(new[] { 1, 2, 3, 4 }, read);
            Assert.Equal(0, filled.GetUnreadItemsCount());

            var latest = new CircularBuffer<int>(4);
            var four = new[] { 1, 2, 3, 4 };
            latest.AddItems(ref four, 4);
            // After taking only the latest two of four items, with the third argument true, no
            // item is left unread, so the two older ones count as read too.
            latest.ReadLatestCountNumItems(ref read, 2, true, ref count);
            Assert.Equal(0, latest.GetUnreadItemsCount());

            // One item is written and read, so reading resumes at slot 1; then 2 to 5 fill slots
            // 1, 2, 3 and 0, and 6 overwrites the unread 2 in slot 1.
            var lapped = new CircularBuffer<int>(4);
            var one = new[] { 1 };
            lapped.AddItems(ref one, 1);
            lapped.ReadUnreadItems(ref read, -1, ref count);
            var more = new[] { 2, 3, 4, 5 };
            lapped.AddItems(ref more, 4);
            var last = new[] { 6 };
            lapped.AddItems(ref last, 1);
            lapped.ReadUnreadItems(ref read, -1, ref count);
            // The overwritten item is gone and reading starts at the oldest that survived, giving
            // 3, 4, 5, 6.
            Assert.Equal(new[] { 3, 4, 5, 6 }, read);
            Assert.Equal(0, lapped.GetUnreadItemsCount());
        }
    }

    public class ConfigHelperTests
    {
        [Fact]
        public void LoadsADeviceConfigFile()
        {
            var file = Path.GetTempFileName();
            // The root carries the urn:DeviceConfig namespace and one settings page with two
            // groups, IDs 1 and 2.
            File.WriteAllText(file, "<DeviceConfig xmlns=\"urn:DeviceConfig\"><name>PSE</name><SettingsPage><name>Settings</name>" +
                "<ParamGroup ID=\"1\" name=\"Basic\" displayIndex=\"1\"/><ParamGroup ID=\"2\" name=\"Protection\" displayIndex=\"2\"/></SettingsPage></DeviceConfig>");
            var helper = new ConfigHelper(ConfigHelper.Deserialize(file));
            // The file is deleted before the checks, so the helper answers from the deserialized
            // object alone.
            File.Delete(file);
            Assert.Equal(2, helper.GetParamGroups().Length);
            // The second group has both ID and displayIndex 2, so the lookup with 2 returns it.
            Assert.Equal("Protection", helper.GetParamGroup(2).name);
        }
    }

    public class LoggerTests
    {
        [Fact]
        public void WritesMessagesToItsFile()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            // A folder that does not exist: Start is expected to fail there and then succeed once
            // the path names the real folder.
            Logger.SetPath(Path.Combine(dir, "missing"));
            Logger.FileName = "LoggerTest";
            Assert.False(Logger.Start());
            Logger.SetPath(dir);
            Assert.True(Logger.Start());
            Logger.WriteMessage(LogType.Error, "pump stalled");
            // The exception's message is logged with the Error type, the same as a direct Error
            // message.
            ErrorHandler.LogError(new InvalidOperationException("pump not started"));
            // Logging is stopped before the file is read, so every message written is in it.
            Logger.Stop();
            var text = File.ReadAllText(Path.Combine(dir, "LoggerTest.log"));
            // Each line holds the type name padded with spaces, a colon and the message.
            Assert.Contains("Error        : pump stalled", text);
            Assert.Contains("Error        : pump not started", text);
        }
    }
}
