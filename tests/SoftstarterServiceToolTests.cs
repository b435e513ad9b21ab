/*
 * Exercises the service tool's parameter, report, event-log and spreadsheet code against the
 * simulated PSTX through BLInterface. It borrows a SoftstarterBLPstxTests object for its temporary
 * table, PSTX_UNIT and device list. A ParameterUIObjectsCollection built from the connected unit
 * is online and writes each edit to the unit. One built from a saved file is offline and changes
 * only itself. UnitValue reads the table file back to see what reached the unit, and one temporary
 * file serves in turn as saved parameters, event-log XML or spreadsheet.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Xml.Xsl;
using Common;
using NPOI.HSSF.UserModel;
using ObsaRia;
using SoftstarterBL;
using SoftstarterServiceTool;
using SoftstarterServiceTool.ViewModel;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The jobs of the program's screens through the classes that the screens call (the windows
    /// themselves need WPF), over the simulated PSTX unit connected through the business layer,
    /// fed with a copy of its shipped table that each test may change first.
    /// </summary>
    public class SoftstarterServiceToolTests : IDisposable
    {
        readonly BLInterface bl = BLInterface.Instance;
        // The unit's table and device list, made and removed as for the business layer's PSTX tests.
        readonly SoftstarterBLPstxTests unit = new SoftstarterBLPstxTests();
        readonly string file = Path.GetTempFileName();

        public SoftstarterServiceToolTests()
        {
            // DeviceInUse is static, so it is set before any collection is built.
            BLInterface.DeviceInUse = "PSTX";
        }

        public void Dispose()
        {
            unit.Dispose();
            File.Delete(file);
        }

        static string StyleSheet(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StyleSheets", name);

        /// <summary>
        /// Reads the named parameter's value attribute from the table, which the simulated unit
        /// rewrites on each write; Single throws if the name is missing or repeated.
        /// </summary>
        string UnitValue(string parameter) => (string)XDocument.Load(unit.table).Root.Elements("parameter").Single(p => (string)p.Attribute("name") == parameter).Attribute("value");

        /// <summary>
        /// Flattens all the groups and expects exactly one parameter with the name.
        /// </summary>
        ParameterUIObject Find(ParameterUIObjectsCollection collection, string name) => collection.ParameterUIObjectsDictionary.Values.SelectMany(g => g).Single(p => p.Name == name);

        /// <summary>
        /// Saves the connected unit's parameters and opens the file as an offline window does.
        /// </summary>
        ParameterUIObjectsCollection SaveAndOpen()
        {
            using (var online = new ParameterUIObjectsCollection())
            {
                // The stylesheet's relative path is written into the saved file, and the using
                // ends the online collection before the file is opened.
                online.Serialize(file, "StyleSheets\\ParametersStyleSheetPSTX.xsl");
            }
            // The path constructor gives an offline collection that reads only the file.
            return new ParameterUIObjectsCollection(file);
        }

        [Fact]
        public void ShowsTheUnitsParametersByGroup()
        {
            bl.Connect("PSTX");
            var parameters = new ParameterUIObjectsCollection();
            Assert.Equal("Start and stop", parameters.GetParameterGroupNameFromID(1));
            Assert.Equal(new[] { "Start time", "Stop time" }, parameters.GetParameterUIObjectCollection("Start and stop").Select(p => p.Name));
            // An enumerated parameter shows its value as text.
            Assert.Equal("Trip", Find(parameters, "Phase reversal").Value);
        }

        [Fact]
        public void AnEditedValueReachesTheUnit()
        {
            bl.Connect("PSTX");
            var parameters = new ParameterUIObjectsCollection();
            Find(parameters, "Start time").Value = "25";
            Find(parameters, "Phase reversal").Value = "Warning";
            // Each edit is written to the unit at once, and the text "Warning" reaches the table
            // as the number 1.
            Assert.Equal(new[] { "25", "1" }, new[] { UnitValue("Start time"), UnitValue("Phase reversal") });
            Assert.True(parameters.IsCollectionChanged);
        }

        [Fact]
        public void AValueAboveTheMaximumIsWrittenAsTheMaximumAndShown()
        {
            bl.Connect("PSTX");
            using (var parameters = new ParameterUIObjectsCollection())
            {
                ParameterUIObject startTime = Find(parameters, "Start time");
                var raised = new List<string>();
                startTime.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);
                // 150 is above the 120 maximum, so the value is clamped to 120. It is written to
                // the unit, kept as a ushort and announced through PropertyChanged.
                startTime.Value = "150";
                Assert.Contains("Value", raised.ToArray());
                Assert.Equal((ushort)120, startTime.Value);
                Assert.Equal("120", UnitValue("Start time"));
            }
        }

        [Fact]
        public void AValueTheUnitRefusesIsReportedAndNotKept()
        {
            // With the table's maximum lowered to 2 before Connect, setting 30 throws an exception
            // naming the parameter, and both the shown text and the unit's value stay as they
            // were.
            SetInTable("Overload class", "max_value", 2);
            bl.Connect("PSTX");
            using (var parameters = new ParameterUIObjectsCollection())
            {
                Exception refused = Assert.Throws<Exception>(() => Find(parameters, "Overload class").Value = "30");
                Assert.Contains("\"Overload class\"", refused.Message);
                Assert.Equal("10", Find(parameters, "Overload class").Value);
                Assert.Equal("1", UnitValue("Overload class"));
            }
        }

        [Fact]
        public void ASavedFileOpensOfflineWithTheSameValues()
        {
            bl.Connect("PSTX");
            var online = new ParameterUIObjectsCollection();
            ParameterUIObjectsCollection offline = SaveAndOpen();
            Assert.Equal("Start and stop", offline.GetParameterGroupNameFromID(1));
            Assert.Equal(online.ParameterUIObjectsDictionary.Keys, offline.ParameterUIObjectsDictionary.Keys);
            foreach (string group in online.ParameterUIObjectsDictionary.Keys)
            {
                // For each group, the online collection and the reopened file must match in order
                // on name, value, minimum, maximum and units.
                Assert.Equal(online.GetParameterUIObjectCollection(group).Select(p => new[] { p.Name, p.Value, p.MinValue, p.MaxValue, p.Units }),
                    offline.GetParameterUIObjectCollection(group).Select(p => new[] { p.Name, p.Value, p.MinValue, p.MaxValue, p.Units }));
            }
            Assert.False(offline.IsCollectionChanged);
        }

        [Fact]
        public void AnOfflineEditStaysInTheRangeAndMarksTheFileChanged()
        {
            bl.Connect("PSTX");
            ParameterUIObjectsCollection offline = SaveAndOpen();
            // Offline edits are clamped to the saved range just as online ones are, but the unit
            // keeps its 10 and only the file is marked changed.
            Find(offline, "Start time").Value = "150";
            Assert.Equal((ushort)120, Find(offline, "Start time").Value);
            Assert.Equal("10", UnitValue("Start time"));
            Assert.True(offline.IsCollectionChanged);
        }

        [Fact]
        public void PrintMakesTheReportThroughTheStyleSheet()
        {
            bl.Connect("PSTX");
            SaveAndOpen();
            var transform = new XslCompiledTransform();
            transform.Load(StyleSheet("ParametersStyleSheetPSTX.xsl"));
            var html = new StringWriter();
            // Transforming the saved parameter file gives the printed report, whose rows list
            // name, value, unit, minimum and maximum.
            transform.Transform(file, null, html);
            Assert.Contains("<h1>PSTX Parameters</h1>", html.ToString());
            Assert.Contains("<h2>Start and stop</h2>", html.ToString());
            Assert.Contains("<td>Start time</td><td>10</td><td>Second</td><td>1</td><td>120</td>", html.ToString());
        }

        [Fact]
        public void ASavedFileIsDownloadedAndANotWritableParameterIsListed()
        {
            // The table is changed before Connect, so the unit reports Rated current as not
            // writable.
            MakeNotWritable("Rated current");
            bl.Connect("PSTX");
            using (var online = new ParameterUIObjectsCollection())
            {
                ParameterUIObjectsCollection offline = SaveAndOpen();
                Find(offline, "Stop time").Value = "5";
                // A download that meets only a not-writable parameter still returns OK; that
                // parameter is listed on its own and the other two lists stay empty.
                Assert.Equal(ResultCodeType.OK, offline.DownloadParameters());
                Assert.Equal(new[] { "Rated current" }, offline.ListParametersNotWritable);
                Assert.Empty(offline.ListParametersNotDownloadable.Concat(offline.ListParametersFailedDuringDownload));
                Assert.Equal("5", UnitValue("Stop time"));
                // The online pane shows the file's values once the event logger has polled the changed setup.
                for (int wait = 0; wait < 50 && Find(online, "Stop time").Value.ToString() != "5"; wait++)
                {
                    Thread.Sleep(100);
                }
                Assert.Equal("5", Find(online, "Stop time").Value.ToString());
            }
        }

        [Fact]
        public void AParameterTheUnitLacksFailsTheDownload()
        {
            bl.Connect("PSTX");
            SaveAndOpen();
            XDocument saved = XDocument.Load(file);
            // Renaming an entry in the saved file gives a parameter the unit does not have, so the
            // download fails and lists that name.
            saved.Descendants("Name").Single(n => n.Value == "Stop time").Value = "Brake time";
            saved.Save(file);
            var offline = new ParameterUIObjectsCollection(file);
            Assert.NotEqual(ResultCodeType.OK, offline.DownloadParameters());
            Assert.Equal(new[] { "Brake time" }, offline.ListParametersFailedDuringDownload);
        }

        [Fact]
        public void TheEventLogIsSavedAsXmlThatItsStyleSheetShows()
        {
            bl.Connect("PSTX");
            var events = new List<EventPSTX>();
            bl.CommunicationMgr.EventCollectionPSTX.GetEventLog(ref events);
            // TimeStamp goes through the DateTime(long) constructor, so it is taken as ticks.
            var rows = new ObservableCollection<EventlogPSTXObject>(events.Select(e => new EventlogPSTXObject(e.EventID)
            {
                EventCodeText = e.EventIDText, EventCodeName = e.EventName, EventType = e.Type, EventLogCategory = e.EventLogCategory,
                EventSortCategory = e.EventLogCategoryID + " - " + e.EventLogCategory, DateTime = new DateTime(e.TimeStamp)
            }));
            using (XmlWriter writer = XmlWriter.Create(file))
            {
                // The root element and its Title wrap the serialized rows that the stylesheet
                // turns into table rows.
                writer.WriteStartElement("EventLoggerPSTX");
                writer.WriteAttributeString("Title", "Event Log Report");
                new XmlSerializer(typeof(ObservableCollection<EventlogPSTXObject>)).Serialize(writer, rows);
                writer.WriteEndElement();
            }
            var transform = new XslCompiledTransform();
            transform.Load(StyleSheet("EventLoggerStyleSheetPSTX.xsl"));
            var html = new StringWriter();
            transform.Transform(file, null, html);
            Assert.Contains("<td>F 1A03</td><td>Motor overload</td><td>Fault</td>", html.ToString());
        }

        [Fact]
        public void TheTroubleshootingSheetHoldsTheFormsValuesInItsCells()
        {
            var excel = new Excel();
            Assert.True(excel.XLstart() && excel.xlNewWorkBook());
            // One value goes into each of columns 1 and 10 of row 0; the file is read back as a
            // binary .xls workbook with NPOI's HSSF reader, so the cells must land at those
            // indexes.
            excel.xlPrintBufCol(new[] { "Sample Customer Ltd" }, 0, 1);
            excel.xlPrintBufCol(new[] { "PSTX30" }, 0, 10);
            Assert.True(excel.xlPrintOut(false, file));
            using (FileStream xls = File.OpenRead(file))
            {
                var row = new HSSFWorkbook(xls).GetSheetAt(0).GetRow(0);
                Assert.Equal(new[] { "Sample Customer Ltd", "PSTX30" }, new[] { row.GetCell(1).StringCellValue, row.GetCell(10).StringCellValue });
            }
            // The target lies under a file path, so its folder cannot exist, and xlPrintOut
            // returns false instead of throwing.
            Assert.False(excel.xlPrintOut(false, Path.Combine(file, "no folder", "report.xls")));
        }

        /// <summary>
        /// Clears the parameter's attributes in the unit's table: not writable, in the first group.
        /// </summary>
        void MakeNotWritable(string name)
        {
            SetInTable(name, "attribute", 0);
        }

        /// <summary>
        /// Sets an attribute of the parameter in the unit's table, e.g. its max_value.
        /// </summary>
        void SetInTable(string name, string attribute, object value)
        {
            // The whole table is loaded, changed and saved, and callers must do this before
            // Connect for the unit to read the change.
            XDocument doc = XDocument.Load(unit.table);
            doc.Root.Elements("parameter").Single(p => (string)p.Attribute("name") == name).SetAttributeValue(attribute, value);
            doc.Save(unit.table);
        }
    }
}
