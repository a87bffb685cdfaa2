/*
 * Drives the main window's reading view: it puts the controls into their start state, turns the
 * OCR result from the host object into an eight-position seven-segment display, posts event
 * entries, and can write XML log records with BMP or YUV images saved beside the log file. The
 * main path is Update7SegmentDisplay. It checks the device status field, requests the OCR string
 * using the digit count from GetOCRDigits, and calls Log2XMLandYUVBMP before it spreads the string
 * across displays N1 to N8. CheckDeviceStatus and GetOCRDigits both read the installation value,
 * and both return early unless bFullFeaturedProtocol is set. State shared with the rest of the
 * class includes _MyECHost, MyOCRReading, iDeviceStatus and the logging check boxes.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using System.Windows.Threading;
using PELLELIO.ECHost;

namespace ECWin
{
    public partial class MainWindow
    {
        /// <summary>
        /// Puts every panel and button back into its start state: texts are cleared, the action
        /// buttons are disabled, and the layout is chosen by developer mode, by whether the
        /// configuration came from XML, and by the hardware type.
        /// </summary>
        private void InitDialog() // prepare the dialog windows
        {
            // Set Form display
            stackPanelLogging.Visibility = stackPanelLastRead.Visibility = Visibility.Visible;
            CPUIDHEADER.Visibility = CPUID.Visibility = SN.Visibility = SNHEADER.Visibility = Visibility.Visible;
            Status.Visibility = Install.Visibility = Read.Visibility = Visibility.Visible;

            // Reset to Standard
            LastRead.Content = "";
            SN.Text = "";
            CPUID.Text = "";
            // Install, Print, Calibrate, UpdateFW and every logging control start disabled, so the
            // window offers only what is valid before a device has been found.
            Install.IsEnabled = Print.IsEnabled = Calibrate.IsEnabled = UpdateFW.IsEnabled = false;
            Log2XML.IsEnabled = XMLFile.IsEnabled = Log2BMP.IsEnabled = Browse.IsEnabled = false;
            XMLFile.Foreground = System.Windows.Media.Brushes.DimGray;
            // Disables Status and, unless a connected developer session is active, Read as well.
            DialogControls(false);
            UpdateFW.Visibility = Visibility.Hidden;

            // prepare Developers view
            if (m_bDeveloperMode)
            {
                Print.Visibility = Visibility.Visible;
                // In developer mode CPUID and SN become editable, so these fields can be typed in
                // by hand rather than only shown.
                CPUID.IsReadOnly = SN.IsReadOnly = false;
                Calibrate.Visibility = Visibility.Visible;
            }
            else
            {
                Print.Visibility = Visibility.Hidden; // used to clear the pictures in device
                // The serial-number helper buttons are both hidden and disabled, so they cannot be
                // reached through the keyboard either.
                SNCALC.Visibility = SNCHECK.Visibility = SNUT.Visibility = Visibility.Hidden;
                SNCALC.IsEnabled = SNCHECK.IsEnabled = SNUT.IsEnabled = false;
                Calibrate.Visibility
                    = Visibility.Collapsed; // Security, don't miss calibrate on production no need to confuse
            }

            // The production buttons are only shown when the configuration was loaded from XML,
            // and they stay disabled until later code enables them.
            stackPanelButtonsProduction.Visibility = m_bConfigfromXML
                ? Visibility.Visible
                : Visibility.Hidden;
            ProductionWMBUS.IsEnabled = ProductionMBUS.IsEnabled = ProductionMODBUS.IsEnabled = false;
            Config.IsEnabled = true;
            // The Config button is reset to its search caption and enabled, because it is the
            // entry point for finding a device.
            Config.Content = ECWin.Properties.Resources.BUTTON_CONFIG_SEARCH;

            // The comparison relies on the order of the HWTYPE values: FUSIONA and every value
            // after it select the alternate background.
            UpdateAppBackground(m_HwType >= HWTYPE.FUSIONA);

            UpdateAutoConnectButton();
            UpdateOEMLogo();
        }



        /// <summary>
        /// In developer mode with a live connection, Read stays enabled whatever bEn is. Otherwise
        /// Read and Status both follow bEn.
        /// </summary>
        private void DialogControls(bool bEn)
        {
            Status.IsEnabled = bEn;
            Read.IsEnabled = ((m_bDeveloperMode) && (m_bConnected)) ? true : bEn;
        }

        /// <summary>
        /// Stores the current time as the last read and shows it as HH:MM, followed by the interval
        /// to the next read. For example, UpdateTick = 125 is shown as "2m 5s".
        /// </summary>
        private void UpdateLastReadInfo()
        {
            _now = System.DateTime.Now;
            _LastRead = _now;
            LastRead.Content = ECWin.Properties.Resources.DIALOG_LASTREAD + " " + string.Format("{0:00}", _LastRead.Hour)
                               + ":" + string.Format("{0:00}", _LastRead.Minute)
                               + " ; " + ECWin.Properties.Resources.DIALOG_NEXTREAD + " "
                               + UpdateTick / 60 + "m " + UpdateTick % 60 + "s";
        }

        /// <summary>
        /// Adds the low nibble of iG to 16, then doubles the sum once for each of bits 4 to 7
        /// that is set in iG.
        /// </summary>
        private int Gain2int(int iG)
        {
            // Worked example: iG = 0x35 gives 16 + 5 = 21, and bits 4 and 5 are set, so the result
            // is 21 * 2 * 2 = 84.
            int iRes = (16 + (iG & 0x0F));
            for (int i = 0; i < 4; i++)
            {
                if ((0x10 << i & iG) > 0)
                {
                    iRes *= 2;
                }
            }
            return iRes;
        }

        /// <summary>
        /// Collects the gain, the OCR quality, the integer-and-fraction reading, the flash status
        /// and the reading time from the host. It posts one event for each part when bEvent is set,
        /// and when bLog is set and XML logging is checked it saves images and appends an XML
        /// record. bYUV chooses between BMP and YUV image output.
        /// </summary>
        private void Log2XMLandYUVBMP(bool bLog, bool bEvent, bool bYUV)
        {
            if (_MyECHost == null)
            {
                return;
            }

            // General
            int iGainInvers = _MyECHost.GetResultOCRGI(); // 0xGIGA / 0xIGAIN
            // The high byte carries the gain code and the low byte the invers value. For example,
            // 0x3507 gives gain Gain2int(0x35) = 84 and invers 7, logged as "84,07".
            int iGain = Gain2int((iGainInvers & 0xFF00) >> 8);
            int iInvers = iGainInvers & 0xFF;
            int iOCRqualityValid = 0;
            int iOCRqualityReliable = 0;
            // The first event is only posted when the quality query returns S_OK. If it fails,
            // both quality values stay 0 in the later event and log text.
            if (_MyECHost.GetResultOCRQuality(ref iOCRqualityValid, ref iOCRqualityReliable) == (int) CECHostError.Status.S_OK)
            {
                if (bEvent)
                {
                    NewEventPackage(ECWin.Properties.Resources.ACTION_GETOCR, MyOCRReading,
                       " #" + iOCRReadingCounter + " (GI=" + string.Format("{0:00}", iGain) + ","
                       + string.Format("{0:00}", iInvers) + ")");
                }
            }

            // OCRInt
            int iIntegerPart = 0;
            int iFractionalPart = 0;
            int iFractionalPartScaling = 0;
            int iFlashIndex = 0;
            int iFlashStatus = 0;
            int iFlashError = 0;
            // The return codes of these host queries are not checked, so any value a query leaves
            // untouched keeps its initial 0.
            _MyECHost.GetResultOCRInt(ref iIntegerPart, ref iFractionalPart, ref iFractionalPartScaling, ref iFlashIndex,
                ref iFlashError);
            _MyECHost.GetFlashStatus(ref iFlashStatus);
            int iUsedDigits = 0; // also indication if the decides has an installation
            _MyECHost.GetResultInstallation(ref iUsedDigits);
            string sOCRInt; // "12.3456"
            sOCRInt = iIntegerPart + ".";
            // With scaling 3 the low byte of the installation value decides how many decimals to
            // keep. For example, with fraction 456, one digit gives 456 / 100 = "4", two digits
            // give 456 / 10 = "45", and three digits or any other value give "456".
            if (iFractionalPartScaling == 3)
            {
                switch (iUsedDigits & 0xFF)
                {
                    case 1:
                        sOCRInt += string.Format("{0:0}", iFractionalPart / 100);
                        break;
                    case 2:
                        sOCRInt += string.Format("{0:00}", iFractionalPart / 10);
                        break;
                    case 3:
                        sOCRInt += string.Format("{0:000}", iFractionalPart);
                        break;
                    default:
                        sOCRInt += string.Format("{0:000}", iFractionalPart);
                        break;
                } 
            }
            else
            {
                // For other scalings the fractional value is padded with zeros to the scaling's
                // number of digits.
                sOCRInt += iFractionalPart.ToString("D" + iFractionalPartScaling);
            }
            if (bEvent)
            {
                NewEventPackage(ECWin.Properties.Resources.ACTION_GETOCRINT, sOCRInt,
                   " (Q=" + iOCRqualityValid + "," + iOCRqualityReliable + "; F=" + iFlashStatus + ")");
            }

            // Status
            int iPic = 0;
            int iDigit = 0;
            uint iUTCtime = 0;
            string sReadingTime;
            // The status event is only posted when the picture and digit counters can be read. Its
            // text part stays empty unless the time query below also succeeds.
            if (_MyECHost.GetResultOCRStat(ref iPic, ref iDigit) == (int) CECHostError.Status.S_OK)
            {
                sReadingTime = "";
                // The reading time is only requested on firmware builds newer than FIRMWAREBETA14.
                if (m_iMyFirmwarebuild > FIRMWAREBETA14
                    && _MyECHost.GetResultOCRTime(ref iUTCtime) == (int) CECHostError.Status.S_OK)
                {
                    DateTime datetime = new DateTime(1970, 1, 1); // start time is 00:00:00 UTC, 1 Jan 1970
                    // The device sends seconds since 1970, so 3600 becomes 01:00:00 on 1 Jan 1970.
                    // No time-zone conversion is applied before formatting.
                    DateTime dateTime = datetime.AddSeconds(iUTCtime);
                    sReadingTime =
                        (ECWin.Properties.Resources.DIALOG_READING + " " + string.Format("{0:HH:mm:ss tt}", dateTime));
                }
                if (bEvent)
                {
                    NewEventPackage(ECWin.Properties.Resources.ACTION_STATUS, sReadingTime,
                       " (Pic=" + string.Format("{0:00}", iPic) + ", Digits=" + string.Format("{0:00}", iDigit) + ")");
                }
            }

            // XML logging needs the check box to be checked, bLog to be set and a log file to be
            // defined. Images are only saved inside this branch.
            if (this.Log2XML.IsChecked.GetValueOrDefault()  && this.Log2XML.IsChecked.HasValue)
            {
                if (bLog && IsFileDefined(XMLLogFile))
                {
                    string MySensorInterfaceErrorCounter = "";
                    string MyDigits = "";

                    string SGain = string.Format("{0:00},{1:00}", iGain, iInvers);
                    string SSelfCheck = string.Format("{0:000},{1:000}", iOCRqualityValid, iOCRqualityReliable);
                    string SDigits = string.Format("{0:00}", iPic);

                    // BMP log

                    if ((Log2BMP.IsChecked.GetValueOrDefault())  && Log2BMP.IsChecked.HasValue)
                    {
                        // The baud-rate field holds both the wired M-Bus flag bit and the rate.
                        // The flag and the remaining bits are passed separately to estimate how
                        // long saving an image takes.
                        if (CalcBMPSavetime((this.m_BaudRate & WIREDMBUSMODE) == WIREDMBUSMODE,
                            (this.m_BaudRate & ~WIREDMBUSMODE)) > 30)
                        {
                            // When the estimate is over 30, the question is asked once. The flag
                            // is only re-armed after an estimate of 30 or less, so the user is not
                            // asked on every reading.
                            if (m_AskBMPQuestion)
                            {
                                m_AskBMPQuestion = false;
                                var dialog =
                                    new ConfirmDialog(ECWin.Properties.Resources.BMPSAVE_QUESTION, DialogButtons.YESNO, true,
                                        DialogLevel.INFO)
                                    {
                                        Owner = System.Windows.Application.Current.MainWindow,
                                        Title = ECWin.Properties.Resources.DIALOG_LOGBMP,
                                        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
                                    };
                                var dialogResult = dialog.ShowDialog();
                                // Any answer except Yes, including closing the dialog, unchecks
                                // Log2BMP. The image save below is then skipped for this reading
                                // and for all later ones.
                                if ((!dialogResult.GetValueOrDefault()) || !dialogResult.HasValue)
                                {
                                    this.Log2BMP.IsChecked = false;
                                }
                            }
                        }
                        else
                        {
                            m_AskBMPQuestion = true;
                        }
                    }

                    int iBmpCounter = 0;
                    if (bLog)
                    {
                        if (this.Log2BMP.IsChecked.GetValueOrDefault() && this.Log2BMP.IsChecked.HasValue)
                        {
                            // A wait cursor is shown while the host writes the image file, and it
                            // is removed once saving and any preview have finished.
                            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

                            // Without bYUV a BMP is written with the true flag. With bYUV,
                            // LOGCOLOR_AS_BMP in InstallwithLogging selects a BMP with the false
                            // flag, and otherwise a YUV file is written. All three go into the log
                            // file's folder.
                            if (!bYUV)
                            {
                                iBmpCounter = _MyECHost.Log2BMPFile(Path.GetDirectoryName(XMLLogFile), true);
                            }
                            else if ((this.InstallwithLogging & LOGCOLOR_AS_BMP) == LOGCOLOR_AS_BMP)
                            {
                                iBmpCounter = _MyECHost.Log2BMPFile(Path.GetDirectoryName(XMLLogFile), false);
                            }
                            else
                            {
                                iBmpCounter = _MyECHost.Log2YUVFile(Path.GetDirectoryName(XMLLogFile), true);
                            }

                            // The preview is one-shot: it opens the newly captured image and then
                            // clears the flag.
                            if (m_bAutoPreview)
                            {
                                ShowLastCapturedBMP();
                                m_bAutoPreview = false;
                            }
                            System.Windows.Input.Mouse.OverrideCursor = null;
                        }
                    }

                    // The image count returned above is recorded as "BMP" plus its number, so it
                    // is "BMP0" when no image was saved. The sensor error counter and digits
                    // fields are passed empty from here.
                    _MyECHost.Log2XMLFile(XMLLogFile, MyOCRReading, sOCRInt, MySWVersion,
                        SGain, // 0x00gg or 0xggii depending if invers available
                        SSelfCheck, // 0x00<n1><n2>
                        MySensorInterfaceErrorCounter, // set only in module
                        MyDigits,
                        SDigits,
                        0,
                        "BMP" + iBmpCounter,
                        "", // documentation version, can be empty
                        true);

                }
            }
        }

        /// <summary>
        /// Turns on the seven-segment area with all eight digits and their dots hidden.
        /// </summary>
        private void Reset7SegmentDisplay()
        {
            // The dots and digits are hidden so that stale values do not stay visible. Positions
            // that Update7SegmentDisplay leaves without a character are only given a number, not
            // made visible, so they stay hidden after this reset.
            ShowSevenSegment(true);
            N1.DotVisibility = N2.DotVisibility = N3.DotVisibility = N4.DotVisibility = N5.DotVisibility = N6.DotVisibility = N7.DotVisibility = N8.DotVisibility = Visibility.Hidden;
            N1.Visibility = N2.Visibility = N3.Visibility = N4.Visibility = N5.Visibility = N6.Visibility = N7.Visibility = N8.Visibility = Visibility.Hidden;
        }

        private void Show7SegmentDisplayNotInstalled()
        {
            // N1 to N6 show the unknown symbol. N7 and N8 keep whatever visibility they already
            // had.
            N1.DotVisibility = N2.DotVisibility = N3.DotVisibility = N4.DotVisibility = N5.DotVisibility = N6.DotVisibility = N7.DotVisibility = N8.DotVisibility = Visibility.Hidden;
            N1.Visibility = N2.Visibility = N3.Visibility = N4.Visibility = N5.Visibility = N6.Visibility = Visibility.Visible;
            N1.SetUnknown();
            N2.SetUnknown();
            N3.SetUnknown();
            N4.SetUnknown();
            N5.SetUnknown();
            N6.SetUnknown();
        }

        /// <summary>
        /// Returns the installation value to pass to GetResultOCR, or 0. The value is 0 without the
        /// full-featured protocol, when the query fails, for the three status codes 0xFFFD to
        /// 0xFFFF, or when the high byte is below 3. For example, 0x0205 becomes 0, while 0x0608 is
        /// returned unchanged.
        /// </summary>
        private int GetOCRDigits()
        {
            int iOCRDigits = 0;
            if (!bFullFeaturedProtocol)
            {
                return iOCRDigits;
            }

            if (_MyECHost.GetResultInstallation(ref iOCRDigits) == (int) CECHostError.Status.S_OK)
            {
                switch (iOCRDigits)
                {
                    case 0xFFFD:
                    case 0xFFFE:
                    case 0xFFFF:
                        iOCRDigits = 0;
                        break;
                    default:
                        if (iOCRDigits >> 8 < 3)
                        {
                            iOCRDigits = 0;
                        }
                        break;
                }
            }
            return iOCRDigits;
        }

        /// <summary>
        /// Maps the three special installation codes to device states. Any other value, or a failed
        /// query, leaves iDeviceStatus as it was.
        /// </summary>
        private void CheckDeviceStatus()
        {
            if (!bFullFeaturedProtocol)
            {
                return;
            }

            int iInstallation = 0;
            if (_MyECHost.GetResultInstallation(ref iInstallation) == (int) CECHostError.Status.S_OK)
            {
                switch (iInstallation)
                {
                    case 0xFFFD:
                        iDeviceStatus = (int)DeviceStatus.DeviceInProgressInstalling;
                        break;
                    case 0xFFFE:
                        iDeviceStatus = (int)DeviceStatus.DeviceNotInstalled;
                        break;
                    case 0xFFFF:
                        iDeviceStatus = (int)DeviceStatus.DeviceInstallationFailed;
                        break;
                }
            }
        }

        // Update seven segment displays and logging info
        private void Update7SegmentDisplay(bool bLog = false)
        {
            // All eight dots are cleared here.
            N1.DotVisibility = N2.DotVisibility = N3.DotVisibility = N4.DotVisibility = N5.DotVisibility = N6.DotVisibility = N7.DotVisibility = N8.DotVisibility = Visibility.Hidden;
            // The display is only refreshed in these five states. In every other state the digits
            // keep their previous content, and only the dots were cleared above.
            if ((iDeviceStatus == (int)DeviceStatus.DeviceReadingDone) || (iDeviceStatus == (int)DeviceStatus.DeviceInstalled)
                || (iDeviceStatus == (int)DeviceStatus.DeviceCalibDone) || (iDeviceStatus == (int)DeviceStatus.DeviceFinishedInstallingCsp) || (iDeviceStatus == (int)DeviceStatus.DeviceInstallationFailedDueToCsp))
            {
                // A result greater than 0 from GetResultOCR means a reading is available. The
                // picture counter and the log and event output are updated before the string is
                // drawn.
                if (_MyECHost.GetResultOCR(ref MyOCRReading, GetOCRDigits()) > 0)
                {
                    ShowSevenSegment(true);
                    iDevicePictureCounter = GetDevicePictureCounter();
                    // Event posting is always requested here, and logging follows the caller's
                    // bLog. The false argument selects the BMP path when images are saved.
                    Log2XMLandYUVBMP(bLog, true, false);
                    // Spaces, dashes and NUL characters are stripped from both ends, so padding
                    // does not become a digit.
                    string sTmp = MyOCRReading.TrimEnd(' ', '-', '\0');
                    MyOCRReading = sTmp.TrimStart(' ', '-', '\0');
                    int iIndex = MyOCRReading.Length - 1;

                    // Walks the string from its last character, filling N1 (the rightmost display)
                    // up to N8. A '.' is not given a position of its own: it turns on the dot of
                    // the display that receives the digit to its left. For example, "123.45" gives
                    // N1=5, N2=4, N3=3 with its dot, N4=2 and N5=1, while N6 to N8 are set to 0
                    // without being made visible.
                    for (int iAnzeige = 1; iAnzeige <= 8; iAnzeige++, iIndex--)
                    {
                        switch (iAnzeige)
                        {
                            case 1:
                                if (iIndex < 0)
                                {
                                    N1.SetNumber(0);
                                    continue;
                                }

                                // N1 differs from the other positions in one way: when the last
                                // character is a dot, N1 is set to 0 and made visible first. That
                                // 0 remains only if no digit comes before the dot.
                                if (MyOCRReading[iIndex] == '.')
                                {
                                    iIndex--;
                                    N1.DotVisibility = Visibility.Visible;
                                    N1.SetNumber(0);
                                    N1.Visibility = Visibility.Visible;
                                }
                                if (iIndex < 0)
                                {
                                    continue;
                                }

                                char c1 = MyOCRReading[iIndex];
                                // Subtracting 48, the code of '0', turns a digit character into
                                // its value. Other characters give values outside 0 to 9, which
                                // are passed on to SetNumber unchanged.
                                N1.SetNumber((int) c1 - 48);
                                N1.Visibility = Visibility.Visible;
                                continue;
                            case 2:
                                if (iIndex < 0)
                                {
                                    N2.SetNumber(0);
                                    continue;
                                }

                                if (MyOCRReading[iIndex] == '.')
                                {
                                    iIndex--;
                                    N2.DotVisibility = Visibility.Visible;
                                }
                                if (iIndex < 0)
                                {
                                    continue;
                                }

                                char c2 = MyOCRReading[iIndex];
                                N2.SetNumber((int) c2 - 48);
                                N2.Visibility = Visibility.Visible;
                                continue;
                            case 3:
                                if (iIndex < 0)
                                {
                                    N3.SetNumber(0);
                                    continue;
                                }

                                if (MyOCRReading[iIndex] == '.')
                                {
                                    iIndex--;
                                    N3.DotVisibility = Visibility.Visible;
                                }
                                if (iIndex < 0)
                                {
                                    continue;
                                }

                                char c3 = MyOCRReading[iIndex];
                                N3.SetNumber((int) c3 - 48);
                                N3.Visibility = Visibility.Visible;
                                continue;
                            case 4:
                                if (iIndex < 0)
                                {
                                    N4.SetNumber(0);
                                    continue;
                                }
                                if (MyOCRReading[iIndex] == '.')
                                {
                                    iIndex--;
                                    N4.DotVisibility = Visibility.Visible;
                                }
                                if (iIndex < 0)
                                {
                                    continue;
                                }
                                char c4 = MyOCRReading[iIndex];
                                N4.SetNumber((int) c4 - 48);
                                N4.Visibility = Visibility.Visible;
                                continue;
                            case 5:
                                if (iIndex < 0)
                                {
                                    N5.SetNumber(0);
                                    continue;
                                }
                                if (MyOCRReading[iIndex] == '.')
                                {
                                    iIndex--;
                                    N5.DotVisibility = Visibility.Visible;
                                }
                                if (iIndex < 0)
                                {
                                    continue;
                                }
                                char c5 = MyOCRReading[iIndex];
                                N5.SetNumber((int) c5 - 48);
                                N5.Visibility = Visibility.Visible;
                                continue;
                            case 6:
                                if (iIndex < 0)
                                {
                                    N6.SetNumber(0);
                                    continue;
                                }
                                if (MyOCRReading[iIndex] == '.')
                                {
                                    iIndex--;
                                    N6.DotVisibility = Visibility.Visible;
                                }
                                if (iIndex < 0)
                                {
                                    continue;
                                }
                                char c6 = MyOCRReading[iIndex];
                                N6.SetNumber((int) c6 - 48);
                                N6.Visibility = Visibility.Visible;
                                continue;
                            case 7:
                                if (iIndex < 0)
                                {
                                    N7.SetNumber(0);
                                    continue;
                                }
                                if (MyOCRReading[iIndex] == '.')
                                {
                                    iIndex--;
                                    N7.DotVisibility = Visibility.Visible;
                                }
                                if (iIndex < 0)
                                {
                                    continue;
                                }
                                char c7 = MyOCRReading[iIndex];
                                N7.SetNumber((int) c7 - 48);
                                N7.Visibility = Visibility.Visible;
                                continue;
                            case 8:
                                // Position 8 leaves the switch, and the code after it fills N8 in
                                // the same way as the other positions.
                                break;
                            default:
                                continue;
                        }

                        if (iIndex < 0)
                        {
                            N8.SetNumber(0);
                            continue;
                        }

                        if (MyOCRReading[iIndex] == '.')
                        {
                            iIndex--;
                            N8.DotVisibility = Visibility.Visible;
                        }
                        if (iIndex < 0)
                        {
                            continue;
                        }
                        char c8 = MyOCRReading[iIndex];
                        N8.SetNumber((int) c8 - 48);
                        N8.Visibility = Visibility.Visible;
                            
                    } // for
                } // GetOCR ok
            } // if correct status
        }
    }
}
