/*
 * Handles the event list buttons, the choice of the XML log file, the export of OCR logger data to
 * CSV, the firmware update and the serial-number tools of the main window. A firmware update runs
 * in order: DoFWUpdate checks logger data, picks the image file, estimates the duration and starts
 * MyFWUpdateThread. That thread reports through the shared fields iFWUpdateResult, iFWCopyStatus
 * and the worker counters. DoFWUpdatePart2 then restores the layout, reconnects, and may update
 * the bootloader. Dialog choices are stored in INI entries under a per-instance "ECCam" section,
 * and UpdateMyUI drains a ring of string pairs into the event list.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using PELLELIO.ECHost;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Windows.Media.Animation;
using ECWin.Properties;

using System.Reflection;


namespace ECWin
{
    /// <summary>
    /// MainWindow
    /// </summary> 
    public partial class MainWindow : Window
    {
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (MyCollection.Count > 0)
            {
                // Removes only the oldest entry; new entries are inserted at index 0.
                MyCollection.RemoveAt(MyCollection.Count - 1);
            }
            // Calling the selection handler with null arguments refreshes the button states and
            // the counters after the collection has changed.
            EventList_SelectionChanged(null, null);
        }

        private void RemoveAllButton_Click(object sender, RoutedEventArgs e)
        {
            MyCollection.Clear();
            // The handler is called directly so the buttons are disabled and the counters show 0
            // right after clearing.
            EventList_SelectionChanged(null, null);
        }

        private void EventList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Both buttons are disabled and drawn at half opacity when the list is empty, so
            // Delete and Remove All cannot act on nothing.
            if (MyCollection.Count == 0)
            {
                DeleteButton.IsEnabled = false;
                DeleteButton.Opacity = 0.5;
                RemoveAllButton.IsEnabled = false;
                RemoveAllButton.Opacity = 0.5;
            }
            else
            {
                DeleteButton.IsEnabled = true;
                DeleteButton.Opacity = 1;
                RemoveAllButton.IsEnabled = true;
                RemoveAllButton.Opacity = 1;
            }

            // The label and the expander header both show the current count, e.g. 3 entries give a
            // header ending in ": 3 Events".
            numItemsLabel.Content = MyCollection.Count;
            expander.Header = ECWin.Properties.Resources.DIALOG_EVENTVIEWER + ": " + MyCollection.Count + " Events";
        }

        /// <summary>
        /// Opens the last captured bitmap with the shell's default program; without a host
        /// connection nothing happens.
        /// </summary>
        private void ShowLastCapturedBMP()
        {
            if (_MyECHost != null)
            {
                string mySearchPath = "";
                // BrowseToLastBMP fills mySearchPath by reference and returns false when no bitmap
                // path can be given.
                if (_MyECHost.BrowseToLastBMP(ref mySearchPath))
                {
                    // Holding Left Ctrl also browses to the file before it is opened.
                    if (Keyboard.IsKeyDown(Key.LeftCtrl))
                    {  
                        _MyECHost.BrowseToFile(mySearchPath);
                    }
                    System.Diagnostics.Process.Start(mySearchPath);   
                }
                else
                {
                    // With no bitmap, it falls back to browsing to the XML log file, but only when
                    // that file is set and its folder still exists.
                    if (IsFileDefined(XMLLogFile))
                    {
                        if (System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(XMLLogFile)))
                        {
                            _MyECHost.BrowseToFile(XMLLogFile);
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Sets a new XML log file, updates its display and saves it to the INI file.
        /// </summary>
        private void NewXMLLogFile(string newFilename)
        {
            XMLLogFile = newFilename;
            // The display is shortened to 25 characters by TrimFullPath4Display; XMLLogFile keeps
            // the full path.
            XMLFile.Text = TrimFullPath4Display(XMLLogFile, 25);
            // Log2BMP is only enabled while the log file's folder exists.
            Log2BMP.IsEnabled = System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(XMLLogFile));

            // write entry for AutoConnectWith Maintenance Tool
            string inst_ECCam = "ECCam";
            // Instance 0 writes to section "ECCam", and instance 2 writes to "ECCam2", so several
            // running instances keep separate entries.
            if (iInstance > 0) { inst_ECCam += iInstance; }
            WritePrivateProfileString(inst_ECCam, "XMLFile", XMLLogFile, IniName);
        }

        private void OnBrowse(object sender, RoutedEventArgs e)
        {
            // Holding either Shift key turns the browse button into "show last captured bitmap"
            // and skips the save dialog.
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                ShowLastCapturedBMP();
                return;
            }

            System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();
            dlg.Filter = ECWin.Properties.Resources.FILEFILTER_XML;
            dlg.OverwritePrompt = true;
            dlg.DefaultExt = "*.XML";

            // The dialog is preset with the current file only when its folder exists; otherwise it
            // opens with its defaults.
            if (IsFileDefined(XMLLogFile))
            {
                if (System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(XMLLogFile)))
                {
                    dlg.FileName = XMLLogFile;
                    dlg.InitialDirectory = System.IO.Path.GetDirectoryName(dlg.FileName);
                }
            }

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Only a confirmed dialog changes the log file, so Cancel keeps the old one.
                NewXMLLogFile(dlg.FileName);
            }
        }

        /// <summary>
        /// Starts the install once when the device reports that it or its calibration is not
        /// installed and bFlag is still set.
        /// </summary>
        private void CheckAutoInstallCommandline(ref bool bFlag)
        {
            if (iDeviceStatus == (int)DeviceStatus.DeviceCalibNotInstalled || iDeviceStatus == (int)DeviceStatus.DeviceNotInstalled)
            {
                if (bFlag)
                {
                    // The flag is cleared before OnInstall runs, so later status checks do not
                    // start the install again.
                    bFlag = false;      // one time only...
                    OnInstall(null, null);
                }
            }
        }

        /// <summary>
        /// Stores the device's auto-install-reboot setting in bFWUpdateAutoInstallinON.
        /// DoFWUpdatePart2 uses it to choose between 20 and 3 reconnect attempts.
        /// </summary>
        private void CheckAutoInstallForFWUpdate()
        {
            // copy install config for later
            if (bFullFeaturedProtocol && _MyECHost != null)    // available only on SA3xF
            {
                // The struct only receives the values by reference; just bAutoInstallReboot is
                // kept, and only when the call returns 0.
                DeviceConfigStruct MyDeviceConfig = new DeviceConfigStruct(true);

                if (0 == _MyECHost.ActionGetSetOCRInstallConfig(
                    ref MyDeviceConfig.bSmartInstall,
                    ref MyDeviceConfig.bManualInstall,
                    ref MyDeviceConfig.bAutoInstallReboot,
                    ref MyDeviceConfig.bAutoInstallForce,
                    ref MyDeviceConfig.bInstallUpsideDown,
                    ref MyDeviceConfig.NumDigits,
                    ref MyDeviceConfig.NumDigitsDecimal,
                    ref MyDeviceConfig.bUsePresetInt,
                    ref MyDeviceConfig.PresetOCR,
                    ref MyDeviceConfig.PresetOCRFirstDigit,
                    ref MyDeviceConfig.PresetOCRHighDigitsFreeRun,
                    false))
                {
                    bFWUpdateAutoInstallinON = MyDeviceConfig.bAutoInstallReboot; 
                }
            }
        }

         /// <summary>
         /// Reports whether the OCR logger is switched on; any failed precondition or a nonzero
         /// result from the query gives false.
         /// </summary>
         private bool IsDataLoggerEnabled()
        {
            bool oBDisplayOn = false;
            bool nonOCRDisp = false;
            bool loggerenable = false;
            bool loggerfull = false;
            uint numberSamples = 0;
            uint runCounter = 0;

            if (bFullFeaturedProtocol && _MyECHost != null)
            {
                // The final false is passed on every query in this file; only the delete call in
                // CheckOCRLoggerData passes true.
                if (0 == _MyECHost.ActionGetSetOCRLogger(ref oBDisplayOn, 0, ref nonOCRDisp, loggerenable,
                    ref loggerfull, ref numberSamples, ref runCounter, false))
                {
                    if (oBDisplayOn)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Offers to save logger data when the logger is on and full. What selects the question
        /// text, and JUSTSAVE skips the question. Every path returns true.
        /// </summary>
        private bool CheckOCRLoggerData(Enum What)
        {
            bool oBDisplayOn = false;
            bool nonOCRDisp = false;
            bool loggerenable = false;
            bool loggerfull = false;
            uint numberSamples = 0;
            uint runCounter = 0;

            string mySN = "";
            long iD = 0;

            if (bFullFeaturedProtocol && _MyECHost != null)
            {
                if (0 == _MyECHost.ActionGetSetOCRLogger(ref oBDisplayOn, 0, ref nonOCRDisp, loggerenable,
                    ref loggerfull, ref numberSamples, ref runCounter, false))
                {
                    // Nothing is shown unless the logger is both on and full; otherwise the method
                    // falls through to the final return.
                    if (oBDisplayOn && loggerfull)
                    {
                        ConfirmDialog lgDlg;

                        // AUTOCONNECT and any unlisted value get the informational question.
                        // INSTALL and FIRMWAREUPDATE get warning texts at warning level.
                        if (What.Equals(LoggerQuestion.AUTOCONNECT))
                        {
                            lgDlg = new ConfirmDialog(ECWin.Properties.Resources.LOGGERDATA_DATAFOUND + "\n" + numberSamples + " " + ECWin.Properties.Resources.LOGGERDATA_DATA
                             + "\n" + ECWin.Properties.Resources.LOGGERDATA_QUESTION, DialogButtons.YESNO, true, DialogLevel.INFO);
                        }
                        else if (What.Equals(LoggerQuestion.INSTALL))
                        {
                            lgDlg = new ConfirmDialog(ECWin.Properties.Resources.LOGGERDATA_DATAFOUND + "\n" + numberSamples + " " + ECWin.Properties.Resources.LOGGERDATA_DATA
                             + "\n" + ECWin.Properties.Resources.LOGGERDATA_WARNING, DialogButtons.YESNO, true, DialogLevel.WARNING);
                        }
                        else if (What.Equals(LoggerQuestion.FIRMWAREUPDATE))
                        {
                            lgDlg = new ConfirmDialog(ECWin.Properties.Resources.LOGGERDATA_DATAFOUND + "\n" + numberSamples + " " + ECWin.Properties.Resources.LOGGERDATA_DATA
                             + "\n" + ECWin.Properties.Resources.LOGGERDATA_WARNINGFW, DialogButtons.YESNO, true, DialogLevel.WARNING);
                        }
                        else
                        {
                            lgDlg = new ConfirmDialog(ECWin.Properties.Resources.LOGGERDATA_DATAFOUND + "\n" + numberSamples + " " + ECWin.Properties.Resources.LOGGERDATA_DATA
                             + "\n" + ECWin.Properties.Resources.LOGGERDATA_QUESTION, DialogButtons.YESNO, true, DialogLevel.INFO);
                        }
                        lgDlg.Owner = Application.Current.MainWindow;
                        lgDlg.Title = ECWin.Properties.Resources.LOGGERDATA_MESSAGE_CONFIRM;
                        lgDlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;

                        // For JUSTSAVE no question is asked. For the others, any answer but Yes
                        // returns without saving.
                        if (!What.Equals(LoggerQuestion.JUSTSAVE))
                        {
                            bool? result = lgDlg.ShowDialog();
                            if (result != true)
                            {
                                return true;
                            }
                        }


                        // save
                        System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();
                        dlg.Filter =    ECWin.Properties.Resources.FILEFILTER_LOGGER_CSV + "|"+
                                        ECWin.Properties.Resources.FILEFILTER_ESK_CSV + "|" +
                                        ECWin.Properties.Resources.FILEFILTER_LOGGER_CSV_ALL + "|" +
                                        ECWin.Properties.Resources.FILEFILTER_ESK_CSV_ALL;
                        dlg.OverwritePrompt = true;
                        dlg.DefaultExt = "*.csv";
                        // The filter has four entries, so the stored index is capped at 4; an
                        // index of 0 leaves the dialog to pick its first entry.
                        dlg.FilterIndex = Math.Min(4, m_CSVFilter);
                        // FilterIndex is 1-based, so entries 1 to 4 belong to the four filter
                        // entries. Choosing the second filter, for example, passes iRight[2] = 3
                        // to WriteOCRLoggerCSVFile.
                        int[] iRight = { 0, 2, 3, 0 ,1 };

                        // calc filename
                        iD= GetwMBUSIdentNumber();
                        // The ident number is formatted as at least eight uppercase hex digits.
                        // For example, 0x1A2B and run counter 7 give "EC00001A2B_" + the run text
                        // + "#07.csv".
                        mySN = string.Format("{0:X08}", iD);
                        // The suggested file goes into the previous CSV folder if it still exists,
                        // otherwise into the special folder with id 0x5.
                        if(IsFileDefined(CSVLogFile))
                        {
                            if (System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(CSVLogFile)))
                            {
                                dlg.FileName = System.IO.Path.GetDirectoryName(CSVLogFile) + "\\EC" + mySN + "_" + ECWin.Properties.Resources.LOGGERDATA_RUN + "#" + string.Format("{0:00}", runCounter) + ".csv";
                            }
                            else
                            {
                                StringBuilder MyDocumentFolder = new StringBuilder(260);
                                MainWindow.SHGetSpecialFolderPath(IntPtr.Zero, MyDocumentFolder, 0x5, false);
                                dlg.FileName = MyDocumentFolder.ToString() + "\\EC" + mySN + "_" + ECWin.Properties.Resources.LOGGERDATA_RUN + "#" + string.Format("{0:00}", runCounter) + ".csv";
                            }
                        }
                        else
                        {
                            StringBuilder MyDocumentFolder = new StringBuilder(260);
                            MainWindow.SHGetSpecialFolderPath(IntPtr.Zero, MyDocumentFolder, 0x5, false);
                            dlg.FileName = MyDocumentFolder.ToString() + "\\EC" + mySN + "_" +  ECWin.Properties.Resources.LOGGERDATA_RUN + "#"+ string.Format("{0:00}", runCounter) + ".csv";
                        }

                        dlg.InitialDirectory = System.IO.Path.GetDirectoryName(dlg.FileName);

                        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            // The chosen filter index and file are kept so the next export starts
                            // from them.
                            m_CSVFilter = dlg.FilterIndex;
                            CSVLogFile = dlg.FileName;
                            string myDatFile = System.IO.Path.ChangeExtension(CSVLogFile, ".dat");
                            // write entry for AutoConnectWith Maintenance Tool
                            string inst_ECCam = "ECCam";
                            if (iInstance > 0) { inst_ECCam += iInstance; }
                            // Stored in the same per-instance INI section as the XML file, under
                            // key "CSVFile".
                            WritePrivateProfileString(inst_ECCam, "CSVFile", CSVLogFile, IniName);

                            bool bChecksumOK = false;
                            // The last-but-one argument is true only when the current UI culture
                            // is "de-DE". A -1 result is treated as a checksum failure.
                            if(-1 == _MyECHost.WriteOCRLoggerCSVFile(CSVLogFile, ref bChecksumOK, 
                                (0 == string.Compare( (System.Convert.ToString(Thread.CurrentThread.CurrentUICulture)),"de-DE")), 
                                iRight[m_CSVFilter]))
                            {
                                bChecksumOK = false;

                            }

                            // check checksum in firmware
                            if (!bChecksumOK)
                            {
                                // On a checksum failure the user is told, and the raw logger data
                                // is then written to a .dat file with the CSV's name.
                                ConfirmDialog myDlgCRC = new ConfirmDialog(ECWin.Properties.Resources.LOGGERDATA_RAWDATA, DialogButtons.OKCANCEL, false, DialogLevel.ERROR);
                                myDlgCRC.Owner = Application.Current.MainWindow;
                                myDlgCRC.Title = ECWin.Properties.Resources.LOGGERDATA_MESSAGE_CRC;
                                myDlgCRC.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                                myDlgCRC.ShowDialog();

                                _MyECHost.WriteOCRLoggerRAWFile(myDatFile);
                            }
                            else 
                            {
                                // Only after a clean export during auto-connect does it offer to
                                // clear the logger. The write call passes logger enable true,
                                // display off and the final true.
                                if (What.Equals(LoggerQuestion.AUTOCONNECT))
                                {
                                    // delete log...
                                    ConfirmDialog lg2Dlg = new ConfirmDialog(ECWin.Properties.Resources.LOGGERDATA_DELETEDATA, DialogButtons.YESNO, true, DialogLevel.INFO);
                                    lg2Dlg.Owner = Application.Current.MainWindow;
                                    lg2Dlg.Title = ECWin.Properties.Resources.LOGGERDATA_MESSAGE_DELETE;
                                    lg2Dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;

                                    bool? result = lg2Dlg.ShowDialog();
                                    if (result == true)
                                    {
                                        oBDisplayOn = false;
                                        _MyECHost.ActionGetSetOCRLogger(ref oBDisplayOn, 0, ref nonOCRDisp, true,
                                            ref loggerfull, ref numberSamples, ref runCounter, true);
                                    }
                                }
                            }
                        }

                        return true;
                    }
                }
            }


            return true;
        }

        /// <summary>
        /// Starts a firmware update with the type the device reports. CompanySpezialCSP
        /// installations always get the Q2 image.
        /// </summary>
        private void OnFWUpdate(object sender, RoutedEventArgs e)
        {
            if (_MyECHost != null)
            {
                uint SA3XFirmware = _MyECHost.GetSAFirmwareType();
                uint testTemp = 0;
                uint testPress = 0;
                bool testHAB = false;
                bool bWB = false;
                bool testOnlyOEM = false;

                // bWB is forced to true only when both attempts fail. It then selects the WB
                // image.
                if (-1 == _MyECHost.ActionGetOCRConfig(ref testHAB, ref bWB, ref testOnlyOEM, ref testTemp, ref testPress) &&
                    -1 == _MyECHost.ActionGetOCRConfig(ref testHAB, ref bWB, ref testOnlyOEM, ref testTemp, ref testPress))
                {
                    bWB = true;
                }    

                if ((uint)OEMConfig.CompanySpezialCSP == m_OEMCompany)
                {
                    SA3XFirmware = (uint)SAFIRMWARE.Q2; 
                }

                // DoFWUpdate picks the image from SA3XFirmware and the colour order from bWB.
                DoFWUpdate(SA3XFirmware, bWB);
            }
        }

        /// <summary>
        /// Estimates the update duration, which DoFWUpdate shows in minutes and seconds. A baud
        /// rate of 0 returns -1.
        /// </summary>
        private  int CalcFirmwareUpdatetime(bool bMBUS, uint Filesize, uint Baudrate)
        {
            int iRemainingTime = 0;

            // The file is counted in 377-byte chunks, e.g. 772096 bytes give 2048 chunks.
            int iChunks = (int)Filesize / 377;

            if (Baudrate == 0)
            {
                return -1;
            }

            if (bMBUS)
            {
                // The values are times per 1024 chunks. Any baud rate not listed uses the 9600
                // value, 1050.
                switch (Baudrate)
                {
                    case 38400:
                        iRemainingTime = 630;
                        break;
                    case 19200:
                        iRemainingTime = 775;
                        break;
                    case 9600:
                    default:
                        iRemainingTime = 1050;
                        break;
                    case 2400:
                        iRemainingTime = 2850;
                        break;
                    case 1200:
                        iRemainingTime = 5300;
                        break;
                }

                // At 38400 with 2048 chunks: 630 * 2048 / 1024 = 1260.
                iRemainingTime = iRemainingTime * iChunks / 1024;   // 1k 
            }
            else
            {
                // Integer division on both steps: 130000 bytes at 9600 baud give 130000 / 738 =
                // 176, plus 50 makes 226.
                iRemainingTime = (int)(Filesize / (Baudrate / 13));
                iRemainingTime += 50;
            }

            return iRemainingTime;
        }

        /// <summary>
        /// Estimates the time to save a bitmap from the baud rate; a baud rate of 0 returns -1.
        /// </summary>
        private int CalcBMPSavetime(bool bMBUS, uint Baudrate)
        {
            int iRemainingTime = 0;

            if (Baudrate == 0)
            {
                return -1;
            }

            // average 8*15000/ 2
            if (bMBUS)
            {
                // At 9600 baud the M-Bus branch gives 90, and the other branch gives 326400 / 9600
                // = 34 by integer division.
                iRemainingTime = (int)(864000.0 / Baudrate);
            }
            else
            {
                iRemainingTime = (int)(326400 / Baudrate);
            }
            return iRemainingTime;
        }

        /// <summary>
        /// Worker thread body. It writes iFWUpdateResult, which DoFWUpdatePart2 reads, and
        /// iFWCopyStatus, which goes from 0 (busy) to 1 only on success.
        /// </summary>
        private void MyFWUpdateThread()
        {
            iWorkerThreadRunning++;
            iWorkerThreadStarted++;

            iFWCopyStatus = 0; // busy
            if (_MyECHost != null)
            {
                // Blocks for the whole transfer; 0x100 is passed through unchanged, and
                // StopWorkerThread can end the transfer through StopFWUpdate.
                iFWUpdateResult = _MyECHost.FWUpdate(this.FWBinFile, 0x100);
                if (iFWUpdateResult == 0)
                {
                    iFWCopyStatus = 1; // done
                    // let the device install for some secs... 
                    for (int i = 0; i < 20; i++)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                }
            }

            // Set to 0 rather than decremented, so any earlier increments are cleared as well.
            iWorkerThreadRunning = 0;
        }

        /// <summary>
        /// Prepares and starts a firmware update, or logs a missing image. The update itself runs
        /// on WorkerThread, and DoFWUpdatePart2 finishes it.
        /// </summary>
        private  void DoFWUpdate(uint Firmware, bool bWB)
        {
            // Logger data is offered for saving first, because the update may lose it; the answer
            // does not stop the update.
            CheckOCRLoggerData(LoggerQuestion.FIRMWAREUPDATE);
            CheckAutoInstallForFWUpdate();

            // GetDirectoryName on the CodeBase URI leaves a "file:\" prefix, which the Replace
            // below strips to get a plain folder path.
            string executablePath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase);
            string myLabel = "";
            if (_MyECHost != null)
            {
                bool bCable = _MyECHost.IsCableVersion();

                FWBinFile = executablePath.Replace(@"file:\", "") + @"\..\Data\SAEFM\Sensor\sensor";
                // Type 0 and any unknown value use T2, 1 uses S2 and 2 uses Q2. Together with the
                // colour order, type 1 without WB gives "sensorS2BW.bin".
                switch (Firmware)
                {
                    case 0:
                    default:
                        FWBinFile += "T2";
                        // Cable devices get the generic update label; other devices get a
                        // type-specific label.
                        myLabel = bCable ? ECWin.Properties.Resources.ACTION_UPDATEFIRMWARE : ECWin.Properties.Resources.ACTION_UPDATEFIRMWARET2;
                        myLabel += bWB ? " WB" : " BW";
                        break;
                    case 1:
                        FWBinFile += "S2";
                        myLabel = bCable ? ECWin.Properties.Resources.ACTION_UPDATEFIRMWARE : ECWin.Properties.Resources.ACTION_UPDATEFIRMWARES2;
                        myLabel += bWB ? " WB" : " BW";
                        break;
                    case 2:
                        // GP2
                        FWBinFile += "Q2";
                        myLabel = ECWin.Properties.Resources.ACTION_UPDATEFIRMWARE + (bWB ? " WB" : " BW");
                        break;
                }

                if (bWB)
                {
                    FWBinFile += "WB.bin";
                }
                else
                {
                    FWBinFile += "BW.bin";
                }


                if (System.IO.File.Exists(FWBinFile))
                {
                    System.IO.FileInfo fi = new System.IO.FileInfo(FWBinFile);
                    // m_BaudRate carries the wired M-Bus flag in the WIREDMBUSMODE bits; the mask
                    // splits it into the mode and the plain baud rate for the estimate.
                    iFWUpateTimeRemaining = iFWUpateTimeinSec = CalcFirmwareUpdatetime(
                                        ((m_BaudRate & WIREDMBUSMODE) == WIREDMBUSMODE),
                                        (uint)fi.Length, (m_BaudRate & ~WIREDMBUSMODE));

                    // Only estimates longer than TIMEOUTWMBUS need confirmation; declining returns
                    // before any UI or device state changes.
                    if (iFWUpateTimeinSec > TIMEOUTWMBUS)
                    {
                        ConfirmDialog firmDlg = new ConfirmDialog(ECWin.Properties.Resources.FWUPDATE_QUESTION, DialogButtons.YESNO, true, DialogLevel.INFO);
                        firmDlg.Owner = Application.Current.MainWindow;
                        firmDlg.Title = ECWin.Properties.Resources.FWUPDATE_HEADER;
                        firmDlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;

                        bool? result = firmDlg.ShowDialog();
                        if (result != true)
                        {
                            return;
                        }
                    }
                }

                if (System.IO.File.Exists(FWBinFile))
                {
                    System.Windows.Input.Mouse.OverrideCursor = Cursors.Wait;        // only for first user attention...

                    UpdateFW.Visibility = Visibility.Hidden;
                    // The progress bar takes twice the button's width before UpdateFW.Width is set
                    // to 0. DoFWUpdatePart2 halves this width to restore the buttons, so this
                    // order must be kept.
                    UpdateFWProgress.Width = 2 * UpdateFW.Width;
                    UpdateFWProgress.Visibility = Visibility.Visible;
                    UpdateFWProgress.Value = 0;

                    UpdateFWProgressText.Width = 2 * UpdateFW.Width;
                    UpdateFWProgressText.Visibility = Visibility.Visible;
                    UpdateFWProgressText.Text = ECWin.Properties.Resources.PROGRESS_REMAINING + " ";
                    // For 130 seconds this shows "2" minutes and "10" seconds; under 60 seconds
                    // only the seconds part appears.
                    if ((iFWUpateTimeinSec / 60) > 0)
                    {
                        UpdateFWProgressText.Text += (iFWUpateTimeinSec / 60) + " " + ECWin.Properties.Resources.PROGRESS_MIN + " ";
                    }
                    UpdateFWProgressText.Text += (iFWUpateTimeinSec - (iFWUpateTimeinSec / 60) * 60) + " " + ECWin.Properties.Resources.PROGRESS_SEC;

                    UpdateFW.Width = Calibrate.Width = 0;
                    // A background thread does not keep the process alive if the window closes
                    // during an update.
                    WorkerThread = new System.Threading.Thread(MyFWUpdateThread);
                    WorkerThread.IsBackground = true;
                    WorkerThread.Start();
                    while (!WorkerThread.IsAlive && !WorkerThread.Join(0)) ;

                    UpdateDeviceStatus(DeviceUpdateingFW);
                    NewEventPackage(myLabel, ECWin.Properties.Resources.ACTION_WAITING, "");
                }
                else
                {
                    // Without an image file no thread is started; the status is reset and the
                    // missing file is logged.
                    UpdateDeviceStatus(0);

                    NewEventPackage(myLabel, ECWin.Properties.Resources.ACTION_BINNOTFOUND, "");
                }
            }
        }

        /// <summary>
        /// Asks a running update to stop once per second and aborts the thread if it is still alive
        /// after that.
        /// </summary>
        private void StopWorkerThread()
        {
            if (WorkerThread != null)
            {
                if (WorkerThread.IsAlive)
                {
                    int iTimeOut = 5;
                    do
                    {
                        if (_MyECHost != null)
                        {
                            _MyECHost.StopFWUpdate();
                        }

                        System.Threading.Thread.Sleep(1000);

                        // The counter is tested before it is decremented, so with 5 the loop makes
                        // at most seven requests, about seven seconds, before it gives up.
                        if (iTimeOut-- < 0) break;
                    }
                    while (WorkerThread.IsAlive);

                    if (WorkerThread.IsAlive)
                    {
                        WorkerThread.Abort();
                    }
                }
            }
        }

        /// <summary>
        /// Finishes an update after the worker: it restores the buttons, logs the result,
        /// reconnects to the rebooting device, and updates the bootloader if BLSensor.bin is newer.
        /// </summary>
        private void DoFWUpdatePart2()
        {
            int count = 0;

            bool bAbortReconnect = false;

            iWorkerThreadStarted = 0;
            // Restores the button widths from the progress bar width that DoFWUpdate set to twice
            // the original.
            UpdateFW.Width = Calibrate.Width = UpdateFWProgress.Width / 2;
                      
            UpdateFW.Visibility = Visibility.Visible;
            UpdateFWProgress.Visibility = Visibility.Hidden;
            UpdateFWProgress.Value = 0;
            UpdateFWProgress.Width = 0;
            UpdateFWProgressText.Visibility = Visibility.Hidden;
            UpdateFWProgressText.Text = "";
            UpdateFWProgressText.Width = 0;

            try
            {
                // A negative result is a failure; CheckFatalErrorOnModbus decides whether
                // reconnect attempts stop early.
                if (iFWUpdateResult < 0)
                {
                    bAbortReconnect = CheckFatalErrorOnModbus(iFWUpdateResult);
                    NewEventPackage(ECWin.Properties.Resources.ACTION_UPDATEFIRMWARE, ECWin.Properties.Resources.ACTION_FAILED, "");
                    System.Windows.Input.Mouse.OverrideCursor = Cursors.Wait;
                }
                else
                {
                    NewEventPackage(ECWin.Properties.Resources.ACTION_UPDATEFIRMWARE, ECWin.Properties.Resources.ACTION_DONE, "");
                }
                UpdateDeviceStatus(0);

                // device will reboot!
                iDeviceTask = DeviceInstallation;
                // The device reboots after an update, so the task is set to installation before
                // the dialog is rebuilt.
                InitDialog();

                // try to update UI based on new reconnect
                if (_MyECHost != null)
                {
                    // The old connection is dropped, and OnConnectwithDetails is expected to set
                    // _MyECHost again on success. It retries every 5 seconds, up to 20 times when
                    // auto-install-after-reboot is on and 3 times otherwise, until connected or
                    // aborted.
                    _MyECHost.Close();
                    _MyECHost = null;
                    count = 0;
                    do
                    {
                        System.Threading.Thread.Sleep(5000);
                        OnConnectwithDetails(m_ComPort, m_BaudRate, m_Parity, m_Stopbit, m_SlaveAddress, iUsesSimulator);
                        count++;
                    } while (count < (bFWUpdateAutoInstallinON ? 20 : 3) && (_MyECHost == null && !bAbortReconnect));
                }


                // next: DCB BL (if yes...)
                int mainVers = 0;
                int sVers = 0;
                int cVers = 0;
                int rVers = 0;


                if (_MyECHost != null)
                {
                    // The bootloader step only runs when the reconnected device reports a nonzero
                    // result for its bootloader version.
                    if (0 != _MyECHost.GetBLSoftwareVersion(ref mainVers, ref rVers))
                    {
                        NewEventPackage(ECWin.Properties.Resources.ACTION_BOOTLOADERVERSION, " " + mainVers + ".0 Build " + rVers, "");

                        string executablePath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase);
                        FWBinFile = executablePath.Replace(@"file:\", "") + @"\..\Data\SAEFM\BLSensor\BLSensor.bin";

                        // Reads the versions of the bootloader file; it is flashed only when both
                        // file values exceed the device's, sVers over mainVers and cVers over
                        // rVers.
                        _MyECHost.GetBLSoftwareVersion(FWBinFile, 1, ref sVers, ref cVers);
                        if (sVers > mainVers)
                        {
                            if (cVers > rVers)
                            {
                                // update
                                NewEventPackage(ECWin.Properties.Resources.ACTION_BLFIRMWARE, ECWin.Properties.Resources.ACTION_WAITING, "");
                                _MyECHost.FWUpdate(FWBinFile, 1);
                                NewEventPackage(ECWin.Properties.Resources.ACTION_BLFIRMWARE, ECWin.Properties.Resources.ACTION_DONE, "");
                            }
                        }
                        UpdateDeviceStatus(0);

                        // device will reboot!
                        iDeviceTask = DeviceInstallation;
                        InitDialog();


                        // try to update UI based on new reconnect
                        _MyECHost.Close();
                        _MyECHost = null;
                        count = 0;
                        do
                        {
                            System.Threading.Thread.Sleep(5000);
                            OnConnectwithDetails(m_ComPort, m_BaudRate, m_Parity, m_Stopbit, m_SlaveAddress, iUsesSimulator);
                            count++;
                        } while (count < 3 && _MyECHost == null);

                        // After reconnecting, the one-shot install from the command line may start
                        // if the device is still uninstalled.
                        CheckAutoInstallCommandline(ref bAutoInstallonFWUpdate);  
                    }
                }
            }
            finally
            {
                // The cursor is reset even if a step throws, which also clears the wait cursor set
                // by DoFWUpdate and on failure.
                System.Windows.Input.Mouse.OverrideCursor = null;
            }

        }

        /// <summary>
        /// Maps certain article numbers to a common value depending on the hardware type. Hardware
        /// types from 0x05 up map nine listed values to 1200, lower types map twelve listed values
        /// to 1000, and all others stay unchanged.
        /// </summary>
        private void VerifyArticlenumberwithHWCode(ref uint CurrentNumber)
        {
            
            if ((int)m_HwType >= 0x05)
            {
                switch (CurrentNumber)
                {
                    case 0x0000:
                    case 0x03e8:
                    case 0x03eb:
                    case 0x03f2:
                    case 0x03f3:
                    case 0x0faa:
                    case 0x0fab:
                    case 0x0fb4:
                    case 0x0fb5:
                        CurrentNumber = 1200;
                        break;
                }
            }
            else
            {
                switch (CurrentNumber)
                {
                    case 0x04b0:
                    case 0x04b3:
                    case 0x04ba:
                    case 0x04bb:
                    case 0x04e2:
                    case 0x0514:
                    case 0x0517:
                    case 0x051e:
                    case 0x051f:
                    case 0x0faf:
                    case 0x0fb9:
                    case 0x0fc3:
                        CurrentNumber = 1000;
                        break;
                }
            }
            
        }

        /// <summary>
        /// Decodes the serial number in SN into an ID, cable marker and hardware code. The result
        /// code colours CPUID: 0 green, 1 to 3 orange, and anything else red.
        /// </summary>
        private void OnSNCHECK(object sender, RoutedEventArgs e)
        {
            string MySN = "";
            MySN = SN.Text;
            byte bCable = 0;
            int iHW = 0;

            SN.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);

            if (_MyECHost != null)
            {
                long retCode = 0;
                try
                {
                    // Only input of exactly 19 characters is decoded. Result
                    // code 7 is also used for wrong length and for exceptions.
                    if (MySN.Length == 19)
                    {
                        // The decoded text "<id> - C - <hw>" or "<id> - R - <hw>" is the format
                        // that OnSNCALC parses back.
                        retCode = _MyECHost.SerialNumber2ID(ref MySN, ref bCable, ref iHW);
                        CPUID.Text = MySN + 
                            " - " + (bCable > 0 ? "C" : "R") +
                            " - " + iHW;
                    }
                    else
                    {
                        CPUID.Text = "no valid SN";
                        retCode = 7;
                    }
                }
                catch
                {
                    CPUID.Text = "no valid SN";
                    retCode = 7;
                }

                switch(retCode)
                {
                    case 0:
                        CPUID.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Green);
                        break;
                    case 1:
                    case 2:
                    case 3:
                        CPUID.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Orange);
                        break;
                    case 4:
                    case 5:
                    case 6:
                    case 7:
                    default:
                        CPUID.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                        break;
                }
            }

        }

  

        /// <summary>
        /// Rebuilds a serial number from the CPUID text that OnSNCHECK writes and shows it in green
        /// in SN; any text that does not fit marks CPUID red.
        /// </summary>
        private void OnSNCALC(object sender, RoutedEventArgs e)
        {
            string MyCPUID = "";
            string MyTrySN = "";
            byte bCable = 0;
            int iHW = 0;
            byte bChecksumOK = 0;

            MyCPUID = CPUID.Text;

            if (_MyECHost != null)
            {
                // Leading "I", "D", space, "=" and ":" characters and trailing dashes and spaces
                // are removed, so a prefix such as "ID = " is dropped.
                MyTrySN = MyCPUID.TrimStart(new Char[] { 'I', 'D', ' ', '=', ':'});
                MyCPUID = MyTrySN.TrimEnd(new Char[] { '-', ' '});

                // Text too short for the marker and the hardware code, such as "no valid SN", is
                // rejected.
                if (MyCPUID.Length <= 24)
                {
                    CPUID.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                    return;
                }

                // The cable marker is expected at offset 19. If neither "- C"
                // nor "- R" is found, bChecksumOK stays 0 and the input is rejected below.
                if (MyCPUID.Substring(19, 3) == "- C")
                {
                    bCable = 1;
                    bChecksumOK++;
                }
                if (MyCPUID.Substring(19, 3) == "- R")
                {
                    bChecksumOK++;
                }
                // The hardware code is everything from offset 24 to the end; without a number
                // there the input is rejected below.
                if (!int.TryParse(MyCPUID.Substring(24, MyCPUID.Length - 24), out iHW))
                    bChecksumOK = 0;


                // The ID is the first 18 characters. With an 18-character ID and hardware code 5,
                // the text is 26 characters long, the marker sits at 19 and the code at 24.
                MyTrySN = MyCPUID.Substring(0, 18);
                if (MyTrySN.Length != 18 || (bChecksumOK == 0))
                {
                    CPUID.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                    return;
                }

                // The 0 and the parsed marker and hardware code are passed as they stand;
                // GetSerialNumber returns the serial number in MyTrySN.
                _MyECHost.GetSerialNumber(ref MyTrySN, 0, bCable , 
                    iHW);
 
                SN.Text = MyTrySN;
                CPUID.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);


                SN.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Green);

            }
        }

        /// <summary>
        /// Round-trip test on a background thread. Each ID is encoded with GetSerialNumber, decoded
        /// with SerialNumber2ID and compared; results reach the UI only through
        /// Dispatcher.BeginInvoke.
        /// </summary>
        private void RunSNUnitTest(object dispatcher)
        {
            long iDevice = 0;
            long MyID;

            byte bCable = 0;
            int iHW = 0;

            string MySN = "";
            string MySNTest = "";
            string Error = "";

            long iErrors = 0;
            int iTest = 0;

            byte bModulo1;
            int iHWModulo32;
            int iModulo1;
            int i;

            System.Random RandomNumber = new System.Random();

			if (_MyECHost != null)
            {
                iDevice = _MyECHost.GetSerialID();
                bCable = (byte)(_MyECHost.IsCableVersion() ? 1 : 0);
                iHW = _MyECHost.GetHWCode();
                                
                // 512 outer passes times 8 inner passes give 4096 tests. Bits 0 to 4 give the
                // hardware code and bit 5 the cable flag, so each combination is tested eight
                // times.
                for (iModulo1 = 0; iModulo1 < 512; iModulo1++)
                {
                    iHWModulo32 = iModulo1 & 31;
                    bModulo1 = (byte)0;
                    if ((iModulo1 & 32) == 32)
                    {
                        bModulo1 ++;
                    }
                    for (i = 0; i < 8; i++)
                    {
                        MyID = iDevice;
                        {
                            // Each pass changes one byte of the device ID. Byte 3 is kept, byte 7
                            // gets 0 to 2 added, and every other byte is replaced by a random
                            // value from 0 to 255.
                            switch (i)
                            {
                                case 3:
                                    break;
                                case 7:
                                    MyID += (long)(RandomNumber.Next(0, 3)) << i * 8;    // cbl/rad + wbus idx + generation + control cam
                                    break;
                                default:
                                    MyID &= ~(255L << i * 8);	// zero this bits
                                    MyID += (long)(RandomNumber.Next(0, 256)) << i * 8;
                                    break;
                            }
                        }

                        // The hex text of the ID is kept in Error as the expected result of the
                        // round trip.
                        Error = MySN = "0x" + string.Format("{0:X08}", MyID);
                        _MyECHost.GetSerialNumber(ref MySN, 0, bModulo1 ,
                                iHWModulo32);
                
                        MySNTest = MySN;

                        // The labels belong to the UI thread, so they are set through the
                        // dispatcher rather than directly.
                        SimpleDelegate d = delegate
                        {
                            SN.Text = MySN;
                        };
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Send, d);

                        // A nonzero decode result adds to the error count, as does a decoded text
                        // that differs from the expected one.
                        iErrors += _MyECHost.SerialNumber2ID(ref MySNTest, ref bCable, ref iHW);

                        SimpleDelegate dd = delegate
                        {
                            CPUID.Text = MySNTest + " - " + (bCable > 0 ? "C" : "R") + " - " + iHW;
                        };
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Send, dd);

                        iTest++;

                        System.Threading.Thread.Sleep(2);  // entropy ...

                        if (Error != MySNTest)
                        {
                            iErrors++;
                        }
                    }
                }
            }

            // The summary shows total tests and errors, e.g. "4096 tests, 0 errors" when every
            // round trip matched.
            SimpleDelegate done = delegate
            {
                CPUID.Text = iTest + " tests, " + iErrors + " errors";
            };

            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, done);

        }

        private void OnSNUT(object sender, RoutedEventArgs e)
        {
            // Runs the test on a background thread so the window stays responsive; the current
            // dispatcher is passed as the thread argument.
            new System.Threading.Thread(new ParameterizedThreadStart(RunSNUnitTest)) { IsBackground = true }.Start(Dispatcher.CurrentDispatcher);
        }

        /// <summary>
        /// Takes one queued pair from the ring buffer, as label and text at c and c + 1. Only pairs
        /// whose label is the auto-connect button text become events.
        /// </summary>
        public void UpdateMyUI(object[] myArray)
        {
            int c = DelegateOutCounter;
            // Nothing is done when the read counter has caught up with the write counter.
            if (c >= DelegateInCounter) return;

            if (String.Compare(myArray[c] as string, ECWin.Properties.Resources.BUTTON_AUTOCONNECT) == 0)
            {
                NewEventPackage(myArray[c] as string, myArray[c + 1] as string, "");
            }

            // The read counter always moves on by one pair and wraps at DelegateArraySize,
            // including for pairs that were not logged.
            DelegateOutCounter = (DelegateOutCounter + 2) % DelegateArraySize;
        }
    }
}
