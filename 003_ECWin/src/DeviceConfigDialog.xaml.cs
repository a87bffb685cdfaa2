/*
 * Loads a DeviceConfigStruct into a WPF settings dialog, keeps the dependent controls consistent
 * while the user edits, and hands the edited values back to the caller. The richest constructor
 * copies each input value into a control and into an m_ field; some of those fields, and the
 * recorded SelectedIndex values, act as load-time baselines that CheckIsInstallNeeded compares
 * against to show an install-needed notice. Selection and text handlers re-filter related lists
 * (device type limits increments and OBIS codes, protocol limits baud rates and slave addresses,
 * OEM choice overrides many settings) and switch OKButton on or off through per-field validation.
 * OnOKButtonClick reads every control back into the m_ fields, and DeviceConfigDialogResults then
 * copies those fields into the caller's struct. Many combo items carry structured Tag strings
 * whose fixed character positions the code slices with Substring, so Tag layout and item order are
 * part of the contract.
 */
namespace ECWin
{
    using Microsoft.Win32;
    using System;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.IO;
    using ECHostSerClient;

    /// <summary>
    ///  All DeviceConfig related GUI functions
    /// </summary>
    public partial class DeviceConfigDialog : Window
    {
        #region Defines

        /// <summary>
        /// Upper limit for a selectable hourly increment: CheckDeviceTypeDialogSelections disables
        /// any OCRIncrementPerHour item whose two hex Tag digits exceed it, so only items tagged
        /// 0xFB to 0xFF can be affected.
        /// </summary>
        private const uint MAXINCREMENT = 250;
        /// <summary>
        /// Hourly increments above this value count as free run. The load checks EnableQMAX only
        /// when the input is at or below it, and DeviceConfigDialogResults writes this value plus
        /// one when EnableQMAX is cleared, so 4001 reloads with the box unchecked.
        /// </summary>
        private const uint MAXINCREMENTPERHOUR_FREERUN = 4000;
        /// <summary>
        /// Special meter number that shows the first-digit preset panel and makes OK pack
        /// NumFirstDigitPreset into m_PresetOCRFirstDigit; any other meter number stores 0 there.
        /// </summary>
        private const uint FIRSTDIGITPRESETSPECIALMETER = 7;
        /// <summary>
        /// Special meter number that shows the two free-run panels and makes OK pack the free and
        /// live digit counts and the free-run value into m_PresetOCRHighDigitsFreeRun; any other
        /// meter number stores 0.
        /// </summary>
        private const uint HIGHDIGITSFREERUNSPECIALMETER = 9;
        /// <summary>
        /// Protokoll item index for Modbus; the constructor selects index 0 when bProtisModbus is
        /// set, and the protocol and baud handlers compare SelectedIndex with this constant.
        /// </summary>
        private const int MODBUS = 0;	// MODBUS
        private const int MBUS = 1;	// MBUS
        /// <summary>
        /// Modbus slave address range 1 to 247; the constructor and CheckProtokollDialogSelections
        /// copy it into m_MinSlaveAddress and m_MaxSlaveAddress, which
        /// OnSlaveAddressIdentTextChanged checks, and show it in the radio button labels.
        /// </summary>
        private const uint MODBUSMAXADR = 247;
        private const uint MODBUSMINADR = 1;
        /// <summary>
        /// M-Bus slave address range 0 to 250, used the same way whenever the protocol is not
        /// Modbus; address 0 is therefore valid only here.
        /// </summary>
        private const uint MBUSMAXADR = 250;
        private const uint MBUSMINADR = 0;

        #endregion

        #region Internal Variables

        // Internal variables.
        private uint m_Firmware;
        /// <summary>
        /// True when OCRFont item 0 is chosen. Loaded from the input, it is the baseline
        /// CheckIsInstallNeeded compares the font selection against until OK overwrites it.
        /// </summary>
        private bool m_bWB;
        /// <summary>
        /// Baseline for wMBUSUse: true only when RF was enabled and the device is not on a cable.
        /// OK overwrites it from wMBUSUse, or from cspUse for the TALDEZA OEM.
        /// </summary>
        private bool m_wMBusEnable;
        /// <summary>
        /// Cable-connected device; OnResetToDefaults leaves the wireless controls alone while this
        /// is set.
        /// </summary>
        private bool m_bCable;
        /// <summary>
        /// Device packet type. Set from the input, changed by the three type handlers and the OEM
        /// logic, and rewritten at OK from the type list of the selected OEM before it is exported
        /// as DeviceType.
        /// </summary>
        private int m_iType;
        /// <summary>
        /// Packet-type field taken at OK from characters 6-7 of the selected wMBUSMode Tag and
        /// exported as PacketType.
        /// </summary>
        private int m_iPacket;
        private uint m_BaudRate;
        private uint m_Parity;
        private uint m_Stopbit;
        /// <summary>
        /// Slave address the user typed or picked; validated live against
        /// m_MinSlaveAddress..m_MaxSlaveAddress and finally taken at OK from the combo Tag or from
        /// the text field.
        /// </summary>
        private uint m_newSlaveAddress;
        private string m_sKey = "";
        private string m_sIdent = "";
        private bool m_bAutoPowerdown;
        private bool m_bActivate;
        /// <summary>
        /// Only the two low bits of the input logger flags are kept: bit 0 mirrors DataLogger and
        /// bit 1 mirrors DataLoggerEnable; OK rebuilds the same two bits.
        /// </summary>
        private int m_DataLogger;
        private uint m_DataLoggerTodo;
        /// <summary>
        /// Filled at OK only from a seven-digit logger key: its last five digits become the key and
        /// its first two the checksum; both stay 0 otherwise.
        /// </summary>
        private int m_DataLoggerKey;
        private int m_DataLoggerKeyCheckSum;
        private bool m_bProtisModbus = false;
        private bool m_bDecimal = false;
        private bool m_bDecrement = false;
        /// <summary>
        /// Reading period copied from the input. OK replaces it only while ReadingTimer is visible,
        /// and TxPeriod becomes sixty times this value.
        /// </summary>
        private uint m_ReadingPeriod;
        private uint m_MaxIncrement;
        /// <summary>
        /// Hourly increment limit; CheckDeviceTypeDialogSelections selects the first enabled
        /// increment at or above it, and the SH, TALDEZA and reset handlers preset it before that
        /// happens.
        /// </summary>
        private uint m_MaxIncrementPerHour;
        /// <summary>
        /// Holds the input digit count at first, is replaced by the NumDigitsPreset index when that
        /// count is above four, and receives the chosen item's Tag at OK.
        /// </summary>
        private uint m_NumDigits;
        private uint m_NumDigitsDecimal;
        private bool m_bOCRSmartInstall;
        private bool m_bOCRManualInstall;
        /// <summary>
        /// Whether the device uses a register ident instead of its own; in the default OEM path OK
        /// sets it only when the entered ident differs from m_MBusIdentID.
        /// </summary>
        private bool m_bUseMBusIDReg;
        private uint m_MBusIDReg;
        /// <summary>
        /// The device's own ident parsed from the hex sIdent text, kept so OK can tell whether the
        /// user changed the ident.
        /// </summary>
        private uint m_MBusIdentID;
        private bool m_bwMBUSManualInstall;
        private bool m_bEncrypt;
        private bool m_bOMSMode;
        private uint m_OBISCode;
        private uint m_TxPeriod;
        private bool m_bAutoInstallReboot;
        private bool m_bAutoInstallForce;
        private bool m_bListenMode;
        /// <summary>
        /// Debug mode exported at OK: the low four bits from OCRDebugMode, plus 0x4000 when the
        /// GASubversion item tagged 4 is chosen.
        /// </summary>
        private uint m_DebugMode;
        private uint m_SpecialMeter;
        /// <summary>
        /// Bit 15 (0x8000) marks the reduced OCR window as active and the low 15 bits carry its
        /// width; 0 means the reduced window is off.
        /// </summary>
        private uint m_ReducedWindowWidth;
        private bool m_bInstallUpsideDown;
        private bool m_bUsePresetInt;
        private uint m_PresetOCR;
        private uint m_PresetOCRFirstDigit;
        private uint m_PresetOCRHighDigitsFreeRun;
        /// <summary>
        /// Input flag handed to CheckAreChangesEnabled to enable or disable every settings panel
        /// together.
        /// </summary>
        private bool m_bEnableChanges;
        /// <summary>
        /// Full-featured M-Bus device; when false and the protocol is not Modbus, tabs are reduced,
        /// the reading timer is hidden and the install notice is suppressed.
        /// </summary>
        private bool m_bFullFeaturedMBUS;
        /// <summary>
        /// Current slave address limits, switched between the Modbus and M-Bus constants whenever
        /// the protocol changes.
        /// </summary>
        private uint m_MaxSlaveAddress;
        private uint m_MinSlaveAddress;
        /// <summary>
        /// Two-digit tab number taken from the first two characters of a MenuListBox item Tag; it
        /// chooses the visible panel and help command and is exported so the dialog can reopen on
        /// the same tab.
        /// </summary>
        private int m_TabIndex;

        //These are used to detect changes (which will suggest an install
        private int m_wMBusModeSelectedIndex;
        /// <summary>
        /// Re-recorded every time CheckDeviceTypeDialogSelections runs, so a type change moves this
        /// baseline together with the automatically selected increment.
        /// </summary>
        private int m_OCRIncrementPerHourSelectedIndex;
        /// <summary>
        /// Recorded only when the reading timer is offered; otherwise it stays 0 and ReadingTimer
        /// is hidden.
        /// </summary>
        private int m_ReadingTimerSelectedIndex;
        /// <summary>
        /// Recorded once after the digit preset is chosen from the input digit count.
        /// </summary>
        private int m_NumDigitsPresetSelectedIndex;
        /// <summary>
        /// Re-recorded each time CheckManualInstallDialogSelections clamps the decimal selection.
        /// </summary>
        private int m_NumDecimalDigitsPresetSelectedIndex;

        /// <summary>
        /// OEM code; OEMCompany items carry it as a hex Tag, and the constructor picks item code /
        /// 256.
        /// </summary>
        private uint m_OEMCompany;
        private uint m_Support;
        private uint m_ArticleNumber;
        /// <summary>
        /// TALDEZA time base; shown in timebase_TALDEZA and replaced at OK only when the TALDEZA
        /// OEM item is selected.
        /// </summary>
        private uint m_TimeBaseTALDEZA;

        #endregion

        #region Constuction/Destruction

        // Constructor.
        public DeviceConfigDialog()
        {
            // Only the XAML controls are built here, so every m_ field keeps its default and the
            // baselines for CheckIsInstallNeeded are all zero or false.
            InitializeComponent();

            // set focus to List instead of OK so <enter> will not close
            MenuListBox.Focus();
        }

        /// <summary>
        /// Reduced window, for smart install only
        /// </summary>
        /// <param name="iInst"></param>
        /// <param name="iEncrypt"></param>
        public DeviceConfigDialog(int iInst, int iEncrypt, int iType)
        {
            // Reduced variant: only wireless use, encryption, device type, the wMBUSMode instant
            // choice and the protocol are preset; the other controls keep their XAML defaults.
            InitializeComponent();

            // wireless MBUS always enabled
            wMBUSUse.IsChecked = true;

            // Encryption or not.
            if (iEncrypt > 0)
                Encryption.IsChecked = true;

            // Type of device.
            switch (iType)
            {
                // In this variant PRO selects Type item 1 and PRO4 item 2, and any other type
                // falls to item 0.
                case EWRAUTODETECT.PACKET_TYPE_PRO:
                    Type.SelectedIndex = 1;
                    break;
                case EWRAUTODETECT.PACKET_TYPE_PRO4:
                    Type.SelectedIndex = 2;
                    break;
                default:
                    Type.SelectedIndex = 0;
                break;
            }

            // Instantaneous Mode
            long liInst = 0;
            // With iInst above zero the wanted mode is the instant-install flag alone, so the
            // search looks for a Tag whose OMS and packet fields are zero; with iInst 0 it looks
            // for the all-zero Tag.
            if (iInst > 0)
                liInst = (int)WMBUSMODE.MODE_OCR_INSTANT;
            // {0:X06} zero-pads to six uppercase hex digits, so a value of 255 would give
            // "0x0000FF", the same shape as the wMBUSMode Tags.
            string sInstant = "0x" + String.Format("{0:X06}", liInst);
            int iIndex = 0;
            // Item 0 stays selected when no Tag matches; a match is also stored as the mode
            // baseline for CheckIsInstallNeeded.
            wMBUSMode.SelectedIndex = 0;
            foreach ( ComboBoxItem citem in wMBUSMode.Items)
            {
                if (citem.Tag.Equals(sInstant))
                    m_wMBusModeSelectedIndex = wMBUSMode.SelectedIndex = iIndex;

                iIndex++;
            }

            // serial protocol.
            Protokoll.SelectedIndex = 0;
             
            // Focus goes to the menu so Enter does not trigger OK straight away.
            MenuListBox.Focus();
        }

        // Constructor.
        public DeviceConfigDialog(DeviceConfigStruct ConfigInput)
        {
            // Order matters in this constructor: values read by the helper checks
            // (m_MaxIncrementPerHour, m_ArticleNumber, m_SpecialMeter, the Type selection) are
            // assigned before those helpers run, and each baseline for CheckIsInstallNeeded is
            // captured right after its control is set.
            int iCount = 0;
            long lFlag;

            InitializeComponent();

            // Non-modal.
            ShowInTaskbar = false;
            // The dialog keeps a fixed size and stays out of the taskbar.
            ResizeMode = ResizeMode.NoResize;

            // initial visibility of developer settings
            stackPanel_AutoInstallForceHeader    .Visibility =
                stackPanel_ECWinListenModeHeader .Visibility =
                stackPanel_OCRDebugModeHeader    .Visibility =
                stackPanel_ArticleNumber         .Visibility = ConfigInput.bDevelopermode ? Visibility.Visible : Visibility.Collapsed;

            // internal variables
            m_ArticleNumber = ConfigInput.ArticleNumber;
            m_OEMCompany = ConfigInput.OEMCompany;

            // OEM codes are treated as multiples of 256 here, so code 0x0200 selects item 2;
            // OnOEMSelectionChange later parses the same code back from that item's Tag.
            OEMCompany.SelectedIndex = (int) m_OEMCompany / 256;

            m_TimeBaseTALDEZA = ConfigInput.TimeBaseTALDEZA;
            // The time base is shown as decimal text, which OnTextBoxTimeBaseTextChanged_TALDEZA
            // checks and OK parses back with UInt32.Parse.
            timebase_TALDEZA.Text = m_TimeBaseTALDEZA.ToString();
            // Shown as eight uppercase hex digits, the width OnTextBoxAdressTextChanged_TALDEZA
            // validates and GetNumberFromString reads back at OK.
            textBoxAddress_TALDEZA.Text = String.Format("{0:X08}", ConfigInput.MBusIDReg);

            m_Support = ConfigInput.Support;

            m_bFullFeaturedMBUS = ConfigInput.bFullFeaturedMBUS;

            m_bCable = ConfigInput.bCable;
            // Wireless counts as on only when RF is enabled and the device is not on a cable; the
            // result is shown in both wireless boxes and stored as the baseline.
            wMBUSUse.IsChecked = cspUse.IsChecked = m_wMBusEnable =
                (ConfigInput.RfEnabled & (ConfigInput.bCable == false));

            // OK starts enabled; each field validator below can switch it off again when its text
            // is invalid.
            OKButton.IsEnabled = true;
            m_bEnableChanges = ConfigInput.bEnableChanges;
            OKButton.ToolTip = Properties.Resources.TOOLTIP_DEVICECONFIG_OK;

            // virual Ident
            textBoxIdent.Text = m_sIdent = ConfigInput.sIdent;
            // Keeping the device ident as a number lets OK decide whether the entered ident
            // differs; UInt32.Parse throws here if sIdent is not hex text.
            m_MBusIdentID = UInt32.Parse(ConfigInput.sIdent, System.Globalization.NumberStyles.AllowHexSpecifier);

            // Encryption or not.
            if (ConfigInput.Encrypt)
                Encryption.IsChecked = true;

            // Firmware, T1/T2, S1/S2 Mode
            m_Firmware = ConfigInput.Firmware;

            // Firmware, T1/T2, S1/S2 Mode
            switch (m_Firmware)
            {
                // S firmware selects Mode item 1; T and any unknown value select item 0, which OK
                // maps back to FIRMWARE_T.
                case (uint)EWRFIRMWARE.FIRMWARE_S:
                    Mode.SelectedIndex = 1;
                    break;
                case (uint)EWRFIRMWARE.FIRMWARE_T:
                default:
                    Mode.SelectedIndex = 0;
                break;

            }

            // initial key
            textBoxKey_OBLERO.Text = textBoxKey_TALDEZA.Text = textBoxKey_SH.Text = textBoxKey.Text = m_sKey = ConfigInput.sKey;

            // Wireless M-Bus /Metrolog

            // Type of device.
            m_iType = ConfigInput.DeviceType;
            // Each packet type sets four combos at once: the general Type list, the two OEM type
            // lists and the OBIS code list; CheckDeviceTypeDialogSelections later replaces the
            // OBIS choice if its Tag does not belong to the selected Type.
            switch (ConfigInput.DeviceType)
            {
                case EWRAUTODETECT.PACKET_TYPE_SMART:
                    Type.SelectedIndex = 0;
                    Type_SH.SelectedIndex = 1;
                    Type_TALDEZA.SelectedIndex = 1;
                    OBISCode.SelectedIndex = 2;
                    break;
                case EWRAUTODETECT.PACKET_TYPE_SMART4:
                    Type.SelectedIndex = 1;
                    Type_SH.SelectedIndex = 0;
                    Type_TALDEZA.SelectedIndex = 0;
                    OBISCode.SelectedIndex = 0;
                    break;
                case EWRAUTODETECT.PACKET_TYPE_PRO:
                    Type.SelectedIndex = 2;
                    Type_SH.SelectedIndex = 1;
                    Type_TALDEZA.SelectedIndex = 1;
                    OBISCode.SelectedIndex = 2;
                    break;
                case EWRAUTODETECT.PACKET_TYPE_PRO4:
                    Type.SelectedIndex = 3;
                    Type_SH.SelectedIndex = 1;
                    Type_TALDEZA.SelectedIndex = 2;
                    OBISCode.SelectedIndex = 4;
                    break;
                case EWRAUTODETECT.PACKET_TYPE_FF:
                    Type.SelectedIndex = 4;
                    Type_SH.SelectedIndex = 1;
                    Type_TALDEZA.SelectedIndex = 1;
                    OBISCode.SelectedIndex = 2;
                    break;
                // Unknown packet types are shown the same way as SMART4.
                default:
                    Type.SelectedIndex = 1;
                    Type_SH.SelectedIndex = 0;
                    Type_TALDEZA.SelectedIndex = 0;
                    OBISCode.SelectedIndex = 0;
                    break;
            }

            // TxPeriod is kept only until OK, which recomputes it as sixty times the reading
            // period.
            m_TxPeriod = ConfigInput.TxPeriod;

            m_MaxIncrementPerHour = ConfigInput.MaxIncrementPerHour;
            // The per-reading limit follows from the hourly one: 1 + perHour × period / 60 with
            // integer division, at least 1. Example: 32 per hour and a period of 15 give 1 +
            // 480/60 = 9.
            m_MaxIncrement = Math.Max(1u, 1u + m_MaxIncrementPerHour * ConfigInput.ReadingPeriod / 60);

            // Hourly limits above the free-run threshold leave EnableQMAX unchecked, which is how
            // free run round-trips through the dialog.
            EnableQMAX.IsChecked = (m_MaxIncrementPerHour <= MAXINCREMENTPERHOUR_FREERUN);

            lFlag = 0;

            // Load-time manual-install flag; OnwMBUSModeSelectionChange shows the auto-install
            // warning when a non-instant mode is chosen while it is set.
            m_bwMBUSManualInstall = ConfigInput.ManInst;

            m_bUseMBusIDReg = ConfigInput.UseMBusIDReg;
            // The SH serial box always shows the register value as eight hex digits, whether or
            // not the register ident is in use.
            textBoxSN_SH.Text = String.Format("{0:X08}", ConfigInput.MBusIDReg);
            DefaultIdent.IsEnabled = m_bUseMBusIDReg;
            // Only when the device already uses a register ident does the ident box show it and
            // does DefaultIdent become available; otherwise the box keeps sIdent.
            if (m_bUseMBusIDReg)
            {
                m_MBusIDReg = ConfigInput.MBusIDReg;
                textBoxIdent.Text = String.Format("{0:X08}", m_MBusIDReg);
            }

            // Rebuilds the wMBUSMode Tag value from the input: the instant-install flag when
            // ManInst, plus the OMS flag when OMSEnabled, plus the packet type in the low hex
            // digits.
            lFlag = (ConfigInput.ManInst ? (uint)WMBUSMODE.MODE_OCR_INSTANT : 0) + (ConfigInput.OMSEnabled ? (uint)WMBUSMODE.MODE_OMS : 0) + ConfigInput.PacketType;

            string sPossibleModel = "0x" + String.Format("{0:X06}", lFlag);

            iCount = 0;
            wMBUSMode.SelectedIndex = 0;
            foreach (ComboBoxItem citem in wMBUSMode.Items)
            {
                // Tag characters 6-7 are the packet-type field; items whose field is "01" stay
                // visible only in developer mode, for the SH OEM, or when bOEMConfig is set.
                if (citem.Tag.ToString().Substring(6, 2).Equals("01"))
                {
                    // no other meter than SMARTx supported in Comfort variants.
                    if ((ConfigInput.bDevelopermode || (uint)ConfigParams.OEMFactoryMode.OEM_SH == ConfigInput.OEMCompany  || ConfigInput.bOEMConfig))
                    {
                        citem.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        citem.Visibility = Visibility.Collapsed;
                    }
                }

                // A Tag equal to the rebuilt value becomes both the selection and the mode
                // baseline; with no match item 0 stays selected.
                if (citem.Tag.Equals(sPossibleModel))
                    m_wMBusModeSelectedIndex = wMBUSMode.SelectedIndex = iCount;

                iCount++;
            }

            // Runs after Type and wMBUSMode are set and m_MaxIncrementPerHour is known, because it
            // filters increments and OBIS codes by the selected Type and records the increment
            // baseline.
            CheckDeviceTypeDialogSelections();

            // Baudrate, Protocol
            iCount = 0;
            Baudrate.SelectedIndex = iCount;

            // Baud items are matched on their decimal Tag text; an unknown rate leaves item 0
            // selected.
            foreach (ComboBoxItem citem in Baudrate.Items)
            {
                if (citem.Tag.Equals(ConfigInput.BaudRate.ToString()))
                    Baudrate.SelectedIndex = iCount;

                iCount++;
            }
            m_bProtisModbus = ConfigInput.bProtisModbus;
            // Protokoll item 0 is Modbus, matching the MODBUS constant, and item 1 is M-Bus.
            Protokoll.SelectedIndex = ConfigInput.bProtisModbus ? 0 : 1;

            // F11 autopowerdown enabled.
            AutoPowerdown.IsChecked = m_bAutoPowerdown = ConfigInput.bAutoPowerdown;

            // decimal places in stream
            ReadDecimal.IsChecked = m_bDecimal = ConfigInput.bDecimal;

            // decrement enabled
            ReadingDecrement.IsChecked = m_bDecrement = ConfigInput.bDecrement;

            // activate is temporary, reset it
            m_bActivate = ConfigInput.bActivate;

            // Logger feature.
            m_DataLoggerKey = m_DataLoggerKeyCheckSum = 0;
            // Example input 0x13 (16 + 2 + 1): m_DataLogger becomes 3, both boxes are checked,
            // DataLogger is disabled because bit 0 is set, and the logger feature panels are
            // shown.
            m_DataLogger = ConfigInput.DataLogger & 3;
            DataLogger.IsChecked = ((ConfigInput.DataLogger & 1) == 1);
            DataLoggerEnable.IsChecked = ((ConfigInput.DataLogger & 2) == 2);
            // DataLogger stays editable only when bit 4 is set and bit 0 is clear, that is (flags
            // & 17) == 16.
            DataLogger.IsEnabled = ((ConfigInput.DataLogger & 17) == 16);
            // Bit 5 shows the logger key panels.
            stackPanel_LoggerKeyOrder.Visibility = stackPanel_LoggerKey.Visibility = ((ConfigInput.DataLogger & 32) > 0) ? Visibility.Visible : Visibility.Collapsed;
            // 16 + 1 is evaluated before &, so either bit 4 or bit 0 shows the logger feature
            // panels.
            stackPanel_DataLoggerFeature.Visibility = stackPanel_DataLogger.Visibility = ((ConfigInput.DataLogger & 16 + 1) > 0) ? Visibility.Visible : Visibility.Collapsed;
            // Bit 7 shows the second and third logger panels.
            stackPanel_DataLogger3.Visibility = stackPanel_DataLogger2.Visibility = ((ConfigInput.DataLogger & 128) > 0) ? Visibility.Visible : Visibility.Collapsed;

            // The status label shows the input's logged-data value followed by the localized
            // suffix text.
            DataLoggerStatus.Content = ConfigInput.LogData + " " + Properties.Resources.LOGGERDATA_DATA;
            DataLoggerToDo.SelectedIndex = 0;

            // WB
            m_bWB = ConfigInput.bWB;
            // OCRFont item 0 stands for WB; OK converts back with SelectedIndex == 0 and
            // CheckIsInstallNeeded compares using the same rule.
            if (ConfigInput.bWB)
            {
                OCRFont.SelectedIndex = 0;
            }
            else
            {
                OCRFont.SelectedIndex = 1;
            }

            // Smart install.
            OCRSmartInstall.IsChecked = m_bOCRSmartInstall = ConfigInput.bSmartInstall;

            // Manual install.
            OCRManualInstall.IsChecked = m_bOCRManualInstall = ConfigInput.bManualInstall;

            // install on PwerUp
            OCRAutoInstallPowerUp.IsChecked = m_bAutoInstallReboot = ConfigInput.bAutoInstallReboot;

            // force install on all readings
            OCRAutoInstallForce.IsChecked = ConfigInput.bAutoInstallForce;

            // enable ECWin to acccess device
            ECWinListenMode.IsChecked = !ConfigInput.bListenMode;

            // special meter type
            m_SpecialMeter = ConfigInput.SpecialMeter;

            // Window Width
            m_ReducedWindowWidth = ConfigInput.ReducedWindowWidth;
            // A width of 0 turns the reduced window off. Otherwise bit 15 is the on flag and the
            // low 15 bits are compared with the four hex digits at Tag positions 4-7, so 0x8140
            // selects the item whose Tag holds 0140.
            if (m_ReducedWindowWidth == 0)
            {
                OCRSmartInstallOCRWindow.IsChecked = false;
                OCRWindowWidth.SelectedIndex = 0;
            }
            else
            {
                OCRSmartInstallOCRWindow.IsChecked = true;

                iCount = 0;
                OCRWindowWidth.SelectedIndex = iCount;
                foreach (ComboBoxItem citem in OCRWindowWidth.Items)
                {
                    if (UInt32.Parse(citem.Tag.ToString().Substring(4, 4), System.Globalization.NumberStyles.AllowHexSpecifier) == (m_ReducedWindowWidth & 0x7FFF))
                        OCRWindowWidth.SelectedIndex = iCount;

                    iCount++;
                }
            }

            // Needs m_SpecialMeter and m_ArticleNumber set above: it filters meter types by font
            // and by EnergyCam2 support, then selects the stored special meter.
            CheckSpecialMeterDialogSelections(m_bWB);

            // parse debug mode
            iCount = 0;
            OCRDebugMode.SelectedIndex = iCount;
            // Only the low four bits of DebugMode choose the OCRDebugMode item; item 0 stays
            // selected when no Tag matches.
            foreach (ComboBoxItem citem in OCRDebugMode.Items)
            {
                if (citem.Tag.Equals((ConfigInput.DebugMode & 15).ToString()))
                    OCRDebugMode.SelectedIndex = iCount;

                iCount++;
            }

            // read DeviceConfig subversion
            if (0x4000 == (ConfigInput.DebugMode & 0xC000))
            {
                // Bits 14-15 equal to binary 01 (0x4000) select item 0, any other combination item
                // 1; OK adds 0x4000 back when the chosen item's Tag is 4.
                GASubversion.SelectedIndex = 0; // GA1 DeviceConfig
            }
            else
            {
                GASubversion.SelectedIndex = 1; // GA2 variant ( alter e-quotient )
            }

            // Article Number
            iCount = 0;
            Article.SelectedIndex = iCount;

            // The article list is matched on its numeric Tag; OK reads it back only while the list
            // is visible.
            foreach (ComboBoxItem citem in Article.Items)
            {
                if (ConfigInput.ArticleNumber == Convert.ToUInt32(citem.Tag))
                    Article.SelectedIndex = iCount;

                iCount++;
            }

            // upside inversion.
            OCRInstallModeUpsideDown.IsChecked = m_bInstallUpsideDown = ConfigInput.bInstallUpsideDown;

            // number of digits to display.
            // M10 reqires 4 as base.
            m_NumDigits = ConfigInput.NumDigits;
            m_NumDigitsDecimal = ConfigInput.NumDigitsDecimal;
            // Four or fewer digits select item 0; more select index digits − 4, capped at 3, so 6
            // digits give item 2 and 9 digits item 3. The index then replaces m_NumDigits.
            if (m_NumDigits <= 4)
            {
                NumDigitsPreset.SelectedIndex = 0;
            }
            else
            {
                m_NumDigits = Math.Min(3, Math.Max(m_NumDigits - 4, 0));
                NumDigitsPreset.SelectedIndex = (int)m_NumDigits;
            }
            // The digit preset chosen here becomes its install baseline.
            m_NumDigitsPresetSelectedIndex = NumDigitsPreset.SelectedIndex;

            // read preset.
            m_PresetOCR = ConfigInput.PresetOCR;
            m_PresetOCRFirstDigit = ConfigInput.PresetOCRFirstDigit;
            // The first preset digit sits in bits 24 and up, capped at 9; OK stores index << 24 |
            // 0x80, so index 5 round-trips as 0x05000080.
            NumFirstDigitPreset.SelectedIndex = (int)Math.Min(9u, ConfigInput.PresetOCRFirstDigit >> 24);
            m_PresetOCRHighDigitsFreeRun = ConfigInput.PresetOCRHighDigitsFreeRun;
            // Bits 24-27 hold the free digit count, clamped to 1..9 and shifted to a zero-based
            // index.
            NumFirstDigitFreeRunFree.SelectedIndex = (int)Math.Max(1, Math.Min(9, (ConfigInput.PresetOCRHighDigitsFreeRun & 0x0F000000) >> 24)) - 1;
            // Bits 20-23 hold the live digit count, clamped to 3..9 and shifted down by 3 to a
            // zero-based index.
            NumFirstDigitFreeRunLive.SelectedIndex = (int)Math.Max(3, Math.Min(9, (ConfigInput.PresetOCRHighDigitsFreeRun & 0x00F00000) >> 20)) - 3;
            // The low 20 bits are the free-run value itself, at most 1048575. Example: 0x82400025
            // gives free count 2, live count 4 and value 37.
            textBoxFreeRunValue.Text = (ConfigInput.PresetOCRHighDigitsFreeRun & 0x000FFFFF).ToString();

            // St0.x
            OCRStartValue.Text = m_PresetOCR.ToString();
            // Left-pads the start value with zeros until its length reaches m_NumDigits.
            while (OCRStartValue.Text.Length < m_NumDigits)
            {
                OCRStartValue.Text = "0" + OCRStartValue.Text;
            }

            // The handlers are called directly with null arguments to apply their side effects
            // once everything is loaded: start-value check and preview, allowed decimal counts,
            // and the free-run field lengths.
            OnNumDigitsPresetSelchange(null, null);
            OnNumDecimalDigitsPresetSelchange(null, null);
            OnNumFirstDigitFreeRunLiveSelchange(null, null);
            OnNumFirstDigitFreeRunFreeSelchange(null, null);

            // evaluate manual install features
            CheckManualInstallDialogSelections();

            // In OEM mode over a cable the OEM item tagged 0x0100 cannot be chosen.
            if (ConfigInput.bOEMMode && ConfigInput.bCable)
            {
                foreach (ComboBoxItem citem in OEMCompany.Items)
                {
                    if (citem.Tag.Equals("0x0100"))
                    {
                        citem.IsEnabled = false;
                    }
                }
            }

            // check for compatibility
            bool bOcr = true;
            // A device that is neither full-featured M-Bus nor Modbus gets a reduced tab set:
            // MODBUS tabs are disabled and OEM-specific tabs are hidden.
            if ((m_bFullFeaturedMBUS == false) && (m_bProtisModbus == false))
            {
                // The M-Bus warning is shown only while m_TabIndex is 0.
                stackPanelMBUSWarning.Visibility = m_TabIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
                foreach (object TabIndex in MenuListBox.Items)
                {
                    // Separator entries are not ListBoxItems, so the cast yields null and the
                    // exception from its Tag is swallowed, moving on to the next entry.
                    try
                    {
                        // find selected tab
                        ListBoxItem lbi = TabIndex as ListBoxItem;

                        // adjust available tabs.
                        lbi.IsEnabled = lbi.Tag.ToString().Contains("MODBUS") ? false : true;

                        bOcr = true;
                        if (lbi.Tag.ToString().Contains("OEM"))
                            bOcr = false;
                        if (lbi.Tag.ToString().Contains("JALBETIX"))
                            bOcr = false;
                        if (lbi.Tag.ToString().Contains("TALDEZA"))
                            bOcr = false;
                        lbi.Visibility = bOcr ? Visibility.Visible : Visibility.Collapsed;
                    }
                    catch
                    {
                    }
                }
            }
            else
            {
                foreach (object TabIndex in MenuListBox.Items)
                {
                    try
                    {
                        // find selected tab
                        ListBoxItem lbi = TabIndex as ListBoxItem;
                        if (lbi != null)
                        {
                            // adjust available tabs.
                            bOcr = false;
                            // Without an OEM, the OEM-specific tabs are hidden; with one, only
                            // tabs whose Tag names that OEM, plus BASIC tabs for TALDEZA, remain
                            // visible.
                            switch (ConfigInput.OEMCompany)
                            {
                                case 0:
                                default:
                                    bOcr = true;
                                    if (lbi.Tag.ToString().Contains("JALBETIX"))
                                        bOcr = false;
                                    if (lbi.Tag.ToString().Contains("TALDEZA"))
                                        bOcr = false;
                                    if (lbi.Tag.ToString().Contains("OBLERO"))
                                        bOcr = false;
                                    break;
                                case (uint)ConfigParams.OEMFactoryMode.OEM_SH:
                                    if (lbi.Tag.ToString().Contains("JALBETIX"))
                                        bOcr = true;
                                    break;
                                case (uint)ConfigParams.OEMFactoryMode.OEM_TALDEZA:
                                    if (lbi.Tag.ToString().Contains("TALDEZA"))
                                        bOcr = true;
                                    if (lbi.Tag.ToString().Contains("BASIC"))
                                        bOcr = true;
                                    break;
                                case (uint)ConfigParams.OEMFactoryMode.OEM_OBLERO:
                                    if (lbi.Tag.ToString().Contains("OBLERO"))
                                        bOcr = true;
                                    break;
                            }

                            // The OEM tab itself follows bOEMMode, overriding the company rule
                            // above.
                            if (lbi.Tag.ToString().Contains("OEM"))
                                bOcr = ConfigInput.bOEMMode;

                            lbi.Visibility = bOcr ? Visibility.Visible : Visibility.Collapsed;
                        }
                        else
                        {
                            // Separators are shown only when no OEM is set.
                            Separator separator = TabIndex as Separator;
                            separator.Visibility = ConfigInput.OEMCompany == 0 ? Visibility.Visible : Visibility.Collapsed;
                        }
                    }
                    catch
                    {
                    }
                }

            }

            // TabIndex 0 means no saved tab, so the first visible entry is chosen. Separators
            // throw on the null cast and are counted in the catch, keeping iCount equal to the
            // list position.
            if (ConfigInput.TabIndex == 0)
            {
                iCount = 0;
                foreach (object TabIndex in MenuListBox.Items)
                {
                    try
                    {
                        // find selected tab
                        ListBoxItem lbi = TabIndex as ListBoxItem;

                        // select first available tab.
                        if (lbi.Visibility == Visibility.Visible)
                        {
                            MenuListBox.SelectedIndex = m_TabIndex = iCount;
                            break;
                        }

                        iCount++;
                    }
                    catch
                    {
                        iCount++;
                    }
                }
            }

            // Select Navigation bar item to display.
            if (ConfigInput.TabIndex > 0)
            {
                // A saved tab number is compared with the first two characters of each item's Tag,
                // and the matching item's list position becomes the selection.
                m_TabIndex = ConfigInput.TabIndex;

                MenuListBox.SelectedIndex = 0;
                iCount = 0;

                foreach (object objTabIndex in MenuListBox.Items)
                {
                    try
                    {
                        // find selected tab
                        ListBoxItem lbi = objTabIndex as ListBoxItem;

                        if (m_TabIndex == Convert.ToInt32(lbi.Tag.ToString().Substring(0, 2)))
                        {
                            MenuListBox.SelectedIndex = m_TabIndex = iCount;
                        }

                        iCount++;
                    }
                    catch
                    {
                        iCount++;
                    }
                }
            }

            // Shows the panel of the selected tab; that handler re-reads m_TabIndex from the
            // selected item's Tag.
            OnListBoxItemChanged(null, null);

            // Parity.
            Parity.SelectedIndex = (int)ConfigInput.Parity;
            // Parity and stop bits can be edited only for Modbus; CheckProtokollDialogSelections
            // resets them to item 0 for M-Bus.
            Parity.IsEnabled = m_bProtisModbus;

            // Stopbits.
            Stopbits.SelectedIndex = (int)ConfigInput.Stopbit;
            Stopbits.IsEnabled = m_bProtisModbus;

            // Reading Timer.
            m_ReadingPeriod = ConfigInput.ReadingPeriod;
            // The reading timer is offered only to Modbus or full-featured devices; otherwise it
            // is hidden and OK keeps the input period, since it reads ReadingTimer only while
            // visible.
            if (m_bProtisModbus || m_bFullFeaturedMBUS)
            {
                iCount = 0;
                ReadingTimer.SelectedIndex = iCount;
                foreach (ComboBoxItem citem in ReadingTimer.Items)
                {
                    if (citem.Tag.Equals(m_ReadingPeriod.ToString()))
                        m_ReadingTimerSelectedIndex = ReadingTimer.SelectedIndex = iCount;

                    iCount++;
                }
            }
            else
            {
                ReadDecimalHeader.IsEnabled = false;
                ReadDecimalHeader2.Visibility = Visibility.Hidden;
                ReadDecimal.Visibility = Visibility.Hidden;

                ReadingTimerHeader.IsEnabled = false;
                ReadingTimerHeader2.Visibility = Visibility.Hidden;
                ReadingTimer.Visibility = Visibility.Hidden;

                OCRFontHeader.IsEnabled = false;
                OCRFont.Visibility = Visibility.Hidden;
            }
            // Address, Slave Address.
            if (m_bProtisModbus == false)
            {
                // The address limits and the range shown in both radio labels follow the protocol.
                m_MaxSlaveAddress = MBUSMAXADR;
                m_MinSlaveAddress = MBUSMINADR;
                SA1255.Content = Properties.Resources.DIALOG_SLAVEADR + " (" + MBUSMINADR + "-" + MBUSMAXADR + ")";
                SA110.Content = Properties.Resources.DIALOG_SLAVEADR + " (" + MBUSMINADR + "-10)";
            }
            else
            {
                m_MaxSlaveAddress = MODBUSMAXADR;
                m_MinSlaveAddress = MODBUSMINADR;
                SA1255.Content = Properties.Resources.DIALOG_SLAVEADR + " (" + MODBUSMINADR + "-" + MODBUSMAXADR + ")";
                SA110.Content = Properties.Resources.DIALOG_SLAVEADR + " (" + MODBUSMINADR + "-10)";
            }
            // Addresses up to 10 are picked in the combo, whose index equals the address; larger
            // ones switch to the SA1255 radio and the free text field. Example: 17 checks SA1255
            // and shows 17 in SlaveAddressIdent.
            if (ConfigInput.SlaveAddress > 10)
            {
                SA110.IsChecked = false;
                SA1255.IsChecked = true;
                SlaveAddressCombo.SelectedIndex = 10;
            }
            else
            {
                SA110.IsChecked = true;
                SA1255.IsChecked = false;
                SlaveAddressCombo.SelectedIndex = (int)ConfigInput.SlaveAddress;
            }
            SlaveAddressIdent.Text = ConfigInput.SlaveAddress.ToString();

            // Protokoll format.
            CheckProtokollDialogSelections(ConfigInput.bProtisModbus);
            // Devices that are not full-featured M-Bus cannot change ident, version or type, so
            // those controls are disabled and hidden.
            if (m_bFullFeaturedMBUS == false)
            {
                // disable parameters.
                IdentHeader.IsEnabled = false;
                textBoxIdent.Visibility = Visibility.Hidden;
                textBoxVersion.IsEnabled = false;
                textBoxIdent.Visibility = Visibility.Hidden;
                VersionHeader.IsEnabled = false;
                textBoxVersion.Visibility = Visibility.Hidden;
                TypeHeader.IsEnabled = false;
                Type.Visibility = Visibility.Hidden;
            }

            // On a cable, every wireless setting is disabled or hidden and its loaded value is
            // kept.
            if (ConfigInput.bCable)
            {
                // disable parameters.
                wMBUSHeader.IsEnabled = false;
                wMBUSHeader2.Visibility = Visibility.Hidden;
                wMBUSUse.IsEnabled = false;
                wMBUSModeHeader.IsEnabled = false;
                wMBUSModeHeader2.Visibility = Visibility.Hidden;
                EncryptionHeader.IsEnabled = false;
                Encryption.Visibility = Visibility.Hidden;
                KeyHeader.IsEnabled = false;
                ModeHeader.IsEnabled = false;
                ModeHeader2.Visibility = Visibility.Hidden;
                Mode.Visibility = Visibility.Hidden;
                OBISCodeHeader.IsEnabled = false;
                OBISCode.Visibility = Visibility.Hidden;
                MenuListBox.Focus();
            }
            else
            {
                MenuListBox.Focus();
            }

            // Enable/Disable appropriate tabs.
            CheckAreChangesEnabled(m_bEnableChanges);
            // The compressed TALDEZA key row is shown and editable only for the TALDEZA OEM with
            // bOEMConfig.
            OEMModeTALDEZAAreChangesEnabled(((uint)ConfigParams.OEMFactoryMode.OEM_TALDEZA == ConfigInput.OEMCompany) && ConfigInput.bOEMConfig);

            // Auto Powerdown.
            OnAutoPowerdown(null, null);
            // Applies the power-up warnings for the loaded auto-install state.
            OnPowerCycle(null, null);
            // OEM overrides run last so they win over input values; when the selected item's code
            // equals the loaded OEM, the TALDEZA path does not force the wireless boxes on.
            OnOEMSelectionChange(null, null);
        }
        #endregion

        #region Internal Functions

        /// <summary>
        /// Filters OCRIncrementPerHour and OBISCode to the selected Type and applies the FAST OMS
        /// encryption rule. Increment Tags carry the type code at characters 2-3 and the hourly
        /// limit as two hex digits at 4-5.
        /// </summary>
        private void CheckDeviceTypeDialogSelections()
        {
            int iCount = 0;
            int i = 0;
            int j = 0;
            // The guard skips the work while controls are still being created during
            // InitializeComponent or have no selection yet.
            if ((null != OBISCode)
              && (null != Encryption)
              && (null != wMBUSMode)
              && (null != OBISCode.SelectedItem)
              && (null != Type.SelectedItem)
              && (null != wMBUSMode.SelectedItem))
            {
                foreach (ComboBoxItem citem in OCRIncrementPerHour.Items)
                {
                    //Available OMS transmission intervals
                    if (null != Type.SelectedItem)
                    {
                        // iCount is one-based here, so i == 0 can mean nothing was picked yet and
                        // j = iCount − 1 is the zero-based index of the last enabled match.
                        iCount++;
                        if (citem.Tag.ToString().Substring(2, 2).Equals(((ComboBoxItem)Type.SelectedItem).Tag.ToString()))
                        {
                            if (Int32.Parse(citem.Tag.ToString().Substring(4, 2), System.Globalization.NumberStyles.AllowHexSpecifier) > MAXINCREMENT)
                            {
                                citem.IsEnabled = false;
                            }
                            else
                            {
                                citem.IsEnabled = true;
                                j = iCount - 1;
                                // The first enabled item at or above the current limit is
                                // selected: with a limit of 30 and matching items 0x10, 0x20 and
                                // 0x28, the 0x20 (32) item wins.
                                if (Int32.Parse(citem.Tag.ToString().Substring(4, 2), System.Globalization.NumberStyles.AllowHexSpecifier) >= m_MaxIncrementPerHour && 0 == i)
                                {
                                    citem.IsSelected = true;
                                    i = iCount;
                                }
                            }
                        }
                        else
                        {
                            citem.IsEnabled = false;
                        }
                    }
                }
                // No enabled item reached the limit, so the last enabled matching item is used.
                if (0 == i)
                {
                    OCRIncrementPerHour.SelectedIndex = j;
                }
                // Records the resulting increment selection as the install baseline.
                m_OCRIncrementPerHourSelectedIndex = OCRIncrementPerHour.SelectedIndex;

                //Available OBIS codes
                foreach (ComboBoxItem citem in OBISCode.Items)
                {
                    if (null != Type.SelectedItem)
                    {
                        if (citem.Tag.ToString().Substring(2, 2).Equals(((ComboBoxItem)Type.SelectedItem).Tag.ToString()))
                        {
                            citem.IsEnabled = true;
                        }
                        else
                        {
                            citem.IsEnabled = false;
                        }
                    }
                }
                // If the chosen OBIS code belongs to another type, the selection jumps to index 2
                // × Type.SelectedIndex.
                if (!(((ComboBoxItem)OBISCode.SelectedItem).Tag.ToString().Substring(2, 2).Equals(((ComboBoxItem)Type.SelectedItem).Tag.ToString())))
                    OBISCode.SelectedIndex = 2 * Type.SelectedIndex;

                // Available transmission modes
               
                if (((ComboBoxItem)wMBUSMode.SelectedItem).ToString().Contains("FAST OMS"))
                {
                    // FAST OMS need always 256bit Encryption - OMS OBIS Code
                     OBISCode.IsEnabled = false;
                    // ComboBoxItem.ToString includes the item's content, so the match is on the
                    // displayed mode text. For FAST OMS, Encryption is forced on and locked;
                    // OBISCode is disabled in both branches.
                    Encryption.IsEnabled = false;
                    if (!((bool)Encryption.IsChecked))
                    {
                        Encryption.IsChecked = true;
                    }
                }
                else 
                {
                       OBISCode.IsEnabled = false;
                       Encryption.IsEnabled = true;
                }
             }
        }
        /// <summary>
        /// MeterTypeAsBMP Tags encode: character 3 is 0 for WB fonts and 1 otherwise, character 2
        /// is 1 for types that need an EnergyCam2, and characters 4-5 are the decimal special meter
        /// number.
        /// </summary>
        private void CheckSpecialMeterDialogSelections(bool bWB)
        {
            if (null != MeterTypeAsBMP)
            {
                foreach (ComboBoxItem citem in MeterTypeAsBMP.Items)
                {
                    if (null != Type.SelectedItem )
                    {
                        // Items for the other font family are disabled and collapsed.
                        if (((bWB == false) ? 1 : 0) == Int32.Parse(citem.Tag.ToString().Substring(3, 1)))
                        {
                            // no need of segment test
                            if ((IsEnergyCam2() == false) && (1 == Int32.Parse(citem.Tag.ToString().Substring(2, 1))))
                            {
                                // Types marked as needing an EnergyCam2 are hidden on any other
                                // article.
                                citem.IsEnabled = false;
                                citem.Visibility = Visibility.Collapsed;
                            }
                            else
                            {
                                citem.IsEnabled = true;
                                citem.Visibility = Visibility.Visible;

                                // The item matching the stored special meter is selected; if
                                // several match, the last one wins.
                                if (m_SpecialMeter == Int32.Parse(citem.Tag.ToString().Substring(4, 2)))
                                    citem.IsSelected = true;
                            }
                        }
                        else
                        {
                            citem.IsEnabled = false;
                            citem.Visibility = Visibility.Collapsed;
                        }
                    }
                }
            }

            // Updates m_SpecialMeter and the preset panels from whatever is now selected.
            OnMeterTypeAsBMP_Changed(null, null);
        }

        /// <summary>
        /// Preset Values also as BMP now
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnMeterTypeAsBMP_Changed(object sender, EventArgs e)
        {
            if (null != MeterTypeAsBMP)
            {
                // Reads the special meter number from Tag characters 4-5 of the selected item and
                // shows the first-digit panel for meter 7 or the two free-run panels for meter 9.
                m_SpecialMeter = Convert.ToUInt32(((ComboBoxItem)MeterTypeAsBMP.SelectedItem).Tag.ToString().Substring(4, 2));

                stackPanel_FirstDigitPreset.Visibility = (FIRSTDIGITPRESETSPECIALMETER == m_SpecialMeter) ? Visibility.Visible : Visibility.Collapsed;
                stackPanel_HighDigitsFreeRun.Visibility =
                stackPanel_HighDigitsFreeRun2.Visibility = (HIGHDIGITSFREERUNSPECIALMETER == m_SpecialMeter) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// True only when m_ArticleNumber is one of the twelve ENERGYCAM2 article codes listed; it
        /// gates segment-test meter types, extra decimal places and reset defaults.
        /// </summary>
        private bool IsEnergyCam2()
        {
            bool bEC2 = false;

            switch (m_ArticleNumber)
            {
                case (uint)ARTICLENUMBER.ENERGYCAM2_RF:
                case (uint)ARTICLENUMBER.ENERGYCAM2:
                case (uint)ARTICLENUMBER.ENERGYCAM2_RFEXT:
                case (uint)ARTICLENUMBER.ENERGYCAM2_DL:
                case (uint)ARTICLENUMBER.ENERGYCAM2_RF_60S:
                case (uint)ARTICLENUMBER.ENERGYCAM2_RF_45:
                case (uint)ARTICLENUMBER.ENERGYCAM2_45:
                case (uint)ARTICLENUMBER.ENERGYCAM2_RFEXT_45:
                case (uint)ARTICLENUMBER.ENERGYCAM2_DL_45:
                case (uint)ARTICLENUMBER.ENERGYCAM2_RF_JALBETIX:
                case (uint)ARTICLENUMBER.ENERGYCAM2_RF_TALDEZA:
                case (uint)ARTICLENUMBER.ENERGYCAM2_RF_OBLERO:
                    bEC2 = true;
                    break;
                default:
                    bEC2 = false;
                    break;
            }

            return bEC2;
        }

        /// <summary>
        ///     For manual install the displayable numbers are limited
        /// </summary>
        private void CheckManualInstallDialogSelections()
        {           
            // Decimal places default to one; only an EnergyCam2 with Type Tag "03" may use more,
            // up to 3 and so that digits plus decimals stay within 8. Example: 6 meter digits
            // allow min(3, 2) = 2.
            int iMaxDecimalPlaces = 1;

            if ((null != NumDecimalDigitsPreset)
              && (null != NumDigitsPreset) && (null != NumDigitsPreset.SelectedItem)
              && (null != Type) && (null != Type.SelectedItem))
            {
                int inumDigits = Convert.ToInt32(((ComboBoxItem)NumDigitsPreset.SelectedItem).Tag.ToString());

                //sum of meter digits and decimal digits shouldn't exceed 8 digits.
                if (IsEnergyCam2() && ((ComboBoxItem)Type.SelectedItem).Tag.ToString().Equals("03"))
                    iMaxDecimalPlaces = Math.Min(3, 8 - inumDigits);

                // The stored decimal count is clamped to the allowed maximum, and that selection
                // becomes the install baseline.
                NumDecimalDigitsPreset.SelectedIndex = (int)Math.Min(iMaxDecimalPlaces, m_NumDigitsDecimal);
                m_NumDecimalDigitsPresetSelectedIndex = NumDecimalDigitsPreset.SelectedIndex;

                foreach (ComboBoxItem citem in NumDecimalDigitsPreset.Items)
                {
                    if (null != Type.SelectedItem)
                    {
                        // Decimal counts above the maximum are disabled and collapsed so they
                        // cannot be chosen.
                        if (Convert.ToUInt32(citem.Tag.ToString()) <= iMaxDecimalPlaces)
                        {
                            citem.IsEnabled = true;
                            citem.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            citem.IsEnabled = false;
                            citem.Visibility = Visibility.Collapsed;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// In TALDEZA OEM configuration the key row is shown and the key, address and time base
        /// rows become editable; otherwise the key row is collapsed and all three are disabled.
        /// </summary>
        private void OEMModeTALDEZAAreChangesEnabled(bool bEn)
        {
            // compressed KEY row in TALDEZA OEM mode
            stackPanel_KeyHeader_TALDEZA.Visibility = bEn ? Visibility.Visible : Visibility.Collapsed;
            stackPanel_KeyHeader_TALDEZA.IsEnabled = bEn;
            stackPanel_AddressHeader_TALDEZA.IsEnabled = bEn;
            stackPanel_TBHeader_TALDEZA.IsEnabled = bEn;
        }

        private void CheckAreChangesEnabled(bool bEn)
        {
            // Enables or disables every settings panel together from one flag, then sets the
            // warning and next-install texts black or grey to match.
            stackPanel_ManufactorHeader  .IsEnabled =
            stackPanel_IdentHeader       .IsEnabled =
            stackPanel_VersionHeader     .IsEnabled =
            stackPanel_TypeHeader        .IsEnabled =
            stackPanelAutoInstall_Warning1.IsEnabled =
            stackPanelAutoInstall_Warning2.IsEnabled =
            stackPanel_wMBUSHeader       .IsEnabled =
            stackPanel_wMBUSMode         .IsEnabled =
            stackPanel_EncryptionHeader  .IsEnabled =
            stackPanel_KeyHeader         .IsEnabled =
            stackPanel_ModeHeader        .IsEnabled =
            stackPanel_Powerdown         .IsEnabled =
            stackPanelPowerdown_Warning1 .IsEnabled =
            stackPanelPowerdown_Warning2 .IsEnabled =
            stackPanelPowerdown_Warning3 .IsEnabled =
            stackPanelModePower_Warning1.IsEnabled =
            stackPanelModePower_Warning2 .IsEnabled =
            stackPanel_ResetToDefaults.IsEnabled =
            stackPanel_DataLoggerFeature           .IsEnabled =
            stackPanel_LoggerKeyOrder              .IsEnabled =
            stackPanel_LoggerKey                   .IsEnabled =
            stackPanel_DataLogger                  .IsEnabled =
            stackPanel_DataLogger2                 .IsEnabled =
            stackPanel_DataLogger3                 .IsEnabled =
            stackPanel_Reading               .IsEnabled =
            stackPanel_ReadingDecrement      .IsEnabled =
            stackPanel_ReadingTimerHeader    .IsEnabled =
            stackPanel_OCRFontHeader         .IsEnabled =
            stackPanel_EnableQMAX            .IsEnabled =
            stackPanel_OCRIncrementPerHourHeader.IsEnabled =
            stackPanel_InstallModePowerUpHeader  .IsEnabled =
            stackPanel_AutoInstallForceHeader    .IsEnabled =
            stackPanel_ECWinListenModeHeader     .IsEnabled = 
            stackPanel_OCRDebugModeHeader        .IsEnabled =
            stackPanel_OCRSmartInstall       .IsEnabled =
            stackPanel_OCRWindowHeader       .IsEnabled =
            stackPanel_OCRWindowHeaderWidth  .IsEnabled =
            stackPanel_InstallModeHeader     .IsEnabled =
            stackPanel_InstallModeUpsideDownHeader.IsEnabled =
            stackPanel_InstallDigits             .IsEnabled =
            stackPanel_InstallDecimalDigits      .IsEnabled =
            stackPanel_DefineOCRStartValueHeader .IsEnabled =
            stackPanel_OCRStartValueHeader       .IsEnabled =
            stackPanel_GreenElipse               .IsEnabled = bEn;


            // adapt power down
            if (bEn)
            {
                TextBlock_Powerdown_Warning2.Foreground =
                TextBlock_Powerup_Warning2.Foreground =
                    new SolidColorBrush(Colors.Black);
            }
            else
            {
                TextBlock_Powerdown_Warning2.Foreground =
                TextBlock_Powerup_Warning2.Foreground =
                    new SolidColorBrush(Colors.Gray);
            }

            if (bEn)
                TextBlock_NextInstall.Foreground = new SolidColorBrush(Colors.Black);
            else
                TextBlock_NextInstall.Foreground = new SolidColorBrush(Colors.Gray);
        }

        /// <summary>
        /// Translates the dialogs unfriendly naturalness, 
        /// to a hard to understand behavior of COMM-API
        /// </summary>
        /// <param name="bProtisModbus"></param>
        private void CheckProtokollDialogSelections(bool bProtisModbus)
        {
            // Nothing is done until baud rate and slave address selections exist, which is not yet
            // the case early in construction.
            if( ( Baudrate.SelectedItem == null ) || ( SlaveAddressCombo == null) || ( SlaveAddressCombo.SelectedItem == null) )
                return;

            // The current baud rate is kept so that a choice which becomes disabled can be
            // replaced below.
            uint lBaud = Convert.ToUInt32(((ComboBoxItem)Baudrate.SelectedItem).Tag.ToString());
            bool bChange = false;
            uint iBaud;
            uint lSAdd;

            //selecatble slave address
            foreach (ComboBoxItem citem in SlaveAddressCombo.Items)
            {
                // Modbus has no address 0, so that item is disabled only for Modbus.
                if (citem.Tag.Equals("0") & bProtisModbus)
                {
                    citem.IsEnabled = false;
                }
                else
                {
                    citem.IsEnabled = true;
                }
            }

            if (bProtisModbus)
            {
                m_MaxSlaveAddress = MODBUSMAXADR;
                m_MinSlaveAddress = MODBUSMINADR;
                SA1255.Content = Properties.Resources.DIALOG_SLAVEADR + " (" + MODBUSMINADR + "-" + MODBUSMAXADR + ")";
                SA110.Content = Properties.Resources.DIALOG_SLAVEADR + " (" + MODBUSMINADR + "-10)";
                Parity.IsEnabled = true;
                Stopbits.IsEnabled = true;

                // SelectedIndex is set to the minimum address, relying on the same
                // index-equals-address layout the constructor uses, so a selection of 0 moves to
                // item 1.
                if ((SlaveAddressCombo.SelectedItem != null) & (Convert.ToUInt32(((ComboBoxItem)SlaveAddressCombo.SelectedItem).Tag.ToString()) < m_MinSlaveAddress))
                {
                    SlaveAddressCombo.SelectedIndex = (int)m_MinSlaveAddress;
                }

                // F11 autopowerdown enabled.
                if (bProtisModbus)
                {
                    AutoPowerdown.IsEnabled = true;

                    // Baudrate. Valid for MODBUS
                    foreach (ComboBoxItem citem in Baudrate.Items)
                    {
                        iBaud = Convert.ToUInt32(citem.Tag.ToString());
                        // Modbus disables rates below 4800; if the current rate is one of them,
                        // bChange later moves the selection to 115200.
                        if (iBaud < 4800)
                        {
                            citem.IsEnabled = false;
                            if (iBaud == lBaud) bChange = true;
                        }
                        else
                        {
                            citem.IsEnabled = true;
                        }
                    }
                }
                else
                {
                    AutoPowerdown.IsEnabled = m_bFullFeaturedMBUS;

                    // parity and stop are ignored for MBUS
                    Parity.IsEnabled = false;
                    Stopbits.IsEnabled = false;
                    Parity.SelectedIndex = 0;
                    Stopbits.SelectedIndex = 0;

                    // Baudrate Valid for MBUS
                    foreach (ComboBoxItem citem in Baudrate.Items)
                    {
                        iBaud = Convert.ToUInt32(citem.Tag.ToString());
                        if (iBaud < 9600 || (iBaud < 115200 && !m_bFullFeaturedMBUS))
                        {
                            citem.IsEnabled = false;
                            if (iBaud == lBaud) bChange = true;
                        }
                        else
                        {
                            citem.IsEnabled = true;
                        }
                    }

                    // secondary addressing only for Config-V2					
                    if (!m_bFullFeaturedMBUS)
                    {
                        int iCnt = 0;
                        foreach (ComboBoxItem citem in SlaveAddressCombo.Items)
                        {

                            lSAdd = Convert.ToUInt32(citem.Tag.ToString());
                            if (lSAdd != 1)
                            {
                                citem.IsEnabled = false;
                            }
                            else
                            {
                                citem.IsEnabled = true;
                                SlaveAddressCombo.SelectedIndex = iCnt;
                            }
                            iCnt++;
                        }
                    }
                }
            }
            else
            {
                // M-Bus: parity and stop bits are fixed to item 0 and rates above 38400 are
                // disabled; a disabled current rate is later replaced by 9600.
                m_MaxSlaveAddress = MBUSMAXADR;
                m_MinSlaveAddress = MBUSMINADR;
                SA1255.Content = Properties.Resources.DIALOG_SLAVEADR + " (" + MBUSMINADR + "-" + MBUSMAXADR + ")";
                SA110.Content = Properties.Resources.DIALOG_SLAVEADR + " (" + MBUSMINADR + "-10)";
                Parity.IsEnabled = false;
                Stopbits.IsEnabled = false;
                Parity.SelectedIndex = 0;
                Stopbits.SelectedIndex = 0;
                if (!bProtisModbus)
                {
                    AutoPowerdown.IsEnabled = m_bFullFeaturedMBUS;
                }
                else
                {
                    AutoPowerdown.IsEnabled = true;
                }

                // Baudrate.
                foreach (ComboBoxItem citem in Baudrate.Items)
                {
                    iBaud = Convert.ToUInt32(citem.Tag.ToString());

                    if (iBaud > 38400)
                    {
                        citem.IsEnabled = false;
                        if (iBaud == lBaud) bChange = true;
                    }
                    else
                    {
                        citem.IsEnabled = true;
                    }
                }
            }

            // The forced rate is searched among the Tags; if no item carries it, the old selection
            // stays.
            if (bChange)
            {
                // force 9600/115200 baudrate
                lBaud = Convert.ToUInt32(bProtisModbus ? 115200 : 9600);

                int iTabIndex = 0;
                foreach (ComboBoxItem citem in Baudrate.Items)
                {
                    if (citem.Tag.Equals(lBaud.ToString()))
                        Baudrate.SelectedIndex = iTabIndex;

                    iTabIndex++;
                }
            }

            // The 9600 warning appears for M-Bus rates above 9600.
            stackPanelMBUS9600_Warning1.Visibility =
            stackPanelMBUS9600_Warning2.Visibility = (!bProtisModbus && lBaud > 9600) ? Visibility.Visible : Visibility.Collapsed;


            // Re-runs the type filtering because the increment and OBIS lists depend on state that
            // may have changed.
            CheckDeviceTypeDialogSelections();
        }

        /// <summary>
        /// populate slave address ident field, when list item is selected
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnS110Changed(object sender, SelectionChangedEventArgs e)
        {
            // Copies the chosen combo address into the text field, which OK reads when SA1255 is
            // checked.
            SlaveAddressIdent.Text =  ( (ComboBoxItem) SlaveAddressCombo.SelectedItem).Tag.ToString() ?? "";
        }

        /// <summary>
        /// populate slave address ident field, when radio button is selected
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnS110Enabeled(object sender, RoutedEventArgs e)
        {
            // Fills the text field from the combo when the radio changes, once the combo exists.
            if( SlaveAddressCombo != null)
                SlaveAddressIdent.Text = ((ComboBoxItem)SlaveAddressCombo.SelectedItem).Tag.ToString() ?? "";
        }

        /// <summary>
        /// ev.8642 adapt manual install
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnNumDigitsPresetSelchange(object sender, SelectionChangedEventArgs e)
        {
            // Revalidates the start value against the new digit count, recomputes the allowed
            // decimal counts, then re-evaluates the install notice.
            OnOCRStartValueTextChanged(null, null);
            
            CheckManualInstallDialogSelections();
            CheckIsInstallNeeded();
        }

        /// <summary>
        /// show wmbus transmission mode 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnwMBUSModeSelectionChange(object sender, SelectionChangedEventArgs e)
        {
            // Ignored while the mode list is not yet built or has no selection.
            if ((wMBUSMode == null) || (wMBUSMode.SelectedItem == null))
                return;

            CheckDeviceTypeDialogSelections();

            // Tag characters 2-3 are the instant-install field; the warning appears when wireless
            // is on, the new mode is not instant, and the device was loaded in manual install.
            bool bIsInstant = Convert.ToInt16(((ComboBoxItem)wMBUSMode.SelectedItem).Tag.ToString().Substring(2, 2)) > 0;
            if ((bool)wMBUSUse.IsChecked && !bIsInstant && m_bwMBUSManualInstall)
            {
                stackPanelAutoInstall_Warning1.Visibility =
                stackPanelAutoInstall_Warning2.Visibility = Visibility.Visible;
            }
            else
            {
                stackPanelAutoInstall_Warning1.Visibility =
                stackPanelAutoInstall_Warning2.Visibility = Visibility.Collapsed;
            }

            CheckIsInstallNeeded();
        }
        
        private void OnNumDecimalDigitsPresetSelchange(object sender, SelectionChangedEventArgs e)
        {
            if ((NumDigitsPreset == null) || (NumDigitsPreset.SelectedItem == null))
                return;

            // The start value has index + 3 digits. Example: item 2 gives 5 digits, "123" is shown
            // as "00123", two decimals make the label "-> 00123.YY", and "1234567" is cut to
            // "34567".
            int iStDigits = NumDigitsPreset.SelectedIndex + 3;
            string s; // truncated or extended
            if(OCRStartValue.Text.Length > iStDigits)
            {
                // truncated
                s = OCRStartValue.Text.Substring(OCRStartValue.Text.Length - iStDigits, iStDigits);
            }
            else
            {
                // extend
                s = "00000000".Substring(0, iStDigits - OCRStartValue.Text.Length) +
                    OCRStartValue.Text;
            }

            // Each decimal place adds one Y placeholder; indexes outside 0 to 3 leave the label
            // unchanged.
            switch (NumDecimalDigitsPreset.SelectedIndex)
            {
                case 0:
                    OCRStartValueDecimal.Content = "-> " + s;
                    break;
                case 1:
                    OCRStartValueDecimal.Content = "-> " + s + ".Y";
                    break;
                case 2:
                    OCRStartValueDecimal.Content = "-> " + s + ".YY";
                    break;
                case 3:
                    OCRStartValueDecimal.Content = "-> " + s + ".YYY";
                    break;
                default:
                    break;
            }

            CheckIsInstallNeeded();
        }

        // first digit on Free Run
        private void OnNumFirstDigitFreeRunLiveSelchange(object sender, SelectionChangedEventArgs e)
        {
            if ((textBoxLiveValue != null) && (NumFirstDigitFreeRunLive != null))
            {
                int count = 0;
                // The live digit count shows the last digits characters of DIALOG_FREERUNPNGVALUE
                // as a sample.
                int digits = Convert.ToInt32(((ComboBoxItem)NumFirstDigitFreeRunLive.SelectedItem).Tag.ToString());
                String _text = Properties.Resources.DIALOG_FREERUNPNGVALUE;
                textBoxLiveValue.Text = _text.Substring(_text.Length - digits);
                foreach (ComboBoxItem citem in NumFirstDigitFreeRunFree.Items)
                {
                    // Free and live counts together may not exceed 7. Example: live 4 enables free
                    // counts 1 to 3, count becomes 3, and a selection at index 5 falls back to
                    // index 2; this assumes the enabled items come first in the list.
                    citem.IsEnabled = (((int.Parse(citem.Tag.ToString()) + digits) > 7) ? false : true);
                    if (citem.IsEnabled)
                    {
                        count++;
                    }
                }
                if (NumFirstDigitFreeRunFree.SelectedIndex >= count)
                {
                    NumFirstDigitFreeRunFree.SelectedIndex = (count - 1);
                }
            }
        }

        private void OnNumFirstDigitFreeRunFreeSelchange(object sender, SelectionChangedEventArgs e)
        {
            if ((textBoxLiveValue != null) && (NumFirstDigitFreeRunLive != null))
            {
                // Trims the value to its last digits characters, or left-pads it with the start of
                // DIALOG_FREERUNZEROVALUE. Example: "12345" with 3 digits becomes "345".
                int digits = Convert.ToInt32(((ComboBoxItem)NumFirstDigitFreeRunFree.SelectedItem).Tag.ToString());
                string s = textBoxFreeRunValue.Text;
                if (s.Length >= digits)
                {
                    textBoxFreeRunValue.Text = s.Substring(s.Length - digits);
                }
                else
                {
                    textBoxFreeRunValue.Text = Properties.Resources.DIALOG_FREERUNZEROVALUE.Substring(0, digits - s.Length) + textBoxFreeRunValue.Text;
                }
            }
        }

        private void OnAutoPowerdown(object sender, RoutedEventArgs e)
        {
            if ((null == AutoPowerdown) || (null == Protokoll.SelectedItem))
                return;

            // The power-down warnings follow the check box directly; the install check runs first.
            bool bWarn = (bool)AutoPowerdown.IsChecked;

            CheckIsInstallNeeded();
          
            stackPanelPowerdown_Warning1.Visibility = 
            stackPanelPowerdown_Warning2.Visibility = 
            stackPanelPowerdown_Warning3.Visibility = 
                bWarn ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnPowerCycle(object sender, RoutedEventArgs e)
        {
            if (null != OCRAutoInstallPowerUp)
            {
                // The power-up warnings are shown while OCRAutoInstallPowerUp is cleared.
                // stackPanelPowerdown_Warning3 is shared with OnAutoPowerdown, so whichever
                // handler runs last decides its visibility.
                stackPanelModePower_Warning1.Visibility =
                stackPanelModePower_Warning2.Visibility =
                stackPanelPowerdown_Warning3.Visibility =
                    (bool)(OCRAutoInstallPowerUp.IsChecked) ? Visibility.Collapsed :
                                                              Visibility.Visible;

                CheckIsInstallNeeded();
            }
        }

        /// <summary>
        /// enter protocol specific settings
        /// </summary>
        private void OnBaudrateSelectionChange(object sender, SelectionChangedEventArgs e)
        {
            if ((Baudrate.SelectedItem == null) || (Protokoll.SelectedItem == null))
                return;

            // Shows the 9600 warning for M-Bus rates above 9600, the same rule
            // CheckProtokollDialogSelections applies.
            bool bModbus = (Protokoll.SelectedIndex == MODBUS) ? true : false;
            uint lBaud = Convert.ToUInt32(((ComboBoxItem)Baudrate.SelectedItem).Tag.ToString());
            stackPanelMBUS9600_Warning1.Visibility =
            stackPanelMBUS9600_Warning2.Visibility =
                (!bModbus && lBaud > 9600) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnProtocolSelectionChange(object sender, SelectionChangedEventArgs e)
        {
            bool bModbus = (Protokoll.SelectedIndex == MODBUS) ? true : false;
            // Reconfigures rates, parity and address limits first, then revalidates the typed
            // address against the new range, then refreshes the power-down warnings.
            CheckProtokollDialogSelections(bModbus);
            OnSlaveAddressIdentTextChanged(null, null);
            OnAutoPowerdown(null, null);
        }

        private void OnTypeSelectionChange(object sender, SelectionChangedEventArgs e)
        {
            // Re-filters increments, OBIS codes and decimal limits for the new type before any OEM
            // synchronisation.
            CheckDeviceTypeDialogSelections();
            CheckManualInstallDialogSelections();

            // Type of device.
            if ((null == Type_TALDEZA) || (null == Type_TALDEZA.SelectedItem))
                return;

            // Only the TALDEZA OEM mirrors the general type into its own list; for any other OEM
            // the method stops here.
            if ((uint)ConfigParams.OEMFactoryMode.OEM_TALDEZA != m_OEMCompany)
                return;

            // Type Tags are hex text, so "03" parses to 3.
            m_iType = Convert.ToInt32(UInt32.Parse(((ComboBoxItem)Type.SelectedItem).Tag.ToString(), System.Globalization.NumberStyles.AllowHexSpecifier));
            switch (m_iType)
            {
                case EWRAUTODETECT.PACKET_TYPE_SMART4:
                default:
                    Type_TALDEZA.SelectedIndex = 0;
                    break;
                case EWRAUTODETECT.PACKET_TYPE_PRO:
                    Type_TALDEZA.SelectedIndex = 1;
                    break;
                case EWRAUTODETECT.PACKET_TYPE_PRO4:
                    Type_TALDEZA.SelectedIndex = 2;
                    break;
            }

            return;
        }

        private void OnTypeSelectionChange_SH(object sender, SelectionChangedEventArgs e)
        {
            // Type of device.
            if ((null == Type_SH) || (null == Type_SH.SelectedItem))
                return;

            if ((uint)ConfigParams.OEMFactoryMode.OEM_SH != m_OEMCompany)
                return;

            // Choosing SMART4 or PRO in the SH list sets a matching hourly limit and increment
            // item and moves the general Type to the same device; other values leave them
            // unchanged.
            m_iType = Convert.ToInt32(((ComboBoxItem)Type_SH.SelectedItem).Tag.ToString());
            if (EWRAUTODETECT.PACKET_TYPE_SMART4 == m_iType)
            {
                // m_MaxIncrementPerHour is set before CheckDeviceTypeDialogSelections runs, which
                // then picks the first enabled increment at or above it.
                m_MaxIncrementPerHour = 32;
                OCRIncrementPerHour.SelectedIndex = 7;
                Type.SelectedIndex = 1;
            }
            if (EWRAUTODETECT.PACKET_TYPE_PRO == m_iType)
            {
                m_MaxIncrementPerHour = 25;
                OCRIncrementPerHour.SelectedIndex = 11;
                Type.SelectedIndex = 2;
            }

            CheckDeviceTypeDialogSelections();
        }

        private void OnTypeSelectionChange_TALDEZA(object sender, SelectionChangedEventArgs e)
        {
            // Type of device.
            if ((null == Type_TALDEZA) || (null == Type_TALDEZA.SelectedItem))
                return;

            if ((uint)ConfigParams.OEMFactoryMode.OEM_TALDEZA != m_OEMCompany)
                return;

            // Same as the SH handler, extended by PRO4, which sets its own limit, increment item
            // and Type item 3.
            m_iType = Convert.ToInt32(((ComboBoxItem)Type_TALDEZA.SelectedItem).Tag.ToString());
            if (EWRAUTODETECT.PACKET_TYPE_SMART4 == m_iType)
            {
                m_MaxIncrementPerHour = 32;
                OCRIncrementPerHour.SelectedIndex = 7;
                Type.SelectedIndex = 1;
            }
            if (EWRAUTODETECT.PACKET_TYPE_PRO == m_iType)
            {
                m_MaxIncrementPerHour = 25;
                OCRIncrementPerHour.SelectedIndex = 11;
                Type.SelectedIndex = 2;
            }
            if (EWRAUTODETECT.PACKET_TYPE_PRO4 == m_iType)
            {
                m_MaxIncrementPerHour = 20;
                OCRIncrementPerHour.SelectedIndex = 19;
                Type.SelectedIndex = 3;		// (PRO4) 
            }

            CheckDeviceTypeDialogSelections();
        }

        private void OnOEMSelectionChange(object sender, SelectionChangedEventArgs e)
        {
            if ((null == OEMCompany) || (null == OEMCompany.SelectedItem) ||
                (null == Type) || (null == Type.SelectedItem) ||
                (null == Type_SH) || (null == Type_SH.SelectedItem))
                return;

            
            // The previous OEM is kept so the TALDEZA branch can tell a real change from a re-run.
            uint tempOEM = m_OEMCompany;

            // OEM Tags are "0x" followed by four hex digits; characters 2-5 are parsed, so
            // "0x0100" yields 256.
            m_OEMCompany = UInt32.Parse(((ComboBoxItem)OEMCompany.SelectedItem).Tag.ToString().Substring(2,4), System.Globalization.NumberStyles.AllowHexSpecifier);

            if (m_OEMCompany == (uint)ConfigParams.OEMFactoryMode.OEM_SH)
            {
                // override meter type selection for SH configuration
                Mode.SelectedIndex = 1;
                wMBUSMode.SelectedIndex = 5;
                wMBUSUse.IsChecked = true;
                Encryption.IsChecked = true;
                OCRFont.SelectedIndex = 0;
                ReadDecimal.IsChecked = true;
                ReadingDecrement.IsChecked = false;
                ReadingTimer.SelectedIndex = 2;
                OCRSmartInstall.IsChecked = true;
                AutoPowerdown.IsChecked = true;
                OCRAutoInstallPowerUp.IsChecked = true;

                // Types outside SMART4..PRO by numeric value are reset to SMART4.
                if ((m_iType < EWRAUTODETECT.PACKET_TYPE_SMART4) || (m_iType > EWRAUTODETECT.PACKET_TYPE_PRO))
                    m_iType = EWRAUTODETECT.PACKET_TYPE_SMART4;

                switch (m_iType)
                {
                    case EWRAUTODETECT.PACKET_TYPE_SMART4:
                    default:
                        Type.SelectedIndex = 1;
                        Type_SH.SelectedIndex = 0;
                        OBISCode.SelectedIndex = 0;
                        break;
                    case EWRAUTODETECT.PACKET_TYPE_PRO:
                        Type.SelectedIndex = 2;
                        Type_SH.SelectedIndex = 1;
                        OBISCode.SelectedIndex = 2;
                        break;
                }
                // These calls refresh the mode warning and install check and apply the SH type's
                // increment defaults.
                OnwMBUSModeSelectionChange(null, null);
                OnTypeSelectionChange_SH(null, null);
            }
            if (m_OEMCompany == (uint)ConfigParams.OEMFactoryMode.OEM_TALDEZA)
            {
                // override meter type selection for QS configuration
                Mode.SelectedIndex = 0;
                wMBUSMode.SelectedIndex = 0;
                // The wireless boxes are forced on only when the OEM actually changes, so
                // reopening a TALDEZA device keeps its stored cspUse state.
                if (tempOEM != m_OEMCompany)
                {
                    cspUse.IsChecked = wMBUSUse.IsChecked = true;
                }
                Encryption.IsChecked = true;
                AutoPowerdown.IsChecked = true;
                OCRAutoInstallPowerUp.IsChecked = true;

                // Unknown types fall to SMART4 and m_iType is normalised to it; PRO and PRO4 keep
                // their own Type, TALDEZA type and OBIS items.
                switch (m_iType)
                {
                    case EWRAUTODETECT.PACKET_TYPE_SMART4:
                    default:
                        Type.SelectedIndex = 1;
                        Type_TALDEZA.SelectedIndex = 0;
                        OBISCode.SelectedIndex = 0;
                        m_iType = EWRAUTODETECT.PACKET_TYPE_SMART4;
                        break;
                    case EWRAUTODETECT.PACKET_TYPE_PRO:
                        Type.SelectedIndex = 2;
                        Type_TALDEZA.SelectedIndex = 1;
                        OBISCode.SelectedIndex = 2;
                        break;
                    case EWRAUTODETECT.PACKET_TYPE_PRO4:
                        Type.SelectedIndex = 3;
                        Type_TALDEZA.SelectedIndex = 2;
                        OBISCode.SelectedIndex = 4;
                        break;
                }
                OnwMBUSModeSelectionChange(null, null);
                OnTypeSelectionChange_TALDEZA(null, null);
            }
            if (m_OEMCompany == (uint)ConfigParams.OEMFactoryMode.OEM_OBLERO)
            {
                // override meter type selection for OBLERO configuration
                Mode.SelectedIndex = 0;
                wMBUSMode.SelectedIndex = 0;
                wMBUSUse.IsChecked = true;
                Encryption.IsChecked = true;
                OCRFont.SelectedIndex = 1;
                ReadDecimal.IsChecked = true;
                ReadingDecrement.IsChecked = false;
                ReadingTimer.SelectedIndex = 6;
                OCRSmartInstall.IsChecked = true;
                AutoPowerdown.IsChecked = true;
                OCRAutoInstallPowerUp.IsChecked = true;

                if (m_iType != EWRAUTODETECT.PACKET_TYPE_FF)
                    m_iType = EWRAUTODETECT.PACKET_TYPE_FF;

                Type.SelectedIndex = 4;
                OnwMBUSModeSelectionChange(null, null);
                OnTypeSelectionChange_TALDEZA(null, null);
            }
        }

        #region Droopdown handling

        private void OnDefaultIdent(object sender, RoutedEventArgs e)
        {
            // Set back to device original.
            m_bUseMBusIDReg = false;
            // Puts back the device's own ident and clears the register flag; the button disables
            // itself until the ident is edited again.
            textBoxIdent.Text = m_sIdent;
            DefaultIdent.IsEnabled = false;
        }

        private bool IsEncryptionKeyValid(string InputString)
        {
            // Accepts exactly 32 characters after an optional "0x"/"0X" prefix. Characters are
            // hex-checked only when the input is longer than 20, so "0x" plus 32 hex digits passes
            // after stripping.
            string _text = new string(' ', 255);
            _text = InputString;

            try
            {
                if (_text.Length > 20)
                {
                    if ((_text.Substring(1, 1) == "x") || (_text.Substring(1, 1) == "X"))
                    {
                        _text = _text.Substring(2, _text.Length - 2);
                    }

                    for (int index = 0; index < _text.Length; index++)
                    {
                        int.Parse(_text.Substring(index, 1), System.Globalization.NumberStyles.AllowHexSpecifier);
                    }
                }

                if (_text.Length != 32)
                {
                    return (false);
                }
            }
            catch (System.FormatException)
            {
                return (false);
            }
            return (true);
        }

        private bool IsBCDNumberValid(string InputString, int Digits)
        {
            // Requires exactly Digits characters, each parsed as a decimal digit when the text is
            // longer than 2. Example: "12345678" passes for 8 digits, while "1234567A" fails on
            // its last character.
            string _text = new string(' ', 255);
            _text = InputString;

            try
            {
                if (_text.Length > 2)
                {
                    for (int index = 0; index < _text.Length; index++)
                    {
                        int.Parse(_text.Substring(index, 1));
                    }
                }

                if (_text.Length != Digits)
                {
                    return (false);
                }
            }
            catch (System.FormatException)
            {
                return (false);
            }
            return (true);           
        }

        private bool IsNumberValid(string InputString, int Digits, bool bLessDigitsOK, bool bHex)
        {
            // Checks length and character set: hex mode strips an "0x"/"0X" prefix, each character
            // must parse in the chosen base, and the length must equal Digits unless bLessDigitsOK
            // allows fewer.
            string _text = new string(' ', 255);
            _text = InputString;

            try
            {
                if (_text.Length > 2)
                {
                    if (bHex)
                    {
                        if ((_text.Substring(1, 1) == "x") || (_text.Substring(1, 1) == "X"))
                        {
                            _text = _text.Substring(2, _text.Length - 2);
                        }
                    }
                    for (int index = 0; index < _text.Length; index++)
                    {
                        int.Parse(_text.Substring(index, 1), bHex ? System.Globalization.NumberStyles.AllowHexSpecifier : System.Globalization.NumberStyles.Number);
                    }
                }

                if (_text.Length != Digits)
                {
                    // With bLessDigitsOK a shorter input is accepted, so "3600" passes for the
                    // 8-digit time base.
                    if( (bLessDigitsOK == true) && (_text.Length <= Digits) )
                    {
                        return (true);
                    }
                    return (false);
                }
            }
            catch (System.FormatException)
            {
                return (false);
            }
            return (true);
        }

        private uint GetNumberFromString(string InputString, int Digits, bool bHex)
        {
            // Strips an "0x"/"0X" prefix whatever bHex says, parses the first Digits characters,
            // and returns 0 when the stripped length differs from Digits or the text is not a
            // number. Example: "0x0012ABCD" with 8 digits in hex gives 0x0012ABCD.
            string _text = new string(' ', 255);
            uint _value = 0;
            _text = InputString;

            try
            {
                if (_text.Length > 2)
                {
                    if ((_text.Substring(1, 1) == "x") || (_text.Substring(1, 1) == "X"))
                    {
                        _text = _text.Substring(2, _text.Length - 2);
                    }

                    _value = UInt32.Parse(_text.Substring(0, Digits), bHex ? System.Globalization.NumberStyles.AllowHexSpecifier : System.Globalization.NumberStyles.Number);
                }

                if (_text.Length != Digits)
                {
                    return (0);
                }
            }
            catch (System.FormatException)
            {
                return (0);
            }
            return (_value);
 
        }

        private bool IsLoggerKeyValid()
        {
            // An empty key is valid. Otherwise the text must be a decimal integer from 0 to
            // 0xFFFFFF and exactly 7 characters long, such as "4212345", which OK splits into
            // checksum 42 and key 12345.
            string _text = new string(' ', 255);
            _text = textBoxLoggerKey.Text;

            try
            {
                if (_text.Length > 0)
                {
                    int lVal = int.Parse(_text);
                    if( (lVal < 0) || (lVal > 0xffffff) )
                        return (false);
                    if (_text.Length != 7)
                    {
                        return (false);
                    }
                }
            }
            catch (System.FormatException)
            {
                return (false);
            }
            return (true);           
        }

        /// <summary>
        /// maintain free run input field
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTextFreeRunValueTextChanged(object sender, RoutedEventArgs e)
        {
            // The free-run value must be exactly as long as the selected free digit count.
            int iDigits = Convert.ToInt32(((ComboBoxItem)NumFirstDigitFreeRunFree.SelectedItem).Tag.ToString());
            if (iDigits != textBoxFreeRunValue.Text.Length)
            {
                textBoxFreeRunValue.Foreground = new SolidColorBrush(Colors.Red);
                if (null != OKButton)
                {
                    OKButton.IsEnabled = false;
                }
            }
            else
            {
                textBoxFreeRunValue.Foreground = new SolidColorBrush(Colors.Black);
                if (null != OKButton)
                {
                    OKButton.IsEnabled = true;
                }
            }
        }

        private void OnTextBoxKeyTextChanged(object sender, RoutedEventArgs e)
        {
            // Each field validator colours its own box and sets OKButton directly, so the most
            // recent text change decides whether OK is available.
            if (!IsEncryptionKeyValid(textBoxKey.Text))
            {
                textBoxKey.Foreground = new SolidColorBrush(Colors.Red);
                if (null != OKButton)
                {
                    OKButton.IsEnabled = false;
                }
            }
            else
            {
                textBoxKey.Foreground = new SolidColorBrush(Colors.Black);
                if (null != OKButton)
                {
                    OKButton.IsEnabled = true;
                }
            }
        }

        // JALBETIX OEM key check
        private void OnTextBoxKeyTextChanged_SH(object sender, RoutedEventArgs e)
        {
            // Same key rule for the SH OEM key box.
            if (!IsEncryptionKeyValid(textBoxKey_SH.Text))
            {
                textBoxKey_SH.Foreground = new SolidColorBrush(Colors.Red);
                if (null != OKButton)
                {
                    OKButton.IsEnabled = false;
                }
            }
            else
            {
                textBoxKey_SH.Foreground = new SolidColorBrush(Colors.Black);
                if (null != OKButton)
                {
                    OKButton.IsEnabled = true;
                }
            }
        }

        // TALDEZA OEM key check
        private void OnTextBoxKeyTextChanged_TALDEZA(object sender, RoutedEventArgs e)
        {
            // Same key rule for the TALDEZA OEM key box.
            if (!IsEncryptionKeyValid(textBoxKey_TALDEZA.Text))
            {
                textBoxKey_TALDEZA.Foreground = new SolidColorBrush(Colors.Red);
                if (null != OKButton)
                {
                    OKButton.IsEnabled = false;
                }
            }
            else
            {
                textBoxKey_TALDEZA.Foreground = new SolidColorBrush(Colors.Black);
                if (null != OKButton)
                {
                    OKButton.IsEnabled = true;
                }
            }
        }

        // OBLERO OEM key check
        private void OnTextBoxKeyTextChanged_OBLERO(object sender, RoutedEventArgs e)
        {
            // Same key rule for the OBLERO OEM key box.
            if (!IsEncryptionKeyValid(textBoxKey_OBLERO.Text))
            {
                textBoxKey_OBLERO.Foreground = new SolidColorBrush(Colors.Red);
                if (null != OKButton)
                {
                    OKButton.IsEnabled = false;
                }
            }
            else
            {
                textBoxKey_OBLERO.Foreground = new SolidColorBrush(Colors.Black);
                if (null != OKButton)
                {
                    OKButton.IsEnabled = true;
                }
            }
        }
        // SmartHome
        private void OnTextBoxSNTextChanged_SH(object sender, RoutedEventArgs e)
        {
            // A 12-character decimal entry that begins with TEXT_JALBETIX_SH_MANCODE is reduced to
            // its last eight characters before the real check.
            if (IsBCDNumberValid(textBoxSN_SH.Text, 12) &&
                textBoxSN_SH.Text.Substring(0, 4).Equals(Properties.Resources.TEXT_JALBETIX_SH_MANCODE))
            {
                textBoxSN_SH.Text = textBoxSN_SH.Text.Substring(4, 8);
            }
            // The serial must be eight decimal digits; OK parses it as hex, so "12345678" becomes
            // 0x12345678.
            if (!IsBCDNumberValid(textBoxSN_SH.Text, 8))
            {
                textBoxSN_SH.Foreground = new SolidColorBrush(Colors.Red);
                if (null != OKButton)
                {
                    OKButton.IsEnabled = false;
                }
            }
            else
            {
                textBoxSN_SH.Foreground = new SolidColorBrush(Colors.Black);
                if (null != OKButton)
                {
                    OKButton.IsEnabled = true;
                }
            }
        }

        // TALDEZA
        private void OnTextBoxAdressTextChanged_TALDEZA(object sender, RoutedEventArgs e)
        {
            // The TALDEZA address must be exactly eight hex digits, optionally after an "0x"
            // prefix.
            if (!IsNumberValid(textBoxAddress_TALDEZA.Text, 8, false, true))
            {
                textBoxAddress_TALDEZA.Foreground = new SolidColorBrush(Colors.Red);
                if (null != OKButton)
                {
                    OKButton.IsEnabled = false;
                }
            }
            else
            {
                textBoxAddress_TALDEZA.Foreground = new SolidColorBrush(Colors.Black);
                if (null != OKButton)
                {
                    OKButton.IsEnabled = true;
                }
            }

            // synchronize idents
            if (m_OEMCompany != (uint)ConfigParams.OEMFactoryMode.OEM_TALDEZA)
                return;

            // Only the handler of the visible panel copies across, so editing one box updates the
            // other without the two handlers copying back and forth.
            if (Visibility.Visible == stackPanelTALDEZA.Visibility)
            {
                textBoxIdent.Text = textBoxAddress_TALDEZA.Text;
            }

        }
        private void OnTextBoxTimeBaseTextChanged_TALDEZA(object sender, RoutedEventArgs e)
        {
            // The time base must be decimal with at most eight digits.
            if (!IsNumberValid(timebase_TALDEZA.Text, 8, true, false))
            {
                timebase_TALDEZA.Foreground = new SolidColorBrush(Colors.Red);
                if (null != OKButton)
                {
                    OKButton.IsEnabled = false;
                }
            }
            else
            {
                timebase_TALDEZA.Foreground = new SolidColorBrush(Colors.Black);
                if (null != OKButton)
                {
                    OKButton.IsEnabled = true;
                }
            }
        }

        private void OnTextBoxLoggerKeyTextChanged(object sender, RoutedEventArgs e)
        {

            if (!IsLoggerKeyValid())
            {
                textBoxLoggerKey.Foreground = new SolidColorBrush(Colors.Red);
                if (null != OKButton)
                {
                    OKButton.IsEnabled = false;
                }
            }
            else
            {
                textBoxLoggerKey.Foreground = new SolidColorBrush(Colors.Black);
                if (null != OKButton)
                {
                    OKButton.IsEnabled = true;
                }
            }
        }

        private void OnSlaveAddressIdentTextChanged(object sender, RoutedEventArgs e)
        {
            string _text = SlaveAddressIdent.Text;

            try
            {
                if (null != OKButton)
                {
                    // Non-numeric text makes Convert.ToUInt32 throw FormatException and marks the
                    // field invalid; numeric text is checked against the current protocol's range,
                    // so 0 passes for M-Bus but not for Modbus.
                    m_newSlaveAddress = Convert.ToUInt32(_text);
                    if ( (m_newSlaveAddress >= m_MinSlaveAddress) && (m_newSlaveAddress <= m_MaxSlaveAddress))
                    {
                        SlaveAddressIdent.Foreground = new SolidColorBrush(Colors.Black);
                        OKButton.IsEnabled = true;
                    }
                    else
                    {
                        SlaveAddressIdent.Foreground = new SolidColorBrush(Colors.Red);
                        OKButton.IsEnabled = false;
                    }
                }
            }
            catch (System.FormatException)
            {
                SlaveAddressIdent.Foreground = new SolidColorBrush(Colors.Red);
                if (null != OKButton)
                {
                    OKButton.IsEnabled = false;
                }
            }
        }

        private void OnTextBoxIdentTextChanged(object sender, RoutedEventArgs e)
        {
            if (null == DefaultIdent)
            {
                return;
            }

            if (null == textBoxIdent)
            {
                return;
            }

            // Any edit enables DefaultIdent so the user can return to the device's own ident.
            DefaultIdent.IsEnabled = true;
            // The ident must be eight decimal digits; OK parses it as hex into m_MBusIDReg.
            if (!IsBCDNumberValid(textBoxIdent.Text, 8))
            {
                textBoxIdent.Foreground = new SolidColorBrush(Colors.Red);
                if (null != OKButton)
                {
                    OKButton.IsEnabled = false;
                }
            }
            else
            {
                textBoxIdent.Foreground = new SolidColorBrush(Colors.Black);
                if (null != OKButton)
                {
                    OKButton.IsEnabled = true;
                }
            }

            // synchronize idents
            if (m_OEMCompany != (uint)ConfigParams.OEMFactoryMode.OEM_TALDEZA)
                return;

            // Copies into the TALDEZA address only while the M-Bus panel is the visible one, the
            // mirror of the address handler's rule.
            if (Visibility.Visible == stackPanelMBUS.Visibility)
            {
                textBoxAddress_TALDEZA.Text = textBoxIdent.Text;
            }
        }

        private void OnDefineOCRStartValue(object sender, RoutedEventArgs e)
        {
            // Checking or clearing the start-value option re-runs the start-value validation.
            OnOCRStartValueTextChanged(null, null);
        }
        
        private void OnOCRManualInstall(object sender, RoutedEventArgs e)
        {
            // Switching manual install changes whether an incomplete start value blocks OK, so
            // validation and the install check both run.
            OnOCRStartValueTextChanged(null, null);
            CheckIsInstallNeeded();
        }
        private void OnOCRStartValueTextChanged(object sender, RoutedEventArgs e)
        {
            // do not care, if not available yet
            if (NumDigitsPreset.SelectedItem == null)
                return;

            // Longer input is cut to its last index + 3 digits; shorter input is kept as typed.
            int iStDigits = NumDigitsPreset.SelectedIndex + 3;
            string s; // truncated or extended
            if(OCRStartValue.Text.Length > iStDigits)
            {
                // truncated
                s = OCRStartValue.Text.Substring(OCRStartValue.Text.Length - iStDigits, iStDigits);
            }
            else
            {
                // limits will be adapted on next install!
                s = OCRStartValue.Text;
            }

            try
            {
                if (null != OKButton)
                {
                    // Empty text makes Convert.ToUInt32 throw FormatException, which the catch
                    // below treats as invalid.
                    m_PresetOCR = Convert.ToUInt32(s);
                    // The value is valid when no start value is defined, when all digits are
                    // typed, or when manual install is off.
                    if( ! ((bool)DefineOCRStartValue.IsChecked) ||
                        ( s.Length == NumDigitsPreset.SelectedIndex + 3 ) || // all digits typed
                        ( ((bool)OCRManualInstall.IsChecked) == false )) // possible digits error, or not needed at all
                    {
                        OCRStartValue.Foreground = new SolidColorBrush(Colors.Black);
                        OKButton.IsEnabled = true;
                    }
                    else
                    {
                        OCRStartValue.Foreground = new SolidColorBrush(Colors.Red);
                        OKButton.IsEnabled = false;
                    }               
                }

                // Refreshes the preview label with the validated text.
                OnNumDecimalDigitsPresetSelchange(null, null);
            }
            catch (System.FormatException)
            {
                OCRStartValue.Foreground = new SolidColorBrush(Colors.Red);
                if (null != OKButton)
                {
                    OKButton.IsEnabled = false;
                }
            }
        }

        private void OnTextBoxVersionTextChanged(object sender, RoutedEventArgs e)
        {
        }
        #endregion

        // OK button.
        private void OnOKButtonClick(object sender, RoutedEventArgs e)
        {
            int inx = 0;
            // DialogResult is set first; the statements after it still run and store every control
            // value in the m_ fields that DeviceConfigDialogResults copies out later.
            DialogResult = true;

            // Firmware, T1/T2 Mode
            inx = Mode.SelectedIndex;
            // Mode.SelectedIndex is compared directly with the EWRFIRMWARE constants; anything
            // unknown becomes FIRMWARE_T.
            switch (inx)
            {
                case EWRFIRMWARE.FIRMWARE_T:
                default:
                    m_Firmware = EWRFIRMWARE.FIRMWARE_T;
                    break;
                case EWRFIRMWARE.FIRMWARE_S:
                    m_Firmware = EWRFIRMWARE.FIRMWARE_S;
                    break;
            }

            m_bWB = OCRFont.SelectedIndex == 0;

            // WMBus Mode.
            m_iPacket = Convert.ToInt16(((ComboBoxItem)wMBUSMode.SelectedItem).Tag.ToString().Substring(6, 2));

            // Baudrate, Protocol.
            m_BaudRate = Convert.ToUInt32(((ComboBoxItem)Baudrate.SelectedItem).Tag.ToString());

            // F11 autopowerdown enabled.
            m_bAutoPowerdown = (bool)AutoPowerdown.IsChecked;

            // ToDo option.
            m_DataLoggerTodo = Convert.ToUInt32(((ComboBoxItem)DataLoggerToDo.SelectedItem).Tag.ToString());
            // Rebuilds the two logger flag bits the constructor extracted: 1 for DataLogger, 2 for
            // DataLoggerEnable.
            m_DataLogger = (bool)DataLogger.IsChecked ? 1 : 0;
            m_DataLogger += ((bool)DataLoggerEnable.IsChecked ? 2 : 0);

            // Only a seven-digit key is split; otherwise the key and checksum keep their earlier
            // values, which the constructor set to 0.
            if (textBoxLoggerKey.Text.Length == 7)
            {
                m_DataLoggerKeyCheckSum = int.Parse(textBoxLoggerKey.Text.Substring(0, 2));
                m_DataLoggerKey = int.Parse(textBoxLoggerKey.Text.Substring(2, 5));
            }
            m_Parity = Convert.ToUInt32(((ComboBoxItem)Parity.SelectedItem).Tag.ToString());
            m_Stopbit = Convert.ToUInt32(((ComboBoxItem)Stopbits.SelectedItem).Tag.ToString());
            m_bProtisModbus = (Protokoll.SelectedIndex == MODBUS) ? true : false;
            // With SA110 the address comes from the combo Tag, otherwise from the text already
            // range-checked by OnSlaveAddressIdentTextChanged.
            if (true == ((bool)SA110.IsChecked))
            {
                m_newSlaveAddress = Convert.ToUInt32(((ComboBoxItem)SlaveAddressCombo.SelectedItem).Tag.ToString());
            }
            else
            {
                m_newSlaveAddress = Convert.ToUInt32(SlaveAddressIdent.Text);
            }

            m_bDecimal = (bool)ReadDecimal.IsChecked;
            m_bDecrement = (bool)ReadingDecrement.IsChecked;
            // A hidden reading timer leaves the loaded reading period in place.
            if (Visibility.Visible == ReadingTimer.Visibility)
            {
                m_ReadingPeriod = Convert.ToUInt32(((ComboBoxItem)ReadingTimer.SelectedItem).Tag.ToString());
            }

            m_wMBusEnable = (bool)wMBUSUse.IsChecked;

            // Tag characters 2-3 give the manual-install flag, 4-5 the OMS flag and 6-7 the packet
            // type; each flag counts as set when its decimal value is above 0.
            m_bwMBUSManualInstall = Convert.ToInt16(((ComboBoxItem)wMBUSMode.SelectedItem).Tag.ToString().Substring(2, 2)) > 0 ? true : false;

            // The OBIS code is read from Tag characters 4-5 of the chosen item.
            m_OBISCode = Convert.ToUInt32(((ComboBoxItem)OBISCode.SelectedItem).Tag.ToString().Substring(4, 2));

            // TxPeriod is always derived as sixty times the reading period, whatever value was
            // loaded.
            m_TxPeriod = m_ReadingPeriod * 60;

            m_bEncrypt = (bool)Encryption.IsChecked;

            // MBUS OMS Mode.
            m_bOMSMode = Convert.ToInt16(((ComboBoxItem)wMBUSMode.SelectedItem).Tag.ToString().Substring(4, 2)) > 0 ? true : false;

            m_bAutoInstallReboot = (bool)OCRAutoInstallPowerUp.IsChecked;

            m_bAutoInstallForce = (bool)OCRAutoInstallForce.IsChecked;
            m_bListenMode = !((bool)ECWinListenMode.IsChecked);
            // Low four bits from the debug list; GASubversion Tag 4 adds 0x4000, matching the
            // constructor's check of bits 14-15.
            m_DebugMode = Convert.ToUInt32(((ComboBoxItem)OCRDebugMode.SelectedItem).Tag.ToString());
            // GA1 DeviceConfig
            if (4 == Convert.ToUInt32(((ComboBoxItem)GASubversion.SelectedItem).Tag.ToString()))
                m_DebugMode |= 0x4000;

            m_bInstallUpsideDown = (bool)OCRInstallModeUpsideDown.IsChecked;

            m_bUsePresetInt = (bool)DefineOCRStartValue.IsChecked;
            m_bOCRManualInstall = (bool)OCRManualInstall.IsChecked;
            m_bOCRSmartInstall = (bool)OCRSmartInstall.IsChecked;
            // Digit counts are taken from the item Tags rather than from the indexes.
            m_NumDigits = Convert.ToUInt32(((ComboBoxItem)NumDigitsPreset.SelectedItem).Tag.ToString());
            m_NumDigitsDecimal = Convert.ToUInt32(((ComboBoxItem)NumDecimalDigitsPreset.SelectedItem).Tag.ToString());

            // The hourly limit is read back from the two hex digits at Tag positions 4-5, so "1E"
            // gives 30.
            m_MaxIncrementPerHour = UInt32.Parse(((ComboBoxItem)OCRIncrementPerHour.SelectedItem).Tag.ToString().Substring(4, 2), System.Globalization.NumberStyles.AllowHexSpecifier);

            m_ReducedWindowWidth = 0;
            if (true == (bool)OCRSmartInstallOCRWindow.IsChecked)
            {
                // Packs the flag 0x8000 with the width from Tag characters 4-7, the inverse of the
                // constructor's & 0x7FFF match, so width 0x0140 is stored as 0x8140.
                m_ReducedWindowWidth = 0x8000;
                m_ReducedWindowWidth += UInt32.Parse(((ComboBoxItem)OCRWindowWidth.SelectedItem).Tag.ToString().Substring(4, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
            }
            m_SpecialMeter = Convert.ToUInt32(((ComboBoxItem)MeterTypeAsBMP.SelectedItem).Tag.ToString().Substring(4, 2));
            m_PresetOCRFirstDigit = 0;
            if (FIRSTDIGITPRESETSPECIALMETER == m_SpecialMeter)
            {
                // NumFirstDigitPreset index 5 gives 0x05000080.
                m_PresetOCRFirstDigit = (uint)((NumFirstDigitPreset.SelectedIndex << 24) | 0x80);
            }
            m_PresetOCRHighDigitsFreeRun = 0;
            if (HIGHDIGITSFREERUNSPECIALMETER == m_SpecialMeter)
            {
                // Packs value, free count << 24 and live count << 20 and sets bit 31; free 2, live
                // 4 and value 37 give 0x82400025, the layout the constructor unpacks. The value
                // must fit in 20 bits for the fields not to overlap.
                m_PresetOCRHighDigitsFreeRun = uint.Parse(textBoxFreeRunValue.Text);
                m_PresetOCRHighDigitsFreeRun += Convert.ToUInt32(((ComboBoxItem)NumFirstDigitFreeRunFree.SelectedItem).Tag.ToString()) << 24;
                m_PresetOCRHighDigitsFreeRun += Convert.ToUInt32(((ComboBoxItem)NumFirstDigitFreeRunLive.SelectedItem).Tag.ToString()) << 20;
                m_PresetOCRHighDigitsFreeRun |= 0x80000000;
            }

            // The article number changes only when the list is visible.
            if (Visibility.Visible == Article.Visibility)
            {
                m_ArticleNumber = Convert.ToUInt32(((ComboBoxItem)Article.SelectedItem).Tag.ToString());
            }

            // override meter type selection for OEM configuration
            switch (OEMCompany.SelectedIndex)
            {
                // OEM item indexes 1, 2 and 3 stand for SH, TALDEZA and OBLERO; each case takes
                // its key from that OEM's own key box and remaps the article number. OBLERO fixes
                // type FF, T firmware and no register ident.
                case 3:
                    m_OEMCompany = (uint)ConfigParams.OEMFactoryMode.OEM_OBLERO;
                    m_sKey = textBoxKey_OBLERO.Text;
                    m_iType = EWRAUTODETECT.PACKET_TYPE_FF;
                    m_bUseMBusIDReg = false;
                    m_Firmware = EWRFIRMWARE.FIRMWARE_T;
                    m_ArticleNumber = (uint)ARTICLENUMBER.ENERGYCAM2_RF_OBLERO;
                    break;
                case 2:
                    // TALDEZA always uses the register ident from its address box, Q2 firmware,
                    // its typed time base, and cspUse for wireless.
                    m_OEMCompany = (uint)ConfigParams.OEMFactoryMode.OEM_TALDEZA;
                    m_sKey = textBoxKey_TALDEZA.Text;
                    m_iType = Convert.ToInt32(((ComboBoxItem)Type_TALDEZA.SelectedItem).Tag.ToString());
                    
                    m_MBusIDReg = GetNumberFromString(textBoxAddress_TALDEZA.Text, 8, true);
                    m_bUseMBusIDReg = true;
                    m_Firmware = (uint)SAFIRMWARE.Q2;
                    m_TimeBaseTALDEZA = UInt32.Parse(timebase_TALDEZA.Text);
                    m_wMBusEnable = (bool)cspUse.IsChecked;
                    // ENERGYCAM_RF and its TALDEZA variant map to the RF TALDEZA article,
                    // ENERGYCAM_RFEXT to the RFEXT TALDEZA article, and anything else to the
                    // ENERGYCAM2 RF TALDEZA article.
                    switch (m_ArticleNumber)
                    {
                        case (uint)ARTICLENUMBER.ENERGYCAM_RF:
                        case (uint)ARTICLENUMBER.ENERGYCAM_RF_TALDEZA:
                            m_ArticleNumber = (uint)ARTICLENUMBER.ENERGYCAM_RF_TALDEZA;
                            break;
                        case (uint)ARTICLENUMBER.ENERGYCAM_RFEXT:
                        case (uint)ARTICLENUMBER.ENERGYCAM_RFEXT_TALDEZA:
                            m_ArticleNumber = (uint)ARTICLENUMBER.ENERGYCAM_RFEXT_TALDEZA;
                            break;
                        default:
                            m_ArticleNumber = (uint)ARTICLENUMBER.ENERGYCAM2_RF_TALDEZA;
                            break;
                    }
                    break;
                case 1:
                    m_OEMCompany = (uint)ConfigParams.OEMFactoryMode.OEM_SH;
                    m_sKey = textBoxKey_SH.Text;
                    m_iType = Convert.ToInt32(((ComboBoxItem)Type_SH.SelectedItem).Tag.ToString());
                    // SH always uses the register ident, taken from the serial box parsed as hex.
                    m_MBusIDReg = UInt32.Parse(textBoxSN_SH.Text, System.Globalization.NumberStyles.AllowHexSpecifier);
                    m_bUseMBusIDReg = true;
                    // Known RF articles move to their JALBETIX variant; any other article becomes
                    // the RFEXT JALBETIX article.
                    switch (m_ArticleNumber)
                    {
                        case (uint)ARTICLENUMBER.ENERGYCAM_RF:
                        case (uint)ARTICLENUMBER.ENERGYCAM_RF_JALBETIX:
                            m_ArticleNumber = (uint)ARTICLENUMBER.ENERGYCAM_RF_JALBETIX;
                            break;
                        case (uint)ARTICLENUMBER.ENERGYCAM2_RF:
                        case (uint)ARTICLENUMBER.ENERGYCAM2_RF_JALBETIX:
                            m_ArticleNumber = (uint)ARTICLENUMBER.ENERGYCAM2_RF_JALBETIX;
                            break;
                        default:
                            m_ArticleNumber = (uint)ARTICLENUMBER.ENERGYCAM_RFEXT_JALBETIX;
                            break;
                    }
                    break;
                default:
                case 0:
                    m_OEMCompany = (uint)ConfigParams.OEMFactoryMode.OEM_NONE;
                    m_sKey = textBoxKey.Text;
                    // Without an OEM, type and ident come from the general controls; both Tag and
                    // ident are parsed as hex.
                    m_iType = Convert.ToInt32(UInt32.Parse(((ComboBoxItem)Type.SelectedItem).Tag.ToString(), System.Globalization.NumberStyles.AllowHexSpecifier));
                    m_MBusIDReg = UInt32.Parse(textBoxIdent.Text, System.Globalization.NumberStyles.AllowHexSpecifier);
                    // The register ident is used only when the entered ident differs from the
                    // device's own, so leaving "12345678" unchanged keeps UseMBusIDReg false.
                    if (m_MBusIdentID != m_MBusIDReg)
                    {
                        m_bUseMBusIDReg = true;
                    }
                    else
                    {
                        m_bUseMBusIDReg = false;
                    }
                    // OEM article variants fall back to their base article; other articles are
                    // kept.
                    switch (m_ArticleNumber)
                    {
                        case (uint)ARTICLENUMBER.ENERGYCAM_RF_JALBETIX:
                        case (uint)ARTICLENUMBER.ENERGYCAM_RF_TALDEZA:
                            m_ArticleNumber = (uint)ARTICLENUMBER.ENERGYCAM_RF;
                            break;
                        case (uint)ARTICLENUMBER.ENERGYCAM_RFEXT_JALBETIX:
                        case (uint)ARTICLENUMBER.ENERGYCAM_RFEXT_TALDEZA:
                            m_ArticleNumber = (uint)ARTICLENUMBER.ENERGYCAM_RFEXT;
                            break;
                        case (uint)ARTICLENUMBER.ENERGYCAM2_RF_JALBETIX:
                        case (uint)ARTICLENUMBER.ENERGYCAM2_RF_TALDEZA:
                            m_ArticleNumber = (uint)ARTICLENUMBER.ENERGYCAM2_RF;
                            break;
                    }
                    break;
            }
            m_Support = 0;
            // The support check box sets both the save-reading and save-config support flags
            // together; otherwise Support is 0.
            if (true == (bool)SupportSaveConfig.IsChecked)
            {
                m_Support += (uint)SASUPPORT.SUPPORT_SAVEREADING;
                m_Support += (uint)SASUPPORT.SUPPORT_SAVECONFIG;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="ConfigOutput"></param>
        public void DeviceConfigDialogResults(ref DeviceConfigStruct ConfigOutput)
        {
            // Type of device.
            ConfigOutput.DeviceType = (byte)m_iType;
            // The m_ fields hold OK-time values only after OnOKButtonClick has run; otherwise they
            // still carry the values derived at load. DeviceType and PacketType are narrowed to
            // byte.
            ConfigOutput.ManInst = m_bwMBUSManualInstall;
            ConfigOutput.UseMBusIDReg = m_bUseMBusIDReg;
            ConfigOutput.MBusIDReg = m_MBusIDReg;
            ConfigOutput.sIdent = m_sIdent;
            ConfigOutput.Encrypt = m_bEncrypt;
            ConfigOutput.RfEnabled = m_wMBusEnable;
            ConfigOutput.OMSEnabled = m_bOMSMode;
            ConfigOutput.PacketType = (byte)m_iPacket;
            ConfigOutput.TxPeriod = m_TxPeriod;
            ConfigOutput.sKey = m_sKey;
            ConfigOutput.BaudRate = m_BaudRate;

            // serial port configuration.
            ConfigOutput.Parity = m_Parity;
            ConfigOutput.Stopbit = m_Stopbit;
            ConfigOutput.bProtisModbus = m_bProtisModbus;
            ConfigOutput.SlaveAddress = m_newSlaveAddress;
            // Cable, developer mode, enable-changes and full-featured flags are written as fixed
            // values rather than read back from the input.
            ConfigOutput.bCable = false;
            ConfigOutput.bAutoPowerdown = m_bAutoPowerdown;

            ConfigOutput.ReducedWindowWidth = m_ReducedWindowWidth;
            ConfigOutput.SpecialMeter = m_SpecialMeter;

            ConfigOutput.ReadingPeriod = m_ReadingPeriod;
            // A cleared EnableQMAX writes 4001 (free run plus one), and MaxIncrement is rederived
            // from the written value: 4001 with a period of 15 gives 1 + 60015/60 = 1001.
            ConfigOutput.MaxIncrementPerHour = (bool)EnableQMAX.IsChecked ? m_MaxIncrementPerHour : (MAXINCREMENTPERHOUR_FREERUN + 1);
            ConfigOutput.MaxIncrement = Math.Max(1u, 1u + ConfigOutput.MaxIncrementPerHour * m_ReadingPeriod / 60);
            ConfigOutput.bDecimal = m_bDecimal;
            ConfigOutput.bWB = m_bWB;
            ConfigOutput.bDecrement = m_bDecrement;
            ConfigOutput.NumDigits = m_NumDigits;
            ConfigOutput.NumDigitsDecimal = m_NumDigitsDecimal;
            ConfigOutput.bSmartInstall = m_bOCRSmartInstall;
            ConfigOutput.bManualInstall = m_bOCRManualInstall;
            ConfigOutput.bAutoInstallReboot = m_bAutoInstallReboot;
            ConfigOutput.bAutoInstallForce = m_bAutoInstallForce;
            ConfigOutput.bInstallUpsideDown = m_bInstallUpsideDown;
            ConfigOutput.bUsePresetInt = m_bUsePresetInt;
            ConfigOutput.PresetOCR = m_PresetOCR;
            ConfigOutput.PresetOCRFirstDigit = m_PresetOCRFirstDigit;
            ConfigOutput.PresetOCRHighDigitsFreeRun = m_PresetOCRHighDigitsFreeRun;

            // temporary, not stored in device
            ConfigOutput.bActivate = m_bActivate;

            // logfile.
            ConfigOutput.DataLogger = m_DataLogger;
            ConfigOutput.DataLoggerTodo = m_DataLoggerTodo;
            ConfigOutput.DataLoggerKey = m_DataLoggerKey;
            ConfigOutput.DataLoggerKeyCheckSum = m_DataLoggerKeyCheckSum;

            // mode T1/T2 or S1/S2
            ConfigOutput.Firmware = m_Firmware;

            // Always exported as true, so the next dialog opening starts with every panel enabled.
            ConfigOutput.bEnableChanges = true;

            // in modus operandi = false, with external target the sample count will be weary high
            ConfigOutput.bListenMode = m_bListenMode;
            // chose number of smartfast samples
            ConfigOutput.DebugMode = m_DebugMode;
            ConfigOutput.bDevelopermode = false;

            // A ComfortV2 device will allways work as a gateway
            ConfigOutput.bFullFeaturedMBUS = true;

            // export Tab index for Deviceconfig Dialog coming back from Calibration
            ConfigOutput.TabIndex = m_TabIndex;
            // TALDEZA Time base
            ConfigOutput.TimeBaseTALDEZA = m_TimeBaseTALDEZA;

            // OEM, support and article values exported here are the ones OK remapped for the
            // chosen OEM.
            ConfigOutput.OEMCompany = m_OEMCompany;
            ConfigOutput.Support = m_Support;
            ConfigOutput.ArticleNumber = m_ArticleNumber;

        }

        #endregion

        #region Global Functions

        // Load dialog.
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Application L_CurrApp;
            System.Windows.Window L_MainWnd;

            // Centres the dialog over the main window using actual sizes, keeps it at least one
            // border width from the screen's top-left, and raises it so its bottom stays within
            // the primary screen height.
            L_CurrApp = Application.Current;
            L_MainWnd = L_CurrApp.MainWindow;
            Left = Math.Max(SystemParameters.BorderWidth, L_MainWnd.Left + ((L_MainWnd.Width - this.ActualWidth) / 2));
            Top = Math.Max(SystemParameters.BorderWidth, L_MainWnd.Top + ((L_MainWnd.Height - this.ActualHeight) / 2));

            if (Top > SystemParameters.PrimaryScreenHeight - ActualHeight)
            {
                Top = SystemParameters.PrimaryScreenHeight - ActualHeight;
            }
        }

        #endregion

        #region Init

        private void CollapseAllPanels()
        {
            // Hides every settings panel; OnListBoxItemChanged calls it before showing exactly
            // one.
            stackPanelMBUS.Visibility = 
            stackPanelwMBUS.Visibility = 
            stackPanelOCRConfig.Visibility = 
            stackPanelOCRInstall.Visibility = 
            stackPanelLoggerConfig.Visibility = 
            stackPanelSerialConfig.Visibility = 
            stackPanelDeviceConfig.Visibility = 
            stackPanelSupport.Visibility = 
            stackPanelOEM.Visibility =
            stackPanelSmartHome.Visibility =
            stackPanelTALDEZA.Visibility =
            stackPanelOBLERO.Visibility =
            stackPanelComment.Visibility = Visibility.Collapsed;
        }

        private void OnListBoxItemChanged(object sender, RoutedEventArgs e)
        {
            // after object has been initialized:
            // open dedicated panel, close the others
            if ((MenuListBox != null)
                && (stackPanelMBUS != null)
                && (stackPanelSerialConfig != null)
                && (MenuListBox.SelectedItem != null))
            {
                if (MenuListBox.SelectedItem is ListBoxItem)
                {
                    // When the selection is not a ListBoxItem, the previous m_TabIndex stays, so
                    // the last panel is shown again.
                    m_TabIndex = Convert.ToInt32(((ListBoxItem)MenuListBox.SelectedItem).Tag.ToString().Substring(0, 2));
                }

                // very... explizit...
                CollapseAllPanels();
                // Tab numbers 1 to 12 each show one panel; any other number leaves all panels
                // collapsed.
                switch (m_TabIndex)
                {
                    case 1:
                        stackPanelMBUS.Visibility = Visibility.Visible;

                        // Display Warning for Modbus Configuration on MBus only Media converters.
                        if (!m_bFullFeaturedMBUS)
                        {
                            // The M-Bus warning is shown on the M-Bus tab for devices without full
                            // M-Bus support.
                            stackPanelMBUSWarning.Visibility = Visibility.Visible;
                        }
                        break;
                    case 2:
                        stackPanelwMBUS.Visibility = Visibility.Visible;
                        break;
                    case 3:
                        stackPanelOCRConfig.Visibility = Visibility.Visible;
                        break;
                    case 4:
                        stackPanelOCRInstall.Visibility = Visibility.Visible;
                        break;
                    case 5:
                        stackPanelLoggerConfig.Visibility = Visibility.Visible;
                        break;
                    case 6:
                        stackPanelSerialConfig.Visibility = Visibility.Visible;

                        // Display Warning for Modbus Configuration on MBus only Media converters.
                        if (!m_bFullFeaturedMBUS)
                        {
                            // The same warning is hidden again on the serial configuration tab.
                            stackPanelMBUSWarning.Visibility = Visibility.Collapsed;
                        }
                        break;
                    case 7:
                        stackPanelDeviceConfig.Visibility = Visibility.Visible;
                        break;
                    case 8:
                        stackPanelSupport.Visibility = Visibility.Visible;
                        break;
                    case 9:
                        stackPanelOEM.Visibility = Visibility.Visible;
                        break;
                    case 10:
                        stackPanelSmartHome.Visibility = Visibility.Visible;
                        break;
                    case 11:
                        stackPanelTALDEZA.Visibility = Visibility.Visible;
                        break;
                    case 12:
                        stackPanelOBLERO.Visibility = Visibility.Visible;
                        break;
                }
            }
            // Runs even when the guard above skipped the panel switch; it has its own null checks.
            CheckIsInstallNeeded();
        }

        private void OnOpenManual(object sender, RoutedEventArgs e)
        {
            // Open help file for this tab page, from Help key.
            string ExePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase) + "\\" + Path.GetFileName(Assembly.GetExecutingAssembly().GetName().CodeBase);
            string strHelpFile;
            // The App Paths registry entry gives the reader executable in its default value. With
            // it, the reader is started with a tab command, the zoom option and the quoted file;
            // without it, the file opens through its shell association; a missing file opens
            // nothing.
            using (RegistryKey adobeReaderKey = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\App Paths\\AcroRd32.exe"))
            {
                string pdfPath = null;
                if (adobeReaderKey != null)
                    pdfPath = adobeReaderKey.GetValue("").ToString();
                strHelpFile = ExePath.Replace(@"file:\", "");
                strHelpFile = strHelpFile.Replace(@"Program\ECWin.exe", @"Docu\") + Properties.Resources.HELPFILE;
                string strHelpCommand = "";
                // get current tab index.
                if ((MenuListBox != null)
                    && (stackPanelMBUS != null)
                    && (stackPanelSerialConfig != null)
                    && (MenuListBox.SelectedItem != null))
                {
                    if (MenuListBox.SelectedItem is ListBoxItem)
                    {
                        m_TabIndex = Convert.ToInt32(((ListBoxItem)MenuListBox.SelectedItem).Tag.ToString().Substring(0, 2));
                    }

                    // Tabs 1 to 8 have their own help command; any other tab uses the general
                    // command.
                    switch (m_TabIndex)
                    {
                        case 1:
                            strHelpCommand = Properties.Resources.HELPCOMMAND_DEVICECONFIGMBUS;
                            break;
                        case 2:
                            strHelpCommand = Properties.Resources.HELPCOMMAND_DEVICECONFIGWMBUS;
                            break;
                        case 3:
                            strHelpCommand = Properties.Resources.HELPCOMMAND_DEVICECONFIGOCRCONFIG;
                            break;
                        case 4:
                            strHelpCommand = Properties.Resources.HELPCOMMAND_DEVICECONFIGOCRINSTALL;
                            break;
                        case 5:
                            strHelpCommand = Properties.Resources.HELPCOMMAND_DEVICECONFIGDATALOGGER;
                            break;
                        case 6:
                            strHelpCommand = Properties.Resources.HELPCOMMAND_DEVICECONFIGSERIALCONFIG;
                            break;
                        case 7:
                            strHelpCommand = Properties.Resources.HELPCOMMAND_DEVICECONFIGADVANCED;
                            break;
                        case 8:
                            strHelpCommand = Properties.Resources.HELPCOMMAND_DEVICECONFIGSUPPORT;
                            break;
                        default:
                            strHelpCommand = Properties.Resources.HELPCOMMAND_ECWIN;
                            break;
                    }
                }

                if (File.Exists(strHelpFile))
                {
                    if (pdfPath != null)
                    {
                        // request zoom on manual openning
                        System.Diagnostics.Process.Start(pdfPath, " " + strHelpCommand + Properties.Resources.HELPCOMMAND_ZOOM + " " + Properties.Resources.HELPCOMMAND_QUOTATIONM + strHelpFile + Properties.Resources.HELPCOMMAND_QUOTATIONM);
                    }
                    else
                        System.Diagnostics.Process.Start(strHelpFile);
                }
            }
        }

        private void OnDialogKeyDown(object sender, KeyEventArgs e)
        {
            // Allow <esc> key to close window.
            if (e.Key == Key.Escape)
            {
                // Escape closes the dialog without running the OK logic.
                Close();
            }

            // Enter runs OK only while OKButton is enabled, so a failed field validation also
            // blocks the keyboard path.
            if (e.Key == Key.Return && OKButton.IsEnabled)
            {
                OnOKButtonClick(null, null);
            }

            if (e.Key == Key.F1)
            {
                // F1 opens the manual at the section of the current tab.
                OnOpenManual(null, null);
            }
        }

        // enable/disable Device configuration.
        private void OnwMBUSChanged(object sender, RoutedEventArgs e)
        {
            // Ignored until both controls exist.
            if ((null == wMBUSUse) || (null == Encryption))
                return;

            // turn on Disable all defaults encryption.
            if (!((bool)wMBUSUse.IsChecked) || !((bool)Encryption.IsChecked))
            {
                // An empty key?
                if (!IsEncryptionKeyValid(textBoxKey.Text))
                {
                    // When wireless or encryption is off, an invalid key is replaced by the loaded
                    // key so that a key not in use cannot keep OKButton disabled.
                    textBoxKey.Text = m_sKey;
                    OnTextBoxKeyTextChanged(null, null);
                }
            }

            // Refreshes the auto-install warning, which depends on wMBUSUse.
            OnwMBUSModeSelectionChange(null, null);
            CheckIsInstallNeeded();
        }


        // open device details, if available
        private void OnOrderDetails(object sender, RoutedEventArgs e)
        {
            // Opens Device.txt from a folder under the roaming application-data directory with its
            // shell association; a failure is swallowed and the event is marked handled either
            // way.
            string sDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\PELLELIO\\Device.txt";
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sDirectory));
            }
            catch
            {
                e.Handled = true;
            }
            e.Handled = true;
        }

        /// <summary>
        /// when user changes char set, 
        /// make shure font is complitely visible on OCR
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnOCRFontSelectionChange(object sender, SelectionChangedEventArgs e)
        {
            if( (null == OCRFont) || (null == OCRFont.SelectedItem) )
                return;

            // Item 0 is WB; the meter type list is re-filtered for that font family and the
            // install check runs.
            bool bWB = OCRFont.SelectedIndex == 0;

            CheckSpecialMeterDialogSelections(bWB);

            CheckIsInstallNeeded();
        }

        /// <summary>
        /// key feature automatically forces install
        /// change tooltip
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnS2T2ComboSelectionChange(object sender, SelectionChangedEventArgs e)
        {
            // Only the tooltip changes here; the install check compares the mode with the loaded
            // firmware.
            switch (Mode.SelectedIndex)
            {
                case EWRFIRMWARE.FIRMWARE_T:
                default:
                    Mode.ToolTip = Properties.Resources.TOOLTIP_T1T2;
                    break;
                case EWRFIRMWARE.FIRMWARE_S:
                    Mode.ToolTip = Properties.Resources.TOOLTIP_S1S2;
                    break;
            }

            CheckIsInstallNeeded();
        }
        
        private void OnComboSelectionChange(object sender, SelectionChangedEventArgs e)
        {
            CheckIsInstallNeeded();
        }

        private void OnCheckBoxSelectionChange(object sender, RoutedEventArgs e)
        {
            CheckIsInstallNeeded();
        }

        private void CheckIsInstallNeeded()
        {
            // Returns while any compared control is missing or has no selection, as happens while
            // InitializeComponent is still building the window.
            if ((null == stackPanelWIE_Border) || (null == stackPanelInfo_InstallNeeded) ||
                (null == wMBUSUse) || (null == Mode) || (null == wMBUSMode) || 
                (null == ReadDecimal) || (null == ReadingDecrement) || (null == OCRIncrementPerHour) || (null == ReadingTimer) ||
                (null == OCRSmartInstall) || (null == OCRManualInstall) || (null == OCRInstallModeUpsideDown) || (null == NumDigitsPreset) || (null == NumDecimalDigitsPreset) ||
                (null == DataLoggerEnable) || (null == DataLogger) ||
                (null == wMBUSMode.SelectedItem) || (null == AutoPowerdown) ||
                (null == Baudrate.SelectedItem) || (null == Protokoll.SelectedItem)
                )
            return;

            bool bInstallNeeded = false;

            // Each comparison below sets the flag when the control differs from the state captured
            // at load.
            if ((bool)wMBUSUse.IsChecked != m_wMBusEnable)
                bInstallNeeded = true;

            switch (Mode.SelectedIndex)
            {
                case EWRFIRMWARE.FIRMWARE_T:
                default:
                    if (m_Firmware == EWRFIRMWARE.FIRMWARE_S)
                        bInstallNeeded = true;
                    break;
                case EWRFIRMWARE.FIRMWARE_S:
                    if (m_Firmware == EWRFIRMWARE.FIRMWARE_T)
                        bInstallNeeded = true;
                    break;
            }

            if (m_wMBusModeSelectedIndex != wMBUSMode.SelectedIndex)
                bInstallNeeded = true;

            Convert.ToInt16(((ComboBoxItem)wMBUSMode.SelectedItem).Tag.ToString().Substring(2, 2));

            // Power-up auto install counts only when switched on, not when switched off.
            if ((bool)OCRAutoInstallPowerUp.IsChecked && ((bool)OCRAutoInstallPowerUp.IsChecked != m_bAutoInstallReboot))
                bInstallNeeded = true;

            if ((bool)ReadDecimal.IsChecked != m_bDecimal)
                bInstallNeeded = true;

            if ((bool)ReadingDecrement.IsChecked != m_bDecrement)
                bInstallNeeded = true;

            // Font index 0 means WB, the same rule the constructor and OK use.
            if (OCRFont.SelectedIndex != (m_bWB ? 0 : 1))
                bInstallNeeded = true;

            if (m_OCRIncrementPerHourSelectedIndex != OCRIncrementPerHour.SelectedIndex)
                bInstallNeeded = true;

            if (m_ReadingTimerSelectedIndex != ReadingTimer.SelectedIndex)
                bInstallNeeded = true;

            if ((bool)OCRSmartInstall.IsChecked != m_bOCRSmartInstall)
                bInstallNeeded = true;

            if ((bool)OCRManualInstall.IsChecked != m_bOCRManualInstall)
                bInstallNeeded = true;

            if ((bool)OCRInstallModeUpsideDown.IsChecked != m_bInstallUpsideDown)
                bInstallNeeded = true;

            if (m_NumDigitsPresetSelectedIndex != NumDigitsPreset.SelectedIndex)
                bInstallNeeded = true;

            if (m_NumDecimalDigitsPresetSelectedIndex != NumDecimalDigitsPreset.SelectedIndex)
                bInstallNeeded = true;

            // The logger enable bit counts only while DataLogger is checked.
            if ((bool)DataLogger.IsChecked && ( (m_DataLogger & 2) != (((bool)DataLoggerEnable.IsChecked) ? 2 : 0) ) )
                bInstallNeeded = true;

            // Devices that are neither full-featured M-Bus nor Modbus never show the notice.
            if (!m_bFullFeaturedMBUS && !m_bProtisModbus)
            {
                bInstallNeeded = false;
            }

            // The border and info panel share the result, and the general warning panel is always
            // collapsed here.
            stackPanelWIE_Border.Visibility = (bInstallNeeded ? Visibility.Visible : Visibility.Collapsed);
            stackPanelWarning.Visibility = Visibility.Collapsed;
            stackPanelInfo_InstallNeeded.Visibility = (bInstallNeeded ? Visibility.Visible : Visibility.Collapsed);
        }

        private void OnResetToDefaults(object sender, RoutedEventArgs e)
        {
            // EnergyCam2 articles reset Type to item 2 and an hourly limit of 40 (increment item
            // 12); other articles use item 1 and 32 (item 7).
            Type.SelectedIndex = IsEnergyCam2() ? 2 : 1;
            // Wireless use, encryption, mode and firmware are reset only for devices not on a
            // cable.
            if (!m_bCable)
            {
                wMBUSUse.IsChecked = true;
                Encryption.IsChecked = false;
                wMBUSMode.SelectedIndex = 0;
                Mode.SelectedIndex = 0;
            }
            ReadDecimal.IsChecked = true;
            ReadingDecrement.IsChecked = false;
            EnableQMAX.IsChecked = true;
            OCRFont.SelectedIndex = 0;

            if (IsEnergyCam2())
            {
                m_MaxIncrementPerHour = 40;
                OCRIncrementPerHour.SelectedIndex = 12;
            }
            else
            {
                m_MaxIncrementPerHour = 32;
                OCRIncrementPerHour.SelectedIndex = 7;
            }

            ReadingTimer.SelectedIndex = 2;
            OCRSmartInstall.IsChecked = true;
            OCRManualInstall.IsChecked = false;
            OCRInstallModeUpsideDown.IsChecked = false;
            // Digit preset item 1 and no decimals; no baseline field is changed, so the install
            // check still compares against the loaded state.
            NumDigitsPreset.SelectedIndex = 1;
            NumDecimalDigitsPreset.SelectedIndex = 0;
            AutoPowerdown.IsChecked = false;
            OCRAutoInstallPowerUp.IsChecked = true;
        }
        #endregion
    }
}
