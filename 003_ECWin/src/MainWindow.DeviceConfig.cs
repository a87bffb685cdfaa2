/*
 * Runs the main window's device-configuration workflow. OnConfigDevice copies window state into a
 * DeviceConfigStruct. OnConfigDeviceReadValues fills that struct from the device through _MyECHost
 * calls whose last argument is false. After the user confirms DeviceConfigDialog,
 * OnConfigDeviceWriteNewValues sends the edited copy back through the same calls with true. The
 * unedited input struct is kept as a baseline, so the write step can tell which serial-interface
 * settings, logger state, firmware type or font choice changed. The smaller handlers start
 * calibration, post OMS addresses and keys as events, and resize the window when the expander
 * toggles.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Reflection;
using System.Threading;
using System.Globalization;
using System.IO;
using PELLELIO.ECHost;

namespace ECWin
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
                /// <summary>
                /// Writes the dialog's result to the device. DeviceConfigInput holds the values
                /// read before the dialog opened, and DeviceConfigOutput holds the user's edit.
                /// Output fields go by ref into the host calls, so a call can change them before
                /// later steps read them. After a counted failure, most later writes are skipped.
                /// The method then shows an error dialog instead of posting the success event. A
                /// fatal Modbus error leaves the method at once.
                /// </summary>
                private void OnConfigDeviceWriteNewValues(DeviceConfigStruct DeviceConfigInput, DeviceConfigStruct DeviceConfigOutput)
                {
                    // Counts non-fatal write failures. Every guard of the form uiUIErrors == 0
                    // below uses it, as do the error dialog at the end and the reconnect step.
                    uint uiUIErrors = 0;
                    int iActionResult = 0;

                    // Shows the wait cursor while the device calls run. Each branch that opens a
                    // modal dialog or returns normally clears it first.
                    Mouse.OverrideCursor = Cursors.Wait;

                    // When the configuration came from XML and Shift is held, the user can save
                    // the edited values to an XML file. This happens before anything is written to
                    // the device, so the file is saved even if the device writes fail later.
                    if (m_bConfigfromXML)
                    {
                        //save values to xml file
                        if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                        {
                            System.Windows.Forms.SaveFileDialog FileDialog = new System.Windows.Forms.SaveFileDialog();
                            FileDialog.Filter = "XML File |*.xml";
                            FileDialog.OverwritePrompt = true;
                            FileDialog.DefaultExt = "*.xml";
                            FileDialog.FilterIndex = 0;
                            // CodeBase is a URI, so GetDirectoryName leaves a "file:\" prefix in
                            // front of the folder. Removing it gives a plain path to the
                            // executable's directory.
                            FileDialog.InitialDirectory = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase).Replace(@"file:\", "");

                            if (FileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                            {
                                SaveDeviceConfigToXml(FileDialog.FileName, DeviceConfigOutput);
                            }
                        }
                    }

                    // OnConfigDevice passes this stored index back as TabIndex, so the dialog
                    // reopens on the tab the user last had open.
                    m_iDeviceConfigTabIndex = DeviceConfigOutput.TabIndex;

                    // Becomes true when any of the six serial-interface settings differs from the
                    // value read. Only then are the interface write and the reconnect attempted.
                    bool bChanges = false;

                    // configure W-M-Bus
                    if (DeviceConfigInput.bEnableChanges && (DeviceConfigInput.bProtisModbus | bFullFeaturedProtocol))
                    {
                        // The enclosing block runs only when every read in
                        // OnConfigDeviceReadValues succeeded, which leaves bEnableChanges true.
                        // The device must also use Modbus or the full-featured protocol. The
                        // interface block further down runs either way.
                        if (uiUIErrors == 0)
                        {
                            // Writes the OMS/W-M-Bus settings. The final true selects the set
                            // direction; OnConfigDeviceReadValues calls the same method with false
                            // to read.
                            iActionResult = _MyECHost.ActionGetSetOMSConfig(ref DeviceConfigOutput.DeviceType, ref DeviceConfigOutput.UseMBusIDReg,
                                                                                ref DeviceConfigOutput.MBusIDReg, ref DeviceConfigOutput.ManInst, ref DeviceConfigOutput.Encrypt, ref DeviceConfigOutput.RfEnabled,
                                                                                ref DeviceConfigOutput.OMSEnabled, ref DeviceConfigOutput.PacketType, ref DeviceConfigOutput.OBISCode, ref DeviceConfigOutput.TxPeriod, true);

                            // A negative result means failure. CheckFatalErrorOnModbus decides
                            // whether the error ends the whole write. Otherwise the failure is
                            // posted as an event and counted, and later guarded writes are
                            // skipped.
                            if (iActionResult < 0)
                            {
                                // On a fatal error, the method returns before the remaining
                                // writes, the reconnect and the final report.
                                if (CheckFatalErrorOnModbus(iActionResult))
                                    return;

                                NewEventPackage(Properties.Resources.ACTION_SETCONFIG, Properties.Resources.ACTION_FAILEDWITHWRONGPARAM, "");
                                uiUIErrors++;
                            }
                        }
                        // The window's reading period is updated from the edited value even if the
                        // OMS write above failed. It is also updated before the OCR write that
                        // sends the same value to the device.
                        NewUIReadingPeriod((int)DeviceConfigOutput.ReadingPeriod);

                        if (uiUIErrors == 0)
                        {
                            // Writes the OCR settings, including the reading period and the
                            // increment limits.
                            iActionResult = _MyECHost.ActionGetSetOCRConfigEx(ref DeviceConfigOutput.bDecimal, ref DeviceConfigOutput.bWB, ref DeviceConfigOutput.bDecrement, ref DeviceConfigOutput.ReadingPeriod,
                                                                                    ref DeviceConfigOutput.MaxIncrement, ref DeviceConfigOutput.MaxIncrementPerHour, ref DeviceConfigOutput.DebugMode, true);

                            if (iActionResult < 0)
                            {
                                if (CheckFatalErrorOnModbus(iActionResult))
                                    return;

                                NewEventPackage(Properties.Resources.ACTION_SETCONFIG, Properties.Resources.ACTION_FAILEDWITHWRONGPARAM, "");
                                uiUIErrors++;
                            }
                        }

                        // In developer mode, the listen mode is taken from the dialog and the
                        // article number is written. This write is not gated on earlier errors,
                        // but a non-fatal failure still adds to the count.
                        if (m_bDeveloperMode)
                        {
                            m_bListenMode = DeviceConfigOutput.bListenMode;

                            iActionResult = _MyECHost.ActionGetSetArticleConfig(ref DeviceConfigOutput.ArticleNumber, true);

                            if (iActionResult < 0)
                            {
                                if (CheckFatalErrorOnModbus(iActionResult))
                                    return;

                                NewEventPackage(Properties.Resources.ACTION_SETCONFIG, Properties.Resources.ACTION_FAILEDWITHWRONGPARAM, "");
                                uiUIErrors++;
                            }
                        }
                        else
                        {
                            // Outside developer mode, the force flag is reset to the value read
                            // from the device. A change the user made to it is therefore not sent
                            // by the install-config write below.
                            DeviceConfigOutput.bAutoInstallForce = DeviceConfigInput.bAutoInstallForce;
                        }

                        if ((m_bOEMMode) && (uiUIErrors == 0))
                        {
                            // m_OEMCompany is updated before the write and passed by ref, so the
                            // host may adjust it. UpdateOEMLogo and the button-label choice later
                            // in this method use the stored value.
                            m_OEMCompany = DeviceConfigOutput.OEMCompany;
                            iActionResult = _MyECHost.ActionGetSetOEMConfig(ref m_OEMCompany, true);

                            if (iActionResult < 0)
                            {
                                if (CheckFatalErrorOnModbus(iActionResult))
                                    return;

                                NewEventPackage(Properties.Resources.ACTION_SETCONFIG, Properties.Resources.ACTION_FAILEDWITHWRONGPARAM, "");
                                uiUIErrors++;
                            }

                            // set CSP key time base
                            if (DeviceConfigOutput.OEMCompany == (int)OEMConfig.CompanySpezialCSP)
                            {
                                // Only for the special CSP company value is the key time base
                                // written. Its result is not checked.
                                _MyECHost.ActionGetSetCSPKeyTimeBase(ref DeviceConfigOutput.TimeBaseTALDEZA, true);
                            }
                        }

                        if (uiUIErrors == 0)
                        {
                            // Writes the installation options, digit counts and OCR presets. With
                            // developer mode off, bAutoInstallForce carries the device's previous
                            // value.
                            iActionResult = _MyECHost.ActionGetSetOCRInstallConfig(ref DeviceConfigOutput.bSmartInstall, ref DeviceConfigOutput.bManualInstall, ref DeviceConfigOutput.bAutoInstallReboot, ref DeviceConfigOutput.bAutoInstallForce,
                                                                                        ref DeviceConfigOutput.bInstallUpsideDown, ref DeviceConfigOutput.NumDigits, ref DeviceConfigOutput.NumDigitsDecimal,
                                                                                        ref DeviceConfigOutput.bUsePresetInt, ref DeviceConfigOutput.PresetOCR, ref DeviceConfigOutput.PresetOCRFirstDigit,
                                                                                        ref DeviceConfigOutput.PresetOCRHighDigitsFreeRun, true);

                            if (iActionResult < 0)
                            {
                                if (CheckFatalErrorOnModbus(iActionResult))
                                    return;

                                NewEventPackage(Properties.Resources.ACTION_SETCONFIG, Properties.Resources.ACTION_FAILEDWITHWRONGPARAM, "");
                                uiUIErrors++;
                            }
                        }

                        if (bFullFeaturedProtocol)
                        {
                            // The meter-specific install settings are written only with the
                            // full-featured protocol, and regardless of earlier errors.
                            iActionResult = _MyECHost.ActionGetSetOCRInstallConfigMeter(ref DeviceConfigOutput.ReducedWindowWidth, ref DeviceConfigOutput.SpecialMeter, true);
                        }

                        // These locals are the logger-call parameters that the dialog does not
                        // supply. bSavePreviousData and iLoggerInterval start at false and 0 and
                        // go by ref into ActionGetSetOCRLogger.
                        bool bStartLogger = false;
                        bool bSavePreviousData = false;
                        bool bSetStartupTime = false;
                        UInt32 iLoggerInterval = 0;
                        int iLoggerKey = 0;

                        bool bDataLoggerOffline = false;

                        // DataLogger uses the bit layout built in OnConfigDeviceReadValues: value
                        // 1 means active and value 2 means started. For example, DataLogger 3 asks
                        // for both, so bStartLogger becomes true here.
                        bStartLogger = (DeviceConfigOutput.DataLogger & (int)2) == (int)2;
                        bDataLoggerOffline = false;

                        // Activation is only attempted when the device was not active at read time
                        // and the dialog sets bit 0. In every other case bActivate is forced to
                        // false, so the logger write below does not activate again. bActivate true
                        // after this block therefore means a fresh activation was asked for.
                        if (!DeviceConfigInput.bActivate && ((DeviceConfigOutput.DataLogger & (int)1) == (int)1))
                        {
                            // Always true inside this branch, because the condition already tested
                            // bit 0.
                            DeviceConfigOutput.bActivate = (DeviceConfigOutput.DataLogger & (int)1) == (int)1;

                            // If the logger feature checksum verifies for this build, the key is
                            // computed from the device serial ID. Otherwise the key typed in the
                            // dialog is used, and it must match its separate checksum field.
                            if (_MyECHost.VerifyLoggerCRC(uiLoggerFeature, Convert.ToUInt32(GetDataLoggerBuild())))
                            {
                                iLoggerKey = (int)_MyECHost.CalcLoggerCRC((UInt32)_MyECHost.GetSerialID(), Convert.ToUInt32(GetDataLoggerBuild()));
                            }
                            else
                            {
                                iLoggerKey = DeviceConfigOutput.DataLoggerKey;

                                // On a checksum mismatch, the logger is neither started nor
                                // written. bDataLoggerOffline then routes the flow into the
                                // wrong-key dialog further down.
                                if ((_MyECHost.CalcLoggerCRCChecksum(iLoggerKey)) != (int)DeviceConfigOutput.DataLoggerKeyCheckSum)
                                {
                                    bStartLogger = false;
                                    bDataLoggerOffline = true;
                                }
                            }
                        }
                        else
                        {
                            DeviceConfigOutput.bActivate = false;
                        }

                        // DataLoggerTodo bit 0 (value 1) asks the device to set its startup time.
                        // Bit 1 (value 2) first saves the logger data through CheckOCRLoggerData,
                        // which happens before the logger write below.
                        bSetStartupTime = (DeviceConfigOutput.DataLoggerTodo & (int)1) == (int)1;

                        if (((DeviceConfigOutput.DataLoggerTodo & (int)2) == (int)2))
                        {
                            CheckOCRLoggerData(MainWindow.LoggerQuestion.JUSTSAVE);
                        }


                        // Skipped when the key check already failed, so an unverified key is never
                        // sent.
                        if (!bDataLoggerOffline)
                        {
                            // Result codes: 0 is success. -1 and -2 are counted as errors.
                            // LOGGERISACTIVE is treated like a wrong key, by setting
                            // bDataLoggerOffline. Any other value falls through the switch with no
                            // effect.
                            switch (_MyECHost.ActionGetSetOCRLogger(ref DeviceConfigOutput.bActivate,
                                                                    iLoggerKey, ref bStartLogger,
                                                                    bSetStartupTime, ref bSavePreviousData,
                                                                    ref DeviceConfigOutput.LogData, ref iLoggerInterval, true))
                            {
                                //ok
                                case 0:
                                    break;

                                //params wrong
                                case -2:
                                //feature not enabled
                                case -1:
                                    NewEventPackage(Properties.Resources.ACTION_SETCONFIG, Properties.Resources.ACTION_FAILEDWITHWRONGPARAM, "");
                                    uiUIErrors++;
                                    break;

                                //someone else already logging
                                case (int)ModbusErrors.LOGGERISACTIVE:
                                    // The device reports that it is already logging. This leads to
                                    // the same dialog as a wrong key when activation was
                                    // requested.
                                    bDataLoggerOffline = true;
                                    break;
                            }
                        }

                        // Reached with bActivate true only when a fresh activation was requested.
                        // If that activation failed, the wrong-key dialog appears and the flow
                        // continues to the interface settings whatever the answer. If it
                        // succeeded, the method posts the right-key event and returns, so
                        // interface, key and firmware steps are not run in that call.
                        if (DeviceConfigOutput.bActivate)
                        {
                            if (bDataLoggerOffline)
                            {
                                // The wait cursor is cleared so the modal dialog shows the normal
                                // pointer.
                                Mouse.OverrideCursor = null;

                                ConfirmDialog WrongKey = new ConfirmDialog(Properties.Resources.LOGGERDATA_WRONGKEY, DialogButtons.OKCANCEL, false, DialogLevel.ERROR)
                                {
                                    Owner = Application.Current.MainWindow,
                                    Title = Properties.Resources.DIALOG_LOGGERKEY,
                                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                                };

                                bool? bAnswer = WrongKey.ShowDialog();
                                if (bAnswer == true)
                                    bDataLoggerOffline = false;
                            }
                            else
                            {
                                NewEventPackage(Properties.Resources.DIALOG_DEVICECONFIGURATION, Properties.Resources.LOGGERDATA_RIGHTKEY, "");
                                Mouse.OverrideCursor = null;
                                // Ends here after a successful activation, so the error dialog,
                                // OEM logo update and firmware check that follow are not run.
                                return;
                            }
                        }
                    }



                    {
                        // This interface block runs even when the W-M-Bus block above was skipped.
                        // bProtisModbus is the protocol read from the device, not the one
                        // selected, so the old-firmware check below applies to the current
                        // connection.
                        bool bProtisModbus = DeviceConfigInput.bProtisModbus;

                        // Any one of these six comparisons is enough to trigger the interface
                        // write and the reconnect. Other fields never trigger it.
                        if (DeviceConfigInput.BaudRate != DeviceConfigOutput.BaudRate)
                        {
                            bChanges = true;
                        }
                        if (DeviceConfigInput.Parity != DeviceConfigOutput.Parity)
                        {
                            bChanges = true;
                        }
                        if (DeviceConfigInput.Stopbit != DeviceConfigOutput.Stopbit)
                        {
                            bChanges = true;
                        }
                        if (DeviceConfigInput.bProtisModbus != DeviceConfigOutput.bProtisModbus)
                        {
                            bChanges = true;
                        }
                        if (DeviceConfigInput.SlaveAddress != DeviceConfigOutput.SlaveAddress)
                        {
                            bChanges = true;
                        }
                        if (DeviceConfigInput.bAutoPowerdown != DeviceConfigOutput.bAutoPowerdown)
                        {
                            bChanges = true;
                        }

                        if (bChanges)
                        {
                            // if device has old firmware, interface changes are not supported and configuration is cancelled
                            if (bProtisModbus && (m_iMyFirmwarebuild < FIRMWAREBETA9))
                            {
                                // Aborting here also skips the success report and the firmware
                                // step, even though W-M-Bus values may already have been written.
                                NewEventPackage(Properties.Resources.ACTION_SETCONFIG, Properties.Resources.ACTION_FAILEDWITHWRONGPARAM, "");
                                Mouse.OverrideCursor = null;
                                return;
                            }
                            else
                            {
                                // change interface settings

                                if (uiUIErrors == 0)
                                {
                                    // Writes the serial-interface settings. m_FWUpdatePort is
                                    // passed by ref, so the host can set it, and the check below
                                    // reads that value.
                                    iActionResult = _MyECHost.ActionGetSetInterfaceConfig(ref DeviceConfigOutput.bAutoPowerdown, ref DeviceConfigOutput.BaudRate, ref DeviceConfigOutput.bProtisModbus,
                                                                                            ref DeviceConfigOutput.SlaveAddress, ref DeviceConfigOutput.Parity, ref DeviceConfigOutput.Stopbit, ref m_FWUpdatePort, true);

                                    if (iActionResult < 0)
                                    {
                                        if (CheckFatalErrorOnModbus(iActionResult))
                                            return;

                                        NewEventPackage(Properties.Resources.ACTION_SETCONFIG, Properties.Resources.ACTION_FAILEDWITHWRONGPARAM, "");
                                        uiUIErrors++;
                                    }
                                    else
                                    {
                                        // After a successful write, a waiting event is posted and
                                        // the UI thread blocks for 500 ms before the reconnect
                                        // starts.
                                        NewEventPackage(Properties.Resources.ACTION_CONNECT, Properties.Resources.ACTION_WAITING, "");
                                        Thread.Sleep(500);
                                    }
                                }

                                // When the host reports m_FWUpdatePort, the stored connection
                                // settings are left unchanged and no reconnect is made.
                                if (!m_FWUpdatePort)
                                {
                                    // The shared connection fields are updated first, because the
                                    // reconnect below passes them to OnConnectwithDetails.
                                    m_SlaveAddress = DeviceConfigOutput.SlaveAddress;
                                    // The protocol flag is packed into the upper bits of
                                    // m_BaudRate, and Modbus adds nothing. Other protocols add
                                    // WIREDMBUSMODE = 0x100000 = 1048576, so 19200 baud without
                                    // Modbus becomes 19200 + 1048576 = 1067776.
                                    // OnConnectwithDetails receives this packed value.
                                    m_BaudRate = DeviceConfigOutput.BaudRate + ((DeviceConfigOutput.bProtisModbus) ? (UInt32)0 : WIREDMBUSMODE);
                                    // Parity and stop bit are copied unchanged. Only the baud rate
                                    // carries the packed protocol flag.
                                    m_Parity = DeviceConfigOutput.Parity;
                                    m_Stopbit = DeviceConfigOutput.Stopbit;

                                    // check for interface error first
                                    if (uiUIErrors == 0)
                                    {
                                        //close and reopen communication
                                        InitDialog();
                                        // InitDialog runs before reconnecting, and the wait cursor
                                        // is set again for the duration of OnConnectwithDetails.
                                        Mouse.OverrideCursor = Cursors.Wait;
                                        // Reopens the connection with the new settings, using the
                                        // same COM port and simulator flag as before.
                                        OnConnectwithDetails(m_ComPort, m_BaudRate, m_Parity, m_Stopbit, m_SlaveAddress, iUsesSimulator);
                                        Mouse.OverrideCursor = null;

                                        // The host object is checked here and again after the
                                        // block, because after the reconnect it can be null.
                                        if (null != _MyECHost)
                                        {
                                            // Polls GetStatus while it returns -1, with no delay
                                            // between calls. Since i++ < 5 is tested after each
                                            // call, there are at most six calls: the sixth test
                                            // sees 5 < 5 and stops.
                                            int iStatus = 0;
                                            int i = 0;
                                            int iModbusCode = 0;

                                            // wait some time to reconnect
                                            do
                                            {
                                                iModbusCode = _MyECHost.GetStatus(ref iStatus);

                                            } while ((i++ < 5) && (iModbusCode == -1));
                                        }
                                    }
                                }
                            }
                        }

                        // reconnect failed
                        if (null == _MyECHost)
                        {
                            // The host object is null, so the reconnect is reported as failed and
                            // nothing further is written.
                            NewEventPackage(Properties.Resources.ACTION_SETCONFIG, Properties.Resources.ACTION_FAILEDRECONNECT, "");
                            Mouse.OverrideCursor = null;
                            return;
                        }

                        // Any counted failure ends the method with an error dialog. The dialog's
                        // answer is not used, and no success event is posted.
                        if (uiUIErrors > 0)
                        {
                            Mouse.OverrideCursor = null;

                            ConfirmDialog ConfigError = new ConfirmDialog(Properties.Resources.MESSAGE_CONFIGERROR, DialogButtons.OKCANCEL, false, DialogLevel.ERROR)
                            {
                                Owner = Application.Current.MainWindow,
                                Title = Properties.Resources.DIALOG_DEVICECONFIG,
                                WindowStartupLocation = WindowStartupLocation.CenterOwner
                            };

                            ConfigError.ShowDialog();
                            return;
                        }
                        else
                        {
                            // The success path refreshes the OEM logo from m_OEMCompany and posts
                            // the OK event.
                            UpdateOEMLogo();
                            NewEventPackage(Properties.Resources.ACTION_SETCONFIG, Properties.Resources.ACTION_OK, "");

                            // When the device read failed, only the interface settings could have
                            // been written. The key, button labels and firmware step are skipped.
                            if (!DeviceConfigInput.bEnableChanges)
                            {
                                Mouse.OverrideCursor = null;
                                return;
                            }
                            else
                            {
                                // With RF enabled, sKey is turned into bytes. A "0x" or "0X"
                                // prefix is detected by its second character and removed. Each
                                // following pair of hex digits fills one byte of a
                                // zero-initialised array of iKeyLengthinBytes. For example,
                                // "0x0A1B" becomes "0A1B", which gives Key[0]=0x0A and
                                // Key[1]=0x1B, with the rest 0. A trailing odd digit is dropped by
                                // the integer division.
                                if (DeviceConfigOutput.RfEnabled)
                                {
                                    if ((DeviceConfigOutput.sKey.Substring(1, 1) == "x" || DeviceConfigOutput.sKey.Substring(1, 1) == "X"))
                                    {
                                        DeviceConfigOutput.sKey = DeviceConfigOutput.sKey.Substring(2, DeviceConfigOutput.sKey.Length - 2);
                                    }
                                    byte[] Key = new byte[iKeyLengthinBytes];
                                    for (int i = 0; i < iKeyLengthinBytes; i++)
                                    {
                                        Key[i] = 0;
                                    }

                                    for (int i = 0; i < DeviceConfigOutput.sKey.Length / 2; i++)
                                    {
                                        Key[i] = byte.Parse(DeviceConfigOutput.sKey.Substring(i * 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                                    }
                                    _MyECHost.SetOMSMeterKey(Key, 256, 0);
                                }

                                bool bwMBUSSupported;
                                // The Install and Status button labels depend on W-M-Bus support
                                // and, when it is present, on whether the company is the special
                                // CSP value.
                                bwMBUSSupported = IswMBusEnabled();


                                if (bwMBUSSupported)
                                {
                                    if ((int)OEMConfig.CompanySpezialCSP == m_OEMCompany)
                                    {
                                        Install.Content = Properties.Resources.BUTTON_INSTALL_OCRCSP;
                                        Status.Content = Properties.Resources.BUTTON_STATUS_OCRCSP;
                                    }
                                    else
                                    {
                                        Install.Content = Properties.Resources.BUTTON_INSTALL_OCRWMBUS;
                                        Status.Content = Properties.Resources.BUTTON_STATUS_OCRWMBUS;
                                    }
                                }
                                else
                                {
                                    Install.Content = Properties.Resources.BUTTON_INSTALL_OCR;
                                    Status.Content = Properties.Resources.BUTTON_STATUS_OCR;
                                }

                                // A changed firmware type or a changed font choice (bWB) can only
                                // be applied by a firmware update, so either one starts this
                                // branch.
                                if ((DeviceConfigOutput.Firmware != DeviceConfigInput.Firmware) || DeviceConfigOutput.bWB != DeviceConfigInput.bWB)
                                {
                                    int fwversion = 0;

                                    // GetFWBinaryVersion fills fwversion. If it is lower than the
                                    // device's build, the user sees a warning and the update is
                                    // not offered.
                                    GetFWBinaryVersion(ref fwversion);

                                    Mouse.OverrideCursor = null;

                                    if (fwversion < m_iMyFirmwarebuild)
                                    {
                                        ConfirmDialog NewerFW = new ConfirmDialog(Properties.Resources.FWUPDATE_NEWERWARNING, DialogButtons.OKCANCEL, false, DialogLevel.ERROR)
                                        {
                                            Owner = Application.Current.MainWindow,
                                            Title = Properties.Resources.FWUPDATE_HEADER,
                                            WindowStartupLocation = WindowStartupLocation.CenterOwner
                                        };

                                        NewerFW.ShowDialog();
                                        return;
                                    }

                                    // The confirmation text starts with the update message. A
                                    // W-M-Bus or RF variant line is added for T2, S2 or QSC, and
                                    // then a font line with white-on-black or black-on-white.
                                    string sNewFW = Properties.Resources.MESSAGE_FWUPDATE;

                                    if (bwMBUSSupported)
                                    {
                                        switch (DeviceConfigOutput.Firmware)
                                        {
                                            case (uint)SAExtensionModule.eSAEXTENSIONMODULE_T2:
                                                sNewFW += "\n" + Properties.Resources.DIALOG_WMBUS + " =  " + Properties.Resources.DIALOG_T2;
                                                break;
                                            case (uint)SAExtensionModule.eSAEXTENSIONMODULE_S2:
                                                sNewFW += "\n" + Properties.Resources.DIALOG_WMBUS + " =  " + Properties.Resources.DIALOG_S2;
                                                break;
                                            case (uint)SAExtensionModule.eSAEXTENSIONMODULE_QSC:
                                                sNewFW += "\n" + Properties.Resources.DIALOG_RF + " =  " + Properties.Resources.DIALOG_QSC;
                                                break;
                                            default:
                                                break;
                                        }
                                    }
                                    sNewFW += "\n" + Properties.Resources.DIALOG_FONT + " =  " + ((DeviceConfigOutput.bWB) ? Properties.Resources.ACTION_WHITEBLACK : Properties.Resources.ACTION_BLACKWHITE);

                                    // The update runs only when the user confirms. DoFWUpdate
                                    // receives the chosen firmware type and font flag.
                                    ConfirmDialog dlg = new ConfirmDialog(sNewFW, DialogButtons.OKCANCEL, true, DialogLevel.INFO)
                                    {
                                        Owner = Application.Current.MainWindow,
                                        Title = Properties.Resources.FWUPDATE_HEADER,
                                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                                    };

                                    bool? bAnswer = dlg.ShowDialog();
                                    if (bAnswer == true)
                                        DoFWUpdate(DeviceConfigOutput.Firmware, DeviceConfigOutput.bWB);
                                }
                                Mouse.OverrideCursor = null;
                            }
                        }
                    }
                }

                /// <summary>
                /// Fills DeviceConfigInput from the device, in read mode (false). Any failed read
                /// sets bEnableChanges to false. That later blocks the W-M-Bus writes in
                /// OnConfigDeviceWriteNewValues and posts a firmware-required event at the end. A
                /// fatal error returns early and leaves the remaining fields as the caller
                /// initialised them.
                /// </summary>
                private void OnConfigDeviceReadValues(ref DeviceConfigStruct DeviceConfigInput)
                {
                    int iActionResult = 0;
                    Mouse.OverrideCursor = Cursors.Wait;

                    if (bFullFeaturedProtocol)
                    {
                        iActionResult = _MyECHost.ActionGetSetOMSConfig(ref DeviceConfigInput.DeviceType, ref DeviceConfigInput.UseMBusIDReg,
                                                                                                                ref DeviceConfigInput.MBusIDReg, ref DeviceConfigInput.ManInst, ref DeviceConfigInput.Encrypt, ref DeviceConfigInput.RfEnabled,
                                                                                                                ref DeviceConfigInput.OMSEnabled, ref DeviceConfigInput.PacketType, ref DeviceConfigInput.OBISCode, ref DeviceConfigInput.TxPeriod, false);

                        if (iActionResult < 0)
                        {
                            DeviceConfigInput.bEnableChanges = false;

                            // If the first read fails and the COM port has gone, the error is
                            // still shown through CheckFatalErrorOnModbus, but the window
                            // disconnects whatever that call returns.
                            if (!IsCOMPortThere())
                            {
                                Mouse.OverrideCursor = null;
                                CheckFatalErrorOnModbus(iActionResult);
                                OnDisConnect();
                                return;
                            }
                            if (CheckFatalErrorOnModbus(iActionResult))
                            {
                                return;
                            }
                        }
                        else
                        {
                            // A successful first read resets the shared Modbus error counter.
                            ModbusErrorCounter = 0;
                        }
                    }

                    long iSerialNumber = _MyECHost.GetwMBUSIdentNumber(true);
                    // Formats the ident as eight uppercase hex digits, zero-padded. For example,
                    // 305419896 becomes "12345678".
                    DeviceConfigInput.sIdent = String.Format("{0:X08}", iSerialNumber);

                    if (bFullFeaturedProtocol)
                    {
                        // Index 2 fetches the key string, the same index DisplayOMSStatus posts as
                        // the own key.
                        iActionResult = _MyECHost.GetOMSDetails(2, ref DeviceConfigInput.sKey);

                        if (iActionResult < 0)
                        {
                            DeviceConfigInput.bEnableChanges = false;

                            if (CheckFatalErrorOnModbus(iActionResult))
                            {
                                return;
                            }
                        }
                    }

                    // The firmware type and cable flag are read for every protocol. The write step
                    // compares Firmware against the dialog's choice.
                    DeviceConfigInput.Firmware = _MyECHost.GetSAFirmwareType();
                    DeviceConfigInput.bCable = _MyECHost.IsCableVersion();

                    // The interface settings are read for every protocol, so the write step always
                    // has a baseline for its six comparisons.
                    iActionResult = _MyECHost.ActionGetSetInterfaceConfig(ref DeviceConfigInput.bAutoPowerdown, ref DeviceConfigInput.BaudRate, ref DeviceConfigInput.bProtisModbus,
                                                                                ref DeviceConfigInput.SlaveAddress, ref DeviceConfigInput.Parity, ref DeviceConfigInput.Stopbit, ref m_FWUpdatePort, false);

                    if (iActionResult < 0)
                    {
                        DeviceConfigInput.bEnableChanges = false;

                        if (CheckFatalErrorOnModbus(iActionResult))
                        {
                            return;
                        }
                    }

                    if (bFullFeaturedProtocol)
                    {
                        iActionResult = _MyECHost.ActionGetSetOCRConfigEx(ref DeviceConfigInput.bDecimal, ref DeviceConfigInput.bWB, ref DeviceConfigInput.bDecrement, ref DeviceConfigInput.ReadingPeriod,
                                                                                    ref DeviceConfigInput.MaxIncrement, ref DeviceConfigInput.MaxIncrementPerHour, ref DeviceConfigInput.DebugMode, false);

                        if (iActionResult < 0)
                        {
                            DeviceConfigInput.bEnableChanges = false;

                            if (CheckFatalErrorOnModbus(iActionResult))
                            {
                                return;
                            }
                        }
                    }

                    if (bFullFeaturedProtocol)
                    {
                        iActionResult = _MyECHost.ActionGetSetOCRInstallConfig(ref DeviceConfigInput.bSmartInstall, ref DeviceConfigInput.bManualInstall, ref DeviceConfigInput.bAutoInstallReboot, ref DeviceConfigInput.bAutoInstallForce,
                                                                                    ref DeviceConfigInput.bInstallUpsideDown, ref DeviceConfigInput.NumDigits, ref DeviceConfigInput.NumDigitsDecimal,
                                                                                    ref DeviceConfigInput.bUsePresetInt, ref DeviceConfigInput.PresetOCR, ref DeviceConfigInput.PresetOCRFirstDigit,
                                                                                    ref DeviceConfigInput.PresetOCRHighDigitsFreeRun, false);

                        if (iActionResult < 0)
                        {
                            DeviceConfigInput.bEnableChanges = false;

                            if (CheckFatalErrorOnModbus(iActionResult))
                            {
                                return;
                            }
                        }
                    }

                    if (bFullFeaturedProtocol)
                    {
                        iActionResult = _MyECHost.ActionGetSetOCRInstallConfigMeter(ref DeviceConfigInput.ReducedWindowWidth, ref DeviceConfigInput.SpecialMeter, false);

                        // Only in developer mode is the article number read and checked against
                        // the hardware code. The read's result is not checked.
                        if (m_bDeveloperMode)
                        {
                            _MyECHost.ActionGetSetArticleConfig(ref DeviceConfigInput.ArticleNumber, false);
                            VerifyArticlenumberwithHWCode(ref DeviceConfigInput.ArticleNumber);
                        }
                        // A failed time-base read sets the value to 0 instead of disabling
                        // changes.
                        iActionResult = _MyECHost.ActionGetSetCSPKeyTimeBase(ref DeviceConfigInput.TimeBaseTALDEZA, false);
                        if (iActionResult < 0)
                        {
                            DeviceConfigInput.TimeBaseTALDEZA = 0;
                        }
                    }

                    bool bStartLogger = false;
                    bool bSavePreviousData = false;
                    bool bSetStartupTime = false;
                    UInt32 iLoggerInterval = 0;
                    // The key stays 0 for the read call. Key and startup flag matter only when
                    // writing.
                    int iLoggerKey = 0;

                    if (bFullFeaturedProtocol)
                    {
                        iActionResult = _MyECHost.ActionGetSetOCRLogger(ref DeviceConfigInput.bActivate, iLoggerKey, ref bStartLogger,
                                                                        bSetStartupTime, ref bSavePreviousData,
                                                                        ref DeviceConfigInput.LogData, ref iLoggerInterval, false);

                        if (iActionResult < 0)
                        {
                            DeviceConfigInput.bEnableChanges = false;

                            if (CheckFatalErrorOnModbus(iActionResult))
                            {
                                return;
                            }
                        }
                    }

                    // Builds the dialog's logger flags: 1 when active and 2 when started. For
                    // example, a device that is active and started gives 3.
                    DeviceConfigInput.DataLogger = (DeviceConfigInput.bActivate ? 1 : 0) + (bStartLogger ? (int)2 : (int)0);

                    // If the feature checksum verifies, DeviceTaskRunning is added. Otherwise 48
                    // is added only when the logger is inactive. For example, an inactive, stopped
                    // logger that fails the checksum gives 0|48 = 48, and with LogData above 0 the
                    // next step makes it 48|128 = 176.
                    if (_MyECHost.VerifyLoggerCRC(uiLoggerFeature, Convert.ToUInt32(GetDataLoggerBuild())))
                    {
                        DeviceConfigInput.DataLogger = DeviceConfigInput.DataLogger | DeviceTaskRunning;
                    }
                    else
                    {
                        DeviceConfigInput.DataLogger = DeviceConfigInput.DataLogger | (DeviceConfigInput.bActivate ? 0 : 48);
                    }

                    if (DeviceConfigInput.LogData > 0)
                    {
                        DeviceConfigInput.DataLogger = DeviceConfigInput.DataLogger | 128;
                    }

                    // Reached with bEnableChanges false when any read failed. The user is told
                    // that newer firmware is required.
                    if (!DeviceConfigInput.bEnableChanges)
                    {
                        NewEventPackage(Properties.Resources.ACTION_NEWSWVERSION, Properties.Resources.ACTION_NEWFIRMWAREREQ + " ", "");
                    }


                    // Overwrites a text file in a fixed folder under the user's ApplicationData on
                    // every read. It holds four resource lines, the serial number m_MySN and the
                    // firmware build.
                    StreamWriter sWriter = new StreamWriter(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\PELLELIO\Device.txt", false);
                    if (sWriter != null)
                    {
                        sWriter.WriteLine(Properties.Resources.DIALOG_DATALOGGERORDER_L1);
                        sWriter.WriteLine("");
                        sWriter.WriteLine(Properties.Resources.DIALOG_DATALOGGERORDER_L3 + " " + m_MySN);
                        sWriter.WriteLine(Properties.Resources.DIALOG_DATALOGGERORDER_L4 + " " + m_iMyFirmwarebuild);
                        sWriter.WriteLine("");
                        sWriter.WriteLine(Properties.Resources.DIALOG_DATALOGGERORDER_L6);
                        sWriter.Close();
                    }

                    Mouse.OverrideCursor = null;
                }

                /// <summary>
                /// Entry point of the configuration button. It builds the input struct from window
                /// state and, with the full protocol, waits for any running action. It then reads
                /// the device, shows the dialog, writes the confirmed values, and finally applies
                /// changes to the XML and image logging options.
                /// </summary>
                private void OnConfigDevice(object sender, RoutedEventArgs e)
                {
                    if (null != _MyECHost)
                    {
                        // Mode flags and remembered values are copied from the window so the
                        // dialog can show or hide features to match.
                        DeviceConfigStruct DeviceConfigInput = new DeviceConfigStruct(true);
                        DeviceConfigStruct DeviceConfigOutput;

                        DeviceConfigInput.bEnableChanges = true;
                        DeviceConfigInput.bListenMode = m_bListenMode;
                        DeviceConfigInput.DebugMode = 0;
                        DeviceConfigInput.bDevelopermode = m_bDeveloperMode;
                        DeviceConfigInput.bOEMMode = m_bOEMMode;
                        DeviceConfigInput.bOEMConfig = m_bOEMConfig;
                        DeviceConfigInput.bFullFeaturedMBUS=bFullFeaturedProtocol;
                        DeviceConfigInput.TabIndex = m_iDeviceConfigTabIndex;
                        DeviceConfigInput.OEMCompany = m_OEMCompany;
                        DeviceConfigInput.ArticleNumber = m_ArticleNumber;
                        
                        if (Log2XML.IsChecked == true)
                        {
                            // Support packs the logging check boxes: 1 for XML and 2 for BMP. BMP
                            // counts only when XML is checked too. For example, both checked gives
                            // 3, and BMP alone leaves 0.
                            DeviceConfigInput.Support = 1 + ((Log2BMP.IsChecked == true) ? (uint)2 : (uint)0);
                        }

                        if (bFullFeaturedProtocol)
                        {
                            Mouse.OverrideCursor = Cursors.Wait;

                            // If the running action does not finish, the dialog is not opened and
                            // nothing is read.
                            if (!WaitforActionDone())
                            {
                                Mouse.OverrideCursor = null;
                                return;
                            }

                            Mouse.OverrideCursor = null;
                        }

                        OnConfigDeviceReadValues(ref DeviceConfigInput);

                        DeviceConfigDialog dlg = new DeviceConfigDialog(DeviceConfigInput)
                        {
                            Owner = Application.Current.MainWindow,
                            WindowStartupLocation = WindowStartupLocation.CenterOwner
                        };

                        bool? bAnswer = dlg.ShowDialog();
                        if (bAnswer == true)
                        {
                            // The dialog results go into a fresh struct, so the input struct keeps
                            // the values read and can serve as the baseline.
                            DeviceConfigOutput = new DeviceConfigStruct(true);
                            dlg.DeviceConfigDialogResults(ref DeviceConfigOutput);

                            OnConfigDeviceWriteNewValues(DeviceConfigInput, DeviceConfigOutput);


                            //setup xml an image folder for log data logging
                            if ((DeviceConfigOutput.Support != DeviceConfigInput.Support))
                            {
                                // Logging is switched on only when Support was 0 before. A change
                                // that clears bits leaves the check boxes as they are. Bit 1 makes
                                // sure an XML log file exists, creating a default one in a fixed
                                // folder under My Documents if needed. Bit 2 checks the BMP box.
                                if ((DeviceConfigInput.Support == 0))
                                {
                                    if ((DeviceConfigOutput.Support & 1) == 1)
                                    {
                                        if (!IsFileDefined(XMLLogFile))
                                        {
                                            // The 260-character buffer receives the My Documents
                                            // path from the shell call.
                                            StringBuilder sbPath = new StringBuilder(260);
                                            SHGetSpecialFolderPath(IntPtr.Zero, sbPath, (int)Environment.SpecialFolder.MyDocuments, false);

                                            string sFile = sbPath.ToString() + @"\EnergyCam\EnergyCam.XML";

                                            if (!Directory.Exists(Path.GetDirectoryName(sFile)))
                                            {
                                                Directory.CreateDirectory(Path.GetDirectoryName(sFile));
                                            }
                                            NewXMLLogFile(sFile);
                                        }
                                        Log2XML.IsChecked = true;
                                    }
                                    if ((DeviceConfigOutput.Support & 2) == 2)
                                    {
                                        Log2BMP.IsChecked = true;
                                    }
                                }

                                // Bit 4 saves the edited configuration next to the XML log, in a
                                // folder named after the last four characters of the serial
                                // number. For example, serial "12345678" saves to <log
                                // folder>\5678\5678.XML. It saves nothing if no log file is
                                // defined or its folder is missing.
                                if ((DeviceConfigOutput.Support & 4) == 4)
                                {
                                    string sFilePath = "";
                                    if (IsFileDefined(XMLLogFile) && Directory.Exists(Path.GetDirectoryName(XMLLogFile)))
                                    {
                                        sFilePath = Path.GetDirectoryName(XMLLogFile) + @"\" + m_MySN.Substring(m_MySN.Length - 4, 4) + @"\" + m_MySN.Substring(m_MySN.Length - 4, 4) + ".XML";

                                        if (!Directory.Exists(Path.GetDirectoryName(sFilePath)))
                                        {
                                            Directory.CreateDirectory(Path.GetDirectoryName(sFilePath));
                                        }
                                        SaveDeviceConfigToXml(sFilePath, DeviceConfigOutput);
                                    }
                                }
                            }
                        }
                    }
                }

                /// <summary>
                /// Posts OMS details as events. For the special CSP company, indexes 0 and 2 are
                /// shown as address and key. Otherwise indexes 0, 1 and 2 are shown as own address,
                /// collector address and own key. sText is reused for each call, and the return
                /// values are not checked.
                /// </summary>
                void DisplayOMSStatus()
                {
                    string sText = "";

                    if ((int)OEMConfig.CompanySpezialCSP == m_OEMCompany)
                    {
                        //CSP ADDRESS
                        _MyECHost.GetOMSDetails(0, ref sText);
                        NewEventPackage(Properties.Resources.ACTION_CSPOWNADRESS, sText, "");

                        //CSP KEY
                        _MyECHost.GetOMSDetails(2, ref sText);
                        NewEventPackage(Properties.Resources.ACTION_CSPOWNKEY, sText, "");
                    }
                    else
                    {
                        // OWN ADDRESS
                        _MyECHost.GetOMSDetails(0, ref sText);
                        NewEventPackage(Properties.Resources.ACTION_WMBUSOWNADRESS, sText, "");

                        //CHECK COLLECTIOR ADDRESS
                        _MyECHost.GetOMSDetails(1, ref sText);
                        NewEventPackage(Properties.Resources.ACTION_WMBUSCOLLECTORADRESS, sText, "");

                        //CHECK OWN KEY
                        _MyECHost.GetOMSDetails(2, ref sText);
                        NewEventPackage(Properties.Resources.ACTION_WMBUSOWNKEY, sText, "");
                    }
                }

              /// <summary>
              /// Starts OCR calibration. Holding Shift sets logging bit 1, and Shift with Left Ctrl
              /// also adds LOGCOLOR_AS_BMP. The host receives only whether any logging bit is set.
              /// The status display is reset first, and UpdateTick and Timeout are set to 5 and 8.
              /// </summary>
              void OnCalibrate(object sender, RoutedEventArgs e)
                {
                    InstallwithLogging = 0;

                    if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                    {
                        InstallwithLogging++;
                        if (Keyboard.IsKeyDown(Key.LeftCtrl))
                        {
                            InstallwithLogging = InstallwithLogging | LOGCOLOR_AS_BMP;
                        }
                    }

                    if (null != _MyECHost)
                    {
                        Reset7SegmentDisplay();
                        UpdateDeviceStatus((int)OCRStatus.DETECTIONINPROGRESS | (int)InstallationStatus.CUEMETERINITDONE);
                        _MyECHost.ActionOCRCalibration(InstallwithLogging > 0);
                        NewEventPackage(Properties.Resources.ACTION_CALIBRATION, Properties.Resources.ACTION_WAITING, "");
                        UpdateTick = 5;
                        Timeout = 8;
                    }
                }

                /// <summary>
                /// Has no body. The Log2XML check state is read and set directly in OnConfigDevice.
                /// </summary>
                void OnLog2XML(object sender, RoutedEventArgs e)
                {
                }


                /// <summary>
                /// Has no body. Log2BMP's check state is read and set in OnConfigDevice.
                /// </summary>
                void OnLog2BMP(object sender, RoutedEventArgs e)
                {
                }

                /// <summary>
                /// Collapsing the expander narrows the main window to 520.
                /// </summary>
                void ExpanderCollapsed(object sender, RoutedEventArgs e)
                {
                    Application.Current.MainWindow.Width = 520;
                }

                /// <summary>
                /// Expanding it widens the main window to 975 to make room for the expander
                /// content.
                /// </summary>
                void ExpanderExpanded(object sender, RoutedEventArgs e)
                {
                    Application.Current.MainWindow.Width = 975;
                }
    }
}
