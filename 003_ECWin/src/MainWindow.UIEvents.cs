/*
 * Handles the window's connect button, help, seven-segment display interactions, keyboard tooltip
 * changes and label printing. OnAutoConnect toggles between two modes. When a device is connected
 * or a search is running, it stops the search and worker threads, closes the CECHost, saves the
 * INI and resets the UI. Otherwise it reads the serial settings from the INI and tries a direct
 * open, falling back to a background search thread when that fails. The seven-segment panel and a
 * bitmap panel share one area, and ShowSevenSegment switches between them; mouse events load the
 * newest logged BMP into the bitmap panel. Printing first probes the serial ports for a label
 * printer, then prints according to m_OEMCompany.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Shapes;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Reflection;
using Microsoft.Win32;
using System.Resources;
using ECWin.Properties;
using PELLELIO.ECHost;
using PELLELIO.CLabel;
using System.Globalization;

namespace ECWin
{
    public partial class MainWindow : System.Windows.Window
    {
        #region Methods - event driven

        /// <summary>
        /// Handles the EC AUTO CONNECT system event
        /// </summary>
        /// <param name="sender">event originator</param>
        /// <param name="e">event arguments</param>
        private void OnAutoConnect(object sender, System.Windows.RoutedEventArgs e)
        {
            // A connected device or a running search makes this press a disconnect. Everything is
            // torn down and the UI is reset before returning.
            if (m_bConnected || bSearchThreadRunning)
            {
                // Asks the search thread to stop and polls every 100 ms. The counter runs from 100
                // down to 0, so the wait lasts at most 102 sleeps, about ten seconds, before the
                // thread is aborted. The started flag is cleared only on this path.
                if (SearchThread != null)
                    if (SearchThread.IsAlive)
                    {
                        bSearchThreadAborting = true;
                        int i = 100;
                        do
                        {
                            Thread.Sleep(100);
                        } while (i-- >= 0 && SearchThread.IsAlive);
                        if (SearchThread.IsAlive)
                            SearchThread.Abort();
                        SearchThread = null;
                        bSearchThreadStarted = false;
                    }

                // The worker thread is stopped before the host connection below is closed and
                // released.
                StopWorkerThread();
                if (_MyECHost != null)
                {
                    // Sets the device time before closing. A return value of 0 is logged as a
                    // successful action. The host is closed and dropped whatever the result.
                    if ((_MyECHost.ActionSetTime()) == 0)
                        NewEventPackage(Properties.Resources.ACTION_SETTIME, Properties.Resources.ACTION_OK, "");
                    _MyECHost.Close();
                    _MyECHost = null;
                }

                // The INI is saved before the state is cleared. ParseINIFileUI and InitDialog then
                // rebuild the dialog from it.
                SaveINIFile();

                iDeviceStatus = 0;
                m_bConnected = false;
                m_OEMCompany = 0;
                UpdateWindowTitle();
                UpdateAutoConnectButton();
                UpdateOEMLogo();
                ParseINIFileUI();
                InitDialog();
                Reset7SegmentDisplay();
                UpdateDeviceStatus(DeviceNoChange);
                return;
            }

            // From here on, m_ComPort doubles as the outcome of the direct connect. It stays 0
            // when the INI lacks settings or the device check fails, and a 0 selects the search
            // path below.
            m_ComPort = 0;
            m_BaudRate = 0;
            m_SlaveAddress = 0;

            // Config is locked while connecting. AutoConnect stays usable so a second press
            // reaches the disconnect branch above.
            Config.IsEnabled = false;
            AutoConnect.IsEnabled = true;

            string _strComPort = string.Empty;
            string _strBaudrate = string.Empty;
            string _strProtocoll = string.Empty;
            string _strParity = string.Empty;
            string _strStopbit = string.Empty;
            string _strSlaveAdr = string.Empty;

            iDeviceStatus = 0;
            iDeviceTask = DeviceInstallation;
            UpdateTick = ReadingUpdateInSec;
            iDeviceRetryCounter = 0;
            iOCRReadingCounter = 0;
            Timeout = 8;

            if (iUsesSimulator>0)
                NewEventPackage(Properties.Resources.ACTION_CONNECT, Properties.Resources.ACTION_USESSIMULATOR, "");

            Reset7SegmentDisplay();

            // A search thread that is still alive ends this press early, with the settings zeroed
            // and Config still disabled.
            if (SearchThread != null)
                if (SearchThread.IsAlive)
                    return;

            if (_MyECHost != null)
            {
                _MyECHost.Close();
                _MyECHost = null;
            }

            // Picks the INI section, e.g. iInstance 2 gives "ECCam2" and iInstance 0 gives plain
            // "ECCam".
            string keyString = "ECCam";
            if (iInstance > 0)     // if --install n, then read 
                keyString += iInstance;

            // Each key is read into a fresh 255-character buffer. TrimEnd removes the trailing
            // spaces and NULs around the returned value.
            char[] charsToTrim = { ' ', '\0' };
            string sTemp = new string(' ', 255);

            GetPrivateProfileString(keyString, "COM", "", sTemp, 255, IniName);
            _strComPort = sTemp.TrimEnd(charsToTrim);

            sTemp = new string(' ', 255);
            GetPrivateProfileString(keyString, "Baudrate", "", sTemp, 255, IniName);
            _strBaudrate = sTemp.TrimEnd(charsToTrim);

            sTemp = new string(' ', 255);
            // Protocol is the only key with a default ("0"). Every other key defaults to empty,
            // which the check below treats as missing.
            GetPrivateProfileString(keyString, "Protocol", "0", sTemp, 255, IniName);
            _strProtocoll = sTemp.TrimEnd(charsToTrim);

            sTemp = new string(' ', 255);
            GetPrivateProfileString(keyString, "Parity", "", sTemp, 255, IniName);
            _strParity = sTemp.TrimEnd(charsToTrim);

            sTemp = new string(' ', 255);
            GetPrivateProfileString(keyString, "Stopbit", "", sTemp, 255, IniName);
            _strStopbit = sTemp.TrimEnd(charsToTrim);

            sTemp = new string(' ', 255);
            GetPrivateProfileString(keyString, "SlaveAddress", "", sTemp, 255, IniName);
            _strSlaveAdr = sTemp.TrimEnd(charsToTrim);

            // All keys except Protocol must be non-empty; otherwise m_ComPort stays 0 and a search
            // starts.
            if ((_strComPort.Length > 0) && (_strBaudrate.Length > 0) && (_strParity.Length > 0)
                                    && (_strStopbit.Length > 0) && (_strSlaveAdr.Length > 0))
            {
                // A non-numeric value makes Parse throw out of this handler. The INI port is also
                // kept in m_ComPortfromINI.
                m_ComPort = m_ComPortfromINI = (uint)int.Parse(_strComPort);
                // A Protocol of "1" folds WIREDMBUSMODE into the baud value, e.g. Baudrate 2400
                // becomes 2400 + WIREDMBUSMODE. Any other Protocol leaves the baud value as read.
                m_BaudRate = uint.Parse(_strBaudrate) + (_strProtocoll == 1.ToString()? WIREDMBUSMODE:0);		//Baudrate
                m_Parity = (uint)int.Parse(_strParity);			//Parity
                m_Stopbit = (uint)int.Parse(_strStopbit);			//StopBit
                m_SlaveAddress = (uint)int.Parse(_strSlaveAdr);	//Slave Address

                // In slave-search mode, the last search result replaces every INI setting except
                // the COM port.
                if (m_SearchMode == SEARCHSLAVE)
                {
                    m_SlaveAddress = m_SearchSlaveAdr;
                    m_BaudRate = m_SearchBaud + (m_SearchProt == MBUSPROTOCOL? WIREDMBUSMODE:0);		//Baudrate
                    m_Parity = m_SearchParity;			//Parity
                    m_Stopbit = m_SearchStopbit;			//StopBit
                }

                if (_MyECHost != null)
                {
                    _MyECHost.Close();
                    _MyECHost = null;
                }
                _MyECHost = new CECHost();

                // The checks short-circuit, so the identity checks run only after a positive Open
                // result. Any failure closes the host and zeroes m_ComPort to select the search
                // path.
                if ((_MyECHost.Open(m_ComPort, m_BaudRate, m_Parity, m_Stopbit, m_SlaveAddress, iUsesSimulator) <= 0)
                    || (_MyECHost.SAIDENTIFIER != _MyECHost.GetManufacturerIdentification())
                    || (_MyECHost.IsAppTypeSensor() == false)
                    )
                {
                    _MyECHost.Close();
                    _MyECHost = null;
                    m_ComPort = 0;
                }
            }

            if (m_ComPort==0)
            { 
                // connection problem? -> Search with threaded function
                StatusInfo.Text = Properties.Resources.STATUS_SEARCH;
                StatusInfo.Foreground = new SolidColorBrush(Colors.Orange);
                bSearchThreadAborting = false;
                bSearchThreadRunning = false;
                // A background thread does not keep the process alive when the window closes.
                SearchThread = new System.Threading.Thread(MySearchThread);
                SearchThread.IsBackground = true;

                // With a German INI language, the search thread gets de-DE culture. Resource
                // strings it looks up then come from the German set.
                if(LanguageFromINI=="de")
                {
                    var culture = new System.Globalization.CultureInfo("de-DE");

                    // Set the culture of the thread
                    SearchThread.CurrentCulture = culture;

                    // Set the UI culture of the thread
                    SearchThread.CurrentUICulture = culture;
                }

                // The started flag is set before Start, so it is already true once the thread can
                // run.
                bSearchThreadStarted = true;
                SearchThread.Start();
                iDeviceTask = DeviceSearch;
                iDeviceStatus = 0x6010;

                // Spins on the UI thread until the search thread is running or has already ended,
                // so later IsAlive checks, such as the one that stops a second search, already see it.
                do
                {
                } while (!SearchThread.IsAlive && !SearchThread.Join(0));
            }
            else
            {
                // no connection problem wait for processing
                Mouse.OverrideCursor = Cursors.Wait;

                // This runs synchronously on the UI thread under the wait cursor. The cursor is
                // restored only when the call returns normally.
                OnConnectwithDetails(m_ComPort, m_BaudRate, m_Parity, m_Stopbit, m_SlaveAddress, iUsesSimulator);

                Mouse.OverrideCursor = null;

                // After a direct connect, the logger data is checked in auto-connect mode. An
                // install requested on the command line is then handled; the flag is passed by ref
                // so the callee can change it.
                CheckOCRLoggerData(LoggerQuestion.AUTOCONNECT);

                CheckAutoInstallCommandline(ref bAutoInstallonConnect);
            }

            // Both connect paths refresh the button here. The disconnect path already did so
            // before returning.
            UpdateAutoConnectButton();
        }


        /// <summary>
        /// Builds the help path from the executable's code base. For example,
        /// "file:\C:\App\Program" plus "ECWin.exe" becomes "C:\App\Docu\" + HELPFILE. If the
        /// executable is not in a "Program" folder, the replace leaves the path as is and the
        /// existence check decides.
        /// </summary>
        private void OnOpenDocu(object sender, System.Windows.RoutedEventArgs e)
        {
            string sDLLFile = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase) +
                "\\" + System.IO.Path.GetFileName(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase);
            string sHlpFile = sDLLFile.Replace(@"file:\", "");
            sHlpFile = sHlpFile.Replace(@"Program\ECWin.exe", @"Docu\") + Properties.Resources.HELPFILE;

            if (File.Exists(sHlpFile))
            {
                // A separate CECHost is created only to browse to the file. OnOpenManual then
                // opens the same file as well.
                CECHost _MyPDFViewer = new CECHost();
                _MyPDFViewer.BrowseToFile(sHlpFile);
                OnOpenManual(null, null);
            }
        }

        /// <summary>
        /// Opens the help file with the PDF reader registered under App Paths, passing the help
        /// command, zoom and quoted path. When no entry exists, the shell opens the file by its
        /// association. Nothing happens when the file is missing.
        /// </summary>
        private void OnOpenManual(object sender, System.Windows.RoutedEventArgs e)
        {
            string sDLLFile = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase) +
                "\\" + System.IO.Path.GetFileName(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase);

            RegistryKey rk = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\App Paths\\AcroRd32.exe");
            string result = null;

            // If the RegistryKey exists I get its value
            // or null is returned.
            if (rk != null)
            {
                // The empty name reads the key's default value, which holds the reader executable
                // path.
                result = rk.GetValue("").ToString();
                rk.Close();
            }

            string sHlpFile = sDLLFile.Replace(@"file:\", "");
            sHlpFile = sHlpFile.Replace(@"Program\ECWin.exe", @"Docu\")+Properties.Resources.HELPFILE;

            if (File.Exists(sHlpFile))
            {
                if (result != null)
                    System.Diagnostics.Process.Start(result, " " + Properties.Resources.HELPCOMMAND_ECWIN + Properties.Resources.HELPCOMMAND_ZOOM + " " + Properties.Resources.HELPCOMMAND_QUOTATIONM + sHlpFile + Properties.Resources.HELPCOMMAND_QUOTATIONM);
                else
                    System.Diagnostics.Process.Start(sHlpFile);
            }
        }

        /// <summary>
        /// Returns the most recently written file that matches the search pattern in suffix (e.g.
        /// "*.bmp"), searching subfolders recursively. An empty folder yields null, which sorts as
        /// DateTime.MinValue, so the result is null only when no file matches anywhere.
        /// </summary>
        private static System.IO.FileInfo GetNewestFile(DirectoryInfo directory, string suffix)
        {
            return directory.GetFiles(suffix)
                   .Union(directory.GetDirectories().Select(d => GetNewestFile(d, suffix)))
                   .OrderByDescending(f => (f == null ? DateTime.MinValue : f.LastWriteTime))
                   .FirstOrDefault();
        }

        /// <summary>
        /// Selects the background style from the window resources for the two device generations. A
        /// missing key assigns null, and any exception is swallowed.
        /// </summary>
        private void UpdateAppBackground(bool EC2)
        {
            try
            {
                if (EC2)
                    stackPanelEC.Style = Resources["EnergyCam2Background"] as Style;
                else
                    stackPanelEC.Style = Resources["EnergyCamBackground"] as Style;
            }
            catch 
            {
            }
        }
   
        /// <summary>
        /// The seven-segment panel and the bitmap panel, each with its border, are always shown one
        /// at a time.
        /// </summary>
        private void ShowSevenSegment(bool bShow)
        {

            if(bShow)
            {
                stackPanelBitmapDisplay.Visibility = stackPanelBitmapDisplayBorder.Visibility = System.Windows.Visibility.Collapsed;
                stackPanelSevenSegment.Visibility = stackPanelSevenSegmentBorder.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                stackPanelBitmapDisplay.Visibility = stackPanelBitmapDisplayBorder.Visibility = System.Windows.Visibility.Visible;
                stackPanelSevenSegment.Visibility = stackPanelSevenSegmentBorder.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Loads the image with OnLoad caching, so the file is read fully at EndInit rather than on
        /// later access. The panels then swap: if the bitmap panel was visible, the seven-segment
        /// view is shown, and otherwise the bitmap. A bad URI or unreadable file is swallowed and
        /// leaves the display unchanged.
        /// </summary>
        private void Update7SegmentImageSource(string sImageSource)
        {
            try
            {
                BitmapImage myBitmapImage = new BitmapImage();
                myBitmapImage.BeginInit();
                myBitmapImage.UriSource = new Uri(sImageSource);
                myBitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                myBitmapImage.EndInit();
                BitmapDisplay.Source = myBitmapImage;

                if (stackPanelBitmapDisplay.Visibility == System.Windows.Visibility.Visible)
                    ShowSevenSegment(true);
                else
                    ShowSevenSegment(false);

            }
            catch 
            {
            }

        }

        //SevenSegmentOnMouseEnter7S
        private void SevenSegmentOnMouseEnter7S(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Hovering the visible seven-segment view swaps it for the last logged BMP, but only
            // with both BMP and XML logging checked. Leaving the bitmap panel switches back.
            if(stackPanelSevenSegment.Visibility == System.Windows.Visibility.Visible)
            {
                if (_MyECHost != null)
                {

                    if (Log2BMP.IsChecked == true && Log2XML.IsChecked == true)
                    {
                        string sImageSource = "";
                        if (_MyECHost.BrowseToLastBMP(ref sImageSource))
                            Update7SegmentImageSource(sImageSource);
                    }
                }
            }
        }
        //SevenSegmentOnMouseLeaveBMP
        private void SevenSegmentOnMouseLeaveBMP(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ShowSevenSegment(true);
        }
        //SevenSegmentOnMouseLeave7S
        private void SevenSegmentOnMouseLeave7S(object sender, System.Windows.Input.MouseEventArgs e)
        {
        }
        //SevenSegmentOnMouseEnterBMP
        private void SevenSegmentOnMouseEnterBMP(object sender, System.Windows.Input.MouseEventArgs e)
        {
        }
        //SevenSegmentOnMouseDown
        private void SevenSegmentOnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double-click shows the last BMP reported by the host. Failing that, it shows the
            // newest BMP in a per-device log folder.
            if(e.ClickCount >= 2)
            {
                if (_MyECHost != null)
                {
                    if (Log2BMP.IsChecked == true && Log2XML.IsChecked == true)
                    {
                        string sImageSource = "", sFilePath;
                        System.IO.FileInfo fi;
                        if (_MyECHost.BrowseToLastBMP(ref sImageSource))
                            Update7SegmentImageSource(sImageSource);
                        else
                        {
                            try
                            {
                                sFilePath = "";
                                // The folder is the XML log's folder plus the last four serial
                                // characters, e.g. "C:\Logs\ec.xml" with serial "12345678" gives
                                // "C:\Logs\5678\". Several failures throw into the empty catch: no
                                // BMP found (fi is null), a serial shorter than four characters,
                                // or a missing subfolder.
                                if (IsFileDefined(XMLLogFile) && Directory.Exists(System.IO.Path.GetDirectoryName(XMLLogFile)))
                                {
                                    sFilePath = System.IO.Path.GetDirectoryName(XMLLogFile) + @"\" + m_MySN.Substring(m_MySN.Length - 4, 4) + @"\";
                                    fi = GetNewestFile(new DirectoryInfo(sFilePath), "*.bmp");
                                    sImageSource = fi.FullName;
                                    Update7SegmentImageSource(sImageSource);     // displaying single image friom File Exploerer
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                    else
                        ShowSevenSegment(true);
                }
            }
        }
        //Key_F1: Docu
        private void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // F1 opens the documentation. Holding left Shift switches the Install and Browse
            // tooltips to their Shift variants, which OnKeyUp restores.
            if (e.Key == System.Windows.Input.Key.F1)
                OnOpenDocu(null, null);
            if (e.Key == System.Windows.Input.Key.LeftShift)
            {
                Install.ToolTip = Properties.Resources.TOOLTIP_INSTALLSHIFT;
                Browse.ToolTip = Properties.Resources.TOOLTIP_SHOWBMP;
            }
        }
        //Key_Up: tooltips
        private void OnKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Releasing left Ctrl restores only the Install tooltip. Releasing left Shift restores
            // both tooltips.
            if (e.Key == System.Windows.Input.Key.LeftCtrl)
                Install.ToolTip = Properties.Resources.TOOLTIP_INSTALL;
            if (e.Key == System.Windows.Input.Key.LeftShift)
            {
                Install.ToolTip = Properties.Resources.TOOLTIP_INSTALL;
                Browse.ToolTip = Properties.Resources.TOOLTIP_LOGXML;
            }
        }

        #endregion

        #region Methods - private

        //SearchPrinter()
        private bool SearchPrinter()
        {
            // Probes every serial port, trying 115200 then 9600 baud, and stops at the first port
            // that reports a firmware version above 0. Returns false when no port answers or none
            // exist.
            CLabel _MyLabel = null;
            _MyLabel = new CLabel();

            bool bPrinterDetected = false;
            string[] SerialPorts = SerialPort.GetPortNames();
            int[] BaudRates = { 115200, 9600 };
            for (uint j = 0; j < SerialPorts.Length; j++)
            {
                for (uint i = 0; i < BaudRates.Length; i++) //first search by newest FW for new protocol
                    if (_MyLabel.GetPrinterFirmwareVersion(SerialPorts[j], BaudRates[i]) > 0)
                    {
                        bPrinterDetected = true;
                        break;

                    }
                if (bPrinterDetected)
                    break;
            }
            return bPrinterDetected;
        }

        private void OnPrint(object sender, System.Windows.RoutedEventArgs e)
        {
            // Every exception in printing is swallowed, so a failure simply produces no label.
            try
            {
                #region Logging
                        if(_MyECHost!=null)
                        {
                            int iError = 0;
                            long lIDNumber = GetwMBUSIdentNumber();
                            // Later assignments win. For example, a cable version with the data
                            // logger enabled gets 1011, not 1003.
                            int iProductID = 1000;

                            if (_MyECHost.IsCableVersion())
                                iProductID = 1003;           // product ID of the cable version

                            if(IsDataLoggerEnabled())
                                iProductID = 1011;           // product ID with data logger

                            if (Directory.Exists(MyAppPath))
                            {
                                CLabel _MyLabel = null;

                                // Uses the same probe as SearchPrinter, but remembers the port and
                                // baud rate that answered. Without a printer, the handler returns
                                // silently.
                                string[] SerialPorts = SerialPort.GetPortNames();
                                int[] BaudRates = { 115200, 9600 };
                                bool bComPortConnected = false;
                                int iBaudRate = 0;
                                string sComPort ="";
                                _MyLabel = new CLabel();
                                for (uint j = 0; j < SerialPorts.Length; j++)
                                {
                                    for (uint i = 0; i < BaudRates.Length; i++)
                                        if (_MyLabel.GetPrinterFirmwareVersion(SerialPorts[j], BaudRates[i]) > 0)
                                        {
                                            bComPortConnected = true;
                                            iBaudRate = BaudRates[i];
                                            sComPort = SerialPorts[j];
                                            break;
                                        }
                                    if (bComPortConnected)
                                        break;
                                }

                                if (bComPortConnected == false)
                                    return;

                                if (m_OEMCompany == 256)
                                { 
                                    int skip = 756;         // lines skipped at file start
                                    int stopLine = 800;     // last line printed
                                    string sLine;

                                    FileStream fs = new FileStream(@"C:\Develop\PelleLio\EnergyCam\docu\spec\JALBETIX\Seriennummern und Key´s von 101 bis 1100 für PelleLio.csv", FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                    using (StreamReader sr = new StreamReader(fs, Encoding.UTF8, true, 128))
                                    {
                                    for (int iLine = 0; iLine < skip; iLine++)
                                    {
                                        sLine = sr.ReadLine();
                                        if (sLine == null)
                                            return;
                                    }

                                    for (int iLine = skip; iLine <= stopLine; iLine++)
                                    {
                                        sLine = sr.ReadLine();
                                        if (sLine == null)
                                            return;

                                        string[] sFields = sLine.Split(';');
                                        // Field 0 needs at least 12 characters. The first 4 are
                                        // passed as a prefix, and the next 8 are parsed as hex,
                                        // e.g. "XXXX0001A2B3" gives 0x0001A2B3 = 107187. A short
                                        // field or fewer than three fields throws, and the outer
                                        // catch ends the batch; the file is closed on the way out.
                                        _MyLabel = new CLabel("Mach4", sComPort, iBaudRate, 0, sFields[0], sFields[2], sFields[0].Substring(0, 4), (long)uint.Parse(sFields[0].Substring(4, 8), NumberStyles.AllowHexSpecifier));
                                        // The label file is created in MyAppPath. The executable's
                                        // folder, with the "file:\" prefix removed, is passed as
                                        // the second argument.
                                        iError = _MyLabel.CreateCELabelFileEC14JALBETIX(MyAppPath, System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase).Replace(@"file:\", ""));
                                        _MyLabel.PrintLabelFiles(MyAppPath, iError, false);
                                    }
                                    sr.Close();
                                    return;
                                    }
                                }
                                if (m_OEMCompany == 512)
                                { 
                                    // Skips skip - 1 = 225 lines. The loop runs once, for iLine
                                    // 226, so only the 226th line of the comma-separated file is
                                    // printed.
                                    int skip = 226;             // skipStart
                                    int stopLine = 226;         // max counter
                                    int iLabelCounter = 4021;
                                    string sLine;

                                    FileStream fs = new FileStream(@"C:\Develop\PelleLio\EnergyCam\docu\spec\TALDEZA\Q12017\2017-01-10-energycam_device.txt", FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                    using (StreamReader sr = new StreamReader(fs, Encoding.UTF8, true, 128))
                                    {
                                    for (int iLine = 0; iLine < skip - 1; iLine++)
                                    {
                                        sLine = sr.ReadLine();
                                        if (sLine == null)
                                            return;
                                    }

                                    for (int iLine = skip; iLine <= stopLine; iLine++)
                                    {
                                        sLine = sr.ReadLine();
                                        if (sLine == null)
                                            return;

                                        string[] sFields = sLine.Split(',');
                                        // Field 0 is uppercased as the serial, and field 1 is
                                        // passed both raw and uppercased. A line with fewer than
                                        // two fields throws into the outer catch.
                                        _MyLabel = new CLabel("Mach4", sComPort, iBaudRate, iLabelCounter, sFields[0].ToUpper(), sFields[1], sFields[1].ToUpper(), 0L);
                                        if (iLabelCounter < 4025)
                                            iError = _MyLabel.CreateCELabelFileEC14TALDEZA(MyAppPath, System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase).Replace(@"file:\", ""));
                                        else
                                            iError = _MyLabel.CreateCELabelFileEC24TALDEZA(MyAppPath, System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase).Replace(@"file:\", ""));
                                        _MyLabel.PrintLabelFiles(MyAppPath, iError, false);
                                    }
                                    sr.Close();
                                    return;
                                    }
                                }

                                // For m_OEMCompany 0, one label is printed for the connected
                                // device. Holding either Shift key selects the "A4+" layout
                                // instead of "Mach4".
                                if (m_OEMCompany == 0)
                                {
                                    if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) ||
                                        System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift))
                                    {
                                        _MyLabel = new CLabel("A4+", sComPort, iBaudRate, iProductID, m_MySN, "0", "0", lIDNumber);
                                    }
                                    else
                                    {
                                        _MyLabel = new CLabel("Mach4", sComPort, iBaudRate, iProductID, m_MySN, "0", "0", lIDNumber);
                                    }
                                    iError = _MyLabel.CreateCELabelFileEC2(MyAppPath, System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase).Replace(@"file:\", ""));
                                }
                                // Prints the label files in MyAppPath, passing along the result of
                                // the file creation.
                                if (_MyLabel != null)
                                    _MyLabel.PrintLabelFiles(MyAppPath, iError, false);
                            }
                        } 
                #endregion
            }
            catch
            {
            }
        }

        #endregion
    }
}
