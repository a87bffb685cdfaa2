/*
 * Settings dialog that takes the caller's current values, shows them in its controls, and on OK or
 * Return turns the control state back into plain values that the caller reads through the New_
 * properties. The parameterized constructor maps each value onto a control, OnOKButtonClick does
 * the reverse, and the fields carry the result between them. Escape closes the dialog without
 * setting DialogResult, so the caller should read the properties only after OK. The dialog also
 * centres itself over the main window and opens a help file on F1.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Forms;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using ECCollectorWin.Properties;

namespace ECCollectorWin
{
    /// <summary>
    /// Interaction logic for config.xaml
    /// </summary>
    public partial class ConfigDialog : Window
    {
        /// <summary>
        /// Each of these holds the constructor's value until OnOKButtonClick overwrites it with
        /// what the controls show.
        /// </summary>
        private bool bAutoInstall;
        private int iLog2XML;
        private bool m_bT2;
        /// <summary>
        /// A count of 0 means no sniffer; OK only ever writes 0 or an odd number.
        /// </summary>
        private int  m_iSniffer;

        private string XMLLogFolder;

        public ConfigDialog()
        {
            InitializeComponent();

            XMLLogFolder = "";
            AcceptOMS.Focus();
        }

        public ConfigDialog(string folder, int iLog, bool AutoInst, int iSniffer, bool bT2, bool bEC)
        {
            InitializeComponent();

            bAutoInstall = AutoInst;
            iLog2XML = iLog;

            if (iLog2XML > 0)
            {
                Log2XML.IsChecked = true;
            }

            // Without bEC the checkbox stays visible but is forced off and locked, so OK always
            // reports AutoInstall false.
            if (bEC == false)
            {
                AcceptOMS.Visibility = Visibility.Visible;
                AcceptOMS.IsChecked=false;
                AcceptOMS.IsEnabled = false;
            }
            else
            {
                AcceptOMS.IsChecked = (bAutoInstall == true) ;
                AcceptOMS.Visibility = Visibility.Visible;
            }

            m_iSniffer = iSniffer;
            if (iSniffer > 0)
            {
                Sniffer.Visibility = SnifferMode.Visibility = Visibility.Visible;
                // Two values share one combo entry: 1 and 2 both select index 0, and 3 and 4
                // select index 1.
                SnifferMode.SelectedIndex = (iSniffer - 1) / 2;
            }
            else
            {
                Sniffer.Visibility = SnifferMode.Visibility = Visibility.Hidden;
            }

            if (bT2)
            {
                Mode.SelectedIndex = 0;
            }
            else
            {
                Mode.SelectedIndex = 1;
            }

            XMLLogFolder = folder;
            XMLFolder.Text = TrimFullPath4Display(XMLLogFolder, 30);

            AcceptOMS.Focus();
        }

        bool IsFileDefined(string Filename)
        {
            // The path must be longer than the 8 characters of the shortest name counted as
            // defined, a drive root plus a one-letter .xml name.
            if (Filename.Length > "C:\\1.xml".Length)
            {
                return true;
            }
            else return false;
        }

        public static string TrimFullPath4Display(string fullpath, int usedlength)
        {
            // A path shorter than the limit is returned unchanged.
            if (fullpath.Length < usedlength)
            {
                return fullpath;
            }
            string path1 = Path.GetDirectoryName(fullpath);
            string filename = Path.GetFileName(fullpath);

            // Only the directory is cut; the file name is kept whole. For
            // "C:\Data\Logs\Measurements\file.xml" with a limit of 30, the directory (25
            // characters) is cut to 22 and the result is "C:\Data\Logs\Measureme...\file.xml".
            // Math.Max drops the whole directory when the file name alone is longer than the
            // limit.
            if (path1.Length > usedlength - filename.Length)
            {
                string newpath =  String.Format("{0}...\\{1}", path1.Substring(0, Math.Max(0, usedlength - filename.Length)), filename);
                return (newpath);
            }

            return fullpath;
        }

        /// <summary>
        /// Select another XML Log Folder
        /// </summary>
        void OnBrowse(object sender, RoutedEventArgs e)
        {
            FolderBrowserDialog dlg = new FolderBrowserDialog();
            dlg.Description = "Select Folder to store XML Files";

            // Only a folder longer than 5 characters is preselected, so the empty default from the
            // parameterless constructor is skipped.
            if (XMLLogFolder.Length > 5)
            {
                dlg.SelectedPath = XMLLogFolder;
            }
            DialogResult result = dlg.ShowDialog();

            if (result == System.Windows.Forms.DialogResult.OK)
            {
                XMLLogFolder = dlg.SelectedPath;
                XMLFolder.Text = TrimFullPath4Display(XMLLogFolder, 30);
            }
        }

        private void OnDialogKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
            if (e.Key == Key.Return)
            {
                // Return goes through the same handler as the OK button, so both keys and the
                // click give the same result.
                OnOKButtonClick(null, null);
            }
            if (e.Key == Key.F1)
            {
                OnOpenManual(null, null);
            }
        }

        private void OnS2T2ComboSelectionChange(object sender, SelectionChangedEventArgs e)
        {
            switch (Mode.SelectedIndex)
            {
                case 0:
                    Mode.ToolTip = ECCollectorWin.Properties.Resources.TOOLTIP_T1T2;
                    break;
                case 1:
                    Mode.ToolTip = ECCollectorWin.Properties.Resources.TOOLTIP_S1S2;
                    break;
                default:
                    Mode.ToolTip = ECCollectorWin.Properties.Resources.TOOLTIP_T1T2;
                    break;
            }
        }

        private void OnOKButtonClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the modal dialog, but the rest of this handler still
            // runs before the caller gets control back.
            DialogResult = true;

            iLog2XML = 0;
            bAutoInstall = false;

            m_bT2 = (Mode.SelectedIndex == 0);

            if (Log2XML.IsChecked == true)
            {
                iLog2XML = 1;
            }
            if (AcceptOMS.IsChecked == true)
            {
                bAutoInstall = true;
            }
            
            m_iSniffer = 0;
            if (SnifferMode.Visibility == Visibility.Visible)
            {
                // This reverses the constructor's mapping: index 0 gives 1 and index 1 gives 3, so
                // a value of 2 comes back as 1.
                m_iSniffer = (SnifferMode.SelectedIndex*2)+1;
            }        
        }

        #region treat Data
        /// <summary>
        /// Read access to new value
        /// </summary>
        public int New_Log2XML
        {
            get
            {
                return iLog2XML;
            }
        }
        public bool New_AutoInstall
        {
            get
            {
                return bAutoInstall;
            }
        }
        public int New_Sniffer
        {
            get
            {
                return m_iSniffer;
            }
        }
        public string New_Folder
        {
            get
            {
                return XMLLogFolder;
            }
        }
        public bool New_Mode
        {
            get
            {
                return m_bT2;
            }
        }
        #endregion

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            System.Windows.Application parent = System.Windows.Application.Current;
            Window win = parent.MainWindow;
            // ActualWidth and ActualHeight are used because the layout is known once Loaded fires.
            this.Left = win.Left + (win.Width - this.ActualWidth) / 2;
            this.Top = win.Top + (win.Height - this.ActualHeight) / 2;
        }

        private void OnOpenManual(object sender, RoutedEventArgs e)
        {
            string filename = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase) + "\\" + Path.GetFileName(Assembly.GetExecutingAssembly().GetName().CodeBase);
            // GetDirectoryName rewrites the CodeBase URI with backslashes and leaves a "file:\"
            // prefix, which is removed here.
            string filename2 = filename.Replace("file:\\", "");
            // The help file sits in a Docu folder beside the Program folder that holds the
            // executable; if the file is not there, nothing happens.
            filename2 = filename2.Replace("Program\\ECCollectorWin.exe", "Docu\\") + ECCollectorWin.Properties.Resources.HELPFILE;
            if (File.Exists(filename2) == true)
            {
                Process.Start(filename2);
            }
        }

    }
}
