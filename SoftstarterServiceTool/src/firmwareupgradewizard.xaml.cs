using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Common;
using DRAVEVIO.NordeNo.ProgLib;
using DRAVEVIO.NordeNo.PseHidDevices;
using SoftstarterBL;
using SoftstarterServiceTool.Controls;
using SoftstarterServiceTool.ViewModel;
using Microsoft.Win32;

namespace SoftstarterServiceTool
{
    /// <summary>
    /// This wizard helps the user upgrade the firmware on the SDLR
    /// </summary>
    public partial class FirmwareUpgradeWizard : Window, IFirmwareUpgradeWizard, IDisposable
    {
        #region private member variables

        /// <summary>
        /// Background worker thread that downloads the file to the SDLR
        /// </summary>
        BackgroundWorker bkWorkerThread = null;

        /// <summary>
        /// Source file path containing the firmware to be downloaded
        /// to the SDLR
        /// </summary>
        string strFirmwareFilePath = null;

        /// <summary>
        /// Event to be raised when the device parameters are to be backed up
        /// </summary>
        public event EventHandler<SaveToFileEventArgs> ParametersBackupEvent;

        /// <summary>
        /// Holds the path of a temporary folder that is deleted on dispose
        /// </summary>
        string tempFolderPath = null;

        /// <summary>
        /// variable to know whether dispose has been called or not
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// holds the device parameters backup file
        /// </summary>
        string strParametersBackupPath;

        /// <summary>
        /// Enumeration which would define the firmware upgrade error states
        /// </summary>
        private enum FirmwareUpgradeErrorStates
        {
            /// <summary>
            /// The values are single bits so they can be combined with |= and tested with &amp;.
            /// UserAborted is always assigned on its own, replacing any other bits.
            /// </summary>
            None = 0x0,
            UserAborted = 0x1,
            BackupParameters = 0x2,
            FirmwareUpgradeFailure = 0x4,
        }

        /// <summary>
        /// Holds the string representation of the erorrs while try to restore and download the firmware
        /// </summary>
        StringBuilder strErrorMessage = new StringBuilder();

        /// <summary>
        /// Enum denoting the error that last occured
        /// </summary>
        private FirmwareUpgradeErrorStates nErrorOccuredStates;

        /// <summary>
        /// Event to signal when the device has been reconnected after the firmware upgrade
        /// </summary>
        AutoResetEvent areDeviceReconnected = new AutoResetEvent(false);

        #endregion private member variables

        /// <summary>
        /// The source is static, so every wizard instance shares one token for verification and
        /// download.
        /// </summary>
        private static System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource();

        /// <summary>
        /// Constructor
        /// </summary>
        public FirmwareUpgradeWizard()
        {
            InitializeComponent();

            // WorkerReportsProgress must be true before ReportProgress is called, or
            // ReportProgress throws InvalidOperationException. The handlers are attached before
            // RunWorkerAsync can run.
            bkWorkerThread = new BackgroundWorker();
            bkWorkerThread.WorkerReportsProgress = true;

            bkWorkerThread.DoWork += new DoWorkEventHandler(bkWorkerThread_DoWork);
            bkWorkerThread.ProgressChanged += new ProgressChangedEventHandler(bkWorkerThread_ProgressChanged);
            bkWorkerThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bkWorkerThread_RunWorkerCompleted);

            // setting the default selection to the first page
            m_Wizard.SelectedIndex = 0;
            //setting the can next property of the first page to true
            ((WizardPage)m_Wizard.SelectedItem).CanNext = true;
            //setting the ShowFinish property of the wizard page to false
            ((WizardPage)m_Wizard.SelectedItem).ShowFinish = Visibility.Collapsed;

            // add an event handler to know when the device gets unplugged
            MainWindow.DeviceChangeEvent += new EventHandler<DeviceChangeEventArgs>(OnDeviceChange);

            // The welcome text is set in code rather than in the markup.
            txtWelcomeMsg.Text = "This wizard helps you upgrade the firmware on the connected PSE Softstarter.\n\nYou should only use this wizard if you are an advanced user or you have been directed here by technical support.";
        }

        #region wizard events

        /// <summary>
        /// Event to be called when the Finished button is clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Wizard_OnFinishClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Event to be called when the Cancel button is clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Wizard_OnCancelClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Event to be called when the wizard page selection changes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void m_Wizard_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //Welcome page
            if (m_Wizard.SelectedIndex == 1)
            {
                #region fill in the previous firmware upgrade page
                lblReadyForFirmwareUpgrade.Text = string.Format("During Firmware Upgrade, the device parameters are stored to below specified directory for allowing user to restore the parameters after upgrade complete.", CultureInfo.InvariantCulture);

                // Default generated file name.
                GenerateFileName();

                // This shows the generated default. The browse button can replace it with any path
                // the user picks.
                txtparameterBackupPath.Text = strParametersBackupPath;

                ((WizardPage)m_Wizard.SelectedItem).CanNext = true;
                ((WizardPage)m_Wizard.SelectedItem).CanPrevious = true;
                ((WizardPage)m_Wizard.SelectedItem).CanCancel = true;
                ((WizardPage)m_Wizard.SelectedItem).CanFinish = false;
                ((WizardPage)m_Wizard.SelectedItem).ShowFinish = Visibility.Collapsed;
                #endregion fill in the previous firmware upgrade page
            }
            else if (m_Wizard.SelectedIndex == 2)
            {
                ((WizardPage)m_Wizard.SelectedItem).CanNext = false;
                ((WizardPage)m_Wizard.SelectedItem).CanPrevious = false;
                ((WizardPage)m_Wizard.SelectedItem).CanCancel = false;
                ((WizardPage)m_Wizard.SelectedItem).CanFinish = false;
                ((WizardPage)m_Wizard.SelectedItem).ShowFinish = Visibility.Collapsed;
            }
            else if (m_Wizard.SelectedIndex == 3) // Completion Page
            {
                ((WizardPage)m_Wizard.SelectedItem).CanNext = false;
                ((WizardPage)m_Wizard.SelectedItem).CanPrevious = false;
                ((WizardPage)m_Wizard.SelectedItem).CanCancel = false;
                ((WizardPage)m_Wizard.SelectedItem).CanFinish = true;
                ((WizardPage)m_Wizard.SelectedItem).ShowCancel = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Event to be called when the next button is clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void m_Wizard_NextClick(object sender, RoutedEventArgs e)
        {
            if (m_Wizard.SelectedItem == null)
                return;

            // Moving on to the next page by default... 
            // therefore preserving the current selection
            ((WizardPage)m_Wizard.SelectedItem).NextStepSize = 1;

            // Each rejected check sets NextStepSize to 0 before returning, which keeps the wizard
            // on the welcome page.
            if (m_Wizard.SelectedIndex == 0)
            {
                if (string.IsNullOrEmpty(txtFirmwareFile.Text))
                {
                    MessageBox.Show("Please select the firmware file to download.", "Firmware Upgrade", MessageBoxButton.OK, MessageBoxImage.Asterisk);                     
                    ((WizardPage)m_Wizard.SelectedItem).NextStepSize = 0;
                    return;
                }

                // GetExtension returns an empty string for a name without an extension. Equals
                // compares ordinally and is case-sensitive, so ".CAB" is rejected here.
                string extn = Path.GetExtension(txtFirmwareFile.Text);
                if (!extn.Equals(".cab"))
                {
                    MessageBox.Show("Please select the valid firmware file with extension \".cab\" to download.", "Firmware Upgrade", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    ((WizardPage)m_Wizard.SelectedItem).NextStepSize = 0;
                    return;
                }

                if (!File.Exists(txtFirmwareFile.Text))
                {
                    MessageBox.Show("File specified does not exist. Please select the valid firmware binary file.", "Firmware Upgrade",
                                    MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    ((WizardPage)m_Wizard.SelectedItem).NextStepSize = 0;
                    return;
                }

                if (extn.Equals(".cab"))
                {
                    // Verify the signature on the CAB file.
                    if (Result.SUCCESS != VerifyCabFile(txtFirmwareFile.Text, false))
                    {
                        Logger.WriteMessage(Common.LogType.Error, "CAB file has an invalid signature.");
                        MessageBox.Show("CAB file has an invalid signature.", "Firmware Upgrade", MessageBoxButton.OK, MessageBoxImage.Error);
                        ((WizardPage)m_Wizard.SelectedItem).NextStepSize = 0;
                        return;
                    }
                    else
                    {
                        Logger.WriteMessage(Common.LogType.Info, "CAB file verified.");
                    }
                    // The path is stored only after the signature check passes. Page 1 refuses to
                    // go on while it is null or empty.
                    strFirmwareFilePath = txtFirmwareFile.Text;
                }
                else
                {
                    strFirmwareFilePath = txtFirmwareFile.Text;
                }
            }
            else if (m_Wizard.SelectedIndex == 1)
            {
                #region previous firmware upgrade page
                if ((string.IsNullOrEmpty(strFirmwareFilePath)))
                {
                    ((WizardPage)m_Wizard.SelectedItem).NextStepSize = 0;
                    return;
                }

                // In boot mode no backup is attempted. The state is marked as a backup failure,
                // which leads to the continue-anyway prompt below.
                if (BLInterface.Instance.IsInBootMode == false)
                    BackupParameters();                
                else
                    nErrorOccuredStates = FirmwareUpgradeErrorStates.BackupParameters;

                if (Convert.ToBoolean(nErrorOccuredStates & FirmwareUpgradeErrorStates.BackupParameters))
                {
                    // This runs on the UI thread, so Invoke runs the message box synchronously and
                    // returns the user's answer.
                    if (this.Dispatcher.Invoke(
                        new Func<MessageBoxResult>(() => {
                            return MessageBox.Show(this,
                                "Failed to back up the parameters and hence the parameter settings cannot be restored.\n\nDo you anyway want to continue firmware upgrade?",
                                "FirmwareUpgrade", MessageBoxButton.YesNo, MessageBoxImage.Question); }))
                        != MessageBoxResult.Yes)
                    {
                        // Assigning rather than OR-ing drops the BackupParameters bit, so the
                        // state reads as a plain abort.
                        nErrorOccuredStates = FirmwareUpgradeErrorStates.UserAborted;
                        strErrorMessage.Append("Firmware Upgrade aborted.");
                        this.Close();
                        return;
                    }
                }
                // This returns at once. The outcome arrives later in
                // bkWorkerThread_RunWorkerCompleted on the UI thread.
                BeginDownloadFirmware();
                #endregion previous firmware upgrade page
            }
        }

        /// <summary>
        /// Event to be called when the Previous button is clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void m_Wizard_PreviousClick(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Automatically generate the name of the parameters file to which the parameters
        /// are to be backed up to.
        /// The name of the file is of the form "{Device name} {Device Id} Parameters {ddMMMyyyy}.xml"
        /// </summary>
        private void GenerateFileName()
        {
            string fileNameSuffix = string.Empty;

            // The base name is "{device name and id} Parameters {ddMMMyyyy}", or "PSE Parameters
            // {ddMMMyyyy}" when no device name is available. The month abbreviation follows the
            // current culture.
            if (StaticClass.GetDeviceNameAndID() != string.Empty)
                fileNameSuffix =  StaticClass.GetDeviceNameAndID() + " Parameters "+ System.DateTime.Now.ToLocalTime().ToString("ddMMMyyyy", CultureInfo.CurrentCulture); 
            else            
                fileNameSuffix = "PSE Parameters " + System.DateTime.Now.ToLocalTime().ToString("ddMMMyyyy", CultureInfo.CurrentCulture);
            
            // The data path is concatenated without a separator, so GetApplicationDataPath must
            // return a path ending in one.
            strParametersBackupPath = StaticClass.GetApplicationDataPath() + fileNameSuffix + ".xml"; 

            // A suffix is added only when the plain name is taken. Any file whose full path
            // contains the base name counts, but only names that split on '-' into exactly two
            // parts contribute a number.
            if (File.Exists(strParametersBackupPath))
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(StaticClass.GetApplicationDataPath());
                FileInfo[] fileInfo = directoryInfo.GetFiles();
                int fileIndex = 0;
                foreach (FileInfo file in fileInfo)
                {
                    if (file.FullName.Contains(fileNameSuffix))
                    {
                        string[] fileNameArry = Path.GetFileNameWithoutExtension(file.FullName).Split('-');
                        if (fileNameArry.Length == 2)
                        {
                            int fileTemp = Convert.ToInt32(fileNameArry[1], CultureInfo.InvariantCulture);
                            if (fileTemp > fileIndex)
                                fileIndex = fileTemp;
                        }
                    }
                }

                // For example, with "X-1.xml" and "X-3.xml" present the next name is "X-4.xml". If
                // only "X.xml" exists, it is "X-1.xml". Gaps in the numbering are never filled.
                if (fileIndex == 0)
                    fileNameSuffix = fileNameSuffix + "-1";
                else
                {
                    fileIndex = fileIndex + 1;
                    fileNameSuffix = fileNameSuffix + "-" + fileIndex.ToString(CultureInfo.InvariantCulture);
                }

                strParametersBackupPath = StaticClass.GetApplicationDataPath() + fileNameSuffix + ".xml"; 
            }
        }
        #endregion wizard events

        #region firmware download

        /// <summary>
        /// Starts the firmware upgrade process:
        /// - display the progress bar
        /// - Initiates the firmware upgrade process on the background worker, which shows the progress
        /// </summary>
        private void BeginDownloadFirmware()
        {
            // RunWorkerAsync throws InvalidOperationException if the worker is already busy. The
            // catch lowers the shared in-progress flags so the rest of the application does not
            // stay in firmware mode.
            try
            {
                //Proper log for the start of the process
                Logger.WriteMessage("Begin Firmware Download.");

                //Show the progress bar
                prbFWProgress.Visibility = Visibility.Visible;
                lblUSBCableUnplugWarning.Content = "Warning: DO NOT unplug usb cable connection to the Softstarter.";

                //Begin the worker thread that actually performs the download process
                bkWorkerThread.RunWorkerAsync();
            }
            catch (Exception e)
            {
                StaticClass.FirmwareUpdateInProgressFlag = false;
                BLInterface.Instance.FirmwareInProgress = false;
                MainWindow.BootDriverLoaded.Reset();
                StaticClass.BeginInBootMode = false;
                ErrorHandler.LogError(e);
            }
        }

        /// <summary>
        /// Backup the parameters
        /// </summary>
        private void BackupParameters()
        {
            lblProgressState.Content = "Backup Parameters";
            // The state starts as a failure and is cleared only when a subscriber reports
            // SaveSuccess. If nobody is subscribed, the backup counts as failed.
            nErrorOccuredStates = FirmwareUpgradeErrorStates.BackupParameters;
            
            if (ParametersBackupEvent != null)
            {
                SaveToFileEventArgs evntArgs = new SaveToFileEventArgs(strParametersBackupPath);
                ParametersBackupEvent(this, evntArgs);

                if (evntArgs.SaveSuccess)
                    nErrorOccuredStates = FirmwareUpgradeErrorStates.None;
            }

            BitmapImage image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri("Images\\Check.png", UriKind.Relative);
            image.EndInit();
            imgBackupParStatus.Source = image;

            // The worker is not running yet, so this sets the bar to 2 directly, the lowest value
            // OnDownloadProgressUpdate later reports.
            bkWorkerThread.ReportProgress(2);
        }

        /// <summary>
        /// Main worker thread function that begins the firmware upgrade process
        /// </summary>
        /// <param name="worker">Reference to the background worker</param>
        /// <param name="e">Event object to access the background worker results</param>
        /// <returns>Always false; the outcome is kept in the error states and the error message</returns>
        private bool DownloadFirmware(BackgroundWorker worker, DoWorkEventArgs e)
        {
            // Whether the backup succeeded is read before the download adds its own failure bit to
            // the same state.
            bool isBackupParametersSuccess = !Convert.ToBoolean(nErrorOccuredStates & FirmwareUpgradeErrorStates.BackupParameters);

            // The in-progress flags are raised, and both driver events are reset, before any
            // waiting starts. This stops a signal from an earlier connection from being taken as
            // the reload caused by this upgrade.
            StaticClass.FirmwareUpdateInProgressFlag = true;
            BLInterface.Instance.FirmwareInProgress = true;
            MainWindow.BootDriverLoaded.Reset();
            MainWindow.ApplicationDriverLoaded.Reset();

            this.Dispatcher.Invoke(new Action(() =>
            {
                lblProgressState.Content = "Waiting for the driver to load...";
            }));

            if (BLInterface.Instance.IsInBootMode) // True if softstarter is connected in bootloader (also called as program) mode
            {
                MessageBox.Show("Please remove and reconnect your PSE USB cable.", "Firmware Upgrade", MessageBoxButton.OK, MessageBoxImage.Asterisk);

                bool bootDriverLoaded = false;
                bool applicationDriverLoaded = false;
                int timeout = 60; // 60 second timeout.

                // Each pass waits up to 500 ms on each event, so 60 passes allow about 60 s in
                // all. The post-decrement gives exactly 60 passes. The loop stops as soon as
                // either driver signals.
                while ((bootDriverLoaded == false) && (applicationDriverLoaded == false) && (timeout-- > 0))
                {
                    if (MainWindow.BootDriverLoaded.WaitOne(500))
                        bootDriverLoaded = true;
                    if (MainWindow.ApplicationDriverLoaded.WaitOne(500))
                        applicationDriverLoaded = true;
                }

                if ((bootDriverLoaded == false) && (applicationDriverLoaded == false))
                {
                    Logger.WriteMessage("Timed out while waiting for the driver to load in Windows.");
                    strErrorMessage.Append("Timed out while waiting for the driver to load in Windows.");
                    nErrorOccuredStates |= FirmwareUpgradeErrorStates.FirmwareUpgradeFailure;
                    StaticClass.FirmwareUpdateInProgressFlag = false;
                    BLInterface.Instance.FirmwareInProgress = false;
                    return false;
                }

                // Only the application driver appeared, so the back end gets 5 s before the
                // download starts.
                if (applicationDriverLoaded == true)
                {
                    // Make sure the back end has enough time to ready itself for the action.
                    Thread.Sleep(5000);
                }
            }

            if (BLInterface.Instance.IsInBootMode == false)  // True if softstarter is connected in hid mode
            {
                // InitiateFirmwareUpdate asks the device in HID mode to restart into boot mode.
                // The wait below covers the boot driver loading for that restart.
                if (ResultCodeType.OK != BLInterface.Instance.CommunicationMgr.InitiateFirmwareUpdate())
                {
                    MessageBox.Show("Softstarter is not in a state to start the firmware upgrade!", "Firmware Upgrade", MessageBoxButton.OK, MessageBoxImage.Error);
                    nErrorOccuredStates |= FirmwareUpgradeErrorStates.FirmwareUpgradeFailure;
                    StaticClass.FirmwareUpdateInProgressFlag = false;
                    BLInterface.Instance.FirmwareInProgress = false;
                    return false;
                }

                // Wait for the driver to load in boot mode.
                if (!MainWindow.BootDriverLoaded.WaitOne(30 * 1000))
                {
                    Logger.WriteMessage("Timed out while waiting for the driver to load in Windows.");
                    strErrorMessage.Append("Timed out while waiting for the driver to load in Windows.");
                }
            }
            
            // So the artifical hid device object is not blocked by the real device we wait.
            System.Threading.Thread.Sleep(2000);
            Logger.WriteMessage("Done waiting for the driver to load in Windows.");

            bool bActionResult = false;
            ProgrammerPse objProgramPse = new ProgrammerPse();

            PseHidDevice deviceHid = new PseHidDevice(BLInterface.Instance.DeviceComunicationHandle);
            deviceHid.Open();

            // This is built on the worker thread, which has no SynchronizationContext, so the
            // callback runs on a thread-pool thread. It reaches the UI only through
            // ReportProgress, which marshals to the UI thread. Zero values are dropped.
            var progress = new Progress<DRAVEVIO.NordeNo.ProgLib.ProgressInfo>(info =>
            {
                if (info.Value > 0)
                {
                    OnDownloadProgressUpdate(info.Value);
                }
            });


            this.Dispatcher.Invoke(new Action(() =>
            {
                lblProgressState.Content = "Downloading Firmware";

                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri("Images\\NavRightGreen.png", UriKind.Relative);
                image.EndInit();
                imgDownloadFWStatus.Source = image;
            }));

            // The reset clears any earlier signal, so the wait below counts only an
            // application-mode reconnection that happens after the download.
            MainWindow.ApplicationDriverLoaded.Reset();
            var result = objProgramPse.DownloadFile(deviceHid, strFirmwareFilePath, progress, cts.Token);

            // If the device does not come back in application mode within 10 s, the outcome counts
            // as aborted even when DownloadFile reported success.
            if (!MainWindow.ApplicationDriverLoaded.WaitOne(10 * 1000))
            {
                result = ProgrammerPse.ResultCodeType.ACTION_CANCELLED;
            }
            MainWindow.ApplicationDriverLoaded.Reset();

            this.Dispatcher.Invoke(new Action(() =>
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri("Images\\Check.png", UriKind.Relative);
                image.EndInit();
                imgDownloadFWStatus.Source = image;
            }));

            // The flags are cleared before the result is checked, so a failed download also leaves
            // firmware mode.
            StaticClass.FirmwareUpdateInProgressFlag = false;
            BLInterface.Instance.FirmwareInProgress = false;

            if (result != ProgrammerPse.ResultCodeType.OK)
            {
                // The failure bit is OR-ed in, so a backup failure recorded earlier is kept
                // alongside it.
                nErrorOccuredStates |= FirmwareUpgradeErrorStates.FirmwareUpgradeFailure;
                return false;
            }

            // A restore is offered only when the backup file was written. Otherwise the summary
            // only warns that the parameters are unset.
            if (isBackupParametersSuccess)
            {
                if (this.Dispatcher.Invoke(
                    new Func<MessageBoxResult>(() => {
                        return MessageBox.Show(this,
                            "Do you want to restore parameters?",
                            "Firmware Upgrade", MessageBoxButton.YesNo, MessageBoxImage.Question); }))
                    == MessageBoxResult.Yes)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        lblProgressState.Content = "Restore Parameters";
                        BitmapImage image = new BitmapImage();
                        image.BeginInit();
                        image.UriSource = new Uri("Images\\NavRightGreen.png", UriKind.Relative);
                        image.EndInit();
                        imgRestoreParStatus.Source = image;
                        
                    }));
                    // The event is an AutoResetEvent, so any online notice since the last wait
                    // (including one raised while the device restarted during the download) stays
                    // signalled until this wait consumes it, and the wait can then return at once.
                    if (!areDeviceReconnected.WaitOne(10 * 1000))
                    {
                        strErrorMessage.Append("Failed to restore parameters after firmware download complete.\n");
                        return false;
                    }

                    RestoreParameters();

                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        BitmapImage image = new BitmapImage();
                        image.BeginInit();
                        image.UriSource = new Uri("Images\\Check.png", UriKind.Relative);
                        image.EndInit();
                        imgRestoreParStatus.Source = image;
                    }));
                }
                else
                {
                    strErrorMessage.Append("Parameters were not restored. Please verify or set them manually.\n\n");
                }
            }
            else
            {
                strErrorMessage.Append("Firmware is upgraded successfully, but parameters were not backed up and restored.\n");
                strErrorMessage.Append("Set the parameters to desired values before using the Softstarter.");
            }

            // Only the paths that reach this point fill the bar to 100. The early returns leave it
            // at its last value.
            worker.ReportProgress(100);

            return bActionResult;
        }

        /// <summary>
        /// Restore firmware device parameters
        /// </summary>
        void RestoreParameters()
        {
            // The using block disposes the collection after the restore, whichever branch returns.
            using (ParameterUIObjectsCollection parametersList = new ParameterUIObjectsCollection(strParametersBackupPath))
            {
                if (parametersList == null)
                {
                    strErrorMessage.Append("Firmware is upgraded successfully, but parameters could not be restored due to an unknown error.\n");
                    strErrorMessage.Append("\nSet the parameters to desired values before using the Softstarter.");
                    return;
                }

                if (parametersList.DownloadParameters() != ResultCodeType.OK)
                {
                    if (parametersList.ListParametersFailedDuringDownload != null && parametersList.ListParametersFailedDuringDownload.Length > 0)
                    {
                        strErrorMessage.Append("Firmware is upgraded successfully, but following parameters values failed to restore:\r");
                        foreach (string parameter in parametersList.ListParametersFailedDuringDownload)
                        {
                            strErrorMessage.Append(parameter + "\r");// Append the parametervalue to the error String
                        }
                    }

                    if (parametersList.ListParametersNotDownloadable != null && parametersList.ListParametersNotDownloadable.Length > 0)
                    {
                        strErrorMessage.Append("\nAnd following parameters values are not restored because of safety reasons:\r");
                        foreach (string parameter in parametersList.ListParametersNotDownloadable)
                        {
                            strErrorMessage.Append(parameter + "\r");// Append the parametervalue to the error String
                        }
                    }
                    strErrorMessage.Append("\nSet the above parameters to desired values before using the Softstarter.");
                    return;
                }
                else
                {
                    // Even after a successful download, entries held back for safety reasons are
                    // listed so the user can set them by hand.
                    if (parametersList.ListParametersNotDownloadable != null && parametersList.ListParametersNotDownloadable.Length > 0)
                    {
                        strErrorMessage.Append("Firmware is upgraded successfully, but following parameters values are not restored because of safety reasons:\n");
                        foreach (string parameter in parametersList.ListParametersNotDownloadable)
                        {
                            strErrorMessage.Append(parameter + "\r");// Append the parametervalue to the error String
                        }
                        strErrorMessage.Append("\nSet the above parameters to desired values before using the Softstarter.");
                    }
                }
            }
        }

        /// <summary>
        /// To be called to report the download progress to the background thread
        /// </summary>
        /// <param name="percentProgres">Current percent progress</param>
        private void OnDownloadProgressUpdate(int percentProgres)
        {
            // The bar is clamped to 2..90. For example, 95 is shown as 90 and 1 is shown as 2. The
            // top 10 is held back for the ReportProgress(100) that follows reconnection and
            // restore, and 2 matches the value set once the backup step finishes.
            if (percentProgres > 90)
            {
                percentProgres = 90;
            }
            else if (percentProgres < 2)
            {
                percentProgres = 2;
            }

            bkWorkerThread.ReportProgress(percentProgres);
        }

        /// <summary>
        /// Background thread event to start actual work
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bkWorkerThread_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;

            e.Result = DownloadFirmware(worker, e);
        }

        /// <summary>
        /// Background thread event to report progress to the UI
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bkWorkerThread_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The ProgressChanged event is raised, when you call ReportProgress.
            this.prbFWProgress.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Background thread event to determine if upgrade was a success
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bkWorkerThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                //Firmware download Done and in FAIL state
                if (e.Error != null)
                {
                    lblFinalPageHeader.Content = "Firmware Upgrade Failed";
                    grpSummary.Visibility = Visibility.Visible;

                    rtbSummary.AppendText(e.Error.Message);
                    // Leaving page 2 is what lets the window close again, since Window_Closing
                    // refuses only while the progress page is shown.
                    m_Wizard.SelectedIndex = 3;
                }
                //Firmware download Done and in PASS state
                else
                {
                    m_Wizard.SelectedIndex = 3;

                    // The failure header shows when the download bit is set or when the state is
                    // exactly UserAborted. A backup failure on its own still reports a successful
                    // upgrade.
                    if (Convert.ToBoolean(nErrorOccuredStates & FirmwareUpgradeErrorStates.FirmwareUpgradeFailure, CultureInfo.InvariantCulture) ||
                        nErrorOccuredStates == FirmwareUpgradeErrorStates.UserAborted)
                        lblFinalPageHeader.Content = "Firmware Upgrade Failed";
                    else
                        lblFinalPageHeader.Content = "Firmware Upgrade Completed Successfully";

                    grpSummary.Visibility = Visibility.Visible;
                    rtbSummary.AppendText(strErrorMessage.ToString());
                }
                Logger.WriteMessage("Run Background worker completed..");
            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex);
            }
        }

        #endregion firmware download

        #region device arrival

        /// <summary>
        /// Called when a device has been connected or disconnected from the system (from main window)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void OnDeviceChange(object sender, DeviceChangeEventArgs e)
        {
            // Only arrivals signal. Removals are ignored.
            if (e.Online == true)
            {
                areDeviceReconnected.Set();
            }
        }

        #endregion device arrival

        #region File Stuff


        /// <summary>
        /// Event to be invoked when the browse button next to the firmware file is clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnFirmwareFileBrowse_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlgOpenFile = new Microsoft.Win32.OpenFileDialog();
            dlgOpenFile.Filter = "cab files (*.cab)|*.cab";
            dlgOpenFile.DefaultExt = "cab";
            dlgOpenFile.Title = "Open Firmware file";

            bool? result = dlgOpenFile.ShowDialog();
            if (result == true)
            {
                this.txtFirmwareFile.Text = dlgOpenFile.FileName;
            }
        }

        /// <summary>
        /// Event to be invoked when the browse button next to the parameters backup path is clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnParameterDirectoryBrowse_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog.FileName = strParametersBackupPath;
            saveFileDialog.Filter = "Softstarter Parameter Files (*.xml)|*.xml"; 
            saveFileDialog.DefaultExt = "xml";
            saveFileDialog.Title = "Choose Location to Backup Parameters";

            bool? result = saveFileDialog.ShowDialog();
            if (result == true)
            {
                strParametersBackupPath = saveFileDialog.FileName; 
                txtparameterBackupPath.Text = strParametersBackupPath;
            }
        }

        #endregion File Stuff
       
        /// <summary>
        /// Event to be called when the window is closing
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // This blocks closing while the progress page is selected, including the Close calls
            // made from code. The abort path calls Close from page 1, so it is not blocked.
            if (m_Wizard.SelectedIndex == 2)
                e.Cancel = true;
        }

        /// <summary>
        /// Any exception from SignableCabinet becomes FAILURE, and a false result becomes
        /// CAB_FILE_INVALID_SIGNATURE. The caller treats every non-SUCCESS value as an invalid
        /// signature.
        /// </summary>
        private static Common.Result VerifyCabFile(string file_name, bool use_demo_certificate)
        {
            try
            {
                SignableCabinet cabinet = new SignableCabinet(file_name);
                if (true == cabinet.VerifyCabinet(cts.Token, use_demo_certificate))
                {
                    return Common.Result.SUCCESS;
                }
                else
                {
                    Common.Logger.WriteMessage(Common.LogType.Error, "VerifyCabinet failed.");
                    return Common.Result.CAB_FILE_INVALID_SIGNATURE;
                }

            }
            catch (Exception ex)
            {
                Common.Logger.WriteMessage(Common.LogType.Error, string.Format("SignableCabinet threw exception: {0}", ex.Message));
                return Common.Result.FAILURE;
            }
        }

        /// <summary>
        /// An existing destination is emptied first so that no leftover files mix with the unpacked
        /// ones. Any failure returns FAILURE.
        /// </summary>
        private static Common.Result UnpackCabFile(string file_name, string destination)
        {
            try
            {
                if (Directory.Exists(destination))
                {
                    ClearFolder(destination);
                }
                else
                {
                    Directory.CreateDirectory(destination);
                }

                SignableCabinet cabinet = new SignableCabinet(file_name);
                cabinet.UnpackCabinet(destination);
                return Common.Result.SUCCESS;

            }
            catch
            {
                return Common.Result.FAILURE;
            }
        }

        /// <summary>
        /// This removes the contents but keeps the folder itself. Errors are swallowed, so the
        /// folder may be left partly cleared.
        /// </summary>
        private static void ClearFolder(string path)
        {
            try
            {
                var directory = new DirectoryInfo(path);
                foreach (FileSystemInfo file_or_directory in directory.GetFileSystemInfos())
                {
                    DeleteFileOrDirectory(file_or_directory.FullName);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A missing path throws FileNotFoundException, which is an IOException, so it is ignored
        /// along with access errors.
        /// </summary>
        private static void DeleteFileOrDirectory(string path)
        {
            try
            {
                if (File.GetAttributes(path).HasFlag(FileAttributes.Directory))
                {
                    DeleteFileOrDirectory(new DirectoryInfo(path));
                    return;
                }

                DeleteFileOrDirectory(new FileInfo(path));
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (System.IO.IOException)
            {
            }
        }

        /// <summary>
        /// Children are deleted first because a non-recursive directory delete fails on a non-empty
        /// directory. Attributes are reset to Normal so a read-only entry can be deleted.
        /// </summary>
        private static void DeleteFileOrDirectory(FileSystemInfo file_or_directory)
        {
            DirectoryInfo directory = file_or_directory as DirectoryInfo;
            if (directory != null)
            {
                foreach (FileSystemInfo child in directory.GetFileSystemInfos())
                {
                    DeleteFileOrDirectory(child);
                }
            }

            file_or_directory.Attributes = FileAttributes.Normal;

            try
            {
                file_or_directory.Delete();
            }
            catch (System.IO.IOException)
            {
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Called to dispose the event and delegates hooked
        /// </summary>
        /// <param name="disposing"></param>
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Removing a new delegate with the same target and method unsubscribes the
                    // handler, so the static MainWindow event no longer holds a reference to this
                    // window.
                    MainWindow.DeviceChangeEvent -= new EventHandler<DeviceChangeEventArgs>(OnDeviceChange);
                    areDeviceReconnected.Close();
                    bkWorkerThread.Dispose();
                }

                // The temp folder is deleted on both the disposing and non-disposing paths, and
                // the field is cleared so it is deleted only once.
                if (tempFolderPath != null)
                {
                    // Delete the temp folder
                    DeleteFileOrDirectory(tempFolderPath);
                    tempFolderPath = null;
                }
            }
            disposed = true;
        }
        #endregion
    }
}
