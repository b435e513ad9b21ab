using System;
using System.Windows;
using Common;
using DriverLayer;
using SoftstarterBL;

namespace SoftstarterServiceTool
{
    /// <summary>
    /// The start: logging, the device configuration, the family of the unit to work with, its
    /// connection and then the main window.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The parameter groups of the parameter window (DeviceConfig.xml beside the program).
        /// </summary>
        public static ConfigHelper DeviceConfigHelper { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Logger.SetPath(StaticClass.GetApplicationDataPath());
            Logger.Start();
            DeviceConfigHelper = new ConfigHelper(ConfigHelper.Deserialize(AppDomain.CurrentDomain.BaseDirectory + "DeviceConfig.xml"));

            // With both families connected, or none, the user chooses; the dialog must not end the
            // program when it closes.
            string family = DetectDeviceType.GetDeviceType();
            if (family != "PSE" && family != "PSTX")
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                ChooseStartupMode chooseStartupMode = new ChooseStartupMode();
                chooseStartupMode.labelChooseFocus.Content = "Choose the softstarter to work with: the left image for a PSE, the right one for a PSTX.";
                family = chooseStartupMode.ShowDialog() == true ? "PSE" : "PSTX";
                ShutdownMode = ShutdownMode.OnMainWindowClose;
            }

            BLInterface.DeviceInUse = family;
            BLInterface.Instance.Connect(family);
            MainWindow = new MainWindow();
            MainWindow.Show();
        }
    }
}
