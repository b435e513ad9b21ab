/*
 * Drives a six-page WPF wizard that upgrades PSTX softstarter firmware. Page 0 backs up parameters
 * through a subscriber of ParametersBackupEvent. Page 1 verifies the control board and HMI CAB
 * files and moves the device from the BLInterface link to a ProgrammerPstx connection; page 2
 * waits for boot mode, page 3 shows progress, page 4 restores the backup and page 5 shows the
 * summary. The long work runs on a BackgroundWorker that touches controls only through
 * Dispatcher.Invoke and reports back through e.Result, two message StringBuilders and
 * nFirmwareUpgradeErrorStatus, which the completion handlers read to pick the next page and
 * header. StaticClass.FirmwareUpdateInProgressFlag marks the time the programmer owns the
 * connection, and Window_Closing hands the connection back if the window closes during that time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Media.Effects;
using System.Net.Sockets;
using System.Timers;
using ObsaRia;
using DRAVEVIO.NordeNo.ProgLib;
using SoftstarterBL;
using Common;
using SoftstarterServiceTool.Controls;
using SoftstarterServiceTool.ViewModel;

namespace SoftstarterServiceTool
{
    /// <summary>
    /// Interaction logic for FirmwareUpgradeWizardPSTX.xaml
    /// </summary>
    public partial class FirmwareUpgradeWizardPSTX : Window, IFirmwareUpgradeWizard, IDisposable
    {
        /// <summary>
        /// Holds whichever worker was started last. BeginDownloadFirmware and
        /// BeginRestoreParameters each replace it with a new instance, the restore DoWork reports
        /// progress through it, and Dispose(bool) disposes the one it holds at that time.
        /// </summary>
        private BackgroundWorker bkWorkerThread;
        /// <summary>
        /// Set only after the chosen control board CAB file passed VerifyAndUnpackPstxCbCabFile on
        /// page 1; DownloadFirmware skips flashing and resource upload while it is null.
        /// </summary>
        private string strFirmwareFilePath;
        /// <summary>
        /// Set only after the HMI CAB file passed verification. When non-null, resource files are
        /// uploaded after a successful flash and the summary lists the new HMI version.
        /// </summary>
        private string strHMIFirmwareFilePath;
        private bool disposed = false;
        /// <summary>
        /// Path of the XML parameter backup. It is generated when page 0 is shown, replaced by the
        /// text box or the save dialog, and later serves both as the restore source and as the file
        /// named in failure summaries.
        /// </summary>
        private string strParametersBackupPath;
        /// <summary>
        /// Created fresh at the start of each firmware worker run. evaluate_result and
        /// DownloadFirmware append to it, and both completion handlers copy it into the summary, so
        /// nothing may append to it before the first run creates it.
        /// </summary>
        private StringBuilder strFirmwareUpgradeErrorMessages;
        /// <summary>
        /// Starts as None. evaluate_result, caught programmer exceptions and the download
        /// completion handler set it to FirmwareUpgradeFailure; both completion handlers read it to
        /// choose the header text.
        /// </summary>
        private FirmwareUpgradeErrorStates nFirmwareUpgradeErrorStatus;
        /// <summary>
        /// Recreated at the start of both worker runs, so any note the download completion handler
        /// appends is gone from it once a restore runs.
        /// </summary>
        private StringBuilder strRestoreParametersErrorMessages;
        /// <summary>
        /// Port number handed to ProgrammerPstx.Connect; it is 0 when the constructor could not
        /// parse one.
        /// </summary>
        private byte btComPort;
        /// <summary>
        /// Created once in the constructor and used for the window's lifetime. DownloadFirmware
        /// disposes it at the end of its run or when a flash or upload throws, and Window_Closing
        /// disposes it when an update is still flagged.
        /// </summary>
        private ProgrammerPstx ProgramWork;
        private InformationWindow infoWindowHandle;
        /// <summary>
        /// No-op progress sink for the GetExecutionMode calls, which take a progress argument whose
        /// reports are not shown.
        /// </summary>
        private IProgress<ProgressInfo> dummy_progress_handler = new Progress<ProgressInfo>(i => { return; });
        /// <summary>
        /// Looked up once while the normal link is still up. DownloadFirmware reads its current
        /// Value to keep the device ID, and writes that ID back after the reconnect.
        /// </summary>
        private Parameter idParameter;

        /// <summary>
        /// True only after the ParametersBackupEvent subscriber reported SaveSuccess. It decides
        /// whether page 4 follows a successful upgrade and whether RestorePstxParameters reads the
        /// backup file.
        /// </summary>
        private bool bBackupParametersOK;
        /// <summary>
        /// Set after a successful restore. While it is false, Next on page 4 asks the user to
        /// confirm skipping the restore.
        /// </summary>
        private bool bRestoreParametersOK;

        /// <summary>
        /// Its token is passed to CAB verification and to the execution-mode queries.
        /// </summary>
        protected System.Threading.CancellationTokenSource _cts = new System.Threading.CancellationTokenSource();

        /// <summary>
        /// Raised on page 0's Next with the backup path. The handler saves the parameters and
        /// reports the outcome through SaveSuccess; with no handler attached, no backup is made and
        /// bBackupParametersOK keeps its value.
        /// </summary>
        public event EventHandler<SaveToFileEventArgs> ParametersBackupEvent;

        /// <summary>
        /// The values are distinct bits, but the code only assigns a single value at a time and
        /// compares with ==, so combined flags never occur here.
        /// </summary>
        private enum FirmwareUpgradeErrorStates
        {
            None = 0x0,
            UserAborted = 0x01,
            BackupParameters = 0x02,
            WrongMode = 0x04,
            CommunicationFailure = 0x08,
            FirmwareUpgradeFailure = 0x10
        }

        /// <summary>
        /// Reads the port and the ID parameter, picks the first page, hooks the device-change event
        /// and prepares the programmer. extInfoWindow is kept so its grid can be refreshed when the
        /// window closes.
        /// </summary>
        public FirmwareUpgradeWizardPSTX(InformationWindow extInfoWindow)
        {
            InitializeComponent();  //Loads XAML

            idParameter = SoftstarterBL.BLInterface.Instance.CommunicationMgr.GetParameter("ID");

            try
            {
                // Drops the first three characters of the communication handle and parses the rest
                // as a byte, so a handle whose remaining part is "7" gives port 7. A handle
                // shorter than three characters, a non-numeric remainder or a value above 255
                // throws and falls into the catch.
                btComPort = Convert.ToByte(SoftstarterBL.BLInterface.Instance.DeviceComunicationHandle.Remove(0, 3));
            }
            catch(Exception)
            {
                // 0 is the fallback port; the failure is not reported to the user here.
                btComPort = 0;
            }

            // Both flags start false, so no backup is assumed until page 0's Next succeeds, and
            // page 4 asks for confirmation until a restore succeeds.
            bBackupParametersOK = false;
            bRestoreParametersOK = false;

            // Display first page in the wizard.
            if (BLInterface.Instance.handBagMode)
                m_Wizard.SelectedIndex = 1;
            else
                m_Wizard.SelectedIndex = 0;
            ((WizardPage)m_Wizard.SelectedItem).CanNext = true;
            ((WizardPage)m_Wizard.SelectedItem).ShowFinish = Visibility.Collapsed;

            // Unhooked in Dispose(bool), so this static event does not keep referencing the window
            // after disposal.
            MainWindow.DeviceChangeEvent += OnDeviceChange;

            // The programmer is created here but connects only on Next from page 1 or 2, after the
            // normal link has been dropped.
            ProgramWork = new ProgrammerPstx(false, null);
            ProgramWork.UseExtraSafeTimeouts = true;
            infoWindowHandle = extInfoWindow;
        }

        private void Wizard_OnFinishClick(object sender, RoutedEventArgs e)
        {
            // A true DialogResult tells a ShowDialog caller that the wizard ended through Finish;
            // Cancel closes without setting it.
            DialogResult = true;
            Close();
        }

        private void Wizard_OnCancelClick(object sender, RoutedEventArgs e)
        {
            // Closing still runs Window_Closing, which hands the connection back to BLInterface if
            // an update is flagged as in progress.
            Close();
        }

        /// <summary>
        /// Sets the navigation buttons each time a page becomes current, keyed on the page index.
        /// The worker handlers also change the buttons while pages 3 and 4 are shown.
        /// </summary>
        private void m_Wizard_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_Wizard.SelectedIndex == 0)
            {
                // Regenerated every time page 0 is shown, so a path typed or browsed earlier is
                // replaced when the user returns to this page.
                GenerateFileName();
                txtparameterBackupPath.Text = strParametersBackupPath;

                ((WizardPage)m_Wizard.SelectedItem).CanNext = true;
                ((WizardPage)m_Wizard.SelectedItem).CanPrevious = false;
                ((WizardPage)m_Wizard.SelectedItem).CanCancel = true;
                ((WizardPage)m_Wizard.SelectedItem).CanFinish = false;
                ((WizardPage)m_Wizard.SelectedItem).ShowFinish = Visibility.Collapsed;
            }
            else if (m_Wizard.SelectedIndex == 1)
            {
                ((WizardPage)m_Wizard.SelectedItem).CanNext = true;

                // Going back is blocked in handbag mode, where page 0 was skipped, and once an
                // update has been flagged, because the normal link has been dropped by then.
                if(BLInterface.Instance.handBagMode || StaticClass.FirmwareUpdateInProgressFlag)
                    ((WizardPage)m_Wizard.SelectedItem).CanPrevious = false;
                else
                    ((WizardPage)m_Wizard.SelectedItem).CanPrevious = true;

                ((WizardPage)m_Wizard.SelectedItem).CanCancel = true;
                ((WizardPage)m_Wizard.SelectedItem).CanFinish = false;
                ((WizardPage)m_Wizard.SelectedItem).ShowFinish = Visibility.Collapsed;
            }
            else if(m_Wizard.SelectedIndex == 2)
            {
                // The text has no format placeholders, so the CultureInfo argument has no effect
                // and the text appears as written. The page-2 Next handler checks whether the
                // device really is in boot mode.
                lblConnectPSTX.Text = string.Format("Make sure your PSTX device is in HMI boot mode (4 leds are lit).\n- Remove the USB cable.\n- Hold both the STOP button and L/R button.\n- Attach the USB cable and release the STOP and L/R button.\n- Press next.", CultureInfo.InvariantCulture);

                ((WizardPage)m_Wizard.SelectedItem).CanNext = true;
                ((WizardPage)m_Wizard.SelectedItem).CanPrevious = true;
                ((WizardPage)m_Wizard.SelectedItem).CanCancel = true;
                ((WizardPage)m_Wizard.SelectedItem).CanFinish = false;
                ((WizardPage)m_Wizard.SelectedItem).ShowFinish = Visibility.Collapsed;
            }
            else if(m_Wizard.SelectedIndex == 3)
            {
                // Every button is disabled while the firmware worker runs. DownloadFirmware
                // re-enables Next and Cancel near its end, and the completion handler then moves
                // to page 4 or 5.
                lblProgressProgLib.Content = "";
                ((WizardPage)m_Wizard.SelectedItem).CanNext = false;
                ((WizardPage)m_Wizard.SelectedItem).CanPrevious = false;
                ((WizardPage)m_Wizard.SelectedItem).CanCancel = false;
                ((WizardPage)m_Wizard.SelectedItem).CanFinish = false;
                ((WizardPage)m_Wizard.SelectedItem).ShowFinish = Visibility.Collapsed;
            }
            else if(m_Wizard.SelectedIndex == 4)
            {
                // Shows which file the restore will read, which is the same path the backup wrote.
                txtRestoreParametersPath.Text = strParametersBackupPath;

                ((WizardPage)m_Wizard.SelectedItem).CanNext = true;
                ((WizardPage)m_Wizard.SelectedItem).CanPrevious = false;
                ((WizardPage)m_Wizard.SelectedItem).CanCancel = true;
                ((WizardPage)m_Wizard.SelectedItem).CanFinish = false;
                ((WizardPage)m_Wizard.SelectedItem).ShowFinish = Visibility.Collapsed;
            }
            else if (m_Wizard.SelectedIndex == 5)
            {
                ((WizardPage)m_Wizard.SelectedItem).CanNext = true;
                ((WizardPage)m_Wizard.SelectedItem).CanPrevious = true;
                ((WizardPage)m_Wizard.SelectedItem).CanCancel = false;
                ((WizardPage)m_Wizard.SelectedItem).CanFinish = true;
                ((WizardPage)m_Wizard.SelectedItem).ShowCancel = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// NextStepSize is reset to 1 on every click and then changed by the current page's checks:
        /// 0 keeps the current page, and 2 skips page 2 when the device already reports boot mode.
        /// The file checks and mode queries on pages 1 and 2 run synchronously on the UI thread.
        /// </summary>
        private void m_Wizard_NextClick(object sender, RoutedEventArgs e)
        {
            // Guards the WizardPage casts below.
            if (m_Wizard.SelectedItem == null)
                return;

            ((WizardPage)m_Wizard.SelectedItem).NextStepSize = 1;

            if (m_Wizard.SelectedIndex == 0)
            {
                if (ParametersBackupEvent != null)
                {
                    // The text box value is used rather than the generated name, so edits and
                    // browse results are honoured. A failed save still lets the wizard advance
                    // after the warning.
                    strParametersBackupPath = txtparameterBackupPath.Text;
                    SaveToFileEventArgs eargs = new SaveToFileEventArgs(strParametersBackupPath);

                    ParametersBackupEvent(this, eargs);

                    if (!eargs.SaveSuccess)
                    {
                        bBackupParametersOK = false;
                        MessageBox.Show("Failed to back up parameters, all parameters settings will be lost during firmware upgrade.", "Firmware Upgrade", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else
                    {
                        bBackupParametersOK = true;
                    }
                }
            }
            else if (m_Wizard.SelectedIndex == 1)
            {
                // Both files are required. Every failed check below shows a message, sets the step
                // to 0 and returns before any connection is changed.
                if (String.IsNullOrEmpty(txtFirmwareFolder.Text))
                {
                    MessageBox.Show("Please select a Control Board firmware file (PSTX_CB-vx.x.x.cab).", "Firmware Upgrade", MessageBoxButton.OK, MessageBoxImage.Information);
                    ((WizardPage)m_Wizard.SelectedItem).NextStepSize = 0;
                    return;
                }
                else
                {
                    string strExtension = Path.GetExtension(txtFirmwareFolder.Text);
                    // The extension match is case-sensitive: a name ending in ".cab" passes, while
                    // the same name ending in ".CAB" is rejected.
                    if (strExtension == ".cab")
                    {
                        // The "CB" test is a case-sensitive substring check on the whole path,
                        // folder names included.
                        if (txtFirmwareFolder.Text.Contains("CB"))
                        {
                            strFirmwareFilePath = txtFirmwareFolder.Text;

                            // Verification and unpacking run synchronously on the UI thread. A
                            // signature failure and any other non-OK code get different messages,
                            // and both keep the user on this page.
                            ProgrammerBase.ResultCodeType result = ProgramWork.VerifyAndUnpackPstxCbCabFile(strFirmwareFilePath, _cts.Token);
                            if (result != ProgrammerBase.ResultCodeType.OK)
                            {
                                if (result == ProgrammerBase.ResultCodeType.CAB_FILE_INVALID_SIGNATURE)
                                {
                                    MessageBox.Show("The selected CB-file has an invalid signature. Please select another file.", "Firmware Upgrade", MessageBoxButton.OK, MessageBoxImage.Information);
                                    ((WizardPage)m_Wizard.SelectedItem).NextStepSize = 0;
                                    return;
                                }
                                else
                                {
                                    MessageBox.Show("The selected CB-file is damaged. Please select another file.", "Firmware Upgrade", MessageBoxButton.OK, MessageBoxImage.Information);
                                    ((WizardPage)m_Wizard.SelectedItem).NextStepSize = 0;
                                    return;
                                }
                            }
                        }
                        else
                        {
                            MessageBox.Show("Please select a valid CB-file", "Firmware Upgrade", MessageBoxButton.OK, MessageBoxImage.Information);
                            ((WizardPage)m_Wizard.SelectedItem).NextStepSize = 0;
                            return;
                        }
                    }
                    else
                    {
                        MessageBox.Show("Please select a valid CB-file", "Firmware Upgrade", MessageBoxButton.OK, MessageBoxImage.Information);
                        ((WizardPage)m_Wizard.SelectedItem).NextStepSize = 0;
                        return;
                    }
                }

                // The HMI file goes through the same checks, with "HMI" as the required substring.
                if (String.IsNullOrEmpty(txtHMIFirmwareFolder.Text))
                {
                    MessageBox.Show("Please select a HMI firmware file (PSTX_HMI-vx.x.x.cab).", "Firmware Upgrade", MessageBoxButton.OK, MessageBoxImage.Information);
                    ((WizardPage)m_Wizard.SelectedItem).NextStepSize = 0;
                    return;
                }
                else
                {
                    string strExtension = Path.GetExtension(txtHMIFirmwareFolder.Text);
                    if (strExtension == ".cab")
                    {
                        // Verify HMI xxx.cab
                        if (txtHMIFirmwareFolder.Text.Contains("HMI"))
                        {
                            strHMIFirmwareFilePath = txtHMIFirmwareFolder.Text;

                            // Verify HMI cab
                            ProgrammerBase.ResultCodeType result = ProgramWork.VerifyAndUnpackPstxHmiCabFile(strHMIFirmwareFilePath, _cts.Token);
                            if (result != ProgrammerBase.ResultCodeType.OK)
                            {
                                if (result == ProgrammerBase.ResultCodeType.CAB_FILE_INVALID_SIGNATURE)
                                {
                                    MessageBox.Show("The selected HMI-file has an invalid signature. Please select another file.", "Firmware Upgrade", MessageBoxButton.OK, MessageBoxImage.Information);
                                    ((WizardPage)m_Wizard.SelectedItem).NextStepSize = 0;
                                    return;
                                }
                                else
                                {
                                    MessageBox.Show("The selected HMI-file is damaged. Please select another file.", "Firmware Upgrade", MessageBoxButton.OK, MessageBoxImage.Information);
                                    ((WizardPage)m_Wizard.SelectedItem).NextStepSize = 0;
                                    return;
                                }
                            }
                        }
                        else
                        {
                            MessageBox.Show("Please select a valid HMI firmware file", "Firmware Upgrade", MessageBoxButton.OK, MessageBoxImage.Information);
                            ((WizardPage)m_Wizard.SelectedItem).NextStepSize = 0;
                            return;
                        }
                    }
                    else
                    {
                        MessageBox.Show("Please select a valid HMI firmware file", "Firmware Upgrade", MessageBoxButton.OK, MessageBoxImage.Information);
                        ((WizardPage)m_Wizard.SelectedItem).NextStepSize = 0;
                        return;
                    }
                }

                // From here on, the device is moved from the normal BLInterface link to the
                // programmer's own connection on btComPort.
                this.Cursor = Cursors.Wait;
                // On a first attempt, the normal link is closed and given 200 ms before the
                // programmer opens the port. On a repeat attempt, when the flag is already set,
                // the programmer's earlier connection is closed instead.
                if(!StaticClass.FirmwareUpdateInProgressFlag)
                {
                    BLInterface.Instance.Disconnect();
                    Thread.Sleep(200);
                }
                else
                {
                    ProgramWork.Disconnect();
                }

                ProgramWork.Connect(btComPort);
                // Both flags mark that the programmer owns the connection; DownloadFirmware and
                // Window_Closing clear them when they hand it back to BLInterface.
                BLInterface.Instance.FirmwareInProgress = true;
                StaticClass.FirmwareUpdateInProgressFlag = true; 


                // Only the control board's mode is queried. A bootloader reply starts the download
                // at once and sets the step to 2, so the instructions page is skipped; any other
                // reply leaves the step at 1 and leads to page 2.
                ProgrammerPstx.ExecutionMode nStatus = ProgramWork.GetExecutionMode(ProgrammerPstx.Device.CB_DEVICE, dummy_progress_handler, _cts.Token);

                if (nStatus == ProgrammerPstx.ExecutionMode.BOOTLOADER_MODE || strHMIFirmwareFilePath == null)
                {
                    ((WizardPage)m_Wizard.SelectedItem).NextStepSize = 2;
                    BeginDownloadFirmware();
                }

                this.Cursor = Cursors.Arrow;
            }
            else if (m_Wizard.SelectedIndex == 2)
            {
                this.Cursor = Cursors.Wait;
                // The connection is reopened so the query sees the device after the user has
                // reattached it. Only UNKNOWN_MODE and APPLICATION_MODE keep the user on page 2;
                // any other mode starts the download and moves on to page 3.
                ProgramWork.Disconnect();

                ProgramWork.Connect(btComPort);
                ProgrammerPstx.ExecutionMode nStatus = ProgramWork.GetExecutionMode(ProgrammerPstx.Device.CB_DEVICE, dummy_progress_handler, _cts.Token);        // Check to see if we are in Boot mode; otherwise stay on this page

                if (nStatus == ProgrammerPstx.ExecutionMode.UNKNOWN_MODE || nStatus == ProgrammerPstx.ExecutionMode.APPLICATION_MODE)
                {
                    ((WizardPage)m_Wizard.SelectedItem).NextStepSize = 0;
                }
                else
                {
                   BeginDownloadFirmware();
                }

                this.Cursor = Cursors.Arrow;

            }
            else if (m_Wizard.SelectedIndex == 4)
            {
                // The confirmation appears whenever no restore has succeeded yet, including when
                // no backup was made.
                if (!bRestoreParametersOK)
                {
                    MessageBoxResult result = MessageBox.Show("Are you really sure you don't want to restore parameters?", "Skip restore parameters", MessageBoxButton.YesNoCancel, MessageBoxImage.Information);
                    // The question asks whether to skip the restore. Yes keeps step 1 and moves to
                    // the summary, No stays on page 4 and starts the restore, and Cancel only
                    // stays.
                    if (result == MessageBoxResult.Cancel)
                    {
                        ((WizardPage)m_Wizard.SelectedItem).NextStepSize = 0;
                        return;
                    }
                    else if (result == MessageBoxResult.No)
                    {
                        ((WizardPage)m_Wizard.SelectedItem).NextStepSize = 0;

                        BeginRestoreParameters();
                    }
                }
            }
            
        }

        /// <summary>
        /// Starts the same restore worker as answering No on page 4's Next.
        /// </summary>
        private void btnRestoreParameters_Click(object sender, RoutedEventArgs e)
        {
            BeginRestoreParameters();
        }

        private void m_Wizard_PreviousClick(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Builds a default backup path in the application data folder from the device name and ID,
        /// or "PSTX" when that is empty, plus today's date in ddMMMyyyy form. If that file already
        /// exists, it appends a "-n" suffix one higher than the largest existing number.
        /// </summary>
        private void GenerateFileName()
        {
            string strDeviceNameAndDate = string.Empty;

            if (StaticClass.GetDeviceNameAndID() != string.Empty)
            {
                // The month part is an abbreviated month name in the current culture, so the
                // generated names differ between UI languages.
                strDeviceNameAndDate = StaticClass.GetDeviceNameAndID() + " Parameters " + DateTime.Now.ToLocalTime().ToString("ddMMMyyyy", CultureInfo.CurrentCulture);
            }
            else
            {
                strDeviceNameAndDate = "PSTX Parameters " + DateTime.Now.ToLocalTime().ToString("ddMMMyyyy", CultureInfo.CurrentCulture);
            }

            // The folder path and the file name are joined by plain concatenation, so any trailing
            // separator must come from the returned folder path.
            strParametersBackupPath = StaticClass.GetApplicationDataPath() + strDeviceNameAndDate + ".xml";

            if (File.Exists(strParametersBackupPath))
            {
                DirectoryInfo d = new DirectoryInfo(StaticClass.GetApplicationDataPath());
                // Every file in the folder is checked, not only XML files. A file matches when its
                // full path contains the base name.
                FileInfo[] fis = d.GetFiles();

                int tmpBiggestNumber = 0;
                foreach (FileInfo fi in fis)
                {
                    if (fi.FullName.Contains(strDeviceNameAndDate))
                    {
                        string[] split = Path.GetFileNameWithoutExtension(fi.FullName).Split(new Char[] { '-' });
                        // Only names that split into exactly two parts on '-' are counted. For
                        // base B, files "B-1.xml" and "B-3.xml" give 3, so the new name is
                        // "B-4.xml". A base that itself contains a hyphen yields more parts and is
                        // ignored, and a non-numeric second part makes Convert.ToInt32 throw out
                        // of this method.
                        if (split.Length == 2)
                        {
                            int tmpValue = Convert.ToInt32(split[1], CultureInfo.InvariantCulture);
                            if (tmpValue > tmpBiggestNumber)
                            {
                                tmpBiggestNumber = tmpValue;
                            }
                        }
                    }
                }



                // When the base file exists but no numbered copy does, the first copy gets "-1".
                if (tmpBiggestNumber == 0)
                {
                    strDeviceNameAndDate = strDeviceNameAndDate + "-1";
                }
                else
                {
                    tmpBiggestNumber++;
                    strDeviceNameAndDate = strDeviceNameAndDate + "-" + tmpBiggestNumber.ToString(CultureInfo.InvariantCulture);
                }

                strParametersBackupPath = StaticClass.GetApplicationDataPath() + strDeviceNameAndDate + ".xml";

            }
        }


        /// <summary>
        /// Wires a fresh worker to the firmware handlers and starts it. The in-progress flag is set
        /// before the start and cleared again if anything in the try throws.
        /// </summary>
        private void BeginDownloadFirmware()
        {
            bkWorkerThread = new BackgroundWorker();
            bkWorkerThread.WorkerReportsProgress = true;
            bkWorkerThread.DoWork += new DoWorkEventHandler(bkWorkerThread_DownloadFirmware_DoWork);
            bkWorkerThread.ProgressChanged += new ProgressChangedEventHandler(bkWorkerThread_DownloadFirmware_ProgressChanged);
            bkWorkerThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bkWorkerThread_DownloadFirmware_RunWorkerCompleted);

            try
            {
                Common.Logger.WriteMessage("Begin Firmware Download.");

                StaticClass.FirmwareUpdateInProgressFlag = true;
                // The overall progress bar becomes visible before the worker's first report.
                prbFWProgress.Visibility = System.Windows.Visibility.Visible;
                lblUSBCableUnplugWarning.Content = "Warning: DO NOT unplug usb cable connection to the Softstarter.";
                bkWorkerThread.RunWorkerAsync();
            }
            catch (Exception r)
            {
                StaticClass.FirmwareUpdateInProgressFlag = false;
                Common.ErrorHandler.LogError(r, false);
            }
        }

        /// <summary>
        /// Same setup as BeginDownloadFirmware but with the restore handlers. It does not set the
        /// in-progress flag, yet it clears the flag if starting fails.
        /// </summary>
        private void BeginRestoreParameters()
        {
            bkWorkerThread = new BackgroundWorker();
            bkWorkerThread.WorkerReportsProgress = true;
            bkWorkerThread.DoWork += new DoWorkEventHandler(bkWorkerThread_RestoreParameters_DoWork);
            bkWorkerThread.ProgressChanged += new ProgressChangedEventHandler(bkWorkerThread_RestoreParameters_ProgressChanged);
            bkWorkerThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bkWorkerThread_RestoreParameters_RunWorkerCompleted);

            try
            {
                Common.Logger.WriteMessage("Begin Restore Parameters.");

                prbFWProgress.Visibility = System.Windows.Visibility.Visible;
                bkWorkerThread.RunWorkerAsync();
            }
            catch (Exception r)
            {
                StaticClass.FirmwareUpdateInProgressFlag = false;
                Common.ErrorHandler.LogError(r, false);
            }
        }

        /// <summary>
        /// Shows the model-ID dialog modally and returns the text of the selected combo item, or
        /// null when the dialog does not return true. DownloadFirmware calls it through
        /// Dispatcher.Invoke because WPF windows must be created on the UI thread.
        /// </summary>
        public String AskForIdDialogBox()
        {
            AskForID askForID = new AskForID();
            askForID.comboPSTXModel.Focus();
            askForID.askOkButton.IsEnabled = false;

            bool? askID = askForID.ShowDialog();
            if (askID == true)
            {
                // The cast assumes the combo holds ComboBoxItem entries and that an item is
                // selected when OK is pressed.
                return ((ComboBoxItem)askForID.comboPSTXModel.SelectedItem).Content.ToString();
            }
            askForID.Close();

            return null;
        }

        /// <summary>
        /// Turns a programmer result into a user message. OK returns true and changes nothing. Any
        /// other code appends one message to strFirmwareUpgradeErrorMessages, marks
        /// nFirmwareUpgradeErrorStatus as FirmwareUpgradeFailure and returns false; a code without
        /// its own branch gets a generic CB-and-HMI message.
        /// </summary>
        private bool evaluate_result(ProgrammerBase.ResultCodeType progLibResult)
        {
            if (progLibResult != ProgrammerBase.ResultCodeType.OK)
            {
                if (progLibResult == ProgrammerBase.ResultCodeType.CAB_FILE_INVALID_SIGNATURE)
                {
                    strFirmwareUpgradeErrorMessages.Append("Failed to upgrade because firmware CAB-file has an invalid signature.\n");
                }
                else if (progLibResult == ProgrammerBase.ResultCodeType.HMI_NOT_IN_BOOT_MODE)
                {
                    strFirmwareUpgradeErrorMessages.Append("Failed to initiate firmware upgrade because HMI runs in application mode.\r\rPlease try again and set the HMI in boot mode.\r");
                }
                else if (progLibResult == ProgrammerBase.ResultCodeType.HMI_REBOOT_ERROR)
                {
                    strFirmwareUpgradeErrorMessages.Append("Failed to restart HMI after firmware upgrade.\r");
                }
                else if (progLibResult == ProgrammerBase.ResultCodeType.HMI_FIRMWARE_UPDATE_ERROR)
                {
                    strFirmwareUpgradeErrorMessages.Append("Failed to update HMI firmware.\r");
                }
                else if (progLibResult == ProgrammerBase.ResultCodeType.CB_FIRMWARE_UPDATE_ERROR)
                {
                    strFirmwareUpgradeErrorMessages.Append("Failed to update CB firmware.\r");
                }
                else if (progLibResult == ProgrammerBase.ResultCodeType.HMI_UPLOAD_RESOURCE_FILES_ERROR)
                {
                    strFirmwareUpgradeErrorMessages.Append("Failed to upload resource file to HMI.\r");
                }
                else if (progLibResult == ProgrammerBase.ResultCodeType.INVALID_ARGUMENT)
                {
                    // The argument, action-denied, file, not-connected and not-initialized codes
                    // are shown to the user only as numbered internal faults.
                    strFirmwareUpgradeErrorMessages.Append("Internal fault (-1).\r");
                }
                else if (progLibResult == ProgrammerBase.ResultCodeType.ACTION_DENIED)
                {
                    strFirmwareUpgradeErrorMessages.Append("Internal fault (-2).\r");
                }
                else if (progLibResult == ProgrammerBase.ResultCodeType.FILE_NOT_FOUND)
                {
                    strFirmwareUpgradeErrorMessages.Append("Internal fault (-3).\r");
                }
                else if (progLibResult == ProgrammerBase.ResultCodeType.DEVICE_NOT_CONNECTED)
                {
                    strFirmwareUpgradeErrorMessages.Append("Internal fault (-4).\r");
                }
                else if (progLibResult == ProgrammerBase.ResultCodeType.NOT_INITIALIZED)
                {
                    strFirmwareUpgradeErrorMessages.Append("Internal fault (-5).\r");
                }
                else if (progLibResult == ProgrammerBase.ResultCodeType.HMI_ERROR)
                {
                    strFirmwareUpgradeErrorMessages.Append("Failed to program HMI.\r\rPlease try again.\r");
                }
                else if (progLibResult == ProgrammerBase.ResultCodeType.CB_ERROR)
                {
                    strFirmwareUpgradeErrorMessages.Append("Failed to program CB.\r\rPlease try again.\r");
                }
                else if (progLibResult == ProgrammerBase.ResultCodeType.CB_NOT_CONNECTED)
                {
                    strFirmwareUpgradeErrorMessages.Append("Failed to contact CB.\r\rPlease try again.\r");
                }
                else if (progLibResult == ProgrammerBase.ResultCodeType.CB_PARAMETER_FAILURE)
                {
                    strFirmwareUpgradeErrorMessages.Append("Failed to reset parameters after firmware upgrade.\r");
                }
                else
                {
                    strFirmwareUpgradeErrorMessages.Append("Failed to program CB and HMI.\r\rPlease try again.\r");
                }

                nFirmwareUpgradeErrorStatus = FirmwareUpgradeErrorStates.FirmwareUpgradeFailure;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs on the worker thread and carries out the whole upgrade: fix the device ID, flash,
        /// upload HMI resources, reboot into application mode, hand the connection back to
        /// BLInterface, write the ID, reset to factory settings and wait for indexation. It returns
        /// true only when the connect and indexation checks pass and both the flash (with the
        /// upload when it runs) and the reboot report OK. Exceptions from the ID step, the flash
        /// and the upload propagate to the DoWork handler.
        /// </summary>
        private bool DownloadFirmware(BackgroundWorker worker, DoWorkEventArgs e)
        {
            bool isBootMode = BLInterface.Instance.IsInBootMode;
            // Captured at the start; it decides whether a failed reboot is retried after the
            // jumper prompt.
            bool hMode = BLInterface.Instance.handBagMode;

            string deviceID = null;
            int total_progress = 0;

            ProgrammerBase.ResultCodeType progLibResultFw = ProgrammerBase.ResultCodeType.ERROR;
            ProgrammerBase.ResultCodeType progLibRestart = ProgrammerBase.ResultCodeType.ERROR;

            // Check if we have device ID
            try
            {

                // An ID of "0" or "0.0" counts as unset, in which case the user is asked for the
                // model ID on the UI thread.
                if (idParameter != null && idParameter.Value.ToString() != "0.0" && idParameter.Value.ToString() != "0")
                {
                    deviceID = idParameter.Value.ToString();
                }

                if ((idParameter == null || deviceID == null))
                {
                    this.Dispatcher.Invoke(() => { deviceID = AskForIdDialogBox(); });
                }

                // The parse only checks that the ID is numeric; its value is discarded. A null ID
                // from a cancelled dialog or a non-numeric text throws here, is logged and
                // rethrown, so no firmware is written.
                int id_value = Int32.Parse(deviceID);
            }
            catch (Exception ex)
            {
                Logger.WriteMessage("Could not display dialog to ask for PSTX Model Number ID." + ex.ToString());
                throw ex;
            }






            // Use progress-objects for tracking progress
            Progress<ProgressInfo> progLibRelativeProgress = new Progress<ProgressInfo>(
                (info) =>
                {
                    // Reports of -1 are ignored. Other values are shown as they arrive on
                    // progLibProgress, so that bar shows each step's own percentage.
                    if (info.Value != -1)
                    {
                        total_progress += info.Value;
                        // This Progress object is created on the worker thread, which has no
                        // synchronization context, so its callbacks run on the thread pool. The
                        // inner Dispatcher.Invoke is what moves the bar update onto the UI thread.
                        this.InvokeOnControl(this.progLibProgress,
                            () => this.progLibProgress.Dispatcher.Invoke(
                                new Action(() => { this.progLibProgress.Value = info.Value; })));
                    }
                }
                );

            // Download firmware
            if (strFirmwareFilePath != null)
            {
                // worker.ReportProgress drives the overall bar in fixed steps (20, 40, 80, 90, 98,
                // 99, 100), separate from the per-step bar progLibProgress.
                worker.ReportProgress(20);
                this.Dispatcher.Invoke(new Action(() => { lblProgressState.Content = "Upgrading Control Board and HMI Firmware..."; }));
                this.Dispatcher.Invoke(new Action(() =>
                {
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    // Status images use relative URIs: the green arrow marks the running step,
                    // Check marks success and Error marks failure. The resource and reconnect rows
                    // follow the same pattern.
                    image.UriSource = new Uri("Images\\NavRightGreen.png", UriKind.Relative);
                    image.EndInit();
                    this.imgHMIDownloadFWStatus.Source = image;
                }));

                try
                {
                    this.Dispatcher.Invoke(new Action(() => { this.lblProgressProgLib.Content = "Downloading firmware... (1-2 minutes)"; }));
                    Logger.WriteMessage(LogType.Info, "proglib version is " + this.ProgramWork.GetProgrammerVersion());
                    // Both file paths go to a single call, and the returned code is checked by
                    // evaluate_result below.
                    progLibResultFw = this.ProgramWork.UpdateFirmware(strFirmwareFilePath, strHMIFirmwareFilePath,  progLibRelativeProgress);
                }
                catch (Exception e_prog)
                {
                    // On an exception, the programmer is disposed and the exception rethrown,
                    // which skips the reboot and the reconnect below. The in-progress flags stay
                    // set, so Window_Closing performs the hand-back when the window closes.
                    ErrorHandler.LogError(e_prog, false);
                    this.nFirmwareUpgradeErrorStatus = FirmwareUpgradeErrorStates.FirmwareUpgradeFailure;
                    this.strFirmwareUpgradeErrorMessages.Append("Failed to upgrade firmware due to an error.\n");
                    this.ProgramWork.Dispose();
                    
                    throw e_prog;
                }

                // On failure, evaluate_result has already recorded the message and the error
                // status; only the icon changes here.
                if (evaluate_result(progLibResultFw))
                {
                    worker.ReportProgress(40);
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        BitmapImage image = new BitmapImage();
                        image.BeginInit();
                        image.UriSource = new Uri("Images\\Check.png", UriKind.Relative);
                        image.EndInit();
                        this.imgHMIDownloadFWStatus.Source = image;
                    }));

                }
                else
                {   // Error evaluation is handled in end of method
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        BitmapImage image = new BitmapImage();
                        image.BeginInit();
                        image.UriSource = new Uri("Images\\Error.png", UriKind.Relative);
                        image.EndInit();
                        this.imgHMIDownloadFWStatus.Source = image;
                    }));
                }

                // Resource upload runs only after a successful flash and only when an HMI file was
                // chosen. Its result overwrites progLibResultFw, so a failed upload alone makes
                // the final return false.
                if ((strHMIFirmwareFilePath != null) && (progLibResultFw == ProgrammerBase.ResultCodeType.OK))
                {
                    // progLibProgress is reset so the upload's percentages start from an empty
                    // bar.
                    progLibProgress.Dispatcher.Invoke(new Action(() => { progLibProgress.Value = 0; }));
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        this.lblProgressProgLib.Content = "";
                        lblProgressState.Content = "Uploading resource files...";
                        BitmapImage image = new BitmapImage();
                        image.BeginInit();
                        image.UriSource = new Uri("Images\\NavRightGreen.png", UriKind.Relative);
                        image.EndInit();
                        this.imgHMIDownloadResorceStatus.Source = image;
                    }));

                    try
                    {
                        this.Dispatcher.Invoke(new Action(() => { this.lblProgressProgLib.Content = "Upload resource files... (4-5 minutes)"; }));
                        progLibResultFw = this.ProgramWork.UploadResorceFiles(progLibRelativeProgress);
                    }
                    catch (Exception e_prog)
                    {
                        ErrorHandler.LogError(e_prog, false);
                        this.nFirmwareUpgradeErrorStatus = FirmwareUpgradeErrorStates.FirmwareUpgradeFailure;
                        this.strFirmwareUpgradeErrorMessages.Append("Failed to Upload resource files due to an error.\n");
                        this.ProgramWork.Dispose();
                        throw e_prog;
                    }

                    
                    if (evaluate_result(progLibResultFw))
                    {
                        // Overall progress stays at 40 after the upload, the same value as after
                        // the flash.
                        worker.ReportProgress(40);
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            BitmapImage image = new BitmapImage();
                            image.BeginInit();
                            image.UriSource = new Uri("Images\\Check.png", UriKind.Relative);
                            image.EndInit();
                            this.imgHMIDownloadResorceStatus.Source = image;
                        }));
                    }
                    else
                    {   // Error evaluation is handled in end of method
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            BitmapImage image = new BitmapImage();
                            image.BeginInit();
                            image.UriSource = new Uri("Images\\Error.png", UriKind.Relative);
                            image.EndInit();
                            this.imgHMIDownloadResorceStatus.Source = image;
                        }));
                    }
                }
            }

            // After a failed flash or upload, and also when no flash ran, the programmer
            // connection is closed and reopened before the reboot attempt.
            if (progLibResultFw != ProgrammerBase.ResultCodeType.OK)
            {
                this.ProgramWork.Disconnect();
                this.ProgramWork.Connect(btComPort);
            }

            progLibProgress.Dispatcher.Invoke(new Action(() => { progLibProgress.Value = 0; }));

            // Reconnect to PSTX device
            worker.ReportProgress(80);
            this.Dispatcher.Invoke(new Action(() => { this.lblProgressProgLib.Content = ""; }));
            this.Dispatcher.Invoke(new Action(() => { lblProgressState.Content = "Reconnecting to PSTX device..."; }));
            this.Dispatcher.Invoke(new Action(() =>
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri("Images\\NavRightGreen.png", UriKind.Relative);
                image.EndInit();
                this.imgReconnectPSTXStatus.Source = image;
            }));
            try
            {
                this.Dispatcher.Invoke(new Action(() => { this.lblProgressProgLib.Content = "Rebooting device and reconnecting"; }));
                // The reboot is attempted whatever the flash outcome was, so the device is always
                // asked to return to application mode before the hand-back.
                progLibRestart = this.ProgramWork.RebootIntoApplicationMode(progLibRelativeProgress, 0, false, true);

            }
            catch (Exception e_prog)
            {
                // A reboot exception is not rethrown: it is logged and recorded, turned into
                // ERROR, and the programmer link is reopened, so the method continues with the
                // hand-back.
                ErrorHandler.LogError(e_prog, false);
                this.nFirmwareUpgradeErrorStatus = FirmwareUpgradeErrorStates.FirmwareUpgradeFailure;
                this.strFirmwareUpgradeErrorMessages.Append("Failed to reboot device into application mode.\n");
                progLibRestart = ProgrammerBase.ResultCodeType.ERROR;
                this.ProgramWork.Disconnect();
                this.ProgramWork.Connect(btComPort);
            }

            if (progLibRestart != ProgrammerBase.ResultCodeType.OK)
            {
                // Only in handbag mode is a failed reboot retried, once, after the user confirms
                // that the boot jumper has been removed. Outside handbag mode the failure carries
                // on to the reconnect.
                if (hMode)
                {
                    MessageBox.Show("If the jumper to set the PSTX in to boot loader mode (also called \"handbag\") is present, please remove that jumper now and press Ok", "Reboot into application mode failed", MessageBoxButton.OK, MessageBoxImage.Information);
                    try
                    {
                        this.Dispatcher.Invoke(new Action(() => { this.lblProgressProgLib.Content = "Rebooting device and reconnecting"; }));
                        progLibRestart = this.ProgramWork.RebootIntoApplicationMode(progLibRelativeProgress, 0, false, true);
                    }
                    catch (Exception e_prog)
                    {
                        ErrorHandler.LogError(e_prog, false);
                        this.nFirmwareUpgradeErrorStatus = FirmwareUpgradeErrorStates.FirmwareUpgradeFailure;
                        this.strFirmwareUpgradeErrorMessages.Append("Failed to reboot device into application mode.\n");
                        progLibRestart = ProgrammerBase.ResultCodeType.ERROR;
                        this.ProgramWork.Disconnect();
                        this.ProgramWork.Connect(btComPort);
                    }
                }
            }

            // Disconnect from PSTX device
            worker.ReportProgress(90);

            // Shows the splash and disables the window during the blocking hand-back. The empty
            // Invoke at Background priority lets queued higher-priority work such as rendering run
            // first, so both changes are visible before the blocking work starts.
            this.Dispatcher.Invoke(new Action(() =>
            {
                Controls.DoSplash.Splasher = new SplashWindow("PSTX",false);
                Controls.DoSplash.ViewSplasher();

                this.IsEnabled = false;
                Application.Current.Dispatcher.Invoke(
                    DispatcherPriority.Background,
                    new Action(() =>{}));
            }));

            // From here on, the normal link is back in use. Because the in-progress flag is
            // cleared, Window_Closing does not repeat this hand-back later.
            this.ProgramWork.Dispose();

            BLInterface.Instance.FirmwareInProgress = false;
            StaticClass.FirmwareUpdateInProgressFlag = false;
            // Reconnect to PSTX using obsaria
            BLInterface.Instance.Connect(BLInterface.DeviceInUse);
            worker.ReportProgress(98);
            // One-second pause after reconnecting, before the window is re-enabled and the ID is
            // written.
            System.Threading.Thread.Sleep(1000);
            this.Dispatcher.Invoke(new Action(() => 
            {
                this.IsEnabled = true;
                Controls.DoSplash.CloseSplasher();
            
            }));
            worker.ReportProgress(99);

            // Setting device id
            ParameterSubElementNameId pSub = ParameterSubElementNameId.VALUE;
            // Writes the ID captured at the start back to the device before the factory reset and
            // fault reset, which go through the PSTX protocol singleton.
            BLInterface.Instance.CommunicationMgr.SetParameter("ID", pSub, deviceID);
            System.Threading.Thread.Sleep(1000);   // Waiting for FC to finalize

            // Finally, reset to factory  
            SSCommunicationProtocolPSTX sscommPSTX = SSCommunicationProtocolPSTX.Instance;
            sscommPSTX.ResetToFactory();            // Init parameters on the device to default value (factory settings)
            sscommPSTX.ResetFaults();

            // Connect is called a second time only when the first call does not return SUCCESS.
            // The branch is taken when the first call returns SUCCESS or the second returns
            // DEVICE_ALREADY_CONNECTED.
            if (BLInterface.Instance.CommunicationMgr.Connect() == Result.SUCCESS || BLInterface.Instance.CommunicationMgr.Connect() == Result.DEVICE_ALREADY_CONNECTED)
            {
                // An early false return here skips the final icon update and the re-enabling of
                // Next and Cancel; the completion handler still moves to the summary page.
                if (!WaitForIndexation())
                {
                    strFirmwareUpgradeErrorMessages.Append("Failed to verify that indexation of parameters completed.\n");
                    return false;
                }
            }
            else
            {
                strFirmwareUpgradeErrorMessages.Append("Failed to connect to target after completed firmware upgrade.\n");
                return false;
            }

            worker.ReportProgress(100);

            // The reconnect icon reflects only the reboot result, not the later connect or
            // indexation checks.
            if (progLibRestart == ProgrammerBase.ResultCodeType.OK)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    image.UriSource = new Uri("Images\\Check.png", UriKind.Relative);
                    image.EndInit();
                    this.imgReconnectPSTXStatus.Source = image;
                }));
            }
            else
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    image.UriSource = new Uri("Images\\Error.png", UriKind.Relative);
                    image.EndInit();
                    this.imgReconnectPSTXStatus.Source = image;
                }));
            }


            // Next and Cancel are re-enabled on page 3 before the completion handler switches
            // pages.
            this.Dispatcher.Invoke(new Action(() =>
            {
                ((WizardPage)m_Wizard.SelectedItem).CanNext = true;
                ((WizardPage)m_Wizard.SelectedItem).CanCancel = true;
            }));

           

            if (progLibResultFw == ProgrammerBase.ResultCodeType.OK && progLibRestart == ProgrammerBase.ResultCodeType.OK)
            {
                return true;
            }
            else
                return false;
            
        }

        /// <summary>
        /// Polls the "hmi_supv_started" symbol once a second until its value is non-zero. If the
        /// symbol does not exist at the start, the method returns true at once. The counter check
        /// passes for 300 down to 1, so at most 300 reads are made, about five minutes, before it
        /// returns false.
        /// </summary>
        private bool WaitForIndexation()
        {
            Symbol extraSymbol = new Symbol();
            // Starting from a symbol with value 0 forces at least one read inside the loop.
            extraSymbol.Value = 0;
            int timeout = 300; // 5 minute timeout, the time that indexation is given.

            if (SoftstarterBL.BLInterface.Instance.CommunicationMgr.GetSymbol("hmi_supv_started") != null)
            {
                // The value is compared after conversion to double, so any non-zero numeric value
                // ends the wait.
                while (Convert.ToDouble(extraSymbol.Value) == 0)
                {
                    if (timeout-- <= 0)
                    {
                        return false;
                    }
                    extraSymbol = SoftstarterBL.BLInterface.Instance.CommunicationMgr.GetSymbol("hmi_supv_started");
                    System.Threading.Thread.Sleep(1000);
                }
            }

            return true;
        }

        /// <summary>
        /// Runs on the worker thread. It reconnects through the communication manager, writes the
        /// backup file back when a backup exists, clears the event log and waits for indexation. It
        /// returns false on a connect failure, a write failure or an indexation timeout; a missing
        /// backup alone still returns true, with a note for the summary.
        /// </summary>
        private bool RestorePstxParameters(BackgroundWorker worker, DoWorkEventArgs e)
        {

            // As in DownloadFirmware, a second Connect is made only when the first call does not
            // return SUCCESS.
            if (SoftstarterBL.BLInterface.Instance.CommunicationMgr.Connect() == Result.SUCCESS ||
                SoftstarterBL.BLInterface.Instance.CommunicationMgr.Connect() == Result.DEVICE_ALREADY_CONNECTED)
            {
                if (bBackupParametersOK == true)
                {
                    // The collection is loaded from the backup file and disposed when the block
                    // ends, including on the early returns.
                    using (ParameterUIObjectsCollection parameterUIListOnFile = 
                        new ParameterUIObjectsCollection(strParametersBackupPath))
                    {
                        if (parameterUIListOnFile == null)
                        {
                            strRestoreParametersErrorMessages.Append("Parameters could not be restored due to an unknown error.\n");
                            strRestoreParametersErrorMessages.Append("\nSet the parameters to desired values before using the Softstarter.");
                            return false;
                        }

                        // ReportProgress may be called from any thread; BackgroundWorker raises
                        // ProgressChanged on the UI thread, where restoreProgress is updated.
                        Progress<int> progressHandle = new Progress<int>(value => { worker.ReportProgress(value); });
                        Common.ResultCodeType retStatus = parameterUIListOnFile.DownloadParameters(progressHandle);
                        // A non-OK result lists the parameters that failed to write and those
                        // skipped for safety, then returns false before the event log is cleared.
                        if (retStatus != Common.ResultCodeType.OK)
                        {
                            if (parameterUIListOnFile.ListParametersFailedDuringDownload != null && parameterUIListOnFile.ListParametersFailedDuringDownload.Length > 0)
                            {
                                // Parameters not loaded
                                strRestoreParametersErrorMessages.Append("The following parameters values failed to restore:\r");
                                foreach (string paramName in parameterUIListOnFile.ListParametersFailedDuringDownload)
                                {
                                    strRestoreParametersErrorMessages.Append(paramName + "\r");
                                }
                            }
                            
                            if (parameterUIListOnFile.ListParametersNotDownloadable != null && parameterUIListOnFile.ListParametersNotDownloadable.Length > 0)
                            {
                                // Parameters that is not loaded because of safety
                                strRestoreParametersErrorMessages.Append("\nAnd following parameters values are not restored because of safety reasons:\r");
                                foreach (string paramName in parameterUIListOnFile.ListParametersNotDownloadable)
                                {
                                    strRestoreParametersErrorMessages.Append(paramName + "\r");
                                }
                            }

                            strRestoreParametersErrorMessages.Append("\nSet the above parameters to desired values before using the Softstarter.");

                            return false;
                        }
                        else
                        {
                            // Even on success, parameters skipped for safety are listed so the
                            // user can set them by hand; the restore still counts as successful.
                            if (parameterUIListOnFile.ListParametersNotDownloadable != null && parameterUIListOnFile.ListParametersNotDownloadable.Length > 0)
                            {
                                // Parameters that were not loaded because of safety or some other reasons
                                strRestoreParametersErrorMessages.Append("The following parameters values are not restored because of safety reasons:\n");
                                foreach (string paramName in parameterUIListOnFile.ListParametersNotDownloadable)
                                {
                                    strRestoreParametersErrorMessages.Append(paramName + "\r");
                                }

                                strRestoreParametersErrorMessages.Append("\nSet the above parameters to desired values before using the Softstarter.");
                            }
                        }
                    }

                    // The event log is cleared only after a successful write from the backup.
                    SoftstarterBL.BLInterface.Instance.CommunicationMgr.ClearEventLog();

                    worker.ReportProgress(100);
                }
                else
                {
                    // Without a backup nothing is written, but the method still waits for
                    // indexation and can return true.
                    strRestoreParametersErrorMessages.Append("Parameters were not backed up and restored.\n");
                    strRestoreParametersErrorMessages.Append("Set the parameters to desired values before using the Softstarter.");
                }

                // Wait for indexation
                if (!WaitForIndexation())
                {
                    strRestoreParametersErrorMessages.Append("Failed to verify that indexation of parameters completed.\n");
                    return false;
                }
            }
            else
            {
                strRestoreParametersErrorMessages.Append("Failed to connect to target after completed firmware upgrade.\n");
                return false;
            }

            worker.ReportProgress(100);

            return true;
        }

        /// <summary>
        /// Clamps a percentage into the range 2 to 90 before reporting it through the current
        /// worker: 95 becomes 90 and 0 becomes 2.
        /// </summary>
        private void OnDownloadProgressUpdate(Int32 percentProgres)
        {
            // Calibrate percent done for firmware upgrade... The worker thread says it is finished when it is not quite done
            if (percentProgres > 90)
                percentProgres = 90;
            else if (percentProgres < 2)
                percentProgres = 2;

            bkWorkerThread.ReportProgress(percentProgres);
        }

        /// <summary>
        /// Entry point of the firmware worker: it creates fresh message builders and runs
        /// DownloadFirmware. Every exception is caught here, so RunWorkerCompleted sees no Error
        /// but a false Result, and a line is added to the summary through the dispatcher.
        /// </summary>
        private void bkWorkerThread_DownloadFirmware_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            strFirmwareUpgradeErrorMessages = new StringBuilder();
            strRestoreParametersErrorMessages = new StringBuilder();

            try
            {
                e.Result = DownloadFirmware(worker, e);
            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex, false);
                this.Dispatcher.Invoke(new Action(() =>
                {
                    rtbSummary.AppendText("Firmware upgrade failed.\n");
                }));
                e.Result = false;

            }
        }

        /// <summary>
        /// Runs on the UI thread and shows the fixed steps reported by DownloadFirmware.
        /// </summary>
        private void bkWorkerThread_DownloadFirmware_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            prbFWProgress.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Chooses the header, fills the summary and picks the next page. Any error status other
        /// than None or BackupParameters, or a false Result, counts as failure and leads to page 5.
        /// Success leads to page 4 only when a backup exists, otherwise to page 5.
        /// </summary>
        private void bkWorkerThread_DownloadFirmware_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // e.Error is normally null because DoWork catches every exception; this branch
                // shows only the exception message.
                if (e.Error != null)
                {
                    lblFinalPageHeader.Content = "Firmware Upgrade Failed";

                    grpSummary.Visibility = System.Windows.Visibility.Visible;
                    rtbSummary.AppendText(e.Error.Message);
                    m_Wizard.SelectedIndex = 5;
                }
                else
                {
                    if ((nFirmwareUpgradeErrorStatus == FirmwareUpgradeErrorStates.UserAborted) ||
                        (nFirmwareUpgradeErrorStatus == FirmwareUpgradeErrorStates.WrongMode) ||
                        (nFirmwareUpgradeErrorStatus == FirmwareUpgradeErrorStates.CommunicationFailure) ||
                        (nFirmwareUpgradeErrorStatus == FirmwareUpgradeErrorStates.FirmwareUpgradeFailure) ||
                        (Convert.ToBoolean(e.Result) == false))
                    {
                        lblFinalPageHeader.Content = "Firmware Upgrade Failed";

                        // Upgrade failed, set summary so the user can see what went wrong
                        if (nFirmwareUpgradeErrorStatus == FirmwareUpgradeErrorStates.None)
                            nFirmwareUpgradeErrorStatus = FirmwareUpgradeErrorStates.FirmwareUpgradeFailure;

                        // With a backup on disk, the summary says where it is and that it can
                        // still be restored.
                        if (bBackupParametersOK == true)
                        {
                            // Inform about backup parameters
                            strRestoreParametersErrorMessages.Append("Parameters values was not restored due to a failure in firmware upgrade\n");
                            strRestoreParametersErrorMessages.Append("You can click back and try to restore them any way or you can restore the from file using SoftstarterCare at a later time.\n");
                            strRestoreParametersErrorMessages.Append("The parameters values is stored in the file: " + strParametersBackupPath);
                        }

                        m_Wizard.SelectedIndex = 5;
                    }
                    else
                    {
                        // The versions come from the communication manager after
                        // DownloadFirmware's BLInterface reconnect.
                        VersionInfo versionInfo = SoftstarterBL.BLInterface.Instance.CommunicationMgr.VersionInformation;

                        lblFinalPageHeader.Content = "Firmware Upgrade Completed Successfully"; 

                        rtbSummary.AppendText("New Control Board Firmware Version: ");
                        rtbSummary.AppendText(versionInfo.ApplicationFirmwareVersion);
                        rtbSummary.AppendText("\n");

                        if (strHMIFirmwareFilePath != null)
                        {
                            rtbSummary.AppendText("New HMI Firmware version: ");
                            rtbSummary.AppendText(versionInfo.HMIApplicationFirmwareVersion);
                            rtbSummary.AppendText("\n");
                        }

                        if(bBackupParametersOK)
                            m_Wizard.SelectedIndex = 4;
                        else
                            m_Wizard.SelectedIndex = 5;
                    }

                    // Both message builders are appended on success as well, so any messages
                    // recorded during the run also appear under a successful header.
                    grpSummary.Visibility = System.Windows.Visibility.Visible;
                    rtbSummary.AppendText(strFirmwareUpgradeErrorMessages.ToString());
                    rtbSummary.AppendText(strRestoreParametersErrorMessages.ToString());
                }

                Common.Logger.WriteMessage("Run Background worker completed..");
            }
            catch (Exception ee)
            {
                Common.ErrorHandler.LogError(ee, false);
            }
        }

        /// <summary>
        /// Entry point of the restore worker. It locks the page's buttons through the dispatcher,
        /// runs RestorePstxParameters, resets the bar to 0 on failure and unlocks Next and Cancel.
        /// On an exception e.Result is never set, and Convert.ToBoolean(null) is false, so the
        /// completion handler treats it as a failure.
        /// </summary>
        private void bkWorkerThread_RestoreParameters_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            // Only the restore builder is renewed; the firmware messages from the last download
            // run are kept for the summary.
            strRestoreParametersErrorMessages = new StringBuilder();
            
            try
            {
                bool retVal = false;

                this.Dispatcher.Invoke(new Action(() =>
                {
                    ((WizardPage)m_Wizard.SelectedItem).CanNext = false;
                    ((WizardPage)m_Wizard.SelectedItem).CanPrevious = false;
                    ((WizardPage)m_Wizard.SelectedItem).CanCancel = false;
                    ((WizardPage)m_Wizard.SelectedItem).CanFinish = false;
                }));

                retVal = RestorePstxParameters(worker, e);
                e.Result = retVal;

                if (!retVal)
                {
                    // Reports through the shared field, which at this point holds this same
                    // worker.
                    bkWorkerThread.ReportProgress(0);
                }

                this.Dispatcher.Invoke(new Action(() =>
                {
                    ((WizardPage)m_Wizard.SelectedItem).CanNext = true;
                    ((WizardPage)m_Wizard.SelectedItem).CanCancel = true;
                }));
            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex, false);
                this.Dispatcher.Invoke(new Action(() =>
                {
                    ((WizardPage)m_Wizard.SelectedItem).CanNext = true;
                    ((WizardPage)m_Wizard.SelectedItem).CanCancel = true;
                    rtbSummary.AppendText("Restore parameters failed.\n");
                }));
            }

        }

        private void bkWorkerThread_RestoreParameters_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            restoreProgress.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Sets the header from both the restore result and the firmware error status; every path
        /// ends on page 5.
        /// </summary>
        private void bkWorkerThread_RestoreParameters_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if ((e.Error != null) || (Convert.ToBoolean(e.Result) == false))
                {
                    // The message offers Previous because page 5 enables it, leading back to the
                    // restore page.
                    MessageBox.Show("Restoring parameters failed. You can click Previous and try again.", "Restoring Parameters Failed", MessageBoxButton.OK, MessageBoxImage.Warning);

                    if ((nFirmwareUpgradeErrorStatus == FirmwareUpgradeErrorStates.UserAborted) ||
                        (nFirmwareUpgradeErrorStatus == FirmwareUpgradeErrorStates.WrongMode) ||
                        (nFirmwareUpgradeErrorStatus == FirmwareUpgradeErrorStates.CommunicationFailure) ||
                        (nFirmwareUpgradeErrorStatus == FirmwareUpgradeErrorStates.FirmwareUpgradeFailure))
                    {
                        lblFinalPageHeader.Content = "Firmware Upgrade Failed, Restoring Parameters Failed";
                    }
                    else
                    {
                        lblFinalPageHeader.Content = "Firmware Upgrade Completed Successfully, but Restoring Parameters Failed";
                    }

                    grpSummary.Visibility = System.Windows.Visibility.Visible;
                    if (e.Error != null)
                        rtbSummary.AppendText(e.Error.Message);

                }
                else
                {

                    if ((nFirmwareUpgradeErrorStatus == FirmwareUpgradeErrorStates.UserAborted) ||
                        (nFirmwareUpgradeErrorStatus == FirmwareUpgradeErrorStates.WrongMode) ||
                        (nFirmwareUpgradeErrorStatus == FirmwareUpgradeErrorStates.CommunicationFailure) ||
                        (nFirmwareUpgradeErrorStatus == FirmwareUpgradeErrorStates.FirmwareUpgradeFailure))
                    {
                        lblFinalPageHeader.Content = "Firmware Upgrade Failed, but Restoring Parameters worked";
                    }
                    else
                    {
                        lblFinalPageHeader.Content = "Firmware Upgrade Completed Successfully";
                    }

                    grpSummary.Visibility = System.Windows.Visibility.Visible;
                    // On success, the summary is cleared and rebuilt from the two message builders
                    // only.
                    rtbSummary.Document.Blocks.Clear();

                    rtbSummary.AppendText(strFirmwareUpgradeErrorMessages.ToString());
                    rtbSummary.AppendText(strRestoreParametersErrorMessages.ToString());

                    // Marks the restore as done, so a later Next on page 4 skips the confirmation.
                    this.bRestoreParametersOK = true;
                }

                
                m_Wizard.SelectedIndex = 5;

                Common.Logger.WriteMessage("Run Background worker completed..");
            }
            catch (Exception ee)
            {
                Common.ErrorHandler.LogError(ee, false);
            }
        }


        /// <summary>
        /// Queues the code asynchronously when called on the control's UI thread and runs it inline
        /// when called from any other thread. Code passed in from a worker thread must therefore
        /// marshal its own UI access, as the progress callback in DownloadFirmware does.
        /// </summary>
        private void InvokeOnControl(Control controlToInvokeOn, Action code)
        {
            if (controlToInvokeOn.Dispatcher.CheckAccess())
                controlToInvokeOn.Dispatcher.BeginInvoke(code);
            else
                code();
        }

        private void OnDeviceChange(object sender, DeviceChangeEventArgs e)
        {
        }

        private void btnFirmwareFileBrowse_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog())
            {
                dlg.InitialDirectory = Environment.SpecialFolder.ApplicationData.ToString();
                dlg.Filter = "cab files (*.cab)|*.cab";
                dlg.DefaultExt = "cab";
                dlg.RestoreDirectory = false;

                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The chosen path only fills the text box; the name, extension and signature
                    // checks run on page 1's Next.
                    txtFirmwareFolder.Text = dlg.FileName;
                }
            }
        }

        private void btnHMIFirmwareFileBrowse_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog())
            {
                dlg.InitialDirectory = Environment.SpecialFolder.ApplicationData.ToString();
                dlg.Filter = "cab files (*.cab)|*.cab";
                dlg.DefaultExt = "cab";
                dlg.RestoreDirectory = false;

                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // As with the control board file, the HMI file is checked only on page 1's
                    // Next.
                    txtHMIFirmwareFolder.Text = dlg.FileName;
                }
            }
        }

        private void btnParameterDirectoryBrowse_Click(object sender, RoutedEventArgs e)
        {

            // Uses the SaveFileDialog from Microsoft.Win32, seeded with the generated path. The
            // chosen path is used when page 0's Next raises the backup event.
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.FileName = strParametersBackupPath;
            dlg.Filter = "Softstarter Parameter Files (*.xml)|*.xml";
            dlg.DefaultExt = "xml";
            dlg.Title = "Choose Location to Backup Parameters";

            Nullable<bool> result = dlg.ShowDialog();
            if (result == true)
            {
                strParametersBackupPath = dlg.FileName;
                txtparameterBackupPath.Text = strParametersBackupPath;
            }
        }

        /// <summary>
        /// When the window closes while an update is flagged, this repeats DownloadFirmware's
        /// hand-back behind a splash screen: close and dispose the programmer, clear both flags and
        /// reconnect BLInterface. After a completed run the flag is already cleared, so this part
        /// is skipped.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (StaticClass.FirmwareUpdateInProgressFlag)
            {
                this.ProgramWork.Disconnect();
                Controls.DoSplash.Splasher = new SplashWindow("PSTX",false);
                Controls.DoSplash.ViewSplasher();

                // Same empty Background-priority Invoke as in DownloadFirmware, letting the splash
                // render before the blocking reconnect.
                Application.Current.Dispatcher.Invoke(
                    DispatcherPriority.Background,
                    new Action(() => { }));

                this.ProgramWork.Dispose();

                SoftstarterBL.BLInterface.Instance.FirmwareInProgress = false;
                StaticClass.FirmwareUpdateInProgressFlag = false;

                // Reconnect to PSTX using obsaria
                SoftstarterBL.BLInterface.Instance.Connect(BLInterface.DeviceInUse);

                // Close splash view
                Controls.DoSplash.CloseSplasher();
            }

            // The info window is refreshed only when it is the active content.
            if (infoWindowHandle != null)
                if (infoWindowHandle.IsActiveContent)
                {
                    infoWindowHandle.RefreshGrid();
                    infoWindowHandle = null; // Prevent unnecessary dispose of InfoViewModel
                }
        }

        /// <summary>
        /// Detaches the static device-change handler and disposes the last worker; ProgramWork is
        /// disposed by DownloadFirmware or Window_Closing instead.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this); 
        }

        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    MainWindow.DeviceChangeEvent -= OnDeviceChange;

                    if (bkWorkerThread != null)
                    {
                        bkWorkerThread.Dispose();
                    }
                }
            }

            // disposed is set after either kind of call, so a second Dispose does nothing.
            disposed = true;
        }
    }
}
