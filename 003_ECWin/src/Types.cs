namespace ECWin
{
    /// <summary>
    /// Work posted to the UI thread with Dispatcher.BeginInvoke.
    /// </summary>
    public delegate void SimpleDelegate();

    /// <summary>
    /// Hands the search thread's caption/text ring buffer to UpdateMyUI.
    /// </summary>
    public delegate void UpdateMyUIDelegate(object[] myArray);

    /// <summary>
    /// Hardware generation. Compared as numbers: FUSIONA and up (PCB version 5 and up) is the
    /// second generation, which GASAUGE stands for once a device reports it.
    /// </summary>
    public enum HWTYPE
    {
        STROMAUGE = 0,
        FUSIONA = 5,
        GASAUGE = 6,
    }

    /// <summary>
    /// Everything the device configuration dialog shows and hands back. Public fields, so the
    /// host can fill them by ref and XmlSerializer can save them as a production configuration.
    /// </summary>
    public struct DeviceConfigStruct
    {
        /// <summary>
        /// Layout version of this struct in saved XML files; a file with another one is refused.
        /// </summary>
        private const string THISVERSION = "1.0";

        // wM-Bus
        public byte DeviceType;
        public bool UseMBusIDReg;
        public uint MBusIDReg;
        public bool ManInst;
        public bool Encrypt;
        public bool RfEnabled;
        public bool OMSEnabled;
        public byte PacketType;
        public uint OBISCode;
        public uint TxPeriod;
        public string sIdent;
        public string sKey;
        public uint Firmware;
        public bool bCable;

        // serial interface
        public bool bAutoPowerdown;
        public uint BaudRate;
        public bool bProtisModbus;
        public uint SlaveAddress;
        public uint Parity;
        public uint Stopbit;

        // OCR
        public bool bDecimal;
        public bool bWB;
        public bool bDecrement;
        public uint ReadingPeriod;
        public uint MaxIncrement;
        public uint MaxIncrementPerHour;
        public uint DebugMode;
        public uint ReducedWindowWidth;
        public uint SpecialMeter;

        // OCR installation
        public bool bSmartInstall;
        public bool bManualInstall;
        public bool bAutoInstallReboot;
        public bool bAutoInstallForce;
        public bool bInstallUpsideDown;
        public uint NumDigits;
        public uint NumDigitsDecimal;
        public bool bUsePresetInt;
        public uint PresetOCR;
        public uint PresetOCRFirstDigit;
        public uint PresetOCRHighDigitsFreeRun;

        // data logger: DataLogger bit 0 activated, bit 1 logging started
        public bool bActivate;
        public int DataLogger;
        public uint DataLoggerTodo;
        public int DataLoggerKey;
        public int DataLoggerKeyCheckSum;
        public uint LogData;

        // OEM, article, CSP key time base
        public uint OEMCompany;
        public uint ArticleNumber;
        public uint TimeBaseTALDEZA;

        // program side
        public uint Support;
        public bool bEnableChanges;
        public bool bListenMode;
        public bool bDevelopermode;
        public bool bFullFeaturedMBUS;
        public bool bOEMMode;
        public bool bOEMConfig;
        public int TabIndex;
        public string sThisVersion;

        /// <summary>
        /// A struct needs a parameter to have a constructor in C# 7.3; every caller passes true.
        /// All numbers and flags start at 0/false except bEnableChanges (= bInit: a read fills the
        /// struct and clears it on a failure; the production buttons write from such a read);
        /// sIdent starts as the 8 hex digits the dialog parses, so it opens even when the device
        /// read stopped early.
        /// </summary>
        public DeviceConfigStruct(bool bInit)
        {
            this = default(DeviceConfigStruct);
            bEnableChanges = bInit;
            sIdent = "00000000";
            sKey = "";
            sThisVersion = THISVERSION;
        }
    }

    public partial class MainWindow
    {
        /// <summary>
        /// Why CheckOCRLoggerData is asked: it picks the question text, and JUSTSAVE asks none.
        /// </summary>
        private enum LoggerQuestion
        {
            AUTOCONNECT,
            INSTALL,
            FIRMWAREUPDATE,
            JUSTSAVE,
        }

        /// <summary>
        /// The values iDeviceStatus takes: a mode (DeviceModeMask) with a task state
        /// (DeviceTaskMask), as the timer builds them, and the three firmware update steps.
        /// </summary>
        private enum DeviceStatus
        {
            DeviceInProgressUpdatingProcessing = DeviceUpdateingFW,
            DeviceInProgressUpdatingChecking = DeviceUpdateingFWBoot,
            DeviceInProgressUpdatingCheckingInstalled = DeviceUpdateingFWBootInst,

            DeviceInProgressInstalling = DeviceInstallation | DeviceTaskRunning,
            DeviceInstalled = DeviceInstallation | DeviceTaskDone,
            DeviceNotInstalled = DeviceInstallation | DeviceTaskNotDone,
            DeviceInstallationFailed = DeviceInstallation | DeviceTaskFailed,

            DeviceInProgressReading = DeviceOCRRead | DeviceTaskRunning,
            DeviceReadingDone = DeviceOCRRead | DeviceTaskDone,
            DeviceReadingFailed = DeviceOCRRead | DeviceTaskFailed,

            DeviceInProgressInstallingCsp = DeviceOMSInstallation | DeviceTaskRunning,
            DeviceFinishedInstallingCsp = DeviceOMSInstallation | DeviceTaskDone,
            DeviceTimeoutInstallingCsp = DeviceOMSInstallation | DeviceTaskTimeout,
            DeviceInstallationFailedDueToCsp = DeviceOMSInstallation | DeviceTaskFailed,

            DeviceInProgressStatus = DeviceOMSStatus | DeviceTaskRunning,
            DeviceStatusDone = DeviceOMSStatus | DeviceTaskDone,
            DeviceStatusFailed = DeviceOMSStatus | DeviceTaskFailed,

            DeviceCalibOngoing = DeviceCalibration | DeviceTaskRunning,
            DeviceCalibDone = DeviceCalibration | DeviceTaskDone,
            DeviceCalibNotInstalled = DeviceCalibration | DeviceTaskNotDone,
            DeviceCalibFailed = DeviceCalibration | DeviceTaskFailed,

            // No code sets these two; their modes are ones no other value uses.
            DeviceNonCompliant = 0x8000 | DeviceTaskFailed,
            DeviceConfigFailed = 0x9000 | DeviceTaskFailed,
        }

        /// <summary>
        /// Mode part of the status shown while a calibration runs.
        /// </summary>
        private enum OCRStatus
        {
            DETECTIONINPROGRESS = DeviceCalibration,
        }

        /// <summary>
        /// Task state part of the status shown while a calibration runs.
        /// </summary>
        private enum InstallationStatus
        {
            CUEMETERINITDONE = DeviceTaskRunning,
        }
    }
}

namespace ECHostSerClient
{
    /// <summary>
    /// Radio firmware of the meter reader, as the dialog's Mode index: the T2 and S2 values of
    /// ECWin.SAFIRMWARE.
    /// </summary>
    public static class EWRFIRMWARE
    {
        public const int FIRMWARE_T = (int)ECWin.SAFIRMWARE.T2;
        public const int FIRMWARE_S = (int)ECWin.SAFIRMWARE.S2;
    }

    /// <summary>
    /// wM-Bus device types; these are the Tags of DeviceConfig.xaml's Type (2 hex digits),
    /// Type_SH and Type_TALDEZA (decimal). SMART4 and PRO must stay next to each other (the
    /// SmartHome range check).
    /// </summary>
    public static class EWRAUTODETECT
    {
        public const int PACKET_TYPE_SMART = 1;
        public const int PACKET_TYPE_SMART4 = 2;
        public const int PACKET_TYPE_PRO = 3;
        public const int PACKET_TYPE_PRO4 = 4;
        public const int PACKET_TYPE_FF = 5;
    }

    /// <summary>
    /// Flags of the wM-Bus mode word, Tag "0xIIOOPP": II instant OCR, OO OMS, PP packet type.
    /// </summary>
    public enum WMBUSMODE
    {
        MODE_OMS = 0x000100,
        MODE_OCR_INSTANT = 0x010000,
    }

    public static class ConfigParams
    {
        /// <summary>
        /// OEM company codes, the same values as ECWin.SAOEMCOMPANY.
        /// </summary>
        public enum OEMFactoryMode
        {
            OEM_NONE = (int)ECWin.SAOEMCOMPANY.OEM_PELLELIO,
            OEM_SH = (int)ECWin.SAOEMCOMPANY.OEM_RWESMARTHOME,
            OEM_TALDEZA = (int)ECWin.SAOEMCOMPANY.OEM_QSCQLOUD,
            OEM_OBLERO = (int)ECWin.SAOEMCOMPANY.OEM_ENBWCAH,
        }
    }
}
