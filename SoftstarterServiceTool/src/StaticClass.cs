using System;
using System.IO;
using System.Reflection;
using System.Windows;
using ObsaRia;
using SoftstarterBL;

namespace SoftstarterServiceTool
{
    /// <summary>
    /// State that the screens share. It holds no field of a WPF type, so the classes that read it
    /// (ParameterUIObject) also load where WPF does not.
    /// </summary>
    public static class StaticClass
    {
        /// <summary>
        /// True while the unit in use is connected.
        /// </summary>
        public static bool DeviceOnlineFlag
        {
            get { return BLInterface.Instance.IsConnected; }
        }

        public static bool FirmwareUpdateInProgressFlag { get; set; }

        public static bool BeginInBootMode { get; set; }

        public static string AssemblyVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        public static MainWindow ContainerWindow
        {
            get { return (MainWindow)Application.Current.MainWindow; }
        }

        /// <summary>
        /// The family and the ID parameter of the connected unit, e.g. "PSTX30"; empty while no
        /// unit is connected or it has no ID parameter.
        /// </summary>
        public static string GetDeviceNameAndID()
        {
            Parameter id = BLInterface.Instance.IsConnected ? BLInterface.Instance.ParameterMgr.GetParameter("ID") : null;
            return id == null ? string.Empty : BLInterface.DeviceInUse + id.Value;
        }

        /// <summary>
        /// The program's own folder in the user's application data, made if missing; ends in a
        /// separator, as callers append file names to it.
        /// </summary>
        public static string GetApplicationDataPath()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoftstarterServiceTool") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
