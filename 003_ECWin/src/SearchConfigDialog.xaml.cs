/*
 * Runs a modal WPF dialog for editing serial search settings: search mode, baud rate, parity, stop
 * bits, protocol and slave address. The constructor seeds the controls from the caller's values
 * and clamps the address into the protocol's range. checkDialogSelections then enables or disables
 * controls and baud items for the chosen protocol, and it runs again whenever the protocol or
 * search mode changes. The address handler checks the typed text against the current
 * m_MinSlaveAddress and m_MaxSlaveAddress and turns OK on or off. The OK handler copies the
 * control Tag values into the fields that the New_* properties report.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace ECWin
{
    /// <summary>
    /// Interaction logic for SearchConfig.xaml
    /// </summary>
    public partial class SearchConfigDialog : Window
    {
        /// <summary>
        /// Protocol codes, compared with the numeric Tag of the selected Protokoll item, and the
        /// inclusive slave address range for each protocol.
        /// </summary>
        private const uint MODBUSPROT = 0;
        private const uint MBUSPROT = 1;
        private const uint MODBUSANDMBUS = 2;
        private const uint MODBUSMAXADR = 247;
        private const uint MODBUSMINADR = 1;
        private const uint MBUSMAXADR = 250;
        private const uint MBUSMINADR = 1;


        /// <summary>
        /// Values reported by New_Mode: AUTOSEARCH when SearchDefault is checked, SEARCHSLAVE
        /// otherwise.
        /// </summary>
        private const uint AUTOSEARCH = 0;
        private const uint SEARCHSLAVE = 1;

        /// <summary>
        /// m_Mode and m_BaudRate are written only by OnOKButtonClick. Until then m_Parity and
        /// m_Stopbit hold the constructor values, which are restored when the protocol switches
        /// away from M-Bus.
        /// </summary>
        uint m_Mode;
        uint m_BaudRate;
        uint m_Parity;
        uint m_Stopbit;
        uint m_Protocol;
        /// <summary>
        /// Current address bounds, rewritten whenever the protocol-dependent setup runs.
        /// </summary>
        UInt32 m_MaxSlaveAddress;
        UInt32 m_MinSlaveAddress;
        /// <summary>
        /// Last address parsed from the text box, written only by SlaveAddressIdent_TextChanged.
        /// </summary>
        UInt32 newSlaveAddress;

        /// <summary>
        /// Leaves the controls at their XAML defaults and all fields at zero.
        /// </summary>
        public SearchConfigDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Mode 0 checks SearchDefault and any other value checks SearchCustom. Parity and stop
        /// bits are used directly as combo indices.
        /// </summary>
        public SearchConfigDialog(uint Mode,uint BaudRate, uint iParity, uint iStopbit, uint Protocol, uint SlaveAddress)
        {
            InitializeComponent();
            this.ShowInTaskbar = false;
            this.ResizeMode = System.Windows.ResizeMode.NoResize;
            OKButton.IsEnabled = true;
            if (Mode == 0)
            {
                SearchDefault.IsChecked = true;
                SearchCustom.IsChecked = false;
            }
            else
            {
                SearchDefault.IsChecked = false;
                SearchCustom.IsChecked = true;
            }
            // Selects the Baudrate item whose Tag string equals BaudRate, so 19200 selects the
            // item tagged "19200". If no item matches, index 0 stays selected.
            int i = 0;
            Baudrate.SelectedIndex = i;
            foreach (ComboBoxItem cb1 in Baudrate.Items)
            {
                if (cb1.Tag.Equals("" + BaudRate))
                {
                    Baudrate.SelectedIndex = i;
                }
                i++;
            }
            Parity.SelectedIndex = (int)iParity;
            m_Parity = iParity;
            Stopbits.SelectedIndex = (int)iStopbit;
            m_Stopbit = iStopbit;
            m_Protocol = Protocol;
            // The combo index is capped at 2, but m_Protocol keeps the raw value, so a value of 5
            // shows item 2 and takes the Modbus range below.
            Protokoll.SelectedIndex = Math.Min((int)m_Protocol, 2);
            if (m_Protocol == MBUSPROT)
            {
                m_MaxSlaveAddress = MBUSMAXADR;
                m_MinSlaveAddress = MBUSMINADR;
                SA1255.Content = ECWin.Properties.Resources.DIALOG_SLAVEADR + " (" + MBUSMINADR + "-" + MBUSMAXADR + ")";
            }
            else
            {
                m_MaxSlaveAddress = MODBUSMAXADR;
                m_MinSlaveAddress = MODBUSMINADR;
                SA1255.Content = ECWin.Properties.Resources.DIALOG_SLAVEADR + " (" + MODBUSMINADR + "-" + MODBUSMAXADR + ")";
            }
            // Clamps the shown address into the range, so 0 becomes 1, and 300 becomes 247 under
            // Modbus or 250 under M-Bus.
            SlaveAddressIdent.Text = "" + Math.Min(Math.Max(SlaveAddress, m_MinSlaveAddress), m_MaxSlaveAddress);
            checkDialogSelections(m_Protocol);
        }

        /// <summary>
        /// Applies the rules for the given protocol. The null checks let it run before all named
        /// controls exist, and any exception is swallowed, which can leave the controls partly
        /// updated. A protocol other than Modbus or M-Bus changes nothing.
        /// </summary>
        private void checkDialogSelections(uint Prot)
        {
            try
            {
                if ((this.Baudrate != null) && (this.Baudrate.SelectedItem != null) && (this.Parity != null) && (this.Stopbits != null) && (this.SA1255 != null))
                {
                    uint br = Convert.ToUInt32((((ComboBoxItem)Baudrate.SelectedItem).Tag.ToString()));
                    uint itemBaudRate;
                    bool fixBaud = false;
                    if (Prot == MODBUSPROT)
                    {
                        // Under Modbus, parity and stop bits can be edited only in custom search.
                        Parity.IsEnabled = !(bool)SearchDefault.IsChecked;
                        Stopbits.IsEnabled = !(bool)SearchDefault.IsChecked;
                        m_MaxSlaveAddress = MODBUSMAXADR;
                        m_MinSlaveAddress = MODBUSMINADR;
                        SA1255.Content = ECWin.Properties.Resources.DIALOG_SLAVEADR + " (" + MODBUSMINADR + "-" + MODBUSMAXADR + ")";

                        // Modbus disables baud items below 9600. If the current selection is one
                        // of them, fixBaud is set.
                        foreach (ComboBoxItem cb in Baudrate.Items)
                        {
                            itemBaudRate = Convert.ToUInt32(cb.Tag.ToString());
                            if (itemBaudRate < 9600)
                            {
                                cb.IsEnabled = false;

                                if (itemBaudRate == br)
                                {
                                    fixBaud = true;
                                }
                            }
                            else
                            {
                                cb.IsEnabled = true;
                            }
                        }
                    }
                    if (Prot == MBUSPROT)
                    {
                        // M-Bus forces parity and stop bits to index 0 and locks both controls.
                        Parity.IsEnabled = false;
                        Parity.SelectedIndex = 0;
                        Stopbits.IsEnabled = false;
                        Stopbits.SelectedIndex = 0;
                        m_MaxSlaveAddress = MBUSMAXADR;
                        m_MinSlaveAddress = MBUSMINADR;
                        SA1255.Content = ECWin.Properties.Resources.DIALOG_SLAVEADR + " (" + MBUSMINADR + "-" + MBUSMAXADR + ")";

                        // M-Bus disables baud items above 38400, so a selected 115200 sets
                        // fixBaud.
                        foreach (ComboBoxItem cb in Baudrate.Items)
                        {
                            itemBaudRate = Convert.ToUInt32(cb.Tag.ToString());
                            if (itemBaudRate > 38400)
                            {
                                cb.IsEnabled = false;

                                if (itemBaudRate == br)
                                {
                                    fixBaud = true;
                                }
                            }
                            else
                            {
                                cb.IsEnabled = true;
                            }
                        }
                    }
                    // Moves the selection off a disabled baud item to 38400 under M-Bus or 115200
                    // otherwise. If no item carries that tag, the selection is left unchanged.
                    if (fixBaud)
                    {
                            uint baudrate;
                            if(m_Protocol == MBUSPROT)
                            {
                               baudrate = Convert.ToUInt32(38400);
                            }
                            else
                            {
                               baudrate = Convert.ToUInt32(115200);
                            }

                            int j = 0;
                            foreach (ComboBoxItem cb in Baudrate.Items)
                            {
                                if (cb.Tag.Equals("" + baudrate))
                                {
                                    Baudrate.SelectedIndex = j;
                                }
                                j++;
                            }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the new protocol from the item Tag and reapplies the control rules before the
        /// address is checked again.
        /// </summary>
        private void Protokoll_selchange(object sender, SelectionChangedEventArgs e)
        {
            m_Protocol = Convert.ToUInt32(((ComboBoxItem)Protokoll.SelectedItem).Tag.ToString());
            checkDialogSelections(m_Protocol);
            // Rechecks the address against the new range; the handler ignores its arguments. For
            // example, 249 is valid under M-Bus but turns red under Modbus, where the maximum is
            // 247.
            SlaveAddressIdent_TextChanged(null, null);
            if (m_Protocol == MBUSPROT)
            {
                Parity.SelectedIndex = 0;
                Stopbits.SelectedIndex = 0;
            }
            else
            {
                // Leaving M-Bus restores the parity and stop bits that were passed in or last
                // confirmed.
                Parity.SelectedIndex = (int)m_Parity;
                Stopbits.SelectedIndex = (int)m_Stopbit;
            }
        }


        private void SlaveAddressIdent_TextChanged(object sender, RoutedEventArgs e)
        {
            string text = SlaveAddressIdent.Text;
            try
            {
                // OKButton can be null if the text changes before the whole window has been
                // created; nothing is parsed then.
                if (OKButton != null)
                {
                    // Empty, non-numeric or negative text throws FormatException or OverflowException
                    // and lands in the red, disabled state. An out-of-range value is still stored,
                    // but OK is disabled.
                    newSlaveAddress = Convert.ToUInt32(text);
                    if ((newSlaveAddress >= m_MinSlaveAddress) && (newSlaveAddress <= m_MaxSlaveAddress))
                    {
                        SlaveAddressIdent.Foreground =
                            new SolidColorBrush(Colors.Black);
                        OKButton.IsEnabled = true;
                    }
                    else
                    {
                        SlaveAddressIdent.Foreground =
                            new SolidColorBrush(Colors.Red);
                        OKButton.IsEnabled = false;
                    }
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                // Marks the text red even when OKButton does not exist yet.
                SlaveAddressIdent.Foreground = new SolidColorBrush(Colors.Red);
                if (OKButton != null)
                {
                    OKButton.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Escape closes the dialog without setting DialogResult. Return acts like OK only while
        /// the address is valid.
        /// </summary>
        private void OnDialogKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
            if (e.Key == Key.Return && OKButton.IsEnabled)
            {
                OnOKButtonClick(null, null);
            }
        }

        /// <summary>
        /// Marks the dialog as accepted, then copies each combo's Tag into the fields. A Tag that
        /// is not numeric would throw here.
        /// </summary>
        private void OnOKButtonClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;

            m_BaudRate = Convert.ToUInt32(((ComboBoxItem)Baudrate.SelectedItem).Tag.ToString());
            m_Parity = Convert.ToUInt32(((ComboBoxItem)Parity.SelectedItem).Tag.ToString());
            m_Stopbit = Convert.ToUInt32(((ComboBoxItem)Stopbits.SelectedItem).Tag.ToString());
            m_Protocol = Convert.ToUInt32(((ComboBoxItem)Protokoll.SelectedItem).Tag.ToString());
            m_Mode = (bool)SearchDefault.IsChecked ? AUTOSEARCH : SEARCHSLAVE;
        }

        /// <summary>
        /// Before OK runs, New_Mode and New_Baudrate are 0, New_Parity and New_Stopbit hold the
        /// constructor arguments, and New_Protocol holds the last protocol read or passed in.
        /// </summary>
        public uint New_Mode
        {
            get { return m_Mode; }
        }
        public uint New_Protocol
        {
            get { return m_Protocol; }
        }
        public uint New_Baudrate
        {
            get { return m_BaudRate; }
        }
        public uint New_Parity
        {
            get { return m_Parity; }
        }
        public uint New_Stopbit
        {
            get { return m_Stopbit; }
        }
        /// <summary>
        /// Updated on every edit of the text box, not on OK, so it holds whatever was parsed last.
        /// </summary>
        public uint New_SlaveAddress
        {
            get { return newSlaveAddress; }
        }

        /// <summary>
        /// Centres the dialog over the main window and keeps its left and top edges at least one
        /// border width from zero. For example, a main window at Left 0 and Width 400 with a
        /// 600-wide dialog gives -100, which is raised to BorderWidth.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            System.Windows.Application application = System.Windows.Application.Current;
            Window mainWindow = application.MainWindow;
            this.Left = System.Math.Max(SystemParameters.BorderWidth, mainWindow.Left + (mainWindow.Width - this.ActualWidth) / 2);
            this.Top = System.Math.Max(SystemParameters.BorderWidth, mainWindow.Top + (mainWindow.Height - this.ActualHeight) / 2);
        }

        /// <summary>
        /// Reapplies the protocol rules so that, under Modbus, parity and stop bits become locked
        /// in default search. Errors are ignored.
        /// </summary>
        private void OnSearchDefault(object sender, RoutedEventArgs e)
        {
            try
            {
                if ((this.Protokoll != null) && (this.Protokoll.SelectedItem != null))
                {
                    m_Protocol = Convert.ToUInt32(((ComboBoxItem)Protokoll.SelectedItem).Tag.ToString());
                    checkDialogSelections(m_Protocol);
                }
            }
            catch { }
        }

        /// <summary>
        /// Same as OnSearchDefault; it unlocks parity and stop bits under Modbus when custom search
        /// is chosen.
        /// </summary>
        private void OnSearchCustom(object sender, RoutedEventArgs e)
        {
            try
            {
                if ((this.Protokoll != null) && (this.Protokoll.SelectedItem != null))
                {
                    m_Protocol = Convert.ToUInt32(((ComboBoxItem)Protokoll.SelectedItem).Tag.ToString());
                    checkDialogSelections(m_Protocol);
                }
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the executable path from the assembly CodeBase and strips the "file:\" prefix.
        /// It then swaps a trailing Program\ECWin.exe for Docu\ and appends the HELPFILE resource
        /// name. If the path does not contain that tail, the file name is simply appended to the
        /// executable path.
        /// </summary>
        private void OnOpenManual(object sender, RoutedEventArgs e)
        {
            string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase) + "\\" + System.IO.Path.GetFileName(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase);

            // The default value of this App Paths key holds the Adobe Reader executable path. If
            // the key is absent, adobeReaderPath stays null.
            RegistryKey adobeReaderKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\App Paths\\AcroRd32.exe");
            String adobeReaderPath = null;
            if (adobeReaderKey != null)
            {
                adobeReaderPath = adobeReaderKey.GetValue("").ToString();
                adobeReaderKey.Close();
            }

            string fullPath = path.Replace("file:\\", "");
            fullPath = fullPath.Replace("Program\\ECWin.exe", "Docu\\") + ECWin.Properties.Resources.HELPFILE;

            string hlpcommand = "";
            hlpcommand = ECWin.Properties.Resources.HELPCOMMAND_ECWIN;
            // Nothing happens if the help file is not found.
            if (File.Exists(fullPath))
            {
                if (adobeReaderPath != null)   // Adobe Reader
                {
                    // Starts Adobe Reader with the help command, the zoom option and the quoted
                    // file path, all taken from resources.
                    System.Diagnostics.Process.Start(adobeReaderPath + "", " " + hlpcommand + ECWin.Properties.Resources.HELPCOMMAND_ZOOM + " "
                        + ECWin.Properties.Resources.HELPCOMMAND_QUOTATIONM + fullPath + ECWin.Properties.Resources.HELPCOMMAND_QUOTATIONM);
                }
                else                    // File Extenstion association
                {
                    // With no Adobe Reader entry, the file is opened through the shell's file
                    // association.
                    System.Diagnostics.Process.Start(fullPath);
                }
            }
        }



        /// <summary>
        /// Same as OnDialogKeyDown, except that F1 also opens the manual.
        /// </summary>
        private void Dialog_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
            if (e.Key == Key.Return && OKButton.IsEnabled)
            {
                OnOKButtonClick(null, null);
            }
            if (e.Key == Key.F1)
            {
                OnOpenManual(null, null);
            }
        }

    }
}
