/*
 * Drives BLInterface.Instance, one object shared by every test, against two simulated units. A PSE
 * reads a temporary copy of data/PseUnit.xml, and a PSTX reads a temporary copy of pstx_unit.xml
 * named by PSTX_UNIT. Each class writes its own device list through ListUnits, which points
 * DEVICESDBIF_FILE at it before Connect. These variables are process-wide, so every test running
 * at the same time sees them. Tests that change a table do it before Connect, and Dispose
 * disconnects so each test starts from a closed link. The simulated units write changes back into
 * their tables, so several tests check the file itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using Common;
using ObsaRia;
using PseUsb;
using SoftstarterBL;
using SoftstarterBL.Variables;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The business layer as the screens call it, BLInterface.Instance, over the simulated PSE unit
    /// fed with a copy of data/PseUnit.xml, found through a device list of the test's own
    /// (DEVICESDBIF_FILE).
    /// </summary>
    public class SoftstarterBLPseTests : IDisposable
    {
        /// <summary>
        /// Every test in the process gets this same singleton; each test disconnects it in Dispose.
        /// </summary>
        readonly BLInterface bl = BLInterface.Instance;
        readonly string table = Path.GetTempFileName();
        readonly string devices = Path.GetTempFileName();
        readonly string devicePath;

        public SoftstarterBLPseTests()
        {
            // Overwrite is needed because GetTempFileName has already created an empty file at
            // this path.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "PseUnit.xml"), table, true);
            // Loading the table gives the interface path that the device list must name for
            // Connect to find the simulated PSE.
            devicePath = SimulatedPseUnit.Load(table).DevicePath;
            ListUnits(devices, @"USB\VID_21A2&PID_0100\PSE00001", devicePath);
        }

        /// <summary>
        /// Lists a PSE by the node id and interface path given and a PSTX on COM3.
        /// </summary>
        internal static void ListUnits(string file, string pseId, string psePath)
        {
            // Save replaces the whole file, so a later call overwrites an earlier list. The PSTX's
            // COM port sits on a nested interface node, not on the device node itself.
            new XElement("devices",
                new XElement("device", new XAttribute("id", pseId), new XAttribute("path", psePath)),
                new XElement("device", new XAttribute("id", @"USB\VID_C1CA&PID_BABE\PSTX0001"),
                    new XElement("device", new XAttribute("id", @"USB\VID_C1CA&PID_BABE&MI_00\1"), new XAttribute("comPort", "COM3")))).Save(file);
            // The variable is set only after the file is written, so it never points at an
            // unwritten list.
            Environment.SetEnvironmentVariable("DEVICESDBIF_FILE", file);
        }

        public void Dispose()
        {
            // The link is closed before its table is deleted; the variable is cleared so that no
            // later test finds this deleted list.
            bl.Disconnect();
            Environment.SetEnvironmentVariable("DEVICESDBIF_FILE", null);
            File.Delete(table);
            File.Delete(devices);
        }

        [Fact]
        public void ConnectsToThePseThatTheDeviceListHolds()
        {
            Assert.True(bl.Connect("PSE"));
            Assert.True(bl.IsConnected && bl.IsOnLine && !bl.IsInBootMode);
            // The handle is the interface path from the device list, and the PSE protocol
            // singleton becomes the communication manager.
            Assert.Equal(devicePath, bl.DeviceComunicationHandle);
            Assert.Same(SSCommunicationProtocol.Instance, bl.CommunicationMgr);
        }

        [Fact]
        public void APseInBootModeGivesItsBootLoadersPath()
        {
            string hidPath = @"\\?\hid#vid_21a2&pid_0100#1#{4d1e55b2-f16f-11cf-88cb-001111000030}";
            // Listing the PSE again under a HID node id and path makes it a boot loader; Connect
            // then fails but still records boot mode and the HID path as the handle.
            ListUnits(devices, @"HID\VID_21A2&PID_0100\1", hidPath);
            Assert.False(bl.Connect("PSE"));
            Assert.True(bl.IsInBootMode);
            Assert.Equal(hidPath, bl.DeviceComunicationHandle);
        }

        [Fact]
        public void ReadsParameterGroupsAndAParameter()
        {
            bl.Connect("PSE");
            Assert.Equal("Protections of the motor and the soft starter", bl.ParameterMgr.GetParameterGroupNameFromID(1));
            Parameter ie = bl.ParameterMgr.GetParameter("Ie");
            // Value, minimum, maximum and step are compared as boxed objects, so their types must
            // match as well as their values.
            Assert.Equal(new object[] { 40.5f, 9f, 105f, 0.1f }, new[] { ie.Value, ie.MinValue, ie.MaxValue, ie.StepSize });
            Assert.True(ie.IsWritable);
            Assert.Equal("Ampere", bl.ParameterMgr.GetParameterUnit(ie));
        }

        [Fact]
        public void SetsValuesParsedByTheirTypeAndReadsThemBack()
        {
            bl.Connect("PSE");
            // Values are given as text and parsed by the parameter's own type: Start Ramp comes
            // back as an integer and Ie as a float, both readable at once without a refresh.
            Assert.Equal(ResultCodeType.OK, bl.ParameterMgr.SetParameterValue("Start Ramp", "25"));
            Assert.Equal(25, bl.ParameterMgr.GetParameter("Start Ramp").Value);
            // The float is formatted with the current culture, so the text carries this machine's
            // decimal separator.
            Assert.Equal(ResultCodeType.OK, bl.ParameterMgr.SetParameterValue("Ie", 50.5f.ToString()));
            Assert.Equal(50.5f, bl.ParameterMgr.GetParameter("Ie").Value);
            Assert.Equal(ResultCodeType.OK, bl.ParameterMgr.SetParameterMinValue("Start Ramp", "5"));
            Assert.Equal(5, bl.ParameterMgr.GetParameter("Start Ramp").MinValue);
        }

        [Fact]
        public void ASignedByteTakesANegativeValue()
        {
            XDocument doc = XDocument.Load(table);
            XElement ramp = doc.Descendants("parameter").Single(p => (string)p.Attribute("name") == "Start Ramp");
            // The table keeps the C type as a number, so the enum's integer value is stored.
            ramp.SetAttributeValue("ctype", (int)CDataType.INT8);
            // The values list is replaced with one that holds negative entries; -5 must pass the
            // new range.
            ramp.SetAttributeValue("values", "10 10 30 1 1 10 30 1 1 30 -10 30 -10 1");
            doc.Save(table);
            // Reloading makes the simulated unit read the edited table before Connect.
            SimulatedPseUnit.Load(table);
            bl.Connect("PSE");
            Assert.Equal(ResultCodeType.OK, bl.ParameterMgr.SetParameterValue("Start Ramp", "-5"));
            // The value comes back as an sbyte, which shows the text was parsed as a signed 8-bit
            // value.
            Assert.Equal((sbyte)-5, bl.ParameterMgr.GetParameter("Start Ramp").Value);
        }

        [Fact]
        public void ABadValueIsRefusedWithItsCode()
        {
            bl.Connect("PSE");
            // Start Ramp starts at 10: a value of 31 and a maximum of 45 are refused as bad
            // values, and Rated Size is refused as not writable.
            Assert.Equal(ResultCodeType.PARAMETER_BAD_VALUE, bl.ParameterMgr.SetParameterValue("Start Ramp", "31"));
            Assert.Equal(ResultCodeType.PARAMETER_BAD_VALUE, bl.ParameterMgr.SetParameterMaxValue("Start Ramp", "45"));
            Assert.Equal(ResultCodeType.NOT_WRITABLE, bl.ParameterMgr.SetParameterValue("Rated Size", "105"));
            Assert.Equal(ResultCodeType.DEVICE_NOT_CONNECTED, bl.ParameterMgr.SetParameterValue("Start Ramp", "ten"));
            // None of the refused calls, including the one whose text is not a number, changed the
            // stored value.
            Assert.Equal(10, bl.ParameterMgr.GetParameter("Start Ramp").Value);
        }

        [Fact]
        public void ReadsSymbols()
        {
            bl.Connect("PSE");
            // The lookups spell the name as "current" and "Current", and both succeed.
            Symbol current = bl.SymblManager.GetSymbol("current");
            Assert.Equal(12.5f, current.Value);
            Assert.True(current.IsReadOnly);
            Assert.Equal("Ampere", bl.SymblManager.GetSymbolUnit("Current"));
            Assert.Equal(31, bl.SymblManager.GetSymbolValue("Heat Sink Temp"));
            // An unknown name gives null, not an exception.
            Assert.Null(bl.SymblManager.GetSymbol("Voltage"));
        }

        [Fact]
        public void ClearsTheUnitsEventLogThroughItsLogger()
        {
            bl.Connect("PSE");
            // The unit writes the cleared log back into its table, so the file's log element has
            // no children afterwards.
            Assert.True(bl.EvntLogger.ClearEventLog());
            Assert.Empty(XDocument.Load(table).Root.Element("log").Elements());
        }

        [Fact]
        public void ReadsAndSetsTheClock()
        {
            bl.Connect("PSE");
            // The clock keeps running, so each reading is checked against a five-second window
            // instead of for equality.
            Assert.InRange(bl.DeviceRtc.GetTime(), new DateTime(2020, 9, 13, 12, 26, 40), new DateTime(2020, 9, 13, 12, 26, 45));
            Assert.Equal(ResultCodeType.OK, bl.DeviceRtc.SetTime(new DateTime(2009, 2, 13, 23, 31, 30)));
            Assert.InRange(bl.DeviceRtc.GetTime(), new DateTime(2009, 2, 13, 23, 31, 30), new DateTime(2009, 2, 13, 23, 31, 35));
        }

        [Fact]
        public void RunsATypedConsoleCommand()
        {
            bl.Connect("PSE");
            // setp writes and getp reads the same numeric entry, and replies come back as text.
            ConsoleCommandResponse set = bl.ConsoleCMDManager.ExecuteCommand("setp 1 0 5");
            Assert.Equal(ResultCodeType.OK, set.ResultCode);
            Assert.Equal("5", bl.ConsoleCMDManager.ExecuteCommand("getp 1 0").ReturnValueString);
            Assert.Equal("3.14", bl.ConsoleCMDManager.ExecuteCommand("ver").ReturnValueString);
        }

        [Fact]
        public void AWrongConsoleArgumentIsRefused()
        {
            bl.Connect("PSE");
            // A non-numeric argument or a missing one is a syntax error. A well-formed command
            // with an out-of-range value or index is answered with an error text instead.
            ConsoleCommandResponse response = bl.ConsoleCMDManager.ExecuteCommand("getp Ie 0");
            Assert.True(response.SyntaxError);
            Assert.Equal("Invalid argument \"Ie\"", response.ReturnValueString);
            Assert.True(bl.ConsoleCMDManager.ExecuteCommand("getp 0").SyntaxError);
            response = bl.ConsoleCMDManager.ExecuteCommand("setp 1 0 99");
            Assert.False(response.SyntaxError);
            Assert.Equal("Parameter value is invalid", response.ReturnValueString);
            Assert.Equal("Error: Index Out of Bounds", bl.ConsoleCMDManager.ExecuteCommand("getp 9 0").ReturnValueString);
        }

        [Fact]
        public void AChangedSetupRefreshesTheParameters()
        {
            bl.Connect("PSE");
            var refreshed = new ManualResetEvent(false);
            // The event may come on another thread, so the handler signals a wait handle and the
            // test waits up to five seconds.
            Action handler = () => refreshed.Set();
            bl.ParameterMgr.OnParameterChangedHandler += handler;
            bl.ParameterMgr.SetParameterValue("Start Ramp", "20");
            Assert.True(refreshed.WaitOne(5000));
            // The handler is removed so the shared singleton does not call into this test later.
            bl.ParameterMgr.OnParameterChangedHandler -= handler;
        }

        [Fact]
        public void UnreadEventsAreToldOfThroughTheLogger()
        {
            bl.Connect("PSE");
            int told = 0;
            Action handler = () => told++;
            bl.EvntLogger.OnNewEventHandler += handler;
            // The count is checked without waiting, so GetUnreadEvent must raise the logger's
            // event before it returns.
            Assert.Equal(Result.SUCCESS, bl.CommunicationMgr.GetUnreadEvent());
            bl.EvntLogger.OnNewEventHandler -= handler;
            Assert.Equal(1, told);
            var unread = new List<Event>();
            // The ref list is filled in place and must hold exactly one event.
            bl.CommunicationMgr.EventCollection.GetUnreadEventList(ref unread);
            Assert.Equal("Start test failed", unread.Single().Description);
        }

        [Fact]
        public void DisconnectsFromTheUnit()
        {
            bl.Connect("PSE");
            // The protocol is captured first because Disconnect sets CommunicationMgr to null.
            ISSCommunicationProtocol protocol = bl.CommunicationMgr;
            Assert.Equal(Result.SUCCESS, bl.Disconnect());
            Assert.False(bl.IsConnected || protocol.IsConnected());
            Assert.Null(bl.CommunicationMgr);
        }

        [Fact]
        public void TroubleShootDataIsReadBackFromItsXml()
        {
            var data = new TroubleShootData
            {
                GeneralInfoData = new GeneralInfo { SoftstarterID = "30" },
                FieldBusData = new FieldBus { FieldbusType = "", LEDStatusData = new FieldbusLEDStatus { UpperRed = "On" } }
            };
            var serializer = new XmlSerializer(typeof(TroubleShootData));
            var xml = new StringWriter();
            // After the round trip through XmlSerializer, the nested objects are rebuilt and the
            // empty FieldbusType comes back as an empty string.
            serializer.Serialize(xml, data);
            var read = (TroubleShootData)serializer.Deserialize(new StringReader(xml.ToString()));
            Assert.Equal(new[] { "30", "", "On" }, new[] { read.GeneralInfoData.SoftstarterID, read.FieldBusData.FieldbusType, read.FieldBusData.LEDStatusData.UpperRed });
        }
    }

    /// <summary>
    /// The business layer over the simulated PSTX unit behind HostTargetLib, fed with a copy of its
    /// shipped table (COM3) that each test may change first, found on the port that the test's device
    /// list gives.
    /// </summary>
    public class SoftstarterBLPstxTests : IDisposable
    {
        /// <summary>
        /// The same singleton as in the PSE tests; Dispose disconnects it.
        /// </summary>
        readonly BLInterface bl = BLInterface.Instance;
        /// <summary>
        /// It is internal so the service tool tests can edit the table. The GUID name is not
        /// created in advance, so the copy below needs no overwrite.
        /// </summary>
        internal readonly string table = Path.Combine(Path.GetTempPath(), "pstx-" + Guid.NewGuid().ToString("N") + ".xml");
        readonly string devices = Path.GetTempFileName();

        public SoftstarterBLPstxTests()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pstx_unit.xml"), table);
            // PSTX_UNIT tells the simulated PSTX which table to read; a test may edit that table
            // before Connect.
            Environment.SetEnvironmentVariable("PSTX_UNIT", table);
            // Only the list's PSTX entry on COM3 is used by these tests.
            SoftstarterBLPseTests.ListUnits(devices, @"USB\VID_21A2&PID_0100\PSE00001", @"\\?\usb#none");
        }

        public void Dispose()
        {
            bl.Disconnect();
            Environment.SetEnvironmentVariable("PSTX_UNIT", null);
            // Both variables are cleared so no later test reads this table or this device list
            // after they are deleted.
            Environment.SetEnvironmentVariable("DEVICESDBIF_FILE", null);
            File.Delete(table);
            File.Delete(devices);
        }

        void Edit(Action<XElement> change)
        {
            // The whole table is loaded, changed and saved, and an edit takes effect only for a
            // Connect that follows.
            XDocument doc = XDocument.Load(table);
            change(doc.Root);
            doc.Save(table);
        }

        [Fact]
        public void ConnectsToThePstxOnTheListedPort()
        {
            Assert.True(bl.Connect("PSTX"));
            // A unit that loads leaves hand-bag mode off, and the handle is the port from the
            // device list.
            Assert.True(bl.IsConnected && !bl.handBagMode);
            Assert.Equal("COM3", bl.DeviceComunicationHandle);
            Assert.Equal("1.24.1", bl.ControlBoardVersion);
            Assert.Same(SSCommunicationProtocolPSTX.Instance, bl.CommunicationMgr);
        }

        [Fact]
        public void AUnitThatCannotBeLoadedLeavesHandBagMode()
        {
            // Without its firmware version element the table cannot be loaded: Connect fails and
            // hand-bag mode is on. CommunicationMgr is still set and answers a parameter lookup
            // with null.
            Edit(t => t.Element("cb_firmware_version").Remove());
            Assert.False(bl.Connect("PSTX"));
            Assert.True(bl.handBagMode);
            Assert.Null(bl.CommunicationMgr.GetParameter("ID"));
        }

        [Fact]
        public void ReadsParameterGroupsAndAParameter()
        {
            bl.Connect("PSTX");
            Assert.Equal("Start and stop", bl.ParameterMgr.GetParameterGroupNameFromID(1));
            Assert.Equal((byte)1, bl.ParameterMgr.GetParameter("ID").Value);
            Assert.Equal("Second", bl.ParameterMgr.GetParameterUnit("Start time"));
        }

        [Fact]
        public void SetsAValueParsedByItsTypeAndReadsItBack()
        {
            bl.Connect("PSTX");
            // Unlike with the PSE, a written value is read back only after RefreshParameters, and
            // it comes back as a ushort.
            Assert.Equal(ResultCodeType.OK, bl.ParameterMgr.SetParameterValue("Start time", "25"));
            bl.ParameterMgr.RefreshParameters();
            Assert.Equal((ushort)25, bl.ParameterMgr.GetParameter("Start time").Value);
        }

        [Fact]
        public void ASignedByteTakesANegativeValue()
        {
            Edit(t =>
            {
                XElement stop = t.Elements("parameter").Single(p => (string)p.Attribute("name") == "Stop time");
                // This table names the column c_type, not ctype as in the PSE table; the minimum
                // is lowered so that -5 is in range.
                stop.SetAttributeValue("c_type", (int)CDataType.INT8);
                stop.SetAttributeValue("min_value", -10);
            });
            bl.Connect("PSTX");
            Assert.Equal(ResultCodeType.OK, bl.ParameterMgr.SetParameterValue("Stop time", "-5"));
            bl.ParameterMgr.RefreshParameters();
            Assert.Equal((sbyte)-5, bl.ParameterMgr.GetParameter("Stop time").Value);
            // The two static parsers take type and text in opposite orders, and both give an sbyte
            // for INT8.
            Assert.Equal((sbyte)-5, ParameterManager.ParseParameterSubElementValue((short)CDataType.INT8, "-5"));
            Assert.Equal((sbyte)-5, SymbolManager.ParseValue("-5", (short)CDataType.INT8));
        }

        [Fact]
        public void ABadValueIsRefusedWithItsCode()
        {
            bl.Connect("PSTX");
            // 121 is one above the 120 maximum of Start time; the PSTX answers with a plain ERROR,
            // and after a refresh the value is still 10.
            Assert.Equal(ResultCodeType.ERROR, bl.ParameterMgr.SetParameterValue("Start time", "121"));
            bl.ParameterMgr.RefreshParameters();
            Assert.Equal((ushort)10, bl.ParameterMgr.GetParameter("Start time").Value);
        }

        [Fact]
        public void ReadsSymbolsFetchedTogether()
        {
            // The table value is changed before Connect, and the symbol comes back as a double.
            Edit(t => t.Elements("symbol").Single(s => (string)s.Attribute("name") == "motor_run_time").SetAttributeValue("value", 7200));
            bl.Connect("PSTX");
            Assert.Equal(7200.0, bl.SymblManager.GetSymbol("motor_run_time").Value);
            Assert.True(bl.SymblManager.FetchAllSymbols());
            Assert.Equal(18.5, bl.SymblManager.GetSymbolValue("motor_current"));
            Assert.Null(bl.SymblManager.GetSymbol("no_such_symbol"));
        }

        [Fact]
        public void ClearsEveryLogThroughTheLoggerAndTheUnitStillConnects()
        {
            bl.Connect("PSTX");
            Assert.True(bl.EvntLogger.ClearEventLog());
            // Every log element in the table is emptied, not only the first, and a fresh Connect
            // shows the cleared table still loads.
            Assert.All(XDocument.Load(table).Root.Elements("log"), log => Assert.Empty(log.Elements()));
            bl.Disconnect();
            Assert.True(bl.Connect("PSTX"));
        }

        [Fact]
        public void NewEventsAreReported()
        {
            bl.Connect("PSTX");
            var unread = new List<EventPSTX>();
            var stopTimeChanged = new ManualResetEvent(false);
            // The handler runs on each new-event notice and rereads the unread list. It signals
            // only once a Stop time event is in the list; the list from the last run is the one
            // checked after the wait.
            Action handler = () =>
            {
                bl.CommunicationMgr.EventCollectionPSTX.GetUnreadEventList(ref unread);
                if (unread.Any(e => e.EventName == "Stop time"))
                {
                    stopTimeChanged.Set();
                }
            };
            bl.EvntLoggerPSTX.OnNewEventHandler += handler;
            Assert.Equal(ResultCodeType.OK, bl.ParameterMgr.SetParameterValue("Stop time", "5"));
            Assert.True(stopTimeChanged.WaitOne(5000));
            bl.EvntLoggerPSTX.OnNewEventHandler -= handler;
            Assert.Equal("02.02", unread.Single(e => e.EventName == "Stop time").EventIDText);
        }

        [Fact]
        public void AChangedSetupRefreshesTheParameters()
        {
            // The flag is set, and the handler attached, before Connect, so the handler is in
            // place for the refresh that follows connecting.
            Edit(t => t.SetElementValue("parameter_changed", true));
            var refreshed = new ManualResetEvent(false);
            Action handler = () => refreshed.Set();
            bl.ParameterMgr.OnParameterChangedHandler += handler;
            bl.Connect("PSTX");
            Assert.True(refreshed.WaitOne(5000));
            bl.ParameterMgr.OnParameterChangedHandler -= handler;
        }

        [Fact]
        public void ReadsAndSetsTheClock()
        {
            bl.Connect("PSTX");
            Assert.Equal(ResultCodeType.OK, bl.DeviceRtc.SetTime(new DateTime(2017, 7, 14, 2, 40, 0)));
            Assert.InRange(bl.DeviceRtc.GetTime(), new DateTime(2017, 7, 14, 2, 40, 0), new DateTime(2017, 7, 14, 2, 40, 5));
        }

        [Fact]
        public void DisconnectEndsTheLinkAndTheInstance()
        {
            bl.Connect("PSTX");
            ISSCommunicationProtocol protocol = bl.CommunicationMgr;
            Assert.Equal(Result.SUCCESS, bl.Disconnect());
            Assert.False(bl.IsConnected || protocol.IsConnected());
            // Disconnect also drops the PSTX protocol singleton, so a later Connect gets a new
            // one.
            Assert.Null(SSCommunicationProtocolPSTX.Instance);
            Assert.Null(bl.CommunicationMgr);
        }
    }
}
