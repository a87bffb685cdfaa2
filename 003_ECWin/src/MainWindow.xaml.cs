/*
 * Code-behind for the main WPF window: it loads settings from an INI file in the roaming
 * application-data folder and from command-line switches, then keeps the title bar, connect button
 * and OEM logo in step with connection and search state and writes settings back.
 * ParseINIFileStartup must run first because it sets IniName, which every later INI read or write
 * uses. iInstance comes from the command line and adds a numeric suffix to the INI section names,
 * so several copies of the program can keep separate settings. Device progress is packed into one
 * int: a mode in the high nibble and a task status in the low twelve bits.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Threading;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;
using System.Windows;
using System.Globalization;
using ECCollectorWin;

namespace ECWin
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Ticks once per second once the constructor starts it; DispatcherTimerTick runs on the UI
        /// thread.
        /// </summary>
        private readonly DispatcherTimer _dispatcherTimer = new DispatcherTimer();
        /// <summary>
        /// Set only to "de" or left empty; read in the constructor before InitializeComponent to
        /// choose the UI culture.
        /// </summary>
        private string LanguageFromINI = "";
        private DateTime _now;
        private DateTime _LastRead;
        /// <summary>
        /// Zero means the default instance; any positive value is appended to the "ECCam" and
        /// "Search" section names, e.g. 2 gives "ECCam2" and "Search2".
        /// </summary>
        private int iInstance;
        private bool bAutoConnect;
        private bool bAutoInstallonConnect;
        private bool bAutoInstallonFWUpdate;

        private Thread WorkerThread;
        private string FWBinFile = "";
        private int iWorkerThreadRunning;
        private int iWorkerThreadStarted;
        private int iFWCopyStatus;
        private int iFWUpdateResult;
        private int iFWUpateTimeinSec;
        private int iFWUpateTimeRemaining;
        private bool bFWUpdateAutoInstallinON;
        /// <summary>
        /// Reading period in seconds, 900 by default (15 minutes). A positive INI value replaces
        /// it, clamped to 10..1800; otherwise NewUIReadingPeriod may set it from minutes.
        /// </summary>
        private int ReadingUpdateInSec = 900;
        private Thread SearchThread;
        private bool bSearchThreadStarted, bSearchThreadRunning, bSearchThreadAborting, bSearchThreadSuccess;
        private int iTAUMeter;
        /// <summary>
        /// Raw INI value; a nonzero value makes NewUIReadingPeriod leave ReadingUpdateInSec
        /// unchanged.
        /// </summary>
        private int ReadingUpdateFromINIInSec;
        private int Timeout = 8;
        private int ModbusErrorCounter = 0;
        private int iDeviceStatus;
        private int iDeviceRetryCounter = 0;
        private int iOCRReadingCounter;
        private int iDevicePictureCounter;
        /// <summary>
        /// Copied from ReadingUpdateInSec in the constructor and again whenever NewUIReadingPeriod
        /// runs.
        /// </summary>
        private int UpdateTick = 900;

        /// <summary>
        /// Holds a mode flag OR-ed with a task status; it starts as DeviceInstallation with a
        /// status of zero.
        /// </summary>
        private int iDeviceTask = DeviceInstallation;

        private const int STATUSUPDATEINSEC = 5;

        private const int STATUSUPDATEINSTALLINSEC = 10;
        private const int TIMEOUT = 40;
        private const int TIMEOUTWMBUS = 300;

        #region DeviceStuff

        // Device Status flags
        private const int DeviceNotConnected = 0;
        /// <summary>
        /// Task status codes live in the low twelve bits (DeviceTaskMask).
        /// </summary>
        private const int DeviceNotInstalled = 1;
        private const int DeviceInstalled = 3;
        private const int DeviceUpdateingFW = 4;
        private const int DeviceUpdateingFWBoot = 5;
        private const int DeviceUpdateingFWBootInst = 6;
        private const int DeviceTaskRunning = 16;
        private const int DeviceTaskDone = 17;
        private const int DeviceTaskNotDone = 18;
        private const int DeviceTaskWaitingNext = 19;
        private const int DeviceTaskTimeout = 20;
        private const int DeviceTaskFailed = 21;
        /// <summary>
        /// Extracts the status part, e.g. (DeviceOCRRead | DeviceTaskRunning) = 0x2010, and 0x2010
        /// &amp; 0x0FFF = 16.
        /// </summary>
        private const int DeviceTaskMask = 0x0FFF;

        // Device Mode flags
        private const int DeviceInstallation = 0x1000;
        private const int DeviceOCRRead = 0x2000;
        private const int DeviceOMSInstallation = 0x3000;
        private const int DeviceOMSStatus = 0x4000;
        private const int DeviceCalibration = 0x5000;
        private const int DeviceSearch = 0x6000;
        private const int DeviceOCRReadafterInstallation = 0x7000;
        /// <summary>
        /// Extracts the mode part, e.g. 0x2010 &amp; 0xF000 = 0x2000 (DeviceOCRRead).
        /// </summary>
        private const int DeviceModeMask = 0xF000;

        /// <summary>
        /// Whole-value codes that are not mode/status pairs; the constructor passes DeviceNoChange
        /// to UpdateDeviceStatus.
        /// </summary>
        private const int DeviceNoChange = 0xABAB;
        private const int DeviceOMSFailed = 0xFFFC;
        private const int DeviceGivingUp = 0xFFFD;
        private const int DeviceOCRFailed = 0xFFFE;
        private const int DeviceInstallationFailed = 0xFFFF;

        #endregion DeviceStuff

        #region LogStuff

        // Log2BMP flags
        private const uint LOGCOLOR_AS_BMP = 0x00100000;

        private const uint LOGCOLOR_AS_YUV = 0x00000000;
        private const uint LOGCOLOR_MASK = 0x000FFFFF;

        #endregion LogStuff

        #region Searchstuff

        /// <summary>
        /// Values of m_SearchMode; UpdateAutoConnectButton shows the plain auto-connect label for
        /// AUTOSEARCH and a slave-specific label otherwise.
        /// </summary>
        private const uint AUTOSEARCH = 0;
        private const uint SEARCHSLAVE = 1;
        private const uint MODBUSPROTOCOL = 0;
        private const uint MBUSPROTOCOL = 1;
        /// <summary>
        /// Flag bit carried inside baud-rate values; SaveSerialParameterstoINIFile stores its
        /// presence as Protocol 1 and its absence as Protocol 0.
        /// </summary>
        private const uint WIREDMBUSMODE = 0x00100000;
        private const uint SLAVEONEMODE = 0x00200000;
        /// <summary>
        /// Clears the flag bits so only the plain rate remains, e.g. (0x00100000 | 9600) &amp;
        /// BAUDRATEMASK = 9600.
        /// </summary>
        private const uint BAUDRATEMASK = 0x000FFFFF;
        private const uint BAUDRATEMASKWITHMBUS = 0x001FFFFF;

        #endregion Searchstuff

        #region FWStuff

        private const int FIRMWAREBETA9 = 10064;
        private const int FIRMWAREBETA10 =10273;
        private const int FIRMWAREBETA11 =10565;
        private const int FIRMWAREBETA12 =11232;
        private const int FIRMWAREBETA13 =11452;
        private const int FIRMWAREBETA14 =11768;
        private const int FIRMWAREBETA15 =12057;
        private const int FIRMWAREBETA16 =12441;

        #endregion FWStuff

        private int iDevicePasskey;
        private int iUsesSimulator;

        private readonly string COMMUNICATIONERROR = "Communication ERROR";
        /// <summary>
        /// Some entries are larger than BAUDRATEMASK, so they carry extra bits above the plain
        /// rate.
        /// </summary>
        private readonly uint[] BaudRates = new uint[] { 2212352, 115200, 57600, 38400, 19200, 9600, 1086976, 1067776, 1058176, 1050976, 1049776 };
        private readonly uint[] SlaveAddresses = new uint[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
        private uint InstallwithLogging;

        /// <summary>
        /// Length of myArray, the fixed object buffer paired with DelegateInCounter and
        /// DelegateOutCounter.
        /// </summary>
        private const int DelegateArraySize = 20;
        private const int MAXITEMSINCOLLECTION = 1000;

        private int iKeyLengthinBytes = 16;
        private bool m_bDeveloperMode;
        private bool m_bConfigfromXML;
        private bool m_bAutoPreview;

        private uint uiLoggerFeature;
        private uint m_ComPort, m_ComPortfromINI, m_DongleCom, m_BaudRate, m_SlaveAddress, m_Parity, m_Stopbit;
        private bool bFullFeaturedProtocol;
        private bool m_bListenMode = true;
        private int m_iDeviceConfigTabIndex = 0;
        private string m_MySN = "";
        private bool m_AskBMPQuestion = true;
        private bool m_bOEMConfig = false;
        private bool m_bOEMPartnerConfig = false;
        private bool m_bOEMMode = false;
        private bool m_FWUpdatePort;
        private string XMLLogFile = "", CSVLogFile = "";
        private HWTYPE m_HwType = HWTYPE.STROMAUGE;
        private int m_CSVFilter = 0;
        private uint m_SearchMode;
        private uint m_SearchSlaveAdr;
        private uint m_SearchProt;
        private uint m_SearchBaud;
        private uint m_SearchParity;
        private uint m_SearchStopbit;
        private bool m_bConnected;
        private uint m_OEMCompany = 0;
        private uint m_ArticleNumber = 0;

        private string IniName = "";
        private string MyOCRReading = "";
        private string MySWVersion = "";
        private PELLELIO.ECHost.CECHost _MyECHost;
        private int m_iMyFirmwarebuild;
        private string MyAppPath = "";

        /// <summary>
        /// Fixed-size buffer of DelegateArraySize slots; its two counters start at zero.
        /// </summary>
        private object[] myArray = new object[DelegateArraySize];
        private int DelegateInCounter = 0;
        private int DelegateOutCounter = 0;

        /// <summary>
        /// Bound to DataItems in the constructor, so changes to the collection show in that list.
        /// </summary>
        ObservableCollection<DataPackage> MyCollection;

        #region Win32

        /// <summary>
        /// Unicode entry point with ExactSpelling, so no A/W name lookup is done; callers pass a
        /// pre-filled 255-character string as the result buffer and trim trailing spaces and nulls
        /// afterwards.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileStringW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, string lpReturnString, int nSize, string lpFilename);

        /// <summary>
        /// Writes one key; every setter in this window passes IniName, so it must already be set by
        /// ParseINIFileStartup.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "WritePrivateProfileStringW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFilename);

        /// <summary>
        /// Used with CSIDL_APPDATA to find the roaming folder that holds the INI file.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern bool SHGetSpecialFolderPath(
            IntPtr hwndOwner, [Out] StringBuilder lpszPath, int nFolder, bool fCreate);

        #endregion Win32

        /// <summary>
        /// The order of calls matters. The language must be known before InitializeComponent so
        /// resources load in that culture. ParseCommandline must come before ParseINIFileUI because
        /// it sets iInstance, which picks the INI sections. ParseINIFileUI must come before
        /// UpdateTick is copied so an INI period takes effect.
        /// </summary>
        public MainWindow()
        {
            // Read INI first to determine Language
            ParseINIFileStartup();

            // Both culture settings are changed so that number formatting and resource lookup
            // follow German; any other value keeps the system culture.
            if (LanguageFromINI == "de")
            {
                var NewCulture = new CultureInfo("de-DE");
                System.Threading.Thread.CurrentThread.CurrentCulture = NewCulture;
                System.Threading.Thread.CurrentThread.CurrentUICulture = NewCulture;
            }

            InitializeComponent();
            System.Windows.Application.Current.Exit += new ExitEventHandler(OnAppExit);
            _dispatcherTimer.Tick += DispatcherTimerTick;
            _dispatcherTimer.Interval = new TimeSpan(days: 0, hours: 0, minutes: 0, seconds: 1, milliseconds: 0);
            _dispatcherTimer.Start();

            // Add data context.
            MyCollection = new ObservableCollection<DataPackage>();
            DataItems.ItemsSource = MyCollection;

            // Both boxes are cleared before ParseINIFileUI, so the INI can only switch them on.
            Log2XML.IsChecked = false;
            Log2BMP.IsChecked = false;

            ParseCommandline();
            ParseINIFileUI();

            InitDialog();
            UpdateTick = ReadingUpdateInSec;
            UpdateDeviceStatus(DeviceNoChange);

            UpdateWindowTitle();
            // Connecting to the dongle port is the last step, after settings and UI state are in
            // place.
            OnConnect2DongleCOM();
        }
        #region Methods

        /// <summary>
        /// Sets the title through Application.Current.MainWindow in three forms: disconnected;
        /// connected on a firmware-update port (COM only); or connected with protocol, masked baud
        /// rate and slave address. Example: instance 2, COM3, m_BaudRate 115200, address 1 gives
        /// "ECWin [2] [COM3 &lt;mode&gt; 115200 - Adr  1] [Build: n]".
        /// </summary>
        public void UpdateWindowTitle()
        {
            if (!m_bConnected)
                System.Windows.Application.Current.MainWindow.Title = "ECWin" + ((iInstance > 0) ? " [" + iInstance + "]" : "") + " [Build: " + GetProductBuild() + "]";
            else
            {
                if (m_FWUpdatePort)
                {
                    System.Windows.Application.Current.MainWindow.Title = "ECWin" + ((iInstance > 0) ? " [" + iInstance + "]" : "") +
                            " [COM" + m_ComPort + "] [Build: " + GetProductBuild() + "]";
                }
                else
                {
                    String Mode = IsModBus() ? ECWin.Properties.Resources.TEXT_MODBUS : ECWin.Properties.Resources.TEXT_MBUS;
                    System.Windows.Application.Current.MainWindow.Title = "ECWin" + ((iInstance > 0) ? " [" + iInstance + "]" : "") +
                        " [COM" + m_ComPort + " " + Mode + " " + (m_BaudRate & BAUDRATEMASK) + " - Adr  " + m_SlaveAddress + "] [Build: " + GetProductBuild() + "]";
                }
            }
        }

        /// <summary>
        /// Three states: while disconnected with a search started or running, the button offers to
        /// stop the search; while disconnected and idle, it offers auto-connect or a connect to
        /// m_SearchSlaveAdr; while connected, it offers disconnect.
        /// </summary>
        public void UpdateAutoConnectButton()
        {
            if (!m_bConnected)
            {
            	// Uses the non-short-circuit | on bools, which gives the same result as || here.
            	if ((bSearchThreadStarted) | (bSearchThreadRunning))
            	{
            		AutoConnect.Content = ECWin.Properties.Resources.BUTTON_STOPSEARCH;
            		AutoConnect.ToolTip = ECWin.Properties.Resources.TOOLTIP_STOPSEARCH;
            	}
            	else
            	{
	                if (m_SearchMode == AUTOSEARCH)
	                    AutoConnect.Content = ECWin.Properties.Resources.BUTTON_AUTOCONNECT;
                    else
                        AutoConnect.Content = ECWin.Properties.Resources.BUTTON_CONNECT2SLAVE + " " + m_SearchSlaveAdr;
	                AutoConnect.ToolTip = ECWin.Properties.Resources.TOOLTIP_AUTOCONNECT;
            	}
            }
            else
            {
                AutoConnect.Content = ECWin.Properties.Resources.BUTTON_DISCONNECT;
                AutoConnect.ToolTip = ECWin.Properties.Resources.TOOLTIP_DISCONNECT;
            }
        }

        /// <summary>
        /// All three logos are hidden first, so at most one is visible afterwards; codes other than
        /// 0x0100, 0x0200 and 0x0300 leave all of them hidden.
        /// </summary>
        public void UpdateOEMLogo()
        {
            SmartHomeLogo.Visibility = System.Windows.Visibility.Hidden;
            TALDEZALogo.Visibility = System.Windows.Visibility.Hidden;
            OBLEROLogo.Visibility = System.Windows.Visibility.Hidden;

            switch (m_OEMCompany)
            {
                case 0x0100:
                    SmartHomeLogo.Visibility = System.Windows.Visibility.Visible;
                    break;

                case 0x0200:
                    TALDEZALogo.Visibility = System.Windows.Visibility.Visible;
                    break;

                case 0x0300:
                    OBLEROLogo.Visibility = System.Windows.Visibility.Visible;
                    break;

                case 0x0000:
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns the product version of this assembly.
        /// </summary>
        public static string GetProductVersion()
        {
            // Version.ToString() gives every defined component, e.g. "2.3.0.1234".
            string sVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string[] SplitVersion = sVersion.Split('.');
            // With more than two parts the result is "major.minor", e.g. "2.3"; otherwise "1.0" is
            // returned.
            if (SplitVersion.Length > 2)
            {
                return SplitVersion[0] + "." + SplitVersion[1];
            }
            return "1.0";
        }

        /// <summary>
        /// Returns the product Build of this assembly.
        /// </summary>
        public static string GetProductBuild()
        {
            // The last component is returned, whatever the number of parts, e.g. "2.3.0.1234"
            // gives "1234".
            string sVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string[] SplitVersion = sVersion.Split('.');

            return SplitVersion[SplitVersion.Length - 1];
        }

        /// <summary>
        /// Returns the DataLogger Build of this assembly.
        /// </summary>
        public static string GetDataLoggerBuild()
        {
            // A fixed value, not read from any assembly.
            return "13693";
        }

        /// <summary>
        /// Writes the connection settings to the instance's "ECCam" section. BaudRate is split into
        /// two keys, e.g. 0x00100000 | 115200 is stored as Baudrate "115200" and Protocol "1".
        /// </summary>
        private void SaveSerialParameterstoINIFile(UInt32 ComPort, UInt32 BaudRate, UInt32 Parity, UInt32 Stopbit, UInt32 SlaveAddress)
        {
            string strINISection = "ECCam";

            if (iInstance > 0)
                strINISection = strINISection + iInstance;

            WritePrivateProfileString(strINISection, "COM", "" + ComPort, IniName);
            WritePrivateProfileString(strINISection, "Baudrate", "" + (BaudRate & BAUDRATEMASK), IniName);
            WritePrivateProfileString(strINISection, "Protocol", "" + ((BaudRate & WIREDMBUSMODE) == WIREDMBUSMODE ? 1 : 0), IniName);
            WritePrivateProfileString(strINISection, "SlaveAddress", "" + SlaveAddress, IniName);
            WritePrivateProfileString(strINISection, "Parity", "" + Parity, IniName);
            WritePrivateProfileString(strINISection, "Stopbit", "" + Stopbit, IniName);
        }

        /// <summary>
        /// True only for names longer than eight characters (the length of "C:\1.xml"), e.g.
        /// "C:\a.xml" gives false and "C:\ab.xml" gives true.
        /// </summary>
        private bool IsFileDefined(string Filename)
        {
            if (Filename.Length > @"C:\1.xml".Length)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Saves UI state to the instance sections; the XML and CSV file paths are not written
        /// here. Top and Left use the current culture's ToString, which is the format
        /// ParseINIFileUI parses back.
        /// </summary>
        private void SaveINIFile()
        {
            string strINISection = "ECCam", strSearchINISection = "Search";

            if (iInstance > 0)
            {
                strINISection = strINISection + iInstance;
                strSearchINISection = strSearchINISection + iInstance;
            }

            // Reads .Value, so it relies on both check boxes holding true or false rather than
            // null.
            WritePrivateProfileString(strINISection, "Log2XML", Log2XML.IsChecked.Value ? "1" : "0", IniName);
            WritePrivateProfileString(strINISection, "Log2BMP", Log2BMP.IsChecked.Value ? "1" : "0", IniName);
            WritePrivateProfileString(strINISection, "HWType", m_HwType == HWTYPE.STROMAUGE ? "SA" : "GA", IniName);
            WritePrivateProfileString(strINISection, "Top", Top.ToString(), IniName);
            WritePrivateProfileString(strINISection, "Left", Left.ToString(), IniName);
            WritePrivateProfileString(strINISection, "ListenMode", (m_bListenMode ? "1" : "0"), IniName);
            WritePrivateProfileString(strINISection, "CSVFilter", m_CSVFilter.ToString(), IniName);
            // Search
            WritePrivateProfileString(strSearchINISection, "Baudrate", m_SearchBaud.ToString(), IniName);
            WritePrivateProfileString(strSearchINISection, "SlaveAddress", m_SearchSlaveAdr.ToString(), IniName);
            WritePrivateProfileString(strSearchINISection, "Protocol", m_SearchProt.ToString(), IniName);
            WritePrivateProfileString(strSearchINISection, "Parity", m_SearchParity.ToString(), IniName);
            WritePrivateProfileString(strSearchINISection, "Stopbit", m_SearchStopbit.ToString(), IniName);
            WritePrivateProfileString(strSearchINISection, "SearchMode", m_SearchMode.ToString(), IniName);
        }

        /// <summary>
        /// Each argument, including the executable path at index 0, is checked with Contains, so a
        /// switch matches anywhere inside an argument and flags are never cleared.
        /// </summary>
        private void ParseCommandline()
        {
            string[] commands = Environment.GetCommandLineArgs();

            foreach (string Word in commands)
            {
                if (Word.Contains("DEBUG"))
                    m_bDeveloperMode = true;

                if (Word.Contains("XMLCONFIG"))
                    m_bConfigfromXML = true;

				if ((Word.Contains("OEM=JALBETIX")) | (Word.Contains("OEM=TALDEZA"))| (Word.Contains("OEM=OBLERO")))
				{
					m_bOEMConfig = true;
				}

				if (Word.Contains("OEMP=TALDEZA-Partner"))
				{
					m_bOEMPartnerConfig = true;
				}
				

				if (Word.Contains("OEMCONFIG"))
                    m_bOEMMode = true;

                // The number is read at a fixed offset from the start of the argument, so the
                // digits are found only when the argument begins with the key.
                if (Word.Contains("INSTANCE="))
                {
                    try
                    {
                        // Two digits first: "INSTANCE=12" gives 12. "INSTANCE=3" throws because
                        // two characters are not available, and "INSTANCE=3x" fails to convert;
                        // both fall back to the one-digit read below.
                        iInstance = Convert.ToInt16(Word.Substring("INSTANCE=".Length, 2));
                    }
                    catch
                    {
                        iInstance = 0;
                    }
                    // A two-digit result of 0, such as "INSTANCE=00", also triggers the one-digit
                    // read, which gives 0 again.
                    if (iInstance == 0)
                    {
                        try
                        {
                            iInstance = Convert.ToInt16(Word.Substring("INSTANCE=".Length, 1));
                        }
                        catch
                        {
                            iInstance = 0;
                        }
                    }
                }

                if (Word.Contains("DONGLECOM="))
                {
                    try
                    {
                        // Same two-then-one digit parsing as INSTANCE, e.g. "DONGLECOM=7" ends
                        // with 7 after the two-character read fails.
                        m_DongleCom = Convert.ToUInt16(Word.Substring("DONGLECOM=".Length, 2));
                    }
                    catch
                    {
                        m_DongleCom = 0;
                    }
                    if (m_DongleCom == 0)
                    {
                        try
                        {
                            m_DongleCom = Convert.ToUInt16(Word.Substring("DONGLECOM=".Length, 1));
                        }
                        catch
                        {
                            m_DongleCom = 0;
                        }
                    }
                }
                if (Word.Contains("AUTOCONNECT"))
                    bAutoConnect = true;

                // "AUTOINSTALLFW" also contains "AUTOINSTALL", so that switch sets both
                // bAutoInstallonConnect and bAutoInstallonFWUpdate.
                if (Word.Contains("AUTOINSTALL"))
                    bAutoInstallonConnect = true;

                if (Word.Contains("AUTOINSTALLFW"))
                    bAutoInstallonFWUpdate = true;

                if (Word.Contains("SIMULATOR"))
                    iUsesSimulator = 1;
            }
        }

        /// <summary>
        /// Runs before anything else in the constructor. It builds MyAppPath and IniName, creates
        /// the folder if it does not exist, and reads only the Language key from the fixed "ECCam"
        /// section, because iInstance is not known yet.
        /// </summary>
        private void ParseINIFileStartup()
        {
            // Get the roaming folder
            StringBuilder path = new StringBuilder(260);
            SHGetSpecialFolderPath(IntPtr.Zero, path, 0x001a /*CSIDL_APPDATA*/, false);
            MyAppPath = path + @"\PELLELIO";

            if (!System.IO.Directory.Exists(MyAppPath))
            {
                System.IO.Directory.CreateDirectory(MyAppPath);
            }
            IniName = MyAppPath + "/ECWin.ini";

            string strReturn1 = new string(' ', 255);
            strReturn1 = new string(' ', 255);

            // The default "" means a missing key leaves LanguageFromINI empty.
            GetPrivateProfileString("ECCam", "Language", "", strReturn1, 255, IniName);
            string str = strReturn1.TrimEnd(' ', '\0');

            if (str == "de")
                LanguageFromINI = "de";
        }

        /// <summary>
        /// Shortens a path to about usedlength characters. Example with 25:
        /// "C:\Users\someone\Documents\log.xml" has a 26-character directory and a 7-character
        /// name; 26 &gt; 18, so it returns "C:\Users\someone\D...\log.xml". The "...\" adds four
        /// characters, so results can be longer than usedlength.
        /// </summary>
        public static string TrimFullPath4Display(string fullpath, int usedlength)
        {
            string directory = Path.GetDirectoryName(fullpath);
            string filename = Path.GetFileName(fullpath);

            // A file name longer than usedlength - 3 characters is cut from the left to its last
            // usedlength - 3 characters, with "..." in front, and the directory is dropped.
            if (filename.Length > usedlength - 3)
                return string.Format("...{0}", filename.Substring(filename.Length - usedlength + 3, usedlength - 3));
            else if (directory.Length > usedlength - (filename.Length))
                return string.Format(@"{0}...\{1}", directory.Substring(0, usedlength - filename.Length), filename);
            else
                return fullpath;
        }

        /// <summary>
        /// Reads the instance-specific UI and search settings. All reads share one try, so the
        /// first value that fails to parse skips every read after it and resets the window position
        /// to 0, which means the saved position is not applied.
        /// </summary>
        private void ParseINIFileUI()
        {
            int iTop = 0, iLeft = 0;

            try
            {
                string strReturn = new string(' ', 255);

                string ECCAM_INISECTION = "ECCam";
                string SEARCH_ECCAM_INISECTION = "Search";

                if (iInstance > 0)
                {
                    ECCAM_INISECTION = ECCAM_INISECTION + iInstance;
                    SEARCH_ECCAM_INISECTION = SEARCH_ECCAM_INISECTION + iInstance;
                }

                GetPrivateProfileString(ECCAM_INISECTION, "XMLFile", "", strReturn, 255, IniName);
                XMLLogFile = strReturn.TrimEnd(' ', '\0');

                // The path is shown only if it is longer than eight characters and its directory
                // still exists; otherwise the "no XML file" text is shown, but XMLLogFile keeps
                // the INI value.
                if ((IsFileDefined(XMLLogFile)) && (System.IO.Directory.Exists(Path.GetDirectoryName(XMLLogFile))))
                    XMLFile.Text = TrimFullPath4Display(XMLLogFile, 25);
                else
                    XMLFile.Text = ECWin.Properties.Resources.DIALOG_NOXMLFILE;

                strReturn = new string(' ', 255);
                GetPrivateProfileString(ECCAM_INISECTION, "CSVFile", "", strReturn, 255, IniName);
                // Stored without any display or existence check.
                CSVLogFile = strReturn.TrimEnd(' ', '\0');
                
                strReturn = new string(' ', 255);
                GetPrivateProfileString(ECCAM_INISECTION, "Log2XML", "", strReturn, 255, IniName);
                string str = strReturn.TrimEnd(' ', '\0');
                if (str == "1")
                    Log2XML.IsChecked = true;

                strReturn = new string(' ', 255);
                GetPrivateProfileString(ECCAM_INISECTION, "Log2BMP", "", strReturn, 255, IniName);
                str = strReturn.TrimEnd(' ', '\0');
                if (str == "1")
                    Log2BMP.IsChecked = true;
                
                strReturn = new string(' ', 255);
                GetPrivateProfileString(ECCAM_INISECTION, "HWType", "", strReturn, 255, IniName);
                str = strReturn.TrimEnd(' ', '\0');

                if (str == "GA")
                    m_HwType = HWTYPE.GASAUGE;

                strReturn = new string(' ', 255);

                // Top and Left are written as doubles in the current culture, so they are read
                // back the same way.
                GetPrivateProfileString(ECCAM_INISECTION, "Top", "0", strReturn, 255, IniName);
                str = strReturn.TrimEnd(' ', '\0');

                // Parsed as double and then truncated, because the window coordinates were saved
                // as doubles.
                iTop = (int)double.Parse(str);

                strReturn = new string(' ', 255);

                GetPrivateProfileString(ECCAM_INISECTION, "Left", "0", strReturn, 255, IniName);
                str = strReturn.TrimEnd(' ', '\0');
                iLeft = (int)double.Parse(str);

                strReturn = new string(' ', 255);

                GetPrivateProfileString(ECCAM_INISECTION, "ListenMode", "1", strReturn, 255, IniName);
                str = strReturn.TrimEnd(' ', '\0');
                // Any positive integer turns listen mode on; a missing key defaults to "1".
                m_bListenMode = (int.Parse(str) > 0) ? true : false;

                strReturn = new string(' ', 255);

                GetPrivateProfileString(ECCAM_INISECTION, "TAU", "0", strReturn, 255, IniName);
                str = strReturn.TrimEnd(' ', '\0');
                iTAUMeter = int.Parse(str);

                strReturn = new string(' ', 255);

                GetPrivateProfileString(ECCAM_INISECTION, "CSVFilter", "0", strReturn, 255, IniName);
                str = strReturn.TrimEnd(' ', '\0');
                m_CSVFilter = int.Parse(str);

                strReturn = new string(' ', 255);

                GetPrivateProfileString(ECCAM_INISECTION, "ReadingUpdateInSec", "0", strReturn, 255, IniName);
                str = strReturn.TrimEnd(' ', '\0');
                ReadingUpdateFromINIInSec = int.Parse(str);
                // Zero or a missing key keeps the current period. Otherwise the value is clamped:
                // 5 becomes 10, 3600 becomes 1800, and 600 stays 600.
                if (ReadingUpdateFromINIInSec > 0)
                    ReadingUpdateInSec = Math.Max(STATUSUPDATEINSTALLINSEC, Math.Min(1800, ReadingUpdateFromINIInSec));

                // Search
                strReturn = new string(' ', 255);

                GetPrivateProfileString(SEARCH_ECCAM_INISECTION, "SearchMode", "0", strReturn, 255, IniName);
                str = strReturn.TrimEnd(' ', '\0');
                m_SearchMode = uint.Parse(str);

                strReturn = new string(' ', 255);

                GetPrivateProfileString(SEARCH_ECCAM_INISECTION, "SlaveAddress", "0", strReturn, 255, IniName);
                str = strReturn.TrimEnd(' ', '\0');
                m_SearchSlaveAdr = uint.Parse(str);

                strReturn = new string(' ', 255);

                // Missing search keys default to baud 115200, stop bit 1, parity 0, protocol 1
                // (MBUSPROTOCOL), search mode 0 (AUTOSEARCH) and slave address 0.
                GetPrivateProfileString(SEARCH_ECCAM_INISECTION, "Baudrate", "115200", strReturn, 255, IniName);
                str = strReturn.TrimEnd(' ', '\0');
                m_SearchBaud = uint.Parse(str);

                strReturn = new string(' ', 255);

                GetPrivateProfileString(SEARCH_ECCAM_INISECTION, "Stopbit", "1", strReturn, 255, IniName);
                str = strReturn.TrimEnd(' ', '\0');
                m_SearchStopbit = uint.Parse(str);
                strReturn = new string(' ', 255);

                GetPrivateProfileString(SEARCH_ECCAM_INISECTION, "Parity", "0", strReturn, 255, IniName);
                str = strReturn.TrimEnd(' ', '\0');
                m_SearchParity = uint.Parse(str);

                strReturn = new string(' ', 255);

                GetPrivateProfileString(SEARCH_ECCAM_INISECTION, "Protocol", "1", strReturn, 255, IniName);
                str = strReturn.TrimEnd(' ', '\0');
                m_SearchProt = uint.Parse(str);
            }
            catch
            {
                iTop = 0;
                iLeft = 0;
            }
            // A position of 0,0 counts as "no saved position", and the window keeps its default
            // placement.
            if (iTop + iLeft > 0)
            {
                // Keeps the window on the virtual screen, assuming about 520x600 pixels, e.g. a
                // saved Left of 5000 on a 1920-wide desktop becomes 1400.
                Left = Math.Min(SystemParameters.VirtualScreenWidth - 520, Math.Max(SystemParameters.BorderWidth, iLeft));
                Top = Math.Min(SystemParameters.VirtualScreenHeight - 600, Math.Max(SystemParameters.BorderWidth, iTop));
            }
        }

        /// <summary>
        /// New is in minutes (e.g. 15 gives 900 s) and is used only when the INI gave no nonzero
        /// period; UpdateTick is reset either way, so the countdown restarts.
        /// </summary>
        private void NewUIReadingPeriod(int New)
        {
            if (ReadingUpdateFromINIInSec == 0)
                ReadingUpdateInSec = New * 60;
            UpdateTick = ReadingUpdateInSec;
        }

        #endregion Methods
    }
}
