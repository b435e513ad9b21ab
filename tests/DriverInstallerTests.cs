/*
 * Tests of the driver installer, a System.Configuration.Install installer, on a fresh temporary
 * target folder holding Driver/usbdriver.inf and Installer/dpinst.exe, the copy that sits next to
 * the test assembly. The tests read dpinst.log from the Installer folder to see the arguments it
 * was started with, and take its absence to mean it was not started. xUnit makes a new instance
 * per test, so each test gets its own folder, which Dispose deletes with everything in it.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using Xunit;

namespace Tests
{
    public class DriverInstallerTests : IDisposable
    {
        /// <summary>
        /// The trailing separator lets the paths below be built by plain concatenation.
        /// </summary>
        readonly string target = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        readonly string inf;

        public DriverInstallerTests()
        {
            Directory.CreateDirectory(target + "Driver");
            Directory.CreateDirectory(target + "Installer");
            inf = target + "Driver" + Path.DirectorySeparatorChar + "usbdriver.inf";
            // A minimal INF header is enough, since the tests only check which path dpinst gets.
            File.WriteAllText(inf, "[Version]\r\nSignature=\"$Windows NT$\"\r\n");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dpinst.exe"), target + "Installer" + Path.DirectorySeparatorChar + "dpinst.exe");
        }

        public void Dispose() => Directory.Delete(target, true);

        DriverInstaller.Installer Setup()
        {
            var installer = new DriverInstaller.Installer { Context = new InstallContext() };
            installer.Context.Parameters["TargetDir"] = target;
            // Install runs first with an empty state, so Commit and Uninstall are called as they
            // would be after a real installation.
            installer.Install(new Hashtable());
            return installer;
        }

        string DpinstLog => File.ReadAllText(target + "Installer" + Path.DirectorySeparatorChar + "dpinst.log");

        [Fact]
        public void CommitInstallsTheDriverFolder()
        {
            Setup().Commit(new Hashtable());
            // Commit hands dpinst the folder of the INF, not the INF file, along with its
            // switches.
            Assert.Contains("/SW /SA /PATH " + Path.GetDirectoryName(inf), DpinstLog);
        }

        [Fact]
        public void CommitFailsWhenDpinstOrTheInfIsMissing()
        {
            File.Delete(target + "Installer" + Path.DirectorySeparatorChar + "dpinst.exe");
            Assert.Throws<InstallException>(() => Setup().Commit(new Hashtable()));
            File.Delete(inf);
            // With dpinst and the INF both missing, the error reported names the INF.
            Assert.Equal("The inf file was not found.", Assert.Throws<InstallException>(() => Setup().Commit(new Hashtable())).Message);
        }

        [Fact]
        public void UninstallRemovesTheDriver()
        {
            Setup().Uninstall(new Hashtable());
            // Uninstall names the INF file itself after /U.
            Assert.Contains("/U " + inf + " /SW /D", DpinstLog);
        }

        [Fact]
        public void UninstallGoesOnWhenTheInfIsMissing()
        {
            File.Delete(inf);
            Setup().Uninstall(new Hashtable());
            // A missing INF makes Uninstall return without error and without starting dpinst,
            // since no log appears.
            Assert.False(File.Exists(target + "Installer" + Path.DirectorySeparatorChar + "dpinst.log"));
        }
    }
}
