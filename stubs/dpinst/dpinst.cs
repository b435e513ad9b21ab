// Stand-in for dpinst.exe, the Windows driver package installer that DriverInstaller starts.
// It installs nothing: it checks the driver package it is given (/PATH <folder> to install every
// .inf in that folder, /U <file.inf> to remove one) and returns an exit code in dpinst's layout:
// low byte the packages installed or removed, bits 16-23 the packages that failed, bit 31 failure.
// A package fails when its .inf is missing or empty. Like dpinst, it appends what it did to a log
// file, dpinst.log beside itself. On Linux the OS hands a parent only the low byte of an exit code,
// so there Commit sees the installed count and not the failure bits.
using System;
using System.Collections.Generic;
using System.IO;

static class DpInst
{
    static int Main(string[] args)
    {
        var self = typeof(DpInst).Assembly.Location.Replace('\\', Path.DirectorySeparatorChar);
        var log = Path.Combine(Path.GetDirectoryName(self), "dpinst.log");
        File.AppendAllText(log, "dpinst " + string.Join(" ", args) + Environment.NewLine);
        Console.WriteLine("dpinst " + string.Join(" ", args));
        var infs = new List<string>();
        for (int i = 0; i + 1 < args.Length; i++)
        {
            var path = args[i + 1].Replace('\\', Path.DirectorySeparatorChar);
            if (args[i] == "/PATH")
                infs.AddRange(Directory.Exists(path) ? Directory.GetFiles(path, "*.inf") : new[] { path });
            else if (args[i] == "/U")
                infs.Add(path);
        }
        if (infs.Count == 0)
            infs.Add("(none)");
        int installed = 0, failed = 0;
        foreach (var inf in infs)
        {
            if (File.Exists(inf) && new FileInfo(inf).Length > 0)
                installed++;
            else
                failed++;
        }
        int code = (installed & 0xFF) | ((failed & 0xFF) << 16) | (failed > 0 ? unchecked((int)0x80000000) : 0);
        File.AppendAllText(log, "exit code 0x" + code.ToString("X8") + Environment.NewLine);
        Console.WriteLine("dpinst exit code 0x" + code.ToString("X8"));
        return code;
    }
}
