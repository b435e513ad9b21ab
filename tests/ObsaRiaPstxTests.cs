using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Common;
using ObsaRia;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The PSTX protocol path as the program reaches it, SSCommunicationProtocolPSTX.GetInstance("PSTX",
    /// simulator mode), over the simulated unit behind HostTargetLib fed with a copy of its shipped
    /// table (COM3) that each test may change first.
    /// </summary>
    public class ObsaRiaPstxTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own table, found through PSTX_UNIT.
        /// </summary>
        readonly string table = Path.Combine(Path.GetTempPath(), "pstx-" + Guid.NewGuid().ToString("N") + ".xml");
        ISSCommunicationProtocol protocol = SSCommunicationProtocolPSTX.GetInstance("PSTX", false);

        public ObsaRiaPstxTests()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pstx_unit.xml"), table);
            Environment.SetEnvironmentVariable("PSTX_UNIT", table);
        }

        public void Dispose()
        {
            protocol.Disconnect();
            Environment.SetEnvironmentVariable("PSTX_UNIT", null);
            File.Delete(table);
        }

        /// <summary>
        /// This reloads the file every time, so it shows what the simulated unit wrote back.
        /// </summary>
        XElement Table => XDocument.Load(table).Root;

        void Edit(Action<XElement> change)
        {
            XDocument doc = XDocument.Load(table);
            change(doc.Root);
            doc.Save(table);
        }

        ISSCommunicationProtocol Connected()
        {
            Assert.Equal(Result.SUCCESS, protocol.Connect("COM3"));
            return protocol;
        }

        List<EventPSTX> EventLog()
        {
            List<EventPSTX> events = new List<EventPSTX>();
            protocol.EventCollectionPSTX.GetEventLog(ref events);
            return events;
        }

        [Fact]
        public void ConnectLoadsTheListsResourcesAndEventLogs()
        {
            // The renamed category shows that group names are read from the unit's table.
            Edit(t => t.Element("category").SetAttributeValue("name", "Motor"));
            Connected();
            Assert.True(protocol.IsConnected());
            // A connect that succeeds on the given port leaves HandBagMode off.
            Assert.False(((SSCommunicationProtocolPSTX)protocol).HandBagMode);
            var groups = protocol.ParameterCollection.ParametersDictionary;
            Assert.Equal(new[] { "Motor", "Start and stop", "Protections", "Communication" }, groups.Keys.Select(g => g.Name));
            Assert.Equal(new[] { "Start time", "Stop time" }, groups.Values.ElementAt(1).Select(p => p.Name));
            Assert.Equal("Time of the start ramp", protocol.GetParameter("Start time").Description);
            Assert.Equal(new[] { "Off", "On" }, protocol.ParameterCollection.GetParameterObject("Fieldbus control").GetEnumValueNames().Select(e => e.enumString));
            Assert.Equal(6, protocol.SymbolCollection.GetSymbolsCount());
            Assert.Equal("Measurements", protocol.SymbolCollection.SymbolsDictionary.First(g => g.Value.Count > 0).Key.Name);
            Assert.Equal(new[] { "No unit", "Ampere", "Second", "Volt", "Hertz" }, protocol.UnitList.Select(u => u.Description));
            Assert.Equal(7, EventLog().Count);
            Assert.NotNull(protocol.EventCollection);
        }

        [Fact]
        public void SimulatorModeConnectsToTheFirstUnitAndAPortWithoutUnitFails()
        {
            string other = table + ".com4.xml";
            Edit(t => t.SetAttributeValue("port", "COM4"));
            File.Copy(table, other);
            Edit(t => { t.SetAttributeValue("port", "COM3"); t.SetElementValue("cb_hw_serial_number", "1SIM0000999"); });
            // PSTX_UNIT may list several tables, separated by the path separator: first the COM4
            // unit (serial ...123), then the COM3 unit (serial ...999).
            Environment.SetEnvironmentVariable("PSTX_UNIT", other + Path.PathSeparator + table);
            // No listed unit has COM9. The connect fails but switches HandBagMode on.
            Assert.Equal(Result.HANDBAG_CONNECT_FAILED, protocol.Connect("COM9"));
            Assert.True(((SSCommunicationProtocolPSTX)protocol).HandBagMode);
            Assert.Equal("1SIM0000999", Connected().VersionInformation.MainBoardSerialNumber);
            protocol.Disconnect();
            // With true, Connect() without a port takes the first listed unit, the COM4 one.
            protocol = SSCommunicationProtocolPSTX.GetInstance("PSTX", true);
            Assert.Equal(Result.SUCCESS, protocol.Connect());
            Assert.Equal("1SIM0000123", protocol.VersionInformation.MainBoardSerialNumber);
            File.Delete(other);
        }

        [Fact]
        public void ReadsAParameterWithValuesBoxedByItsCType()
        {
            Parameter rated = Connected().GetParameter("Rated current");
            // Values are boxed as the parameter's C type: float here, then ushort and byte below.
            // An int 20 would not be equal.
            Assert.Equal(new object[] { 20f, 9f, 100f, 0.1f, 20f }, new[] { rated.Value, rated.MinValue, rated.MaxValue, rated.StepSize, rated.FactoryValue });
            Assert.True(rated.IsWritable);
            Assert.Equal((ushort)10, protocol.GetParameter("Start time").Value);
            Assert.Equal((byte)1, protocol.GetParameter("ID").Value);
            Parameter reversal = protocol.GetParameter("Phase reversal");
            // For this enum the raw value 2 is also index 2 of its names.
            Assert.Equal(2, reversal.Value);
            Assert.Equal(2, reversal.GetEnumValueIndex());
            // An unknown name gives null, not an exception.
            Assert.Null(protocol.GetParameter("No such parameter"));
        }

        [Fact]
        public void EventLogComesByCategoryWithTheResourcesTexts()
        {
            Connected();
            List<EventPSTX> events = EventLog();
            Assert.Equal(new[] { "Faults", "Faults", "Protections", "Warnings", "Run", "Run", "Parameter changed" }, events.Select(e => e.EventLogCategory));
            Assert.Equal(new[] { 1, 1, 2, 3, 4, 4, 5 }, events.Select(e => e.EventLogCategoryID));
            EventPSTX overload = events[0];
            Assert.Equal(new object[] { EventTypePSTX.Fault, "F 1A03", "Motor overload", 1 }, new object[] { overload.Type, overload.EventIDText, overload.EventName, overload.EventCount });
            Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20), new DateTime(overload.TimeStamp));
            Assert.Equal(new[] { "P 2B01", "W 3100", "-", "-", "01.01" }, events.Skip(2).Select(e => e.EventIDText));
            Assert.Equal(new[] { "Start", "Top of ramp", "Rated current" }, events.Skip(4).Select(e => e.EventName));
        }

        [Fact]
        public void AnEventMissingFromTheResourcesLeavesTheRestOfTheLogs()
        {
            // Value 99 is not in the resources. Only that first fault is dropped, and the other
            // six events still load.
            Edit(t => t.Element("log").Element("event").SetAttributeValue("value", 99));
            Connected();
            Assert.Equal(new[] { "Faults", "Protections", "Warnings", "Run", "Run", "Parameter changed" }, EventLog().Select(e => e.EventLogCategory));
        }

        [Fact]
        public void AFullEventLogOverwritesItsOldestEventsWhole()
        {
            // The table holds seven events, so MAX_LOG_SIZE - 2 more overfill the log. It must
            // keep exactly MAX_LOG_SIZE whole events.
            Edit(t => t.Element("log").Add(Enumerable.Repeat(new XElement(t.Element("log").Element("event")), EventCollectionPSTX.MAX_LOG_SIZE - 2)));
            Connected();
            List<EventPSTX> events = EventLog();
            Assert.Equal(EventCollectionPSTX.MAX_LOG_SIZE, events.Count);
            Assert.Equal(new[] { "P 2B01", "W 3100", "-", "-", "01.01" }, events.Take(5).Select(e => e.EventIDText));
            Assert.Equal(new[] { "Phase reversal", "High current", "Start", "Top of ramp", "Rated current" }, events.Take(5).Select(e => e.EventName));
            Assert.Equal(EventTypePSTX.Protection, events[0].Type);
        }

        [Fact]
        public void UnreadEventsAreTheOnesLoggedSinceTheLogWasRead()
        {
            Connected();
            // Reading the log marks everything read, so only the event from the SetParameter below
            // is unread.
            EventLog();
            Assert.Equal(ResultCodeType.OK, protocol.SetParameter("Stop time", ParameterSubElementNameId.VALUE, 5));
            Assert.Equal(Result.SUCCESS, protocol.GetUnreadEvent());
            List<EventPSTX> unread = new List<EventPSTX>();
            Assert.Equal(1, protocol.EventCollectionPSTX.GetUnreadEventList(ref unread));
            // The unread list is taken once. The second call finds nothing.
            Assert.Equal(0, protocol.EventCollectionPSTX.GetUnreadEventList(ref unread));
        }

        [Fact]
        public void SystemMessageReportsEachFlagOnceWithTheNewAccessLevel()
        {
            // access_level ENGINEER comes back as the SERVICE_LEVEL flag, next to the change
            // flags.
            Edit(t => { t.SetElementValue("parameter_changed", true); t.SetElementValue("access_level_changed", true); t.SetElementValue("access_level", (int)AccessLevel.ENGINEER); });
            Assert.Equal(SystemMsgResponseFields.UNREAD_EVENT | SystemMsgResponseFields.PARAMETER_HAS_CHANGED | SystemMsgResponseFields.ACCESS_LEVEL_CHANGED
                | SystemMsgResponseFields.SERVICE_LEVEL, Connected().ExecuteSystemMessageRequest());
            // Each flag is reported once and then cleared.
            Assert.Equal(SystemMsgResponseFields.NONE, protocol.ExecuteSystemMessageRequest());
        }

        [Fact]
        public void VersionsOfControlBoardHmiAndAnybus()
        {
            VersionInfo v = Connected().VersionInformation;
            Assert.Equal(new[] { "1.4.0", "1.24.1", "C", "1SIM0000123" }, new[] { v.BootFirmwareVersion, v.ApplicationFirmwareVersion, v.MainBoardRevision, v.MainBoardSerialNumber });
            Assert.Equal(new[] { "1.1.0", "1.24.0", "B", "1SIM0000456" }, new[] { v.HMIBootFirmwareVersion, v.HMIApplicationFirmwareVersion, v.HMIRevision, v.HMISerialNumber });
            Assert.Equal(new[] { "MODBUS TCP", "2.3.1", "A0001234", "02:00:00:00:12:34" }, new[] { v.AnybusType, v.AnybusFirmwareVersion, v.AnybusSerialNum, v.AnybusMacAddress });
        }

        [Fact]
        public void ResetToFactoryRestoresTheFactoryValues()
        {
            Assert.Equal(ResultCodeType.OK, Connected().SetParameter("Start time", ParameterSubElementNameId.VALUE, 25));
            Assert.Equal(ResultCodeType.OK, protocol.SetParameter("ID", ParameterSubElementNameId.VALUE, 5));
            Assert.Equal(ResultCodeType.OK, SSCommunicationProtocolPSTX.Instance.ResetToFactory());
            Assert.True(protocol.UpdateAllParameters());
            Assert.Equal((ushort)10, protocol.GetParameter("Start time").Value);
            // ID is not reset to factory: it keeps 5.
            Assert.Equal((byte)5, protocol.GetParameter("ID").Value);
        }

        [Fact]
        public void ResetFaultsClearsTheActiveFault()
        {
            Connected();
            Assert.Equal(ResultCodeType.OK, SSCommunicationProtocolPSTX.Instance.ResetFaults());
            Assert.Equal(0, (int)Table.Element("active_fault"));
        }

        [Fact]
        public void RebootEndsTheLinkUntilTheNextConnect()
        {
            Connected();
            Assert.Equal(ResultCodeType.OK, SSCommunicationProtocolPSTX.Instance.RebootDevice());
            // After a reboot, nothing is fetched until the next Connect.
            Assert.False(protocol.FetchAllSymbols());
        }

        [Fact]
        public void OlderFirmwareIsRefusedWithItsVersionsRead()
        {
            // 1.21.5 is refused and 1.22.0 accepted, so the limit lies between them.
            Edit(t => t.SetElementValue("cb_firmware_version", "1.21.5"));
            Assert.Equal(Result.OLD_FIRMWARE_INSTALLED, protocol.Connect("COM3"));
            Assert.False(protocol.IsConnected());
            // The versions are read before the refusal and stay readable afterwards.
            Assert.Equal("1.21.5", protocol.VersionInformation.ApplicationFirmwareVersion);
            Edit(t => t.SetElementValue("cb_firmware_version", "1.22.0"));
            Connected();
        }

        [Fact]
        public void AFailedLoadLeavesNoConnectionAndNoEarlierUnitsVersion()
        {
            Edit(t => t.SetElementValue("cb_firmware_version", "1.21.5"));
            Assert.Equal(Result.OLD_FIRMWARE_INSTALLED, protocol.Connect("COM3"));
            Edit(t => t.Element("cb_firmware_version").Remove());
            // Without a firmware version, the unit cannot be loaded at all.
            Assert.Equal(Result.HANDBAG_CONNECT_FAILED, protocol.Connect("COM3"));
            Assert.False(protocol.IsConnected());
            Edit(t => t.SetElementValue("cb_firmware_version", "1.24.1"));
            Connected();
        }
    }
}
