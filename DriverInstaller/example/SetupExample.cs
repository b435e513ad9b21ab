// Does the setup's part for DriverInstaller: gives the installer a context with TargetDir and calls
// Install, Commit and Uninstall, as the setup does. Usage: SetupExample <target folder>; the folder
// holds the driver .inf and Installer\dpinst.exe.
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;

static class SetupExample
{
    static int Main(string[] args)
    {
        var targetDir = Path.GetFullPath(args[0]).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
        var installer = new DriverInstaller.Installer();
        installer.Context = new InstallContext();
        installer.Context.Parameters["TargetDir"] = targetDir;
        var state = new Hashtable();
        try
        {
            installer.Install(state);
            installer.Commit(state);
            Console.WriteLine("Commit: driver installed");
        }
        catch (InstallException e)
        {
            Console.WriteLine("Commit failed: " + e.Message);
            return 1;
        }
        installer.Uninstall(state);
        Console.WriteLine("Uninstall: done");
        return 0;
    }
}
