/*
 * Tests of the PSE communication protocol over a simulated unit whose state is an XML table. Each
 * test copies the shipped PseUnit.xml, or an edited version of it, into a temporary file, loads it
 * through SimulatedPseUnit.Load to get a device path, and connects with that path. The protocol
 * object comes from GetInstance("PSE") and holds the connection between calls, which is why
 * Dispose disconnects before deleting the table. The checks then read what the protocol built from
 * the unit: parameter groups, symbols, units, events, commands, datalog tasks, languages and
 * version data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Common;
using ObsaRia;
using PseUsb;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The PSE protocol path as the program reaches it, SSCommunicationProtocol.GetInstance("PSE"),
    /// over the simulated unit of stubs/PseUsb fed with a copy of data/PseUnit.xml.
    /// </summary>
    public class ObsaRiaPseTests : IDisposable
    {
        readonly ISSCommunicationProtocol protocol = SSCommunicationProtocol.GetInstance("PSE");
        readonly string table = Path.GetTempFileName();
        string devicePath;

        Result Connect()
        {
            // GetTempFileName has already created the file, so the copy must be allowed to
            // overwrite it.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "PseUnit.xml"), table, true);
            // The device path is kept for the removal notice test, which must name this device.
            devicePath = SimulatedPseUnit.Load(table).DevicePath;
            return protocol.Connect(devicePath);
        }

        public void Dispose()
        {
            protocol.Disconnect();
            File.Delete(table);
        }

        [Fact]
        public void ConnectLoadsEveryListOfTheUnit()
        {
            Assert.Equal(Result.SUCCESS, Connect());
            Assert.True(protocol.IsConnected());
            var groups = protocol.ParameterCollection.ParametersDictionary;
            // The groups come out in the order of the unit's table, two of them.
            Assert.Equal(new[] { "Settings", "Protections of the motor and the soft starter" }, groups.Keys.Select(g => g.Name));
            Assert.Equal(new[] { "Ie", "Start Ramp" }, groups.Values.First().Select(p => p.Name));
            Assert.Equal(new[] { "Overload Class", "Underload", "Rated Size" }, groups.Values.Last().Select(p => p.Name));
            Assert.Equal("Rated operational current of the connected motor", protocol.GetParameter("Ie").Description);
            Assert.Equal(2, protocol.SymbolCollection.GetSymbolsCount());
            Assert.Equal(new[] { "Ampere", "Seconds" }, protocol.UnitList.Select(u => u.Description));
            Assert.Equal("Phase unbalance between the motor phases", protocol.EventCollection.EventIDList[1].Description);
            Assert.Equal(new[] { "Class 10A", "Class 10", "Class 20", "Class 30" },
                protocol.ParameterCollection.GetParameterObject("Overload Class").GetEnumValueNames().Select(e => e.enumString));
            Assert.Equal(new[] { "getp", "setp", "ver" }, protocol.CommandCollection.CommandList.Select(c => c.CommandString));
            Assert.Equal(new[] { "1Hz", "ADC" }, protocol.DatalogTaskCollection.TaskList.Select(t => t.TaskName));
            Assert.Equal(new[] { "EN" }, protocol.LangSupportHandler.LanguagesList);
        }

        [Fact]
        public void ReadsTheEventLog()
        {
            Connect();
            // The IDs are expected in this order, the entry at index 1 being the phase unbalance
            // fault.
            Assert.Equal(new ushort[] { 32779, 32778 }, protocol.EventCollection.EventLog.Select(e => e.ID));
            Event phaseUnbalance = protocol.EventCollection.EventLog[1];
            Assert.Equal("Phase unbalance between the motor phases", phaseUnbalance.Description);
            Assert.Equal("EF33", phaseUnbalance.EventCodeText);
            Assert.Equal(EventType.Fault, phaseUnbalance.Type);
            // The unit's time is in Unix seconds, and TimeStamp holds it as .NET ticks, 100 ns
            // units counted from the year 1.
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1599995000).Ticks, phaseUnbalance.TimeStamp);
        }

        [Fact]
        public void AFullEventLogOverwritesItsOldestEventsWhole()
        {
            XDocument unit = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "PseUnit.xml"));
            XElement log = unit.Root.Element("log");
            // LINQ to XML clones an element that already has a parent when it is added again, so
            // the one repeated instance becomes MAX_LOG_SIZE - 1 separate copies of the second
            // event, more than the log holds in total.
            log.Add(Enumerable.Repeat(new XElement(log.Elements().ElementAt(1)), EventCollection.MAX_LOG_SIZE - 1));
            unit.Save(table);
            Assert.Equal(Result.SUCCESS, protocol.Connect(SimulatedPseUnit.Load(table).DevicePath));
            Event overwritten = protocol.EventCollection.EventLog[0];
            // The entry at index 0 must carry the ID, type and code of one event together, not
            // fields mixed from two events.
            Assert.Equal(new object[] { (ushort)32778, EventType.Fault, "EF33" }, new object[] { overwritten.ID, overwritten.Type, overwritten.EventCodeText });
        }

        [Fact]
        public void TheSystemMessageTellsOfAChangedSetup()
        {
            Connect();
            // The change is reported once: the request after it gives NONE again, so reading the
            // message clears it.
            Assert.Equal(SystemMsgResponseFields.NONE, protocol.ExecuteSystemMessageRequest());
            protocol.SetParameter("Ie", ParameterSubElementNameId.VALUE, 50);
            Assert.Equal(SystemMsgResponseFields.PARAMETER_HAS_CHANGED, protocol.ExecuteSystemMessageRequest());
            Assert.Equal(SystemMsgResponseFields.NONE, protocol.ExecuteSystemMessageRequest());
        }

        [Fact]
        public void ReadsTheVersionInformation()
        {
            Connect();
            VersionInfo version = protocol.VersionInformation;
            Assert.Equal(new object[] { 7u, "SN-4711", "R2", "1.5", "3.14" }, new object[] { version.CommunicationInterfaceVersion,
                version.MainBoardSerialNumber, version.MainBoardRevision, version.BootFirmwareVersion, version.ApplicationFirmwareVersion });
        }

        [Fact]
        public void AnsweredTheFirmwareUpdateRequest()
        {
            Connect();
            // The simulated unit answers the firmware update request with OK.
            Assert.Equal(ResultCodeType.OK, protocol.InitiateFirmwareUpdate());
        }

        [Fact]
        public void APacketCarriesSeveralMessages()
        {
            Assert.Equal(Result.SUCCESS, Connect());
            // A printout string and the language list both arrive during Connect.
            Assert.Equal("PSE ready", protocol.EventCollection.PrintOutMessage.PrintoutString);
            Assert.Equal(new[] { "EN" }, protocol.LangSupportHandler.LanguagesList);
        }

        [Fact]
        public void AFailedOpenLeavesTheProtocolDisconnected()
        {
            Connect();
            protocol.Disconnect();
            // A path that names no loaded unit must fail and leave the protocol disconnected, not
            // half open.
            Assert.Equal(Result.FAILURE, protocol.Connect(@"\\?\usb#vid_21a2&pid_0100#none"));
            Assert.False(protocol.IsConnected());
        }
        [Fact]
        public void ARemovalNoticeDisconnectsOnlyItsOwnDevice()
        {
            Connect();
            var notice = new ObsaRia.WindowsDeviceManagementRoutines.DeviceManagementAPI.DEV_BROADCAST_DEVICEINTERFACE();
            // The notice is marshalled to unmanaged memory, as the lParam of a device change
            // message would carry it.
            IntPtr lParam = Marshal.AllocHGlobal(Marshal.SizeOf(notice));
            notice.dbcc_name = @"\\?\usb#vid_21a2&pid_0100#other";
            Marshal.StructureToPtr(notice, lParam, false);
            // A notice naming another device is refused, and the connection stays up.
            Assert.Equal(Result.NOT_MATCHING_DEVICE, SSCommunicationProtocol.Instance.Disconnect(lParam));
            Assert.True(protocol.IsConnected());
            // The upper-cased path still matches, so the comparison ignores case.
            notice.dbcc_name = devicePath.ToUpper();
            // The block already holds a structure, so true releases it before it is overwritten,
            // as Marshal.StructureToPtr requires.
            Marshal.StructureToPtr(notice, lParam, true);
            Assert.Equal(Result.SUCCESS, SSCommunicationProtocol.Instance.Disconnect(lParam));
            Marshal.FreeHGlobal(lParam);
            Assert.False(protocol.IsConnected());
        }

        [Fact]
        public void AStateChangeThatTheClassInstallerRefusesFails()
        {
            XDocument unit = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "PseUnit.xml"));
            unit.Root.SetAttributeValue("description", "PSE Softstarter, not disableable");
            unit.Root.SetAttributeValue("disableable", false);
            unit.Save(table);
            SimulatedPseUnit.Load(table);
            // The class installer refuses to disable the unit whose table sets disableable to
            // false, and ChangeDeviceState reports that as false.
            Assert.False(new ObsaRia.USBInterface.DeviceStateChange().ChangeDeviceState(new[] { "PSE Softstarter, not disableable" }, false));
        }

        [Fact]
        public void RegistersAWindowForDeviceNotices()
        {
            Connect();
            Assert.False(protocol.NotifyDeviceStatus(IntPtr.Zero));
            // A null window handle is refused, any other is taken; 0x1234 is only a non-zero
            // value.
            Assert.True(protocol.NotifyDeviceStatus(new IntPtr(0x1234)));
            Assert.True(protocol.UnregisterDevice());
        }

        [Fact]
        public void DetectsTheFamiliesThatTheDeviceListHolds()
        {
            // The shipped device list holds both families, which yields TWODEVICE.
            Assert.Equal("TWODEVICE", DriverLayer.DetectDeviceType.GetDeviceType());
            XDocument shipped = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DevicesDbIf.xml"));
            string list = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("DEVICESDBIF_FILE", list);
            try
            {
                // The list keeps the USB devices whose id names the family's VID.
                foreach (var family in new Dictionary<string, string> { { "PSTX", "VID_C1CA" }, { "PSE", "VID_21A2" }, { "NODEVICE", "none" } })
                {
                    // Each pass saves only the devices whose id contains the VID; "none" is meant
                    // to match no device, giving NODEVICE.
                    new XElement("devices", shipped.Root.Elements("device").Where(d => ((string)d.Attribute("id")).Contains(family.Value))).Save(list);
                    Assert.Equal(family.Key, DriverLayer.DetectDeviceType.GetDeviceType());
                }
            }
            finally
            {
                // The variable is cleared even when an assertion fails, so later tests read the
                // shipped list again.
                Environment.SetEnvironmentVariable("DEVICESDBIF_FILE", null);
                File.Delete(list);
            }
        }
    }
}
