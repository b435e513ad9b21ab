/*
 * Builds unsigned, signed and tampered firmware cabs with openssl, gcab and osslsigncode in a
 * temporary folder, then checks that SignableCabinet accepts only the properly signed cab and that
 * ProgrammerPse sends the image to a simulated PSE boot loader. IClassFixture gives one
 * FirmwareCabs to all the tests of each class. Each ProgrammerPseTests instance gets its own work
 * folder, boot loader double and progress recorder. The fixture sets SIGNTOOL_CAFILE before any
 * test runs and clears it, with its folder, on disposal. Tests that expect a refusal read the boot
 * loader's Address before and after, so an unchanged address shows that nothing reached the unit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DRAVEVIO.NordeNo.ProgLib;
using DRAVEVIO.NordeNo.PseHidDevices;
using Xunit;
using Result = DRAVEVIO.NordeNo.ProgLib.ProgrammerBase.ResultCodeType;

namespace Tests
{
    /// <summary>
    /// A PSE firmware image, cabs of it (unsigned, signed with a test certificate that chains to the
    /// demo root, and signed then altered) and the demo root as the only root signtool trusts, all
    /// made for the run.
    /// </summary>
    public class FirmwareCabs : IDisposable
    {
        /// <summary>
        /// A GUID-named folder under the temp path keeps runs apart, and every external tool runs
        /// with it as its working directory.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "cabs-" + Guid.NewGuid().ToString("N"));
        public readonly byte[] Image = new byte[5000];

        public FirmwareCabs()
        {
            Directory.CreateDirectory(Folder);
            // The fixed seed gives the same 5000 random bytes on each run; unpacked and downloaded
            // images are compared with this array byte for byte.
            new Random(5).NextBytes(Image);
            File.WriteAllBytes(PathOf("PSE.bootable.enc_mem.bin"), Image);
            // The x509 step reads this file, so the test certificate carries the code-signing
            // extended key usage.
            File.WriteAllText(PathOf("codesigning.ext"), "extendedKeyUsage=codeSigning\n");
            // The root is self-signed and the leaf is signed by it, both valid for two days;
            // CAcreateserial writes the serial file that openssl needs when it signs as a CA.
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -keyout root.key -out root.crt -subj \"/CN=DRAVEVIO Test Root CA 2\"");
            Run("openssl", "req -newkey rsa:2048 -nodes -keyout test.key -out test.csr -subj \"/CN=DRAVEVIO Test (DRAVEVIO internal use only)\"");
            Run("openssl", "x509 -req -days 2 -in test.csr -CA root.crt -CAkey root.key -CAcreateserial -extfile codesigning.ext -out test.crt");
            // The order matters: the key and certificate must exist before Sign reads them, and
            // signed.cab must exist before its bytes are copied and altered.
            Run("gcab", "-c unsigned.cab PSE.bootable.enc_mem.bin");
            Sign("unsigned.cab", "signed.cab");
            byte[] altered = File.ReadAllBytes(Signed);
            // Flipping every bit of one byte keeps the cab's size but breaks the signed content;
            // the cab holds the 5000-byte image, so offset 1000 lies within the file.
            altered[1000] ^= 0xFF;
            File.WriteAllBytes(PathOf("altered.cab"), altered);
            // The variable is process-wide, so every signature check in the run sees this root
            // until Dispose clears it.
            Environment.SetEnvironmentVariable("SIGNTOOL_CAFILE", PathOf("root.crt"));
        }

        public string Signed => PathOf("signed.cab");
        public string Unsigned => PathOf("unsigned.cab");
        public string Altered => PathOf("altered.cab");
        public string Bin => PathOf("PSE.bootable.enc_mem.bin");

        /// <summary>
        /// Paths resolve against Folder, the same directory the tools run in, so relative names in
        /// tool arguments and these paths refer to the same files.
        /// </summary>
        public string PathOf(string name) => Path.Combine(Folder, name);

        /// <summary>Signs a cab with the test certificate, which chains to the demo root.</summary>
        void Sign(string cab, string signed) => Run("osslsigncode", "sign -certs test.crt -key test.key -in " + cab + " -out " + signed);

        /// <summary>A cab of the named files of the folder, signed; returns its path.</summary>
        public string SignedCab(string name, params string[] files)
        {
            // Each file name is quoted so a name with spaces stays one argument, and the names are
            // relative to Folder. The unsigned cab is kept beside the signed one as name plus
            // ".unsigned".
            Run("gcab", "-c " + name + ".unsigned " + string.Join(" ", files.Select(f => "\"" + f + "\"")));
            Sign(name + ".unsigned", name);
            return PathOf(name);
        }

        void Run(string program, string arguments)
        {
            // Shell execution is off so that standard error can be redirected; standard output is
            // not redirected.
            var start = new ProcessStartInfo(program, arguments) { WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardError = true };
            using (var p = Process.Start(start))
            {
                // Standard error is read to its end before WaitForExit, so a tool that fills the
                // pipe cannot block on a reader while the test waits for it to exit.
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                // A non-zero exit fails the fixture with the command line and the tool's error
                // text, so every test of the class fails at setup.
                Assert.True(p.ExitCode == 0, program + " " + arguments + ": " + error);
            }
        }

        public void Dispose()
        {
            // Delete with true removes the cabs, the keys and any unpacked folders together.
            Environment.SetEnvironmentVariable("SIGNTOOL_CAFILE", null);
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>Keeps the reports, which may come from several threads, and runs Then on each.</summary>
    class ProgressRecorder : IProgress<ProgressInfo>
    {
        public readonly List<ProgressInfo> Reports = new List<ProgressInfo>();
        public Action<ProgressInfo> Then;

        public void Report(ProgressInfo value)
        {
            // The list itself serves as the lock, so adds from several threads do not interleave.
            lock (Reports)
            {
                Reports.Add(value);
            }
            // Then runs outside the lock, so a callback that blocks or reports again does not hold
            // up other reporting threads.
            Then?.Invoke(value);
        }
    }

    public class SignableCabinetTests : IClassFixture<FirmwareCabs>
    {
        readonly FirmwareCabs cabs;

        public SignableCabinetTests(FirmwareCabs cabs) => this.cabs = cabs;

        [Fact]
        public void ACabSignedWithTheDemoCertificateVerifiesAndUnpacks()
        {
            var cabinet = new SignableCabinet(cabs.Signed);
            var cts = new CancellationTokenSource();
            // True selects demo mode, in which a chain to the demo root is accepted.
            Assert.True(cabinet.VerifyCabinet(cts.Token, true));
            // A cancel once the check is done changes nothing.
            cts.Cancel();
            string target = cabs.PathOf("unpacked");
            // The target lies under the fixture's folder, so the fixture's disposal removes the
            // unpacked files.
            cabinet.UnpackCabinet(target);
            Assert.Equal(cabs.Image, File.ReadAllBytes(Path.Combine(target, "PSE.bootable.enc_mem.bin")));
        }

        [Fact]
        public void UnsignedAlteredAndForeignSignedCabsAreRejected()
        {
            // The unsigned cab has no signature, and the altered cab's content no longer matches
            // its signature.
            Assert.False(new SignableCabinet(cabs.Unsigned).VerifyCabinet(CancellationToken.None, true));
            Assert.False(new SignableCabinet(cabs.Altered).VerifyCabinet(CancellationToken.None, true));
            // Outside demo mode only the production issuers count.
            Assert.False(new SignableCabinet(cabs.Signed).VerifyCabinet(CancellationToken.None, false));
        }
    }

    public class ProgrammerPseTests : IClassFixture<FirmwareCabs>, IDisposable
    {
        const string BootLoaderPath = @"\\?\hid#vid_21a2&pid_0100#6&1b7d3e2&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";

        readonly FirmwareCabs cabs;
        readonly string temp = Path.Combine(Path.GetTempPath(), "proglib-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A new boot loader double for each test; its Address, StartAddress, Image and
        /// ApplicationStarted are read after each download.
        /// </summary>
        readonly PseBootLoader unit = PseBootLoader.At(BootLoaderPath);
        readonly ProgressRecorder progress = new ProgressRecorder();

        public ProgrammerPseTests(FirmwareCabs cabs) => this.cabs = cabs;

        public void Dispose()
        {
            if (Directory.Exists(temp))
            {
                Directory.Delete(temp, true);
            }
        }

        PseHidDevice OpenBootLoader()
        {
            var device = new PseHidDevice(BootLoaderPath);
            device.Open();
            return device;
        }

        /// <summary>
        /// Opens the boot loader, hands it to DownloadFile with the shared recorder and returns the
        /// code. The using disposes the programmer before the result reaches the test, and
        /// allowUnsigned sets AllowUnsignedCABFiles, which is off by default.
        /// </summary>
        Result Download(string file, CancellationToken ct, bool allowUnsigned = false)
        {
            using (var programmer = new ProgrammerPse(true, temp) { AllowUnsignedCABFiles = allowUnsigned })
            {
                var device = OpenBootLoader();
                Result result = programmer.DownloadFile(device, file, progress, ct);
                // Whatever the outcome, the device it was handed is closed.
                Assert.False(device.IsOpen);
                return result;
            }
        }

        [Fact]
        public void DownloadsTheSignedFirmwareToTheBootLoaderWithProgress()
        {
            Assert.Equal(Result.OK, Download(cabs.Signed, CancellationToken.None));
            // The address, the full image and the started application together show that the whole
            // image arrived unchanged.
            Assert.Equal(0x08003100u, unit.StartAddress);
            Assert.Equal(cabs.Image, unit.Image);
            Assert.True(unit.ApplicationStarted);
            // Only values from 0 to 100 count as percents; they must never go down and must end at
            // 100. The final report carries 1000, which is outside that range, so it is kept out
            // of the ordering check and asserted on its own.
            var percents = progress.Reports.Select(r => r.Value).Where(v => v >= 0 && v <= 100).ToList();
            Assert.Equal(percents.OrderBy(v => v), percents);
            Assert.Equal(100, percents.Last());
            Assert.Equal(1000, progress.Reports.Last().Value);
        }

        [Fact]
        public void ACancelledDownloadSendsNothing()
        {
            long address = unit.Address;
            var cts = new CancellationTokenSource();
            // The token is cancelled before DownloadFile starts, so the programmer has to see it
            // before any transfer.
            cts.Cancel();
            Assert.Equal(Result.ACTION_CANCELLED, Download(cabs.Signed, cts.Token));
            Assert.Equal(address, unit.Address);
        }

        [Fact]
        public void FilesOfTheWrongKindAreRejectedUnsent()
        {
            long address = unit.Address;
            string text = cabs.PathOf("firmware.txt");
            File.WriteAllBytes(text, cabs.Image);
            // With unsigned files refused, a .txt file and the bare .bin both come back as bad
            // signatures rather than as wrong file types.
            Assert.Equal(Result.CAB_FILE_INVALID_SIGNATURE, Download(text, CancellationToken.None));
            Assert.Equal(Result.CAB_FILE_INVALID_SIGNATURE, Download(cabs.Bin, CancellationToken.None));
            Assert.Equal(Result.FILE_NOT_FOUND, Download(cabs.PathOf("missing.cab"), CancellationToken.None));
            string notACab = cabs.PathOf("firmware.cab");
            File.WriteAllBytes(notACab, cabs.Image);
            // With unsigned files allowed, a .cab whose bytes are not a cabinet gets past the
            // signature rule but ends in a plain ERROR.
            Assert.Equal(Result.ERROR, Download(notACab, CancellationToken.None, allowUnsigned: true));
            Assert.Equal(address, unit.Address);
        }

        [Fact]
        public void UnsignedFilesAreTakenWhenAllowed()
        {
            // In this form no device is handed in: the programmer counts the connected PSE units,
            // one here, and DownloadFile takes only the file and the progress sink.
            using (var programmer = new ProgrammerPse(false, temp) { AllowUnsignedCABFiles = true })
            {
                Assert.Equal(1, programmer.GetNumberOfConnectedPSE());
                Assert.Equal(Result.OK, programmer.DownloadFile(cabs.Unsigned, progress));
                Assert.Equal(cabs.Image, unit.Image);
                // Once unsigned files are allowed, the bare image is accepted too and reaches the
                // unit the same as the cab's contents.
                Assert.Equal(Result.OK, programmer.DownloadFile(cabs.Bin, progress));
                Assert.Equal(cabs.Image, unit.Image);
            }
        }

        [Fact]
        public void ADownloadThatTheUnitStopsTakingFails()
        {
            long address = unit.Address;
            using (var programmer = new ProgrammerPse(true, temp))
            {
                var device = OpenBootLoader();
                // The device is closed before it is handed over, so the transfer fails as CB_ERROR
                // and the unit's address stays the same.
                device.Close();
                Assert.Equal(Result.CB_ERROR, programmer.DownloadFile(device, cabs.Signed, progress, CancellationToken.None));
            }
            Assert.Equal(address, unit.Address);
        }
    }
}
