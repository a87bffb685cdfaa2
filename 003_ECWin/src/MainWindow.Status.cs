/*
 * Turns the attached device's state into what the main window shows, and adds entries to a capped
 * event list that puts the newest entry first. UpdateECStatusInfo reads identity, hardware and
 * configuration data through _MyECHost when the full protocol is in use. It sets labels and which
 * buttons are visible, and calls CheckFirmwareUpdate to compare sensor versions with the firmware
 * files shipped in the Data folder. UpdateDeviceStatus maps iDeviceStatus to a coloured status
 * text and enables or disables the controls. WaitforActionDone blocks the calling thread while it
 * polls the host until an action and its OCR result settle.
 */
namespace ECWin
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Forms;
    using System.Windows.Media;
    using System.Windows.Threading;

    using Microsoft.Win32;

    using PELLELIO.ECHost;
    using ECCollectorWin;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Status / UI related code

        /// <summary>
        /// Updates the device status.
        /// </summary>
        /// <param name="NewStatus">The new status.</param>
        private void UpdateDeviceStatus(int NewStatus = DeviceNoChange)
        {
            // Update global status & task

            if (NewStatus != DeviceNoChange)
            {
                // DeviceModeMask keeps only some bits of the new status as the current task, while
                // the full value is stored as the status that the switch below tests. Calling with
                // no argument (DeviceNoChange) skips this and redraws the current status.
                iDeviceTask = NewStatus & DeviceModeMask;
                iDeviceStatus = NewStatus;
            }

            // Depending on status, update Status Message

            switch (iDeviceStatus)
            {
                // Cases that do not call DialogControls leave the controls as the previous status
                // set them, and only change the text and colour.
                case (int)DeviceStatus.DeviceInstalled:
                case (int)DeviceStatus.DeviceCalibDone:
                    DialogControls(true);
                    // When m_OEMCompany equals 768, the alternative OBLERO resource strings are
                    // shown instead of the default ones.
                    StatusInfo.Text = m_OEMCompany == 768u ? ECWin.Properties.Resources.STATUS_DEVICEINST_OBLERO : ECWin.Properties.Resources.STATUS_DEVICEINST;
                    StatusInfo.Foreground = new SolidColorBrush(Colors.Green);
                    break;
                case (int)DeviceStatus.DeviceNotInstalled:
                case (int)DeviceStatus.DeviceCalibNotInstalled:
                    DialogControls(false);
                    // The digit elements N1 to N8 are hidden in each failure-like status, so that
                    // a stale reading is not left on screen.
                    N1.Visibility = N2.Visibility = N3.Visibility = N4.Visibility = N5.Visibility =
                    N6.Visibility = N7.Visibility = N8.Visibility = System.Windows.Visibility.Hidden;
                    Show7SegmentDisplayNotInstalled();
                    StatusInfo.Text = m_OEMCompany == 768u ? ECWin.Properties.Resources.STATUS_DEVICENOTINST_OBLERO : ECWin.Properties.Resources.STATUS_DEVICENOTINST;
                    StatusInfo.Foreground = new SolidColorBrush(Colors.Red);
                    break;
                case (int)DeviceStatus.DeviceNonCompliant:
                case (int)DeviceStatus.DeviceConfigFailed:
                    DialogControls(false);
                    N1.Visibility = N2.Visibility = N3.Visibility = N4.Visibility = N5.Visibility =
                    N6.Visibility = N7.Visibility = N8.Visibility = System.Windows.Visibility.Hidden;
                    StatusInfo.Text = ECWin.Properties.Resources.STATUS_DEVICENC;
                    StatusInfo.Foreground = new SolidColorBrush(Colors.Red);
                    break;
                case (int)DeviceStatus.DeviceReadingDone:
                case (int)DeviceStatus.DeviceStatusDone:
                    DialogControls(true);
                    StatusInfo.Text = ECWin.Properties.Resources.STATUS_READINGDONE;
                    StatusInfo.Foreground = new SolidColorBrush(Colors.Green);
                    break;
                case (int)DeviceStatus.DeviceCalibOngoing:
                    StatusInfo.Text = ECWin.Properties.Resources.STATUS_CALIBONGOING;
                    StatusInfo.Foreground = new SolidColorBrush(Colors.Orange);
                    break;
                case (int)DeviceStatus.DeviceInProgressInstalling:
                    StatusInfo.Text = ECWin.Properties.Resources.STATUS_INSTONGOING;
                    StatusInfo.Foreground = new SolidColorBrush(Colors.Orange);
                    break;
                case (int)DeviceStatus.DeviceInProgressReading:
                case (int)DeviceStatus.DeviceInProgressStatus:
                    DialogControls(false);
                    StatusInfo.Text = ECWin.Properties.Resources.STATUS_READINGONGOING;
                    StatusInfo.Foreground = new SolidColorBrush(Colors.Orange);
                    break;
                case (int)DeviceStatus.DeviceInProgressInstallingCsp:
                    StatusInfo.Text = m_OEMCompany == (uint)OEMConfig.CompanySpezialCSP ? ECWin.Properties.Resources.STATUS_INSTCSPONGOING : ECWin.Properties.Resources.STATUS_INSTWMBUSONGOING;
                    StatusInfo.Foreground = new SolidColorBrush(Colors.Orange);
                    break;
                case (int)DeviceStatus.DeviceTimeoutInstallingCsp:
                    DialogControls(true);
                    StatusInfo.Text = m_OEMCompany == (uint)OEMConfig.CompanySpezialCSP ? ECWin.Properties.Resources.STATUS_TIMEOUTINSTCSP : ECWin.Properties.Resources.STATUS_TIMEOUTINSTWMBUS;
                    StatusInfo.Foreground = new SolidColorBrush(Colors.Red);
                    break;
                case (int)DeviceStatus.DeviceFinishedInstallingCsp:
                    DialogControls(true);
                    StatusInfo.Text = m_OEMCompany == 768u ? ECWin.Properties.Resources.STATUS_DEVICEINST_OBLERO : ECWin.Properties.Resources.STATUS_DEVICEINST;
                    StatusInfo.Foreground = new SolidColorBrush(Colors.Green);
                    break;
                case (int)DeviceStatus.DeviceInProgressUpdatingProcessing:
                    DialogControls(false);
                    StatusInfo.Text = ECWin.Properties.Resources.STATUS_UPDATINGFW;
                    StatusInfo.Foreground = new SolidColorBrush(Colors.Orange);
                    // Unlike the other cases, this one also disables the configuration, install,
                    // print, calibrate, logging and file-browsing controls one by one, and dims
                    // the XML file box. This happens after DialogControls(false).
                    Config.IsEnabled = Install.IsEnabled = Print.IsEnabled = Calibrate.IsEnabled = Log2XML.IsEnabled = Log2BMP.IsEnabled = Browse.IsEnabled = XMLFile.IsEnabled = false;
                    XMLFile.Foreground = Brushes.DimGray;
                    break;
                case (int)DeviceStatus.DeviceInProgressUpdatingChecking:
                    StatusInfo.Text = ECWin.Properties.Resources.STATUS_UPDATINGFWCHECK;
                    break;
                case (int)DeviceStatus.DeviceInProgressUpdatingCheckingInstalled:
                    StatusInfo.Text = ECWin.Properties.Resources.STATUS_UPDATINGFWCHECKINST;
                    break;
                case (int)DeviceStatus.DeviceReadingFailed:
                case (int)DeviceStatus.DeviceStatusFailed:
                    DialogControls(false);
                    // Read is enabled again after DialogControls(false) has disabled the controls,
                    // so a failed read can be retried from the button.
                    Read.IsEnabled = true;
                    N1.Visibility = N2.Visibility = N3.Visibility = N4.Visibility = N5.Visibility =
                    N6.Visibility = N7.Visibility = N8.Visibility = System.Windows.Visibility.Hidden;
                    StatusInfo.Text = ECWin.Properties.Resources.STATUS_READINGFAILED;
                    StatusInfo.Foreground = new SolidColorBrush(Colors.Red);
                    break;
                case (int)DeviceStatus.DeviceInstallationFailed:
                case (int)DeviceStatus.DeviceCalibFailed:
                    DialogControls(false);
                    N1.Visibility = N2.Visibility = N3.Visibility = N4.Visibility = N5.Visibility =
                    N6.Visibility = N7.Visibility = N8.Visibility = System.Windows.Visibility.Hidden;
                    StatusInfo.Text = ECWin.Properties.Resources.STATUS_INSTFAILED;
                    StatusInfo.Foreground = new SolidColorBrush(Colors.Red);
                    break;
                case (int)DeviceStatus.DeviceInstallationFailedDueToCsp:
                    StatusInfo.Text = m_OEMCompany == (uint)OEMConfig.CompanySpezialCSP ? ECWin.Properties.Resources.STATUS_INSTCSPFAILED : ECWin.Properties.Resources.STATUS_INSTWMBUSFAILED;
                    StatusInfo.Foreground = new SolidColorBrush(Colors.Red);
                    break;
                // DeviceGivingUp is a constant of this class and not a DeviceStatus member, so
                // UpdateECStatusInfo can set it directly when the PCB version is too low.
                case DeviceGivingUp:
                    DialogControls(false);
                    N1.Visibility = N2.Visibility = N3.Visibility = N4.Visibility = N5.Visibility =
                    N6.Visibility = N7.Visibility = N8.Visibility = System.Windows.Visibility.Hidden;
                    StatusInfo.Text = ECWin.Properties.Resources.STATUS_DEVICEERROR;
                    StatusInfo.Foreground = new SolidColorBrush(Colors.Red);
                    break;
                // Unknown status values change nothing in the UI.
                default:
                    break;
            }
        }

        /// <summary>
        /// Processes the event package.
        /// </summary>
        /// <param name="H">The h.</param>
        /// <param name="R">The r.</param>
        /// <param name="D">The d.</param>
        private void NewEventPackage(string H, string R, string D)
        {
            // The format puts a 24-hour hour together with the AM/PM designator, for example
            // "14:05:09 PM".
            string SomeText = String.Format("{0:HH:mm:ss tt}", DateTime.Now);
            DataPackage datapackage = new DataPackage {Header = H, TimeStamp = SomeText, Result =  R, Data = D };

            // Inserting at index 0 keeps the newest package at the top of the list.
            MyCollection.Insert(0, datapackage);

            int i;
            if (MyCollection.Count > MAXITEMSINCOLLECTION)
            {
                // Removes items from the end until only MAXITEMSINCOLLECTION remain. For example,
                // with a limit of 100 and 101 items, i starts at 101 and removes index 100, after
                // which the loop ends. Since one item is added per call, at most one is usually
                // removed.
                for (i = MyCollection.Count; i > MAXITEMSINCOLLECTION; i--)
                    MyCollection.RemoveAt(i - 1);
            }
            // The selection handler is called with null sender and arguments, so it must not rely
            // on either.
            EventList_SelectionChanged(null, null);
        }

        /// <summary>
        /// Gets the binary firmwar eversion.
        /// </summary>
        /// <param name="ProductBuild">The product build.</param>
        private void GetFWBinaryVersion(ref Int32 ProductBuild)
        {
            // CodeBase is a file URI. After GetDirectoryName its scheme stays as a "file:\"
            // prefix, which the Replace below strips to leave a plain folder path.
            string currentDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase);
            // The binary is looked up in Data\SAEFM\Sensor in the parent of the executable's
            // folder.
            string FilePath = currentDir.Replace("file:\\", "") + "\\..\\Data\\SAEFM\\Sensor\\sensorT2WB.bin";
            Int32 key = 0x100;
            Int32 MyProductBuild = 0, Productbuild = 0;

            // If the file is missing, MyProductBuild stays 0, and only the value from
            // GetProductBuild counts.
            if (File.Exists(FilePath))
            {
                _MyECHost.GetFileFWVersion(FilePath, key, ref MyProductBuild);
            }

            try
            {
                // The larger of the file build and the product build wins. For example, a file
                // build of 120 and a product build of 115 give 120. A value from GetProductBuild
                // that is not a number causes a FormatException, and the result is then 0.
                Productbuild = Convert.ToInt32(GetProductBuild());

                Productbuild = Math.Max(MyProductBuild, Productbuild);
                ProductBuild = Productbuild;
            }
            catch (FormatException)
            {
                ProductBuild = 0;
            }
        }

        /// <summary>
        /// Checks the firmware update.
        /// </summary>
        /// <returns></returns>
        private bool CheckFirmwareUpdate()
        {
            // Either of the two checks below can set this flag: a newer bootloader file or a newer
            // firmware build. They never clear it.
            bool bUpdateNeeded = false;
            string currentDir, FilePath;

            int iBootloader_Major = 0, BLFile_Major = 0;
            int iBootloader_Build = 0, BLFile_Build = 0;

            // Check bootloader version in the sensor
            if (_MyECHost.GetBLSoftwareVersion(ref iBootloader_Major, ref iBootloader_Build) != 0)
            {
                // The bootloader comparison runs only when GetBLSoftwareVersion returns a non-zero
                // value. Otherwise only the firmware build is compared.
                NewEventPackage(ECWin.Properties.Resources.ACTION_BOOTLOADERVERSION, String.Format(" {0}.0 Build {1}", iBootloader_Major, iBootloader_Build), "");

                // Check bootloader version from file
                currentDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase);
                FilePath = currentDir.Replace("file:\\", "") + "\\..\\Data\\SAEFM\\BLSensor\\BLSensor.bin";

                _MyECHost.GetBLSoftwareVersion(FilePath, 1, ref BLFile_Major, ref BLFile_Build);
                // The file must hold a newer version: a greater major number, or the same major
                // number and a greater build. For example, sensor 2/10 and file 3/10 flags an update.
                if ((BLFile_Major > iBootloader_Major) || ((BLFile_Major == iBootloader_Major) && (BLFile_Build > iBootloader_Build)))
                {
                    // Upgrade of bootloader is needed
                    bUpdateNeeded = true;
                }
            }

            // Only the white/black flag of the OCR configuration is used here. It picks the "WB"
            // or "BW" suffix of the reported software version.
            uint OCRValue1 = 0, OCRValue2 = 0;
            bool bTmp1 = false, bWhiteBlack = false, bTmp3 = false;
            _MyECHost.ActionGetOCRConfig(ref bTmp1, ref bWhiteBlack, ref bTmp3, ref OCRValue1, ref OCRValue2);
            string SWVersion = bWhiteBlack ? "WB" : "BW";

            int Major = 0, Minor = 0, Build = 0;
            string Productversion = "";

            // MySWVersion and m_iMyFirmwarebuild are set only when the call returns a positive
            // value. Otherwise Build stays 0, so any positive shipped build flags an update.
            int iSoftwareVersion = _MyECHost.GetSoftwareVersion(ref Major, ref Minor, ref Build);
            if (iSoftwareVersion > 0)
            {
                MySWVersion = String.Format("{0}.{1}.{2} {3}", Major, Minor, Build, SWVersion);
                m_iMyFirmwarebuild = Build;
            }

            int ProductBuild = 0;
            GetFWBinaryVersion(ref ProductBuild);
            // For example, a sensor build of 110 and a shipped build of 120 flag an update. Equal
            // builds do not.
            if (Build < ProductBuild)
            {
                bUpdateNeeded = true;
            }

            Productversion = GetProductVersion();

            // These two entries are always logged, whether or not an update is needed, and they
            // come after the bootloader entry.
            NewEventPackage(ECWin.Properties.Resources.ACTION_TITLE, Productversion + " Build " + ProductBuild, "");
            NewEventPackage(ECWin.Properties.Resources.ACTION_GETFIRMWAREVERSION, String.Format(" {0}.{1} Build {2}", Major, Minor, Build), "");
            return bUpdateNeeded;
        }

        /// <summary>
        /// Updates the EC status info.
        /// </summary>
        private void UpdateECStatusInfo()
        {
            Int64 UniqueID;
            
            // The full protocol shows the identity panels and the action buttons and queries the
            // device. The reduced protocol in the else branch hides them and makes no host calls.
            if (bFullFeaturedProtocol)
            {
                stackPanelLastRead.Visibility = stackPanelLogging.Visibility = System.Windows.Visibility.Visible;
                CPUIDHEADER.Visibility = CPUID.Visibility = SN.Visibility = SNHEADER.Visibility = System.Windows.Visibility.Visible;
                Status.Visibility = Install.Visibility = Read.Visibility = System.Windows.Visibility.Visible;

                // The serial number is cleared on each call before GetSerialNumber fills it by
                // reference.
                m_MySN = "";
                // Global Info 

                UniqueID = _MyECHost.GetSerialID();
                // All device queries below depend on a positive serial ID. With no ID, the panels
                // are shown but no labels or events are updated.
                if (UniqueID > 0)
                {
                    // Shows the ID as 8 hex digits, followed by " - C" for the cable version or "
                    // - R" otherwise, and then the hardware code.
                    CPUID.Text = "0x" + String.Format("{0:X08}", UniqueID) + (_MyECHost.IsCableVersion() ? " - C" : " - R") + " - " + _MyECHost.GetHWCode();

                    _MyECHost.GetSerialNumber(ref m_MySN, 1, 0, 0);
                    NewEventPackage(ECWin.Properties.Resources.ACTION_GETDEVICEID, "0x" + String.Format("{0:X08}", UniqueID), "");

                    Int64 MBusID = GetwMBUSIdentNumber();
                    NewEventPackage(m_OEMCompany == (uint)OEMConfig.CompanySpezialCSP ? ECWin.Properties.Resources.ACTION_GETIDENT : ECWin.Properties.Resources.ACTION_GETMBUS, " " + String.Format("{0:X08}", MBusID), "");
                    NewEventPackage(ECWin.Properties.Resources.ACTION_GETSN, "SN=" + m_MySN, "");

                    SN.Text = m_MySN;
                    CPUID.Foreground = new SolidColorBrush(Colors.Black);
                    SN.Foreground = new SolidColorBrush(Colors.Black);
                    int ManufacturerIdentification = _MyECHost.GetManufacturerIdentification();
                    if (ManufacturerIdentification > 0)
                        NewEventPackage(ECWin.Properties.Resources.ACTION_GETMANU, " 0x" + String.Format("{0:X03}", ManufacturerIdentification), "");

                    int ProtocolVersion = _MyECHost.GetProtocolVersion();
                    NewEventPackage(ECWin.Properties.Resources.ACTION_GETPROTOCOL, " 0x" + String.Format("{0:X03}", ProtocolVersion), "");
                    int PCBVersion = _MyECHost.GetPCBVersion();

                    // A PCB version of 5 or higher is labelled EC 2.0. It logs the interface type,
                    // switches the background and sets HWTYPE.GASAUGE. Lower versions use
                    // HWTYPE.STROMAUGE.
                    if (PCBVersion >= 5)
                    {
                        NewEventPackage(ECWin.Properties.Resources.ACTION_GETPCB, " 0x" + String.Format("{0:X03}", PCBVersion) + " (EC 2.0)", "");

                        UInt32 SensorIfNumber = 0;
                        UInt32 IfType = 0;
                        _MyECHost.GetExpIfType(ref SensorIfNumber, ref IfType);

                        NewEventPackage(ECWin.Properties.Resources.ACTION_GETIFTYPE, "  " + IfType.ToString(), "");
                        UpdateAppBackground(true);
                        m_HwType = HWTYPE.GASAUGE;
                    }
                    else
                    {
                        NewEventPackage(ECWin.Properties.Resources.ACTION_GETPCB, " 0x" + String.Format("{0:X03}", PCBVersion), "");
                        UpdateAppBackground(false);
                        m_HwType = HWTYPE.STROMAUGE;
                    }

                    // Check only PCB version
                    if (PCBVersion < 3)
                    {
                        NewEventPackage(ECWin.Properties.Resources.ACTION_GETPCB, " " + ECWin.Properties.Resources.ACTION_PCBERROR, "");
                        iDeviceTask = iDeviceStatus = DeviceGivingUp;
                    }
                    else
                    {
                        // CheckFirmwareUpdate also logs the version events, so they appear only
                        // for PCB versions of 3 or higher.
                        if (CheckFirmwareUpdate())
                        {
                            UpdateFW.Visibility = System.Windows.Visibility.Visible;
                            UpdateFW.IsEnabled = true;
                        }
                        else
                        {
                            UpdateFW.Visibility = System.Windows.Visibility.Hidden;
                        }
                    }

                    // Both branches set the same Config text and show Status. Only devices that
                    // are not the cable version report a firmware type and relabel the update
                    // button: 1 gives S2, 2 gives Q2, and any other value gives T2.
                    if (!_MyECHost.IsCableVersion())
                    {
                        switch (_MyECHost.GetSAFirmwareType())
                        {
                            case 1:
                                NewEventPackage(ECWin.Properties.Resources.ACTION_GETSW, " " + ECWin.Properties.Resources.ACTION_S2MODE, "");
                                UpdateFW.Content = ECWin.Properties.Resources.BUTTON_UPDATEFWS2;
                                break;

                            case 2:
                                NewEventPackage(ECWin.Properties.Resources.ACTION_GETSW, " " + ECWin.Properties.Resources.ACTION_Q2MODE, "");
                                UpdateFW.Content = ECWin.Properties.Resources.BUTTON_UPDATEFWQ2;
                                break;

                            default:
                                UpdateFW.Content = ECWin.Properties.Resources.BUTTON_UPDATEFWT2;
                                NewEventPackage(ECWin.Properties.Resources.ACTION_GETSW, " " + ECWin.Properties.Resources.ACTION_T2MODE, "");
                                break;
                        }

                        Config.Content = ECWin.Properties.Resources.BUTTON_CONFIG;
                        Status.Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        Config.Content = ECWin.Properties.Resources.BUTTON_CONFIG;
                        Status.Visibility = System.Windows.Visibility.Visible;
                    }

                    uint ReadingPeriod = 0, Dummy1 = 0, Dummy2 = 0, Dummy3 = 0;
                    bool bTmp1 = false, bWhiteBlack = false, bTmp3 = false;

                    // A return value of 0 counts as success. Then the font mode is logged, and
                    // Calibrate is hidden for black-on-white. On failure, ReadingPeriod stays 0,
                    // and the reading period is not updated below.
                    if (_MyECHost.ActionGetSetOCRConfigEx(ref bTmp1, ref bWhiteBlack, ref bTmp3, ref ReadingPeriod, ref Dummy1,
                                        ref Dummy2, ref Dummy3, false) == 0)
                    {
                        NewEventPackage(ECWin.Properties.Resources.ACTION_GETFONT, bWhiteBlack ? ECWin.Properties.Resources.ACTION_WHITEBLACK : ECWin.Properties.Resources.ACTION_BLACKWHITE, "");
                        if (bWhiteBlack == false)
                            Calibrate.Visibility = System.Windows.Visibility.Hidden;
                    }

                    // The install and status button labels depend on whether wMBus is enabled, and
                    // then on the OEM company.
                    if (IswMBusEnabled())
                    {
                        if (m_OEMCompany == (uint)OEMConfig.CompanySpezialCSP)
                        {
                            Install.Content = ECWin.Properties.Resources.BUTTON_INSTALL_OCRCSP;
                            Status.Content = ECWin.Properties.Resources.BUTTON_STATUS_OCRCSP;
                        }
                        else
                        {
                            Install.Content = ECWin.Properties.Resources.BUTTON_INSTALL_OCRWMBUS;
                            Status.Content = ECWin.Properties.Resources.BUTTON_STATUS_OCRWMBUS;
                        }
                    }
                    else
                    {
                        Install.Content = ECWin.Properties.Resources.BUTTON_INSTALL_OCR;
                        Status.Content = ECWin.Properties.Resources.BUTTON_STATUS_OCR;
                    }

                    UInt32 InterfaceReadingPeriod = 0;
                    bool bRFU5 = true;
                    UInt32 mBusNum = 0;
                    bool bRFU2 = false;
                    UInt32 uiInterfaceRFU1 = 0, uiInterfaceRFU2 = 0;
                    // This call also fills m_FWUpdatePort by reference. A result of -1 returns
                    // early, so the reading period from the OCR configuration is not applied.
                    if (-1 == _MyECHost.ActionGetSetInterfaceConfig(ref bRFU2, ref InterfaceReadingPeriod, ref bRFU5,
                        ref mBusNum, ref uiInterfaceRFU1, ref uiInterfaceRFU2,
                        ref m_FWUpdatePort, false))
                    {
                        return;
                    }

                    // A period of 0 leaves the UI reading period unchanged.
                    if (ReadingPeriod > 0)
                    {
                        NewUIReadingPeriod((int)ReadingPeriod);
                    }
                }
            }
            else
            {
                // Reduced feature set protocol
                stackPanelLastRead.Visibility = stackPanelLogging.Visibility = System.Windows.Visibility.Hidden;
                CPUIDHEADER.Visibility = CPUID.Visibility = SN.Visibility = SNHEADER.Visibility = System.Windows.Visibility.Hidden;

                Status.Visibility = Install.Visibility = Read.Visibility = System.Windows.Visibility.Hidden;

                UpdateFW.Visibility = System.Windows.Visibility.Hidden;
                Config.Content = ECWin.Properties.Resources.BUTTON_CONFIG;

                // Only the status is set and iDeviceTask is left as it was. As in the PCB check,
                // the text changes only on the next UpdateDeviceStatus call.
                iDeviceStatus = (int)DeviceStatus.DeviceReadingDone;
            }
        }

        /// <summary>
        /// Waits for action done.
        /// </summary>
        /// <returns></returns>
        private bool WaitforActionDone()
        {
            // The local Status hides the Status button field for the rest of this method.
            int Result = 0;
            int Status = 0;
            // Each phase starts at 21 and decrements after each poll while i is still 0 or more.
            // This allows up to 22 polls 100 ms apart, about 2.2 seconds per phase, and blocks the
            // calling thread the whole time.
            int i = 21;

            // Polling goes on while GetStatus returns -1, or returns 0 with Result 2.
            do
            {
                Thread.Sleep(100);

                // Check for action completeness
                Status = _MyECHost.GetStatus(ref Result);

                i--;
            } while ((i >= 0) && ((Status == -1) || ((Status == 0) && (Result == 2))));

            // Running out of polls is not reported on its own. The last Status alone decides,
            // through CheckFatalErrorOnModbus, whether the wait fails.
            if (CheckFatalErrorOnModbus(Status))
            {
                return false;
            }

            // The second phase waits for a valid OCR result. It keeps polling while the result
            // still is 0xfffd (ongoing).
            i = 21;
            do
            {
                Thread.Sleep(100);

                // Check for action completeness
                Status = _MyECHost.GetResultOCRValid(ref Result);

                i--;
            } while ((i >= 0) && ((Status == -1) || ((Status == 0) && (Result == 0xfffd))));

            // The second phase checks its last status in the same way. The method returns true
            // only when neither check reports a fatal error.
            if (CheckFatalErrorOnModbus(Status))
            {
                return false;
            }

            return true;
        }
        #endregion
    }
}
