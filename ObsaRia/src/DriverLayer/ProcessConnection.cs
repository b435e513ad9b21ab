/*
 * Supplies impersonating, privilege-enabled WMI connection options and the scope built from them
 * for a machine and a namespace path.
 */
using System.Management;

namespace DriverLayer
{
    /// <summary>
    /// Connection settings and scope for the WMI queries of DetectDeviceType.
    /// </summary>
    internal static class ProcessConnection
    {
        public static ConnectionOptions ProcessConnectionOptions()
        {
            ConnectionOptions options = new ConnectionOptions();
            options.Impersonation = ImpersonationLevel.Impersonate;
            options.Authentication = AuthenticationLevel.Default;
            options.EnablePrivileges = true;
            return options;
        }

        public static ManagementScope ConnectionScope(string machineName, ConnectionOptions options, string path)
        {
            // The path must bring its own leading backslash: machine "." with path \root\cimv2
            // gives \\.\root\cimv2.
            return new ManagementScope(@"\\" + machineName + path, options);
        }
    }
}
