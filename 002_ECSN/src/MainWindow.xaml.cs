/*
 * Code-behind for a WPF window that turns a 19-character serial number into a device ID with a
 * wM-Bus ident number, and turns a device ID back into a serial number, all through a CECHost
 * instance. At startup it reads a DONGLECOM= port from the command line. If a port is given, it
 * briefly opens a dongle on that port to compute a logger feature value, then closes it again. The
 * serial check fills the CPUID, WMBUSID, Key and Status fields. The reverse calculation parses the
 * CPUID text, so it relies on the layout the check wrote there.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.IO;
using System.Globalization;
using PELLELIO.ECHost;
using ECSN.Properties;
using System.Reflection;

using System.Diagnostics;

namespace ECSN
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        // result code used when the serial number could not be decoded at all
        private const long DECODE_FAILED = 7;

        /// <summary>
        /// Logger feature value computed from the dongle's serial ID; stays 0 when no port is given
        /// or the dongle checks fail, and UpdateWindow verifies it to decide the window layout.
        /// </summary>
        private uint uiLoggerFeature = 0;
        /// <summary>
        /// COM port number parsed from the command line; 0 means no dongle, which disables the
        /// connect step and the Key output.
        /// </summary>
        private uint m_DongleCom = 0;
        private PELLELIO.ECHost.CECHost _MyECHost;
        #region Constructor/Destructor

        /// <summary>
        /// Constructor.
        /// </summary>
        public MainWindow()
        {
            // Must run first, because every later step reads or writes XAML controls.
            InitializeComponent();

            // Parse the applications command line arguments
            ParseCommandline();

            // connect to the dongle on the COM port given on the command line
            OnConnect2DongleCOM();

            // creates a new instance of the 'CECHost'-class to have access to the mbus functionality of the device
            _MyECHost = new PELLELIO.ECHost.CECHost();

            // update calc key input field (dis/enables the calc key)
            UpdateCalc();

            // Runs after the dongle step, so it sees the final uiLoggerFeature.
            UpdateWindow();
        }
        #endregion

        #region Getter

        /// <summary>
        /// Returns the last component of the assembly version, for example "4" for version 1.2.3.4.
        /// </summary>
        public static string GetProductBuild()
        {
            string msgB = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string[] words = msgB.Split('.');
            return (words[words.Length - 1]);
        }
        public static string GetDataLoggerBuild()
        {
            // Hard coded in this release
            return ("13693");
        }
        #endregion

        #region Operation functions

        public void UpdateWindow()
        {
            System.Windows.Application.Current.MainWindow.Title = "ECSN [Build: " + GetProductBuild() + "]";

            // The enlarged layout with stackPanel21 shown is used only when the host exists and
            // VerifyLoggerCRC accepts uiLoggerFeature for build 13693.
            if (_MyECHost!= null && _MyECHost.VerifyLoggerCRC( uiLoggerFeature, Convert.ToUInt32(GetDataLoggerBuild()) ) )
            {
                this.stackPanel16.Height = 130;
                this.Height = 210;
                this.stackPanel21.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                this.stackPanel16.Height = 104;
                this.Height = 170;
            }
        }


        /// <summary>
        /// Scans every argument containing DONGLECOM=, so the last matching argument wins.
        /// </summary>
        private void ParseCommandline()
        {

            string[] argv2 = Environment.GetCommandLineArgs();

            for (int i = 0; i < argv2.Length; ++i)
            {
                if (argv2[i].Contains("DONGLECOM="))
                {
                    try
                    {
                        // Tries two digits first: "DONGLECOM=12" gives 12.
                        m_DongleCom = Convert.ToUInt16(argv2[i].Substring("DONGLECOM=".Length, 2));
                    }
                    catch
                    {
                        m_DongleCom = 0;
                    }

                    // A two-character read fails or yields 0 for a one-digit port: "DONGLECOM=3"
                    // throws on the short substring and "DONGLECOM=3x" fails to parse, so both
                    // fall back to the single character 3.
                    if (m_DongleCom == 0)
                    {
                        try
                        {
                            m_DongleCom = Convert.ToUInt16(argv2[i].Substring("DONGLECOM=".Length, 1));
                        }
                        catch
                        {
                            m_DongleCom = 0;
                        }
                    }
                }
            }
        }

        // Connect to COM-Port by using the dongle
        private void OnConnect2DongleCOM()
        {
            if (m_DongleCom > 0)	// port found: OK
            {
                if (_MyECHost != null)
                {
                    _MyECHost.Close();
                    _MyECHost = null;
                }
                // A fresh host is used just for this probe.
                _MyECHost = new CECHost();

                // Opens at 115200 baud and needs all three checks: open result above 0, matching
                // manufacturer identification, and sensor application type.
                if (_MyECHost.Open(m_DongleCom, 115200, 0, 0, 1, 0) > 0
                    && _MyECHost.SAIDENTIFIER == _MyECHost.GetManufacturerIdentification()
                    && _MyECHost.IsAppTypeSensor())
                {
                    long HWSerialID = _MyECHost.GetSerialID();
                    // Only this value outlives the probe.
                    uiLoggerFeature = _MyECHost.CalcLoggerCRC(HWSerialID, Convert.ToUInt32(GetDataLoggerBuild()));
                }

                // The host is always closed and dropped here, so the constructor creates a new one
                // afterwards.
                if (_MyECHost != null)
                {
                    _MyECHost.Close();
                    _MyECHost = null;
                }
            }
        }

        private void textBoxSN_TextChanged(object sender, RoutedEventArgs e)
        {
            string PCBAdress = SN.Text;

            try
            {
                // Only length is checked; a 19-character string enables the check button whatever
                // its content.
                if (PCBAdress.Length != 19)
                {
                    SN.Foreground = new SolidColorBrush(Colors.Red);
                    // SNCHECK may not be assigned yet when this handler fires, so it is
                    // null-checked.
                    if (SNCHECK != null)
                        SNCHECK.IsEnabled = false;
                }
                else
                {
                    SN.Foreground = new SolidColorBrush(Colors.Black);
                    if (SNCHECK != null)
                        SNCHECK.IsEnabled = true;
                }
            }
            catch (System.FormatException)
            {
                SN.Foreground = new SolidColorBrush(Colors.Red);
                if (SNCHECK != null)
                    SNCHECK.IsEnabled = false;
            }
        }

        /// <summary>
        /// Calculates the device id from the SN
        /// </summary>
        private void OnSNCHECK(object sender, RoutedEventArgs e)
        {
            string PCBAdress = "";
            PCBAdress = SN.Text;
            byte bPhysConf = 0;
            int iTeamNumber = 0;

            SN.Foreground = new SolidColorBrush(Colors.Black);
            long idecode;
            int iFeature = 0;
            byte hFeature = 0;

            if (_MyECHost != null)
            {
                try
                {
                    if (PCBAdress.Length == 19)
                    {
                        // PCBAdress, bPhysConf and iTeamNumber are passed by ref and read back as
                        // outputs.
                        idecode = _MyECHost.SerialNumber2ID(ref PCBAdress, ref bPhysConf, ref iTeamNumber);
                        switch (idecode)
                        {
                            // These four result codes all count as decodable and fill the outputs;
                            // only the status colours below tell them apart.
                            case CTYPE.T_OK:
                            case CTYPE.T_NOK_PARAM_ERROR:
                            case CTYPE.T_NOK_MBUS_PARITY_ME:
                            case CTYPE.T_NOK_NO_ANSWERFRAME:
                                CPUID.Text = PCBAdress;
                                // Produces the layout that UpdateCalc and OnSNCALC parse: ID, then
                                // " - C - " when bPhysConf is above 0, otherwise " - R - ", then
                                // the team number.
                                CPUID.Text += " - " + (bPhysConf > 0 ? "C" : "R") + " - " + iTeamNumber;

                                uint WM = _MyECHost.GetwMBUSIdentNumber(true);
                                if (m_DongleCom > 0)
                                {
                                    // Only a hex ID starting with "0x" gets a feature key;
                                    // otherwise hFeature and iFeature stay 0 and the key reads
                                    // "0000000".
                                    if (PCBAdress.StartsWith("0x"))
                                    {
                                        iFeature = _MyECHost.CalcLoggerCRC(long.Parse(PCBAdress.Substring(2), NumberStyles.AllowHexSpecifier), Convert.ToUInt32(GetDataLoggerBuild()));
                                        hFeature = _MyECHost.CalcLoggerCRCChecksum(iFeature);
                                    }
                                    // Two-digit checksum followed by a five-digit feature:
                                    // hFeature 7 and iFeature 1234 give "0701234".
                                    Key.Text = string.Format("{0:00}{1:00000}", hFeature, iFeature);
                                }

                                WMBUSID.Text = string.Format("{0:X08}", WM);
                                break;

                            default:
                                CPUID.Text = Properties.Resources.DIALOG_NOVALIDSN;
                                WMBUSID.Text = "";
                                break;
                        }
                    }
                    else
                    {
                        CPUID.Text = Properties.Resources.DIALOG_NOVALIDSN;
                        // Catching here lets the status and colour switches below fall through to
                        // their red default cases.
                        idecode = DECODE_FAILED;
                    }
                }
                catch (Exception)
                {
                    CPUID.Text = Properties.Resources.DIALOG_NOVALIDSN;
                    idecode = DECODE_FAILED;
                }


                // Green for T_OK, orange with the numeric code for the three partial results, red
                // for anything else.
                switch (idecode)
                {
                    case CTYPE.T_OK:
                        Status.Text = Properties.Resources.DIALOG_DECODINGOK;
                        Status.Foreground = new SolidColorBrush(Colors.Green);
                        break;

                    case CTYPE.T_NOK_PARAM_ERROR:
                        Status.Text = Properties.Resources.DIALOG_DECODINGWITH + " " + idecode + " " + Properties.Resources.DIALOG_DECODINGERROR;
                        Status.Foreground = new SolidColorBrush(Colors.Orange);
                        break;

                    case CTYPE.T_NOK_MBUS_PARITY_ME:
                    case CTYPE.T_NOK_NO_ANSWERFRAME:
                        Status.Text = Properties.Resources.DIALOG_DECODINGWITH + " " + idecode + " " + Properties.Resources.DIALOG_DECODINGERRORS;
                        Status.Foreground = new SolidColorBrush(Colors.Orange);
                        break;

                    default:
                        Status.Text = Properties.Resources.DIALOG_DECODINGNOTPOSSIBLE;
                        Status.Foreground = new SolidColorBrush(Colors.Red);
                        break;
                }

                switch (idecode)
                {
                    case CTYPE.T_OK:
                        CPUID.Foreground = new SolidColorBrush(Colors.Green);
                        break;

                    case CTYPE.T_NOK_PARAM_ERROR:
                    case CTYPE.T_NOK_MBUS_PARITY_ME:
                    case CTYPE.T_NOK_NO_ANSWERFRAME:
                        CPUID.Foreground = new SolidColorBrush(Colors.Orange);
                        break;

                    default:
                        CPUID.Foreground = new SolidColorBrush(Colors.Red);
                        break;
                }

                // Re-evaluates the calc button from the new CPUID text.
                UpdateCalc();
            }
        }

        private void UpdateCalc()
        {
            // 26 characters matches an 18-character ID, the 7-character " - C - " or " - R - "
            // part, and a one-digit team number.
            SNCALC.IsEnabled = CPUID.Text.Length == 26 ? true : false;
        }

        private void OnSNCALC(object sender, RoutedEventArgs e)
        {
            string PCBAdress = "";
            string DeviceID = "";
            byte PhysicalConfiguration = 0;
            int TeamNumber = 0;
            byte iDecodingKind = 0;

            PCBAdress = this.CPUID.Text;
            // Repeats the length check, because the button state could be stale.
            if (_MyECHost != null && CPUID.Text.Length == 26)
            {
                // Strips a leading label made of I, D, space, '=' and ':' characters, then any
                // trailing dashes and spaces.
                DeviceID = PCBAdress.TrimStart(new char[] { 'I', 'D', ' ', '=', ':' });
                PCBAdress = DeviceID.TrimEnd(new char[] { '-', ' ' });

                // Index 19 holds the dash after the space that follows the 18-character ID, so "-
                // C" or "- R" identifies the configuration.
                if (PCBAdress.Substring(19, 3) == "- C")
                {
                    PhysicalConfiguration = 1;
                    iDecodingKind++;
                }

                if (PCBAdress.Substring(19, 3) == "- R")
                    iDecodingKind++;

                // Reads from index 24, which includes the space before the digit; int.Parse
                // accepts the leading space, so " 5" gives 5.
                TeamNumber = int.Parse(PCBAdress.Substring(24, PCBAdress.Length - 24));

                DeviceID = PCBAdress.Substring(0, 18);
                // If neither marker matched, iDecodingKind stays 0 and the text is rejected in
                // red.
                if (DeviceID.Length != 18 || iDecodingKind == 0)
                {
                    CPUID.Foreground = new SolidColorBrush(Colors.Red);
                    return;
                }

                // DeviceID is passed by ref and receives the serial number written back to SN.
                _MyECHost.GetSerialNumber(ref DeviceID, 0, PhysicalConfiguration, TeamNumber);
                this.SN.Text = DeviceID;

                this.CPUID.Foreground = new SolidColorBrush(Colors.Black);
                this.SN.Foreground = new SolidColorBrush(Colors.Green);
            }
        }

        private void OnOpenManual(object sender, RoutedEventArgs e)
        {
            // CodeBase is a file URI; after GetDirectoryName and GetFileName it reads
            // "file:\C:\...", so the prefix is removed next.
            String strCodeBase = Assembly.GetExecutingAssembly().GetName().CodeBase;
            String strFile = Path.GetDirectoryName(strCodeBase) + "\\" + Path.GetFileName(strCodeBase);
            strFile = strFile.Replace("file:\\", "");
            // Expects the executable under a Program folder and swaps it for the sibling Docu
            // folder plus the help file name from resources.
            strFile = strFile.Replace("Program\\ECSN.exe", "Docu\\") + Properties.Resources.HELPFILE;

            // Nothing happens when the manual is missing.
            if (File.Exists(strFile))
            {
                System.Diagnostics.Process.Start(strFile);
            }
        }


        /// <summary>
        /// Calls the handlers directly with null arguments, which they ignore: Enter runs the
        /// serial check and F1 opens the manual.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                this.OnSNCHECK(null, null);
            }

            if (e.Key == System.Windows.Input.Key.F1)
            {
                this.OnOpenManual(null, null);
            }
        }

        #endregion
    }
}
