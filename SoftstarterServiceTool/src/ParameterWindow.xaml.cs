/*
 * Shows softstarter parameters in up to thirty data grids, one per parameter group, either for the
 * connected device (online) or for a parameter file (offline). Both constructors build the
 * ParameterUIObjectsCollection, fill the grid list in Initialize and then call PopulateParameters,
 * which maps each configured group to a grid by its display index. The online window rebinds its
 * grids when MainWindow raises a device change. An offline window can download its parameters to
 * the device on a background worker behind a modal progress dialog. Every save goes through
 * Serialize with the shared static style sheet name, and Print turns that XML into an HTML report
 * opened in the default viewer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Xsl;
using AvalonDock;
using Common;
using Microsoft.Win32;
using SoftstarterBL;
using SoftstarterServiceTool.Dialogs;
using SoftstarterServiceTool.View;
using SoftstarterServiceTool.ViewModel;

namespace SoftstarterServiceTool
{
    /// <summary>
    /// Dockable window that shows the parameters of the connected device or of a parameter file.
    /// </summary>
    public partial class ParameterWindow : DockableContent, IDisposable
    {
        private const string ApplicationTitle = "SoftstarterCare™ - Service Engineer Tool";
        private const string OfflineBackgroundColor = "#909090";
        private const string OfflineRowBackgroundColor = "#222222";
        /// <summary>
        /// Day, abbreviated month name of the current culture, four-digit year, then hours and
        /// minutes with no separators; used in default save and report file names.
        /// </summary>
        private const string TimeStampFormat = "ddMMMyyyy HHmm";
        /// <summary>
        /// {0} takes the file path and {1} the exception message; used for access and I/O failures,
        /// while SaveFailedFormat, without a reason, is used for every other exception.
        /// </summary>
        private const string SaveFailedWithReasonFormat = "Saving to parameter file \"{0}\" failed. \n Reason: {1}";
        private const string SaveFailedFormat = "Saving to parameter file \"{0}\" failed";
        private const string ParameterFileFilter = "Softstarter Parameter Files (*.xml)|*.xml";
        /// <summary>
        /// Each header starts with blank lines so its list is set apart from the text before it in
        /// the message box.
        /// </summary>
        private const string SafetyReasonsHeader = "\n\nThe following parameters were not downloaded because of safety reasons:\n";
        private const string AccessLevelHeader = "\n\nThe following parameters were not downloaded because of insufficient access level:\n";
        private const string SetParametersHint = "\nSet the above parameters to desired values before using the Softstarter.";

        /// <summary>
        /// Parameters shown by every grid; built without a path in the online window and from
        /// strFilePath in an offline one, and disposed in Dispose.
        /// </summary>
        private ParameterUIObjectsCollection objParamUIObjectsCollection;
        /// <summary>
        /// Set only by the constructors; selects device or file group names in PopulateParameters
        /// and the online or offline paths in saving and printing.
        /// </summary>
        private bool bOnlineWindow;
        /// <summary>
        /// Null in the online window, whose constructor never assigns it.
        /// </summary>
        private string strFilePath;
        /// <summary>
        /// The thirty grids in display order; position n holds the group whose displayIndex is n+1,
        /// less any shift for skipped groups. Null after Dispose.
        /// </summary>
        private List<DataGrid> lstDataGrids;
        private bool bDisposed;
        /// <summary>
        /// Each window keeps its own device id. The style sheet is static, so every ParameterWindow
        /// reads the one set by the online window.
        /// </summary>
        private string objDeviceStr;
        /// <summary>
        /// Relative to the application base directory; Print prepends AppDomain's base directory,
        /// and every Serialize call receives it as is.
        /// </summary>
        private static string styleSheetFileName;

        /// <summary>
        /// Gets a value indicating whether this window shows the parameters of the connected device.
        /// </summary>
        public bool OnlineWindow
        {
            get { return bOnlineWindow; }
        }

        /// <summary>
        /// Gets the title of the online parameter window.
        /// </summary>
        public static string OnlineWindowTitle
        {
            get { return "Parameters"; }
        }

        /// <summary>
        /// Gets the path of the parameter file shown in this window.
        /// </summary>
        public string FilePath
        {
            get { return strFilePath; }
        }

        /// <summary>
        /// Gets the collection of parameters shown in this window.
        /// </summary>
        public ParameterUIObjectsCollection ParamUIObjectsCollection
        {
            get { return objParamUIObjectsCollection; }
        }

        /// <summary>
        /// Creates the online parameter window for the given device.
        /// </summary>
        /// <param name="deviceId">The device identifier.</param>
        public ParameterWindow(string deviceId)
        {
            objDeviceStr = deviceId;
            // Only "PSTX" gets its own sheet; any other id, null included, gets the general one.
            if (deviceId == "PSTX")
            {
                styleSheetFileName = "StyleSheets\\ParametersStyleSheetPSTX.xsl";
            }
            else
            {
                styleSheetFileName = "StyleSheets\\ParametersStyleSheet.xsl";
            }

            // Initialize must run before PopulateParameters, which indexes lstDataGrids.
            InitializeComponent();
            Initialize();
            bOnlineWindow = true;
            DockableStyle = (DockableStyle)63;
            // DockableContent_Closing tests this Tag to refuse closing the online window.
            Tag = "Online";
            Title = "Online";
            HideOnClose = false;
            tbHeader.Text = "Parameters - Online";
            // Created before PopulateParameters, which reads its dictionary of groups.
            objParamUIObjectsCollection = new ParameterUIObjectsCollection();
            PopulateParameters();
            // Only the online window subscribes, so only it reloads on connect and empties its
            // grids on disconnect.
            MainWindow.DeviceChangeEvent += OnDeviceChange;
        }

        /// <summary>
        /// Creates an offline parameter window for the given parameter file.
        /// </summary>
        /// <param name="filePath">The parameter file path.</param>
        /// <param name="deviceId">The device identifier.</param>
        public ParameterWindow(string filePath, string deviceId)
        {
            objDeviceStr = deviceId;
            InitializeComponent();
            // The null check comes after InitializeComponent, so the XAML controls are already
            // built when the constructor throws.
            if (filePath == null)
            {
                throw new ArgumentNullException("filePath", "filePath cannot be null");
            }

            Tag = "Offline";
            // The title is the bare file name, reused in the header text below.
            Title = Path.GetFileName(filePath);
            // Grey marks an offline window; each grid gets the same grey plus darker rows in
            // PopulateParameters.
            Background = GetBrush(OfflineBackgroundColor);
            tbHeader.Background = GetBrush(OfflineBackgroundColor);
            spDetails.Background = GetBrush(OfflineBackgroundColor);
            tbHeader.Text = string.Format(CultureInfo.CurrentCulture, "Parameters - File ( {0} )", Title);
            HideOnClose = false;
            DockableStyle = (DockableStyle)63;
            strFilePath = filePath;
            bOnlineWindow = false;
            // The file is loaded here, before Initialize and PopulateParameters run.
            objParamUIObjectsCollection = new ParameterUIObjectsCollection(filePath);
            if (objParamUIObjectsCollection == null)
            {
                throw new InvalidDataException("Failed to open file : " + filePath);
            }

            Initialize();
            PopulateParameters();
        }

        /// <summary>
        /// BrushConverter parses the hex color string; the result is cast to SolidColorBrush and
        /// returned as a Brush.
        /// </summary>
        private static Brush GetBrush(string color)
        {
            return new BrushConverter().ConvertFromString(color) as SolidColorBrush;
        }

        /// <summary>
        /// Local time in TimeStampFormat, appended to default report and save file names.
        /// </summary>
        private static string GetTimeStamp()
        {
            return DateTime.Now.ToLocalTime().ToString(TimeStampFormat, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Order matters: PopulateParameters picks a grid by its position in this list, so the
        /// first entry must be the grid for display index 1.
        /// </summary>
        private void Initialize()
        {
            lstDataGrids = new List<DataGrid>
            {
                dataGrid1, dataGrid2, dataGrid3, dataGrid4, dataGrid5,
                dataGrid6, dataGrid7, dataGrid8, dataGrid9, dataGrid10,
                dataGrid11, dataGrid12, dataGrid13, dataGrid14, dataGrid15,
                dataGrid16, dataGrid17, dataGrid18, dataGrid19, dataGrid20,
                dataGrid21, dataGrid22, dataGrid23, dataGrid24, dataGrid25,
                dataGrid26, dataGrid27, dataGrid28, dataGrid29, dataGrid30
            };
        }

        /// <summary>
        /// Binds each configured group to a grid. A group counts as skipped when it has no name, no
        /// entry in the collection's dictionary, or no parameters; a later group then moves left by
        /// the number skipped, so shown grids close up the gaps. The count returns to zero only
        /// when a shown group lands on index 5, 10, 15 and so on, so shifts stay inside those
        /// blocks of five. Any exception, such as a display index past the thirtieth grid, is
        /// logged and ends the fill with earlier grids left bound.
        /// </summary>
        private void PopulateParameters()
        {
            try
            {
                string groupName = "";
                if (App.DeviceConfigHelper == null)
                {
                    // Without the device configuration no groups are known, and all grids stay
                    // unbound.
                    return;
                }

                ParamGroup[] paramGroups = App.DeviceConfigHelper.GetParamGroups();
                int gridIndex = 0;
                int skippedCount = 0;
                foreach (ParamGroup paramGroup in paramGroups)
                {
                    // displayIndex is one-based, grid positions zero-based.
                    gridIndex = paramGroup.displayIndex - 1;
                    if (bOnlineWindow)
                    {
                        // Online names come from the business layer's parameter manager, offline
                        // names from the file's collection, so the same ID can map to different
                        // names.
                        groupName = BLInterface.Instance.ParameterMgr.GetParameterGroupNameFromID(paramGroup.ID);
                    }
                    else
                    {
                        groupName = objParamUIObjectsCollection.GetParameterGroupNameFromID(paramGroup.ID);
                    }

                    if (string.IsNullOrEmpty(groupName))
                    {
                        skippedCount++;
                    }
                    else if (objParamUIObjectsCollection.ParameterUIObjectsDictionary.Keys.Contains(groupName))
                    {
                        if (objParamUIObjectsCollection.GetParameterUIObjectCollection(groupName).Count <= 0)
                        {
                            skippedCount++;
                        }
                        else
                        {
                            // Example: display indexes 1, 2 and 3 with group 2 unnamed. Group 1
                            // binds grid 0; group 2 raises the count to 1; group 3 has index 2,
                            // grid 2 is unbound, so it moves to grid 1. A later group with display
                            // index 6 has index 5, resets the count and binds grid 5 unshifted.
                            if (gridIndex != 0 && gridIndex % 5 == 0)
                            {
                                skippedCount = 0;
                            }

                            // The unbound test looks at the unshifted position, before the
                            // subtraction below; if a grid is already bound there, this group is
                            // not shown.
                            if (lstDataGrids[gridIndex].ItemsSource == null)
                            {
                                gridIndex -= skippedCount;
                                DataGrid dataGrid = lstDataGrids[gridIndex];
                                dataGrid.Visibility = Visibility.Visible;
                                dataGrid.ItemsSource = objParamUIObjectsCollection.GetParameterUIObjectCollection(groupName);
                                // Clears any selection so the details pane stays unchanged until
                                // the user picks a row.
                                dataGrid.SelectedItem = null;
                                dataGrid.SelectedIndex = -1;
                                // A refill after a device change removes the handlers of the
                                // earlier fill first, so each runs once.
                                dataGrid.CellEditEnding -= dataGrid_CellEditEnding;
                                dataGrid.SelectionChanged -= dataGrid_SelectionChanged;
                                dataGrid.BeginningEdit -= dataGrid_BeginningEdit;
                                dataGrid.CellEditEnding += dataGrid_CellEditEnding;
                                dataGrid.SelectionChanged += dataGrid_SelectionChanged;
                                dataGrid.BeginningEdit += dataGrid_BeginningEdit;

                                // For PSE only the header text changes below; the grid is already
                                // bound under the original group name. Start/Stop functions rows
                                // get the DisableRowStyle resource instead.
                                if (objDeviceStr == "PSE")
                                {
                                    if (paramGroup.name == "Initial commissioning")
                                    {
                                        groupName = "Motor data";
                                    }

                                    if (paramGroup.name == "Protections and faults")
                                    {
                                        groupName = "Protections";
                                    }

                                    if (paramGroup.name == "Analog input/output")
                                    {
                                        groupName = "Analog output";
                                    }

                                    if (paramGroup.name == "Start/Stop functions")
                                    {
                                        dataGrid.RowStyle = (Style)FindResource("DisableRowStyle");
                                    }
                                }

                                // Upper-cased with the invariant culture so the header does not
                                // depend on the user's culture.
                                dataGrid.Columns[0].Header = groupName.ToUpper(CultureInfo.InvariantCulture);
                                // Offline grids take the grey background and dark rows that match
                                // the colors set in the file constructor.
                                if (!bOnlineWindow)
                                {
                                    dataGrid.Background = GetBrush(OfflineBackgroundColor);
                                    dataGrid.ColumnHeaderStyle = (Style)FindResource("dgOfflineColHeaderStyle");
                                    dataGrid.RowBackground = GetBrush(OfflineRowBackgroundColor);
                                    dataGrid.BorderBrush = GetBrush(OfflineBackgroundColor);
                                }
                            }
                        }
                    }
                    else
                    {
                        skippedCount++;
                    }
                }

                // Clears the first grid's selection once more after all groups are bound.
                dataGrid1.SelectedIndex = -1;
            }
            catch (Exception ex)
            {
                // Errors are only logged; the user sees whichever grids were bound before the
                // failure.
                ErrorHandler.LogError(ex, false);
            }
        }

        /// <summary>
        /// Only committed edits are checked. For PSTX, committing the parameter named ID asks for
        /// confirmation first; any answer but Yes cancels the edit, restoring the old value, and
        /// e.Cancel stops the commit.
        /// </summary>
        private void dataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit)
            {
                return;
            }

            if (objDeviceStr == "PSTX")
            {
                ParameterUIObject parameter = e.EditingElement.DataContext as ParameterUIObject;
                if (parameter != null && parameter.Name == "ID")
                {
                    ConfirmWindow confirmWindow = new ConfirmWindow();
                    confirmWindow.Owner = Application.Current.MainWindow;
                    confirmWindow.Title = "Confirm Parameter Change";
                    confirmWindow.Text = "Changing the ID parameter will reset the IE parameters to their default values followed by a restart of the PSTX.\n\nAre you sure you want to change the ID parameter?";
                    // ShowDialog blocks until the user answers; DialogResult is a nullable bool,
                    // so closing the dialog counts the same as No.
                    confirmWindow.ShowDialog();
                    if (confirmWindow.DialogResult != true)
                    {
                        ((DataGrid)sender).CancelEdit();
                        e.Cancel = true;
                    }
                }
            }
        }

        /// <summary>
        /// PopulateParameters only binds grids whose ItemsSource is null, so this must run before a
        /// refill or the new data is ignored. Visibility is left as it is, so emptied grids stay
        /// visible with blank headers. Returns at once after Dispose, when the list is null.
        /// </summary>
        private void ResetAllDataGridsItemsSource()
        {
            if (lstDataGrids == null)
            {
                return;
            }

            foreach (DataGrid dataGrid in lstDataGrids)
            {
                dataGrid.Columns[0].Header = "";
                dataGrid.ItemsSource = null;
            }
        }

        /// <summary>
        /// Runs on the worker thread and receives the view model passed to RunWorkerAsync; each
        /// progress report is written to vm.Progress. The ResultCodeType from DownloadParameters
        /// becomes args.Result for the completed handler.
        /// </summary>
        private void DownloadParameters_DoWork(object sender, DoWorkEventArgs args)
        {
            ProgressIndicatorViewModel vm = (ProgressIndicatorViewModel)args.Argument;
            Progress<int> progress = new Progress<int>(value => vm.Progress = value);
            args.Result = objParamUIObjectsCollection.DownloadParameters(progress);
        }

        private static bool HasItems(string[] parameters)
        {
            // Null and empty arrays are treated alike.
            return parameters != null && parameters.Length != 0;
        }

        /// <summary>
        /// Writes the header, then one line per parameter, upper-casing each name in the current
        /// culture when toUpper is set. For a null or empty list nothing is written, not even the
        /// header.
        /// </summary>
        private static void AppendParameterList(StringBuilder message, string header, string[] parameters, bool toUpper)
        {
            if (!HasItems(parameters))
            {
                return;
            }

            message.Append(header);
            foreach (string parameter in parameters)
            {
                message.Append((toUpper ? parameter.ToUpper(CultureInfo.CurrentCulture) : parameter) + "\n");
            }
        }

        private void DownloadParameters_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs args)
        {
            // Runs on the UI thread after the worker ends and restores the cursor set to Wait in
            // DownloadParameters.
            Cursor = Cursors.Arrow;
            StringBuilder message = new StringBuilder();
            // A failed download, or one that threw, lists three kinds of rejected parameters. A
            // successful one lists only the safety and access-level kinds, and only when either is
            // non-empty.
            if (args.Error != null || (ResultCodeType)args.Result != ResultCodeType.OK)
            {
                // Error is tested first because reading Result after the worker threw raises an
                // exception; the short-circuit avoids that read.
                message.Append("Parameter download failed!");
                AppendParameterList(message, SafetyReasonsHeader, objParamUIObjectsCollection.ListParametersNotDownloadable, false);
                AppendParameterList(message, AccessLevelHeader, objParamUIObjectsCollection.ListParametersNotWritable, false);
                // Only this list is upper-cased: a failed parameter "ramp" is listed as "RAMP",
                // while the other two lists keep their case.
                AppendParameterList(message, "\n\nFailed to download the following parameters:\n", objParamUIObjectsCollection.ListParametersFailedDuringDownload, true);
                message.Append(SetParametersHint);
                MessageBox.Show(message.ToString(), ApplicationTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            if (HasItems(objParamUIObjectsCollection.ListParametersNotDownloadable) || HasItems(objParamUIObjectsCollection.ListParametersNotWritable))
            {
                message.Append("Downloading of parameters to Softstarter succeeded. But not all parameters were set.");
                AppendParameterList(message, SafetyReasonsHeader, objParamUIObjectsCollection.ListParametersNotDownloadable, false);
                AppendParameterList(message, AccessLevelHeader, objParamUIObjectsCollection.ListParametersNotWritable, false);
                message.Append(SetParametersHint);
                MessageBox.Show(message.ToString(), ApplicationTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // Reached only with an OK result and both the safety and access-level lists empty; the
            // failed list is not consulted on success.
            MessageBox.Show("Downloading of parameters to Softstarter succeeded.", ApplicationTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Downloads the parameters of this file to the connected device.
        /// </summary>
        /// <returns>Always true.</returns>
        public bool DownloadParameters()
        {
            // Callers should test OnlineWindow first, since the online window throws here.
            if (bOnlineWindow)
            {
                throw new NotSupportedException("Not supported on the Online window");
            }

            string question = string.Format(CultureInfo.CurrentCulture, "Do you want to download parameters from this file \"{0}\" to the Softstarter?", strFilePath);
            // Answering No also returns true, so the return value does not tell whether a download
            // took place.
            if (MessageBox.Show(question, "Confirm Download Parameters", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
            {
                return true;
            }

            // The completed handler sets the cursor back to the arrow.
            Cursor = Cursors.Wait;
            ProgressIndicatorViewModel vm = new ProgressIndicatorViewModel();
            ProgressIndicator progressIndicator = new ProgressIndicator();
            progressIndicator.Owner = Application.Current.MainWindow;
            progressIndicator.DataContext = vm;
            vm.Title = "Download parameters";
            vm.Text = "Downloading parameters to softstarter...";

            // RunWorkerAsync starts before ShowDialog; the modal dialog's message loop lets
            // RunWorkerCompleted run on the UI thread, show the result and then close the dialog,
            // which ends ShowDialog.
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += DownloadParameters_DoWork;
            worker.RunWorkerCompleted += (s, e) =>
            {
                DownloadParameters_RunWorkerCompleted(s, e);
                vm.Done = true;
                progressIndicator.Close();
            };
            worker.RunWorkerAsync(vm);
            progressIndicator.ShowDialog();
            return true;
        }

        /// <summary>
        /// Creates an HTML report of the parameters and opens it.
        /// </summary>
        public void Print()
        {
            try
            {
                // Loads the style sheet from the application base directory plus the static name,
                // writes an HTML file to the user's temp folder and opens it with Process.Start,
                // which uses the default program for .html. Any failure is logged, and the user
                // sees no message.
                XslCompiledTransform transform = new XslCompiledTransform();
                transform.Load(AppDomain.CurrentDomain.BaseDirectory + styleSheetFileName);
                string htmlFilePath;
                string fileName;
                if (!bOnlineWindow)
                {
                    // Unsaved edits are written back to the file first so the report matches the
                    // grids; the result of Save is not checked.
                    if (objParamUIObjectsCollection.IsCollectionChanged)
                    {
                        Save(strFilePath);
                    }

                    fileName = Path.GetFileNameWithoutExtension(strFilePath);
                    // Example: a file named Pump.xml gives Pump.html in the temp folder, replacing
                    // an earlier report of that name.
                    htmlFilePath = Path.GetTempPath() + fileName + ".html";
                    transform.Transform(strFilePath, htmlFilePath);
                }
                else
                {
                    // Device name and id come from StaticClass; an empty result falls back to a
                    // PSE prefix.
                    if (StaticClass.GetDeviceNameAndID() != string.Empty)
                    {
                        fileName = StaticClass.GetDeviceNameAndID() + " Parameters " + GetTimeStamp();
                    }
                    else
                    {
                        fileName = "PSE Parameters " + GetTimeStamp();
                    }

                    // The online window has no file, so the collection is serialized to a
                    // temporary XML file, transformed, and that XML is deleted; the HTML stays
                    // behind.
                    string xmlFilePath = Path.GetTempPath() + fileName + ".xml";
                    objParamUIObjectsCollection.Serialize(xmlFilePath, styleSheetFileName);
                    htmlFilePath = Path.GetTempPath() + fileName + ".html";
                    transform.Transform(xmlFilePath, htmlFilePath);
                    File.Delete(xmlFilePath);
                }

                System.Diagnostics.Process.Start(htmlFilePath);
            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex, false);
            }
        }

        /// <summary>
        /// Saves the parameters to the given file.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <returns>True if saving succeeded.</returns>
        public bool Save(string filePath)
        {
            try
            {
                // Writes to the given path without any dialog or message; any exception is logged
                // and reported only through the false return. Print uses this overload to flush
                // offline edits.
                objParamUIObjectsCollection.Serialize(filePath, styleSheetFileName);
            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex, false);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Saves the parameters; the online window asks for a file name.
        /// </summary>
        /// <returns>True if saving succeeded.</returns>
        public bool Save()
        {
            string filePath = "";
            try
            {
                // Online saves always ask for a path, offering a timestamped name in the
                // configured default folder; offline saves overwrite strFilePath without asking.
                if (bOnlineWindow)
                {
                    SaveFileDialog saveFileDialog = new SaveFileDialog();
                    saveFileDialog.InitialDirectory = Properties.Settings.Default.DefaultFilesSavePath;
                    saveFileDialog.Filter = ParameterFileFilter;
                    saveFileDialog.DefaultExt = "xml";
                    saveFileDialog.Title = "Save Parameters";
                    if (StaticClass.GetDeviceNameAndID() != string.Empty)
                    {
                        saveFileDialog.FileName = StaticClass.GetDeviceNameAndID() + " Parameters " + GetTimeStamp();
                    }
                    else
                    {
                        saveFileDialog.FileName = "PSE Parameters " + GetTimeStamp();
                    }

                    // ShowDialog returns a nullable bool; Cancel or closing the dialog gives
                    // false, and nothing is written.
                    if (!saveFileDialog.ShowDialog().Value)
                    {
                        return false;
                    }

                    filePath = saveFileDialog.FileName;
                }
                else
                {
                    filePath = strFilePath;
                }

                objParamUIObjectsCollection.Serialize(filePath, styleSheetFileName);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access and I/O failures show the exception message; filePath is still empty if
                // the failure came before a path was chosen.
                MessageBox.Show(string.Format(CultureInfo.CurrentCulture, SaveFailedWithReasonFormat, filePath, ex.Message), "Save Parameters", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
            catch (IOException ex)
            {
                MessageBox.Show(string.Format(CultureInfo.CurrentCulture, SaveFailedWithReasonFormat, filePath, ex.Message), "Save Parameters", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
            catch (Exception ex)
            {
                // Any other exception is logged and shown without its message.
                ErrorHandler.LogError(ex, false);
                MessageBox.Show(string.Format(CultureInfo.CurrentCulture, SaveFailedFormat, filePath), "Save Parameters", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Saves the parameters to a file chosen by the user.
        /// </summary>
        /// <returns>True if saving succeeded.</returns>
        public bool SaveAs()
        {
            string filePath = "";
            try
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.InitialDirectory = Properties.Settings.Default.DefaultFilesSavePath;
                saveFileDialog.Filter = ParameterFileFilter;
                saveFileDialog.DefaultExt = "xml";
                saveFileDialog.Title = "Save Parameters As";
                // A null or non-empty device id takes this branch and falls back to a PSTX prefix
                // when StaticClass gives no name; only an empty id gives the PSE prefix.
                if (objDeviceStr != string.Empty)
                {
                    if (StaticClass.GetDeviceNameAndID() != string.Empty)
                    {
                        saveFileDialog.FileName = StaticClass.GetDeviceNameAndID() + " Parameters " + GetTimeStamp();
                    }
                    else
                    {
                        saveFileDialog.FileName = "PSTX Parameters " + GetTimeStamp();
                    }
                }
                else
                {
                    saveFileDialog.FileName = "PSE Parameters " + GetTimeStamp();
                }

                // SaveAs changes neither strFilePath nor the title, so later Save calls on an
                // offline window still write to the original file.
                if (!saveFileDialog.ShowDialog().Value)
                {
                    return false;
                }

                filePath = saveFileDialog.FileName;
                objParamUIObjectsCollection.Serialize(filePath, styleSheetFileName);
            }
            catch (UnauthorizedAccessException ex)
            {
                MessageBox.Show(string.Format(CultureInfo.CurrentCulture, SaveFailedWithReasonFormat, filePath, ex.Message), "Save As Parameters", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
            catch (IOException ex)
            {
                MessageBox.Show(string.Format(CultureInfo.CurrentCulture, SaveFailedWithReasonFormat, filePath, ex.Message), "Save As Parameters", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex, false);
                MessageBox.Show(string.Format(CultureInfo.CurrentCulture, SaveFailedFormat, filePath), "Save As Parameters", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            return true;
        }

        private void dataGridBindingValidationError(object sender, ValidationErrorEventArgs e)
        {
            // Only logs; the text comes from the exception behind the validation error.
            Logger.WriteMessage("DataGrid Bingind Error: " + e.Error.Exception.Message);
        }

        /// <summary>
        /// Fills the details pane for the newly selected parameter. When the selection is cleared,
        /// as LostFocus and PopulateParameters do, the pane keeps showing the last parameter.
        /// </summary>
        private void dataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                DataGrid dataGrid = (DataGrid)sender;
                if (dataGrid.SelectedItem != null)
                {
                    ParameterUIObject parameter = dataGrid.SelectedItem as ParameterUIObject;
                    PopulateParameterDetailsPane(parameter);
                }
            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex, false);
            }
        }

        /// <summary>
        /// Blocks editing when the selected item is a parameter whose IsRowEnabled is false; a
        /// selection that is not a ParameterUIObject lets the edit go ahead.
        /// </summary>
        private void dataGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            try
            {
                DataGrid dataGrid = sender as DataGrid;
                if (dataGrid?.SelectedItem != null)
                {
                    if ((dataGrid.SelectedItem as ParameterUIObject)?.IsRowEnabled == false)
                    {
                        e.Cancel = true;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex, false);
            }
        }

        /// <summary>
        /// Enum parameters show the names of their Max, Min and Default values through
        /// GetEnumNameBasedOnValue; all others show each value's ToString. An empty Units string
        /// shows a dash.
        /// </summary>
        private void PopulateParameterDetailsPane(ParameterUIObject parameter)
        {
            string text = string.Empty;
            txtDesc.Text = parameter.Description;
            txtDesc.TextWrapping = TextWrapping.Wrap;

            if (!parameter.IsEnumType)
            {
                text = string.Format(CultureInfo.CurrentCulture, "Max :      " + parameter.MaxValue.ToString());
            }
            else
            {
                text = string.Format(CultureInfo.CurrentCulture, "Max :      " + parameter.GetEnumNameBasedOnValue(parameter.MaxValue));
            }

            lblMaximum.Content = text;

            if (!parameter.IsEnumType)
            {
                text = string.Format(CultureInfo.CurrentCulture, "Min  :      " + parameter.MinValue.ToString());
            }
            else
            {
                text = string.Format(CultureInfo.CurrentCulture, "Min  :      " + parameter.GetEnumNameBasedOnValue(parameter.MinValue));
            }

            lblMinimum.Content = text;

            if (!parameter.IsEnumType)
            {
                text = string.Format(CultureInfo.CurrentCulture, "Default :  " + parameter.DefaultValue.ToString());
            }
            else
            {
                text = string.Format(CultureInfo.CurrentCulture, "Default :  " + parameter.GetEnumNameBasedOnValue(parameter.DefaultValue));
            }

            // The default value goes into the label named lblFactValue.
            lblFactValue.Content = text;

            if (parameter.Units != string.Empty)
            {
                text = string.Format(CultureInfo.CurrentCulture, "Unit :     " + parameter.Units.ToString());
            }
            else
            {
                text = string.Format(CultureInfo.CurrentCulture, "Unit :     -");
            }

            lblUnits.Content = text;
        }

        /// <summary>
        /// Drops the selection when focus leaves the grid, so no row stays highlighted; the details
        /// pane keeps its text.
        /// </summary>
        private void dataGrid_LostFocus(object sender, RoutedEventArgs e)
        {
            DataGrid dataGrid = (DataGrid)sender;
            if (dataGrid.SelectedItem != null)
            {
                dataGrid.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// Connecting reloads the collection and rebinds the grids, with the reset first because
        /// PopulateParameters skips grids that still have a source. Disconnecting only empties the
        /// grids and leaves the collection's data loaded.
        /// </summary>
        private void OnDeviceChange(object sender, DeviceChangeEventArgs e)
        {
            try
            {
                if (e.Online)
                {
                    ResetAllDataGridsItemsSource();
                    objParamUIObjectsCollection.LoadParameterUIObjects();
                    PopulateParameters();
                }
                else
                {
                    ResetAllDataGridsItemsSource();
                }
            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex, false);
            }
        }

        /// <summary>
        /// Lets one click on an editable cell focus it and select it, or its whole row when the
        /// grid selects full rows, so the first click already gives focus and selection. e.Handled
        /// stays false, so the click still reaches the cell.
        /// </summary>
        private void DataGridCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DataGridCell cell = sender as DataGridCell;
            if (cell != null && !cell.IsEditing && !cell.IsReadOnly)
            {
                if (!cell.IsFocused)
                {
                    cell.Focus();
                }

                DataGrid dataGrid = FindVisualParent<DataGrid>(cell);
                if (dataGrid != null)
                {
                    if (dataGrid.SelectionUnit != DataGridSelectionUnit.FullRow)
                    {
                        if (!cell.IsSelected)
                        {
                            cell.IsSelected = true;
                        }
                    }
                    else
                    {
                        DataGridRow row = FindVisualParent<DataGridRow>(cell);
                        if (row != null && !row.IsSelected)
                        {
                            row.IsSelected = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks up the visual tree starting at the element itself, so a matching element returns
        /// itself. Returns null after the root, or after a parent that is not a UIElement.
        /// </summary>
        private static T FindVisualParent<T>(UIElement element) where T : UIElement
        {
            for (UIElement parent = element; parent != null; parent = VisualTreeHelper.GetParent(parent) as UIElement)
            {
                T correctlyTyped = parent as T;
                if (correctlyTyped != null)
                {
                    return correctlyTyped;
                }
            }

            return default(T);
        }

        /// <summary>
        /// A first click into a text box without keyboard focus selects all its text and focuses
        /// it; marking the event handled keeps the click from placing the caret and undoing the
        /// selection. Later clicks, with focus inside, behave as usual.
        /// </summary>
        private void Select_HandleMouseButton(object sender, MouseButtonEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox != null && !textBox.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                textBox.SelectAll();
                textBox.Focus();
            }
        }

        /// <summary>
        /// Scrolls the outer viewer by the raw wheel delta and marks the event handled so the
        /// nested grids do not take it. Example: one notch up gives a Delta of 120, moving an
        /// offset of 300 to 180.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scrollViewer = (ScrollViewer)sender;
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        private void DockableContent_Closing(object sender, CancelEventArgs e)
        {
            // The online window never closes. An offline window with no unsaved changes closes
            // without asking.
            if ((string)Tag == "Online")
            {
                e.Cancel = true;
                return;
            }

            if (objParamUIObjectsCollection.IsCollectionChanged)
            {
                MessageBoxResult result = MessageBox.Show("There are unsaved changes to the parameters. Do you want to save the changes ?.\n\nClicking on Yes will save to the same file,else if you want to save with a different file name then click on Cancel and then select Save As from menu.", ApplicationTitle, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                // Yes saves to the same file and keeps the window open if saving fails, after Save
                // has shown why. No closes and discards the changes. Cancel keeps the window open.
                if (result == MessageBoxResult.Yes)
                {
                    // Save on an offline window writes to strFilePath without a file dialog.
                    e.Cancel = !Save();
                    return;
                }

                if (result == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Releases the resources of this window.
        /// </summary>
        public void Dispose()
        {
            // Runs the managed cleanup and suppresses finalization of this object.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the collection and drops the grid list; a second call does nothing because
        /// bDisposed is already set.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!bDisposed)
            {
                if (disposing)
                {
                    if (objParamUIObjectsCollection != null)
                    {
                        objParamUIObjectsCollection.Dispose();
                    }

                    if (lstDataGrids != null)
                    {
                        lstDataGrids.Clear();
                        lstDataGrids = null;
                    }
                }
            }

            bDisposed = true;
        }
    }
}
