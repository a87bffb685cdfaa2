/*
 * Main WPF window that connects over a serial port either to a collector device through
 * ECHost.CECHost or to a wireless M-Bus stick through wMBusHost.CwMBusHost. It shows the device's
 * details and its meter slots in two tree views, and keeps a log of actions in an
 * ObservableCollection of DataPackage, newest first and capped in size. Settings and, for sticks,
 * meter definitions are read from and written to an INI file in the user's application data folder
 * through the Win32 profile-string functions, with section names that depend on the instance
 * number from the command line. A one-second DispatcherTimer drives the periodic meter reads in
 * OnCheckData, a one-shot auto-connect and the second stage of a firmware update whose first stage
 * runs on a background thread. Most handlers branch on which of _MyECHost and _MywMBusStick is
 * non-null: the collector path asks the device for meter data, while the stick path reads meter
 * definitions from INI keys named Meter_<slot>_ID_<field>.
 */
namespace ECCollectorWin
{
    using System;
    using System.Text;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Controls;
    using System.Windows.Threading;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Collections.ObjectModel;
    using System.Reflection;
    using System.Diagnostics;
    using Microsoft.Win32;
    using System.Globalization;
    using System.Security.Principal;
    using System.Runtime.InteropServices;
		
    using PELLELIO;
    using ECHost = PELLELIO.ECHost;
    using wMBusHost = PELLELIO.wMBusHost;

    public partial class MainWindow : Window
    {
        //Methods in MainWindow.cs
        // MAINDIALOG // Construktor of MainWindow
        // MAINDIALOG // private void MainWindowStartupInit()
        // GUI UPDATES // private void InitDialog() -- initalize Dialog
        // GUI UPDATES // public void UpdateWindowTitle(uint ComPort)
        // GUI UPDATES // public void UpdateAutoConnectButton()
        // GUI UPDATES // private void OnAppExit(object sender, ExitEventArgs e)
        // GUI UPDATES // protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        // GUI UPDATES // protected override void OnClosed(EventArgs e)
        // GUI UPDATES // private void NewDataPackage(string H, string R, string D)
        // GUI UPDATES // private void UpdateCollectorandMeterDeviceTree()
        //ACTION BUTTON // private void OnAutoConnect(object sender, RoutedEventArgs e)
        //ACTION BUTTON // private void backButton_Click(object sender, RoutedEventArgs e)
        //ACTION BUTTON // private void OnFWUpdate(object sender, RoutedEventArgs e)
        //ACTION BUTTON // private void DoFWUpdatePart2
        //ACTION BUTTON // private void OnAddMeter(object sender, RoutedEventArgs e)
        //ACTION BUTTON // private void OnDeleteMeters(object sender, RoutedEventArgs e)
        //ACTION BUTTON // private void OnCheckData(object sender, RoutedEventArgs e)
        // TREE FUNC // private void RemoveAllCollectorItems()
        // TREE FUNC // private void RemoveAllMeterItems()
        // TREE FUNC // private void AddCollectorItems(string X)
        // TREE FUNC // private void AddMeterSubItems(TreeViewItem item, string X)
        // TREE FUNC // private void RemoveMeters(byte Index)
        // TREE FUNC // private void TreeViewItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        // TREE FUNC // static T VisualUpwardSearch<T>(DependencyObject source)
        // TREE FUNC // private void Meter_Expanded(object sender, RoutedEventArgs e)
        // TREE FUNC // private void Meter_Selected(object sender, RoutedEventArgs e)
        // TREE FUNC // private void Meter_EditSelected(object sender, RoutedEventArgs e)
        // TREE FUNC // private void Meter_RemoveSelected(object sender, RoutedEventArgs e)
        // TREE FUNC // private void OnConfig(object sender, RoutedEventArgs e)
        // TREE FUNC // private void OnOpenManual(object sender, RoutedEventArgs e)
        // TREE FUNC // private void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        #region  Variables

        private const string IMSTINIAPPNAME = "IMST";
        /// <summary>
        /// Size of every meter key buffer in bytes (16). KeyString2ByteArray and the edit path
        /// zero-fill this many bytes and then parse two hex digits per byte, so a key text of up to
        /// 32 hex digits fits and shorter keys are padded with zero bytes.
        /// </summary>
        private const int iKeyLengthinBytes = 0x10;
        private const int iMeterEventMinVersion = 7;


        //Menu/Buttons
        private object dummyNode;
        /// <summary>
        /// One-second UI-thread timer; its Tick handler counts down to the next meter read, fires
        /// the command-line auto-connect once and watches the firmware-update worker.
        /// </summary>
        private DispatcherTimer MydispatcherTimer;
        /// <summary>
        /// Background thread running MydispatcherTimer_Tick2, started in the constructor.
        /// </summary>
        private Thread newThread;
        /// <summary>
        /// Counter that MydispatcherTimer_Tick2 wraps in the range 0 to 99 and posts to
        /// SetMyProgress.
        /// </summary>
        private int ival = 0;
        /// <summary>
        /// OMS installation flag: loaded from the INI key OMSInst, overwritten from the collector
        /// on connect and in OnConfig, written back by SaveSettingsToINIFile.
        /// </summary>
        private bool bAutoInstall = false;

        // User options
        private int iSniffer = (int)IMSTSNIFFER.IGNORE;
        /// <summary>
        /// Set to 1 when the INI key Log2XML is "1" or the config dialog enables it; OnCheckData
        /// then writes each reading to an XML file in XMLLogFolder, but only when that folder
        /// exists.
        /// </summary>
        private int iLog2XML = 0;

        //Stick Properties
        private uint m_ComPort = 0;
        /// <summary>
        /// These three flags record which stick family the stored or detected COM port belongs to.
        /// If all three are false, the port is treated as a collector. SaveSettingsToINIFile stores
        /// them as resource texts, and OnAutoConnect sets a flag again only when the stored text
        /// equals that same resource text.
        /// </summary>
        private bool bUseIMST = false;
        private bool bUseAMBER = false;
        private bool bUseADEUNIS = false;
        /// <summary>
        /// WMBUSSTICK code passed as the stick type to CwMBusHost.Open, chosen from the flags with
        /// IMST before AMBER before ADEUNIS.
        /// </summary>
        private uint CurrentStick = 0;
        /// <summary>
        /// Selects what OnAutoConnect does: when true it disconnects, when false it connects. It
        /// also picks the window title format and the labels on the connect button.
        /// </summary>
        private bool m_bConnected = false;
        /// <summary>
        /// Instance number parsed from INSTANCE=&lt;digit&gt;. When above 0, it appends
        /// "_I&lt;n&gt;" to every INI section name used here, so several windows keep separate
        /// settings in the one file.
        /// </summary>
        private int iInstance = 0;
        /// <summary>
        /// Set by the AUTOCONNECT command-line argument and consumed by the first timer tick, so
        /// the connect runs once the window and its dispatcher loop are up.
        /// </summary>
        private bool bAutoConnect = false;

        /// <summary>
        /// Background thread that runs the first stage of the firmware update (MyWorkerThread).
        /// </summary>
        Thread WorkerThread;
        /// <summary>
        /// Cleared by the worker once the update call and its 20-second wait have finished; while
        /// it is above 0 the timer advances the progress bar.
        /// </summary>
        int iWorkerThreadRunning = 0;
        /// <summary>
        /// Raised by the worker when it starts. The timer runs DoFWUpdatePart2 on the first tick
        /// that finds it above 0 and iWorkerThreadRunning at 0, and it clears this value before
        /// doing so.
        /// </summary>
        int iWorkerThreadStarted = 0;
        /// <summary>
        /// Progress value for the firmware update; the timer adds 2 per second while the worker
        /// runs.
        /// </summary>
        int iFWUpdateProgress = 0;

        // Platform hosts
        private ECHost.CECHost _MyECHost = null;
        /// <summary>
        /// Open wireless M-Bus stick, or null. Meter slots for a stick live in the INI file and are
        /// registered with the stick through AddMeter when the tree is built.
        /// </summary>
        private wMBusHost.CwMBusHost _MywMBusStick = null;

        // Settings
        private string IniName = "";
        /// <summary>
        /// Folder for the per-meter XML logs, read from the INI key XMLLogFolder and set by the
        /// config dialog; an empty or missing folder turns logging off through the Directory.Exists
        /// test in OnCheckData.
        /// </summary>
        private string XMLLogFolder = "";
        /// <summary>
        /// Radio mode: true for T2, false for S2. It is loaded from the INI key RFisT2, taken from
        /// the collector's firmware type on connect, and used to set the stick's link mode.
        /// </summary>
        private bool bRFisT2 = true;
        /// <summary>
        /// Only "de" is kept from the INI key Language; the constructor then switches the thread
        /// cultures to de-DE.
        /// </summary>
        private string LanguageFromINI = "";
        /// <summary>
        /// Firmware image that MyWorkerThread flashes. DoFWUpdate sets it to the collector image,
        /// and DoFWUpdatePart2 sets it to the bootloader image.
        /// </summary>
        private string FWBinFile = "";
        /// <summary>
        /// INI section that holds the stick meter keys Meter_&lt;slot&gt;_ID_&lt;field&gt;.
        /// ParseCommandline appends the instance suffix, so instance 2 uses "IMSTV2_I2".
        /// </summary>
        private string IMSTINIAPPNAMEV2 = "IMSTV2";
        /// <summary>
        /// Version text passed to Log2XMLFile: "major.minor.build" from the collector, or the
        /// application build number for a stick.
        /// </summary>
        private string MySWVersion = "";

        private ScaleTransform st = new ScaleTransform(3, 3);
        private Binding binding = new Binding();

        #endregion


        #region ColorModeDefines

        /// <summary>
        /// Image type codes; no code in this file reads them.
        /// </summary>
        enum SAIMGTYPE
        {
            SA_IMG_TYPE_BL_SENSOR           = 0x00000001,
            SA_IMG_TYPE_BL_COLLECTOR        = 0x00000004,
            SA_IMG_TYPE_APP_SENSOR          = 0x00000100,
            SA_IMG_TYPE_APP_PRODTESTSENSOR  = 0x00000200,
            SA_IMG_TYPE_APP_PRODTESTHOST    = 0x00000300,
            SA_IMG_TYPE_APP_COLLECTOR       = 0x00000400,
        };

        /// <summary>
        /// Stick codes. Each is both passed as the type argument to CwMBusHost.Open and compared
        /// with the value GetStickID returns. UNDEFINED is the 0 that the code treats as "no stick
        /// answered".
        /// </summary>
        enum WMBUSSTICK
        {
            IMSTSTICK       = 51,
            AMBERSTICKS     = 38,
            AMBERSTICK8465  = 39,
            AMBERSTICK8665  = 83,
            ADEUNISSTICK    = 128,
            UNDEFINED       = 0
        };

        enum MODBUS
        {
            MODBUSERROR     = -1,
            MODBUSOK        = 0
        };

        /// <summary>
        /// Field indices of a meter in the current layout. The same number is the field argument of
        /// CollectorActionGetMeterInfo and the last part of the INI key
        /// Meter_&lt;slot&gt;_ID_&lt;field&gt;; fields 6 and 7 only appear in the tree, never in
        /// the INI keys written here.
        /// </summary>
        enum METERDETAILS
        {
            OMSMANUFACTOR   = 0,
            OMSIDENTNUMBER  = 1,
            OMSVERSION      = 2,
            OMSTYPE         = 3,
            OMSKEY          = 4,
            OMSALIASNAME    = 5,
            OMSLASTREAD     = 6,
            OMSLASTREADAT   = 7
        };

        /// <summary>
        /// Field order of the older INI layout, where the alias sat at 3 and type and key at 4 and
        /// 5. ConvertoldINIVersiontoNew maps these to METERDETAILS; the counting methods use only
        /// index 0, which is the manufacturer in both layouts.
        /// </summary>
        enum METERDETAILSOLDINI
        {
            OMSMANUFACTOR   = 0,
            OMSIDENTNUMBER  = 1,
            OMSVERSION      = 2,
            OMSALIASNAME    = 3,
            OMSTYPE         = 4,
            OMSKEY          = 5,
            OMSLASTREAD     = 6,
            OMSLASTREADAT   = 7
        };

        #endregion


        #region SpecialIMSTDefines
        /// <summary>
        /// Values of iSniffer that OnCheckData acts on for stick telegrams from senders outside the
        /// meter slots: COUNT logs how many such packets the stick holds, DETAILS logs each one.
        /// Any other value, including 1 set by OnConfig, logs nothing.
        /// </summary>
        enum IMSTSNIFFER
        {
            IGNORE  = 0,
            COUNT   = 3,
            DETAILS = 5
        };

        #endregion SpecialIMSTDefines

        #region External Function Calls
        /// <summary>
        /// Callers pass a fresh 255-character string of spaces as the output buffer and trim
        /// trailing spaces and NUL characters afterwards. The return value is the number of
        /// characters copied; ConvertoldINIVersiontoNew uses it to tell a missing or empty key.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileStringW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, string lpReturnString, int nSize, string lpFilename);
        /// <summary>
        /// Writing an empty string keeps the key with an empty value; RemoveMeters relies on this
        /// to blank a slot, which the slot tests then read as free.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "WritePrivateProfileStringW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFilename);

        /// <summary>
        /// Fills a StringBuilder with a shell folder path; here it is called with
        /// Environment.SpecialFolder.ApplicationData cast to int as the folder number.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner, [Out] StringBuilder lpszPath, int nFolder, bool fCreate);
        #endregion External Function Calls



        /// <summary>
        /// The order matters. ParseCommandline sets iInstance before MainWindowStartupInit builds
        /// the INI section name. The culture is switched after the INI is read, because the
        /// language comes from it, but before InitializeComponent, so that the XAML and the
        /// resource strings load in that culture.
        /// </summary>
        public MainWindow()
        {
           
            //Begin commandline parse
            ParseCommandline();
            //End commandline parse
            

            //Beginning of Construktor
            MainWindowStartupInit();

            //Begin selection of different language if selected in ini-file
            if (LanguageFromINI == "de")
            {
                // This only affects the UI thread. Background threads started later keep their
                // default culture.
                String firstLanguage = "de-DE";
                System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo(firstLanguage);
                System.Threading.Thread.CurrentThread.CurrentCulture = ci;
                System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
            }
            
          
            //End selection of different language if selected in ini-file

            InitializeComponent();

            // OnAppExit saves the settings and closes any open device when the application shuts
            // down.
            Application.Current.Exit += new ExitEventHandler(OnAppExit);

            // initialize dispatcher timer
            MydispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            MydispatcherTimer.Tick += new EventHandler(MydispatcherTimer_Tick);
            // One tick per second. ReadingUpdateInSec and UpdateTick therefore count seconds, and
            // the firmware progress grows by 2 per second.
            MydispatcherTimer.Interval = new TimeSpan(0, 0, 1);
            MydispatcherTimer.Start();

            // The thread posts ival to SetMyProgress through the dispatcher every iSleeper
            // milliseconds for 100001 rounds, about 2.8 hours at 100 ms. IsBackground keeps it
            // from holding the process open at exit.
            newThread = new System.Threading.Thread(new ThreadStart(MydispatcherTimer_Tick2));
            newThread.IsBackground = true;
            newThread.Start();

            // generate Data List
            MyCollection = new ObservableCollection<DataPackage>();

            // Bind the new data collection to the UI.
            this.DataItems.ItemsSource = MyCollection;

            // init dialog
            iNumPackets = 0;
            iActiveMeters = 0;
            _MyECHost = null;
            _MywMBusStick = null;

            // Puts the buttons and menus into their disconnected state;
            // UpdateCollectorandMeterDeviceTree enables them after a connect.
            InitDialog();
            UpdateWindowTitle(0);
            UpdateAutoConnectButton();
            //End of Construktor
        }

        /// <summary>
        /// Builds the title from the resource title, an instance tag " [n]" when iInstance is above
        /// 0, the COM port when connected, and the build number. Instance 2 connected on port 5
        /// with build 456 gives "&lt;title&gt; [2] [COM5] [Build: 456]".
        /// </summary>
        public void UpdateWindowTitle(uint ComPort)
        {
            if (m_bConnected == false)
            {
	            Application.Current.MainWindow.Title = ECCollectorWin.Properties.Resources.ACTION_TITLE + (0 < iInstance ? " [" + iInstance.ToString() + "]" : "") + " [Build: " + GetProductBuild() + "]";
            }
            else
            {
		        Application.Current.MainWindow.Title = ECCollectorWin.Properties.Resources.ACTION_TITLE + (0 < iInstance ? " [" + iInstance.ToString() + "]" : "") + " [COM" + ComPort.ToString() + "] [Build: " + GetProductBuild() + "]";
            }
        }

        /// <summary>
        /// One button and one menu item serve both connect and disconnect; their texts follow
        /// m_bConnected, which must already be updated when this is called.
        /// </summary>
        public void UpdateAutoConnectButton()
        {
            if (m_bConnected == false)
            {
                AutoConnect.Content = ECCollectorWin.Properties.Resources.BUTTON_AUTOCONNECT;
                AutoConnectMenu.Header = ECCollectorWin.Properties.Resources.MENU_AUTOCONNECT;
                AutoConnect.ToolTip = ECCollectorWin.Properties.Resources.TOOLTIP_AUTOCONNECT;
            }
            else
            {
                AutoConnect.Content = ECCollectorWin.Properties.Resources.BUTTON_DISCONNECT;
                AutoConnectMenu.Header = ECCollectorWin.Properties.Resources.MENU_DISCONNECT;
                AutoConnect.ToolTip = ECCollectorWin.Properties.Resources.TOOLTIP_DISCONNECT;
            }
        }

        /// <summary>
        /// Two modes. While a firmware worker has started, each tick either advances the bar or,
        /// once the worker has finished, starts the second stage. Otherwise the bar shows the time
        /// left until the next read and the read countdown runs.
        /// </summary>
        void MydispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (iWorkerThreadStarted > 0)
            {
                if (iWorkerThreadRunning > 0)
                {
                    // The ProgressBar keeps Value within its Minimum and Maximum, so a long update
                    // leaves the bar full rather than overflowing it.
                    iFWUpdateProgress += 2;
                    MyProgress.Value = iFWUpdateProgress;
                }
                else
                {
                    // Cleared before the call so that later ticks take the idle branch and
                    // DoFWUpdatePart2 runs only once per update.
                    iWorkerThreadStarted = 0;
                    DoFWUpdatePart2();
                }
            }
            else
            {
                // Update Read Progress bar during idle time
                if (ReadingUpdateInSec > 0)
                {
                    // The bar falls as the next read approaches. With ReadingUpdateInSec 60 and
                    // UpdateTick 45, it shows 100 - (15*100/60) = 75; at UpdateTick 1 it shows 100
                    // - 98 = 2. The division by zero is avoided by the test above.
                    MyProgress.Value = 100 - (((ReadingUpdateInSec - UpdateTick) * 100) / ReadingUpdateInSec);
                }

                // This body runs exactly once per tick.
                do
                {
                    // The first read therefore happens UpdateTick seconds after start-up, not at
                    // once. The counter is reloaded to the full period right after each read.
                    UpdateTick--;
                    if (UpdateTick == 0)
                    {
                        UpdateTick = ReadingUpdateInSec;
                        OnCheckData(null, null);
                    }

                    // One-shot flag, so the command-line connect runs only on the first tick after
                    // start.
                    if (bAutoConnect == true)
                    {
                        bAutoConnect = false;
                        OnAutoConnect(null, null);
                    }

                } while (false);
            } // if workerthread





            // Makes WPF re-query CanExecute on its commands once per second, so command-bound
            // controls follow the connection state.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Delegate type used to marshal a progress value onto the UI thread through
        /// Dispatcher.BeginInvoke.
        /// </summary>
        private delegate void UpdateMyProgress(int ivalue);
        void SetMyProgress(int ivalue)
        {
        }

        /// <summary>
        /// Posts SetMyProgress(1) to the UI dispatcher without waiting. BeginInvoke is required
        /// because WPF elements may only be touched from the thread that owns them.
        /// </summary>
        void RunsOnWorkerThread()
        {
            UpdateMyProgress updateProgress = new UpdateMyProgress(SetMyProgress);
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, updateProgress, 1);
        }

        /// <summary>
        /// The loop posts without waiting for the UI thread, so slow UI work can let posts queue up
        /// in the dispatcher.
        /// </summary>
        void MydispatcherTimer_Tick2()
        {
            int i = 0;
            UpdateMyProgress updateProgress = new UpdateMyProgress(SetMyProgress);
            do 
            {
                ival++;
                // Keeps the posted value within 0..99.
                ival = ival % 100;
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, updateProgress, ival);
                System.Threading.Thread.Sleep(iSleeper);
            } while (i++ < 100000);
        }

        /// <summary>
        /// Returns "major.minor" of the executing assembly, for example "2.3" for version
        /// 2.3.0.456. With two or fewer components it returns "1.0".
        /// </summary>
        public static String GetProductVersion()
        {
            String FullVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            String[] SplitVersion = FullVersion.Split('.');
            if (SplitVersion.Length <= 2)
            {
                return "1.0";
            }
            return SplitVersion[0] + "." + SplitVersion[1];
        }

        /// <summary>
        /// Returns the last component of the assembly version, for example "456" for 2.3.0.456.
        /// This text is shown in the title, and OnConnectWithDetails uses it as a fallback
        /// comparison value.
        /// </summary>
        public static String GetProductBuild()
        {
            String FullVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            String[] SplitVersion = FullVersion.Split('.');
            return SplitVersion[SplitVersion.Length - 1];
        }
        
        #region Commandline parse
        /// <summary>
        /// GetCommandLineArgs includes the program path as its first element. Both tests are
        /// case-sensitive substring matches, so an argument only has to contain the keyword
        /// somewhere.
        /// </summary>
        private void ParseCommandline()
        {
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                if (arg.Contains("AUTOCONNECT"))
                {
                    bAutoConnect = true;
                }

                if (arg.Contains("INSTANCE="))
                {
                    try
                    {
                        // Only the one character after "INSTANCE=" is read, so INSTANCE=12 gives
                        // 1. A non-digit, or nothing after the '=', throws, and the catch falls
                        // back to 0.
                        iInstance = Convert.ToInt16(arg.Substring("INSTANCE=".Length, 1));
			            // The instance suffix is appended to the stick meter section here; the
			            // ECCam section name gets its suffix where it is built.
			            IMSTINIAPPNAMEV2 += iInstance > 0 ? "_I" + iInstance.ToString() : "";
                    }
                    catch 
                    {
                        iInstance = 0;
                    }
                }
            }
        }
        #endregion



        #region MainWindow.cs
        /// <summary>
        /// Sets the controls to their disconnected state: update hidden, meter actions disabled,
        /// only connect enabled. The menu items stay visible but are greyed.
        /// </summary>
        private void InitDialog()
        {

            UpdateFW.IsEnabled = false;
            UpdateFW.Visibility = Visibility.Hidden;
            
            AddMeterButton.IsEnabled = false;

            DeleteMetersMenu.IsEnabled = false;
            AutoConnect.IsEnabled = true;
            CheckDataButton.IsEnabled = false;

            AddMeterMenu.IsEnabled = false;
            AddMeterMenu.Visibility = Visibility.Visible;
            ConfigMenu.IsEnabled = false;
            ConfigMenu.Visibility = Visibility.Visible;
            RefreshMetersMenu.IsEnabled = false;
            RefreshMetersMenu.Visibility = Visibility.Visible;


            BrushConverter converter = new BrushConverter();
            // Gray marks the disabled menu items; UpdateCollectorandMeterDeviceTree switches them
            // to Black when it enables them.
            Brush MyBrush = (Brush)converter.ConvertFromString("Gray");

            DeleteMetersMenu.Foreground = AddMeterMenu.Foreground = ConfigMenu.Foreground = RefreshMetersMenu.Foreground = MyBrush;

        }

        /// <summary>
        /// Loads the user settings from "&lt;AppData&gt;\PELLELIO\ECCollectorWin.ini", section
        /// "ECCam" or "ECCam_I&lt;n&gt;". It runs in the constructor and again after each
        /// disconnect, so edits to the file take effect on the next connect.
        /// </summary>
        private void MainWindowStartupInit()
        {

            // 260 characters is the Win32 MAX_PATH length that the shell call expects as room for
            // its result.
            StringBuilder path = new StringBuilder(260);
            SHGetSpecialFolderPath(IntPtr.Zero, path, (int)Environment.SpecialFolder.ApplicationData, false);
            String InifilePath = path + "\\PELLELIO";
            if (!Directory.Exists(InifilePath))
            {
                // Creates the settings folder on first start. The profile functions do not create
                // missing folders themselves.
                DirectoryInfo di = Directory.CreateDirectory(InifilePath);
            }

            string AppName = "ECCam";
            if (0 < iInstance)
            {
                AppName += "_I" + iInstance.ToString();
            }

            // Mixing '/' with '\' works because the Win32 file functions accept both separators.
            IniName = (InifilePath + "/ECCollectorWin.ini");

            
             
            string Result = new string(' ', 255);
            
            GetPrivateProfileString(AppName, "XMLLogFolder", "", Result, 255, IniName);
            XMLLogFolder = Result.TrimEnd(' ', '\0');

            Result = new string(' ', 255);
            string LogResult;
            GetPrivateProfileString(AppName, "Log2XML", "", Result, 255, IniName);
            LogResult = Result.TrimEnd(' ', '\0');
            // Only "1" turns logging on. Any other value, including a missing key, leaves iLog2XML
            // as it was.
            if (LogResult == "1")
            {
                iLog2XML = 1;
            }

            Result = new string(' ', 255);
            string OMSInstResult;
            GetPrivateProfileString(AppName, "OMSInst", "", Result, 255, IniName);
            OMSInstResult = Result.TrimEnd(' ', '\0');
            // As with Log2XML, only "1" sets the flag, and other values leave it unchanged.
            if (OMSInstResult == "1")
            {
                bAutoInstall = true;
            }

            Result = new string(' ', 255);
            string LanguageFromINIResult;
            GetPrivateProfileString(AppName, "Language", "", Result, 255, IniName);
            LanguageFromINIResult = Result.TrimEnd(' ', '\0');
            if (LanguageFromINIResult == "de")
            {
                LanguageFromINI = "de";
            }
            
            
            
            // The values below are parsed in order inside one try. A missing key returns its "0"
            // or "60" default and parses fine, but a key that is present with an empty or bad
            // value throws and skips every later key. For example, an empty Sniffer value keeps
            // the default geometry and read interval.
            try
            {
                Result = new string(' ', 255);
                GetPrivateProfileString(AppName, "RFisT2", "0", Result, 255, IniName);
                string StringRFisT2 = Result.TrimEnd(' ', '\0');
                // Any stored integer above 0 selects T2; "0" selects S2.
                bRFisT2 = (int.Parse(StringRFisT2) > 0);

                Result = new string(' ', 255);
                string StringSniff = "0";
                GetPrivateProfileString(AppName, "Sniffer", "0", Result, 255, IniName);
                StringSniff = Result.TrimEnd(' ', '\0');
                iSniffer = int.Parse(StringSniff);

                Result = new string(' ', 255);
                GetPrivateProfileString(AppName, "Top", "0", Result, 255, IniName);
                Result = Result.TrimEnd(' ', '\0');
                // The window geometry is parsed with the thread's current culture, and
                // SaveSettingsToINIFile writes it back with ToString in the culture active at
                // exit.
                double top = double.Parse(Result);

                Result = new string(' ', 255);
                GetPrivateProfileString(AppName, "Left", "0", Result, 255, IniName);
                Result = Result.TrimEnd(' ', '\0');
                double left = double.Parse(Result);

                Result = new string(' ', 255);
                GetPrivateProfileString(AppName, "Width", "0", Result, 255, IniName);
                Result = Result.TrimEnd(' ', '\0');
                double width = double.Parse(Result);

                Result = new string(' ', 255);
                GetPrivateProfileString(AppName, "Height", "0", Result, 255, IniName);
                Result = Result.TrimEnd(' ', '\0');
                double height = double.Parse(Result);

                // A stored position of 0,0, which is also what a fresh file yields, keeps the
                // position from the XAML.
                if (top + left > 0)
                {
                    if (width == 0)
                    {
                        // A missing width or height falls back to 850 by 700 for the clamping
                        // below.
                        width = 850;
                    }

                    if (height == 0)
                    {
                        height = 700;
                    }

                    // Keeps the window on the virtual screen. With a 1920-pixel virtual width, a
                    // width of 850 and a stored left of 1500, Left becomes min(1070, 1500) = 1070;
                    // a negative stored value is raised to the border width first.
                    Left = Math.Min(SystemParameters.VirtualScreenWidth - width, Math.Max(SystemParameters.BorderWidth, left));
                    Top = Math.Min(SystemParameters.VirtualScreenHeight - height, Math.Max(SystemParameters.BorderWidth, top));

                    // Sizes of 100 or less in width, or 200 or less in height, are not applied,
                    // and the XAML size stays.
                    if (width > 100)
                    {
                        Width = width;
                    }

                    if (height > 200)
                    {
                        Height = height;
                    }
                }

                Result = new string(' ', 255);
                GetPrivateProfileString(AppName, "ReadingUpdateInSec", "60", Result, 255, IniName);
                Result = Result.TrimEnd(' ', '\0');
                // The read interval is clamped to 3..120 seconds, so 1 becomes 3 and 600 becomes
                // 120; a missing key gives 60.
                ReadingUpdateInSec = Math.Max(3, Math.Min(120, int.Parse(Result)));

            }
            catch
            {
                //Ini File empty.....go with defaults
            }

            // This restarts the read countdown at its full length. It runs even when the try block
            // failed, and then uses the interval that was already set.
            UpdateTick = ReadingUpdateInSec;

        }

        /// <summary>
        /// Milliseconds between posts in MydispatcherTimer_Tick2.
        /// </summary>
        int iSleeper = 100;
        /// <summary>
        /// Seconds between automatic OnCheckData calls. MainWindowStartupInit limits it to 3..120,
        /// and MydispatcherTimer_Tick divides by it only after testing that it is above 0.
        /// </summary>
        int ReadingUpdateInSec = 60;
        /// <summary>
        /// Seconds left until the next automatic read; counted down once per timer tick.
        /// </summary>
        int UpdateTick = 60;


        /// <summary>
        /// Runs on WorkerThread. It flashes FWBinFile through the collector, which blocks for the
        /// length of the update, then waits another 20 seconds before it reports completion to the
        /// timer through iWorkerThreadRunning.
        /// </summary>
        void MyWorkerThread()
        {
            int k = 0;

            // Running is raised before Started. If Started were raised first, a timer tick in
            // between would see Started without Running and start the second stage at once.
            iWorkerThreadRunning++;
            iWorkerThreadStarted++;
            iFWUpdateProgress = 0;

            // Uses whichever image DoFWUpdate stored in FWBinFile just before starting this
            // thread.
            _MyECHost.FWUpdate(FWBinFile, 1024);

            // Twenty one-second sleeps, so the timer keeps advancing the bar for another 20
            // seconds after the update call returns.
            for (k = 0; k < 20; k++)
            {
                System.Threading.Thread.Sleep(1000);
            }

            iWorkerThreadRunning = 0;
        }


        /// <summary>
        /// Stage one of a collector firmware update. It picks the T2 or S2 image next to the
        /// program, starts MyWorkerThread and resets the window; DoFWUpdatePart2 is started later
        /// by the timer. Nothing happens, not even a log entry, when no collector is open.
        /// </summary>
        void DoFWUpdate(bool bT2)
        {
            // CodeBase is a file: URI; the directory part keeps a "file:\" prefix, which the
            // Replace calls below strip to leave a plain path.
            string AssemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
            
            if (bT2)
            {
                // The image path is relative to the program folder: "<program
                // dir>\..\Data\SAEFM\Collector\collectorT2.bin".
                FWBinFile = (AssemblyLocation + "\\..\\Data\\SAEFM\\Collector\\collectorT2.bin").Replace("file:\\", "");
            }
            else
            {
                FWBinFile = (AssemblyLocation + "\\..\\Data\\SAEFM\\Collector\\collectorS2.bin").Replace("file:\\", "");
            }


            if (null != _MyECHost)
            {
                // The wait cursor stays during the whole update. DoFWUpdatePart2 clears it in its
                // finally block, and the branch for a missing image clears it at once.
                Mouse.OverrideCursor = Cursors.Wait;

                if (File.Exists(FWBinFile))
                {
                    NewDataPackage((bT2 ? ECCollectorWin.Properties.Resources.ACTION_UPDATEFIRMWARET2 : ECCollectorWin.Properties.Resources.ACTION_UPDATEFIRMWARES2), ECCollectorWin.Properties.Resources.ACTION_WAIT, "");

                    // use Thread for FW Update
                    WorkerThread = new Thread(MyWorkerThread);
                    WorkerThread.IsBackground = true;
                    WorkerThread.Start();

                    // Spins until the worker thread is alive or has already ended. The second stage
                    // is started later by the timer tick, not from here.
                    do 
                    {
                    } while (!WorkerThread.IsAlive && !WorkerThread.Join(0));

                    // InitDialog re-enables AutoConnect, so it is disabled again right after,
                    // which keeps the connect button unusable while the worker runs. The trees are
                    // emptied because their content belongs to the firmware being replaced.
                    InitDialog();

                    UpdateFW.Visibility = Visibility.Visible;
                    AutoConnect.IsEnabled = false;
                    RemoveAllCollectorItems();
                    RemoveAllMeterItems();

                }
                else
                {
                    NewDataPackage((bT2 ? ECCollectorWin.Properties.Resources.ACTION_UPDATEFIRMWARET2 : ECCollectorWin.Properties.Resources.ACTION_UPDATEFIRMWARES2), ECCollectorWin.Properties.Resources.ACTION_BINNOTFOUND, "");
                    Mouse.OverrideCursor = null;
                }
            }
        }

        /// <summary>
        /// Stage two of the update, run from a timer tick on the UI thread. It reconnects, then
        /// flashes the bootloader image when that file holds a newer version than the device, and
        /// reconnects again. The Thread.Sleep calls block the window during each 5-second wait.
        /// </summary>
        void DoFWUpdatePart2()
        {
            int iRetry;

            try
            {
                NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_UPDATEFIRMWARE, ECCollectorWin.Properties.Resources.ACTION_DONE, "");
                
                /////////////////////////////////////////////////////////////////////////////////////////////////////

                _MyECHost.Close();
                // m_bConnected is still true here. So the first OnAutoConnect call in the loop
                // takes its disconnect branch (which also calls InitDialog) and leaves _MyECHost
                // null, and the loop goes round again to do the actual scan. Of the three
                // attempts, at most two therefore try to connect.
                _MyECHost = null;

                iRetry = 0;
                do
                {
                    System.Threading.Thread.Sleep(5000);
                    OnAutoConnect(null, null);
                    iRetry++;
                } while ((3 > iRetry) && (null == _MyECHost));



                /////////////////////////////////////////////////////////////////////////////////////////////////////

                int BLVerOld = 0;
                int BLBuildOld = 0;
                int BLVerNew = 0;
                int BLBuildNew = 0;
                // The bootloader step runs only when a reconnect succeeded and the device reports
                // a bootloader version; otherwise the method ends after the first reconnect
                // attempts.
                if ((null != _MyECHost) && (0 != _MyECHost.GetBLSoftwareVersion(ref BLVerOld, ref BLBuildOld)))
                {
                    NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_BOOTLOADERVERSION, " " + BLVerOld + ".0 " + ECCollectorWin.Properties.Resources.ACTION_BUILD + " " + BLBuildOld, "");

                    string AssemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
                    // The bootloader image lives in "<program
                    // dir>\..\Data\SAEFM\BLCollector\BLCollector.bin".
                    FWBinFile = (AssemblyLocation + "\\..\\Data\\SAEFM\\BLCollector\\BLCollector.bin").Replace("file:\\", "");
                    _MyECHost.GetBLSoftwareVersion(FWBinFile, 4, ref BLVerNew, ref BLBuildNew);
                    // Both the version and the build must be higher. Old 1/20 and new 2/25 leads
                    // to flashing; new 2/15 does not.
                    if ((BLVerNew > BLVerOld) && (BLBuildNew > BLBuildOld))
                    {
                        NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_BLFIRMWARE, ECCollectorWin.Properties.Resources.ACTION_WAIT, "");
                        // Unlike stage one, this update runs synchronously on the UI thread.
                        _MyECHost.FWUpdate(FWBinFile, 4);
                        NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_BLFIRMWARE, ECCollectorWin.Properties.Resources.ACTION_DONE, "");
                    }


                    // The same close-and-reconnect pattern as above, with m_bConnected again true
                    // after the successful connect, so the first attempt disconnects and a later
                    // one connects.
                    InitDialog();
                    _MyECHost.Close();
                    _MyECHost = null;

                    iRetry = 0;
                    do
                    {
                        System.Threading.Thread.Sleep(5000);
                        OnAutoConnect(null, null);
                        iRetry++;
                    } while ((3 > iRetry) && (null == _MyECHost));
                }
            }
            finally
            {
                // The cursor is restored even if a device call throws; the exception itself still
                // propagates to the timer tick.
                Mouse.OverrideCursor = null;
            }

        }

        /// <summary>
        /// Reads the firmware type again before updating. 0 means T2, as in OnConnectWithDetails,
        /// so the image for the device's current mode is flashed.
        /// </summary>
        private void OnFWUpdate(object sender, RoutedEventArgs e)
        {
            if (null != _MyECHost)
            {
                bRFisT2 = (0 == _MyECHost.GetSAFirmwareType());
                DoFWUpdate(bRFisT2);
            }
        }

        /// <summary>
        /// Recomputes each log entry's width with the same formula as NewDataPackage. Removing and
        /// reinserting each element at its own index makes the collection raise change events, so
        /// the bound list redraws it.
        /// </summary>
        private void OnSizeChange(object sender, SizeChangedEventArgs e)
        {

            if (MyCollection.Count > 0)
            {
                for (int i = 0; i < MyCollection.Count; i++ )
                {
                    DataPackage MyData = MyCollection.ElementAt(i);
                    MyData.Width = (int)(Width - AutoConnect.ActualWidth - 50);
                    MyCollection.RemoveAt(i);
                    MyCollection.Insert(i, MyData);
                }
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
        }

        /// <summary>
        /// Writes the Tag of each collector tree entry, one per line, to the isolated-storage file
        /// "myFile" of this assembly, replacing any earlier content. AddCollectorItems sets each
        /// Tag to the displayed text; an entry without a string Tag produces an empty line.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            System.IO.IsolatedStorage.IsolatedStorageFile f =
                System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForAssembly();

            using (System.IO.IsolatedStorage.IsolatedStorageFileStream fs =
                new System.IO.IsolatedStorage.IsolatedStorageFileStream(
                        "myFile", System.IO.FileMode.Create, f))
            {

                using (StreamWriter sw = new StreamWriter(fs))
                {
                    foreach (TreeViewItem item in this.CollectorItem.Items)
                        sw.WriteLine(item.Tag as string);
                }
            }
        }


        /// <summary>
        /// Stores the connection and user settings under "ECCam" or "ECCam_I&lt;n&gt;". The stick
        /// flags are stored as resource texts or as empty strings, which OnAutoConnect compares
        /// when it reads them back.
        /// </summary>
        private void SaveSettingsToINIFile()
        {
            string AppName = "ECCam";
            if (0 < iInstance)
            {
                AppName += "_I" + iInstance.ToString();
            }


            // Prepending "" turns the numbers into strings; the port is stored without its "COM"
            // prefix, so port 5 is stored as "5".
            WritePrivateProfileString(AppName, "COM", "" + m_ComPort, IniName);
            WritePrivateProfileString(AppName, "BAUDRATE", "" + m_BaudRate, IniName);
            WritePrivateProfileString(AppName, IMSTINIAPPNAME, bUseIMST ? ECCollectorWin.Properties.Resources.TEXT_IMSTDEVICE : "", IniName);
            WritePrivateProfileString(AppName, "AMBER", bUseAMBER ? ECCollectorWin.Properties.Resources.TEXT_AMBERDEVICE : "", IniName);
            WritePrivateProfileString(AppName, "ADEUNIS", bUseADEUNIS ? ECCollectorWin.Properties.Resources.TEXT_ADEUNISDEVICE : "", IniName);
            WritePrivateProfileString(AppName, "Log2XML", (0 < iLog2XML ? "1" : "0"), IniName);
            WritePrivateProfileString(AppName, "OMSInst", (bAutoInstall ? "1" : "0"), IniName);
            WritePrivateProfileString(AppName, "XMLLogFolder", XMLLogFolder, IniName);

            // These use the current culture, the same culture that MainWindowStartupInit uses with
            // double.Parse when it reads them back.
            string sTop = Top.ToString();
            string sLeft = Left.ToString();
            string sWidth = Width.ToString();
            string sHeight = Height.ToString();

            WritePrivateProfileString(AppName, "Top", sTop, IniName);
            WritePrivateProfileString(AppName, "Left", sLeft, IniName);
            WritePrivateProfileString(AppName, "Width", sWidth, IniName);
            WritePrivateProfileString(AppName, "Height", sHeight, IniName);
            WritePrivateProfileString(AppName, "Sniffer", iSniffer.ToString(), IniName);
            WritePrivateProfileString(AppName, "RFisT2", (bRFisT2 ? "1" : "0"), IniName);
        }

        /// <summary>
        /// Runs when the application shuts down. The timer is stopped first so that no tick starts
        /// OnCheckData while the devices are being closed.
        /// </summary>
        private void OnAppExit(object sender, ExitEventArgs e)
        {
            // Store User Settings

            MydispatcherTimer.Stop();
            SaveSettingsToINIFile();

            if (null != _MyECHost)
            {
                _MyECHost.Close();
            }
            if (null != _MywMBusStick)
            {
                _MywMBusStick.Close();
            }
        }

        private void Device_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Lazy folder tree: on the first expansion it replaces the placeholder child with one
        /// entry per subfolder of the path in Tag. Each subfolder gets its own placeholder and
        /// handler. Errors from the directory listing are swallowed and leave the item empty.
        /// </summary>
        private void folder_Expanded(object sender, RoutedEventArgs e)
        {
            TreeViewItem item = (TreeViewItem)sender;
            if (item.Items.Count == 1 && item.Items[0] == dummyNode)
            {
                item.Items.Clear();
                try
                {
                    foreach (string s in Directory.GetDirectories(item.Tag.ToString()))
                    {
                        TreeViewItem subitem = new TreeViewItem();
                        subitem.Header = s.Substring(s.LastIndexOf("\\") + 1);
                        subitem.Tag = s;
                        subitem.Items.Add(dummyNode);
                        subitem.Expanded += new RoutedEventHandler(folder_Expanded);
                        item.Items.Add(subitem);
                    }
                }
                catch { }
            }
        }

          
        /// <summary>
        /// Removes from the end, so the indices of the items not yet removed do not shift.
        /// </summary>
        private void RemoveAllCollectorItems()
        {
            for (int i = CollectorItem.Items.Count - 1; 0 <= i; i--)
            {
                CollectorItem.Items.RemoveAt(i);
            }
        }

        private void RemoveAllMeterItems()
        {
            for (int i = MeterItem.Items.Count - 1; 0 <= i; i--)
            {
                MeterItem.Items.RemoveAt(i);
            }
        }

        /// <summary>
        /// Header and Tag hold the same text; OnClosed later saves the Tag.
        /// </summary>
        private void AddCollectorItems(string X)
        {
            TreeViewItem newCollectorItem = new TreeViewItem();
            newCollectorItem.Header = X;
            newCollectorItem.Tag = X;
            this.CollectorItem.Items.Add(newCollectorItem);
        }

        private void AddMeterSubItems(TreeViewItem item, string X)
        {
            TreeViewItem newItem = new TreeViewItem();
            newItem.Header = X;
            newItem.Tag = X;
            item.Items.Add(newItem);
        }

        /// <summary>
        /// Removes only the first collector entry whose header equals the given text.
        /// </summary>
        private void RemoveFavorite(string folder)
        {
            for (int i = 0; i < CollectorItem.Items.Count; i++)
            {
                if ((CollectorItem.Items[i] as TreeViewItem).Header as string == folder)
                {
                    CollectorItem.Items.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Logs the refresh and rebuilds both trees from the open device or the INI file. The
        /// finally block restores the arrow cursor even if the rebuild throws.
        /// </summary>
        private void Refresh()
        {
            try
            {
                this.Cursor = Cursors.Wait;

                NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_REFRESHMETERLIST, ECCollectorWin.Properties.Resources.ACTION_OK, "");
                
                RemoveAllMeterItems();
                RemoveAllCollectorItems();
                UpdateCollectorandMeterDeviceTree();
            }
            finally
            {
                this.Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Also called directly with null arguments after every change to the log list, so the
        /// delete buttons and the count label follow the number of entries rather than the
        /// selection.
        /// </summary>
        private void DataBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //We're disabling delete if nothing in the list;
            if (MyCollection.Count == 0)
            {
                DeleteButton.IsEnabled = false;
                DeleteButton.Opacity = .5;
                RemoveAllButton.IsEnabled = false;
                RemoveAllButton.Opacity = .5;
            }
            else
            {
                DeleteButton.IsEnabled = true;
                DeleteButton.Opacity = 1;
                RemoveAllButton.IsEnabled = true;
                RemoveAllButton.Opacity = 1;
            }

            numItemsLabel.Content = MyCollection.Count;

        }

        private void refreshMenu_Click(object sender, RoutedEventArgs e)
        {
            Refresh();
        }


        private void exitMenu_Click(object sender, RoutedEventArgs e)
        {
            //We're closing the app...
            Close();
        }


        /// <summary>
        /// The number of stick slots and the bound for several read loops.
        /// </summary>
        const int MAXMETERS   = 10;
        const int METERDETAILSCOUNT = 5;

        /// <summary>
        /// The cap on the log list.
        /// </summary>
        const int MAXITEMSINCOLLECTION = 1000;

        /// <summary>
        /// Baud rate for stick connections. OnAutoConnect sets it to 19200 before it reads BAUDRATE
        /// from the INI, and the stick scan overwrites it with the rate that answered.
        /// </summary>
        uint m_BaudRate = 9600;

        /// <summary>
        /// Rates tried in ascending order when probing a port for a WMBUSSTICK.AMBERSTICKS stick.
        /// </summary>
        readonly uint[] BaudRates = 
        {
             9600,
            19200,
            38400,
            57600,
            115200
        };

        /*##############################DeleteAllMeter Button #####################################################*/
        private void OnDeleteMeters(object sender, RoutedEventArgs e)
        {
            //We're deleting the list of meters....
            for (int j = MeterItem.Items.Count - 1; 0 <= j; j--)
            {
                // Slot numbers equal tree positions, because UpdateCollectorandMeterDeviceTree
                // adds one entry per slot starting at 0.
                RemoveMeters((byte)j);
            }

            // The rebuild re-enables DeleteMetersMenu when a device is open; the next line
            // disables it again, so it stays off until the next rebuild.
            RemoveAllMeterItems();
            RemoveAllCollectorItems();
            UpdateCollectorandMeterDeviceTree();
            DeleteMetersMenu.IsEnabled = false;
        }

        /// <summary>
        /// Adds a log entry at the top of the list with a width fitted to the window, the time on a
        /// 24-hour clock plus the culture's AM/PM designator, and the given header, result and data
        /// texts.
        /// </summary>
        private void NewDataPackage(string H, string R, string D)
        {
            DataPackage MyData = new DataPackage();
            MyData.Width = (int)(Width - AutoConnect.ActualWidth - 50);
            MyData.Header = H;
            MyData.TimeStamp = String.Format("{0:HH:mm:ss tt}", DateTime.Now);
            MyData.Result = R;
            MyData.Data = D;

            // Inserting at index 0 keeps the newest entry first; OnDeleteButton therefore removes
            // the oldest one from the end.
            MyCollection.Insert(0, MyData);

            // After one insert the count is at most 1001, so the loop removes exactly the last
            // element, index 1000, and the list holds 1000 entries again.
            if (MyCollection.Count > MAXITEMSINCOLLECTION)
            {
                for (int i = MyCollection.Count; i > MAXITEMSINCOLLECTION; i--)
                {
                    MyCollection.RemoveAt(i-1);
                }
            }

            // Updates the delete buttons and the count label for the new number of entries.
            DataBox_SelectionChanged(null, null);
        }

        private void OnAddButton(object sender, RoutedEventArgs e)
        {
            // iNumPackets counts these manual entries; the pre-increment makes the first one
            // number 1.
            NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_SENDER + "" + (++iNumPackets), ECCollectorWin.Properties.Resources.ACTION_READING, ECCollectorWin.Properties.Resources.ACTION_DATA);
        }

        private void backButton_Click(object sender, RoutedEventArgs e)
        {
        }


        private void OnDeleteButton(object sender, RoutedEventArgs e)
        {
            if (MyCollection.Count > 0)
            {
                // The last element is the oldest entry, because new entries are inserted at index
                // 0.
                MyCollection.RemoveAt(MyCollection.Count - 1);
            }
            DataBox_SelectionChanged(null, null);
        }        

        private void OnRemoveAllButton(object sender, RoutedEventArgs e)
        {
            MyCollection.Clear();
            DataBox_SelectionChanged(null, null);
        }

        /// <summary>
        /// Toggles the connection. When connected it disconnects. Otherwise it tries the port and
        /// device type stored in the INI file, then scans every port for a collector, then for a
        /// stick. Any exception ends the attempt silently in the outer catch.
        /// </summary>
        void OnAutoConnect(object sender, RoutedEventArgs e)
        {
            if (false != m_bConnected)
            {
                try 
                {
                    // The disconnect branch logs the disconnect and empties the trees. It saves
                    // the settings while the current port, baud rate and stick flags are still
                    // set, then closes both devices and restores the disconnected window state.
                    NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_DISCONNECT, ECCollectorWin.Properties.Resources.ACTION_DISCONNECTDEVICE + m_ComPort, "");

                    RemoveAllCollectorItems();
                    RemoveAllMeterItems();

                    SaveSettingsToINIFile();

                    if (null != _MyECHost)
                    {
                        _MyECHost.Close();
                        _MyECHost = null;
                    }

                    if (null != _MywMBusStick)
                    {
                        _MywMBusStick.Close();
                        _MywMBusStick = null;
                    }

                    m_bConnected = false;

                    UpdateWindowTitle(0);
                    UpdateAutoConnectButton();

                    // Reloads the user settings from the INI file and restarts the read countdown.
                    MainWindowStartupInit();
                    InitDialog();
                }
                catch
                {
                }

                return;
            }

            try
            {
              uint uiCOM = 0;
              uint uiCOMCount = 0;

              // Port names as Windows reports them, such as "COM3". Their number is extracted
              // further down.
              String[] ArrayComPortsNames = SerialPort.GetPortNames();
              String DataPort = String.Empty;
              String PortName = String.Empty;
              String Value = String.Empty;
              String sResult = String.Empty;
    

              if (0 < ArrayComPortsNames.Length)
              {
                  uiCOMCount = (uint)(ArrayComPortsNames.Length);
              }

              string AppName = "ECCam";
              if (0 < iInstance)
              {
                  AppName += "_I" + iInstance.ToString();
              }

              // With no serial ports at all, it logs and stops before touching any open device.
              if (0 == uiCOMCount)
              {
                  NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_CONNECT,  ECCollectorWin.Properties.Resources.ACTION_NOCOMPORT + " ", "");
                  return;
              }

              if (null != _MyECHost)
              {
                  _MyECHost.Close();
                  _MyECHost = null;
              }

              if (null != _MywMBusStick)
              {
                  _MywMBusStick.Close();
                  _MywMBusStick = null;
              }

              m_ComPort = 0;
              // Default baud rate when the INI file has no BAUDRATE key.
              m_BaudRate = 19200;
              bUseIMST = false;
              bUseAMBER = false;
              bUseADEUNIS = false;

                  string Result = new string(' ', 255);
                  GetPrivateProfileString(AppName, "COM", "", Result, 255, IniName);
                  Result = Result.TrimEnd(' ', '\0');
                  Value = Result;
                  Result = new string(' ', 255);
                  GetPrivateProfileString(AppName, IMSTINIAPPNAME, "", Result, 255, IniName);
                  Result = Result.TrimEnd(' ', '\0');
                  sResult = Result;
                  // A stick flag is set only when the stored text equals the resource text that
                  // SaveSettingsToINIFile writes for it; an empty entry leaves it false.
                  if (sResult == ECCollectorWin.Properties.Resources.TEXT_IMSTDEVICE.ToString())
                  {
                      bUseIMST = true;
                  }

                  Result = new string(' ', 255);
                  GetPrivateProfileString(AppName, "AMBER", "", Result, 255, IniName);
                  Result = Result.TrimEnd(' ', '\0');
                  sResult = Result;
                  if (sResult == ECCollectorWin.Properties.Resources.TEXT_AMBERDEVICE.ToString())
                  {
                      bUseAMBER = true;
                  }

                  Result = new string(' ', 255);
                  GetPrivateProfileString(AppName, "ADEUNIS", "", Result, 255, IniName);
                  Result = Result.TrimEnd(' ', '\0');
                  sResult = Result;
                  if (sResult == ECCollectorWin.Properties.Resources.TEXT_ADEUNISDEVICE.ToString())
                  {
                      bUseADEUNIS = true;
                  }
              
                  Result = new string(' ', 255);
                  GetPrivateProfileString(AppName, "BAUDRATE", "", Result, 255, IniName);
                  Result = Result.TrimEnd(' ', '\0');
                  sResult = Result;
                  if (0 < sResult.Length)
                  {
                      // A non-numeric BAUDRATE throws here, and the outer catch ends the whole
                      // connect attempt without a log entry.
                      m_BaudRate = (uint)int.Parse(sResult);
                  }
              

              if (0 < Value.Length)
              {
                      // The stored port is only verified here and closed again;
                      // OnConnectWithDetails reopens it. Where the test fails, uiCOM becomes 0 and
                      // the full scan below runs instead.
                      uiCOM = (uint)(int.Parse(Value));

                      if (!(bUseIMST || bUseAMBER || bUseADEUNIS))
                      {
                          // instanciate a new ECHost
                          if (null != _MyECHost)
                          {
                              _MyECHost.Close();
                              _MyECHost = null;
                          }
                          _MyECHost = new ECHost.CECHost();

                          // A collector is accepted only if Open returns a positive value, the
                          // manufacturer identification equals SAIDENTIFIER and the application
                          // type is collector.
                          if ((0 < _MyECHost.Open(uiCOM, 0)) && (_MyECHost.SAIDENTIFIER == _MyECHost.GetManufacturerIdentification()) && _MyECHost.IsAppTypeCollector())
                          {
                              m_ComPort = uiCOM;
                          }
                          else
                          {
                              uiCOM = 0;
                          }
                          _MyECHost.Close();
                          _MyECHost = null;
                      }
                      else
                      {
                          // instanciate a new wMBus stick
                          if (null != _MywMBusStick)
                          {
                              _MywMBusStick.Close();
                              _MywMBusStick = null;
                          }
                          _MywMBusStick = new wMBusHost.CwMBusHost();

                          // When more than one flag is set, IMST wins over AMBER, and AMBER wins
                          // over ADEUNIS.
                          CurrentStick = (uint)(bUseIMST ? (int)WMBUSSTICK.IMSTSTICK : bUseAMBER ? (int)WMBUSSTICK.AMBERSTICKS : (int)WMBUSSTICK.ADEUNISSTICK);

                          // For the stored stick any non-zero ID is accepted; the scan below is
                          // stricter for the IMST and ADEUNIS types.
                          if ((0 < _MywMBusStick.Open(uiCOM, m_BaudRate, CurrentStick)) && ( 0 != _MywMBusStick.GetStickID() ) )
                          {
                              m_ComPort = uiCOM;
                          }
                          else
                          {
                              NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_CONNECT, "COM" + uiCOM + " " + ECCollectorWin.Properties.Resources.STATUS_COMBLOCKED, "");
                              uiCOM = 0;
                          }
                          _MywMBusStick.Close();
                          _MywMBusStick = null;
                      }
                      
              }

              // The scan runs when no port was stored or the stored port did not answer as
              // expected.
              if (0 == uiCOM)
              {
                  Mouse.OverrideCursor = Cursors.Wait;
                  bUseADEUNIS = bUseAMBER = bUseIMST = false;

                  for (int i = 0; i < ArrayComPortsNames.Length; i++)
                  {
                      PortName = (String)ArrayComPortsNames.GetValue(i);
                      DataPort = String.Empty;

                      // Keeps only the digits of the port name, so "COM12" gives "12". A name
                      // without digits makes int.Parse throw, which ends the attempt in the outer
                      // catch.
                      for (int j = 0; j < PortName.Length; j++)
                      {
                          if (Char.IsDigit(PortName[j]))
                          {
                              DataPort = DataPort + PortName[j];
                          }
                      }

                      uiCOM = (uint)(int.Parse(DataPort));

                      if (null != _MyECHost)
                      {
                          _MyECHost.Close();
                          _MyECHost = null;
                      }
                      _MyECHost = new ECHost.CECHost();


                      // The first port that passes the collector test stays open and the loop
                      // stops. A non-null _MyECHost afterwards means the stick scan is skipped.
                      if ((0 < _MyECHost.Open(uiCOM, 0)) && (_MyECHost.SAIDENTIFIER == _MyECHost.GetManufacturerIdentification()) && _MyECHost.IsAppTypeCollector())
                      {
                          m_ComPort = uiCOM;
                          bUseIMST = false;
                          break;
                      }

                      _MyECHost.Close();
                      _MyECHost = null;
                  }

                  /////////////////////////////////////////////////////////////////////////////////////////////////////////
                  if (null == _MyECHost)
                  {
                      for (int i = 0; i < ArrayComPortsNames.Length; i++)
                      {
                          PortName = (String)ArrayComPortsNames.GetValue(i);
                          DataPort = String.Empty;

                          for (int j = 0; j < PortName.Length; j++)
                          {
                              if (Char.IsDigit(PortName[j]))
                              {
                                  DataPort = DataPort + PortName[j];
                              }
                          }

                          uiCOM = (uint)(int.Parse(DataPort));

                          if (null != _MywMBusStick)
                          {
                              _MywMBusStick.Close();
                              _MywMBusStick = null;
                          }

                          for (int j = 0; j < BaudRates.Length; j++)
                          {
                              _MywMBusStick = new wMBusHost.CwMBusHost();
                              // For this type any non-zero stick ID counts as a match, and the
                              // matching baud rate is kept in m_BaudRate.
                              if (0 < _MywMBusStick.Open(uiCOM, BaudRates[j], (int)WMBUSSTICK.AMBERSTICKS))
                              {
                                  if (0 != _MywMBusStick.GetStickID())
                                  {
                                      m_ComPort = uiCOM;
                                      m_BaudRate = BaudRates[j];
                                      bUseAMBER = true;
                                      break;
                                  }
                              }
                              _MywMBusStick.Close();
                              _MywMBusStick = null;
                          }
                          if (0 != m_ComPort)
                              break;

                          // The IMST and ADEUNIS probes share this rate, so either match leaves
                          // m_BaudRate at 57600.
                          m_BaudRate = 57600;
                          _MywMBusStick = new wMBusHost.CwMBusHost();
                          // Here the returned stick ID must equal the requested type, not just be
                          // non-zero.
                          if (0 < _MywMBusStick.Open(uiCOM, m_BaudRate, (int)WMBUSSTICK.IMSTSTICK) && (((int)WMBUSSTICK.IMSTSTICK == _MywMBusStick.GetStickID())))
                          {
                              m_ComPort = uiCOM;
                              bUseIMST = true;
                              break;
                          }
                          _MywMBusStick.Close();
                          _MywMBusStick = null;

                          if (0 != m_ComPort)
                              break;

                          _MywMBusStick = new wMBusHost.CwMBusHost();
                          if (0 < _MywMBusStick.Open(uiCOM, m_BaudRate, (int)WMBUSSTICK.ADEUNISSTICK) && ((int)WMBUSSTICK.ADEUNISSTICK == _MywMBusStick.GetStickID()))
                          {
                              m_ComPort = uiCOM;
                              bUseADEUNIS = true;
                              break;
                          }

                          _MywMBusStick.Close();
                          _MywMBusStick = null;

                          if (0 != m_ComPort)
                              break;
                      }

                      // The stick is non-null here only when a probe matched, so old INI meter
                      // entries are converted to the current layout only after a successful scan,
                      // not when the stored port was used.
                      if (null != _MywMBusStick)
                      {
                          ConvertoldINIVersiontoNew();
                      }
                  }

                  Mouse.OverrideCursor = null;
              }
              /////////////////////////////////////////////////////////////////////////////////////////////////////////
              if (0 < m_ComPort)
              {
                  Mouse.OverrideCursor = Cursors.Wait;
                  OnConnectWithDetails(m_ComPort, (bUseIMST || bUseAMBER || bUseADEUNIS));
                  Mouse.OverrideCursor = null;
              }
              else
              {
                  // Reached when neither the stored port nor the scan found a device; the log
                  // shows how many ports were tried.
                  NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_CONNECT, ECCollectorWin.Properties.Resources.ACTION_NOECFOUND + " " + uiCOMCount + " " + ECCollectorWin.Properties.Resources.ACTION_SERIALPORTS, "");
              }
          }
          catch (Exception)
              { }
        }

        /// <summary>
        /// Opens the device on the given port for real use, logs its identity and versions, and
        /// builds the trees. The collector path also decides whether to show the firmware update
        /// button. Exceptions are swallowed, so a failure partway through leaves whatever state was
        /// set before it.
        /// </summary>
        void OnConnectWithDetails(uint ComPort, bool bStick)
        {
            if (0 == ComPort)
            {
                return;
            }

            try
            {
              RemoveAllCollectorItems();
              RemoveAllMeterItems();
              
              if (false == bStick)
              {
                  if (null != _MyECHost)
                  {
                      _MyECHost.Close();
                      _MyECHost = null;
                  }
                  _MyECHost = new ECHost.CECHost();

                  // The same three-part identity check as in OnAutoConnect. When it fails, nothing
                  // is logged and the window stays disconnected.
                  if ((0 < _MyECHost.Open(ComPort, 0)) && (_MyECHost.SAIDENTIFIER == _MyECHost.GetManufacturerIdentification()) && _MyECHost.IsAppTypeCollector())
                  {
                      NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_CONNECT, ECCollectorWin.Properties.Resources.ACTION_ECCOLLECTOR + " " + ComPort, "");

                      // The title and the connect button are updated right after this flag
                      // changes, because both read it.
                      m_bConnected = true;
                      UpdateWindowTitle(ComPort);
                      UpdateAutoConnectButton();

                      int m_versionMajor = 0;
                      int m_versionMinor = 0;
                      int m_versionBuild = 0;
                      int m_versionBuildOther = 0;
                      int m_versionBuildCollector = 0;
                      string sData = "";

                      _MyECHost.GetSoftwareVersion(ref m_versionMajor, ref m_versionMinor, ref m_versionBuild);

                      string AssemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
                      // This local shadows the FWBinFile field. The T2 image is read here whatever
                      // mode the device runs in.
                      string FWBinFile = (AssemblyLocation + "\\..\\Data\\SAEFM\\Collector\\collectorT2.bin").Replace("file:\\", "");
                      if (File.Exists(FWBinFile))
                      {
                          // The 1024 argument matches the one used when flashing; when the file is
                          // missing, m_versionBuildOther stays 0.
                          _MyECHost.GetFileFWVersion(FWBinFile, 1024, ref m_versionBuildOther);
                      }


                      try
                      {
                          // The device build is compared with the file's build, or with the
                          // application build when no file build was read. Device build 310
                          // against file build 320 shows the update button; 320 or more hides it.
                          // If the application build is not a number, FormatException shows the
                          // button.
                          if (0 == m_versionBuildOther)
                          {
                              m_versionBuildCollector = Convert.ToInt32(GetProductBuild());
                          }
                          else
                          {
                              m_versionBuildCollector = m_versionBuildOther;
                          }

                          if (m_versionBuild >= m_versionBuildCollector)
                          {
                              UpdateFW.Visibility = Visibility.Hidden;
                          }
                          else
                          {
                              UpdateFW.Visibility = Visibility.Visible;
                              UpdateFW.IsEnabled = true;
                          }
                      }
                      catch (FormatException)
                      {
                          UpdateFW.Visibility = Visibility.Visible;
                          UpdateFW.IsEnabled = true;
                      }

                      // Version lines are logged only when there was a build to compare against.
                      // MySWVersion is set here as "major.minor.build" for the XML logs.
                      if (0 < m_versionBuildCollector)
                      {
                          sData = GetProductVersion();
                          NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_TITLE, sData + " " + ECCollectorWin.Properties.Resources.ACTION_BUILD + " " + m_versionBuildCollector, "");
                          NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_GETFIRMWAREVERSION, " " + m_versionMajor + "." + m_versionMinor + " " + ECCollectorWin.Properties.Resources.ACTION_BUILD + " " + m_versionBuild, "");
                          MySWVersion = "" + m_versionMajor + "." + m_versionMinor + "." + m_versionBuild;
                      }

                      int m_BLVersionMajor = 0;
                      // m_versionBuild is reused as the output for the bootloader build, so the
                      // firmware build read above is no longer held after this call.
                      if (0 != _MyECHost.GetBLSoftwareVersion(ref m_BLVersionMajor, ref m_versionBuild))
                      {
                          NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_BOOTLOADERVERSION, " " + m_BLVersionMajor + ".0 " + ECCollectorWin.Properties.Resources.ACTION_BUILD + " " + m_versionBuild, "");
                      }

                      // Identity lines are logged only when the device reports a serial ID above
                      // 0. "{0:X08}" pads to eight hex digits, so 0x1A2B shows as 0x00001A2B.
                      long iTemp = _MyECHost.GetSerialID();
                      if (0 < iTemp)
                      {
                          string sData1 = "";
                          _MyECHost.GetSerialNumber(ref sData1, 0x1, 0, 0);
                          NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_GETDEVICEID, "0x" + String.Format("{0:X08}", iTemp), "");
                          long iTemp1 = _MyECHost.GetwMBUSIdentNumber(true);
                          NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_GETMBUSID, " " + String.Format("{0:X08}", iTemp1), "");
                          NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_GETSERIALNUMBER, "SN=" + sData1, "");
                      }

                      // Firmware type 0 means T2 here and in OnFWUpdate and OnConfig; the button
                      // label follows the mode.
                      if (0 == _MyECHost.GetSAFirmwareType())
                      {
                          bRFisT2 = true;
                          UpdateFW.Content =  ECCollectorWin.Properties.Resources.BUTTON_UPDATEFWT2;
                          NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_GETSWTYPE, " " + ECCollectorWin.Properties.Resources.ACTION_T2MODE, "");
                      }
                      else
                      {
                          bRFisT2 = false;
                          NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_GETSWTYPE, " " + ECCollectorWin.Properties.Resources.ACTION_S2MODE, "");
                          UpdateFW.Content = ECCollectorWin.Properties.Resources.BUTTON_UPDATEFWS2;
                      }
                      
                      // ActionSetTime signals success with 0; on any other result nothing is
                      // logged.
                      if (0 == _MyECHost.ActionSetTime())
                      {
                          NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_SETTIME, ECCollectorWin.Properties.Resources.ACTION_OK, "");
                      }

                      
                      // Called with false, this fills bAutoInstall from the device and replaces
                      // the value from the INI file; OnConfig passes true to store a new value.
                      _MyECHost.ActionGetSetOMSInstallation(ref bAutoInstall, false);
                      if (false != bAutoInstall)
                      {
                          NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_CONFIG, ECCollectorWin.Properties.Resources.ACTION_ECACCEPT + " ", "");
                      }
                      else
                      {
                          NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_CONFIG, ECCollectorWin.Properties.Resources.ACTION_ECIGNORES + " ", "");
                      }

                      if (0 < iLog2XML)
                      {
                          NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_CONFIG, ECCollectorWin.Properties.Resources.ACTION_ECLOGS + " " + XMLLogFolder, "");
                      }
                      
                      UpdateCollectorandMeterDeviceTree();

                      // The version-issue line is logged after the tree is built, so it appears
                      // above the meter count in the log.
                      if (false == _MyECHost.CheckCollectorVersion())
                      {
                          NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_GETFIRMWAREVERSION, ECCollectorWin.Properties.Resources.ACTION_VERSIONISSUE, "");
                      }

                  }
              }
              else
              {
                  // The stick path closes anything still open and opens the stick with the baud
                  // rate and type from the INI file or the scan.
                  if (null != _MyECHost)
                  {
                      _MyECHost.Close();
                      _MyECHost = null;
                  }
                  if (null != _MywMBusStick)
                  {
                      _MywMBusStick.Close();
                      _MywMBusStick = null;
                  }
                  _MywMBusStick = new wMBusHost.CwMBusHost();

                  CurrentStick = (uint)(bUseIMST ? (int)WMBUSSTICK.IMSTSTICK : bUseAMBER ? (int)WMBUSSTICK.AMBERSTICKS : (int)WMBUSSTICK.ADEUNISSTICK);
                  if (0 < _MywMBusStick.Open(ComPort, m_BaudRate, CurrentStick))
                  {
                      int iStickID = _MywMBusStick.GetStickID();
                      if (0 != iStickID)
                      {
                          // Each listed ID logs its own "found" text. Any other non-zero ID,
                          // including WMBUSSTICK.AMBERSTICKS, logs the generic text.
                          switch (iStickID)
                          {
                              case (int)WMBUSSTICK.IMSTSTICK:
                                  NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_CONNECT, ECCollectorWin.Properties.Resources.ACTION_IMSTFOUND + " " + ComPort, "");
                                  break;

                              case (int)WMBUSSTICK.AMBERSTICK8465:
                                  NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_CONNECT, ECCollectorWin.Properties.Resources.ACTION_AMBER8465FOUND + " " + ComPort, "");
                                  break;
                              

                              case (int)WMBUSSTICK.AMBERSTICK8665:
                                  NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_CONNECT, ECCollectorWin.Properties.Resources.ACTION_AMBER8665FOUND + " " + ComPort, "");
                                  break;

                              case (int)WMBUSSTICK.ADEUNISSTICK:
                                  NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_CONNECT, ECCollectorWin.Properties.Resources.ACTION_ADEUNISFOUND + " " + ComPort, "");
                                  break;

                              default:
                                  NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_CONNECT, ECCollectorWin.Properties.Resources.ACTION_AMBERFOUND + " " + ComPort, "");
                                  break;
                          }

                          m_bConnected = true;
                          UpdateWindowTitle(ComPort);
                          UpdateAutoConnectButton();

                          // The stick is initialised before its link mode is set below.
                          // MySWVersion becomes the application build, because no device version
                          // is read from a stick.
                          _MywMBusStick.InitDevice();
                          MySWVersion = GetProductBuild();

                          // The link mode comes from bRFisT2, which holds the INI value or the
                          // mode of the last collector seen. A line is logged only when the call
                          // returns true.
                          if (bRFisT2)
                          {
                              if (_MywMBusStick.GetSetRFTypeT2(true))
                              {
                                  NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_GETLINKMODE, " " + ECCollectorWin.Properties.Resources.ACTION_T2MODE, "");
                              }
                          }
                          else
                          {
                              if (_MywMBusStick.GetSetRFTypeS2(true))
                              {
                                  NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_GETLINKMODE, " " + ECCollectorWin.Properties.Resources.ACTION_S2MODE, "");
                              }
                          }
                      }

                      // The tree is built whenever Open succeeded, even if GetStickID returned 0
                      // and the window stays disconnected.
                      UpdateCollectorandMeterDeviceTree();
                  }
              }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rebuilds both trees from the open device and enables the meter actions. Callers must
        /// empty the trees first, because this method only adds items. Collector entries come from
        /// the device, or are fixed texts for a stick. The meter list has one entry per slot up to
        /// the device's maximum, or MAXMETERS for a stick.
        /// </summary>
        void UpdateCollectorandMeterDeviceTree()
        {
            string sData = "";
            int iCountIn = 0;
            int iMax = 0;
            int iCur = 0;

            if (null != _MyECHost)
            {
                do
                {
                    // Info is requested for indices 0 upwards until the device returns false, for
                    // at most 11 calls (0..MAXMETERS). Indices 0..4 get a label prefix; any later
                    // index is shown as the device returns it.
                    if (false == _MyECHost.CollectorActionGetCollectorInfo(iCountIn, ref sData))
                    {
                        break;
                    }

                    switch (iCountIn)
                    {
                        case 0:
                            sData = ECCollectorWin.Properties.Resources.TREE_MANUFACTORER + ": " + sData;
                            break;
                        case 1:
                            sData = ECCollectorWin.Properties.Resources.TREE_IDENTNUMBER + ": 0x" + sData;
                            break;
                        case 2:
                            sData = ECCollectorWin.Properties.Resources.TREE_VERSION + ": 0x" + sData;
                            break;
                        case 3:
                            sData = ECCollectorWin.Properties.Resources.TREE_TYPE + ": 0x" + sData;
                            break;
                        case 4:
                            sData = ECCollectorWin.Properties.Resources.TREE_KEYSHORT + ": 0x" + sData;
                            break;
                    }

                    AddCollectorItems(sData);
                } while (iCountIn++ < MAXMETERS);

                // iActiveMeters holds the count that OnCheckData compares against to decide
                // whether the tree must be rebuilt.
                iActiveMeters = iCur = _MyECHost.CollectorGetNumDevices();
                iMax = _MyECHost.CollectorGetMaxDevices();
                
                NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_GETNUMDEVICES, "" + iCur + " " + ECCollectorWin.Properties.Resources.ACTION_OUTOF + " " + iMax + " " + ECCollectorWin.Properties.Resources.ACTION_METERSPRESENT, "");
            }


            if (null != _MywMBusStick)
            {
                do
                {
                    sData = "";

                    // iCountIn is still 0 here, because this branch only runs without a collector.
                    // The loop covers the fixed texts for indices 0..4.
                    switch (iCountIn)
                    {
                        case 0:
                            sData = ECCollectorWin.Properties.Resources.TREE_MANUFACTORER + ": 0x25B3";
                            break;
                        case 1:
                            sData = ECCollectorWin.Properties.Resources.TREE_IDENTNUMBER + ": 0x";
                            break;
                        case 2:
                            sData = ECCollectorWin.Properties.Resources.TREE_VERSION + ": 0x01";
                            break;
                        case 3:
                            sData = ECCollectorWin.Properties.Resources.TREE_TYPE + ": 0x00";
                            break;
                        case 4:
                            sData = ECCollectorWin.Properties.Resources.TREE_KEYSHORT + ": 0x";
                            break;
                    }

                    // Skips entries that have no text, which cannot happen for indices 0..4, each
                    // of which gets a label.
                    if (3 < sData.Length)    // NOT EMPTY !!!!
                    {
                        AddCollectorItems(sData);
                    }

                } while (iCountIn++ < (int)METERDETAILS.OMSKEY);

                // A stick has no slot count of its own; the count comes from the INI manufacturer
                // keys and the maximum is MAXMETERS.
                iActiveMeters = iCur = ActiveMetersfromINI();
                iMax = MAXMETERS;

                NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_GETNUMDEVICES, "" + iCur + " " + ECCollectorWin.Properties.Resources.ACTION_OUTOF + " " + iMax + " " + ECCollectorWin.Properties.Resources.ACTION_METERSPRESENT, "");
            }

            if ( (null != _MywMBusStick) || (null != _MyECHost) )
            {
                // Each slot entry carries its index as a boxed int in Tag. The other handlers read
                // it back with Tag.ToString and int.Parse or byte.Parse.
                for (iCountIn = 0; iCountIn < iMax; iCountIn++)
                {
                    TreeViewItem newMeterItem = new TreeViewItem();
                    newMeterItem.Header = ECCollectorWin.Properties.Resources.TREE_METERENTRY + iCountIn;
                    newMeterItem.Tag = iCountIn;
                    // The placeholder child gives the slot an expander; Meter_Expanded replaces it
                    // with the meter's details on first expansion.
                    newMeterItem.Items.Add(dummyNode);
                    newMeterItem.Expanded += new RoutedEventHandler(Meter_Expanded);
                    newMeterItem.Selected += new RoutedEventHandler(Meter_Selected);

                    //Set Meter Item to expanded if a meter is configured at the address
                    newMeterItem.IsExpanded = (null != _MyECHost ? _MyECHost.IsMeterPresent(iCountIn) : MetersfromINIDefined(iCountIn));

                    // Setting IsExpanded above already raises Expanded, so Meter_Expanded has run
                    // for occupied slots before the entry is added. For a stick that is also where
                    // the meter is registered with AddMeter.
                    this.MeterItem.Items.Add(newMeterItem);
                }

                this.MeterItem.IsExpanded = true;
                DeleteMetersMenu.IsEnabled = true;
                CheckDataButton.IsEnabled = true;

                AddMeterMenu.IsEnabled = true;
                AddMeterMenu.Visibility = Visibility.Visible;
                ConfigMenu.IsEnabled = true;
                ConfigMenu.Visibility = Visibility.Visible;
                RefreshMetersMenu.IsEnabled = true;
                RefreshMetersMenu.Visibility = Visibility.Visible;
                // Adding is disabled when the slots are full, for example with 10 of 10 meters.
                AddMeterButton.IsEnabled = ((iCur >= iMax) ? false : true);
                AddMeterMenu.IsEnabled = ((iCur >= iMax) ? false : true);

                BrushConverter converter = new BrushConverter();
                // Black marks the menu items as enabled again, matching the Gray that InitDialog
                // sets.
                Brush MyBrush = (Brush)converter.ConvertFromString("Black");
                DeleteMetersMenu.Foreground = AddMeterMenu.Foreground = ConfigMenu.Foreground = RefreshMetersMenu.Foreground = MyBrush;
            }
        }

        /// <summary>
        /// Builds a Remove and an Edit context menu for the entry under the mouse. An entry with
        /// children, which includes an unexpanded slot holding only the placeholder, is the target
        /// itself; a leaf detail line targets its parent. The menu is set on the item whose handler
        /// fired, and both menu items carry the target in Tag.
        /// </summary>
        private void TreeViewItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var source = e.OriginalSource as DependencyObject;
            TreeViewItem treeViewItem = VisualUpwardSearch<TreeViewItem>(source);

            if (null != treeViewItem)
            {
                if (0 < treeViewItem.Items.Count)
                {
                    treeViewItem.IsSelected = true;

                    // Mark the event as handled, so TreeViewItem's event handler will not interfere.
                    e.Handled = true;
                    
                    // Construct context menu
                    MenuItem contextMenuItem = new MenuItem();
                    contextMenuItem.Header = ECCollectorWin.Properties.Resources.TREE_REMOVEENTRY + " " + treeViewItem.Header;
                    contextMenuItem.Click += new System.Windows.RoutedEventHandler(Meter_RemoveSelected);
                    contextMenuItem.Tag = treeViewItem;

                    MenuItem contextMenuEditItem = new MenuItem();
                    contextMenuEditItem.Header = ECCollectorWin.Properties.Resources.TREE_EDITENTRY + " " + treeViewItem.Header;
                    contextMenuEditItem.Click += new System.Windows.RoutedEventHandler(Meter_EditSelected);
                    contextMenuEditItem.Tag = treeViewItem;

                    ContextMenu myContextMenu = new ContextMenu();
                    myContextMenu.Items.Add(contextMenuItem);
                    myContextMenu.Items.Add(contextMenuEditItem);

                    // Set the context menu on TreeView
                    (sender as TreeViewItem).ContextMenu = myContextMenu;
                }
                else
                {
                    // ItemsControlFromItemContainer returns the control that holds the leaf. It is
                    // null when the leaf sits directly in the TreeView, and then no menu is built.
                    TreeViewItem tvi = ItemsControl.ItemsControlFromItemContainer(treeViewItem) as TreeViewItem;

                    if (null != tvi)
                    {
                        tvi.IsSelected = true;

                        // Mark the event as handled, so TreeViewItem's event handler will not interfere.
                        e.Handled = true;
                        // Construct context menu
                        MenuItem contextMenuItem = new MenuItem();
                        contextMenuItem.Header = ECCollectorWin.Properties.Resources.TREE_REMOVEENTRY + " " + tvi.Header;
                        contextMenuItem.Click += new System.Windows.RoutedEventHandler(Meter_RemoveSelected);
                        contextMenuItem.Tag = tvi;

                        MenuItem contextMenuEditItem = new MenuItem();
                        contextMenuEditItem.Header = ECCollectorWin.Properties.Resources.TREE_EDITENTRY + " " + tvi.Header;
                        contextMenuEditItem.Click += new System.Windows.RoutedEventHandler(Meter_EditSelected);
                        contextMenuEditItem.Tag = tvi;

                        ContextMenu myContextMenu = new ContextMenu();
                        myContextMenu.Items.Add(contextMenuItem);
                        myContextMenu.Items.Add(contextMenuEditItem);

                        // Set the context menu on TreeView
                        (sender as TreeViewItem).ContextMenu = myContextMenu;

                    }
                }
            }
            else
            {
                // Mark the event as handled, so TreeViewItem's event handler will not interfere.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Walks up from the clicked element to the nearest ancestor of type T, or returns null if
        /// there is none. Elements that are not Visual, such as text runs, have no visual parent,
        /// so the logical parent is used for them.
        /// </summary>
        static T VisualUpwardSearch<T>(DependencyObject source) where T : DependencyObject
        {
            DependencyObject returnVal = source;

            while (returnVal != null && !(returnVal is T))
            {
                DependencyObject tempReturnVal = null;

                if (returnVal is Visual)
                {
                    tempReturnVal = VisualTreeHelper.GetParent(returnVal);
                }
                if (tempReturnVal == null)
                {
                    returnVal = LogicalTreeHelper.GetParent(returnVal);
                }
                else returnVal = tempReturnVal;
            }

            return returnVal as T;
        }

        /// <summary>
        /// Opens the meter dialog filled with the slot's current values and stores the result. On a
        /// collector only the key and the alias are stored; on a stick the INI alias and key
        /// entries are rewritten and the meter is removed and added again on the stick. The two
        /// top-level entries are recognised by their Tag text.
        /// </summary>
        private void Meter_EditSelected(object sender, RoutedEventArgs e)
        {
            MenuItem SourceMenu = (MenuItem)sender;
            TreeViewItem myItem = (TreeViewItem)SourceMenu.Tag;
            
            string newValue = "";

            newValue = myItem.Tag.ToString();

            if (newValue == ECCollectorWin.Properties.Resources.TREE_BASE_COLLECTOR)
            {
                MessageBox.Show(ECCollectorWin.Properties.Resources.MESSAGE_EDIT_COLLECTOR, Application.Current.MainWindow.Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (newValue == ECCollectorWin.Properties.Resources.TREE_BASE_METERS)
            {
                return;
            }

            try
            {
                string myValueIdent = "";
                string myValueKey = "";
                string myValueAlias = "";
                string myValueVersion = "";
                string myValueType = "";
                string sID = "";

                if (null != _MyECHost)
                {
                    // Fields 0..5 are read from the device for this slot. If any read fails, a
                    // message is shown and the dialog does not open.
                    for (int i = (int)METERDETAILS.OMSMANUFACTOR; i <= (int)METERDETAILS.OMSALIASNAME; i++)
                    {
                        if (false != _MyECHost.CollectorActionGetMeterInfo(int.Parse(myItem.Tag.ToString()), i, ref newValue))
                        {
                            switch (i)
                            {
                                case (int)METERDETAILS.OMSIDENTNUMBER:
                                    myValueIdent = newValue;
                                    break;

                                case (int)METERDETAILS.OMSVERSION:
                                    myValueVersion = newValue;
                                    break;

                                case (int)METERDETAILS.OMSTYPE:
                                    myValueType = newValue;
                                    break;

                                case (int)METERDETAILS.OMSKEY:
                                    myValueKey = newValue;
                                    break;

                                case (int)METERDETAILS.OMSALIASNAME:
                                    string Result = new string(' ', 255);
                                    // The alias lives in the INI section "Alias" under the ident
                                    // text read just before, because METERDETAILS orders the ident
                                    // before the alias.
                                    GetPrivateProfileString("Alias", myValueIdent, "", Result, 255, IniName);
                                    myValueAlias = Result.TrimEnd(' ', '\0');
                                    break;
                            }
                        }
                        else
                        {
                            MessageBox.Show(ECCollectorWin.Properties.Resources.MESSAGE_READINGERROR, Application.Current.MainWindow.Title, MessageBoxButton.OK, MessageBoxImage.Information);
                            return;
                        }
                    }
                }

                if (null != _MywMBusStick)
                {
                    // On a stick the six fields come from the INI keys Meter_<slot>_ID_0..5 in the
                    // V2 section.
                    for (int i = (int)METERDETAILS.OMSMANUFACTOR; i <= (int)METERDETAILS.OMSALIASNAME; i++)
                    {
                        sID = "Meter_" + myItem.Tag.ToString() + "_ID_" + i;

                        string Result = new string(' ', 255);
                        GetPrivateProfileString(IMSTINIAPPNAMEV2, sID, "", Result, 255, IniName);
                        string TResult = Result;

                        switch (i)
                        {
                            case (int)METERDETAILS.OMSMANUFACTOR:
                                newValue = ECCollectorWin.Properties.Resources.TREE_MANUFACTORER + ": 0x";
                                Result = TResult.TrimEnd(' ', '\0');
                                TResult = Result;
                                // A manufacturer entry shorter than 4 characters means the slot is
                                // treated as empty, and the method returns without opening the
                                // dialog.
                                if (TResult.Length < 4)
                                {
                                    return;
                                }

                                TResult = String.Format("{0:X04}", int.Parse(Result));
                                break;

                            case (int)METERDETAILS.OMSIDENTNUMBER:
                                newValue = ECCollectorWin.Properties.Resources.TREE_IDENTNUMBER + ": 0x";
                                myValueIdent = TResult.TrimEnd(' ', '\0');
                                break;

                            case (int)METERDETAILS.OMSVERSION:
                                newValue = ECCollectorWin.Properties.Resources.TREE_VERSION + ": 0x";
                                myValueVersion = TResult.TrimEnd(' ', '\0');
                                break;

                            case (int)METERDETAILS.OMSTYPE:
                                newValue = ECCollectorWin.Properties.Resources.TREE_TYPE + ": 0x";
                                myValueType = TResult.TrimEnd(' ', '\0');
                                break;

                            case (int)METERDETAILS.OMSKEY:
                                newValue = ECCollectorWin.Properties.Resources.TREE_KEYSHORT + ": 0x";
                                myValueKey = TResult.TrimEnd(' ', '\0');
                                break;

                            case (int)METERDETAILS.OMSALIASNAME:
                                newValue = ECCollectorWin.Properties.Resources.TREE_ALIAS + ": ";
                                myValueAlias = TResult.TrimEnd(' ', '\0');
                                break;
                        }
                    }
                }

                // The dialog is prefilled with ident, alias, version, type and key.
                AddMeterDialog MyEditMeterDialog = new AddMeterDialog(myValueIdent, myValueAlias, myValueVersion, myValueType, myValueKey);
                MyEditMeterDialog.Owner = Application.Current.MainWindow;
                MyEditMeterDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                MyEditMeterDialog.Title = " " + ECCollectorWin.Properties.Resources.DIALOG_EDITMETER;
                if ((bool)MyEditMeterDialog.ShowDialog())
                {
                    myValueKey = MyEditMeterDialog.New_Key;
                    // Strips a leading "0x" or "0X" from the key. A key shorter than 2 characters
                    // throws here, and the outer catch ends the edit silently.
                    if (myValueKey.Substring(1, 1) == "x" || myValueKey.Substring(1, 1) == "X")
                    {
                        myValueKey = myValueKey.Substring(2, myValueKey.Length - 2);
                    }

                    // The same conversion as KeyString2ByteArray. "0011AB" gives bytes 00 11 AB
                    // followed by 13 zero bytes; an odd final digit is ignored because of Length /
                    // 2.
                    byte[] TempMeterKey = new byte[iKeyLengthinBytes];
                    for (int j = 0; j < iKeyLengthinBytes; j++)
                    {
                        TempMeterKey[j] = 0;
                    }
                    for (int j = 0; j < (myValueKey.Length / 2); j++)
                    {
                        TempMeterKey[j] = byte.Parse(myValueKey.Substring(j*2, 2), NumberStyles.AllowHexSpecifier);
                    }

                    if (null != _MyECHost)
                    {
                        // The key goes to the collector for this slot. Only on success are the
                        // alias stored and the trees rebuilt.
                        if (0 != _MyECHost.SetOMSMeterKey(TempMeterKey, 1024, int.Parse(myItem.Tag.ToString())))
                        {
                            NewDataPackage(ECCollectorWin.Properties.Resources.TREE_EDITMETER, ECCollectorWin.Properties.Resources.ACTION_OK, "");
                            WritePrivateProfileString("Alias", myValueIdent, MyEditMeterDialog.New_Alias, IniName);

                            RemoveAllMeterItems();
                            RemoveAllCollectorItems();
                            UpdateCollectorandMeterDeviceTree();
                        }
                    }
                    if (null != _MywMBusStick)
                    {
                        NewDataPackage(ECCollectorWin.Properties.Resources.TREE_EDITMETER, ECCollectorWin.Properties.Resources.ACTION_OK, "");
                        WritePrivateProfileString("Alias", myValueIdent, MyEditMeterDialog.New_Alias, IniName);
                        // The alias and the key text (as typed, including any "0x") are written to
                        // the V2 keys 5 and 4 of this slot.
                        sID = "Meter_" + myItem.Tag.ToString() + "_ID_" + (int)METERDETAILS.OMSALIASNAME;
                        WritePrivateProfileString(IMSTINIAPPNAMEV2, sID, MyEditMeterDialog.New_Alias.ToString(), IniName);
                        sID = "Meter_" + myItem.Tag.ToString() + "_ID_" + (int)METERDETAILS.OMSKEY;
                        WritePrivateProfileString(IMSTINIAPPNAMEV2, sID, MyEditMeterDialog.New_Key.ToString(), IniName);

                        // The meter is removed and then added again, so the stick holds the
                        // dialog's manufacturer, ident, version, type and the new key.
                        _MywMBusStick.RemoveMeter(byte.Parse(myItem.Tag.ToString()));
                        _MywMBusStick.AddMeter(byte.Parse(myItem.Tag.ToString()), (ushort)MyEditMeterDialog.New_Manufactor, (uint)MyEditMeterDialog.New_Ident, (byte)MyEditMeterDialog.New_Version, (byte)MyEditMeterDialog.New_Type, TempMeterKey);

                        RemoveAllMeterItems();
                        RemoveAllCollectorItems();
                        UpdateCollectorandMeterDeviceTree();
                    }
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Removes one slot: on a collector through the device; on a stick from the stick and by
        /// blanking its INI keys. A blank manufacturer key makes ActiveMetersfromINI skip the slot
        /// and FirstFreeMeterinINI offer it again.
        /// </summary>
        private void RemoveMeters(byte Index)
        {
            if (null != _MyECHost)
            {
                _MyECHost.CollectorActionRemoveMeter(Index);
            }
            if (null != _MywMBusStick)
            {
                _MywMBusStick.RemoveMeter(Index);
                string sID = "";

                // Blanks the keys for fields 0..5 of this slot; fields 6 and 7 are not stored in
                // the INI file.
                for (int j = (int)METERDETAILSOLDINI.OMSMANUFACTOR; j < (int)METERDETAILSOLDINI.OMSLASTREAD; j++)
                {
                    sID = "Meter_" + Index + "_ID_" + j;
                    switch (j)
                    {
                        case (int)METERDETAILSOLDINI.OMSLASTREAD:
                        case (int)METERDETAILSOLDINI.OMSLASTREADAT:
                            break;
                        default:
                            WritePrivateProfileString(IMSTINIAPPNAMEV2, sID, "", IniName);
                            break;
                    }
                }

                // Adding is possible again once fewer than MAXMETERS slots are in use.
                AddMeterButton.IsEnabled = ((ActiveMetersfromINI() >= MAXMETERS) ? false : true);
                AddMeterMenu.IsEnabled = ((ActiveMetersfromINI() >= MAXMETERS) ? false : true);
            }
        }

        /// <summary>
        /// Removes the slot behind the context-menu target. The collector root only shows a
        /// message, and the meters root asks before deleting every slot. A single slot is removed
        /// from the view first and then from the device or INI file, without rebuilding the tree.
        /// </summary>
        private void Meter_RemoveSelected(object sender, RoutedEventArgs e)
        {
            MenuItem SourceMenu = (MenuItem)sender;
            TreeViewItem myItem = (TreeViewItem)SourceMenu.Tag;

            string newValue = "";
            newValue = myItem.Tag.ToString();

            if (newValue == ECCollectorWin.Properties.Resources.TREE_BASE_COLLECTOR)
            {
                MessageBox.Show(ECCollectorWin.Properties.Resources.MESSAGE_REMOVE_COLLECTOR, Application.Current.MainWindow.Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (newValue == ECCollectorWin.Properties.Resources.TREE_BASE_METERS)
            {
                if (MessageBox.Show(ECCollectorWin.Properties.Resources.MESSAGE_REMOVE_ALL_METERS, Application.Current.MainWindow.Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    OnDeleteMeters(null, null);
                }
                return;
            }

            MeterItem.Items.Remove(myItem);  //Removes the MeterItem from the View. 

            // Tag holds the slot index, which byte.Parse turns back into the slot number.
            RemoveMeters(byte.Parse(myItem.Tag.ToString()));
        }


        private void Meter_Selected(object sender, RoutedEventArgs e)
        {
            TreeViewItem item = (TreeViewItem)sender;
            string t = item.Tag.ToString();
        }

        /// <summary>
        /// Fills a slot's details on its first expansion, when only the placeholder child is
        /// present; later expansions keep the existing lines. For a stick it also registers the
        /// meter with the stick.
        /// </summary>
        private void Meter_Expanded(object sender, RoutedEventArgs e)
        {
            TreeViewItem item = (TreeViewItem)sender;
            string newValue = "";
            string sMeterIdent = "";
            int j = 0;

            if (null != _MyECHost)
            {
                // The meter list is refreshed on every expansion, even when the details are
                // already filled.
                _MyECHost.CollectorActionRefreshMeterList();

                if (item.Items.Count == 1 && item.Items[0] == dummyNode)
                {
                    item.Items.Clear();
                    try
                    {
                        do
                        {
                            // Fields are read from index 0 upwards until the device returns false,
                            // for at most 11 reads. The ident seen at index 1 is kept for the
                            // alias lookup at index 5.
                            if (false == _MyECHost.CollectorActionGetMeterInfo(int.Parse(item.Tag.ToString()), j, ref newValue))
                            {
                                break;
                            }

                            switch (j)
                            {
                                case (int)METERDETAILS.OMSMANUFACTOR:
                                    newValue = ECCollectorWin.Properties.Resources.TREE_MANUFACTORER + ": " + newValue;
                                    break;
                                case (int)METERDETAILS.OMSIDENTNUMBER:
                                    sMeterIdent = newValue;
                                    newValue = ECCollectorWin.Properties.Resources.TREE_IDENTNUMBER + ": 0x" + newValue;
                                    break;
                                case (int)METERDETAILS.OMSVERSION:
                                    newValue = ECCollectorWin.Properties.Resources.TREE_VERSION + ": 0x" + newValue;
                                    break;
                                case (int)METERDETAILS.OMSTYPE:
                                    newValue = ECCollectorWin.Properties.Resources.TREE_TYPE + ": 0x" + newValue;
                                    break;
                                case (int)METERDETAILS.OMSKEY:
                                    newValue = ECCollectorWin.Properties.Resources.TREE_KEYSHORT + ": 0x" + newValue;
                                    break;
                                case (int)METERDETAILS.OMSALIASNAME:
                                    string Result = new string(' ', 255);
                                    GetPrivateProfileString("Alias", sMeterIdent, "", Result, 255, IniName);
                                    newValue = ECCollectorWin.Properties.Resources.TREE_ALIAS + ": " + Result.TrimEnd(' ', '\0');
                                    break;
                                case (int)METERDETAILS.OMSLASTREAD:
                                    newValue = ECCollectorWin.Properties.Resources.TREE_LASTREAD + ": " + newValue;
                                    break;
                                case (int)METERDETAILS.OMSLASTREADAT:
                                    newValue = ECCollectorWin.Properties.Resources.TREE_AT + ": " + newValue;
                                    break;
                            }

                            AddMeterSubItems(item, newValue);

                        } while (j++ < MAXMETERS);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            if (null != _MywMBusStick)
            {
                // The placeholder is cleared before reading. If the method returns early or a
                // value fails to parse, the slot stays partly filled or empty, and it is not
                // filled again on a later expansion.
                if (item.Items.Count == 1 && item.Items[0] == dummyNode)
                {
                    item.Items.Clear();

                    uint Ident = 0;
                    ushort Manufactor = 0;
                    byte Type = 0;
                    byte Version = 0;
                    string KeyShort = "";

                    try
                    {
                        do
                        {
                            string sID = "Meter_" + item.Tag.ToString() + "_ID_" + j;

                            string Result = new string(' ', 255);
                            GetPrivateProfileString(IMSTINIAPPNAMEV2, sID, "", Result, 255, IniName);
                            string TResult = Result;

                            switch (j)
                            {
                                case (int)METERDETAILS.OMSMANUFACTOR:
                                    newValue = ECCollectorWin.Properties.Resources.TREE_MANUFACTORER + ": 0x";
                                    Result = TResult.TrimEnd(' ', '\0');
                                    TResult = Result;

                                    // Same threshold as MetersfromINIDefined: a manufacturer entry
                                    // shorter than 4 characters counts as an empty slot.
                                    if (TResult.Length < 4)
                                    {
                                        return;
                                    }

                                    // The stored decimal manufacturer is shown as four hex digits,
                                    // so "1234" shows as "04D2".
                                    TResult = String.Format("{0:X04}", int.Parse(Result));
                                    Manufactor = ushort.Parse(Result);
                                    break;
                                case (int)METERDETAILS.OMSIDENTNUMBER:
                                    newValue = ECCollectorWin.Properties.Resources.TREE_IDENTNUMBER + ": 0x";
                                    Result = TResult.TrimEnd(' ', '\0');
                                    // Ident, version and type are stored in decimal, as OnAddMeter
                                    // writes them, and are parsed here for AddMeter.
                                    Ident = uint.Parse(Result);
                                    break;
                                case (int)METERDETAILS.OMSVERSION:
                                    newValue = ECCollectorWin.Properties.Resources.TREE_VERSION + ": 0x";
                                    Result = TResult.TrimEnd(' ', '\0');
                                    Version = byte.Parse(Result);
                                    break;
                                case (int)METERDETAILS.OMSTYPE:
                                    newValue = ECCollectorWin.Properties.Resources.TREE_TYPE + ": 0x";
                                    Result = TResult.TrimEnd(' ', '\0');
                                    Type = byte.Parse(Result);
                                    break;
                                case (int)METERDETAILS.OMSKEY:
                                    newValue = ECCollectorWin.Properties.Resources.TREE_KEYSHORT + ": 0x";
                                    Result = TResult.TrimEnd(' ', '\0');
                                    // A missing key falls back to the resource's default key text.
                                    if (Result.Length < 2)
                                    {
                                        Result = ECCollectorWin.Properties.Resources.DIALOG_KEY_DEFAULT;
                                    }
                                    KeyShort = Result;
                                    if (Result.Substring(1, 1) == "x" || Result.Substring(1, 1) == "X")
                                    {
                                        KeyShort = Result.Substring(2, Result.Length - 2);
                                    }
                                    break;
                                case (int)METERDETAILS.OMSALIASNAME:
                                    newValue = ECCollectorWin.Properties.Resources.TREE_ALIAS + ": ";
                                    break;
                                case (int)METERDETAILS.OMSLASTREAD:
                                    newValue = ECCollectorWin.Properties.Resources.TREE_LASTREAD + ": ";
                                    break;
                                case (int)METERDETAILS.OMSLASTREADAT:
                                    newValue = ECCollectorWin.Properties.Resources.TREE_AT + ": ";
                                    break;
                            }

                            // For every field except the manufacturer, TResult is still the
                            // untrimmed 255-character buffer, so taking the second character never
                            // runs out of text. A leading "0x" is removed before display.
                            if (TResult.Substring(1, 1) == "x" || TResult.Substring(1, 1) == "X")
                            {
                                TResult = TResult.Substring(2, TResult.Length - 2);
                            }
                            newValue += TResult.TrimEnd(' ', '\0');

                            AddMeterSubItems(item, newValue);

                        } while (j++ < (int)METERDETAILS.OMSLASTREADAT);

                        byte[] TempMeterKey = new byte[iKeyLengthinBytes];
                        KeyString2ByteArray(KeyShort, TempMeterKey);

                        // The meter is registered with the stick only after all eight fields were
                        // read without an exception.
                        _MywMBusStick.AddMeter(byte.Parse(item.Tag.ToString()), Manufactor, Ident, Version, Type, TempMeterKey);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

        }


        /// <summary>
        /// Collects the current mode and options, shows the config dialog, and applies the result.
        /// On a collector a mode change means flashing the other firmware after a confirmation. On
        /// a stick it only switches the link mode.
        /// </summary>
        private void OnConfig(object sender, RoutedEventArgs e)
        {              
            bool bOldT2 = true;
            if (null != _MyECHost)
            {
                bOldT2 = (0 == _MyECHost.GetSAFirmwareType());
                // With a collector the sniffer value is reset to 0 before the dialog. With a stick
                // bit 0 is set, so 0 becomes 1 while 3 and 5 stay as they are.
                iSniffer = 0;

                _MyECHost.ActionGetSetOMSInstallation(ref bAutoInstall, false);
            }
            if (null != _MywMBusStick)
            {
                // Called with false, this reads the stick's current mode without changing it.
                bOldT2 = _MywMBusStick.GetSetRFTypeT2(false);
                iSniffer |= 1;
            }

            // The last argument tells the dialog whether a collector is connected.
            ConfigDialog MyConfigDialog = new ConfigDialog(XMLLogFolder, iLog2XML, bAutoInstall, iSniffer, bOldT2, (null != _MyECHost));
            MyConfigDialog.Owner = Application.Current.MainWindow;
            MyConfigDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if ((bool)MyConfigDialog.ShowDialog())
            {
                iSniffer = MyConfigDialog.New_Sniffer;
                XMLLogFolder = MyConfigDialog.New_Folder;
                bAutoInstall = MyConfigDialog.New_AutoInstall;
                iLog2XML = MyConfigDialog.New_Log2XML;

                // The chosen mode is kept even without a device, and is later used for the stick
                // link mode and saved as RFisT2.
                bRFisT2 = MyConfigDialog.New_Mode;

                if (null != _MyECHost)
                {
                    _MyECHost.ActionGetSetOMSInstallation(ref bAutoInstall, true);

                    // A different mode on a collector needs new firmware, so DoFWUpdate runs with
                    // the chosen mode after the user confirms.
                    if (MyConfigDialog.New_Mode != bOldT2)
                    {
                        string sMessage = ECCollectorWin.Properties.Resources.MESSAGE_FWUPDATE + " " + (MyConfigDialog.New_Mode ? ECCollectorWin.Properties.Resources.ACTION_T2MODE : ECCollectorWin.Properties.Resources.ACTION_S2MODE);
                        ConfirmDialog MyConfirmDialog = new ConfirmDialog(sMessage);
                        MyConfirmDialog.Owner = Application.Current.MainWindow;
                        MyConfirmDialog.Title = ECCollectorWin.Properties.Resources.MESSAGE_CONFIRM;
                        MyConfirmDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        if ((bool)MyConfirmDialog.ShowDialog())
                        {
                            DoFWUpdate(MyConfigDialog.New_Mode);
                        }
                    }
                }

                if ((null != _MywMBusStick) && (MyConfigDialog.New_Mode != bOldT2))
                {
                    // Both mode flags are set, one on and the other off, so the stick ends up in
                    // exactly the chosen mode.
                    _MywMBusStick.GetSetRFTypeT2(MyConfigDialog.New_Mode);
                    _MywMBusStick.GetSetRFTypeS2(!MyConfigDialog.New_Mode);
                    NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_GETLINKMODE, MyConfigDialog.New_Mode ? " " + ECCollectorWin.Properties.Resources.ACTION_T2MODE : " " + ECCollectorWin.Properties.Resources.ACTION_S2MODE, "");
                }
            }
        }

        /// <summary>
        /// Turns a hex key text, with or without "0x", into the first bytes of Array and zero-fills
        /// the rest up to iKeyLengthinBytes. "0x0102" gives 01 02 and 14 zeros. Text shorter than 2
        /// characters, or more than 32 hex digits, throws.
        /// </summary>
        void KeyString2ByteArray(string sKey, byte[] Array)
        {
          if (sKey.Substring(1, 1) == "x" || sKey.Substring(1, 1) == "X")
          {
              sKey = sKey.Substring(2, sKey.Length - 2);
          }

          for (int i = 0; i < iKeyLengthinBytes; i++)
          {
              Array[i] = 0;
          }
          for (int i = 0; i < (sKey.Length / 2); i++)
          {
              Array[i] = byte.Parse(sKey.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier);
          }
        }



        /// <summary>
        /// Adds a meter from the dialog. A collector chooses the slot itself, so the new meter is
        /// found again by its ident in the rebuilt tree before its key is set. A stick uses the
        /// first free INI slot and stores every field there.
        /// </summary>
        private void OnAddMeter(object sender, RoutedEventArgs e)
        {


            AddMeterDialog MyAddMeterDialog = new AddMeterDialog();
            MyAddMeterDialog.Owner = Application.Current.MainWindow;
            MyAddMeterDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if ((bool)MyAddMeterDialog.ShowDialog())
            {
                if (null != _MyECHost)
                {
                    // The device gets manufacturer, ident, version and type here; the key follows
                    // once the slot is known.
                    if (_MyECHost.CollectorActionAddMeter((ushort)MyAddMeterDialog.New_Manufactor, (uint)MyAddMeterDialog.New_Ident, (byte)MyAddMeterDialog.New_Version, (byte)MyAddMeterDialog.New_Type))
                    {
                        NewDataPackage(ECCollectorWin.Properties.Resources.BUTTON_ADDMETER, ECCollectorWin.Properties.Resources.ACTION_OK, "");
                        // The alias is stored under the ident padded to eight digits, so 1234
                        // becomes "00001234".
                        string sActMeterIdent = String.Format("{0:00000000}", MyAddMeterDialog.New_Ident);
                        WritePrivateProfileString("Alias", sActMeterIdent, MyAddMeterDialog.New_Alias, IniName);

                        RemoveAllMeterItems();
                        RemoveAllCollectorItems();
                        UpdateCollectorandMeterDeviceTree();

                        //Find out where our new meter is and set the Meters Key
                        const byte NoMeterIndex = 0xFF;
                        // 0xFF marks "no slot found"; any found index is smaller, which the test
                        // below uses.
                        int MeterIndex = NoMeterIndex;
                        string sResult = "";
                        TreeViewItem tvit = new TreeViewItem();
                        TreeViewItem tvim = new TreeViewItem();
                        // Slots are searched from the highest index down, and later matches
                        // overwrite earlier ones, so if the ident appears in several slots the
                        // lowest index wins.
                        for (int k = MeterItem.Items.Count - 1; 0 <= k; k--)
                        {
                            sResult = ECCollectorWin.Properties.Resources.TREE_METERENTRY + k;
                            tvit = (TreeViewItem)MeterItem.Items.GetItemAt(k);
                            for (int j = 0; j < tvit.Items.Count; j++)
                            {
                                tvim = (TreeViewItem)tvit.Items.GetItemAt(j);
                                if (null != tvim)
                                {
                                    string s = tvim.Header.ToString();
                                    string[] sSplit = s.Split(':');
                                    if ((1 < sSplit.Length) &&
                                         (sSplit[0] == ECCollectorWin.Properties.Resources.TREE_IDENTNUMBER) &&
                                         (3 < sSplit[1].Length))
                                    {
                                        // A header such as "<ident label>: 0x00001234" splits at
                                        // ':' into the label and " 0x00001234". Dropping the first
                                        // three characters leaves "00001234" for comparison with
                                        // the padded ident.
                                        sResult = sSplit[1].Substring(3, sSplit[1].Length - 3);
                                        if (String.Compare(sResult, sActMeterIdent) == 0)
                                        {
                                            MeterIndex = k;
                                        }
                                    }
                                }
                            }
                        }


                        if (NoMeterIndex > MeterIndex)
                        {
                            byte[] TempMeterKey = new byte[iKeyLengthinBytes];
                            KeyString2ByteArray(MyAddMeterDialog.New_Key, TempMeterKey);

                            // SetOMSMeterKey reports success with a non-zero result, and only then
                            // is the tree rebuilt to show the key.
                            if (0 != _MyECHost.SetOMSMeterKey(TempMeterKey, 1024, MeterIndex))
                            {
                                RemoveAllMeterItems();
                                RemoveAllCollectorItems();
                                UpdateCollectorandMeterDeviceTree();
                            }
                        }
                    }
                    else
                    {
                        NewDataPackage(ECCollectorWin.Properties.Resources.BUTTON_ADDMETER, " " + ECCollectorWin.Properties.Resources.ACTION_FAILED, "");
                    }
                }

                if (null != _MywMBusStick)
                {

                    string sID = "";
                    // Free means no manufacturer entry, or one shorter than 2 characters.
                    int INIIndex = FirstFreeMeterinINI();
                    
                    byte[] TempMeterKey = new byte[iKeyLengthinBytes];
                    KeyString2ByteArray(MyAddMeterDialog.New_Key, TempMeterKey);

                    // The meter is registered with the stick under its INI slot number, the same
                    // number used in the keys written below.
                    _MywMBusStick.AddMeter((byte)INIIndex, (ushort)MyAddMeterDialog.New_Manufactor, (uint)MyAddMeterDialog.New_Ident, (byte)MyAddMeterDialog.New_Version, (byte)MyAddMeterDialog.New_Type, TempMeterKey);

                    NewDataPackage(ECCollectorWin.Properties.Resources.BUTTON_ADDMETER, ECCollectorWin.Properties.Resources.ACTION_OK, "");
                    string sActMeterIdent = String.Format("{0:00000000}", MyAddMeterDialog.New_Ident);
                    WritePrivateProfileString("Alias", sActMeterIdent, MyAddMeterDialog.New_Alias, IniName);

                    if (null != _MywMBusStick)
                    {
                        // Writes fields 0..5 of the new slot in the current layout: the numbers as
                        // decimal text, the ident padded to eight digits, and the key and alias as
                        // typed.
                        for (int j = 0; j <= (int)METERDETAILS.OMSALIASNAME; j++)
                        {
                            sID = "Meter_" + INIIndex + "_ID_" + j;

                            switch (j)
                            {
                                case (int)METERDETAILS.OMSMANUFACTOR:
                                    WritePrivateProfileString(IMSTINIAPPNAMEV2, sID, MyAddMeterDialog.New_Manufactor.ToString(), IniName);
                                    break;
                                case (int)METERDETAILS.OMSIDENTNUMBER:
                                    WritePrivateProfileString(IMSTINIAPPNAMEV2, sID, String.Format("{0:00000000}", MyAddMeterDialog.New_Ident), IniName);
                                    break;
                                case (int)METERDETAILS.OMSVERSION:
                                    WritePrivateProfileString(IMSTINIAPPNAMEV2, sID, MyAddMeterDialog.New_Version.ToString(), IniName);
                                    break;
                                case (int)METERDETAILS.OMSTYPE:
                                    WritePrivateProfileString(IMSTINIAPPNAMEV2, sID, MyAddMeterDialog.New_Type.ToString(), IniName);
                                    break;
                                case (int)METERDETAILS.OMSKEY:
                                    WritePrivateProfileString(IMSTINIAPPNAMEV2, sID, MyAddMeterDialog.New_Key.ToString(), IniName);
                                    break;
                                case (int)METERDETAILS.OMSALIASNAME:
                                    WritePrivateProfileString(IMSTINIAPPNAMEV2, sID, MyAddMeterDialog.New_Alias.ToString(), IniName);
                                    break;
                            }
                        }

                        // Counts the new meter before the rebuild, which reloads the count from
                        // the INI file.
                        iActiveMeters++;

                        RemoveAllMeterItems();
                        RemoveAllCollectorItems();
                        UpdateCollectorandMeterDeviceTree();
                    }
                }
            }
        }

        /// <summary>
        /// Counts the stick slots whose INI manufacturer entry exists and is longer than 2
        /// characters; a missing key returns "default" and is not counted. Without a stick it
        /// returns 0.
        /// </summary>
        int ActiveMetersfromINI()
        {
            int iCountMeters = 0;

            if (null != _MywMBusStick)
            {
                for (int i = 0; i < MAXMETERS; i++)
                {
                    string sID = "Meter_" + i + "_ID_" + (int)METERDETAILSOLDINI.OMSMANUFACTOR;

                    string Result = new string(' ', 255);
                    GetPrivateProfileString(IMSTINIAPPNAMEV2, sID, "default", Result, 255, IniName);
                    string TResult = Result.TrimEnd(' ', '\0');
                    sID = TResult;

                    if ((0 != String.Compare(sID, "default")) && (2 < sID.Length))
                    {
                        iCountMeters++;
                    }
                }
            }

            return iCountMeters;
        }

        /// <summary>
        /// Copies meter entries from the old "IMST" section into the V2 section in the current
        /// field order. Old type, key and alias (4, 5, 3) become new 3, 4, 5, and fields 0..2 keep
        /// their index. It stops and returns 1 at the first V2 entry that already has a value, and
        /// returns 0 after copying all 60 entries.
        /// </summary>
        int ConvertoldINIVersiontoNew()
        {
            for (int i = 0; i < MAXMETERS; i++)
            {
                for (int j = (int)METERDETAILSOLDINI.OMSMANUFACTOR; j <= (int)METERDETAILSOLDINI.OMSKEY; j++)
                {
                    string sID = "Meter_" + i + "_ID_" + j;

                    string Result = new string(' ', 255);
                    // A return length of 0 means the V2 entry is missing or empty, which is the
                    // case that needs copying.
                    int iLength = GetPrivateProfileString(IMSTINIAPPNAMEV2, sID, "", Result, 255, IniName);
                    string TResult = Result;

                    if (0 == iLength)
                    {
                        Result = new string(' ', 255);
                        switch (j)
                        {
                            case (int)METERDETAILSOLDINI.OMSTYPE:
                                // The source key for each target field in the old layout: the new
                                // key (4) reads old 5, the new alias (5) reads old 3, and the new
                                // type (3) reads old 4.
                                sID = "Meter_" + i + "_ID_" + (int)METERDETAILSOLDINI.OMSKEY;
                                break;
                            case (int)METERDETAILSOLDINI.OMSKEY:
                                sID = "Meter_" + i + "_ID_" + (int)METERDETAILSOLDINI.OMSALIASNAME;
                                break;
                            case (int)METERDETAILSOLDINI.OMSALIASNAME:
                                sID = "Meter_" + i + "_ID_" + (int)METERDETAILSOLDINI.OMSTYPE;
                                break;
                        }

                        // The old section name has no instance suffix, so every instance converts
                        // from the same old entries.
                        GetPrivateProfileString(IMSTINIAPPNAME, sID, "", Result, 255, IniName);
                        TResult = Result.TrimEnd(' ', '\0');
                        switch (j)
                        {
                            case (int)METERDETAILSOLDINI.OMSTYPE:
                            case (int)METERDETAILSOLDINI.OMSKEY:
                            case (int)METERDETAILSOLDINI.OMSALIASNAME:
                                // The write goes back to the current layout's key for this field
                                // index.
                                sID = "Meter_" + i + "_ID_" + j;
                                break;
                        }

                        WritePrivateProfileString(IMSTINIAPPNAMEV2, sID, TResult, IniName);                       
                    } 
                    else
                    {
                        return 1;
                    }

                }
            }

            return 0;
        }

        /// <summary>
        /// Returns the first stick slot whose INI manufacturer entry is missing or shorter than 2
        /// characters. It returns 0 both when slot 0 is free and when no slot is free, or when no
        /// stick is open.
        /// </summary>
        int FirstFreeMeterinINI()
        {
            int iFound = 0;

            if (null != _MywMBusStick)
            {
                for (int i = 0; i < MAXMETERS; i++)
                {
                    string sID = "Meter_" + i + "_ID_" + (int)METERDETAILSOLDINI.OMSMANUFACTOR;

                    string Result = new string(' ', 255);
                    GetPrivateProfileString(IMSTINIAPPNAMEV2, sID, "default", Result, 255, IniName);
                    string TResult = Result.TrimEnd(' ', '\0');
                    sID = TResult;

                    if ((0 == String.Compare(sID, "default")) || (sID.Length < 2))
                    {
                        iFound = i;
                        break;
                    }
                }
            }

            return iFound;
        }

        /// <summary>
        /// True when slot i exists and its INI manufacturer entry has at least 4 characters.
        /// UpdateCollectorandMeterDeviceTree uses this to expand occupied stick slots, and the
        /// threshold matches the one at which Meter_Expanded fills a slot.
        /// </summary>
        bool MetersfromINIDefined(int i)
        {
            bool bFound = false;

            if ((null != _MywMBusStick) && (i < MAXMETERS))
            {
                string sID = "Meter_" + i + "_ID_" + (int)METERDETAILSOLDINI.OMSMANUFACTOR;

                string Result = new string(' ', 255);
                GetPrivateProfileString(IMSTINIAPPNAMEV2, sID, "", Result, 255, IniName);
                string TResult = Result.TrimEnd(' ', '\0');
                sID = TResult;

                if ( 4 <= sID.Length)
                {
                    bFound = true;
                }
            }

            return bFound;
        }

        /// <summary>
        /// Reads the new meter data and logs one line per reading, updating the last-read lines in
        /// the meter tree and optionally writing XML. The timer calls it every ReadingUpdateInSec
        /// seconds, and it is also a button handler. For a stick, readings from senders outside the
        /// slots are handled by the sniffer setting.
        /// </summary>
        private void OnCheckData(object sender, RoutedEventArgs e)
        {
            string sID;
            string sData;
            int iMeterIndex;
            string sMeterDetails;
            int iReadingStatus;
            string sReadingValue;
            string sReadingRSSI;
            string sReadingID;
            int iReadingValueScale;
            string sReadingTime;
            int iReadingErrorFlags;
            string sMeterHID;

            if (null != _MyECHost)
            {
                // A changed meter count on the collector, for example a meter added on the device
                // itself, triggers a full tree rebuild before reading.
                if (iActiveMeters != _MyECHost.CollectorGetNumDevices())
                {
                    Refresh();
                }

                if (false != _MyECHost.CollectorActionRefreshMeterDataList())
                {
                    do
                    {
                        sID = "";
                        sData = "";
                        iMeterIndex = 1;
                        sMeterDetails = "";
                        iReadingStatus = 0;
                        sReadingValue = "";
                        sReadingRSSI = "";
                        sReadingID = "";
                        iReadingValueScale = 1;
                        sReadingTime = "";
                        iReadingErrorFlags = 0;

                        TreeViewItem tvit = new TreeViewItem();
                        TreeViewItem tvim = new TreeViewItem();

                        // The result chooses the case: -1 logs a version issue, +1 delivers a
                        // reading, and anything else is skipped. The loop continues while
                        // CollectorHasMeterData reports more data.
                        switch (_MyECHost.CollectorActionGetMeterData(ref iMeterIndex, ref sReadingValue, ref iReadingStatus, ref sData, ref iReadingErrorFlags, ref sReadingRSSI, ref sReadingID, ref iReadingValueScale, ref sReadingTime, (uint)METERDETAILS.OMSLASTREADAT))
                        {
                            case -1:
                                NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_GETFIRMWAREVERSION, ECCollectorWin.Properties.Resources.ACTION_VERSIONISSUE, "");
                                break;

                            case +1:
                                // The log header defaults to the slot label and is replaced by the
                                // alias found in the slot's details.
                                sID = ECCollectorWin.Properties.Resources.TREE_METERENTRY + iMeterIndex;

                                for (int i = MeterItem.Items.Count - 1; 0 <= i; i--)
                                {
                                    tvit = (TreeViewItem)MeterItem.Items.GetItemAt(i);
                                    if ((null != tvit) && (iMeterIndex == int.Parse(tvit.Tag.ToString())))
                                    {
                                        for (int j = 0; j < tvit.Items.Count; j++)
                                        {
                                            tvim = (TreeViewItem)tvit.Items.GetItemAt(j);
                                            if (null != tvim)
                                            {
                                                string s = tvim.Header.ToString();
                                                string[] sSplit = s.Split(':');

                                                if (1 < sSplit.Length)
                                                {
                                                    if (sSplit[0] == ECCollectorWin.Properties.Resources.TREE_TYPE)
                                                    {
                                                        // The unit comes from the slot's type line, which
                                                        // Meter_Expanded built as ": 0x" plus the device
                                                        // value, so both one- and two-digit spellings are
                                                        // matched. The type line comes before the last-read
                                                        // line, so the unit is set before that line is
                                                        // rewritten.
                                                        switch (sSplit[1])
                                                        {
                                                            case " 0x1":
                                                            case " 0x01":
                                                                sMeterDetails = "l";// Unit;
                                                                break;

                                                            case " 0x2":
                                                            case " 0x02":
                                                                sMeterDetails = "Wh";// Unit;
                                                                break;

                                                            case " 0x3":
                                                            case " 0x03":
                                                                sMeterDetails = "m³"; // Unit;
                                                                break;

                                                            case " 0x7":
                                                            case " 0x07":
                                                                sMeterDetails = "m³"; // Unit;
                                                                break;

                                                            case " 0xF":
                                                            case " 0x0F":
                                                                sMeterDetails = " ";
                                                                break;

                                                            default:
                                                                break;
                                                        }
                                                    }


                                                    if (sSplit[0] == ECCollectorWin.Properties.Resources.TREE_LASTREAD)
                                                    {
                                                        tvim.Header = ECCollectorWin.Properties.Resources.TREE_LASTREAD + ": " + sReadingValue + " " + sMeterDetails;
                                                    }
                                                    if (sSplit[0] == ECCollectorWin.Properties.Resources.TREE_AT)
                                                    {
                                                        tvim.Header = ECCollectorWin.Properties.Resources.TREE_AT + ": " + sReadingTime;
                                                    }
                                                    if (sSplit[0] == ECCollectorWin.Properties.Resources.TREE_ALIAS)
                                                    {
                                                        // Only an alias of 3 or more characters (after the
                                                        // leading space) replaces the slot label;
                                                        // Substring(1) drops that space.
                                                        if (3 < sSplit[1].Length)
                                                        {
                                                            sID = sSplit[1].Substring(1, sSplit[1].Length - 1);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // Only the first tree entry with the matching slot index
                                        // is updated.
                                        break;
                                    }
                                }

                                // Translates the encryption result into status text; other values
                                // leave sData as the device returned it.
                                switch (iReadingErrorFlags)
                                {
                                    case (int)ECHost.EC_METERREADINGS.METERVALUE_NOTENCRYPTED:
                                        sData = ECCollectorWin.Properties.Resources.STATUS_NOTENCRYPTED;
                                        break;
                                    case (int)ECHost.EC_METERREADINGS.METERVALUE_ENCRYPTED:
                                        sData = ECCollectorWin.Properties.Resources.STATUS_ENCRYPTED;
                                        break;
                                    case (int)ECHost.EC_METERREADINGS.METERVALUE_DECRYPTED_OK:
                                        sData = ECCollectorWin.Properties.Resources.STATUS_DECRYPTIONOK;
                                        break;
                                    case (int)ECHost.EC_METERREADINGS.METERVALUE_DECRYPTED_ERROR:
                                        sData = ECCollectorWin.Properties.Resources.STATUS_DECRYPTIONERROR;
                                        break;
                                }

                                // Appends battery or value problems to the status text;
                                // METERSTATE_NOERROR adds nothing.
                                switch (iReadingStatus)
                                {
                                    case (int)ECHost.METERSTATES.METERSTATE_NOERROR:
                                        break;
                                    case (int)ECHost.METERSTATES.METERSTATE_NOVALUE:
                                        sData += ", " + ECCollectorWin.Properties.Resources.STATUS_VALUEERROR;
                                        break;
                                    case (int)ECHost.METERSTATES.METERSTATE_BATTERYLOW:
                                        sData += ", " + ECCollectorWin.Properties.Resources.STATUS_BATLOW;
                                        break;
                                }

                                // The log line reads "<value><unit> (<status>, <rssi> dbm, #<id>)
                                // @ <time>", with the alias or slot label as header.
                                NewDataPackage(sID, sReadingValue + sMeterDetails + " (" + sData + ", " + sReadingRSSI + " dbm, #" + sReadingID + ") @ " + sReadingTime, "");

                                // XML logging needs both the option and an existing folder. Each
                                // slot writes to its own file "<folder>\EC<slot>.xml".
                                if ((0 < iLog2XML) && (Directory.Exists(XMLLogFolder)))
                                {
                                    try
                                    {
                                        string sLogfile = XMLLogFolder + "\\EC" + iMeterIndex + ".xml";
                                        // The reading is right-aligned into a 12-character mask.
                                        // 123.46 gives "123.5--", and the first five mask
                                        // characters are kept: "-----123.5--". The value is parsed
                                        // with the invariant culture, so it must use '.' as
                                        // decimal separator; a parse failure, or a result longer
                                        // than 12 characters, throws and is swallowed.
                                        string sReadingConvert = "--------.---";
                                        double result = double.Parse(sReadingValue, CultureInfo.InvariantCulture);
                                        int iPart = (int)result;
                                        // This step yields the first decimal digit, rounded. For
                                        // 123.46, iPart is 123 and iPoint is
                                        // (int)(1234.6 + 0.5 - 1230) = 5.
                                        int iPoint = (int)((10.0 * result + 0.5) - (10 * iPart));

                                        if ("Wh" == sMeterDetails)
                                        {
                                            // Watt-hours are logged in thousands with one rounded
                                            // decimal: 12345 gives iPart 12 and iPoint (12345 + 50
                                            // - 12000) / 100 = 3, so "12.3".
                                            iPart = (int)(result) / 1000;
                                            iPoint = ((int)(result + 50.0 - 1000*iPart)) / 100;
                                        }


                                        // Math.Min caps a rounded-up decimal at 9. For 1.96,
                                        // iPoint is 10 and the text becomes "1.9".
                                        string sReadingString = iPart + "." + Math.Min(iPoint, 9) + "--";
                                        sReadingConvert = sReadingConvert.Substring(0, (sReadingConvert.Length - sReadingString.Length)) + sReadingString;
                                        _MyECHost.Log2XMLFile(sLogfile, sReadingConvert, sReadingValue, MySWVersion, "", "", sReadingRSSI, sReadingID, "", iReadingValueScale, "", sData, true);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                                break;
                        }
                    } while (false != _MyECHost.CollectorHasMeterData());
                }
            }

            // On a stick, readings are fetched with GetData4Meter until it returns false; the loop
            // condition asks the stick for a new data list on each round.
            if (null != _MywMBusStick)
            {
                if (false != _MywMBusStick.RefreshMeterDataList())
                {
                    do
                    {
                        sReadingValue = "";
                        iReadingStatus = 0;
                        sID = "";
                        iReadingErrorFlags = 0;
                        sReadingRSSI = "";
                        sReadingID = "";
                        iReadingValueScale = 1;
                        sData = "";
                        sMeterHID = "";
                        sMeterDetails = "";
                        iMeterIndex = 1;

                        TreeViewItem tvit = new TreeViewItem();
                        TreeViewItem tvim = new TreeViewItem();

                        if (false == _MywMBusStick.GetData4Meter(ref iMeterIndex, ref sReadingValue, ref iReadingStatus, ref sID, ref iReadingErrorFlags, ref sReadingRSSI, ref sReadingID, ref iReadingValueScale, ref sMeterHID, (uint)METERDETAILS.OMSLASTREADAT))
                        {
                            break;
                        }

                        // An index of MAXMETERS or above means the sender is not one of the
                        // configured slots. What happens depends on the exact sniffer value: COUNT
                        // logs the number of such packets, DETAILS logs the packet, and anything
                        // else drops it.
                        if (iMeterIndex >= MAXMETERS)
                        {
                            if (iSniffer == (int)IMSTSNIFFER.COUNT)
                            {
                                int iNumberSniffs = _MywMBusStick.GetNumberSniffPackets();
                                if (0 < iNumberSniffs)
                                {
                                    NewDataPackage(ECCollectorWin.Properties.Resources.ACTION_UNKNOWNSENSOR, "" + iNumberSniffs, "");
                                }
                            }
                            if (iSniffer == (int)IMSTSNIFFER.DETAILS)
                            {
                                // For such packets sID holds two space-separated parts, which the
                                // log shows as manufacturer and ident.
                                string[] sArr = sID.Split(' ');
                                switch (iReadingErrorFlags)
                                {
                                    case (int)ECHost.EC_METERREADINGS.METERVALUE_NOTENCRYPTED:
                                        sID = ECCollectorWin.Properties.Resources.STATUS_NOTENCRYPTED;
                                        break;
                                    case (int)ECHost.EC_METERREADINGS.METERVALUE_ENCRYPTED:
                                        sID = ECCollectorWin.Properties.Resources.STATUS_ENCRYPTED;
                                        break;
                                    case (int)ECHost.EC_METERREADINGS.METERVALUE_DECRYPTED_OK:
                                        sID = ECCollectorWin.Properties.Resources.STATUS_DECRYPTIONOK;
                                        break;
                                    case (int)ECHost.EC_METERREADINGS.METERVALUE_DECRYPTED_ERROR:
                                        sID = ECCollectorWin.Properties.Resources.STATUS_DECRYPTIONERROR;
                                        break;
                                    case (int)ECHost.EC_METERREADINGS.METERVALUE_DECRYPTED_INSTALLREQUEST:
                                        sID = ECCollectorWin.Properties.Resources.STATUS_INSTALLREQUEST;
                                        break;
                                }
                                // For an install request only the status is shown, without a
                                // value.
                                NewDataPackage(ECCollectorWin.Properties.Resources.TREE_MANUFACTORER + " " + sArr[0] + " " + ECCollectorWin.Properties.Resources.TREE_IDENTNUMBER + " " + sArr[1], (((int)ECHost.EC_METERREADINGS.METERVALUE_DECRYPTED_INSTALLREQUEST == iReadingErrorFlags) ? "" : sReadingValue) + "(" + sID + ")", "");
                            }
                        }
                        else
                        {
                            // As in the collector branch, the slot label is the default header and
                            // the alias replaces it when present.
                            sData = ECCollectorWin.Properties.Resources.TREE_METERENTRY + iMeterIndex;

                            for (int i = MeterItem.Items.Count - 1; 0 <= i; i--)
                            {
                                tvit = (TreeViewItem)MeterItem.Items.GetItemAt(i);
                                if ((null != tvit) && (iMeterIndex == int.Parse(tvit.Tag.ToString())))
                                {
                                    for (int j = 0; j < tvit.Items.Count; j++)
                                    {
                                        tvim = (TreeViewItem)tvit.Items.GetItemAt(j);
                                        if (null != tvim)
                                        {
                                            string s = tvim.Header.ToString();
                                            string[] sSplit = s.Split(':');

                                            if (1 < sSplit.Length)
                                            {
                                                if (sSplit[0] == ECCollectorWin.Properties.Resources.TREE_TYPE)
                                                {
                                                    switch (sSplit[1])
                                                    {
                                                        case " 0x1":
                                                        case " 0x01":
                                                            sMeterDetails = "l";// Unit;
                                                            break;

                                                        case " 0x2":
                                                        case " 0x02":
                                                            sMeterDetails = "Wh";// Unit;
                                                            break;

                                                        case " 0x3":
                                                        case " 0x03":
                                                            sMeterDetails = "m³"; // Unit;
                                                            break;

                                                        case " 0x7":
                                                        case " 0x07":
                                                            sMeterDetails = "m³"; // Unit;
                                                            break;

                                                        case " 0xF":
                                                        case " 0x0F":
                                                            sMeterDetails = " ";
                                                            break;

                                                        default:
                                                            break;
                                                    }
                                                }

                                                if (sSplit[0] == ECCollectorWin.Properties.Resources.TREE_LASTREAD)
                                                {
                                                    tvim.Header = ECCollectorWin.Properties.Resources.TREE_LASTREAD + ": " + sReadingValue + " " + sMeterDetails;
                                                }
                                                if (sSplit[0] == ECCollectorWin.Properties.Resources.TREE_AT)
                                                {
                                                    DateTime dtNow = DateTime.Now;
                                                    // The stick gives no reading time, so the line shows
                                                    // the PC's local time as day/month/year and
                                                    // zero-padded hours, minutes and seconds.
                                                    tvim.Header = ECCollectorWin.Properties.Resources.TREE_AT + ": " + dtNow.Day + "/" + dtNow.Month + "/" + dtNow.Year + " " + String.Format("{0:00}", dtNow.Hour) + ":" + String.Format("{0:00}", dtNow.Minute) + ":" + String.Format("{0:00}", dtNow.Second);
                                                }
                                                if (sSplit[0] == ECCollectorWin.Properties.Resources.TREE_ALIAS)
                                                {
                                                    if (3 < sSplit[1].Length)
                                                    {
                                                        sData = sSplit[1].Substring(1, sSplit[1].Length - 1);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    break;
                                }
                            }

                            switch (iReadingErrorFlags)
                            {
                                case (int)ECHost.EC_METERREADINGS.METERVALUE_NOTENCRYPTED:
                                    sID = ECCollectorWin.Properties.Resources.STATUS_NOTENCRYPTED;
                                    break;
                                case (int)ECHost.EC_METERREADINGS.METERVALUE_ENCRYPTED:
                                    sID = ECCollectorWin.Properties.Resources.STATUS_ENCRYPTED;
                                    break;
                                case (int)ECHost.EC_METERREADINGS.METERVALUE_DECRYPTED_OK:
                                    sID = ECCollectorWin.Properties.Resources.STATUS_DECRYPTIONOK;
                                    break;
                                case (int)ECHost.EC_METERREADINGS.METERVALUE_DECRYPTED_ERROR:
                                    sID = ECCollectorWin.Properties.Resources.STATUS_DECRYPTIONERROR;
                                    break;
                                case (int)ECHost.EC_METERREADINGS.METERVALUE_DECRYPTED_INSTALLREQUEST:
                                    sID = ECCollectorWin.Properties.Resources.STATUS_INSTALLREQUEST;
                                    break;
                            }
                            switch (iReadingStatus)
                            {
                                case (int)ECHost.METERSTATES.METERSTATE_NOERROR:
                                    break;
                                case (int)ECHost.METERSTATES.METERSTATE_NOVALUE:
                                    sID += ", " + ECCollectorWin.Properties.Resources.STATUS_VALUEERROR;
                                    break;
                                case (int)ECHost.METERSTATES.METERSTATE_BATTERYLOW:
                                    sID += ", " + ECCollectorWin.Properties.Resources.STATUS_BATLOW;
                                    break;
                            }
                            // An install request is logged without value and unit; other readings
                            // show "<value><unit> (<status>, <rssi> dbm, #<id>)".
                            NewDataPackage(sData, ((int)ECHost.EC_METERREADINGS.METERVALUE_DECRYPTED_INSTALLREQUEST == iReadingErrorFlags ? "" : sReadingValue + sMeterDetails) + " (" + sID + ", " + sReadingRSSI + " dbm, #" + sReadingID + ") ", "");

                            if ((0 < iLog2XML) && (Directory.Exists(XMLLogFolder)))
                            {
                                try
                                {
                                    // Same file naming as in the collector branch, with the
                                    // stick's Log2XMLFile doing the writing.
                                    string sLogfile = XMLLogFolder + "\\EC" + iMeterIndex + ".xml";
                                    string sReadingConvert = "--------.---";
                                    double result = double.Parse(sReadingValue, CultureInfo.InvariantCulture);
                                    int iPart = (int)result;
                                    // This is the same conversion as in the collector branch, so
                                    // 123.46 is logged as 123.5 and 12345 Wh as 12.3.
                                    int iPoint = (int)((10.0 * result + 0.5) - (10 * iPart));

                                    if ("Wh" == sMeterDetails)
                                    {
                                        iPart = (int)(result) / 1000;
                                        iPoint = ((int)(result + 50.0 - 1000 * iPart)) / 100;
                                    }

                                    string sReadingString = iPart + "." + Math.Min(iPoint, 9) + "--";
                                    sReadingConvert = sReadingConvert.Substring(0, (sReadingConvert.Length - sReadingString.Length)) + sReadingString;
                                    _MywMBusStick.Log2XMLFile(sLogfile, sReadingConvert, sReadingValue, MySWVersion, "", "", sReadingRSSI, sReadingID, "", iReadingValueScale, "", sID, true);
                                }
                                catch
                                {
                                }
                            }
                        }
                    } while (false != _MywMBusStick.RefreshMeterDataList());
                }
            }
        }

        /// <summary>
        /// Opens the manual. The path is built by replacing "Program\ECCollectorWin.exe" in the
        /// program's location with "Docu\" plus the resource file name, so it only resolves when
        /// the program sits in a folder named Program. If the App Paths registry entry for the
        /// viewer exists, that viewer is started with the resource arguments; otherwise the file is
        /// handed to the shell. A missing file does nothing.
        /// </summary>
        private void OnOpenManual(object sender, RoutedEventArgs e)
        {
            string AssemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase) + "\\" + Path.GetFileName(Assembly.GetExecutingAssembly().GetName().CodeBase);
            RegistryKey myRK = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\App Paths\\AcroRd32.exe");
            string regString = null;
            if (!(myRK == null))
            {
                // GetValue("") reads the key's default value, which holds the viewer's full path.
                regString = myRK.GetValue("").ToString();
                myRK.Close();
            }
            string sFilePath = AssemblyLocation.Replace("file:\\", "");
            sFilePath = sFilePath.Replace("Program\\ECCollectorWin.exe", "Docu\\") + ECCollectorWin.Properties.Resources.HELPFILE;
            if (File.Exists(sFilePath))
            {
                if (regString != null)
                {
                    System.Diagnostics.Process.Start(regString == null ? "" : regString, " " + ECCollectorWin.Properties.Resources.HELPCOMMAND_ECCOLLECTORWIN + " " + ECCollectorWin.Properties.Resources.HELPCOMMAND_QUOTATIONM + sFilePath + ECCollectorWin.Properties.Resources.HELPCOMMAND_QUOTATIONM);
                }
                else
                {
                    System.Diagnostics.Process.Start(sFilePath);
                }
            }
        }

        private void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.F1)
            {
                // F1 opens the manual, the same as the menu entry.
                OnOpenManual(null, null);
            }
        }
        #endregion MainWindow.cs

        #region  Private value
        /// <summary>
        /// Number of manual entries added by OnAddButton; it only grows.
        /// </summary>
        int iNumPackets;
        /// <summary>
        /// Meter count from the last tree build; OnCheckData compares it with the collector's
        /// current count to detect changes.
        /// </summary>
        int iActiveMeters;

        #endregion
        #region Filling of the Scan-DataGrid
        /// <summary>
        /// Log entries bound to DataItems, newest at index 0 and at most MAXITEMSINCOLLECTION long;
        /// NewDataPackage and the delete handlers keep both rules.
        /// </summary>
        ObservableCollection<DataPackage> MyCollection;

        #endregion
    }
}
