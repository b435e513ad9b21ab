/*
 * Shows a dockable table of the connected softstarter's identification data: board serial numbers,
 * revisions and firmware versions. The constructor stores the device id, fills the grid through
 * PopulateGrid and subscribes to the static MainWindow.DeviceChangeEvent, so every device change
 * rebuilds the rows, as does any RefreshGrid call. PopulateGrid reads version data from
 * BLInterface.Instance.CommunicationMgr only while connected, then picks a row set by device id:
 * "PSE" gets a short list, and "PSTX" adds HMI board and Anybus rows. Closing is cancelled while
 * the Tag is "Online", and Dispose detaches the event handler.
 */
using System.Windows;
using System.Windows.Controls;
using SoftstarterBL;
using System.Globalization;
using System.ComponentModel;
using System;
using AvalonDock;

namespace SoftstarterServiceTool
{
    /// <summary>
    /// Interaction logic for InformationWindow.xaml
    /// </summary>
    public partial class InformationWindow : DockableContent,IDisposable
    {
        
        #region Non-Public Properties
        /// <summary>
        /// Set true by the only constructor and never cleared here, so OnlineWindow reads true for
        /// every instance.
        /// </summary>
        private bool bOnlineWindow;
        /// <summary>
        /// Guards Dispose so the event handler is removed only on the first call.
        /// </summary>
        private bool bDisposed = false;

        /// <summary>
        /// The device id passed to this panel's constructor.
        /// </summary>
        private string objDeviceStr;

        #endregion

       

        #region Public Properties

        //public flag to determine responsibilities of this window
        public bool OnlineWindow { get { return bOnlineWindow; } }
       
        /// <summary>
        /// Fixed text; the constructor sets Title to "Online", not to this value.
        /// </summary>
        public static string OnlineWindowTitle { get { return "Information"; } }

        #endregion

        #region Constructors & Destructors

        /// <summary>
        /// Order matters: InitializeComponent must run first because PopulateGrid and the header
        /// line use dgDeviceInfo and tbHeader. objDeviceStr must also be set before Initialize,
        /// since PopulateGrid chooses its rows from it.
        /// </summary>
        public InformationWindow(string deviceId)
        {
          
            InitializeComponent();
            objDeviceStr = deviceId;
            
            Initialize();
            bOnlineWindow = true;
            DockableStyle = global::AvalonDock.DockableStyle.All;
            // DockableContent_Closing checks this Tag value to refuse closing.
            this.Tag = "Online";
            this.HideOnClose = false;
            this.Title = "Online";
            tbHeader.Text = "Device Information - Online";
         

        }

        /// <summary>
        /// Fills the grid once, then hooks the static DeviceChangeEvent; being static, that event
        /// keeps a reference to this window until Dispose removes the handler.
        /// </summary>
        private void Initialize()
        {
            PopulateGrid();
            MainWindow.DeviceChangeEvent += new EventHandler<DeviceChangeEventArgs>(OnDeviceChange);
           
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Same work as a device change, but exceptions are not caught here, so they reach the
        /// caller.
        /// </summary>
        public void RefreshGrid()
        {
            PopulateGrid();
        }
        #endregion

        #region Private helper methods

        /// <summary>
        /// Builds all rows from scratch on each call. The locals start as string.Empty, so when
        /// disconnected or CommunicationMgr is null the PSE and PSTX rows still appear, only with
        /// empty values. Any device id other than "PSE" or "PSTX" leaves the grid cleared and
        /// empty.
        /// </summary>
        private void PopulateGrid()
        {
           
            string strProduct = string.Empty;
            string strVersion = string.Empty;
            string communicationInterfaceVersion = string.Empty;
            string bootVersion = string.Empty;
            string mb_serial_no = string.Empty;
            string mb_revison = string.Empty;
            string sb_version = string.Empty;
            string sb_bootVersion = string.Empty;
            string sb_serial_no = string.Empty;
            string sb_revison = string.Empty;

            string anybusType = string.Empty;
            string anybussFWVersion = string.Empty;
            string anybusSerialNo = string.Empty;
            string anybusMac = string.Empty;

            // Reads the device only when connected. HMI and Anybus fields are read only for
            // "PSTX", the one branch that shows them.
            if (BLInterface.Instance.IsConnected && (BLInterface.Instance.CommunicationMgr != null))
            {

              
                // Only the communication interface version is formatted with
                // CultureInfo.InvariantCulture; the other values use their parameterless ToString.
                strVersion = BLInterface.Instance.CommunicationMgr.VersionInformation.ApplicationFirmwareVersion.ToString();
                communicationInterfaceVersion = BLInterface.Instance.CommunicationMgr.VersionInformation.CommunicationInterfaceVersion.ToString(CultureInfo.InvariantCulture);
                bootVersion = BLInterface.Instance.CommunicationMgr.VersionInformation.BootFirmwareVersion.ToString();
                mb_serial_no = BLInterface.Instance.CommunicationMgr.VersionInformation.MainBoardSerialNumber.ToString();
                mb_revison = BLInterface.Instance.CommunicationMgr.VersionInformation.MainBoardRevision.ToString();
                if (objDeviceStr=="PSTX")
                {
                    sb_version = BLInterface.Instance.CommunicationMgr.VersionInformation.HMIApplicationFirmwareVersion.ToString();
                    sb_bootVersion = BLInterface.Instance.CommunicationMgr.VersionInformation.HMIBootFirmwareVersion.ToString();
                    sb_serial_no = BLInterface.Instance.CommunicationMgr.VersionInformation.HMISerialNumber.ToString();
                    sb_revison = BLInterface.Instance.CommunicationMgr.VersionInformation.HMIRevision.ToString();
                    anybusType = BLInterface.Instance.CommunicationMgr.VersionInformation.AnybusType.ToString();
                    anybussFWVersion = BLInterface.Instance.CommunicationMgr.VersionInformation.AnybusFirmwareVersion.ToString();
                    anybusSerialNo = BLInterface.Instance.CommunicationMgr.VersionInformation.AnybusSerialNum.ToString();
                    anybusMac = BLInterface.Instance.CommunicationMgr.VersionInformation.AnybusMacAddress.ToString();
                }

                // The product text comes from StaticClass rather than from VersionInformation.
                strProduct = StaticClass.GetDeviceNameAndID();
            }     
                      
            // The column header is reset on every fill.
            dgDeviceInfo.Columns[0].Header = "DEVICE INFORMATION";

            // Clearing first keeps repeated calls (device change, RefreshGrid) from appending
            // duplicate rows.
            if (dgDeviceInfo.Items.Count > 0)
            {
                dgDeviceInfo.Items.Clear();
            }

            // PSE: six rows, all taken from the main board values and the product text.
            if (objDeviceStr=="PSE")
            {
                DeviceInformation DPV1_Product = new DeviceInformation();
                DPV1_Product.Name = "Softstarter Type";
                DPV1_Product.Value = strProduct;
                dgDeviceInfo.Items.Add(DPV1_Product);

                DeviceInformation DPV1_MBSerialNumber = new DeviceInformation();
                DPV1_MBSerialNumber.Name = "Softstarter Main Board Serial Number";
                DPV1_MBSerialNumber.Value = mb_serial_no;
                dgDeviceInfo.Items.Add(DPV1_MBSerialNumber);

                DeviceInformation DPV1_MBRevison = new DeviceInformation();
                DPV1_MBRevison.Name = "Softstarter Main Board Revision";
                DPV1_MBRevison.Value = mb_revison;
                dgDeviceInfo.Items.Add(DPV1_MBRevison);

                DeviceInformation DPV1_Boot = new DeviceInformation();
                DPV1_Boot.Name = "Softstarter Boot Firmware Version";
                DPV1_Boot.Value = bootVersion;
                dgDeviceInfo.Items.Add(DPV1_Boot);

                DeviceInformation DPV1_App = new DeviceInformation();
                DPV1_App.Name = "Softstarter Application Firmware Version";
                DPV1_App.Value = strVersion;
                dgDeviceInfo.Items.Add(DPV1_App);

                DeviceInformation DPV1_Comm = new DeviceInformation();
                DPV1_Comm.Name = "Softstarter Communication Interface Version";
                DPV1_Comm.Value = communicationInterfaceVersion;
                dgDeviceInfo.Items.Add(DPV1_Comm);
            }
            // PSTX: nine fixed rows for the control and HMI boards, then up to four Anybus rows.
            // For example, a responding module with a MAC gives 9 + 1 + 2 + 1 = 13 rows, while
            // "Not responding" gives 10.
            if (objDeviceStr=="PSTX")
            {
                DeviceInformation PStx_Device_Type = new DeviceInformation();

                PStx_Device_Type.Name = "Softstarter Type";
                PStx_Device_Type.Value = strProduct;
                dgDeviceInfo.Items.Add(PStx_Device_Type);

                DeviceInformation PStx_MBSerialNumber = new DeviceInformation();
                PStx_MBSerialNumber.Name = "Control Board Serial Number";
                PStx_MBSerialNumber.Value = mb_serial_no;
                dgDeviceInfo.Items.Add(PStx_MBSerialNumber);

                DeviceInformation PStx_MBRevison = new DeviceInformation();
                PStx_MBRevison.Name = "Control Board Revision";
                PStx_MBRevison.Value = mb_revison;
                dgDeviceInfo.Items.Add(PStx_MBRevison);

                DeviceInformation PStx_CBootVer = new DeviceInformation();
                PStx_CBootVer.Name = "Control Board Bootloader Version";
                PStx_CBootVer.Value = bootVersion;
                dgDeviceInfo.Items.Add(PStx_CBootVer);

                DeviceInformation PStx_CFWVer = new DeviceInformation();
                PStx_CFWVer.Name = "Control Board Firmware Version";
                PStx_CFWVer.Value = strVersion;
                dgDeviceInfo.Items.Add(PStx_CFWVer);

                DeviceInformation PStx_SBSerialNumber = new DeviceInformation();
                PStx_SBSerialNumber.Name = "HMI Board Serial Number";
                PStx_SBSerialNumber.Value = sb_serial_no;
                dgDeviceInfo.Items.Add(PStx_SBSerialNumber);

                DeviceInformation PStx_SBRevison = new DeviceInformation();
                PStx_SBRevison.Name = "HMI Board Revision";
                PStx_SBRevison.Value = sb_revison;
                dgDeviceInfo.Items.Add(PStx_SBRevison);

                DeviceInformation PStx_SBootVer = new DeviceInformation();
                PStx_SBootVer.Name = "HMI Board Bootloader Version";
                PStx_SBootVer.Value = sb_bootVersion;
                dgDeviceInfo.Items.Add(PStx_SBootVer);
             
                DeviceInformation PStx_SBFWVer = new DeviceInformation();
                PStx_SBFWVer.Name = "HMI Board Firmware Version";
                PStx_SBFWVer.Value = sb_version;
                dgDeviceInfo.Items.Add(PStx_SBFWVer);
                // The type row and everything after it are skipped when no type text was read, for
                // example when the device was not connected at fill time.
                if (anybusType != "")
                {
                DeviceInformation PStx_ABType = new DeviceInformation();
                PStx_ABType.Name = "Anybus module Type";
                PStx_ABType.Value = anybusType;
                dgDeviceInfo.Items.Add(PStx_ABType);
                    // When the module reports "Not responding", only its type row is shown;
                    // firmware, serial and MAC are left out.
                    if (anybusType != "Not responding") 
                    {
                        DeviceInformation PStx_ABFWVer = new DeviceInformation();
                        PStx_ABFWVer.Name = "Anybus module Firmware Version";
                        PStx_ABFWVer.Value = anybussFWVersion;
                        dgDeviceInfo.Items.Add(PStx_ABFWVer);

                        DeviceInformation PStx_ABSerialNumber = new DeviceInformation();
                        PStx_ABSerialNumber.Name = "Anybus module Serial Number";
                        PStx_ABSerialNumber.Value = anybusSerialNo;
                        dgDeviceInfo.Items.Add(PStx_ABSerialNumber);
                        // The MAC row is added only when MAC text was read.
                        if (anybusMac != "")
                        {
                            DeviceInformation PStx_ABMAC = new DeviceInformation();
                            PStx_ABMAC.Name = "Anybus module MAC Address";
                            PStx_ABMAC.Value = anybusMac;
                            dgDeviceInfo.Items.Add(PStx_ABMAC);
                        }  
                    }
                }
            }
        }

        #endregion
     
        #region Events Interaction
        /// <summary>
        /// Handler for MainWindow.DeviceChangeEvent. Failures while reading the device or
        /// rebuilding the grid are logged and swallowed, so they do not propagate to the code that
        /// raised the event.
        /// </summary>
        private void OnDeviceChange(object sender, DeviceChangeEventArgs e)
        {
            try
            {
                PopulateGrid();
            }
            catch (Exception ex)
            {
                Common.ErrorHandler.LogError(ex, false);
            }
        }

     
        #endregion

        /// <summary>
        /// Clears the selection when the grid loses focus, so no row stays highlighted; a
        /// SelectedIndex of -1 means no selection.
        /// </summary>
        private void dataGrid_LostFocus(object sender, RoutedEventArgs e)
        {
            DataGrid dg = (DataGrid)sender;
            if (dg.SelectedItem != null)
            {
                dg.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// Because the constructor tags this window "Online", a close request is cancelled unless
        /// the Tag has since been set to something else.
        /// </summary>
        private void DockableContent_Closing(object sender, CancelEventArgs e)
        {
            if ((string)this.Tag == "Online")
            {
                e.Cancel = true;
            }
        }

        #region dispose 
        /// <summary>
        /// This is the only place the static event subscription is removed, so callers should
        /// dispose the window when they are done with it.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this); // keep us out of the finalization queue

        }
        /// <summary>
        /// Unsubscribes only on the first call; repeated calls do nothing further.
        /// </summary>
        private void Dispose(bool disposing)
        {

            if (!this.bDisposed)
            {
                MainWindow.DeviceChangeEvent -= OnDeviceChange;
            }
            bDisposed = true;

        
        }

        #endregion


    }
}
