using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Globalization;
using System.Threading;

using Microsoft.Win32;

using AvalonDock;

using SoftstarterBL;
using SoftstarterBL.Variables;


using System.Xml.Serialization;


namespace SoftstarterServiceTool
{
    public partial class TroubleShootWindowPSTX : DockableContent, ITroubleShootWindow
    {
        #region members

        /// <summary>
        /// Bit flags so that both copy failures can be reported at once: ParameterError |
        /// EventlogError gives 0x03, and each flag is tested with a bitwise AND.
        /// </summary>
        private enum SaveResult
        {
            /// <summary>
            /// Zero means no failure, so a single comparison against OK covers both flags, and the
            /// callers build the success message only when the combined value is still zero.
            /// </summary>
            OK              = 0x00,
            ParameterError  = 0x01,
            EventlogError   = 0x02,
        };

        /// <summary>
        /// Same order as the items of cbProfibusDPVersion, so Array.IndexOf on this array gives the
        /// combo index when a draft is loaded.
        /// </summary>
        private string[] arrProfibus = new[] {"DP-V0","DP-V1","DP-V2"};

        /// <summary>
        /// Name part of the picked circuit diagram, set only by btnCktImgPath_Click. When it is
        /// set, the copy in the report folder takes this name and CreateGeneralInfoXmlElement
        /// stores that copy's path; when it is empty the name is taken from the path text instead.
        /// </summary>
        private String strCktDiagramFileName;
        /// <summary>
        /// Set only when the user picks a parameter file in btnParamFilePath_Click. When it is
        /// empty, SaveParameterEventlogCktDiagramFiles takes the copy name from txtParamFilePath,
        /// and CreateSoftstarterXmlElement leaves ParameterReportPath unset until the copy step
        /// fills it in.
        /// </summary>
        private String strParamFileName;
        /// <summary>
        /// Event log counterpart of strParamFileName, set only by btnEventlogFilePath_Click and
        /// used the same way for naming the copy and for EventlogReportPath.
        /// </summary>
        private String strEventlogFileName;
        /// <summary>
        /// Report object shared by the Create...XmlElement methods,
        /// SaveParameterEventlogCktDiagramFiles and Serialize. Each Create call assigns a fresh
        /// section object, so a second save in the same window replaces every section rather than
        /// adding to the earlier values.
        /// </summary>
        private TroubleShootData objTroubleShootData;
        /// <summary>
        /// True when the window was opened from a draft file. Device-dependent filling and the
        /// online backup of parameters and event log are then skipped, and the user-chosen files
        /// are copied instead.
        /// </summary>
        private bool offlineDraft;
        /// <summary>
        /// Anybus left LED radio buttons per module, keyed by the exact Content text of the
        /// cbAnybusVersion items. The left set is stored in the "UpperGreen" slot of the report.
        /// </summary>
        private Dictionary<string, RadioButton[]> abLeft;
        /// <summary>
        /// Anybus right LED radio buttons per module, stored in the "UpperRed" slot of the report.
        /// Keys must match the cbAnybusVersion item text.
        /// </summary>
        private Dictionary<string, RadioButton[]> abRight;
        /// <summary>
        /// Anybus LED grid per module. Its key order must follow the cbAnybusVersion item order,
        /// because a loaded draft turns a key into a combo index by its position.
        /// </summary>
        private Dictionary<string, Grid> abSelItems;

        /// <summary>
        /// A new instance is created on every report generation; only btnGenerateReport_Click uses
        /// it, and the sheet is written to xlFilepath by xlPrintOut.
        /// </summary>
        private Excel objExcel;

        /// <summary>
        /// Maps a softstarter type name to its list of rating IDs. Built in Initialize and used
        /// only to fill cbSoftstarterType and cbSoftstarterID.
        /// </summary>
        private Dictionary<string, string[]> dictSoftstarterTypes;

        /// <summary>
        /// Raised only when a live device is used. The handler writes the parameter backup to the
        /// path in the args and reports the outcome in SaveSuccess.
        /// </summary>
        public event EventHandler<SaveToFileEventArgs> ParametersBackupEvent;
        /// <summary>
        /// Event log counterpart of ParametersBackupEvent. The handler receives the destination
        /// path in the args and must set SaveSuccess; a false value sets EventlogError in the
        /// result of SaveParameterEventlogCktDiagramFiles.
        /// </summary>
        public event EventHandler<SaveToFileEventArgs> EventlogBackupEvent;
        
        #endregion

        /// <summary>
        /// Live form: offlineDraft stays false before Initialize runs, so the device data fields
        /// get filled. This is the only constructor that follows device online and offline changes.
        /// </summary>
        public TroubleShootWindowPSTX()
        {
            // Must come first, because Initialize reads and writes the named controls that
            // InitializeComponent creates.
            InitializeComponent();

            offlineDraft = false;
            this.Initialize();
            // Created after Initialize; nothing in Initialize touches the report object, so the
            // order here does not matter for it.
            this.objTroubleShootData = new TroubleShootData();
            // Marks this instance as the live form; the draft constructor sets "OfflineDraft"
            // instead, so code holding the window can tell the two kinds apart by Tag.
            Tag = "Offline";
            // Set title for window.
            base.Title = "Troubleshooting form";
            // With HideOnClose false, closing the tab closes the content instead of keeping it
            // hidden for reuse, so each new form starts from a fresh instance.
            base.HideOnClose = false;
            // Allows the form to sit as a document tab, float, or dock to any of the four borders
            // of the container.
            base.DockableStyle = DockableStyle.Document | DockableStyle.Floating | DockableStyle.LeftBorder | DockableStyle.RightBorder | DockableStyle.TopBorder | DockableStyle.BottomBorder;

            // The static event reports device online and offline changes so the file pickers
            // follow the connection state. The draft constructor does not subscribe, so a draft
            // keeps its pickers enabled whatever the device does.
            MainWindow.DeviceChangeEvent += OnDeviceChange;

        }

        /// <summary>
        /// Draft form: offlineDraft is set before Initialize so that no device values overwrite the
        /// fields. The draft is loaded afterwards, so its values win over the defaults.
        /// </summary>
        public TroubleShootWindowPSTX(string filePath)
        {
            InitializeComponent();
            // A null path throws here, after the controls exist but before Initialize or any draft
            // state is touched.
            if (filePath == null)
            {
                throw (new ArgumentNullException("filePath", "filePath cannot be null"));
            }
            offlineDraft = true;
            // Lets code holding the window tell a draft form from the live form, which uses
            // "Offline".
            Tag = "OfflineDraft";
            
            // Set title for window
            this.Title = Path.GetFileName(filePath);
            
            // Initialize still fills the version text boxes when a device is connected, because
            // that step checks only IsConnected; the draft values loaded below then replace them.
            Initialize();
            objTroubleShootData = new TroubleShootData();
            // Errors from a missing or malformed file are not caught here. They reach the caller,
            // and btnOpenReport_Click catches them, logs them and shows a load failure message.
            LoadTroubleShootDataFromDraftXML(filePath);
        }

        /// <summary>
        /// Holds the culture saved by SetEnglishCulture. Every SetEnglishCulture call must be
        /// paired with SetLocalCulture on each exit path.
        /// </summary>
        private static CultureInfo localCultureInfo;
        
        /// <summary>
        /// There is a single saved culture slot, so calls must not nest: a second SetEnglishCulture
        /// before this restore would save en-US as the local culture and the user's culture would
        /// not come back.
        /// </summary>
        internal static void SetLocalCulture()
        {
            //Restore local culture
            Thread.CurrentThread.CurrentCulture = localCultureInfo;
        }

        /// <summary>
        /// Switches the thread to en-US while the Excel sheet is written, so the output does not
        /// depend on the user's locale.
        /// </summary>
        internal static void SetEnglishCulture()
        {
            // Preserve local culture
            localCultureInfo = Thread.CurrentThread.CurrentCulture;
            // Only CurrentCulture changes; CurrentUICulture is left as it is, so only number and
            // date formatting in the written sheet is affected.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
        }

        /// <summary>
        /// Support for validating numeric inputs.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ValidateKeyPress(object sender, KeyEventArgs e)
        {
            // Only lets through digits from the main row and the numpad, Tab, and one decimal
            // separator matching the current culture ('.' or ','). Every other key, Backspace
            // included, is marked handled and dropped.
            var decimalPointKey = Key.OemPeriod;

            // char.Parse needs the separator to be exactly one character. The separator comes from
            // the thread culture, so the accepted key changes with the user's locale and with
            // SetEnglishCulture while a report is written.
            var currentDecimalPointChar = char.Parse(Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator);
            var allowDecimalPoint = false;
            
            // Add decimal point keys supported
            if (currentDecimalPointChar == '.')
            {
                decimalPointKey = Key.OemPeriod;
            }
            else if (currentDecimalPointChar == ',')
            {
                // Example: under a culture whose separator is ',' only Key.OemComma counts as the
                // decimal key, and pressing the period key is rejected like any other non-digit.
                decimalPointKey = Key.OemComma;
            }

            // Allow single decimal point. Only one decimal point allowed.
            if (e.Key == decimalPointKey)
            {
                // If current char is already a decimal point, do not allow the additional decimal point.
                if ((sender as TextBox).Text.IndexOf(currentDecimalPointChar) >= 0)
                {
                    allowDecimalPoint = false;
                }
                else
                {
                    // Because the test uses the current text, a selected decimal point that the
                    // key would replace still counts as present, so the new one is refused.
                    allowDecimalPoint = true;  // first decimalpoint, let it through.
                }
            }

            // Letter keys, minus signs and a second separator are all rejected here, because
            // allowDecimalPoint stays false for them.
            if (((e.Key < Key.NumPad0) || (e.Key > Key.NumPad9)) && ((e.Key < Key.D0) || (e.Key > Key.D9)) && (e.Key != Key.Tab)
                && !allowDecimalPoint)
                e.Handled = true;
        }

        /// <summary>
        /// Keyed by the TextBox Tag ("Phone" or "Email"). Phone takes an optional leading '+' and
        /// then at least three digits or spaces, so "+46 123" passes and "12" fails.
        /// </summary>
        private Hashtable regexFormats = new Hashtable {
            {"Phone", @"^\+?[\d\s]{3,}$" },
            {"Email", @"^([0-9a-zA-Z]([-.\w]*[0-9a-zA-Z])*@([0-9a-zA-Z][-\w]*[0-9a-zA-Z]\.)+[a-zA-Z]{2,9})$"  }
        };

        /// <summary>
        /// Tooltip text per TextBox Tag, shown on the error icon by CompletionValidation. For
        /// example the text "Sample Text" in an email field fails the Email pattern, so its icon
        /// shows "Enter a valid email".
        /// </summary>
        private Hashtable errorMessages = new Hashtable
        {
            {"Phone", "Valid phone numbers contains digits, numbers or spaces"},
            {"Email", "Enter a valid email" }
        };

        /// <summary>
        /// Per-TextBox validation state keyed by control Name. An entry must exist before the enum
        /// cast in the handlers below, because unboxing a missing (null) entry throws.
        /// </summary>
        private Hashtable validationStates = new Hashtable();
        /// <summary>
        /// Stored boxed in validationStates and unboxed with a cast in the handlers.
        /// </summary>
        enum ValidationStates { OK, ERROR };

        /// <summary>
        /// Runs on each typed chunk (e.Text), not on the whole text, so for Phone and Email it
        /// mostly just hides the error icon. The full check happens on LostFocus.
        /// </summary>
        private void RegexValidation(object sender, TextCompositionEventArgs e)
        {
            // Every TextBox wired to these handlers must carry the Tag "Phone" or "Email"; any
            // other Tag finds no pattern, and the Regex constructor throws on the null pattern.
            var targetTextbox = (TextBox)sender;
            // The pattern is built on each text input and is anchored with ^ and $, so each typed
            // chunk must match the whole pattern on its own. Typing "7" into a phone box gives
            // e.Text "7", which fails the Phone pattern because at least three characters are
            // needed, while pasting "123" as one chunk passes.
            var regex = new Regex((string)regexFormats[(string)targetTextbox.Tag]);
            
            if (regex.IsMatch(e.Text))
            {
                // Records OK so the mismatch branch below and CompletionValidation start from a
                // clean state.
                validationStates[targetTextbox.Name] = ValidationStates.OK;
                if (targetTextbox.Name == "txtCustomerEmail") imgCustomerEmailError.Visibility = Visibility.Hidden;
                else if (targetTextbox.Name == "txtCustomerPhone") imgCustomerPhoneError.Visibility = Visibility.Hidden;
                else if (targetTextbox.Name == "txtDRAVEVIOPhone") imgDRAVEVIOPhoneError.Visibility = Visibility.Hidden;
                else if (targetTextbox.Name == "txtDRAVEVIOEmail") imgDRAVEVIOEmailError.Visibility = Visibility.Hidden;
            }
            else
            {
                // Even on a mismatch the icon is hidden while typing, so an error appears only
                // after the field loses focus.
                if ((ValidationStates)validationStates[targetTextbox.Name] != ValidationStates.ERROR)
                {
                    if (targetTextbox.Name == "txtCustomerEmail") imgCustomerEmailError.Visibility = Visibility.Hidden;
                    else if (targetTextbox.Name == "txtCustomerPhone") imgCustomerPhoneError.Visibility = Visibility.Hidden;
                    else if (targetTextbox.Name == "txtDRAVEVIOPhone") imgDRAVEVIOPhoneError.Visibility = Visibility.Hidden;
                    else if (targetTextbox.Name == "txtDRAVEVIOEmail") imgDRAVEVIOEmailError.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// GotFocus always comes before typing or LostFocus, so this seeds the state and the casts
        /// in the other handlers never meet null.
        /// </summary>
        private void InitValidation(object sender, RoutedEventArgs e)
        {
            var targetTextbox = (TextBox)sender;

            // Only the first focus seeds OK; later focus events leave whatever state the field
            // already holds.
            if (validationStates[targetTextbox.Name] == null)
            {
                validationStates[targetTextbox.Name] = ValidationStates.OK;
            }
        }

        /// <summary>
        /// Full-text check on LostFocus. The error icon shows only for non-empty text that fails
        /// the pattern, and an empty field or a matching text hides it. This lets optional email
        /// fields stay blank, while CheckRegexFields reads the icons as the error state.
        /// </summary>
        private void CompletionValidation(object sender, RoutedEventArgs e)
        {
            var targetTextbox = (TextBox)sender;

            // Unlike RegexValidation this tests the whole text, so "0701 23" passes the Phone
            // pattern and "12a" fails it because a letter is not allowed.
            var regex = new Regex((string)regexFormats[(string)targetTextbox.Tag]);
            if (regex.IsMatch(targetTextbox.Text))
            {
                // A full match only records OK here; hiding the icon is left to the final block of
                // this method.
                validationStates[targetTextbox.Name] = ValidationStates.OK;
            }
            else if ((ValidationStates)validationStates[targetTextbox.Name] != ValidationStates.ERROR
                && !string.IsNullOrEmpty(targetTextbox.Text))
            {
                // Inside this branch the text is not empty, so the "Field is Mandatory" tooltip
                // can appear only for whitespace-only text such as "   ", which Trim reduces to
                // empty and which the Phone pattern rejects only when shorter than three
                // characters.
                if (targetTextbox.Name == "txtCustomerEmail")
                {
                    imgCustomerEmailError.Visibility = Visibility.Visible;
                    imgCustomerEmailError.ToolTip = (targetTextbox.Text.Trim().Equals(string.Empty)) ? "Field is Mandatory" : (string)errorMessages[(string)targetTextbox.Tag];
                }
                    
                if (targetTextbox.Name == "txtCustomerPhone")
                {
                    imgCustomerPhoneError.Visibility = Visibility.Visible;
                    imgCustomerPhoneError.ToolTip = (targetTextbox.Text.Trim().Equals(string.Empty)) ? "Field is Mandatory" : (string)errorMessages[(string)targetTextbox.Tag];
                }

                if (targetTextbox.Name == "txtDRAVEVIOPhone")
                {
                    imgDRAVEVIOPhoneError.Visibility = Visibility.Visible;
                    imgDRAVEVIOPhoneError.ToolTip = (targetTextbox.Text.Trim().Equals(string.Empty)) ? "Field is Mandatory" : (string)errorMessages[(string)targetTextbox.Tag];
                }

                if (targetTextbox.Name == "txtDRAVEVIOEmail")
                {
                    imgDRAVEVIOEmailError.Visibility = Visibility.Visible;
                    imgDRAVEVIOEmailError.ToolTip = (targetTextbox.Text.Trim().Equals(string.Empty)) ? "Field is Mandatory" : (string)errorMessages[(string)targetTextbox.Tag];
                }
            }


            // Empty or matching text hides the icon again, even if it was shown before, so a blank
            // or corrected field never counts as a regex error.
            if (string.IsNullOrEmpty(targetTextbox.Text) || regex.IsMatch(targetTextbox.Text))
            {
                if (targetTextbox.Name == "txtCustomerEmail") imgCustomerEmailError.Visibility = Visibility.Hidden;

                if (targetTextbox.Name == "txtCustomerPhone") imgCustomerPhoneError.Visibility = Visibility.Hidden;
                
                if (targetTextbox.Name == "txtDRAVEVIOPhone") imgDRAVEVIOPhoneError.Visibility = Visibility.Hidden;

                if (targetTextbox.Name == "txtDRAVEVIOEmail") imgDRAVEVIOEmailError.Visibility = Visibility.Hidden;
            }
        }


        /// <summary>
        /// Initializes the form controls.
        /// </summary>
        private void Initialize()
        {
            // Updating firmware version values
            if (BLInterface.Instance.IsConnected)
            {
                // Device versions are read only when connected. Draft loading later overwrites
                // these fields with the saved values.
                if (BLInterface.Instance.CommunicationMgr != null)
                {
                    // ToString with no culture argument formats with the thread culture, while the
                    // interface version below passes the invariant culture.
                    txtAppFirmwareVersion.Text = BLInterface.Instance.CommunicationMgr.VersionInformation.ApplicationFirmwareVersion.ToString();
                    txtCommInterfaceVersion.Text = BLInterface.Instance.CommunicationMgr.VersionInformation.CommunicationInterfaceVersion.ToString(CultureInfo.InvariantCulture);
                    txtBootFirmwareVersion.Text = BLInterface.Instance.CommunicationMgr.VersionInformation.BootFirmwareVersion.ToString();
                    txtMainBoardSerialNumber.Text = BLInterface.Instance.CommunicationMgr.VersionInformation.MainBoardSerialNumber.ToString();
                    txtMainBoardRevision.Text = BLInterface.Instance.CommunicationMgr.VersionInformation.MainBoardRevision.ToString();
                }
            }


            // Supported types and their ratings. Only the first type's IDs fill cbSoftstarterID,
            // since there is a single entry, and FillKnownDataFields selects type index 0.
            dictSoftstarterTypes = new Dictionary<string, string[]>()
            {
                {"PSTX", new [] {  "30","37","45","60","72","85","105","142","170","210","250","300","370","470","570","720","840","1050","1250"} }
            };
            
                
            // Each type adds its name to cbSoftstarterType and all of its IDs to one shared
            // cbSoftstarterID list. With the single entry this gives one type and nineteen IDs,
            // from "30" to "1250"; a second type would add its IDs to the same list.
            foreach (KeyValuePair<string, string[]> item in dictSoftstarterTypes)
            {
                cbSoftstarterType.Items.Add(item.Key);
                int i = 0;
                foreach(string value in item.Value)
                {                    
                    cbSoftstarterID.Items.Add(item.Value[i]);
                    i++;
                }
            }
                






            // The plain strings are the items, so SelectedValue equals the text saved in
            // ControlVoltageUnits and written to the sheet, and FillGeneralInfoData can select it
            // back by value.
            string[] comboData = { "AC", "DC" };
            cbControlVolt.ItemsSource = comboData;
            // Defaults are DC control voltage and kW rated power. Their string values are what
            // gets written to XML and matched on load.
            cbControlVolt.SelectedValue = cbControlVolt.Items[1];

            // Same pattern as the control voltage combo: "kW" and "HP" are both the items and the
            // stored values.
            string[] powerUnits = { "kW", "HP" };
            cbRtdPowerUnit.ItemsSource = powerUnits;
            cbRtdPowerUnit.SelectedValue = cbRtdPowerUnit.Items[0];

            // grdMfDate stays collapsed; nothing in this class makes it visible again.
            grdMfDate.Visibility = Visibility.Collapsed;
            // The inside delta radio starts disabled and nothing in this class enables it. A draft
            // can still check it through FillWiringTypeSelection, because IsChecked can be set in
            // code on a disabled control.
            rbWiringTypeInsideDelta.IsEnabled = false;

            // A live device supplies the parameter and event log through the backup events, so the
            // manual file pickers are disabled.
            if (!offlineDraft && StaticClass.DeviceOnlineFlag)
            {
                // Pickers are disabled only here and in OnDeviceChange. A draft form skips this
                // branch, so its pickers stay usable even while a device is online.
                txtParamFilePath.IsEnabled = false;
                txtEventlogFilePath.IsEnabled = false;
                btnEventlogFilePath.IsEnabled = false;
                btnParamFilePath.IsEnabled = false;
            }

            // Must run after the combos are filled, because it selects Items[0] of
            // cbSoftstarterType.
            FillKnownDataFields();

            // Each array lists a module's left LED radios in display order. GetUpperGreenLEDStatus
            // returns the caption of the first checked one, and FillUpperGreenLEDStatus checks the
            // first whose caption equals the saved text, so captions within one module must be
            // distinct.
            abLeft = new Dictionary<string, RadioButton[]>
            {
                { "DEVICENET" , new [] { abDeviceNetLeftOff,  abDeviceNetLeftGreen, abDeviceNetLeftFlashingGreen, abDeviceNetLeftRed, abDeviceNetLeftFlashingRed,  abDeviceNetLeftAlternatingRedGreen, abDeviceNetLeftUnknown }},
                { "PROFIBUS DPV1" , new [] { abProfibusLeftOff, abProfibusLeftGreen, abProfibusLeftFlashingGreen, abProfibusLeftFlashingRed1flash, abProfibusLeftFlashingRed2flash, abProfibusLeftUnknown}},
                { "MODBUS RTU" , new [] {  abModbusRTULeftOff, abModbusRTULeftYellow, abModbusRTULeftRed, abModbusRTULeftUnknown}},
                { "BACNET/IP" , new [] { abBacnetIPLeftOff, abBacnetIPLeftGreen, abBacnetIPLeftGreenFlashing, abBacnetIPLeftRed, abBacnetIPLeftRedFlashing, abBacnetIPLeftUnknown}},
                { "ETHERNET/IP" , new [] { abEthernetIPLeftOff, abEthernetIPLeftGreen, abEthernetIPLeftGreenFlashing, abEthernetIPLeftRed, abEthernetIPLeftRedFlashing, abEthernetIPLeftUnknown}},
                { "MODBUS TCP" , new [] { abModbusTCPLeftOff, abModbusTCPLeftGreen, abModbusTCPLeftGreenFlashing, abModbusTCPLeftRed, abModbusTCPLeftRedFlashing, abModbusTCPLeftUnknown}},
                { "PROFINET IO" , new [] { abProfinetLeftOff, abProfinetLeftGreen, abProfinetLeftGreen1Flash, abProfinetLeftGreenblinking, abProfinetLeftRed, abProfinetLeftRed1Flash, abProfinetLeftRed2flashes, abProfinetLeftRed3flashes, abProfinetLeftUnknown}},
                { "BACNET MS/TP" , new [] { abBacnetMSTPLeftOff, abBacnetMSTPLeftGreen, abBacnetMSTPLeftGreenFlashing, abBacnetMSTPLeftRed, abBacnetMSTPLeftRedFlashing, abBacnetMSTPLeftUnknown}},
                { "ETHERCAT IP" , new [] {  abEtherCATIPLeftOff, abEtherCATIPLeftGreen, abEtherCATIPLeftGreenBlinking, abEtherCATIPLeftGreenSingleFlash, abEtherCATIPLeftFlickering, abEtherCATIPLeftRed, abEtherCATIPLeftUnknown}},
                { "CANOPEN IO" , new [] { abCanOPENLeftOff, abCanOPENLeftGreen, abCanOPENLeftGreenBlinking,  abCanOPENLeftGreen1Flash, abCanOPENLeftGreenFlickering, abCanOPENLeftRed, abCanOPENLeftUnknown}}
            };

            // Right LED arrays differ in length per module, for example seven radios for DEVICENET
            // and five for PROFIBUS DPV1, and are read and restored the same way as abLeft through
            // the upper red slot.
            abRight = new Dictionary<string, RadioButton[]>
            {
                { "DEVICENET" , new [] { abDeviceNetRightOff,  abDeviceNetRightGreen, abDeviceNetRightFlashingGreen, abDeviceNetRightRed, abDeviceNetRightFlashingRed,  abDeviceNetRightAlternatingRedGreen, abDeviceNetRightUnknown } },
                { "PROFIBUS DPV1" , new [] { abProfibusRightOff, abProfibusRightGreen, abProfibusRightFlashingGreen, abProfibusRightRed, abProfibusRightUnknown}},
                { "MODBUS RTU" , new [] {  abModbusRTURightOff, abModbusRTURightGreen, abModbusRTURightRed, abModbusRTURightRedSingleFlash,  abModbusRTURightRedDoubleFlash, abModbusRTURightUnknown}},
                { "BACNET/IP" , new [] { abBacnetIPRightOff, abBacnetIPRightGreen, abBacnetIPRightRedGreenAlternating, abBacnetIPRightRed, abBacnetIPRightRedFlashing, abBacnetIPRightUnknown}},
                { "ETHERNET/IP" , new [] { abEthernetIPRightOff, abEthernetIPRightGreen, abEthernetIPRightGreenFlashing, abEthernetIPRightRed, abEthernetIPRightRedFlashing, abEthernetIPRightUnknown}},
                { "MODBUS TCP" , new [] { abModbusTCPRightOff, abModbusTCPRightGreen, abModbusTCPRightRed, abModbusTCPRightRedFlashing, abModbusTCPRightAlternatingRedGreen, abModbusTCPRightUnknown}},
                { "PROFINET IO" , new [] { abProfinetRightOff, abProfinetRightGreen, abProfinetRightGreen1flash, abProfinetRightRed, abProfinetRightAlternatingRedGreen, abProfinetRightUnknown}},
                { "BACNET MS/TP" , new [] { abBacnetMSTPRightOff, abBacnetMSTPRightGreen, abBacnetMSTPRightRed, abBacnetMSTPRightRedFlashing, abBacnetMSTPRightUnknown}},
                { "ETHERCAT IP" , new [] {  abEtherCATIPRightOff, abEtherCATIPRightRedBlinking, abEtherCATIPRightRedSingleFlash, abEtherCATIPRightRedDoubleFlash, abEtherCATIPRightRed, abEtherCATIPRightFlickering, abEtherCATIPRightUnknown}},
                { "CANOPEN IO" , new [] { abCanOPENRightOff, abCanOPENRightRedSingleFlash, abCanOPENRightRedFlickering, abCanOPENRightRedDoubleFlash, abCanOPENRightRed, abCanOPENRightUnknown}}

            };


            // Each key maps to the grid shown by grid_ChangeVisibility. A module combo item whose
            // text is not a key makes that method and the Anybus LED getters throw
            // KeyNotFoundException, and a new module needs entries in all three dictionaries plus
            // gridAB_CollapsAll.
            abSelItems = new Dictionary<string, Grid>
                {
                    { "DEVICENET", gridABDeviceNet},
                    { "PROFIBUS DPV1", gridABProfibus},
                    { "MODBUS RTU", gridABModbusRTU},
                    { "BACNET/IP", gridABBacnetIP},
                    { "ETHERNET/IP", gridABEthernetIP},
                    { "MODBUS TCP", gridABModbusTCP},
                    { "PROFINET IO", gridABProfinet},
                    { "BACNET MS/TP", gridABBacnetMSTP},
                    { "ETHERCAT IP", gridABEtherCATIP},
                    { "CANOPEN IO", gridABCanOPEN}
                };

        }

        /// <summary>
        /// Only for a live, non-draft form. motor_run_time is divided by 3600 and shown with at most
        /// one decimal, so 5400 gives "1.5", 12345 gives "3.4" and 450000 gives "125".
        /// </summary>
        private void FillKnownDataFields()
        {
            // Same live-device test used elsewhere: not a draft and the static DeviceOnlineFlag
            // set.
            if (!offlineDraft && StaticClass.DeviceOnlineFlag)
            {
                // Selecting Items[0] raises cbSoftstarterType_SelectionChanged, which keeps inside
                // delta wiring disabled.
                cbSoftstarterType.SelectedValue = cbSoftstarterType.Items[0];
                // The device's ID parameter is written as the combo Text rather than picked by
                // index from the ID list.
                cbSoftstarterID.Text = BLInterface.Instance.ParameterMgr.GetParameter("ID").Value.ToString();
                // The symbol value is read with the current culture but shown with the invariant
                // culture, so the hours always use '.' as decimal separator in the text box and in
                // the written sheet.
                txtOperationTime.Text = ((Convert.ToDouble(BLInterface.Instance.SymblManager.GetSymbol("motor_run_time").Value, CultureInfo.CurrentCulture) / 3600)).ToString("0.#",CultureInfo.InvariantCulture);
            }

        }

        private void LoadDummyValues()
        {
            txtCustomer.Text = "Sample Customer Ltd, Example Park, Country";
            txtCustomerContactPerson.Text = "Alex Sample";
            txtCustomerPhone.Text = "+00-000-000000000";
            txtCustomerEmail.Text = "Sample Text";
            txtCustomerCountry.Text = "Sweden";
            txtDRAVEVIOContactPerson.Text = "Chris Example";
            txtDRAVEVIOPhone.Text = "+00-000-000000000";
            txtDRAVEVIOEmail.Text = "Sample Text";
            txtDRAVEVIOCountry.Text = "finland";
            txtOrderCode.Text = "1sf4563890-56";
            txtSerialNumber.Text = "4567-8976-5674";
            txtMainsVoltage.Text = "415";
            txtMainsFreq.Text = "50";
            txtSupplyVoltage.Text = "210";
            txtSupplyFreq.Text = "50";
            txtMotorRatedPower.Text = "5";
            txtMotorRatedCurrent.Text = "20";          
            rbHPPump.IsChecked = true;
            txtEstimatedStartTime.Text = "13";
            txtOperationalCurrent.Text = "120";
            rbCapacitorsYes.IsChecked = true;
            rbSlipRingNo.IsChecked = true;
            txtOperationTime.Text = "233";
            rbReadyFlashing.IsChecked = true;
            rbRunOff.IsChecked = true;
            rbProtectionOff.IsChecked = true;
            rbFaultFlashing.IsChecked = true;
            txtPLC.Text = "Allen Bradley";
            txtFBPlugSlNo.Text = "145556hjhjd 787";

        }

        /// <summary>
        /// Order of steps: mandatory check, regex check, offline file prompts, report folder, XML
        /// (only if the save dialog is accepted), then the Excel sheet. Any exception is logged and
        /// shown as a generic failure.
        /// </summary>
        private void btnGenerateReport_Click(object sender, RoutedEventArgs e)
        {
            var strReportDir = "";
            // Declared outside the try so the catch block can test whether the culture switch
            // before the Excel step was reached.
            String xlFilepath = "";
            String xmlFilePath = "";
            // Starts with both error flags set, so if the save dialog is cancelled the final
            // message reports both files as not saved.
            SaveResult saveResult = SaveResult.ParameterError | SaveResult.EventlogError;

            try
            {
                // Check if mandatory fields are filled
                if (CheckMandatoryFiledsAreEntered())
                {
                    // The check has already shown its own dialog listing every missing field, so
                    // the method stops before any folder or file is created.
                    return;
                }

                // Check if regex validated fields are valid
                if (CheckRegexFields())
                {
                    // Same early exit for invalid phone or email fields; CheckRegexFields shows
                    // the list first.
                    return;
                }

                // With no live device the files come only from the Softstarter data tab. An empty
                // path asks for confirmation, and "No" (the default) aborts.
                if (offlineDraft || (!StaticClass.DeviceOnlineFlag))
                {
                    if (string.IsNullOrEmpty(txtParamFilePath.Text))
                    {
                        MessageBoxResult paramResult = MessageBox.Show("You have not provided the Parameter settings report in the Softstarter data tab for generating Troubleshooting report.\nDo you want to continue with out parameter settings saved to report directory?", "Troubleshooting Report", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                        if (paramResult == MessageBoxResult.No)
                        {
                            return;
                        }
                    }

                    if (string.IsNullOrEmpty(txtEventlogFilePath.Text))
                    {
                        MessageBoxResult eventResult = MessageBox.Show("You have not provided the Event Log report in the Softstarter data tab for generating Troubleshooting report.\nDo you want to continue with out Event Log saved to report directory?", "Troubleshooting Report", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                        if (eventResult == MessageBoxResult.No)
                        {
                            return;
                        }
                    }
                }

                // creating and initializing a variable with current date && time
                var strCurrentDateTime = DateTime.Now.ToString("ddMMMyyyy HHmm", System.Globalization.CultureInfo.CurrentCulture);

                // strCurrentDateTime was formatted with the local culture before SetEnglishCulture
                // runs, so the folder and backup file names carry the local month abbreviation
                // while the sheet date written later uses English.
                var objSFD = new SaveFileDialog();
                
                // Creating a folder name for Report's Directory
                var folderName = "";
                // The folder name carries a timestamp to the minute, for example "PSTX
                // Troubleshooting Report 05Mar2024 1432". Two reports in the same minute share the
                // folder.
                if (StaticClass.GetDeviceNameAndID() != String.Empty)
                    folderName = StaticClass.GetDeviceNameAndID() + " Troubleshooting Report " + strCurrentDateTime;
                else
                    folderName = "PSTX Troubleshooting Report " + strCurrentDateTime;


                // An existing folder of the same name is emptied first. Files from an earlier
                // report in the same minute are deleted, and the later File.Copy calls do not fail
                // on existing names.
                strReportDir = System.IO.Path.Combine(Properties.Settings.Default.TroubleShootReportsPath, folderName);

                // Creating the directory for rpeort if not already present
                if (!Directory.Exists(strReportDir))
                    Directory.CreateDirectory(strReportDir);
                else
                {
                    //clearing the report directory of all the existing files
                    foreach (var instFile in Directory.GetFiles(strReportDir))
                    {
                        // Only files are deleted; any subfolders left in an existing report folder
                        // stay untouched.
                        File.Delete(instFile);
                    }
                }

                // Setting Save File Dialog Box Properties
                if (StaticClass.GetDeviceNameAndID() != String.Empty)
                    objSFD.FileName = StaticClass.GetDeviceNameAndID() + " Troubleshooting Report";
                else
                    objSFD.FileName = "PSTX Troubleshooting Report";
                // The dialog opens in the timestamped folder, but the user may choose any other
                // folder, which then replaces strReportDir for the XML, the copies, the sheet and
                // the final dialog.
                objSFD.InitialDirectory = (strReportDir);
                objSFD.Filter = "Troubleshooting Reports(*.xml)|*.xml";
                objSFD.DefaultExt = "xml";
                objSFD.Title = "Save Troubleshooting Report";

                // ShowDialog returns a nullable bool; for this dialog it is true or false, so
                // .Value gives the accepted flag.
                var blnResult = objSFD.ShowDialog().Value;

                // storing the report directory path to a variable; a cancelled dialog keeps the
                // report folder made above
                if (blnResult)
                    strReportDir = Path.GetDirectoryName(objSFD.FileName);
                // Path for xml file
                xmlFilePath = strReportDir + "\\" + objSFD.SafeFileName;

                if (blnResult)
                {
                    // The elements must be built before SaveParameterEventlogCktDiagramFiles,
                    // which then overwrites the parameter and event log paths with the actual copy
                    // destinations.
                    CreateSiteInfoXMLElement();
                    // Passed the folder chosen in the dialog, so the stored circuit diagram path
                    // points to where the copy is about to be made.
                    CreateGeneralInfoXmlElement(strReportDir);
                    CreateFaultDescriptionXmlElement();
                    CreateSoftstarterXmlElement(strReportDir);
                    CreateFieldbusXmlElement();

                    // Replaces the initial both-failed value with the real outcome of the copies
                    // or device backups, all placed in the chosen folder.
                    saveResult = SaveParameterEventlogCktDiagramFiles(strReportDir, strCurrentDateTime);

                    // The XML goes to the dialog's file name inside strReportDir; it is written
                    // after the copy step so it holds the final file paths.
                    Serialize(objTroubleShootData, xmlFilePath);
                }

                // Path of xls file
                xlFilepath = strReportDir + "\\" + folderName + ".xls";

                // Writing to Excel Sheet
                SetEnglishCulture();
                // The Excel sheet is written even when the XML dialog was cancelled.
                objExcel = new Excel();

                // Excel must start before a workbook can be created; a false result from XLstart
                // goes to the error branch below, which restores the culture and returns.
                if (objExcel.XLstart() == true)
                {
                    if (objExcel.xlNewWorkBook() == true)
                    {
                        // Formatted after SetEnglishCulture, so the month abbreviation in column 0
                        // is English whatever the user's locale.
                        var strExportDateTime = DateTime.Now.ToString("ddMMMyyyy", System.Globalization.CultureInfo.CurrentCulture);
                        // Fixed cell layout, one value per column in row 0. Column 0 holds the
                        // export date, and any consumer of the sheet relies on these indices.
                        objExcel.xlPrintBufCol(new string[] { strExportDateTime }, 0, 0);

                        // general infomation
                        objExcel.xlPrintBufCol(new string[] { txtCustomer.Text }, 0, 1);
                        // Site data takes columns 1 to 9 in the same order as the form: customer
                        // name, contact, phone, email and country, then the DRAVEVIO contact,
                        // phone, email and country.
                        objExcel.xlPrintBufCol(new string[] { txtCustomerContactPerson.Text }, 0, 2);
                        objExcel.xlPrintBufCol(new string[] { txtCustomerPhone.Text }, 0, 3);
                        objExcel.xlPrintBufCol(new string[] { txtCustomerEmail.Text }, 0, 4);
                        objExcel.xlPrintBufCol(new string[] { txtCustomerCountry.Text }, 0, 5);
                        objExcel.xlPrintBufCol(new string[] { txtDRAVEVIOContactPerson.Text }, 0, 6);
                        objExcel.xlPrintBufCol(new string[] {txtDRAVEVIOPhone.Text }, 0, 7);
                        objExcel.xlPrintBufCol(new string[] { txtDRAVEVIOEmail.Text }, 0, 8);
                        objExcel.xlPrintBufCol(new string[] {txtDRAVEVIOCountry.Text }, 0, 9);


                        // Type and rating joined without a separator, for example "PSTX" and "105"
                        // give "PSTX105". Both selections are guaranteed by the mandatory check.
                        var strSoftstarterName = cbSoftstarterType.SelectedValue.ToString() + cbSoftstarterID.SelectedValue.ToString();
                        objExcel.xlPrintBufCol(new string[] {strSoftstarterName }, 0, 10);

                        // Version columns 11 to 15 are filled only from a connected device, never
                        // from the text boxes.
                        if (BLInterface.Instance.IsConnected && BLInterface.Instance.CommunicationMgr != null)
                        {
                            // The version values are read fresh from the device here, so a form
                            // opened without a connection leaves columns 11 to 15 empty even if
                            // the text boxes hold values.
                            var strMainBoardSerial = BLInterface.Instance.CommunicationMgr.VersionInformation.MainBoardSerialNumber.ToString();
                            var strMainBoardRev = BLInterface.Instance.CommunicationMgr.VersionInformation.MainBoardRevision.ToString();
                            var strbootFirmRev = BLInterface.Instance.CommunicationMgr.VersionInformation.BootFirmwareVersion.ToString();
                            var strAppFirmRev = BLInterface.Instance.CommunicationMgr.VersionInformation.ApplicationFirmwareVersion.ToString();
                            var strInterfaceRev = BLInterface.Instance.CommunicationMgr.VersionInformation.CommunicationInterfaceVersion.ToString(CultureInfo.InvariantCulture);

                            objExcel.xlPrintBufCol(new string[] { strMainBoardSerial }, 0, 11);
                            objExcel.xlPrintBufCol(new string[] { strMainBoardRev }, 0, 12);
                            objExcel.xlPrintBufCol(new string[] { strbootFirmRev }, 0, 13);
                            objExcel.xlPrintBufCol(new string[] { strAppFirmRev }, 0, 14);
                            objExcel.xlPrintBufCol(new string[] { strInterfaceRev }, 0, 15);
                        }

                        // Product identity goes to columns 16, 17, 19, 20 and 21: order code,
                        // serial number, commission date, purchase order and product upgraded.
                        objExcel.xlPrintBufCol(new string[] {txtOrderCode.Text }, 0, 16);
                        objExcel.xlPrintBufCol(new string[] { txtSerialNumber.Text }, 0, 17);
                        // Commission date
                        var dtCommissionDate = Convert.ToDateTime(dpCommissionDate.SelectedDate);
                        // Convert.ToDateTime turns a null SelectedDate into DateTime.MinValue, so
                        // an unset commission date is written as that minimum date in
                        // year-month-day form.
                        objExcel.xlPrintBufCol(new string[] { dtCommissionDate.ToString("yyyy-MM-dd") }, 0, 19);

                        objExcel.xlPrintBufCol(new string[] { txtPurchaseOrder.Text }, 0, 20);

                        var strProdUpgrarded = GetProductUpgraded();
                        objExcel.xlPrintBufCol(new string[] { strProdUpgrarded }, 0, 21);

                        // Operating Conditions
                        objExcel.xlPrintBufCol(new string[] { txtMainsVoltage.Text }, 0, 22);
                        objExcel.xlPrintBufCol(new string[] { txtMainsFreq.Text }, 0, 23);

                        objExcel.xlPrintBufCol(new string[] { txtSupplyVoltage.Text }, 0, 24);
                        objExcel.xlPrintBufCol(new string[] { txtSupplyFreq.Text }, 0, 25);

                        objExcel.xlPrintBufCol(new string[] { txtControlVolt.Text }, 0, 26);
                        // Relies on a selection in cbControlVolt; Initialize selects "DC", and a
                        // draft holding an unmatched unit leaves SelectedValue null, which makes
                        // ToString throw into the catch below.
                        var strControlVoltUnits = cbControlVolt.SelectedValue.ToString();
                        objExcel.xlPrintBufCol(new string[] { strControlVoltUnits }, 0, 27);

                        objExcel.xlPrintBufCol(new string[] { txtMotorRatedCurrent.Text }, 0, 28);
                        objExcel.xlPrintBufCol(new string[] { txtOperationalCurrent.Text }, 0, 29);
                        objExcel.xlPrintBufCol(new string[] { txtMotorRatedPower.Text }, 0, 30);
                        // SelectedItem gives the same string as SelectedValue would, because the
                        // items are plain strings.
                        var strRatedpowerUnitsSelection = cbRtdPowerUnit.SelectedItem.ToString();

                        objExcel.xlPrintBufCol(new string[] { strRatedpowerUnitsSelection }, 0, 31);
                        objExcel.xlPrintBufCol(new string[] { txtEstimatedStartTime.Text }, 0, 32);
                        var strLoadTypeSelection = GetLoadTypeSelection();
                        objExcel.xlPrintBufCol(new string[] { strLoadTypeSelection }, 0, 33);
                        var strWiringTypeUsedSelection = GetWiringTypeUsedSelection();
                        objExcel.xlPrintBufCol(new string[] { strWiringTypeUsedSelection }, 0, 34);
                        var bypassConUsedSelection = GetByPassContacterUsed();
                        objExcel.xlPrintBufCol(new string[] { bypassConUsedSelection }, 0, 35);
                        var lineConUsedSelection = GetLineContacterUsed();
                        objExcel.xlPrintBufCol(new string[] { lineConUsedSelection }, 0, 36);
                        var capasConUsedSelection = GetCapacitorsUsedSelection();
                        objExcel.xlPrintBufCol(new string[] { capasConUsedSelection }, 0, 37);
                        var slipRingUsedSelection = GetSlipRingMotorSelection();
                        objExcel.xlPrintBufCol(new string[] { slipRingUsedSelection }, 0, 38);
                        var shortCktPreconUsedSelection = GetShortCktProtectionUsedSelection();
                        objExcel.xlPrintBufCol(new string[] { shortCktPreconUsedSelection }, 0, 39);

                        var unitWorked = GetUnitWorked();
                        objExcel.xlPrintBufCol(new string[] { unitWorked }, 0, 40);

                        // Fault //
                        objExcel.xlPrintBufCol(new string[] { txtOperationTime.Text }, 0, 41);
                        var faultWhenOccuredSelection = GetWhenFaultOccuredSelection();
                        objExcel.xlPrintBufCol(new string[] { faultWhenOccuredSelection }, 0, 42);
                        // Description of fault
                        var strDescription = new TextRange(rtbFaultDescription.Document.ContentStart, rtbFaultDescription.Document.ContentEnd).Text;
                        // TextRange text of a RichTextBox ends with the final paragraph break, so
                        // the cell text carries a trailing line break.
                        objExcel.xlPrintBufCol(new string[] { strDescription }, 0, 43);

                        var strReadyStatusSelection = GetReadyLEDStatus();
                        objExcel.xlPrintBufCol(new string[] { strReadyStatusSelection }, 0, 44);
                        var strRunStatusSelection = GetRunLEDStatus();
                        objExcel.xlPrintBufCol(new string[] { strRunStatusSelection }, 0, 45);
                        var strProtectionStatusSelection = GetProtectionLEDStatus();
                        objExcel.xlPrintBufCol(new string[] { strProtectionStatusSelection }, 0, 46);
                        var strFaultStatusSelection = GetFaultLEDStatus();
                        objExcel.xlPrintBufCol(new string[] { strFaultStatusSelection }, 0, 47);
                        objExcel.xlPrintBufCol(new string[] { txtFaultCode.Text }, 0, 48);
                        // True only when Yes is checked; a null IsChecked would make .Value throw,
                        // while the getter below returns the same answer as text.
                        var fieldbusUsedSelection = rbFieldbusYes.IsChecked.Value;

                        var fieldbusUsed = GetIsFieldbusUsedSelection();
                        objExcel.xlPrintBufCol(new string[] { fieldbusUsed }, 0, 49);

                        // PLC, plug serial number and fieldbus type (columns 50 to 52) are written
                        // only when "Yes" is selected. The LED columns follow regardless.
                        if (fieldbusUsedSelection)
                        {
                            objExcel.xlPrintBufCol(new string[] { txtPLC.Text }, 0, 50);
                            objExcel.xlPrintBufCol(new string[] { txtFBPlugSlNo.Text }, 0, 51);

                            var WhichFieldbusUsedSelection = GetWhichFieldbusUsedSelection();
                            objExcel.xlPrintBufCol(new string[] { WhichFieldbusUsedSelection }, 0, 52);
                        }

                        // In Anybus mode columns 53 and 54 carry the selected module's left and
                        // right LED captions, and columns 55 and 56 are written empty.
                        var strABUpperGreenStatus = GetUpperGreenLEDStatus();
                        objExcel.xlPrintBufCol(new string[] { strABUpperGreenStatus }, 0, 53);
                        var strABUpperRedStatus = GetUpperRedLEDStatus();
                        objExcel.xlPrintBufCol(new string[] { strABUpperRedStatus }, 0, 54);
                        var strABLowerGreenStatus = GetLowerGreenLEDStatus();
                        objExcel.xlPrintBufCol(new string[] { strABLowerGreenStatus }, 0, 55);
                        var strABLowerRedStatus = GetLowerRedLEDStatus();
                        objExcel.xlPrintBufCol(new string[] { strABLowerRedStatus }, 0, 56);

                        // Each failure path restores the local culture before returning. Otherwise
                        // the thread would stay on en-US.
                        if (!objExcel.xlPrintOut(false, xlFilepath))
                        {
                            MessageBox.Show("Failed to create Troubleshooting excel report", "SoftstarterCare™ - Service Engineer Tool", MessageBoxButton.OK, MessageBoxImage.Error);
                            SetLocalCulture();
                            return;
                        }
                    }
                }
                else
                {
                    MessageBox.Show("Failed to create the Troubleshooting excel report", "SoftstarterCare™ - Service Engineer Tool", MessageBoxButton.OK, MessageBoxImage.Error);
                    SetLocalCulture();
                    return;
                }

                // Restores the user's culture before any dialog below, so later formatting follows
                // the locale again.
                SetLocalCulture();

                // Show Troubleshooting Report Message
                var stbErrors = new StringBuilder();

                // Example: ParameterError alone (0x01) lists only the parameter line; OK shows
                // only the success line, and the dialog then adds the folder.
                if (saveResult != SaveResult.OK)
                {
                    stbErrors.AppendLine("The Following errors occured while generating report: ");
                    // Convert.ToBoolean of the masked enum is true for any non-zero result, for
                    // example 0x03 & 0x01 gives 0x01, which is true.
                    if (Convert.ToBoolean(saveResult & SaveResult.ParameterError))
                    {
                        stbErrors.AppendLine("\t Error in saving the parameters to report directory");
                    }

                    if (Convert.ToBoolean(saveResult & SaveResult.EventlogError))
                    {
                        stbErrors.AppendLine("\t Error in saving the event log to report directory");
                    }
                }
                else
                {
                    stbErrors.AppendLine("Troubleshooting Report is successfully saved at :");
                }

                // strReportDir is the dialog's folder when the save was accepted and the
                // timestamped folder when it was cancelled, so the dialog always points at where
                // the sheet was written.
                var objReportCompleteDlg = new TroubleShootReportOnGenerateCompleteDialog();
                objReportCompleteDlg.SetReportMessage(stbErrors.ToString());
                objReportCompleteDlg.Owner = StaticClass.ContainerWindow;
                objReportCompleteDlg.SetReportDirectory(strReportDir);
                objReportCompleteDlg.ShowDialog();

            }
            catch (Exception ex)
            {
                // xlFilepath is set just before the switch to en-US, so the local culture is
                // restored whenever the switch was made.
                if (!string.IsNullOrEmpty(xlFilepath))
                    SetLocalCulture();
                Common.ErrorHandler.LogError(ex, false);
                MessageBox.Show("Failed to generate the Troubleshooting report", "SoftstarterCare™ - Service Engineer Tool", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads the error icons set by CompletionValidation, so only fields that lost focus with
        /// invalid, non-empty text are reported. Returns true when generation must stop.
        /// </summary>
        private bool CheckRegexFields()
        {
            bool isSomeErrorFound = false;
            // Entries are joined with '\r' and shown together, so several invalid fields appear in
            // one dialog.
            String errors = "The Following fields are not valid: \r";

            if (imgCustomerEmailError.Visibility == Visibility.Visible)
            {
                isSomeErrorFound = true;
                errors += "\t- Customer Email\r";
            }

            if (imgCustomerPhoneError.Visibility == Visibility.Visible)
            {
                isSomeErrorFound = true;
                errors += "\t- Customer Phone\r";
            }

            if (imgDRAVEVIOEmailError.Visibility == Visibility.Visible)
            {
                isSomeErrorFound = true;
                errors += "\t- DRAVEVIO Email\r";
            }


            if (imgDRAVEVIOPhoneError.Visibility == Visibility.Visible)
            {
                isSomeErrorFound = true;
                errors += "\t- DRAVEVIO Phone\r";
            }

            if (isSomeErrorFound)
            {
                // Passes "Error" to the dialog constructor, unlike CheckMandatoryFiledsAreEntered,
                // which uses the parameterless one for missing fields.
                var errDlg = new TroubleShootShowMandatoryFields("Error")
                {
                    Owner = StaticClass.ContainerWindow
                };
                errDlg.SetMessage(errors);
                errDlg.ShowDialog();
            }

            return isSomeErrorFound;
        }

        /// <summary>
        /// Returns true if any mandatory field is missing, after listing all of them in one dialog.
        /// Text fields are trimmed, so whitespace-only input counts as empty.
        /// </summary>
        private bool CheckMandatoryFiledsAreEntered()
        {
            bool isSomeErrorFound = false;
            String errors = "The Following fields are mandatory: \r";

            // Only the customer name, contact person and phone are required from the site section;
            // the email fields and every DRAVEVIO field may stay empty.
            if (string.IsNullOrEmpty(txtCustomer.Text.Trim()))
            {
                isSomeErrorFound = true;
                errors += "\t- Customer \r";
            }

            if (string.IsNullOrEmpty(txtCustomerContactPerson.Text.Trim()))
            {
                isSomeErrorFound = true;
                errors += "\t- Contact Person (customer)\r";
            }

            if (string.IsNullOrEmpty(txtCustomerPhone.Text.Trim()))
            {
                isSomeErrorFound = true;
                errors += "\t- Phone (customer)\r";
            }


            // Both the type and the rating must be selected.
            if (cbSoftstarterType.SelectedItem == null || cbSoftstarterID.SelectedItem == null)
            {
                // Both combos share one message line, so a missing rating alone is still reported
                // as "Softstarter Type".
                isSomeErrorFound = true;
                errors += "\t- Softstarter Type\r";
            }

            if (string.IsNullOrEmpty(txtSerialNumber.Text.Trim()))
            {
                isSomeErrorFound = true;
                errors += "\t- Serial Number\r";
            }

            if (string.IsNullOrEmpty(txtMainsVoltage.Text.Trim()))
            {
                isSomeErrorFound = true;
                errors += "\t- Operational Voltage/Main Voltage (Ue):Voltage\r";
            }

            if (string.IsNullOrEmpty(txtMainsFreq.Text.Trim()))
            {
                isSomeErrorFound = true;
                errors += "\t- Operational Voltage/Main Voltage (Ue):Frequency\r";
            }

            if (string.IsNullOrEmpty(txtSupplyVoltage.Text.Trim()))
            {
                isSomeErrorFound = true;
                errors += "\t- Control Supply(Us): Voltage\r";
            }

            if (string.IsNullOrEmpty(txtSupplyFreq.Text.Trim()))
            {
                isSomeErrorFound = true;
                errors += "\t- Control Supply(Us): Frequency\r";
            }

            if (string.IsNullOrEmpty(txtControlVolt.Text.Trim()))
            {
                isSomeErrorFound = true;
                errors += "\t- Control Voltage(Uc)\r";
            }

            if (string.IsNullOrEmpty(txtMotorRatedPower.Text.Trim()))
            {
                isSomeErrorFound = true;
                errors += "\t- Motor Rated Power\r";
            }

            // The getter returns the Others text, so checking Others with an empty text box counts
            // as a missing load type.
            if (string.IsNullOrEmpty(GetLoadTypeSelection()))
            {
                isSomeErrorFound = true;
                errors += "\t- Load Type\r";
            }

            if (string.IsNullOrEmpty(GetWiringTypeUsedSelection()))
            {
                isSomeErrorFound = true;
                errors += "\t- Type of connection used?\r";
            }

            // "Yes" with an empty contactor text also counts as missing, because the getter then
            // returns that empty text.
            if (string.IsNullOrEmpty(GetLineContacterUsed()))
            {
                isSomeErrorFound = true;
                errors += "\t- Line contactor used?\r";
            }

            if (string.IsNullOrEmpty(GetShortCktProtectionUsedSelection()))
            {
                isSomeErrorFound = true;
                errors += "\t- Kind of short circuit protection used?\r";
            }

            // A RichTextBox always holds at least a paragraph break, so the Trim below is what
            // makes an untouched description count as empty.
            var strDescription = new TextRange(rtbFaultDescription.Document.ContentStart, rtbFaultDescription.Document.ContentEnd).Text;
            if (string.IsNullOrEmpty(strDescription.Trim()))
            {
                isSomeErrorFound = true;
                errors += "\t- Description of the fault\r";
            }

            // Any checked list item adds text and passes; checking only "Other" with an empty text
            // gives "" and is reported as missing.
            if (string.IsNullOrEmpty(GetWhenFaultOccuredSelection()))
            {
                isSomeErrorFound = true;
                errors += "\t- Exactly when does the fault occur?\r";
            }

            // Bypass contactor, capacitors, slip ring, unit worked and product upgrade are not
            // checked, so they may be stored and written as "".
            if (isSomeErrorFound)
            {
                var errDlg = new TroubleShootShowMandatoryFields()
                {
                    Owner = StaticClass.ContainerWindow
                };
                errDlg.SetMessage(errors);
                errDlg.ShowDialog();
            }

            return isSomeErrorFound;

        }
        private void lbFault_SelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            String strResult = "";
            if (sender is ListBox box)
            {
                if (box.SelectedItem is ListBoxItem item)
                {
                    strResult += item.Content.ToString() + ".";
                }
            }
        }

        /// <summary>
        /// Returns the stored label of the selected load type, the free text for "Others", or "" if
        /// nothing is selected. These strings must stay equal to those matched in
        /// FillLoadTypeSelection.
        /// </summary>
        private String GetLoadTypeSelection()
        {
            var strSelection = "";
            // The first checked radio in this order wins, and "" is returned when none is checked.
            if (rbCentrifugalFan.IsChecked == true)
            {
                strSelection = "Centrifugal Fan";
            }
            else if (rbAxialFan.IsChecked == true)
            {
                strSelection = "Axial Fan";
            }
            else if (rbCentrifugalPump.IsChecked == true)
            {
                strSelection = "Centrifugal Pump";
            }
            else if (rbHPPump.IsChecked == true)
            {
                strSelection = "High Pressure Pump";
            }
            else if (rbCompressor.IsChecked == true)
            {
                strSelection = "Compressor";
            }
            else if (rbGrinder.IsChecked == true)
            {
                strSelection = "Grinder";
            }
            else if (rbMixer.IsChecked == true)
            {
                strSelection = "Mixer";
            }
            else if (rbHydraulicPump.IsChecked == true)
            {
                strSelection = "Hydraulic pump";
            }
            else if (rbCrusher.IsChecked == true)
            {
                strSelection = "Crusher";
            }
            else if (rbConveyorBelt.IsChecked == true)
            {
                strSelection = "Conveyor belt";
            }
            else if (rbEscalator.IsChecked == true)
            {
                strSelection = "Escalator";
            }
            else if (rbLift.IsChecked == true)
            {
                strSelection = "Lift/Elevator";
            }
            else if (rbOthersLoadType.IsChecked == true)
            {
                // The Others text is returned raw, so it may be empty or equal a fixed label;
                // typing "Mixer" here reloads from a draft as the Mixer radio rather than Others.
                strSelection = txtOthersLoadType.Text;
            }

            return strSelection;
        }

        /// <summary>
        /// "Yes" is represented by the contactor text itself, not by the word "Yes".
        /// FillByPassContacterUsed reverses this by treating any other value as Yes.
        /// </summary>
        private String GetByPassContacterUsed()
        {
            String strSelection = "";

            if (rbBypassNo.IsChecked == true)
            {
                strSelection = "No";
            }
            else if (rbBypassYes.IsChecked == true)
            {
                // The contactor text is stored as is, so typing "No" or "Unknown" here reloads as
                // those choices, and an empty text gives "".
                strSelection = txtBypassContactor.Text;
            }
            else if (rbBypassUnknown.IsChecked == true)
            {
                strSelection = "Unknown";
            }

            return strSelection;
        }

        /// <summary>
        /// Same encoding as the bypass getter: "No", "Unknown", or the line contactor text for Yes,
        /// and "" when nothing is checked; FillLineContacterUsed reverses it.
        /// </summary>
        private String GetLineContacterUsed()
        {
            String strSelection = "";

            if (rbLineContactNo.IsChecked == true)
            {
                strSelection = "No";
            }
            else if (rbLineContactYes.IsChecked == true)
            {
                strSelection = txtLineContactor.Text;
            }
            else if (rbLineContactUnknown.IsChecked == true)
            {
                strSelection = "Unknown";
            }


            return strSelection;
        }

        /// <summary>
        /// Returns "Yes", "No", "Unknown" or "" for no choice; stored as ProductRepaired and
        /// matched back exactly by FillGeneralInfoData.
        /// </summary>
        private String GetProductUpgraded()
        {
            String strSelection = "";

            if (rbProdUpgradeNo.IsChecked == true)
            {
                strSelection = "No";
            }
            else if (rbProdUpgradeYes.IsChecked == true)
            {
                strSelection = "Yes";
            }
            else if (rbProdUpgradeUnknown.IsChecked == true)
            {
                strSelection = "Unknown";
            }
            return strSelection;

        }

        /// <summary>
        /// Stored in FaultDescriptionData.UnitWorked and in sheet column 40; FillUnitWorked matches
        /// the same three labels.
        /// </summary>
        private String GetUnitWorked()
        {
            String strSelection = "";

            if (rbUnitWorkNo.IsChecked == true)
            {
                strSelection = "No";
            }
            else if (rbUnitWorkYes.IsChecked == true)
            {
                strSelection = "Yes";
            }
            else if (rbUnitWorkUnknown.IsChecked == true)
            {
                strSelection = "Unknown";
            }
            return strSelection;

        }

        /// <summary>
        /// The labels must stay equal to those matched in FillShortCktProtectionUsedSelection;
        /// "None" maps to rbNoneFuses.
        /// </summary>
        private String GetShortCktProtectionUsedSelection()
        {
            var strSelection = "";

            if (rbMCCB.IsChecked == true)
            {
                strSelection = "MCCB";
            }
            else if (rbNoneFuses.IsChecked == true)
            {
                strSelection = "None";
            }
            else if (rbNonSemiConductor.IsChecked == true)
            {
                strSelection = "Non-semiconductor fuses";
            }
            else if (rbSemiConductorFuses.IsChecked == true)
            {
                strSelection = "Semiconductor fuses";
            }
            else if (rbConductorUnknown.IsChecked == true)
            {
                strSelection = "Unknown";
            }
            return strSelection;
        }

        /// <summary>
        /// Each checked item is written as its Content followed by "," and a line break, with the
        /// "Other" text last. FillWhenFaultOccuredSelection splits on ',' and '\n' and matches the
        /// Content strings exactly.
        /// </summary>
        private String GetWhenFaultOccuredSelection()
        {
            // Two checked items give two lines, each ending with "," and a line break; any Other
            // text follows last without a comma.
            var stbSelection = new StringBuilder();

            // Every item is cast to CheckBox, so lbFault must hold only CheckBox items or the cast
            // throws.
            foreach (CheckBox chkFault in lbFault.Items)
            {
                if (chkFault.IsChecked == true)
                {
                    stbSelection.AppendLine(chkFault.Content.ToString() + ",");
                }
            }

            // chkOtherFault sits outside lbFault, so its text is appended after the list items
            // regardless of their order.
            if (chkOtherFault.IsChecked == true)
            {
                stbSelection.Append(txtOtherFault.Text);
            }

            return stbSelection.ToString();
        }

        /// <summary>
        /// Labels must equal those matched by FillWiringTypeSelection; "" is returned when no
        /// wiring type is checked.
        /// </summary>
        private String GetWiringTypeUsedSelection()
        {
            var strSelection = "";


            if (rbWiringTypeInline.IsChecked == true)
            {
                strSelection = "Inline";
            }
            else if (rbWiringTypeInsideDelta.IsChecked == true)
            {
                strSelection = "Inside Delta";
            }
            else if (rbWiringTypeUnknown.IsChecked == true)
            {
                strSelection = "Unknown";
            }


            return strSelection;
        }

        /// <summary>
        /// Yes, No, Unknown or "", read back by FillCapacitorsUsedSelection.
        /// </summary>
        private String GetCapacitorsUsedSelection()
        {
            var strSelection = "";

            if (rbCapacitorsYes.IsChecked == true)
            {
                strSelection = "Yes";
            }
            else if (rbCapacitorsNo.IsChecked == true)
            {
                strSelection = "No";
            }
            else if (rbCapacitorsUnknown.IsChecked == true)
            {
                strSelection = "Unknown";
            }
            return strSelection;
        }

        /// <summary>
        /// Yes, No, Unknown or "", read back by FillSlipRingMotorSelection.
        /// </summary>
        private String GetSlipRingMotorSelection()
        {
            var strSelection = "";

            if (rbSlipRingYes.IsChecked == true)
            {
                strSelection = "Yes";
            }
            else if (rbSlipRingNo.IsChecked == true)
            {
                strSelection = "No";
            }
            else if (rbSlipRingUnknown.IsChecked == true)
            {
                strSelection = "Unknown";
            }


            return strSelection;
        }

        /// <summary>
        /// With Anybus and a module selected, this returns the checked left LED of that module
        /// instead of the upper green state. "" is returned if none is checked.
        /// </summary>
        private String GetUpperGreenLEDStatus()
        {
            var strSelection = "";

            if (rbAnybus.IsChecked == true && cbAnybusVersion.SelectedIndex != -1)
            {
                // The module combo item's Content text is the dictionary key, for example "MODBUS
                // TCP", and the returned value is the caption of that module's checked left LED
                // radio.
                foreach (var ledButton in abLeft[((ComboBoxItem)cbAnybusVersion.SelectedItem).Content.ToString()])
                {
                    if (ledButton.IsChecked == true)
                    {
                        // Content.ToString gives the caption only for plain-text Content, which is
                        // also what FillUpperGreenLEDStatus compares against.
                        strSelection = ledButton.Content.ToString();
                        break;
                    }
                }
            }
            else if (rbUpperGreenOn.IsChecked == true)
            {
                strSelection = "Steady on";
            }
            else if (rbUpperGreenOff.IsChecked == true)
            {
                strSelection = "Steady off";
            }
            else if (rbUpperGreenFlash.IsChecked == true)
            {
                strSelection = "Flashing";
            }
            else if (rbUpperGreenUnknown.IsChecked == true)
            {
                strSelection = "Unknown";
            }


            return strSelection;
        }

        /// <summary>
        /// With Anybus and a module selected, this returns the checked right LED of that module
        /// instead of the upper red state.
        /// </summary>
        private String GetUpperRedLEDStatus()
        {
            var strSelection = "";

            if (rbAnybus.IsChecked == true && cbAnybusVersion.SelectedIndex != -1)
            {
                // Same lookup as the upper green getter, using the right LED set of the selected
                // module.
                foreach (var ledButton in abRight[((ComboBoxItem)cbAnybusVersion.SelectedItem).Content.ToString()])
                {
                    if (ledButton.IsChecked == true)
                    {
                        strSelection = ledButton.Content.ToString();
                        break;
                    }
                }
            }
            else if (rbUpperRedOn.IsChecked == true)
            {
                strSelection = "Steady on";
            }
            else if (rbUpperRedOff.IsChecked == true)
            {
                strSelection = "Steady off";
            }
            else if (rbUpperRedFlash.IsChecked == true)
            {
                strSelection = "Flashing";
            }
            else if (rbUpperRedUnknown.IsChecked == true)
            {
                strSelection = "Unknown";
            }

            return strSelection;
        }

        /// <summary>
        /// Returns "" whenever Anybus is selected, because Anybus modules have only the two LEDs
        /// stored in the upper slots.
        /// </summary>
        private String GetLowerGreenLEDStatus()
        {
            var strSelection = "";

            // Compared with false rather than tested for not true, so an indeterminate (null)
            // Anybus radio also returns "".
            if (rbAnybus.IsChecked == false)
            {
                if (rbLowerGreenOn.IsChecked == true)
                {
                    strSelection = "Steady on";
                }
                else if (rbLowerGreenOff.IsChecked == true)
                {
                    strSelection = "Steady off";
                }
                else if (rbLowerGreenFlash.IsChecked == true)
                {
                    strSelection = "Flashing";
                }
                else if (rbLowerGreenUnknown.IsChecked == true)
                {
                    strSelection = "Unknown";
                }
            }


            return strSelection;
        }

        private String GetLowerRedLEDStatus()
        {
            var strSelection = "";

            if (rbAnybus.IsChecked == false)
            {
                if (rbLowerRedOn.IsChecked == true)
                {
                    strSelection = "Steady on";
                }
                else if (rbLowerRedOff.IsChecked == true)
                {
                    strSelection = "Steady off";
                }
                else if (rbLowerRedFlash.IsChecked == true)
                {
                    strSelection = "Flashing";
                }
                else if (rbLowerRedUnknown.IsChecked == true)
                {
                    strSelection = "Unknown";
                }
            }

            return strSelection;
        }

        /// <summary>
        /// The four softstarter LED getters share the labels "Steady on", "Steady off", "Flashing"
        /// and "Unknown", which their Fill counterparts match exactly.
        /// </summary>
        private String GetReadyLEDStatus()
        {
            var strSelection = "";
            if (rbReadyOn.IsChecked == true)
            {
                strSelection = "Steady on";
            }
            else if (rbReadyOff.IsChecked == true)
            {
                strSelection = "Steady off";
            }
            else if (rbReadyFlashing.IsChecked == true)
            {
                strSelection = "Flashing";
            }
            else if (rbReadyUnknown.IsChecked == true)
            {
                strSelection = "Unknown";
            }
            return strSelection;
        }
        private String GetRunLEDStatus()
        {
            var strSelection = "";
            if (rbRunOn.IsChecked == true)
            {
                strSelection = "Steady on";
            }
            else if (rbRunOff.IsChecked == true)
            {
                strSelection = "Steady off";
            }
            else if (rbRunFlashing.IsChecked == true)
            {
                strSelection = "Flashing";
            }
            else if (rbRunUnknown.IsChecked == true)
            {
                strSelection = "Unknown";
            }
            return strSelection;
        }

        private String GetProtectionLEDStatus()
        {
            var strSelection = "";

            if (rbProtectionOn.IsChecked == true)
            {
                strSelection = "Steady on";
            }
            else if (rbProtectionOff.IsChecked == true)
            {
                strSelection = "Steady off";
            }
            else if (rbProtectionFlashing.IsChecked == true)
            {
                strSelection = "Flashing";
            }
            else if (rbProtectionUnknown.IsChecked == true)
            {
                strSelection = "Unknown";
            }
            return strSelection;

        }

        private String GetFaultLEDStatus()
        {
            var strSelection = "";
            if (rbFaultOn.IsChecked == true)
            {
                strSelection = "Steady on";
            }
            else if (rbFaultOff.IsChecked == true)
            {
                strSelection = "Steady off";
            }
            else if (rbFaultFlashing.IsChecked == true)
            {
                strSelection = "Flashing";
            }
            else if (rbFaultUnknown.IsChecked == true)
            {
                strSelection = "Unknown";
            }
            return strSelection;
        }

        /// <summary>
        /// Returns "" when neither radio is checked; CreateFieldbusXmlElement then stores empty
        /// fieldbus values and the sheet gets an empty column 49.
        /// </summary>
        private String GetIsFieldbusUsedSelection()
        {
            var strSelection = "";

            if (rbFieldbusYes.IsChecked == true)
            {
                strSelection = "Yes";

            }
            else if (rbFieldbusNo.IsChecked == true)
            {
                strSelection = "No";
            }

            return strSelection;
        }

        /// <summary>
        /// The Profibus and Anybus labels carry the selected combo text after a space, for example
        /// "Anybus MODBUS TCP". FillWhichFieldbusUsedSelection strips that prefix to find the
        /// module.
        /// </summary>
        private String GetWhichFieldbusUsedSelection()
        {
            var strSelection = "";

            if (rbDeviceNet.IsChecked == true)
            {
                strSelection = "DeviceNet";
            }
            else if (rbProfibus.IsChecked == true)
            {
                // With no DP version selected the null-conditional yields "Profibus " with a
                // trailing space, a value FillWhichFieldbusUsedSelection accepts explicitly.
                strSelection = "Profibus " + ((ComboBoxItem)cbProfibusDPVersion.SelectedItem)?.Content;
            }
            else if (rbModbus.IsChecked == true)
            {
                strSelection = "Modbus";
            }
            else if (rbCANOpen.IsChecked == true)
            {
                strSelection = "CANOpen";
            }
            else if (rbAnybus.IsChecked == true)
            {
                // With no module selected this yields "Anybus ", which the Fill methods treat as
                // Anybus without a module.
                strSelection = "Anybus " + ((ComboBoxItem)cbAnybusVersion.SelectedItem)?.Content;
            }
            else if (rbFieldbusOthers.IsChecked == true)
            {
                // Free text; if it equals a known label such as "Modbus", loading selects that
                // radio instead of Others.
                strSelection = txtOthersFieldbus.Text;
            }

            return strSelection;

        }

        private void rbOthersLoadType_Checked(object sender, RoutedEventArgs e)
        {
            // The text box is editable only while its radio is checked; its text is kept when
            // unchecked, and the getter ignores it unless Others is checked.
            txtOthersLoadType.IsEnabled = true;
        }

        private void rbOthersLoadType_Unchecked(object sender, RoutedEventArgs e)
        {
            txtOthersLoadType.IsEnabled = false;
        }



        private void rbFieldbusYes_Checked(object sender, RoutedEventArgs e)
        {
            // Null check because Checked can fire while XAML is still loading, before the later
            // named elements exist.
            if (gridFieldbus != null)
                gridFieldbus.IsEnabled = true;
        }

        private void rbFieldbusNo_Checked(object sender, RoutedEventArgs e)
        {
            if (gridFieldbus != null)
                gridFieldbus.IsEnabled = false;

            // Clearing the combos removes stale protocol and module choices. With no module
            // selected, the Anybus LED getters fall back to the plain LED radios.
            cbAnybusVersion.SelectedIndex = -1;
            cbProfibusDPVersion.SelectedIndex = -1;

        }

        /// <summary>
        /// Only the first type exists, and inside delta wiring stays disabled for it.
        /// </summary>
        private void cbSoftstarterType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Any other index leaves the inside delta radio as it is.
            if(cbSoftstarterType.SelectedIndex == 0)
            {
                rbWiringTypeInsideDelta.IsEnabled = false;
            }
        }

        private void AllowOnlyNumericKeys(object sender, KeyEventArgs e)
        {
            // Delegates the key test to Common.Common.IsDecimalKey and, unlike ValidateKeyPress,
            // does not look at the text already entered.
            e.Handled = !(Common.Common.IsDecimalKey(e.Key));
        }

        /// <summary>
        /// Only an accepted dialog changes state; cancelling keeps the previous path and picked
        /// name.
        /// </summary>
        private void btnParamFilePath_Click(object sender, RoutedEventArgs e)
        {
            var objOpenFileDlg = new OpenFileDialog()
            {
                Title = "Please choose a location to locate Parameter File",
                Filter = "Softstarter Eventlog Files(*.xml)|*.xml",
                DefaultExt = "xml"
            };

            var result = objOpenFileDlg.ShowDialog();

            if (result == true)
            {
                var path = objOpenFileDlg.FileName;
                // The file names are kept apart from the path text. When set, they name the copy
                // inside the report folder.
                strParamFileName = objOpenFileDlg.SafeFileName;

                if (path != null && path.Length > 0)
                {
                    txtParamFilePath.Text = path;
                }
            }

        }

        /// <summary>
        /// Same flow as the parameter picker, filling txtEventlogFilePath and strEventlogFileName.
        /// </summary>
        private void btnEventlogFilePath_Click(object sender, RoutedEventArgs e)
        {
            var objOpenFileDlg = new OpenFileDialog()
            {
                Title = "Please choose a location to locate Eventlogger file",
                Filter = "Softstarter Eventlog Files(*.xml)|*.xml",
                DefaultExt = "xml"
            };

            var result = objOpenFileDlg.ShowDialog();

            if (result == true)
            {
                var path = objOpenFileDlg.FileName;
                strEventlogFileName = objOpenFileDlg.SafeFileName;

                if (path != null && path.Length > 0)
                {
                    txtEventlogFilePath.Text = path;
                }
            }
        }

        /// <summary>
        /// No filter is set, so any file type can be attached as the circuit diagram.
        /// </summary>
        private void btnCktImgPath_Click(object sender, RoutedEventArgs e)
        {
            var objOpenFileDlg = new OpenFileDialog()
            {
                Title = "Please choose a location to locate Circuit Diagram"
            };

            var result = objOpenFileDlg.ShowDialog();

            if (result == true)
            {
                var path = objOpenFileDlg.FileName;
                // The name is kept even if txtCktImgPath is edited by hand later; the copy then
                // reads the edited path but is named after this stored name.
                strCktDiagramFileName = objOpenFileDlg.SafeFileName;

                if (path != null && path.Length > 0)
                {
                    txtCktImgPath.Text = path;
                }
            }
        }

        private void chkOtherFault_Checked(object sender, RoutedEventArgs e)
        {
            // The Other text box is usable only while its box is checked; the getter reads the
            // text only in that state.
            txtOtherFault.IsEnabled = true;
        }

        private void chkOtherFault_Unchecked(object sender, RoutedEventArgs e)
        {
            txtOtherFault.IsEnabled = false;
        }

        private void rbBypassYes_Checked(object sender, RoutedEventArgs e)
        {
            // The contactor text is kept when Yes is unchecked, and GetByPassContacterUsed reads
            // it only while Yes is checked.
            txtBypassContactor.IsEnabled = true;
        }

        private void rbBypassYes_Unchecked(object sender, RoutedEventArgs e)
        {
            txtBypassContactor.IsEnabled = false;
        }

        private void rbLineContactYes_Checked(object sender, RoutedEventArgs e)
        {
            // Same pattern as the bypass contactor for the line contactor text.
            txtLineContactor.IsEnabled = true;
        }

        private void rbLineContactYes_Unchecked(object sender, RoutedEventArgs e)
        {
            txtLineContactor.IsEnabled = false;
        }

        private void rbDeviceNet_Checked(object sender, RoutedEventArgs e)
        {
            // DeviceNet, Modbus, CANOpen, Profibus and Others all show the plain LED grid gridFBP;
            // only Anybus uses the per-module grids.
            gridFBP.Visibility = Visibility.Visible;
        }

        private void rbModbus_Checked(object sender, RoutedEventArgs e)
        {
            gridFBP.Visibility = Visibility.Visible;
        }

        private void rbCANOpen_Checked(object sender, RoutedEventArgs e)
        {
            gridFBP.Visibility = Visibility.Visible;
        }

        private void rbProfibus_Checked(object sender, RoutedEventArgs e)
        {
            cbProfibusDPVersion.IsEnabled = true;
            gridFBP.Visibility = Visibility.Visible;
        }

        private void rbProfibus_Unchecked(object sender, RoutedEventArgs e)
        {
            // Dropping the DP version stops an old choice from being saved if Profibus is checked
            // again later.
            cbProfibusDPVersion.IsEnabled = false;
            cbProfibusDPVersion.SelectedIndex = -1;
        }

        private void rbAnybus_Checked(object sender, RoutedEventArgs e)
        {
            cbAnybusVersion.IsEnabled = true;
            // The module combo may still be at -1 here, in which case every LED grid stays
            // collapsed until a module is picked.
            grid_ChangeVisibility();
        }



        private void cbABchanged(object sender, RoutedEventArgs e)
        {
            // Recomputes which LED grid is visible for the current module choice.
            grid_ChangeVisibility();
        }



        private void rbAnybus_Unchecked(object sender, RoutedEventArgs e)
        {
            cbAnybusVersion.SelectedIndex = -1;
            cbAnybusVersion.IsEnabled = false;
            // Hides every LED grid, gridFBP included.
            gridAB_CollapsAll();
        }

        /// <summary>
        /// Collapses every LED grid and then shows the one for the selected Anybus module, or the
        /// plain LED grid when Anybus is not selected.
        /// </summary>
        private void grid_ChangeVisibility()
        {
            gridAB_CollapsAll();
            if (rbAnybus.IsChecked == true)
            {
                if (cbAnybusVersion.SelectedIndex !=  -1)
                    abSelItems[((ComboBoxItem)cbAnybusVersion.SelectedItem).Content.ToString()].Visibility = Visibility.Visible;
            }
            else
                gridFBP.Visibility = Visibility.Visible;

        }
        /// <summary>
        /// Lists every grid by hand, so a new Anybus module grid must be added here as well as to
        /// abSelItems.
        /// </summary>
        private void gridAB_CollapsAll()
        {
            gridFBP.Visibility = Visibility.Collapsed;
            gridABDeviceNet.Visibility = Visibility.Collapsed;
            gridABProfibus.Visibility = Visibility.Collapsed;
            gridABModbusRTU.Visibility = Visibility.Collapsed;
            gridABBacnetIP.Visibility = Visibility.Collapsed;
            gridABEthernetIP.Visibility = Visibility.Collapsed;
            gridABModbusTCP.Visibility = Visibility.Collapsed;
            gridABProfinet.Visibility = Visibility.Collapsed;
            gridABBacnetMSTP.Visibility = Visibility.Collapsed;
            gridABEtherCATIP.Visibility = Visibility.Collapsed;
            gridABCanOPEN.Visibility = Visibility.Collapsed;
        }

        private void rbFieldbusOthers_Checked(object sender, RoutedEventArgs e)
        {
            txtOthersFieldbus.IsEnabled = true;
            gridFBP.Visibility = Visibility.Visible;
        }

        private void rbFieldbusOthers_Unchecked(object sender, RoutedEventArgs e)
        {
            txtOthersFieldbus.IsEnabled = false;
        }

        #region Save and Open Drafts
        /// <summary>
        /// To save troubleshooting draft file to XML
        /// </summary>
        public void Save()
        {
            var xmlFilePath = "";
            var strReportDir = "";

            // One timestamp to the minute, formatted with the current culture, names the draft
            // folder, the dialog default and, through SaveParameterEventlogCktDiagramFiles, any
            // backup files.
            var strCurrentDateTime = DateTime.Now.ToString("ddMMMyyyy HHmm", System.Globalization.CultureInfo.CurrentCulture);

            try
            {
                var objSFD = new SaveFileDialog();
  
                // Built by string concatenation rather than Path.Combine, so
                // TroubleShootReportsPath must end with a separator for "Drafts" to become a
                // subfolder; btnOpenReport_Click builds the same path.
                var strDraftDir = Properties.Settings.Default.TroubleShootReportsPath + "Drafts\\";

                var folderName = "";
                if (StaticClass.GetDeviceNameAndID() != String.Empty)
                    folderName = StaticClass.GetDeviceNameAndID() + "-" + strCurrentDateTime;
                else
                    folderName = "PSTX-" + strCurrentDateTime;

                // Draft folders join the name and timestamp with "-", unlike report folders, which
                // use " Troubleshooting Report ".
                strReportDir = Path.Combine(strDraftDir, folderName);
                // Creating the directory for report if not already exist
                if (!Directory.Exists(strReportDir))
                    Directory.CreateDirectory(strReportDir);
                else
                {
                    //Clearing the report directory of all the existing files
                    foreach (var file in Directory.GetFiles(strReportDir))
                    {
                        // Same-minute drafts share this folder, so files from an earlier draft are
                        // removed before the new one is written.
                        File.Delete(file);
                    }
                }

                // Setting Save File Dialog Box Properties
                if (StaticClass.GetDeviceNameAndID() != String.Empty)
                    objSFD.FileName = StaticClass.GetDeviceNameAndID() + " Troubleshooting Report Draft " + strCurrentDateTime;
                else
                    objSFD.FileName = "PSTX Troubleshooting Report Draft " + strCurrentDateTime;
                objSFD.InitialDirectory = strReportDir;
                objSFD.Filter = "Troubleshooting Report Drafts(*.xml)|*.xml";
                objSFD.DefaultExt = "xml";
                objSFD.Title = "Save Troubleshooting Report Draft";
                var blnResult = objSFD.ShowDialog().Value;

                strReportDir = Path.GetDirectoryName(objSFD.FileName);

                // Path for xml file
                xmlFilePath = strReportDir + "\\" + objSFD.SafeFileName;
                // Nothing is written when the dialog is cancelled, but the folder created above is
                // left in place.
                if (blnResult)
                {
                    // Save Drafts
                    CreateSiteInfoXMLElement();
                    // Unlike report generation, no mandatory or regex checks run, so an incomplete
                    // form can be kept as a draft.
                    CreateGeneralInfoXmlElement(strReportDir);
                    CreateFaultDescriptionXmlElement();
                    CreateSoftstarterXmlElement(strReportDir);
                    CreateFieldbusXmlElement();

                    // The draft also copies the parameter, event log and circuit files, so the
                    // paths saved in the draft point into the draft folder.
                    SaveResult saveResult = SaveParameterEventlogCktDiagramFiles(strReportDir, strCurrentDateTime);

                    // Uses the same serializer as the report, so a draft and a report XML share
                    // one format and either can be opened by btnOpenReport_Click.
                    Serialize(objTroubleShootData, xmlFilePath);

                    // Show Report message

                    var stbErrors = new StringBuilder();

                    if (saveResult != SaveResult.OK)
                    {
                        stbErrors.AppendLine("The Following errors occured while generating report: ");
                        if (Convert.ToBoolean(saveResult & SaveResult.ParameterError))
                        {
                            stbErrors.AppendLine("\t Error in saving the parameters to report directory");
                        }

                        if (Convert.ToBoolean(saveResult & SaveResult.EventlogError))
                        {
                            stbErrors.AppendLine("\t Error in saving the event log to report directory");
                        }
                    }
                    else
                    {
                        stbErrors.AppendLine("Troubleshooting Report is successfully saved at :");
                    }

                    var objReportCompleteDlg = new TroubleShootReportOnGenerateCompleteDialog();
                    objReportCompleteDlg.SetReportMessage(stbErrors.ToString());
                    objReportCompleteDlg.Owner = StaticClass.ContainerWindow;
                    objReportCompleteDlg.SetReportDirectory(strReportDir);
                    objReportCompleteDlg.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                Common.ErrorHandler.LogError(ex, false);
                // xmlFilePath is still "" when the failure happens before the dialog, so the
                // message then shows empty quotes.
                MessageBox.Show("Saving Troubleshooting Report draft file \"" + xmlFilePath + "\" failed", "Save Troubleshooting Report Draft", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            
        }

        /// <summary>
        /// To load troubleshooting draft file from XML
        /// </summary>
        /// <param name="strFileName"></param>
        public void LoadTroubleShootDataFromDraftXML(String strFileName)
        {
            // Deserialize throws for a missing file or malformed XML; only a null result, from a
            // root of another type, is handled here.
            var troubleShootData = Deserialize(strFileName);
            if (troubleShootData != null)
            {
                // Sections are restored in the order they are created when saving, and each Fill
                // method sets only controls whose saved value matches a known label.
                FillSiteInfoData(troubleShootData);
                FillGeneralInfoData(troubleShootData);
                FillFaultDescriptionData(troubleShootData);
                FillSoftstarterData(troubleShootData);
                FillFieldbusData(troubleShootData);
            }
            else
            {
                Common.Logger.WriteMessage(Common.LogType.Error, "troubleShootData from " + strFileName + " was not serialized");
            }
        }

        /// <summary>
        /// To fill Site Infomation
        /// </summary>
        /// <param name="troubleShootData"></param>
        private void FillSiteInfoData(TroubleShootData troubleShootData)
        {
            // Text is set directly, so none of the typing or focus validation handlers run for
            // these loaded values.
            txtCustomer.Text = troubleShootData.SiteInfoData.CustomerName;
            txtCustomerContactPerson.Text = troubleShootData.SiteInfoData.CustomerContactPerson;
            txtCustomerEmail.Text = troubleShootData.SiteInfoData.CustomerEmail;
            txtCustomerPhone.Text = troubleShootData.SiteInfoData.CustomerPhone;
            txtCustomerCountry.Text = troubleShootData.SiteInfoData.CustomerCountry;

            txtDRAVEVIOContactPerson.Text = troubleShootData.SiteInfoData.DRAVEVIOContactPerson;
            txtDRAVEVIOEmail.Text = troubleShootData.SiteInfoData.DRAVEVIOEmail;
            txtDRAVEVIOPhone.Text = troubleShootData.SiteInfoData.DRAVEVIOPhone;
            txtDRAVEVIOCountry.Text = troubleShootData.SiteInfoData.DRAVEVIOCountry;
        }

        /// <summary>
        /// To fill General Information
        /// </summary>
        /// <param name="troubleShootData"></param>
        private void FillGeneralInfoData(TroubleShootData troubleShootData)
        {
            txtMainBoardSerialNumber.Text = troubleShootData.GeneralInfoData.MainBoardSerialNum;
            txtMainBoardRevision.Text = troubleShootData.GeneralInfoData.MainBoardRevision;
            txtAppFirmwareVersion.Text = troubleShootData.GeneralInfoData.AppFirmwareVersion;
            txtBootFirmwareVersion.Text = troubleShootData.GeneralInfoData.BootFirmwareVersion;
            txtCommInterfaceVersion.Text = troubleShootData.GeneralInfoData.CommInterfaceVersion;

            // IndexOf returns -1 for values not in the lists, which leaves the combos unselected.
            cbSoftstarterType.SelectedIndex = cbSoftstarterType.Items.IndexOf(troubleShootData.GeneralInfoData.SoftstarterType);
            // IDs are compared as strings, so a saved "105" selects the "105" item.
            cbSoftstarterID.SelectedIndex = cbSoftstarterID.Items.IndexOf(troubleShootData.GeneralInfoData.SoftstarterID);


            txtMainsVoltage.Text = troubleShootData.GeneralInfoData.MainsVoltage;
            // The date was saved with the current culture's DateTime.ToString. An unset date was
            // saved as "" and is skipped here.
            if (!string.IsNullOrEmpty(troubleShootData.GeneralInfoData.CommisionDate))
            {
                dpCommissionDate.SelectedDate = Convert.ToDateTime(troubleShootData.GeneralInfoData.CommisionDate);
            }
            txtOrderCode.Text = troubleShootData.GeneralInfoData.OrderCode;
            txtSerialNumber.Text = troubleShootData.GeneralInfoData.SerialNum;
            txtPurchaseOrder.Text = troubleShootData.GeneralInfoData.PONumber;

            // Matching is exact; an empty or unknown value leaves all three product upgrade radios
            // as they were.
            if (troubleShootData.GeneralInfoData.ProductRepaired == "Yes")
            {
                rbProdUpgradeYes.IsChecked = true;
            }
            else if (troubleShootData.GeneralInfoData.ProductRepaired == "No")
            {
                rbProdUpgradeNo.IsChecked = true;
            }
            else if (troubleShootData.GeneralInfoData.ProductRepaired == "Unknown")
            {
                rbProdUpgradeUnknown.IsChecked = true;
            }
            txtMainsFreq.Text = troubleShootData.GeneralInfoData.MainsFrequency;
            txtMainsVoltage.Text = troubleShootData.GeneralInfoData.MainsVoltage;
            txtMotorRatedCurrent.Text = troubleShootData.GeneralInfoData.MotorRatedCurrent;
            txtMotorRatedPower.Text = troubleShootData.GeneralInfoData.MotorRatedPower;
            // Works because the items are the strings "kW" and "HP"; an unmatched saved unit
            // selects nothing.
            cbRtdPowerUnit.SelectedValue = troubleShootData.GeneralInfoData.MotorRatedPowerUnits;
            txtOperationalCurrent.Text = troubleShootData.GeneralInfoData.OperationalCurrent;
            txtSupplyFreq.Text = troubleShootData.GeneralInfoData.ControlSupplyFrequency;
            txtSupplyVoltage.Text = troubleShootData.GeneralInfoData.ControlSupplyVoltage;
            txtControlVolt.Text = troubleShootData.GeneralInfoData.ControlVoltage;
            cbControlVolt.SelectedValue = troubleShootData.GeneralInfoData.ControlVoltageUnits;
            txtEstimatedStartTime.Text = troubleShootData.GeneralInfoData.EstimatedAccelTime;
            FillLoadTypeSelection(troubleShootData);
            FillWiringTypeSelection(troubleShootData);
            FillByPassContacterUsed(troubleShootData);
            FillLineContacterUsed(troubleShootData);
            FillCapacitorsUsedSelection(troubleShootData);
            FillSlipRingMotorSelection(troubleShootData);
            FillShortCktProtectionUsedSelection(troubleShootData);
            // Points at the copy inside the folder where the draft was saved, and
            // strCktDiagramFileName stays empty, so a later save names the new copy after this
            // path.
            txtCktImgPath.Text = troubleShootData.GeneralInfoData.CktDiagramPath;
        }

        /// <summary>
        /// Any value that is not a known label, including an empty string, selects "Others" and
        /// puts the value in its text box.
        /// </summary>
        private void FillLoadTypeSelection(TroubleShootData troubleShootData)
        {
            var strSelection = troubleShootData.GeneralInfoData.LoadType;

            if (strSelection == "Centrifugal Fan")
            {
                rbCentrifugalFan.IsChecked = true;
            }
            else if (strSelection == "Axial Fan")
            {
                rbAxialFan.IsChecked = true;
            }
            else if (strSelection == "Centrifugal Pump")
            {
                rbCentrifugalPump.IsChecked = true;
            }
            else if (strSelection == "High Pressure Pump")
            {
                rbHPPump.IsChecked = true;
            }
            else if (strSelection == "Compressor")
            {
                rbCompressor.IsChecked = true;
            }
            else if (strSelection == "Grinder")
            {
                rbGrinder.IsChecked = true;
            }
            else if (strSelection == "Mixer")
            {
                rbMixer.IsChecked = true;
            }
            else if (strSelection == "Hydraulic pump")
            {
                rbHydraulicPump.IsChecked = true;
            }
            else if (strSelection == "Crusher")
            {
                rbCrusher.IsChecked = true;
            }
            else if (strSelection == "Conveyor belt")
            {
                rbConveyorBelt.IsChecked = true;
            }
            else if (strSelection == "Escalator")
            {
                rbEscalator.IsChecked = true;
            }
            else if (strSelection == "Lift/Elevator")
            {
                rbLift.IsChecked = true;
            }
            else
            {
                // A draft saved with no load type holds "" and reloads with Others checked and
                // empty text, which the mandatory check still reports as missing.
                rbOthersLoadType.IsChecked = true;
                txtOthersLoadType.Text = strSelection;
            }

        }

        /// <summary>
        /// Unknown labels, including "", leave the wiring radios untouched.
        /// </summary>
        private void FillWiringTypeSelection(TroubleShootData troubleShootData)
        {
            var strSelection = troubleShootData.GeneralInfoData.ConnectionType;

            if (strSelection == "Inline")
            {
                rbWiringTypeInline.IsChecked = true;
            }
            else if (strSelection == "Inside Delta")
            {
                rbWiringTypeInsideDelta.IsChecked = true;
            }
            else if (strSelection == "Unknown")
            {
                rbWiringTypeUnknown.IsChecked = true;
            }



        }

        /// <summary>
        /// Anything other than "No" or "Unknown" is taken as Yes, with the value used as the
        /// contactor text. This mirrors GetByPassContacterUsed.
        /// </summary>
        private void FillByPassContacterUsed(TroubleShootData troubleShootData)
        {
            var strSelection = troubleShootData.GeneralInfoData.BypassContactor;
            if (strSelection == "No")
            {
                rbBypassNo.IsChecked = true;
            }
            else if (strSelection == "Unknown")
            {
                rbBypassUnknown.IsChecked = true;
            }
            else
            {
                // A saved "" (nothing checked) reloads as Yes with empty contactor text.
                rbBypassYes.IsChecked = true;
                txtBypassContactor.Text = strSelection;

            }
        }

        /// <summary>
        /// Same rule as the bypass contactor: "" reloads as Yes with empty text, which
        /// CheckMandatoryFiledsAreEntered still reports as missing.
        /// </summary>
        private void FillLineContacterUsed(TroubleShootData troubleShootData)
        {
            var strSelection = troubleShootData.GeneralInfoData.LineContactor;

            if (strSelection == "No")
            {
                rbLineContactNo.IsChecked = true;
            }
            else if (strSelection == "Unknown")
            {
                rbLineContactUnknown.IsChecked = true;
            }
            else
            {
                rbLineContactYes.IsChecked = true;
                txtLineContactor.Text = strSelection;
            }
        }

        /// <summary>
        /// Exact match on "Yes", "No" or "Unknown"; anything else leaves the capacitor radios
        /// unchanged.
        /// </summary>
        private void FillCapacitorsUsedSelection(TroubleShootData troubleShootData)
        {
            var strSelection = troubleShootData.GeneralInfoData.Capacitor;

            if (strSelection == "Yes")
            {
                rbCapacitorsYes.IsChecked = true;
            }
            else if (strSelection == "No")
            {
                rbCapacitorsNo.IsChecked = true;
            }
            else if (strSelection == "Unknown")
            {
                rbCapacitorsUnknown.IsChecked = true;
            }
        }

        private void FillSlipRingMotorSelection(TroubleShootData troubleShootData)
        {
            var strSelection = troubleShootData.GeneralInfoData.SlipringMotor;

            if (strSelection == "Yes")
            {
                rbSlipRingYes.IsChecked = true;
            }
            else if (strSelection == "No")
            {
                rbSlipRingNo.IsChecked = true;
            }
            else if (strSelection == "Unknown")
            {
                rbSlipRingUnknown.IsChecked = true;
            }

        }

        /// <summary>
        /// Exact match on the labels from GetShortCktProtectionUsedSelection; anything else leaves
        /// the radios unchanged.
        /// </summary>
        private void FillShortCktProtectionUsedSelection(TroubleShootData troubleShootData)
        {
            var strSelection = troubleShootData.GeneralInfoData.ShortCktProtection;

            if (strSelection == "MCCB")
            {
                rbMCCB.IsChecked = true;
            }
            else if (strSelection == "None")
            {
                rbNoneFuses.IsChecked = true;
            }
            else if (strSelection == "Non-semiconductor fuses")
            {
                rbNonSemiConductor.IsChecked = true;
            }
            else if (strSelection == "Semiconductor fuses")
            {
                rbSemiConductorFuses.IsChecked = true;
            }
            else if (strSelection == "Unknown")
            {
                rbConductorUnknown.IsChecked = true;
            }

        }

        private void FillFaultDescriptionData(TroubleShootData troubleShootData)
        {
            FillUnitWorked(troubleShootData);
            txtOperationTime.Text = troubleShootData.FaultDescriptionData.OperationalTime;
            FillWhenFaultOccuredSelection(troubleShootData);

            // Set description text
            if (!string.IsNullOrEmpty(troubleShootData.FaultDescriptionData.Description))
            {
                // The document is cleared only when there is text to load, so an empty saved
                // description keeps whatever the box already held.
                rtbFaultDescription.Document.Blocks.Clear();
                // The saved text may already end with the line break captured by TextRange when it
                // was stored.
                rtbFaultDescription.AppendText(troubleShootData.FaultDescriptionData.Description);
            }
        }

        private void FillUnitWorked(TroubleShootData troubleShootData)
        {
            String strSelection = troubleShootData.FaultDescriptionData.UnitWorked;
            if (strSelection == "No")
            {
                rbUnitWorkNo.IsChecked = true;
            }
            else if (strSelection == "Yes")
            {
                rbUnitWorkYes.IsChecked = true;
            }
            else if (strSelection == "Unknown")
            {
                rbUnitWorkUnknown.IsChecked = true;
            }

        }

        /// <summary>
        /// Clears every check first, then sets the box whose Content equals a split piece. A piece
        /// that is not "Unknown" and not empty also goes to the "Other" text, so the last such
        /// piece wins.
        /// </summary>
        private void FillWhenFaultOccuredSelection(TroubleShootData troubleShootData)
        {
            // Splits on ',' and '\n', the separators written by GetWhenFaultOccuredSelection.
            char[] delimiterChars = { ',', '\n' };
            string[] split = null;
            string reason = troubleShootData.FaultDescriptionData.FaultReason;

            chkDirectAtStart.IsChecked = false;
            chkDirectSupplyVolt.IsChecked = false;
            chkStandbySupplyVolt.IsChecked = false;
            chkDirectOperVolt.IsChecked = false;
            chkDuringStartRamp.IsChecked = false;
            chkStopSignal.IsChecked = false;
            chkReachingTOR.IsChecked = false;
            chkContinuousRun.IsChecked = false;
            chkDuringStop.IsChecked = false;
            chkInStandby.IsChecked = false;
            chkAnyTime.IsChecked = false;
            chkUnknownFault.IsChecked = false;
            chkOtherFault.IsChecked = false;

            if (!string.IsNullOrEmpty(reason))
            {
                for (int i = 0; i < reason.Length; i++)
                {
                    split = reason.Split(delimiterChars, i);

                }
                // Matching is exact and case-sensitive, so each piece must equal the Content text
                // of a CheckBox in lbFault.
                foreach (String s in split)
                {
                    if (s == "Directly when the start signal is applied")
                    {
                        chkDirectAtStart.IsChecked = true;
                    }
                    if (s == "Directly when the control supply voltage (Us) is applied")
                    {
                        chkDirectSupplyVolt.IsChecked = true;
                    }
                    if (s == "In standby (only control supply voltage (Us) is applied)")
                    {
                        chkStandbySupplyVolt.IsChecked = true;
                    }
                    if (s == "Directly when the operational voltage (Ue) is applied")
                    {
                        chkDirectOperVolt.IsChecked = true;
                    }
                    if (s == "During start ramp")
                    {
                        chkDuringStartRamp.IsChecked = true;
                    }
                    if (s == "Directly when the stop signal is applied")
                    {
                        chkStopSignal.IsChecked = true;
                    }
                    if (s == "When reaching top of ramp (TOR)")
                    {
                        chkReachingTOR.IsChecked = true;
                    }
                    if (s == "During continuous run (Ue=100%)")
                    {
                        chkContinuousRun.IsChecked = true;
                    }
                    if (s == "During the stop ramp")
                    {
                        chkDuringStop.IsChecked = true;
                    }
                    if (s == "In stand by (Supply voltage connected)")
                    {
                        chkInStandby.IsChecked = true;
                    }
                    if (s == "At any time")
                    {
                        chkAnyTime.IsChecked = true;
                    }
                    if (s == "Unknown")
                    {
                        chkUnknownFault.IsChecked = true;
                    }
                    else if(!string.IsNullOrEmpty(s))
                    {
                        chkOtherFault.IsChecked = true;
                        txtOtherFault.Text = s;
                    }
                    else
                    {
                        chkOtherFault.IsChecked = false;
                        txtOtherFault.Text = "";
                    }
                }

            }
        }

        private void FillSoftstarterData(TroubleShootData troubleShootData)
        {
            txtFaultCode.Text = troubleShootData.SoftstarterData.FaultCode;

            FillReadyLEDStatus(troubleShootData);
            FillRunLEDStatus(troubleShootData);
            FillProtectionLEDStatus(troubleShootData);
            FillFaultLEDStatus(troubleShootData);

            // Restores the stored copy paths, so a later save copies the files from the earlier
            // folder into the new one.
            txtParamFilePath.Text = troubleShootData.SoftstarterData.ParameterReportPath;
            txtEventlogFilePath.Text = troubleShootData.SoftstarterData.EventlogReportPath;

        }

        /// <summary>
        /// Exact match on the shared LED labels; an unknown or empty value leaves the Ready radios
        /// unchanged, and the Run, Protection and Fault fills follow the same rule.
        /// </summary>
        private void FillReadyLEDStatus(TroubleShootData troubleShootData)
        {
            var strStatus = troubleShootData.SoftstarterData.LEDStatusData.Ready;
            if (strStatus == "Steady on")
            {
                rbReadyOn.IsChecked = true;
            }
            else if (strStatus == "Steady off")
            {
                rbReadyOff.IsChecked = true;
            }
            else if (strStatus == "Flashing")
            {
                rbReadyFlashing.IsChecked = true;
            }
            else if (strStatus == "Unknown")
            {
                rbReadyUnknown.IsChecked = true;
            }


        }

        private void FillRunLEDStatus(TroubleShootData troubleShootData)
        {
            var strStatus = troubleShootData.SoftstarterData.LEDStatusData.Run;
            if (strStatus == "Steady on")
            {
                rbRunOn.IsChecked = true;
            }
            else if (strStatus == "Steady off")
            {
                rbRunOff.IsChecked = true;
            }
            else if (strStatus == "Flashing")
            {
                rbRunFlashing.IsChecked = true;
            }
            else if (strStatus == "Unknown")
            {
                rbRunUnknown.IsChecked = true;
            }

        }

        private void FillProtectionLEDStatus(TroubleShootData troubleShootData)
        {
            var strStatus = troubleShootData.SoftstarterData.LEDStatusData.Protection;
            if (strStatus == "Steady on")
            {
                rbProtectionOn.IsChecked = true;
            }
            else if (strStatus == "Steady off")
            {
                rbProtectionOff.IsChecked = true;
            }
            else if (strStatus == "Flashing")
            {
                rbProtectionFlashing.IsChecked = true;
            }
            else if (strStatus == "Unknown")
            {
                rbProtectionUnknown.IsChecked = true;
            }

        }

        private void FillFaultLEDStatus(TroubleShootData troubleShootData)
        {
            var strStatus = troubleShootData.SoftstarterData.LEDStatusData.Fault;
            if (strStatus == "Steady on")
            {
                rbFaultOn.IsChecked = true;
            }
            else if (strStatus == "Steady off")
            {
                rbFaultOff.IsChecked = true;
            }
            else if (strStatus == "Flashing")
            {
                rbFaultFlashing.IsChecked = true;
            }
            else if (strStatus == "Unknown")
            {
                rbFaultUnknown.IsChecked = true;
            }
        }

        private void FillFieldbusData(TroubleShootData troubleShootData)
        {
            // Filled first so the Yes or No handler has run before the fieldbus type and LED
            // radios are restored.
            FillIsFieldbusUsedSelection(troubleShootData);
            txtFBPlugSlNo.Text = troubleShootData.FieldBusData.FieldbusSerialNum;
            txtPLC.Text = troubleShootData.FieldBusData.PLC;
            FillWhichFieldbusUsedSelection(troubleShootData);
            FillUpperGreenLEDStatus(troubleShootData); 
            FillUpperRedLEDStatus(troubleShootData);
            FillLowerGreenLEDStatus(troubleShootData);
            FillLowerRedLEDStatus(troubleShootData);
        }

        private void FillIsFieldbusUsedSelection(TroubleShootData troubleShootData)
        {
            var strSelection = troubleShootData.FieldBusData.FieldbusUsed;

            if (strSelection == "Yes")
            {
                rbFieldbusYes.IsChecked = true;
            }
            else if (strSelection == "No")
            {
                rbFieldbusNo.IsChecked = true;
            }
        }

        /// <summary>
        /// The Anybus module index is its key's position in abSelItems, which must follow the combo
        /// item order. An unmatched string other than the known protocols becomes the "Others"
        /// text.
        /// </summary>
        private void FillWhichFieldbusUsedSelection(TroubleShootData troubleShootData)
        {
            var strSelection = troubleShootData.FieldBusData.FieldbusType;

            // Checking rbAnybus raises its Checked handler before the module index is set, so the
            // grid is refreshed again through cbABchanged when the index changes.
            if (strSelection.Contains("Anybus"))
            {
                rbAnybus.IsChecked = true;
                strSelection = strSelection.Replace("Anybus ", "");
                // Example: "Anybus MODBUS TCP" becomes "MODBUS TCP", the sixth key, so index 5 is
                // selected; "Anybus " becomes "" and gives index -1, leaving no module selected.
                var idx = Array.IndexOf(abSelItems.Keys.ToArray(), strSelection);
                cbAnybusVersion.SelectedIndex = idx;
            }
            else if (strSelection == "DeviceNet")
            {
                rbDeviceNet.IsChecked = true;
            }
            else if (strSelection == "Profibus DP-V0" || strSelection == "Profibus DP-V1" || strSelection == "Profibus DP-V2" || strSelection == "Profibus ")
            {
                rbProfibus.IsChecked = true;
                strSelection = strSelection.Replace("Profibus ", "");
                // Example: "Profibus DP-V1" becomes "DP-V1", index 1 of arrProfibus; "Profibus "
                // becomes "" and gives -1.
                cbProfibusDPVersion.SelectedIndex = Array.IndexOf(arrProfibus, strSelection);
            }
            else if (strSelection == "Modbus")
            {
                rbModbus.IsChecked = true;
            }
            else if (strSelection == "CANOpen")
            {
                rbCANOpen.IsChecked = true;
            }
            else
            {
                // An empty type, as stored when no fieldbus was used, also lands here and checks
                // Others with empty text.
                rbFieldbusOthers.IsChecked = true;
                txtOthersFieldbus.Text = strSelection;
            }

        }


        private void FillUpperGreenLEDStatus(TroubleShootData troubleShootData)
        {
            var strSelection = troubleShootData.FieldBusData.LEDStatusData.UpperGreen;

            var strABType = troubleShootData.FieldBusData.FieldbusType;
            // For Anybus the saved upper green value is a left LED caption of that module, matched
            // against the radio Content text. Without a module ("Anybus ") it is a plain state.
            if (strABType.Contains("Anybus") && strABType != "Anybus ")
            {
                strABType = strABType.Replace("Anybus ", "");

                // The module name must be an abLeft key; only a radio whose caption equals the
                // saved text is checked, and the plain upper green radios stay untouched.
                foreach (var ledButton in abLeft[strABType])
                {
                    if (ledButton.Content.ToString() == strSelection)
                    {
                        ledButton.IsChecked = true;
                        break;
                    }
                }
            }
            else
            {
                if (strSelection == "Steady on")
                {
                    rbUpperGreenOn.IsChecked = true;
                }
                else if (strSelection == "Steady off")
                {
                    rbUpperGreenOff.IsChecked = true;
                }
                else if (strSelection == "Flashing")
                {
                    rbUpperGreenFlash.IsChecked = true;
                }
                else if (strSelection == "Unknown")
                {
                    rbUpperGreenUnknown.IsChecked = true;
                }
            }



        }

        private void FillUpperRedLEDStatus(TroubleShootData troubleShootData)
        {
            var strSelection = troubleShootData.FieldBusData.LEDStatusData.UpperRed;

            var strABType = troubleShootData.FieldBusData.FieldbusType;
            // For Anybus the saved upper red value is a right LED caption of that module.
            if (strABType.Contains("Anybus") && strABType != "Anybus ")
            {
                strABType = strABType.Replace("Anybus ", "");

                // Same caption match against the module's right LED set in abRight.
                foreach (var ledButton in abRight[strABType])
                {
                    if (ledButton.Content.ToString() == strSelection)
                    {
                        ledButton.IsChecked = true;
                        break;
                    }
                }
            }
            else
            {
                if (strSelection == "Steady on")
                {
                    rbUpperRedOn.IsChecked = true;
                }
                else if (strSelection == "Steady off")
                {
                    rbUpperRedOff.IsChecked = true;
                }
                else if (strSelection == "Flashing")
                {
                    rbUpperRedFlash.IsChecked = true;
                }
                else if (strSelection == "Unknown")
                {
                    rbUpperRedUnknown.IsChecked = true;
                }
            }



        }
        /// <summary>
        /// Lower LEDs are restored whatever the fieldbus type; Anybus drafts store "" here, which
        /// matches no label.
        /// </summary>
        private void FillLowerGreenLEDStatus(TroubleShootData troubleShootData)
        {
            var strSelection = troubleShootData.FieldBusData.LEDStatusData.LowerGreen;

            if (strSelection == "Steady on")
            {
                rbLowerGreenOn.IsChecked = true;
            }
            else if (strSelection == "Steady off")
            {
                rbLowerGreenOff.IsChecked = true;
            }
            else if (strSelection == "Flashing")
            {
                rbLowerGreenFlash.IsChecked = true;
            }
            else if (strSelection == "Unknown")
            {
                rbLowerGreenUnknown.IsChecked = true;
            }
        }

        private void FillLowerRedLEDStatus(TroubleShootData troubleShootData)
        {
            var strSelection = troubleShootData.FieldBusData.LEDStatusData.LowerRed;

            if (strSelection == "Steady on")
            {
                rbLowerRedOn.IsChecked = true;
            }
            else if (strSelection == "Steady off")
            {
                rbLowerRedOff.IsChecked = true;
            }
            else if (strSelection == "Flashing")
            {
                rbLowerRedFlash.IsChecked = true;
            }
            else if (strSelection == "Unknown")
            {
                rbLowerRedUnknown.IsChecked = true;
            }

        }

        /// <summary>
        /// Live device: the backup events write the parameter and event log files, and with no
        /// subscriber nothing is written and no error is flagged. Otherwise the chosen files are
        /// copied, and an IOException (for example an existing destination, since File.Copy does
        /// not overwrite) sets the matching flag.
        /// </summary>
        private SaveResult SaveParameterEventlogCktDiagramFiles(string strReportDirectory, string strCurrentDateTime)
        {

            // In the offline branch a file whose path text is empty leaves "" here, and that ""
            // becomes the stored path at the end.
            String strDestFilePath = "";
            String strDestEventlogFilePath = "";
            var saveResult = SaveResult.OK;

            // checks if device is online
            if (!offlineDraft && StaticClass.DeviceOnlineFlag)
            {
                // Example destination: "PSTX Parameters 05Mar2024 1432.xml" in the report folder.
                if (StaticClass.GetDeviceNameAndID() != String.Empty)
                    strDestFilePath = strReportDirectory + "\\" + StaticClass.GetDeviceNameAndID() + " Parameters " + strCurrentDateTime + ".xml";
                else
                    strDestFilePath = strReportDirectory + "\\PSTX Parameters " + strCurrentDateTime + ".xml";

                // To save parameters report
                if (ParametersBackupEvent != null)
                {
                    // The args carry the destination in and SaveSuccess out; Invoke runs the
                    // handler synchronously, so SaveSuccess is final when the next line reads it.
                    var objParamSFE = new SaveToFileEventArgs(strDestFilePath);
                    ParametersBackupEvent.Invoke(this, objParamSFE);
                    if (!objParamSFE.SaveSuccess)
                    {
                        // |= accumulates, so a parameter failure and an event log failure together
                        // give 0x03.
                        saveResult |= SaveResult.ParameterError;
                    }
                }

                if (StaticClass.GetDeviceNameAndID() != String.Empty)
                    strDestEventlogFilePath = strReportDirectory + "\\" + StaticClass.GetDeviceNameAndID() + " Event log " + strCurrentDateTime + ".xml";
                else
                    strDestEventlogFilePath = strReportDirectory + "\\PSTX Event log " + strCurrentDateTime + ".xml";

                // To save event logs
                if (EventlogBackupEvent != null)
                {
                    var objEventSFE = new SaveToFileEventArgs(strDestEventlogFilePath);
                    EventlogBackupEvent.Invoke(this, objEventSFE);
                    if (!objEventSFE.SaveSuccess)
                    {
                        saveResult |= SaveResult.EventlogError;
                    }
                }
            }
            // if the device is offline, get parameter, eventlog and circuit diagram files location from the selected location
            else
            {
                try
                {
                    if (!string.IsNullOrEmpty(txtParamFilePath.Text))
                    {
                        // A path loaded from a draft has no picked file name, so the name is taken
                        // from the path itself.
                        if (string.IsNullOrEmpty(strParamFileName))
                        {
                            // The copy keeps the source file's own name.
                            strDestFilePath = strReportDirectory + "\\" + Path.GetFileName(txtParamFilePath.Text);
                        }
                        else
                        {
                            strDestFilePath = strReportDirectory + "\\" + strParamFileName;
                        }
                        // A missing source throws FileNotFoundException, which is an IOException
                        // and so sets ParameterError; an UnauthorizedAccessException is not an
                        // IOException and goes to the caller.
                        File.Copy(txtParamFilePath.Text, strDestFilePath);
                    }
                }
                catch (IOException ex)
                {
                    Common.ErrorHandler.LogError(ex, false);
                    saveResult |= SaveResult.ParameterError;
                }

                try
                {
                    if (!string.IsNullOrEmpty(txtEventlogFilePath.Text))
                    {
                        if (string.IsNullOrEmpty(strEventlogFileName))
                        {
                            strDestEventlogFilePath = strReportDirectory + "\\" + Path.GetFileName(txtEventlogFilePath.Text);
                        }
                        else
                        {
                            strDestEventlogFilePath = strReportDirectory + "\\" + strEventlogFileName;
                        }

                        // Same copy and error handling as the parameter file, setting
                        // EventlogError on an IOException.
                        File.Copy(txtEventlogFilePath.Text, strDestEventlogFilePath);
                    }
                }
                catch (IOException ex)
                {
                    Common.ErrorHandler.LogError(ex, false);
                    saveResult |= SaveResult.EventlogError;
                }

            }


            // Circuit diagram copy errors are not caught here and reach the caller's handler.
            if (!string.IsNullOrEmpty(strCktDiagramFileName))
            {
                // Named after the picked file, matching the CktDiagramPath built in
                // CreateGeneralInfoXmlElement.
                var strDestCktFliePath = strReportDirectory + "\\" + strCktDiagramFileName;
                File.Copy(txtCktImgPath.Text, strDestCktFliePath);
            }
            else if (!string.IsNullOrEmpty(txtCktImgPath.Text))
            {
                // After a draft load only the text box holds a path, so the copy keeps the file's
                // own name.
                var strDestCktFliePath = strReportDirectory + "\\" + Path.GetFileName(txtCktImgPath.Text);
                File.Copy(txtCktImgPath.Text, strDestCktFliePath);
            }
            // update filepath
            objTroubleShootData.SoftstarterData.ParameterReportPath = strDestFilePath;
            objTroubleShootData.SoftstarterData.EventlogReportPath = strDestEventlogFilePath;


            return saveResult;

        }

        /// <summary>
        /// To serialize troubleshooting data to XML format
        /// </summary>
        /// <param name="troubleshootData"></param>
        /// <param name="strFile"></param>
        private void Serialize(TroubleShootData troubleshootData, string strFile)
        {
            // The writer is closed after Serialize, which flushes the file.
            var xs = new XmlSerializer(typeof(TroubleShootData));
            var xmlWriterSettings = new System.Xml.XmlWriterSettings() { Indent = true };
            // XmlWriter.Create replaces an existing file of the same name.
            var xmlWriter = System.Xml.XmlWriter.Create(strFile, xmlWriterSettings);
            xs.Serialize(xmlWriter, troubleshootData);
            xmlWriter.Close();
        }

        /// <summary>
        /// To de-serialize troubleshooting data from XML file
        /// </summary>
        /// <param name="strFile"></param>
        /// <returns></returns>
        private TroubleShootData Deserialize(string strFile)
        {
            var xs = new XmlSerializer(typeof(TroubleShootData));

            // FileMode.Open requires the file to exist; the using block closes the stream even
            // when deserialization throws.
            using (FileStream fs = new FileStream(strFile, FileMode.Open))
            {
                // "as" gives null for another root type. LoadTroubleShootDataFromDraftXML checks
                // for null.
                return xs.Deserialize(fs) as TroubleShootData;
            }
        }

        /// <summary>
        /// To Load Troubleshooting Draft
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnOpenReport_Click(object sender, RoutedEventArgs e)
        {
            var strReportFilePath = string.Empty;
            try
            {
                // Opens in the Drafts folder, the same folder Save builds from
                // TroubleShootReportsPath.
                var objOFD = new OpenFileDialog()
                {
                    InitialDirectory = Properties.Settings.Default.TroubleShootReportsPath + "Drafts\\",
                    Filter = "Softstarter Troubleshooting Reports(*.xml)|*.xml",
                    DefaultExt = "xml",
                    Title = "Open Troubleshooting Report"
                };

                var blnResult = objOFD.ShowDialog().Value;

                if (!(blnResult))
                {
                    return;
                }

                strReportFilePath = objOFD.FileName;

                // Each draft opens in a new document tab with its own window instance.
                var troubleShootWindow =  new TroubleShootWindowPSTX(strReportFilePath);
                // Items.Add returns the new tab's index, which is then selected to bring the draft
                // tab to the front.
                var paneIndex = StaticClass.ContainerWindow.documentPane.Items.Add(troubleShootWindow);
                StaticClass.ContainerWindow.documentPane.SelectedIndex = paneIndex;

            }
            catch (Exception ex)
            {
                Common.ErrorHandler.LogError(ex, false);
                MessageBox.Show("Loading Troubleshooting Report draft file \"" + strReportFilePath + "\" failed", "Load Troubleshooting Report Draft", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        /// <summary>
        /// To Save Troubleshooting Draft
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnSaveReport_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }
        #endregion

        /// <summary>
        /// Only the live form subscribes. A device going online disables the manual file pickers,
        /// and going offline enables them.
        /// </summary>
        private void OnDeviceChange(object sender, DeviceChangeEventArgs e)
        {
            // disables the parameters and eventlog path textboxes and browse buttons if the device is online
            if (e.Online)
            {
                // Only enabled states change; paths already entered stay and are ignored while the
                // device is online, because the backup events are used then.
                txtParamFilePath.IsEnabled = false;
                txtEventlogFilePath.IsEnabled = false;
                btnEventlogFilePath.IsEnabled = false;
                btnParamFilePath.IsEnabled = false;
            }
             // enables the parameters and eventlog path textboxes and eventlogs if the device is offline
             // offline - for browsing and selecting a params/eventlogs file
            else
            {
                txtParamFilePath.IsEnabled = true;
                txtEventlogFilePath.IsEnabled = true;
                btnEventlogFilePath.IsEnabled = true;
                btnParamFilePath.IsEnabled = true;
            }
        }



        #region AddDataElementsToXml

        private void CreateSiteInfoXMLElement()
        {
            // Raw text is stored without validation; the regex and mandatory checks run only in
            // btnGenerateReport_Click.
            var objSiteInfo = new SiteInfo()
            {
                CustomerContactPerson = txtCustomerContactPerson.Text,
                CustomerName = txtCustomer.Text,
                CustomerPhone = txtCustomerPhone.Text,
                CustomerEmail = txtCustomerEmail.Text,
                CustomerCountry = txtCustomerCountry.Text,

                DRAVEVIOContactPerson = txtDRAVEVIOContactPerson.Text,
                DRAVEVIOCountry = txtDRAVEVIOCountry.Text,
                DRAVEVIOEmail = txtDRAVEVIOEmail.Text,
                DRAVEVIOPhone = txtDRAVEVIOPhone.Text
            };
            objTroubleShootData.SiteInfoData = objSiteInfo;
        }

        private void CreateGeneralInfoXmlElement(string strDestFolderPath)
        {
            var objGeneral = new GeneralInfo()
            {
                AppFirmwareVersion = txtAppFirmwareVersion.Text,
                BootFirmwareVersion = txtBootFirmwareVersion.Text,
                CommInterfaceVersion = txtCommInterfaceVersion.Text,
                MainBoardRevision = txtMainBoardRevision.Text,
                MainBoardSerialNum = txtMainBoardSerialNumber.Text
            };
            // SelectedValue may be null in a draft, which leaves these fields unset in the XML.
            if (cbSoftstarterType.SelectedValue != null)
            {
                objGeneral.SoftstarterType = cbSoftstarterType.SelectedValue.ToString();
            }
            if (cbSoftstarterID.SelectedValue != null)
            {
                objGeneral.SoftstarterID = cbSoftstarterID.SelectedValue.ToString();
            }

            objGeneral.OrderCode = txtOrderCode.Text;
            objGeneral.SerialNum = txtSerialNumber.Text;
            objGeneral.PONumber = txtPurchaseOrder.Text;
            // A null date gives "" here, and loading skips the empty value.
            objGeneral.CommisionDate = dpCommissionDate.SelectedDate.ToString();
            objGeneral.ProductRepaired = GetProductUpgraded();
            objGeneral.MainsFrequency = txtMainsFreq.Text;
            objGeneral.MainsVoltage = txtMainsVoltage.Text;
            objGeneral.MotorRatedCurrent = txtMotorRatedCurrent.Text;
            objGeneral.MotorRatedPower = txtMotorRatedPower.Text;
            // Relies on a selection in cbRtdPowerUnit and, two lines below, cbControlVolt;
            // Initialize selects "kW" and "DC", and a null SelectedValue would make ToString
            // throw.
            objGeneral.MotorRatedPowerUnits = cbRtdPowerUnit.SelectedValue.ToString();
            objGeneral.OperationalCurrent = txtOperationalCurrent.Text;
            objGeneral.ControlSupplyFrequency = txtSupplyFreq.Text;
            objGeneral.ControlSupplyVoltage = txtSupplyVoltage.Text;
            objGeneral.ControlVoltage = txtControlVolt.Text;
            objGeneral.ControlVoltageUnits = cbControlVolt.SelectedValue.ToString();
            objGeneral.EstimatedAccelTime = txtEstimatedStartTime.Text;
            // The same getters feed the sheet, so the XML and the sheet hold identical labels.
            objGeneral.LoadType = GetLoadTypeSelection();
            objGeneral.ConnectionType = GetWiringTypeUsedSelection();
            objGeneral.BypassContactor = GetByPassContacterUsed();
            objGeneral.LineContactor = GetLineContacterUsed();
            objGeneral.Capacitor = GetCapacitorsUsedSelection();
            objGeneral.SlipringMotor = GetSlipRingMotorSelection();
            objGeneral.ShortCktProtection = GetShortCktProtectionUsedSelection();
            // Path of the circuit diagram copy
            if (!string.IsNullOrEmpty(strCktDiagramFileName))
            {
                // Built with the same name rule as the copy in
                // SaveParameterEventlogCktDiagramFiles, so the path is valid once that copy
                // succeeds.
                objGeneral.CktDiagramPath = strDestFolderPath + "\\" + strCktDiagramFileName;
            }
            else if (!string.IsNullOrEmpty(txtCktImgPath.Text))
            {
                objGeneral.CktDiagramPath = strDestFolderPath + "\\" + Path.GetFileName(txtCktImgPath.Text);
            }
            objTroubleShootData.GeneralInfoData = objGeneral;

        }

        private void CreateFaultDescriptionXmlElement()
        {
            var objFaultDescription = new FaultDescription()
            {
                UnitWorked = GetUnitWorked(),
                FaultReason = GetWhenFaultOccuredSelection(),
                OperationalTime = txtOperationTime.Text
            };
            var strDescription = new TextRange(rtbFaultDescription.Document.ContentStart, rtbFaultDescription.Document.ContentEnd).Text;
            objFaultDescription.Description = strDescription;
            objTroubleShootData.FaultDescriptionData = objFaultDescription;

        }
        private void CreateSoftstarterXmlElement(string strDestFolderPath)
        {
            var objSoftstarterData = new SoftstarterData()
            {
                FaultCode = txtFaultCode.Text
            };

            // Path of the parameter settings copy
            if (!string.IsNullOrEmpty(strParamFileName))
            {
                // Set only for a picked file; a path loaded from a draft gets its value later from
                // SaveParameterEventlogCktDiagramFiles.
                objSoftstarterData.ParameterReportPath = strDestFolderPath + "\\" + strParamFileName;
            }
            // Path of the event log copy
            if (!string.IsNullOrEmpty(strEventlogFileName))
            {
                objSoftstarterData.EventlogReportPath = strDestFolderPath + "\\" + strEventlogFileName;
            }


            var objLedStatus = new SoftstarterLEDStatus()
            {
                Ready = GetReadyLEDStatus(),
                Run = GetRunLEDStatus(),
                Protection = GetProtectionLEDStatus(),
                Fault = GetFaultLEDStatus()
            };
            objSoftstarterData.LEDStatusData = objLedStatus;
            objTroubleShootData.SoftstarterData = objSoftstarterData;
        }

        private void CreateFieldbusXmlElement()
        {
            var objFieldbus = new FieldBus();
            var objLedStatus = new FieldbusLEDStatus();

            // Only "Yes" stores details; "No" and "" both take the else branch.
            objFieldbus.FieldbusUsed = GetIsFieldbusUsedSelection();
            // Without a fieldbus all fieldbus values are written as "" rather than left out.
            if (objFieldbus.FieldbusUsed == "Yes")
            {
                objFieldbus.FieldbusSerialNum = txtFBPlugSlNo.Text;
                objFieldbus.PLC = txtPLC.Text;
                objFieldbus.FieldbusType = GetWhichFieldbusUsedSelection();

                objLedStatus.UpperGreen = GetUpperGreenLEDStatus();

                objLedStatus.LowerGreen = GetLowerGreenLEDStatus();
                objLedStatus.UpperRed = GetUpperRedLEDStatus();
                objLedStatus.LowerRed = GetLowerRedLEDStatus();
            }
            else
            {
                objFieldbus.FieldbusSerialNum = "";
                objFieldbus.PLC = "";
                objFieldbus.FieldbusType = "";
                objLedStatus.UpperGreen = "";
                objLedStatus.LowerGreen = "";
                objLedStatus.UpperRed = "";
                objLedStatus.LowerRed = "";
            }
            objFieldbus.LEDStatusData = objLedStatus;
            objTroubleShootData.FieldBusData = objFieldbus;
        }
        #endregion
    }



}
