using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DRAVEVIO.NordeNo;
using Xunit;

namespace Tests
{
    /// <summary>
    /// HostTargetLib over the simulated PSTX unit, called as SSCommunicationProtocolPSTX calls it.
    /// Each test gives the unit its own copy of the table.
    /// </summary>
    public class HostTargetLibTests : IDisposable
    {
        readonly string table = Path.Combine(Path.GetTempPath(), "pstx-" + Guid.NewGuid().ToString("N") + ".xml");

        public HostTargetLibTests()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pstx_unit.xml"), table);
            Environment.SetEnvironmentVariable("PSTX_UNIT", table);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PSTX_UNIT", null);
            File.Delete(table);
        }

        XElement Table => XDocument.Load(table).Root;

        void Edit(Action<XElement> change)
        {
            XDocument doc = XDocument.Load(table);
            change(doc.Root);
            doc.Save(table);
        }

        static HostTargetLib Connect()
        {
            HostTargetLib lib = new HostTargetLib(HostTargetLib.HOST_TARGET_PSTX);
            Assert.True(lib.connect("COM3", 4500000) >= 0);
            Assert.Equal(0, lib.init_light());
            Assert.True(lib.init_ext() >= 0);
            return lib;
        }

        static double Value(HostTargetLib lib, string parameter)
        {
            Assert.True(lib.refresh_param_data() >= 0);
            return lib.parameter_items[lib.parameter_list.IndexOf(parameter)].value;
        }

        static List<int> Events(HostTargetLib lib, string log)
        {
            int value = 0, type = 0, addinfo = 0, evcount = 0;
            uint timestamp = 0;
            List<int> values = new List<int>();
            for (int ret = lib.get_first_event(log, ref value, ref type, ref timestamp, ref addinfo, ref evcount); ret >= 0;
                ret = lib.get_next_event(log, ref value, ref type, ref timestamp, ref addinfo, ref evcount))
            {
                values.Add(value);
            }
            return values;
        }

        [Fact]
        public void ConnectLoadsTheUnitsLists()
        {
            Edit(t => t.Element("category").SetAttributeValue("name", "Motor"));
            HostTargetLib lib = Connect();
            Assert.Equal(new[] { "Motor", "Start and stop", "Protections", "Communication", "Measurements" }, lib.category_description_list);
            Assert.Equal(Table.Elements("parameter").Select(p => (string)p.Attribute("name")), lib.parameter_list);
            Assert.Equal(lib.parameter_list.Count, lib.parameter_items.Count);
            Assert.Equal(lib.parameter_list.Count, lib.parameter_description_list.Count);
            Assert.Equal(14, lib.parameter_sub_element_list.Count);
            Assert.Equal(lib.symbol_list.Count, lib.symbol_items.Count);
            Assert.Equal(new[] { "", "A", "s", "V", "Hz" }, lib.unit_list);
            Assert.Equal("Ampere", lib.unit_description_list[1]);
            Assert.Equal(new[] { "Off", "Warning", "Trip" }, lib.enum_types[1].Select(e => e.str.TrimEnd('\0')));
            HostTargetLib.ParamItem item = new HostTargetLib.ParamItem();
            Assert.Equal(0, lib.get_parameter("Start time", ref item));
            Assert.Equal(120, item.max_value);
            Assert.Equal(10, item.factory_value);
            Assert.Equal(2, lib.parameter_items[lib.parameter_list.IndexOf("Fieldbus control")].enum_type);
        }

        [Fact]
        public void SetParameterIsReadBackAndKeptByTheUnit()
        {
            Assert.Equal(0, Connect().set_parameter("Start time", 25));
            Assert.Equal(25, Value(Connect(), "Start time"));
        }

        [Fact]
        public void BadValueOrNameGivesTheUnitsErrorCode()
        {
            HostTargetLib lib = Connect();
            Assert.Equal(HostTargetLib.E_SET_PARAM, lib.set_parameter("Start time", 121));
            Assert.Equal(HostTargetLib.E_SET_PARAM, lib.set_parameter("Start time", 0.5));
            Assert.Equal(HostTargetLib.E_INVALID_ARG, lib.set_parameter("No such parameter", 1));
            Assert.Equal(10, Value(lib, "Start time"));
        }

        [Fact]
        public void AllSymbolValuesComeByTheSymbolsIndex()
        {
            Edit(t => t.Elements("symbol").First(s => (string)s.Attribute("name") == "motor_run_time").SetAttributeValue("value", 7200));
            HostTargetLib lib = Connect();
            double[] values = new double[lib.max_symbol_count];
            uint count = 0;
            Assert.True(lib.get_all_symbol_values(ref count, values) >= 0);
            Assert.Equal((uint)lib.symbol_list.Count, count);
            Assert.Equal(7200, values[lib.symbol_list.IndexOf("motor_run_time")]);
        }

        [Fact]
        public void EventsAreReadLogByLog()
        {
            HostTargetLib lib = Connect();
            Assert.Equal(new[] { 26, 17 }, Events(lib, "fault"));
            Assert.Equal(new[] { 1, 2 }, Events(lib, "state_transition"));
            int value = 0, type = 0, addinfo = 0, evcount = 0;
            uint timestamp = 0;
            Assert.Equal(0, lib.get_first_event("fault", ref value, ref type, ref timestamp, ref addinfo, ref evcount));
            Assert.Equal(new object[] { 1, 1700000000u, 3, 1 }, new object[] { type, timestamp, addinfo, evcount });
        }

        [Fact]
        public void ClearEventLogEmptiesThatLogOnly()
        {
            HostTargetLib lib = Connect();
            Assert.Equal(HostTargetLib.E_INVALID_ARG, lib.clear_event_log("FAULT"));
            Assert.Equal(0, lib.clear_event_log("fault"));
            Assert.Empty(Events(Connect(), "fault"));
            Assert.Equal(new[] { 49 }, Events(lib, "warning"));
        }

        [Fact]
        public void ClockIsSetAndKeepsRunning()
        {
            Assert.Equal(0, Connect().set_rtc_time(1500000000));
            int time = 0;
            Assert.Equal(0, Connect().get_rtc_time(ref time));
            Assert.InRange(time, 1500000000, 1500000005);
        }

        [Fact]
        public void SystemMessageReportsEachFlagOnce()
        {
            HostTargetLib lib = Connect();
            HostTargetLib.SystemMsgData message = new HostTargetLib.SystemMsgData();
            Assert.Equal(0, lib.system_message(ref message));
            Assert.True(message.unread_event);
            Assert.Equal(1, message.access_level);
            Assert.Equal(0, lib.system_message(ref message));
            Assert.False(message.unread_event);
        }

        [Fact]
        public void VersionsComeFromTheUnit()
        {
            Edit(t => t.Element("hmi_hw_revision").Remove());
            HostTargetLib lib = Connect();
            string cb = null, hmi = null, anybus = null, mac = null, revision = null;
            Assert.Equal(0, lib.get_cb_firmware_version(ref cb));
            Assert.Equal(0, lib.get_hmi_firmware_version(ref hmi));
            Assert.Equal(0, lib.get_anybus_module_type(ref anybus));
            Assert.Equal(0, lib.get_anybus_module_mac_address(ref mac));
            Assert.Equal(new[] { "1.24.1", "1.24.0", "MODBUS TCP", "02:00:00:00:12:34" }, new[] { cb, hmi, anybus, mac });
            Assert.Equal(HostTargetLib.E_READ_VERSION, lib.get_hmi_hw_revision(ref revision));
        }

        [Fact]
        public void ProductionResetRestoresTheFactoryValues()
        {
            HostTargetLib lib = Connect();
            Assert.Equal(0, lib.set_parameter("Start time", 25));
            Assert.Equal(0, lib.production_reset());
            Assert.Equal(10, Value(lib, "Start time"));
        }

        [Fact]
        public void ResetFaultClearsTheActiveFault()
        {
            Assert.Equal(0, Connect().reset_fault());
            Assert.Equal(0, (int)Table.Element("active_fault"));
        }

        [Fact]
        public void RebootAndExitEndTheLink()
        {
            HostTargetLib lib = Connect();
            int time = 0;
            Assert.Equal(HostTargetLib.E_INVALID_ARG, lib.reboot("nowhere"));
            Assert.Equal(0, lib.reboot(""));
            Assert.Equal(HostTargetLib.E_INIT, lib.get_rtc_time(ref time));
            lib = Connect();
            lib.exit(false);
            lib.exit();
            Assert.Equal(HostTargetLib.E_INIT, lib.get_rtc_time(ref time));
            lib.Dispose();
        }

        [Fact]
        public void UnitAnswersOnItsOwnPortOnly()
        {
            string other = table + ".com4.xml";
            File.Copy(table, other);
            XDocument doc = XDocument.Load(other);
            doc.Root.SetAttributeValue("port", "COM4");
            doc.Root.SetElementValue("cb_hw_serial_number", "1SIM0000999");
            doc.Save(other);
            Environment.SetEnvironmentVariable("PSTX_UNIT", table + Path.PathSeparator + other);
            HostTargetLib lib = new HostTargetLib(HostTargetLib.HOST_TARGET_PSTX);
            Assert.True(lib.connect("COM9") < 0);
            string serial = "";
            Assert.Equal(HostTargetLib.S_SUCCESS, lib.connect("COM4"));
            Assert.Equal(HostTargetLib.S_SUCCESS, lib.init_light());
            Assert.Equal(0, lib.get_cb_hw_serial_number(ref serial));
            Assert.Equal("1SIM0000999", serial);
            Assert.Equal(0, lib.connect());
            Assert.Equal(0, lib.init_light());
            Assert.Equal(0, lib.get_cb_hw_serial_number(ref serial));
            Assert.Equal("1SIM0000123", serial);
            File.Delete(other);
        }

        [Fact]
        public void CallsWaitForTheInitTheyNeed()
        {
            HostTargetLib lib = new HostTargetLib(HostTargetLib.HOST_TARGET_PSTX);
            string version = null;
            HostTargetLib.ParamItem item = new HostTargetLib.ParamItem();
            Assert.Equal(0, lib.connect("COM3"));
            Assert.Equal(HostTargetLib.E_INIT, lib.get_cb_firmware_version(ref version));
            Assert.Equal(HostTargetLib.E_INIT, lib.init_ext());
            Assert.Equal(0, lib.init_light());
            Assert.Equal(0, lib.get_cb_firmware_version(ref version));
            Assert.Null(lib.parameter_list);
            Assert.Equal(HostTargetLib.E_INIT, lib.get_parameter("Start time", ref item));
        }
    }
}
