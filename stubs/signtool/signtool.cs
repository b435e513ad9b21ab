// Stand-in for signtool.exe (Windows SDK) as SignableCabinet starts it: "verify /v /pa [/r root]
// file". It hands the check of the file's Authenticode signature on to Debian's osslsigncode, which
// trusts the CA certificates in the file that SIGNTOOL_CAFILE names (this machine's trusted roots;
// the system bundle when unset), and prints the certificate chain that osslsigncode verified in
// signtool's layout, root first, with the "Successfully verified" line when the check held. With /r
// the chain's root must bear that name. Exit code 0 when verified, 1 when not.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

static class SignTool
{
    static int Main(string[] args)
    {
        if (args.Length < 2 || args[0] != "verify")
        {
            Console.Error.WriteLine("SignTool Error: only \"verify [/v] [/pa] [/r root] file\" is known here.");
            return 1;
        }
        string file = args[args.Length - 1];
        string root = null;
        for (int i = 1; i < args.Length - 2; i++)
        {
            if (args[i].Equals("/r", StringComparison.OrdinalIgnoreCase))
            {
                root = args[++i];
            }
        }

        string caFile = Environment.GetEnvironmentVariable("SIGNTOOL_CAFILE") ?? "/etc/ssl/certs/ca-certificates.crt";
        var osslsigncode = new ProcessStartInfo("osslsigncode", string.Format("verify -in {0} -CAfile {1}", Quote(file), Quote(caFile)))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        string report;
        bool verified;
        using (Process p = Process.Start(osslsigncode))
        {
            p.ErrorDataReceived += (sender, e) => { };
            p.BeginErrorReadLine();
            report = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            verified = p.ExitCode == 0 && report.TrimEnd().EndsWith("Succeeded");
        }

        // The chain osslsigncode built, root first: one Subject, Issuer and notAfter per certificate.
        int chainStart = report.IndexOf("Signing certificate chain verified using:");
        var chain = new List<string[]>();
        if (chainStart >= 0)
        {
            foreach (Match m in Regex.Matches(report.Substring(chainStart),
                @"Subject: (.*)\r?\n\s*Issuer : (.*)\r?\n(?:.*\r?\n)*?\s*notAfter : (.*)"))
            {
                chain.Add(new[] { CommonName(m.Groups[1].Value), CommonName(m.Groups[2].Value), m.Groups[3].Value.Trim() });
            }
        }

        Console.WriteLine("Verifying: {0}", file);
        Console.WriteLine("Signing Certificate Chain:");
        string indent = "    ";
        foreach (string[] certificate in chain)
        {
            Console.WriteLine("{0}Issued to: {1}", indent, certificate[0]);
            Console.WriteLine("{0}Issued by: {1}", indent, certificate[1]);
            Console.WriteLine("{0}Expires:   {1}", indent, certificate[2]);
            indent += "    ";
        }

        if (verified && chain.Count > 0 && (root == null || chain[0][0].Contains(root)))
        {
            Console.WriteLine("Successfully verified: {0}", file);
            Console.WriteLine();
            Console.WriteLine("Number of files successfully Verified: 1");
            Console.WriteLine("Number of warnings: 0");
            Console.WriteLine("Number of errors: 0");
            return 0;
        }

        Console.Error.WriteLine(verified
            ? string.Format("SignTool Error: The signing certificate does not chain to a root named \"{0}\".", root)
            : string.Format("SignTool Error: osslsigncode could not verify the signature of {0}.", file));
        Console.WriteLine();
        Console.WriteLine("Number of errors: 1");
        return 1;
    }

    static string CommonName(string subject)
    {
        Match cn = Regex.Match(subject, @"/CN=(.*?)(?=/[A-Za-z]+=|$)");
        return cn.Success ? cn.Groups[1].Value.Trim() : subject.Trim();
    }

    static string Quote(string argument)
    {
        return "\"" + argument.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}
