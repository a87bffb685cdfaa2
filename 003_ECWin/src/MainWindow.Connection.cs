/*
 * Finds and opens a serial connection to a meter device and sets up the window around it.
 * MySearchThread runs off the UI thread. It tries COM ports, and in automatic mode also every
 * baud-rate table entry and slave address. A port counts only when Open succeeds and the device
 * reports SAIDENTIFIER and a sensor app type. The winning settings go into the
 * m_ComPort/m_BaudRate/m_Parity/m_Stopbit/m_SlaveAddress fields, and the open host stays in
 * _MyECHost. OnConnectwithDetails and OnDisConnect reuse those fields to connect on the UI thread.
 * Results reach the UI through Dispatcher.BeginInvoke and the shared myArray buffer.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

using PELLELIO.ECHost;

namespace ECWin
{
  public partial class MainWindow : Window
  {
    /// <summary>
    /// Search worker. On every exit except an abort it sets iDeviceStatus, shows the result and
    /// re-enables the AutoConnect and Config buttons. bSearchThreadRunning stays true until it
    /// finishes, so it can be polled.
    /// </summary>
    private void MySearchThread()
    {
      string StatusUpdateString = string.Empty;
      try
      {
        bSearchThreadRunning = true;
        bSearchThreadStarted = false;
        bSearchThreadSuccess = false;

        // m_ComPort also serves as the "found" flag for every loop below. While it is 0, attempts
        // continue. Once it is set, later iterations only report the found port and then stop.
        m_ComPort            = 0;
        m_BaudRate           = 0;
        m_SlaveAddress       = 0;
        uint ECsFound        = 0;
        string DeviceUpdateString = string.Empty;

        string MyString      = string.Empty;
        string MyValueString = string.Empty;

        UpdateMyUIDelegate MyUIDel = new UpdateMyUIDelegate(UpdateMyUI);

        string[] sSerialPorts = SerialPort.GetPortNames();
        string MyNum = string.Empty;
        uint ComPort;

        // ECsFound holds only the port count. With no ports at all, no attempt is made and control
        // goes straight to the not-found handling after the try block.
        if (sSerialPorts.Length > 0)
          ECsFound = (uint)sSerialPorts.Length;

        if (ECsFound > 0)
        {
          switch (m_SearchMode)
          {
          case AUTOSEARCH: // Automatic Mode start
            for (int LCBaudRate = 0; LCBaudRate < BaudRates.Length; LCBaudRate++)
            {
              // Index 0 stands for the port from the INI file and is only visited when one is set.
              // Indexes 1..n map to sSerialPorts[n-1]. For example, with INI port 3 and ports
              // COM1, COM3, the order tried is 3, 1, then COM3.
              for (int ComXCounter = (m_ComPortfromINI > 0 ? 0 : 1); ComXCounter < sSerialPorts.Length + 1; ComXCounter++)
              {
                if ( m_ComPort == 0)
                {
                  if (ComXCounter == 0 && m_ComPortfromINI > 0)
                  {
                    ComPort = m_ComPortfromINI;
                  }
                  else
                  {
                    MyString = (string)sSerialPorts.GetValue(ComXCounter - 1);

                    // Skips names too short to hold a number. It also skips entries blanked after
                    // a failed Open, which keeps a blocked port out of later baud passes.
                    if (MyString.Length <= "COM".Length) // wrong com-port def. - skip
                      continue;

                    MyNum = string.Empty;
                    // Collects every digit in the name, so "COM12" gives "12" and then 12.
                    for (int jj = 0; jj < MyString.Length; jj++)
                    {
                      if (char.IsDigit(MyString[jj]))
                      {
                        MyNum += MyString[jj];
                      }
                    }
                    ComPort = Convert.ToUInt32(int.Parse(MyNum));
                  }

                  // avoid com port 0 duplication
                  if (ComXCounter <= 0 || ComPort != m_ComPortfromINI)
                  {
                    // A baud entry flagged SLAVEONEMODE tries only the first slave address.
                    // Otherwise every address in SlaveAddresses is tried.
                    for (int ledSlaveCounter = 0; ledSlaveCounter < ((BaudRates[Math.Min(LCBaudRate, BaudRates.Length - 1)] & SLAVEONEMODE) == SLAVEONEMODE ? 1 : SlaveAddresses.Length); ledSlaveCounter++)
                    {
                      // a device found in the previous pass keeps its open connection
                      if (_MyECHost != null && m_ComPort == 0)
                      {
                        _MyECHost.Close();
                        _MyECHost = null;
                      }
                      MyValueString  = (BaudRates[Math.Min(LCBaudRate, BaudRates.Length - 1)] & BAUDRATEMASK).ToString() ?? "";
                      // Left-pads to seven characters for aligned text, e.g. "9600" becomes "
                      // 9600". The do-while always adds at least one space, so "115200" becomes "
                      // 115200".
                      do { MyValueString  = " " + MyValueString; } while(MyValueString.Length < 7);
                      if (m_ComPort == 0)
                      {
                        bool IsMBUS;
                        if ((BaudRates[Math.Min(LCBaudRate, BaudRates.Length - 1)] & WIREDMBUSMODE) == WIREDMBUSMODE)
                          IsMBUS = true;
                        else
                          IsMBUS = false;

                        // The status line is short. The device line adds the frame as "8", the
                        // parity enum name and stop bits plus one, e.g. stop bit 0 shows "1".
                        StatusUpdateString = "COM" + ComPort + " " + (IsMBUS ? Properties.Resources.TEXT_MBUS : Properties.Resources.TEXT_MODBUS) + MyValueString + " Baud " + Properties.Resources.DIALOG_SLAVEADR + " " + SlaveAddresses[Math.Min(ledSlaveCounter, SlaveAddresses.Length - 1)];
                        DeviceUpdateString = "COM" + ComPort + " " + (IsMBUS ? Properties.Resources.TEXT_MBUS : Properties.Resources.TEXT_MODBUS) + MyValueString + ", 8" + ((EXPIFC_PARITY)(int)m_SearchParity).ToString("G") + (m_SearchStopbit + 1) + " - Adr " + SlaveAddresses[Math.Min(ledSlaveCounter, SlaveAddresses.Length - 1)];
                      }
                      else
                      {
                        StatusUpdateString = DeviceUpdateString = Properties.Resources.STATUS_DEVICEFOUND + ComPort;
                      }

                      // The anonymous delegate captures the variable, not its value. Because
                      // BeginInvoke is asynchronous, the status bar shows whatever
                      // StatusUpdateString holds when the dispatcher runs it.
                      SimpleDelegate StatusDel = delegate
                      {
                        StatusInfo.Text = StatusUpdateString;
                      };
                      Dispatcher.BeginInvoke(DispatcherPriority.Send, StatusDel);

                      // myArray is written as a ring, with DelegateInCounter taken modulo
                      // DelegateArraySize. Each report writes two entries, the button text and the
                      // device line, and then passes the whole array to UpdateMyUI.
                      myArray[DelegateInCounter++ % DelegateArraySize] = Properties.Resources.BUTTON_AUTOCONNECT;
                      myArray[DelegateInCounter++ % DelegateArraySize] = DeviceUpdateString;
                      Dispatcher.BeginInvoke(DispatcherPriority.Normal, MyUIDel, myArray); // Call every x msec from a thread

                      // Reached on the pass after a success: the found message is posted, then the
                      // slave loop ends. The outer loops then do nothing because m_ComPort is
                      // nonzero.
                      if (m_ComPort > 0)
                        break;

                      Thread.Sleep(10);

                      _MyECHost = new CECHost();
                      // Automatic search always opens with parity 0 and stop bit 0. It also resets
                      // the member copies before each attempt.
                      uint Parity   = m_Parity   = 0;
                      uint Stopbit  = m_Stopbit  = 0;

                      // The table entry is masked with BAUDRATEMASKWITHMBUS before the call, so
                      // only those bits reach Open.
                      Int32 iDEFound = _MyECHost.Open(ComPort, BaudRates[LCBaudRate] & BAUDRATEMASKWITHMBUS, Parity, Stopbit, SlaveAddresses[Math.Min(ledSlaveCounter, SlaveAddresses.Length - 1)], iUsesSimulator);

                      // A positive result means the port opened. The device is kept only if its
                      // manufacturer ID and app type match. Otherwise the host is closed and the
                      // next slave address is tried.
                      if (iDEFound > 0)
                      {
                        // UART Test is passed then remember
                        if (_MyECHost.SAIDENTIFIER == _MyECHost.GetManufacturerIdentification() && _MyECHost.IsAppTypeSensor())
                        {
                          m_BaudRate = BaudRates[Math.Min(LCBaudRate, BaudRates.Length - 1)] & BAUDRATEMASKWITHMBUS;
                          m_Parity = Parity;
                          m_Stopbit = Stopbit;
                          m_ComPort = ComPort;
                          m_SlaveAddress = SlaveAddresses[Math.Min(ledSlaveCounter, SlaveAddresses.Length - 1)];
                          bSearchThreadSuccess = true;
                        }
                        else
                        {
                          _MyECHost.Close();
                          _MyECHost = null;
                        }
                      }
                      else
                      {
                        // Open failed, so the port is treated as blocked. Setting ledSlaveCounter
                        // ends the slave loop. The port is dropped from later baud passes: the INI
                        // port by zeroing m_ComPortfromINI, which makes later passes start at
                        // index 1, and a listed port by blanking its name.
                        _MyECHost.Close();
                        _MyECHost = null;
                        ledSlaveCounter = SlaveAddresses.Length; // no need to check here anymore
                        if (ComXCounter == 0)
                        {
                          m_ComPortfromINI = 0;
                        }
                        else
                        {
                          sSerialPorts[ComXCounter - 1] = "";
                        }
                        DeviceUpdateString = "COM" + ComPort + " " + Properties.Resources.STATUS_COMBLOCKED;

                        myArray[DelegateInCounter++ % DelegateArraySize] = Properties.Resources.BUTTON_AUTOCONNECT;
                        myArray[DelegateInCounter++ % DelegateArraySize] = DeviceUpdateString;
                        Dispatcher.BeginInvoke(DispatcherPriority.Normal, MyUIDel, myArray); // Call every x msec from a thread
                      }

                      // Checked after each attempt. An abort returns at once, skipping the final
                      // status and button updates below, and leaves any open host in place.
                      if (this.bSearchThreadAborting)
                      {
                        this.bSearchThreadRunning = false;
                        return;
                      }
                    }
                  }
                }
              }
            }
            break; // Automatic Mode end

          // Direct mode makes one attempt per port with the user's m_Search* settings. There are
          // no baud or slave loops, and a port that fails to open is reported but not removed.
          default: // 1 .. n is direct mode !
            for (int ComXCounter = (m_ComPortfromINI > 0 ? 0 : 1); ComXCounter < sSerialPorts.Length + 1; ComXCounter++)
            {
              if (m_ComPort == 0)
              {
                if (ComXCounter == 0)
                {
                  ComPort = m_ComPortfromINI;
                }
                else
                {
                  MyString = (string)sSerialPorts.GetValue(ComXCounter - 1);

                  MyNum = string.Empty;
                  for (int jj = 0; jj < MyString.Length; jj++)
                  {
                    if (char.IsDigit(MyString[jj]))
                    {
                      MyNum += MyString[jj];
                    }
                  }
                  ComPort = Convert.ToUInt32(int.Parse(MyNum));
                }

                // avoid com port 0 duplication
                if (ComXCounter <= 0 || ComPort != m_ComPortfromINI)
                {
                  MyValueString  = Convert.ToString(m_SearchBaud) ?? "";
                  // Pads to seven characters as in automatic mode; the value comes from
                  // m_SearchBaud.
                  do { MyValueString  = " " + MyValueString; } while(MyValueString.Length < 7);
                  if (m_ComPort == 0)
                  {
                    StatusUpdateString = "COM" + ComPort + " " + (m_SearchProt == MBUSPROTOCOL ? Properties.Resources.TEXT_MBUS : Properties.Resources.TEXT_MODBUS) + MyValueString + " - Adr " + m_SearchSlaveAdr;
                    DeviceUpdateString = "COM" + ComPort + " " + (m_SearchProt == MBUSPROTOCOL ? Properties.Resources.TEXT_MBUS : Properties.Resources.TEXT_MODBUS) + MyValueString + ", 8" + ((EXPIFC_PARITY)(int)m_SearchParity).ToString("G") + (m_SearchStopbit + 1) + " - Adr " + m_SearchSlaveAdr;
                  }
                  else
                  {
                    StatusUpdateString = DeviceUpdateString = Properties.Resources.STATUS_DEVICEFOUND + ComPort;
                  }

                  SimpleDelegate StatusDel = delegate
                  {
                    StatusInfo.Text = StatusUpdateString;
                  };
                  Dispatcher.BeginInvoke(DispatcherPriority.Send, StatusDel);

                  myArray[DelegateInCounter++ % DelegateArraySize] = Properties.Resources.BUTTON_AUTOCONNECT;
                  myArray[DelegateInCounter++ % DelegateArraySize] = DeviceUpdateString;
                  Dispatcher.BeginInvoke(DispatcherPriority.Normal, MyUIDel, myArray); // Call every x msec from a thread

                  // After a success, this reports "found" once more and leaves the port loop.
                  if (m_ComPort > 0)
                    break;

                  Thread.Sleep(10);

                  _MyECHost = new CECHost();

                  // For M-Bus, WIREDMBUSMODE is added to the baud value to select that protocol in
                  // Open. The same sum is stored in m_BaudRate on success.
                  Int32 iDEFound = _MyECHost.Open(ComPort, m_SearchBaud + (m_SearchProt == MBUSPROTOCOL ? WIREDMBUSMODE : 0), m_SearchParity, m_SearchStopbit, m_SearchSlaveAdr, iUsesSimulator);

                  if (iDEFound > 0)
                  {
                    // UART Test is passed then remember
                    if (_MyECHost.SAIDENTIFIER == _MyECHost.GetManufacturerIdentification() && _MyECHost.IsAppTypeSensor())
                    {
                      m_BaudRate     = m_SearchBaud + (m_SearchProt == MBUSPROTOCOL ? WIREDMBUSMODE : 0);
                      m_Parity       = m_SearchParity;
                      m_Stopbit      = m_SearchStopbit;
                      m_ComPort      = ComPort;
                      m_SlaveAddress = m_SearchSlaveAdr;
                      bSearchThreadSuccess = true;
                    }
                    else
                    {
                      _MyECHost.Close();
                      _MyECHost = null;
                    }
                  }
                  else
                  {
                    // Reports the port as blocked and the loop goes on to the next port.
                    _MyECHost.Close();
                    _MyECHost = null;
                    DeviceUpdateString = "COM" + ComPort + " " + Properties.Resources.STATUS_COMBLOCKED;

                    myArray[DelegateInCounter++ % DelegateArraySize] = Properties.Resources.BUTTON_AUTOCONNECT;
                    myArray[DelegateInCounter++ % DelegateArraySize] = DeviceUpdateString;
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, MyUIDel, myArray); // Call every x msec from a thread
                  }

                  if (this.bSearchThreadAborting)
                  {
                    this.bSearchThreadRunning = false;
                    return;
                  }
                }
              }
            }
            break;
          } // Direct Mode end
        }
      }
      catch
      {
          // RS232 errors are handled above!!
      }

      // Reached after normal completion or after any exception in the search. A nonzero m_ComPort
      // selects the first status value; otherwise the second value is set and the not-found text
      // is posted.
      if (m_ComPort > 0)
      {
        iDeviceStatus = 0x6011;
      }
      else
      {
        iDeviceStatus = 0x6015;

        // The delegate stores the not-found text in StatusUpdateString before displaying it.
        SimpleDelegate StatusDel = delegate
        {
          StatusUpdateString = Properties.Resources.STATUS_DEVICENOTFOUND;
          StatusInfo.Text = StatusUpdateString;
        };
        Dispatcher.BeginInvoke(DispatcherPriority.Send, StatusDel);

        SimpleDelegate AConButDel = delegate
        {
          UpdateAutoConnectButton();
        };
        Dispatcher.BeginInvoke(DispatcherPriority.Normal, AConButDel);
      }

      // Both buttons are re-enabled whether or not a device was found, through high-priority
      // dispatcher calls.
      SimpleDelegate EnableAutoConnectButton = delegate
      {
        AutoConnect.IsEnabled = true;
      };
      Dispatcher.BeginInvoke(DispatcherPriority.Send, EnableAutoConnectButton);

      SimpleDelegate EnableConfigButton = delegate
      {
        Config.IsEnabled = true;
      };
      Dispatcher.BeginInvoke(DispatcherPriority.Send, EnableConfigButton);

      bSearchThreadRunning = false;
    }

    /// <summary>
    /// Briefly connects to the device on m_DongleCom with fixed settings: 115200, parity 0, stop
    /// bit 0, slave 1 and no simulator. If the device identifies correctly, uiLoggerFeature is
    /// derived from its serial ID and the product build. Any existing host is closed first, and the
    /// temporary one is always closed, so _MyECHost is null on return when m_DongleCom is set.
    /// </summary>
    private void OnConnect2DongleCOM()
    {
      if (m_DongleCom > 0)
      {
        if (_MyECHost != null)
        {
          _MyECHost.Close();
          _MyECHost = null;
        }
        _MyECHost = new CECHost();

        Int32 iDEFound = _MyECHost.Open(m_DongleCom, 115200, 0, 0, 1, 0);

        if (iDEFound > 0 && _MyECHost.SAIDENTIFIER == _MyECHost.GetManufacturerIdentification() && _MyECHost.IsAppTypeSensor())
        {
          Int64 SerialId = _MyECHost.GetSerialID();
          // The product build is converted to uint and combined with the serial ID by
          // CalcLoggerCRC.
          uiLoggerFeature = _MyECHost.CalcLoggerCRC(SerialId, Convert.ToUInt32(GetProductBuild()));
        }

        if (_MyECHost != null)
        {
          _MyECHost.Close();
          _MyECHost = null;
        }
      }
    }

    /// <summary>
    /// Sets WPF controls directly, so it must run on the dispatcher thread. A positive Open plus a
    /// matching identity makes the device connected: settings are saved to the INI file, model and
    /// OEM events are logged, the time is sent and buttons are enabled. Otherwise state is reset
    /// and the host closed. Exceptions are swallowed, leaving whatever state was reached.
    /// </summary>
    private void OnConnectwithDetails(uint ComPort, uint BaudRate, uint Parity, uint Stopbit, uint SlaveAddress, int iUsesSimulator)
    {
      // Fist remove the driver if an old one exist

      if (_MyECHost != null)
      {
        _MyECHost.Close();
        _MyECHost = null;
      }

      _MyECHost = new CECHost();

      try
      {
        if (_MyECHost.Open(ComPort, BaudRate, Parity, Stopbit, SlaveAddress, iUsesSimulator) > 0)
        {
          if (_MyECHost.SAIDENTIFIER == _MyECHost.GetManufacturerIdentification() && _MyECHost.IsAppTypeSensor())
          {
            StatusInfo.Text = Properties.Resources.STATUS_DEVICEFOUND + ComPort;
            StatusInfo.Foreground = new SolidColorBrush(Colors.Orange);

            SaveSerialParameterstoINIFile(ComPort, BaudRate, Parity, Stopbit, SlaveAddress);

            iDeviceStatus  = 1;
            iDeviceTask    = DeviceInstallation;
            ModbusErrorCounter = 0;

            // Full-featured means Modbus or an active M-Bus tunnel. Only then are the OEM,
            // article-number and set-time calls made.
            bFullFeaturedProtocol = IsModBus() || _MyECHost.IsMBUSTunnelActive() ? true : false;

            uint OEMCompanyValue = 0;

            // The OEM value is used only when the call returns 0. It sets m_OEMCompany and picks
            // the connect message; unknown values fall back to 0.
            if (bFullFeaturedProtocol && _MyECHost.ActionGetSetOEMConfig(ref OEMCompanyValue, false) == 0)
            {
              switch (OEMCompanyValue)
              {
              case 256:
                m_OEMCompany = 256;
                NewEventPackage(Properties.Resources.ACTION_CONNECT, Properties.Resources.ACTION_RWESMARTHOMEFOUND + ComPort, "");
                break;
              case 512:
                m_OEMCompany = 512;
                NewEventPackage(Properties.Resources.ACTION_CONNECT, Properties.Resources.ACTION_QSCQLOUDFOUND + ComPort, "");
                break;
              case 768:
                m_OEMCompany = 768;
                NewEventPackage(Properties.Resources.ACTION_CONNECT, Properties.Resources.ACTION_ENBWCAHFOUND + ComPort, "");
                break;
              case 0:
              default:
                m_OEMCompany = 0;
                NewEventPackage(Properties.Resources.ACTION_CONNECT, Properties.Resources.ACTION_ENERGYCAMFOUND + ComPort, "");
                break;
              }
            }
            else
            {
              // Energy Cam found
              NewEventPackage(Properties.Resources.ACTION_CONNECT, Properties.Resources.ACTION_ENERGYCAMFOUND + ComPort, "");
            }

            // Example with BaudRate 9600, parity 0, stop bit 0 and slave 1: protocol text, then
            // "9600, 8", the parity enum name, "1 - Adr  1". BAUDRATEMASK strips flag bits such as
            // the M-Bus mode.
            NewEventPackage(Properties.Resources.ACTION_CONNECTDETAILS, (IsModBus() ? Properties.Resources.TEXT_MODBUS : Properties.Resources.TEXT_MBUS) + " " + (BaudRate & BAUDRATEMASK) + ", 8" + ((EXPIFC_PARITY)(int)Parity).ToString("G") + (Stopbit + 1) + " - Adr  " + SlaveAddress, "");

            UpdateECStatusInfo();

            // Reset first, so that without the full protocol the article number stays 0 and the
            // default model text is logged.
            m_ArticleNumber = 0;
            if (bFullFeaturedProtocol)
            {
              _MyECHost.ActionGetSetArticleConfig(ref m_ArticleNumber, false);
              VerifyArticlenumberwithHWCode(ref m_ArticleNumber);
            }

            // Each known article number logs its own model text. Any other value, including 0,
            // logs the default text.
            switch (m_ArticleNumber)
            {
            case 0:
              NewEventPackage(Properties.Resources.ACTION_ID, Properties.Resources.TEXT_ENERGYCAM_DEFAULT, "");
              break;
            case 1000:
              NewEventPackage(Properties.Resources.ACTION_ID, Properties.Resources.TEXT_ENERGYCAM_RF, "");
              break;
            case 1003:
              NewEventPackage(Properties.Resources.ACTION_ID, Properties.Resources.TEXT_ENERGYCAM, "");
              break;
            case 1010:
              NewEventPackage(Properties.Resources.ACTION_ID, Properties.Resources.TEXT_ENERGYCAM_RFEXT, "");
              break;
            case 1011:
              NewEventPackage(Properties.Resources.ACTION_ID, Properties.Resources.TEXT_ENERGYCAM_DL, "");
              break;
            case 1200:
              NewEventPackage(Properties.Resources.ACTION_ID, Properties.Resources.TEXT_ENERGYCAM2_RF, "");
              break;
            case 1203:
              NewEventPackage(Properties.Resources.ACTION_ID, Properties.Resources.TEXT_ENERGYCAM2, "");
              break;
            case 1210:
              NewEventPackage(Properties.Resources.ACTION_ID, Properties.Resources.TEXT_ENERGYCAM2_RFEXT, "");
              break;
            case 1211:
              NewEventPackage(Properties.Resources.ACTION_ID, Properties.Resources.TEXT_ENERGYCAM2_DL, "");
              break;
            case 1250:
              NewEventPackage(Properties.Resources.ACTION_ID, Properties.Resources.TEXT_ENERGYCAM2_RF_60S, "");
              break;
            case 1300:
              NewEventPackage(Properties.Resources.ACTION_ID, Properties.Resources.TEXT_ENERGYCAM2_RF_45, "");
              break;
            case 1303:
              NewEventPackage(Properties.Resources.ACTION_ID, Properties.Resources.TEXT_ENERGYCAM2_45, "");
              break;
            case 1310:
              NewEventPackage(Properties.Resources.ACTION_ID, Properties.Resources.TEXT_ENERGYCAM2_RFEXT_45, "");
              break;
            case 1311:
              NewEventPackage(Properties.Resources.ACTION_ID, Properties.Resources.TEXT_ENERGYCAM2_DL_45, "");
              break;
            case 4010:
              NewEventPackage(Properties.Resources.ACTION_ID, Properties.Resources.TEXT_ENERGYCAM_RF_JALBETIX, "");
              break;
            case 4011:
              NewEventPackage(Properties.Resources.ACTION_ID, Properties.Resources.TEXT_ENERGYCAM_RFEXT_JALBETIX, "");
              break;
            case 4015:
              NewEventPackage(Properties.Resources.ACTION_ID, Properties.Resources.TEXT_ENERGYCAM2_RF_JALBETIX, "");
              break;
            case 4020:
              NewEventPackage(Properties.Resources.ACTION_ID, Properties.Resources.TEXT_ENERGYCAM_RF_TALDEZA, "");
              break;
            case 4021:
              NewEventPackage(Properties.Resources.ACTION_ID, Properties.Resources.TEXT_ENERGYCAM_RFEXT_TALDEZA, "");
              break;
            case 4025:
              NewEventPackage(Properties.Resources.ACTION_ID, Properties.Resources.TEXT_ENERGYCAM2_RF_TALDEZA, "");
              break;
            case 4035:
              NewEventPackage(Properties.Resources.ACTION_ID, Properties.Resources.TEXT_ENERGYCAM2_RF_OBLERO, "");
              break;
            default:
              NewEventPackage(Properties.Resources.ACTION_ID, Properties.Resources.TEXT_ENERGYCAM_DEFAULT, "");
              break;
            }

            UpdateECDeviceTasks(IswMBusEnabled());
            Update7SegmentDisplay(false);
            UpdateLastReadInfo();

            // Send the time always at least when connect and watch if it fails
            if (bFullFeaturedProtocol && _MyECHost.ActionSetTime() == 0)
            {
              NewEventPackage(Properties.Resources.ACTION_SETTIME, Properties.Resources.ACTION_OK, "");
            }

            // jump into read mode
            if (iDeviceStatus == (int)DeviceStatus.DeviceInstalled)
            {
              UpdateTick = ReadingUpdateInSec;
              iDeviceTask = DeviceOCRRead;
            }
            Install.IsEnabled = Print.IsEnabled = Calibrate.IsEnabled = true;
            // Config is always available for OEM value 0. For 512 it needs partner config, OEM
            // config or OEM mode; for other values it needs OEM config or OEM mode.
            switch (m_OEMCompany)
            {
            case 0:
              Config.IsEnabled = true;
              break;
            case 512:
              Config.IsEnabled = m_bOEMPartnerConfig || m_bOEMConfig || m_bOEMMode;
              break;
            default:
              Config.IsEnabled = m_bOEMConfig || m_bOEMMode;
              break;
            }

            Log2XML.IsEnabled = XMLFile.IsEnabled = Browse.IsEnabled = true;
            XMLFile.Foreground = Brushes.Black;
            // Bitmap logging is enabled only when an XML log file is set and its directory exists.
            Log2BMP.IsEnabled = IsFileDefined(XMLLogFile) && Directory.Exists(Path.GetDirectoryName(XMLLogFile)) ? true : false;
            ProductionWMBUS.IsEnabled = ProductionMODBUS.IsEnabled = ProductionMBUS.IsEnabled = true;
            m_bConnected = true;
            m_bAutoPreview = m_bDeveloperMode;
            UpdateWindowTitle();
            UpdateAutoConnectButton();
            UpdateOEMLogo();
          }
          else
          {
            // The port opened but the device did not identify correctly. The port count is logged,
            // the device fields are cleared and the host is closed.
            string[] MyCOMPorts = SerialPort.GetPortNames();
            NewEventPackage(Properties.Resources.ACTION_CONNECT, Properties.Resources.ACTION_NOECFOUND + " " + MyCOMPorts.Length + " " + Properties.Resources.ACTION_SERIALPORTS, "");
            iDeviceStatus = 0;
            iDeviceTask   = DeviceInstallation;
            LastRead.Content = "";
            SN.Text = CPUID.Text = "";

            if (_MyECHost != null)
            {
              _MyECHost.Close();
              _MyECHost = null;
            }
            m_bConnected = false;
            UpdateWindowTitle();
            UpdateAutoConnectButton();
          }

          // Runs after both identified and unidentified outcomes, with DeviceNoChange.
          UpdateDeviceStatus(DeviceNoChange);
        }
        else
        {
          // Open itself failed; the state is reset the same way as for an unidentified device.
          string[] MyCOMPorts = SerialPort.GetPortNames();
          NewEventPackage(Properties.Resources.ACTION_CONNECT, Properties.Resources.ACTION_NOECFOUND + " " + MyCOMPorts.Length + " " + Properties.Resources.ACTION_SERIALPORTS, "");
          iDeviceStatus = 0;
          iDeviceTask   = DeviceInstallation;
          LastRead.Content = "";
          SN.Text = CPUID.Text = "";

          if (_MyECHost != null)
          {
            _MyECHost.Close();
            _MyECHost = null;
          }
          m_bConnected = false;
          UpdateWindowTitle();
          UpdateAutoConnectButton();

          UpdateDeviceStatus(DeviceNoChange);
        }
      }
      catch{} // Just ignore - most possible reason is the serial port is blocked
    }

    private void OnConnect(object sender, RoutedEventArgs e)
    {
    }

    /// <summary>
    /// Closes any connection and resets the status, connected flag and OEM value. It then reloads
    /// the INI settings into the UI and reinitialises the dialog before reconnecting with the
    /// stored m_* parameters. After it returns, the device is connected again if that connect
    /// succeeds.
    /// </summary>
    private void OnDisConnect()
    {
      if (_MyECHost != null)
      {
        _MyECHost.Close();
        _MyECHost = null;
      }

      iDeviceStatus = 0;
      m_bConnected = false;
      m_OEMCompany = 0;
      
      UpdateWindowTitle();
      UpdateAutoConnectButton();
      UpdateOEMLogo();

      ParseINIFileUI();
      InitDialog();

      // connect 
      OnConnectwithDetails(m_ComPort, m_BaudRate, m_Parity, m_Stopbit, m_SlaveAddress, iUsesSimulator);
    }
  } // Main Class
} // Namespace
