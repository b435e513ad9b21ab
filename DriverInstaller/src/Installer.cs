using System;
using System.IO;
using System.Diagnostics;
using System.Configuration.Install;
using System.Linq;
using System.Windows.Forms;

namespace DriverInstaller
{
    [System.ComponentModel.RunInstaller(true)]
    public partial class Installer : System.Configuration.Install.Installer
    {
        public Installer()
        {
            InitializeComponent();
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver); // Call the base method.
        }

        public override void Commit(System.Collections.IDictionary savedState)
        {
            base.Commit(savedState);                                                            // Call the base method.
            var targetdir = Context.Parameters["TargetDir"].ToString();                         // Retrieve the TargetDir system variable set by the setup.
            // Only the first .inf found anywhere under the install folder is used.
            var inf = Directory.GetFiles(targetdir,"*.inf", SearchOption.AllDirectories).FirstOrDefault();    // Inf path.
            var infdir = Path.GetDirectoryName(inf);                                            // Inf directory.
            if (!File.Exists(inf))
            {
                throw new InstallException("The inf file was not found.");                             // Throw an install exception if inf is missing (should NEVER happen).
            }
            // This is plain concatenation, so TargetDir must end with a path separator or the path
            // will be wrong.
            var installer = targetdir + "Installer\\dpinst.exe";
            if (!File.Exists(installer))
            {
                throw new InstallException("The uninstaller for the inf could not be found!");          // Throw an install exception in case driver uninstaller file is missing (should NEVER happen).
            }
            Process proc = new Process
            {
                StartInfo =
                {
                    FileName = installer,
                    Arguments = "/SW /SA /PATH \"" + infdir + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            proc.Start();
            proc.WaitForExit();
            // Bit 31 of the exit code is treated as failure. ExitCode is an int, so the mask
            // widens it to long; 0x80000000 ANDed with a negative code stays nonzero, giving true.
            var restarterr =  Convert.ToBoolean(proc.ExitCode & 0x80000000);                        // Handle restart errors if catched during install.
            // Bits 16 to 23 are read as a separate failure count. For example, an exit code of
            // 0x00020001 gives 2 here and fails the setup, while the low bits alone, such as
            // 0x00000001, pass.
            var unexcode =  (proc.ExitCode & 0xFF0000) >> 16;                                       // Handle unexpected errors, such as .EXE not found.
            // ERRORS
            if (restarterr || unexcode != 0)                                                        // We will throw an error if something went wrong.
            {
                // Throwing an InstallException from Commit fails the setup so it rolls back the
                // installed files.
                throw new InstallException("Something went wrong with the installation of the driver,the installer will begin to roll back the installation. Exit code: " + proc.ExitCode);
            } 
        }

        public override void Rollback(System.Collections.IDictionary savedState)
        {
            base.Rollback(savedState); // Call the base method.
        }

        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            base.Uninstall(savedState); // Call the base method.
            // Any failure, such as a missing TargetDir, is swallowed so that removal always goes on.
            try
            {
                var targetdir = Context.Parameters["TargetDir"].ToString();                             // Retrieve the TargetDir system variable set by the setup.
                var inf = Directory.GetFiles(targetdir, "*.inf", SearchOption.AllDirectories).FirstOrDefault();       // Get inf path.
                var installer = targetdir + "Installer\\dpinst.exe";                                    // Get uninstaller path aka dpinst.exe
                // ERRORS
                if (!File.Exists(inf))
                {
                    MessageBox.Show("The inf file to uninstall could not be found! The uninstall will continue anyway.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;                                                                             // If inf not found stop here.
                }
                if (!File.Exists(installer))
                {
                    MessageBox.Show("The uninstaller for the inf could not be found! The uninstall will continue anyway.","Info", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;                                                                           // If unsinstaller not found stop here.
                }
                Process proc = new Process
                {
                    StartInfo =
                    {
                        FileName = installer,
                        Arguments = "/U \"" + inf + "\" /SW /D",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };
                proc.Start();
                proc.WaitForExit();
                if (proc.ExitCode != 0)
                {
                    // An error has occurred! Notify the user.
                    MessageBox.Show("Exit code from uninstalling the inf file: " + proc.ExitCode.ToString(), "Info", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
            }
            catch (Exception)
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The components container is disposed only on an explicit Dispose, not during
            // finalization.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
