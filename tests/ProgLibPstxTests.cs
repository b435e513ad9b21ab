/*
 * Tests of ProgrammerPstx upgrading a simulated PSTX whose state is an XML table named by the
 * PSTX_DATALINK variable. A class fixture makes the signed cabs once for all tests; each test
 * copies the table into its own folder, creates a programmer there and deletes the folder in
 * Dispose. What arrived at a board is read back from the table and from the files kept under
 * pstx_datalink_files/<board>/ beside it. ProgressRecorder collects progress reports, and its Then
 * hook lets a test act mid-run, cancelling or unplugging the unit.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using DRAVEVIO.NordeNo.ProgLib;
using Xunit;
using Device = DRAVEVIO.NordeNo.ProgLib.ProgrammerPstx.Device;
using Mode = DRAVEVIO.NordeNo.ProgLib.ProgrammerPstx.ExecutionMode;
using Result = DRAVEVIO.NordeNo.ProgLib.ProgrammerBase.ResultCodeType;

namespace Tests
{
    /// <summary>
    /// Signed PSTX cabs made for the run: the CB's firmware, and the HMI's firmware with its resource
    /// files.
    /// </summary>
    public class PstxCabs : FirmwareCabs
    {
        public static readonly string[] Resources = { "rs_texts.dat", "rf_font.dat", "OutputView.cfg", "index", "RF_1033.dat#00000001" };
        public readonly string CbCab;
        public readonly string HmiCab;

        public PstxCabs()
        {
            // A fixed seed gives the same file contents on every run; each file is 300 to 3299
            // bytes, since Next(3000) returns 0 to 2999.
            var random = new Random(6);
            foreach (string file in Resources.Concat(new[] { PSTX.CB_FIRMWARE_FILENAME, PSTX.HMI_FIRMWARE_FILENAME }))
            {
                byte[] content = new byte[300 + random.Next(3000)];
                random.NextBytes(content);
                File.WriteAllBytes(PathOf(file), content);
            }
            // The CB cab holds only its firmware, the HMI cab the resource files and its firmware.
            CbCab = SignedCab("PSTX_CB-v1.25.0.cab", PSTX.CB_FIRMWARE_FILENAME);
            HmiCab = SignedCab("PSTX_HMI-v1.25.0.cab", Resources.Concat(new[] { PSTX.HMI_FIRMWARE_FILENAME }).ToArray());
        }
    }

    /// <summary>
    /// ProgrammerPstx as FirmwareUpgradeWizardPSTX calls it, over the DataLink to the simulated PSTX
    /// of stubs/DataLink, which gets its own copy of the table in each test. The programmer keeps
    /// its plain TFTP time-outs (UseExtraSafeTimeouts off).
    /// </summary>
    public class ProgrammerPstxTests : IClassFixture<PstxCabs>, IDisposable
    {
        readonly PstxCabs cabs;
        readonly string folder = Path.Combine(Path.GetTempPath(), "pstx-" + Guid.NewGuid().ToString("N"));
        readonly string table;
        readonly ProgrammerPstx programmer;
        readonly ProgressRecorder progress = new ProgressRecorder();

        public ProgrammerPstxTests(PstxCabs cabs)
        {
            this.cabs = cabs;
            Directory.CreateDirectory(folder);
            table = Path.Combine(folder, "pstx_datalink.xml");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pstx_datalink.xml"), table);
            // The variable points at this test's copy, so table changes stay within the test.
            Environment.SetEnvironmentVariable("PSTX_DATALINK", table);
            programmer = new ProgrammerPstx(true, Path.Combine(folder, "programmer")) { UseExtraSafeTimeouts = false };
        }

        public void Dispose()
        {
            programmer.Dispose();
            Environment.SetEnvironmentVariable("PSTX_DATALINK", null);
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The table is loaded anew on each call, so the result shows the unit's state at that
        /// moment.
        /// </summary>
        XElement Board(string board) => XDocument.Load(table).Root.Element(board);

        string Kept(string board, string file) => Path.Combine(folder, "pstx_datalink_files", board, file);

        /// <summary>
        /// Values are read as double, so the integer expectations below are compared after
        /// conversion.
        /// </summary>
        double Value(string kind, string name) =>
            (double)XDocument.Load(table).Root.Elements(kind).Single(e => (string)e.Attribute("name") == name).Attribute("value");

        void Edit(Action<XElement> change)
        {
            // Edits are made before Connect, so the unit starts from the edited state.
            XDocument unit = XDocument.Load(table);
            change(unit.Root);
            unit.Save(table);
        }

        /// <summary>The reports once no more have come for a while: Progress posts them to the thread pool.</summary>
        int[] Percents()
        {
            int count;
            do
            {
                count = progress.Reports.Count;
                // Polling stops once no report has come within 300 ms; a report coming later than
                // that would be missed.
                Thread.Sleep(300);
            }
            while (count != progress.Reports.Count);
            // Only values of 0 or more are counted as percentages.
            return progress.Reports.Select(r => r.Value).Where(v => v >= 0).ToArray();
        }

        [Fact]
        public void TheUpgradeLeavesTheNewImagesInTheUnitRunningItsApplications()
        {
            // Both cabs are checked and unpacked before the programmer connects.
            Assert.Equal(Result.OK, programmer.VerifyAndUnpackPstxCbCabFile(cabs.CbCab, CancellationToken.None));
            Assert.Equal(Result.OK, programmer.VerifyAndUnpackPstxHmiCabFile(cabs.HmiCab, CancellationToken.None));
            Assert.Equal(Result.OK, programmer.Connect(3));
            // The simulated CB starts in its boot loader, the state the upgrade needs.
            Assert.Equal(Mode.BOOTLOADER_MODE, programmer.GetExecutionMode(Device.CB_DEVICE, progress, CancellationToken.None));

            Assert.Equal(Result.OK, programmer.UpdateFirmware(cabs.CbCab, cabs.HmiCab, progress));
            Assert.Equal(Result.OK, programmer.RebootIntoApplicationMode(progress, 0, false, true));

            // The firmware kept by the unit must match byte for byte the file put into the cab.
            Assert.Equal(File.ReadAllBytes(cabs.PathOf(PSTX.CB_FIRMWARE_FILENAME)), File.ReadAllBytes(Kept("cb", "firmware")));
            Assert.Equal(File.ReadAllBytes(cabs.PathOf(PSTX.HMI_FIRMWARE_FILENAME)), File.ReadAllBytes(Kept("hmi", "firmware")));
            Assert.Equal(Mode.APPLICATION_MODE, programmer.GetExecutionMode(Device.CB_DEVICE, progress, CancellationToken.None));
            Assert.Equal(Mode.APPLICATION_MODE, programmer.GetExecutionMode(Device.HMI_DEVICE, progress, CancellationToken.None));
        }

        [Fact]
        public void EveryResourceFileArrivesAndTheProgressEndsAtItsEnd()
        {
            Directory.CreateDirectory(Kept("hmi", "rsrc"));
            // A file from an earlier upgrade is placed first, to show that the upload removes it.
            File.WriteAllText(Kept("hmi", "rsrc/rs_old.dat"), "from the last upgrade");
            Assert.Equal(Result.OK, programmer.VerifyAndUnpackPstxHmiCabFile(cabs.HmiCab, CancellationToken.None));
            Assert.Equal(Result.OK, programmer.Connect(3));

            Assert.Equal(Result.OK, programmer.UploadResorceFiles(progress));

            foreach (string file in PstxCabs.Resources)
            {
                // OutputView.cfg is kept under cfg/, the other resources under rsrc/.
                string kept = Kept("hmi", (file == "OutputView.cfg" ? "cfg/" : "rsrc/") + file);
                Assert.Equal(File.ReadAllBytes(cabs.PathOf(file)), File.ReadAllBytes(kept));
            }
            Assert.False(File.Exists(Kept("hmi", "rsrc/rs_old.dat")));
            // After the upload the HMI is left in service mode.
            Assert.Equal("service", (string)Board("hmi").Attribute("mode"));
            Assert.Equal(100, Percents().Max());
        }

        [Fact]
        public void WithNoUnitListedConnectFindsNoPort()
        {
            string list = Path.Combine(folder, "devices.xml");
            // An empty device list leaves the port search nothing to find.
            File.WriteAllText(list, "<devices />");
            Environment.SetEnvironmentVariable("DEVICESDBIF_FILE", list);
            try
            {
                Assert.Equal(Result.DEVICE_NOT_CONNECTED, programmer.Connect());
            }
            finally
            {
                Environment.SetEnvironmentVariable("DEVICESDBIF_FILE", null);
            }
        }

        [Fact]
        public void AnHmiRunningItsApplicationIsRefusedBeforeAnythingIsSent()
        {
            // Only the HMI runs its application; the CB stays in its boot loader.
            Edit(unit => unit.Element("hmi").SetAttributeValue("mode", "application"));
            // Without a port the programmer finds the unit's COM port through DevicesDbIf.
            Assert.Equal(Result.OK, programmer.Connect());

            Assert.Equal(Result.HMI_NOT_IN_BOOT_MODE, programmer.UpdateFirmware(cabs.CbCab, cabs.HmiCab, progress));
            // Neither board's folder exists, so nothing was sent to either before the refusal.
            Assert.False(Directory.Exists(Kept("cb", "")) || Directory.Exists(Kept("hmi", "")));
            Assert.Equal("bootloader", (string)Board("cb").Attribute("mode"));
        }

        [Fact]
        public void ACancelledUpgradeStopsBeforeTheFirmwareIsSent()
        {
            Assert.Equal(Result.OK, programmer.Connect(3));
            // The cancel comes when the progress reports the mode query, before any firmware goes
            // out.
            progress.Then = info => { if (info.Message.Contains("get_execution_mode")) programmer.Cancel(); };

            // The default stands for the case where the cancel is thrown as an exception instead
            // of being returned.
            Result result = Result.ACTION_CANCELLED;
            try
            {
                result = programmer.UpdateFirmware(cabs.CbCab, cabs.HmiCab, progress);
            }
            catch (OperationCanceledException)
            {
                // The wait for the preconditions may see the cancel before they return.
            }
            Assert.Equal(Result.ACTION_CANCELLED, result);
            Assert.False(Directory.Exists(Kept("cb", "")) || Directory.Exists(Kept("hmi", "")));
        }

        [Fact]
        public void AFirmwareTransferTheUnitStopsAnsweringFailsAfterItsRetries()
        {
            Assert.Equal(Result.OK, programmer.Connect(3));
            // Once the HMI's mode is read, the unit is unplugged: its table goes.
            progress.Then = info => { if (info.Message.Contains("get_execution_mode") && File.Exists(table)) File.Move(table, table + ".unplugged"); };
            var watch = System.Diagnostics.Stopwatch.StartNew();

            // A null CB cab leaves the HMI firmware as the only transfer.
            Assert.Equal(Result.HMI_FIRMWARE_UPDATE_ERROR, programmer.UpdateFirmware(null, cabs.HmiCab, progress));
            // The write request goes out 1 + 5 times, 2 s apart.
            Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(12), watch.Elapsed.ToString());
            // No firmware file kept means the unit never received a whole image.
            Assert.False(File.Exists(Kept("hmi", "firmware")));
        }

        [Fact]
        public void AfterIndexationTheIdIsSetAndTheParametersTakeTheirDefaults()
        {
            Edit(unit =>
            {
                unit.Element("cb").SetAttributeValue("mode", "application");
                // The CB runs its application and the HMI supervision is marked started, the state
                // in which indexation can be waited for.
                unit.Elements("symbol").First(s => (string)s.Attribute("name") == "hmi_supv_started").SetAttributeValue("value", 1);
            });
            Assert.Equal(Result.OK, programmer.Connect(3));

            // With 7 and true the ID becomes 7 and the other parameters take their defaults:
            // SYSTEM_MODE 1, rated current 20, start time 10.
            Assert.Equal(Result.OK, programmer.WaitForIndexation(7, true, progress, CancellationToken.None));
            Assert.Equal(7, Value("parameter", "ID"));
            Assert.Equal(1, Value("parameter", "SYSTEM_MODE"));
            Assert.Equal(20, Value("parameter", "Rated current"));
            Assert.Equal(10, Value("parameter", "Start time"));
            // The ID is a uint8 of 1 to 247.
            Assert.Equal(Result.CB_PARAMETER_FAILURE, programmer.WaitForIndexation(248, false, progress, CancellationToken.None));
            // The refused ID is not written, so the unit keeps 7.
            Assert.Equal(7, Value("parameter", "ID"));
        }
    }
}
