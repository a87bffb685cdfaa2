/*
 * Dialog that collects a meter's ident number, version, type, alias and key, and hands them back
 * through read-only properties once OK is pressed. Each text box's TextChanged handler parses the
 * current text into a field and colours the box red when the text fails its format or length
 * check. Only the ident check also switches the OK button on or off. The three constructors open
 * an empty dialog, one with a preset ident, or an edit form where ident, version and type are
 * filled in and locked. OK reads the type tag and alias, runs the key check once more and sets
 * DialogResult.
 */
using ECCollectorWin.Properties;
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ECCollectorWin
{
    /// <summary>
    /// Interaction logic for AddMeter.xaml
    /// </summary>
    public partial class AddMeterDialog : Window
    {
        /// <summary>
        /// Raw text and parsed value of each box as last seen by its TextChanged handler; a parsed
        /// int keeps its previous value when the new text fails to parse.
        /// </summary>
        string newManufactor;
        int iMan;
        int iVersion;
        string newIdent;
        string newVersion;
        int iIdent;
        int iType;
        string m_sAlias;
        string m_sIdent;
        /// <summary>
        /// Starts at the resource default, so New_Key returns that default when no 32-character key
        /// is ever accepted.
        /// </summary>
        string m_sKey = Properties.Resources.DIALOG_KEY_DEFAULT;

        public AddMeterDialog()
        {
            InitializeComponent();
            Type.SelectedIndex = 0;
            textBoxManufactor.Focus();
        }

        public AddMeterDialog(string Ident)
        {
            InitializeComponent();
            Type.SelectedIndex = 0;
            textBoxIdent.Text = Ident;
            textBoxManufactor.Focus();
        }

        /// <summary>
        /// Edit mode: the old type code is matched as text, so both "7" and "07" pick combo entry
        /// 3, and any code not listed falls back to entry 0.
        /// </summary>
        public AddMeterDialog(string oldIdent, string oldAlias, string oldVersion, string oldType, string oldKey)
        {
            InitializeComponent();
            textBoxIdent.Text = oldIdent;
            textBoxAlias.Text = oldAlias;
            textBoxVersion.Text = oldVersion;
            textBoxKey.Text = oldKey;

            switch (oldType)
            {
                case "1":
                case "01": Type.SelectedIndex = 0;
                    break;

                case "2":
                case "02": Type.SelectedIndex = 1;
                    break;

                case "3":
                case "03": Type.SelectedIndex = 2;
                    break;

                case "7":
                case "07": Type.SelectedIndex = 3;
                    break;

                case "15": Type.SelectedIndex = 4;
                    break;

                default: Type.SelectedIndex = 0;
                    break;
            }
            // Only alias, key and manufacturer stay editable, so an edited meter keeps its ident,
            // version and type.
            textBoxIdent.IsEnabled = false;
            textBoxVersion.IsEnabled = false;
            Type.IsEnabled = false;
            textBoxManufactor.Focus();
        }

        private void textBox_TextChanged(object sender, RoutedEventArgs e)
        {
            newManufactor = textBoxManufactor.Text;
            try
            {
                //strip off "0x"
                string sStripped = new string(' ', 255);
                // TrimStart drops every leading '0' and 'x', so "0x0ABC" becomes "ABC"; text made
                // only of those characters, such as "00", leaves an empty string that int.Parse
                // rejects with FormatException, turning the box red.
                sStripped = newManufactor.TrimStart('0', 'x');
                iMan = int.Parse(sStripped, System.Globalization.NumberStyles.AllowHexSpecifier);
                // The length limit is on the raw text including any prefix: "0x1234" (6
                // characters) stays black and "0x12345" turns red, though iMan is updated in both
                // cases.
                if (newManufactor.Length < 7)
                {
                    textBoxManufactor.Foreground = new SolidColorBrush(Colors.Black);
                }
                else
                {
                    textBoxManufactor.Foreground = new SolidColorBrush(Colors.Red);
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                textBoxManufactor.Foreground = new SolidColorBrush(Colors.Red);
            }
        }

        private void textBoxIdent_TextChanged(object sender, RoutedEventArgs e)
        {
            newIdent = textBoxIdent.Text;
            try
            {
                // Text longer than 9 characters is not parsed, so iIdent keeps its last value;
                // empty or non-digit text throws FormatException and disables OK.
                if (newIdent.Length <= 9)
                    iIdent = Convert.ToInt32(newIdent);
                // Exactly 9 characters is parsed but still rejected: "12345678" enables OK, while
                // "123456789" turns red and disables it.
                if (newIdent.Length < 9)
                {
                    textBoxIdent.Foreground = new SolidColorBrush(Colors.Black);
                    // OKButton can be null while InitializeComponent is still building the window,
                    // so the button is only touched once it exists.
                    if (OKButton != null)
                        OKButton.IsEnabled = true;
                }
                else
                {
                    textBoxIdent.Foreground = new SolidColorBrush(Colors.Red);
                    if (OKButton != null)
                        OKButton.IsEnabled = false;
                }
            }
            catch (FormatException)
            {
                textBoxIdent.Foreground = new SolidColorBrush(Colors.Red);
                if (OKButton != null)
                    OKButton.IsEnabled = false;
            }
        }

        private void textBoxVersion_TextChanged(object sender, RoutedEventArgs e)
        {
            newVersion = textBoxVersion.Text;
            try
            {
                // iVersion is set before the length check, so "123" turns red yet still stores
                // 123; empty or non-numeric text leaves iVersion unchanged.
                iVersion = Convert.ToInt32(newVersion);
                if (newVersion.Length < 3)
                {
                    textBoxVersion.Foreground = new SolidColorBrush(Colors.Black);
                }
                else
                {
                    textBoxVersion.Foreground = new SolidColorBrush(Colors.Red);
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                textBoxVersion.Foreground = new SolidColorBrush(Colors.Red);
            }
        }

        private void textBoxKey_TextChanged(object sender, RoutedEventArgs e)
        {
            string sKey = new string(' ', 255);
            int iTmp = 0;
            sKey = textBoxKey.Text;

            try
            {
                // Keys of 20 characters or fewer skip the prefix strip and the hex check; they can
                // never reach 32 and are always shown red.
                if (sKey.Length > 20) // allow strings with hex values "0x" etc.
                {
                    // Only the second character is tested, so any text whose second character is x
                    // or X loses its first two characters.
                    if (sKey.Substring(1, 1) == "x" || sKey.Substring(1, 1) == "X")
                    {
                        sKey = sKey.Substring(2, sKey.Length - 2); // remove "0x"
                    }
                    // Check if only hex values present, otherwiese exception
                    for (int i = 0; i < sKey.Length; i++)
                    { // will fail is there is no hex value
                        // Each character is parsed on its own as a hex digit; the first non-hex
                        // character throws FormatException, which resets m_sKey to the default.
                        iTmp = int.Parse(sKey.Substring(i, 1), System.Globalization.NumberStyles.AllowHexSpecifier);
                    }
                }
                // A valid key is exactly 32 characters once any prefix is stripped. m_sKey still
                // stores the raw text, including the prefix. On a wrong length, m_sKey keeps its
                // earlier value (DIALOG_KEY_DEFAULT until a valid key is typed).
                if (sKey.Length != 32)
                {
                    textBoxKey.Foreground = new SolidColorBrush(Colors.Red);
                }
                else
                {
                    textBoxKey.Foreground = new SolidColorBrush(Colors.Black);
                    m_sKey = textBoxKey.Text;
                }
            }
            catch (FormatException)
            {
                textBoxKey.Foreground = new SolidColorBrush(Colors.Red);
                m_sKey = Properties.Resources.DIALOG_KEY_DEFAULT;
            }
        }

        private void OnOKButtonClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window, but the rest of this handler still runs
            // before ShowDialog returns to the caller, so the properties are filled in time.
            DialogResult = true;
            // The numeric type code comes from the selected combo item's Tag text, not from its
            // index.
            iType = Convert.ToInt32(((System.Windows.Controls.ComboBoxItem)Type.SelectedItem).Tag.ToString());
            m_sAlias = textBoxAlias.Text;
            // Re-runs the key check on the final text; sender and e are not read, so null is
            // passed.
            textBoxKey_TextChanged(null, null);
            m_sIdent = textBoxIdent.Text;
        }
        public int New_Manufactor
        {
            // Returns the constant 6340 whatever was typed; the parsed iMan is not used here.
            get { return 6340; }
        }
        public int New_Ident
        {
            get { return iIdent; }
        }
        public int New_Type
        {
            get { return iType; }
        }
        public int New_Version
        {
            get { return iVersion; }
        }
        public string New_sIdent
        {
            get { return m_sIdent; }
        }
        public string New_Alias
        {
            get { return m_sAlias; }
        }
        public string New_Key
        {
            get { return m_sKey; }
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Center MessageBox
            Application curApp = Application.Current;
            Window mainWindow = curApp.MainWindow;
            // Runs on Loaded so ActualWidth and ActualHeight are already measured; the main
            // window's Width and Height are used for the centring.
            this.Left = mainWindow.Left + (mainWindow.Width - this.ActualWidth) / 2;
            this.Top = mainWindow.Top + (mainWindow.Height - this.ActualHeight) / 2;
        }
        private void OnOpenManual(object sender, RoutedEventArgs e)
        {
            // CodeBase is a file URI; joining its directory and file name yields a path starting
            // with "file:\", which the next line strips.
            string AssemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase) + "\\" + Path.GetFileName(Assembly.GetExecutingAssembly().GetName().CodeBase);
            string realPath = AssemblyLocation.Replace(@"file:\", "");
            // Expects the executable in a Program folder: "C:\App\Program\ECCollectorWin.exe"
            // becomes "C:\App\Docu\" plus the help file name. If the folder differs, the replace
            // changes nothing, the check below fails and nothing opens.
            realPath = realPath.Replace("Program\\ECCollectorWin.exe", "Docu\\") + Properties.Resources.HELPFILE;
            if (File.Exists(realPath))
            {
                System.Diagnostics.Process.Start(realPath);
            }
        }
        /// <summary>
        /// Escape closes without setting DialogResult, Enter acts as OK only while OK is enabled,
        /// and F1 opens the manual.
        /// </summary>
        private void OnDialogKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
            if (e.Key == Key.Return && OKButton.IsEnabled) // OK clicked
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
