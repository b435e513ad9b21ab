using System;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using AvalonDock;
using Common;
using DriverLayer;
using Microsoft.Win32;
using SoftstarterBL;

namespace SoftstarterServiceTool
{
    /// <summary>
    /// The main window: the panes of the family in use in documentPane, the menu commands that the
    /// panes offer, and the unit's arrival and removal (WM_DEVICECHANGE) joined to the business
    /// layer's Connect and Disconnect and told to the panes through DeviceChangeEvent.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Raised on the UI thread when the unit in use has been connected (Online) or removed.
        /// </summary>
        public static event EventHandler<DeviceChangeEventArgs> DeviceChangeEvent;

        /// <summary>
        /// Set when a PSE arrives as its boot loader, or with its application.
        /// </summary>
        public static readonly AutoResetEvent BootDriverLoaded = new AutoResetEvent(false);
        public static readonly AutoResetEvent ApplicationDriverLoaded = new AutoResetEvent(false);

        private ParameterWindow parameterWindow;
        private InformationWindow informationWindow;
        private EventlogWindowPSTX eventlogWindow;
        private bool bNotifying;

        public MainWindow()
        {
            InitializeComponent();
            // The online parameter window comes first: offline ones use the style sheet it sets.
            parameterWindow = new ParameterWindow(BLInterface.DeviceInUse);
            informationWindow = new InformationWindow(BLInterface.DeviceInUse);
            documentPane.Items.Add(parameterWindow);
            documentPane.Items.Add(informationWindow);
            if (BLInterface.DeviceInUse == "PSTX")
            {
                eventlogWindow = new EventlogWindowPSTX();
                documentPane.Items.Add(eventlogWindow);
            }
            else
            {
                menuEventlog.Visibility = Visibility.Collapsed;
                menuTroubleshooting.Visibility = Visibility.Collapsed;
            }

            documentPane.SelectedIndex = 0;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(WndProc);
            NotifyDeviceStatus();
        }

        /// <summary>
        /// Once a unit is connected, asks its protocol to send this window the USB notices (a
        /// PSE's; the ports of a PSTX are told to every window).
        /// </summary>
        private void NotifyDeviceStatus()
        {
            if (!bNotifying && BLInterface.Instance.IsConnected)
            {
                bNotifying = BLInterface.Instance.CommunicationMgr.NotifyDeviceStatus(new WindowInteropHelper(this).Handle);
            }
        }

        /// <summary>
        /// A removal of the unit in use disconnects it. While it is not connected, any other notice
        /// (an arrival, changed device nodes) is a try to connect, which also tells a PSE that
        /// arrived as its boot loader; not while the PSTX wizard works on the unit's port itself.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == (int)USBDeviceChangeEvents.WM_DEVICECHANGE)
            {
                if (wParam.ToInt32() == (int)USBDeviceChangeEvents.DBT_DEVICEREMOVECOMPLETE)
                {
                    if (BLInterface.Instance.IsConnected && (DetectDeviceType.DeviceIsSoftstarter(lParam) || "COM" + DetectDeviceType.GetCOMDevice(lParam) == BLInterface.Instance.DeviceComunicationHandle))
                    {
                        BLInterface.Instance.Disconnect();
                        DeviceChangeEvent?.Invoke(this, new DeviceChangeEventArgs(false));
                    }
                }
                else if (!BLInterface.Instance.IsConnected && !(StaticClass.FirmwareUpdateInProgressFlag && BLInterface.DeviceInUse == "PSTX"))
                {
                    bool online = BLInterface.Instance.Connect(BLInterface.DeviceInUse);
                    if (BLInterface.Instance.IsInBootMode)
                    {
                        BootDriverLoaded.Set();
                    }

                    if (online)
                    {
                        ApplicationDriverLoaded.Set();
                        NotifyDeviceStatus();
                        DeviceChangeEvent?.Invoke(this, new DeviceChangeEventArgs(true));
                    }
                }
            }

            return IntPtr.Zero;
        }

        private void AddPane(DockableContent pane)
        {
            documentPane.SelectedIndex = documentPane.Items.Add(pane);
        }

        /// <summary>
        /// Answers the wizards' and the troubleshooting form's requests for a parameter backup.
        /// </summary>
        private void SaveParameters(object sender, SaveToFileEventArgs e)
        {
            e.SaveSuccess = parameterWindow.Save(e.FilePath);
        }

        private void SaveEventlog(object sender, SaveToFileEventArgs e)
        {
            e.SaveSuccess = eventlogWindow.Save(e.FilePath);
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog { InitialDirectory = Properties.Settings.Default.DefaultFilesSavePath, Filter = "Softstarter Parameter Files (*.xml)|*.xml" };
            try
            {
                if (dialog.ShowDialog() == true)
                {
                    AddPane(new ParameterWindow(dialog.FileName, BLInterface.DeviceInUse));
                }
            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex, false);
                MessageBox.Show("Opening the parameter file \"" + dialog.FileName + "\" failed", Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Saves the selected parameter window, or the selected troubleshooting form as a draft.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            (documentPane.SelectedItem as ParameterWindow)?.Save();
            (documentPane.SelectedItem as ITroubleShootWindow)?.Save();
        }

        private void SaveAs_Click(object sender, RoutedEventArgs e)
        {
            (documentPane.SelectedItem as ParameterWindow)?.SaveAs();
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            (documentPane.SelectedItem as ParameterWindow)?.Print();
        }

        /// <summary>
        /// Downloads the selected parameter file to the connected unit.
        /// </summary>
        private void Download_Click(object sender, RoutedEventArgs e)
        {
            ParameterWindow window = documentPane.SelectedItem as ParameterWindow;
            if (window != null && !window.OnlineWindow && StaticClass.DeviceOnlineFlag)
            {
                window.DownloadParameters();
            }
        }

        /// <summary>
        /// Closes the selected pane unless it refuses (the online panes do).
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DockableContent pane = documentPane.SelectedItem as DockableContent;
            if (pane != null && pane.Close())
            {
                (pane as IDisposable)?.Dispose();
            }
        }

        private void EventlogSave_Click(object sender, RoutedEventArgs e)
        {
            eventlogWindow.Save();
        }

        private void EventlogClear_Click(object sender, RoutedEventArgs e)
        {
            eventlogWindow.Clear();
        }

        private void Troubleshooting_Click(object sender, RoutedEventArgs e)
        {
            TroubleShootWindowPSTX window = new TroubleShootWindowPSTX();
            window.ParametersBackupEvent += SaveParameters;
            window.EventlogBackupEvent += SaveEventlog;
            AddPane(window);
        }

        /// <summary>
        /// Runs the firmware upgrade wizard of the family in use; it backs the parameters up
        /// through the online parameter window.
        /// </summary>
        private void FirmwareUpgrade_Click(object sender, RoutedEventArgs e)
        {
            if (BLInterface.Instance.CommunicationMgr == null)
            {
                MessageBox.Show("No softstarter is connected.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            Window wizard = BLInterface.DeviceInUse == "PSTX" ? new FirmwareUpgradeWizardPSTX(informationWindow) : (Window)new FirmwareUpgradeWizard();
            ((IFirmwareUpgradeWizard)wizard).ParametersBackupEvent += SaveParameters;
            wizard.Owner = this;
            wizard.ShowDialog();
            DeviceChangeEvent?.Invoke(this, new DeviceChangeEventArgs(BLInterface.Instance.IsConnected));
            ((IDisposable)wizard).Dispose();
        }
    }
}
