using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ECWin
{
    /// <summary>
    /// Interaction logic for Confirm.xaml: a message with Yes/No or OK/Cancel.
    /// </summary>
    public partial class ConfirmDialog : Window
    {
        /// <summary>
        /// ShowDialog returns true only through Yes/OK or Enter. With bCancel false only the
        /// Yes/OK button is shown (a plain notice); the level colours the message.
        /// </summary>
        internal ConfirmDialog(string Message, DialogButtons Buttons, bool bCancel, DialogLevel Level)
        {
            InitializeComponent();
            MessageText.Text = Message;

            if (Buttons == DialogButtons.YESNO)
            {
                OKButton.Content = "Yes";
                CancelButton.Content = "No";
            }
            CancelButton.Visibility = bCancel ? Visibility.Visible : Visibility.Collapsed;

            switch (Level)
            {
                case DialogLevel.ERROR:
                    MessageText.Foreground = Brushes.Red;
                    break;
                case DialogLevel.WARNING:
                    MessageText.Foreground = Brushes.DarkOrange;
                    break;
            }
        }

        /// <summary>
        /// Escape closes without setting DialogResult, so ShowDialog returns false.
        /// </summary>
        private void OnDialogKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void OnOKButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void OnCancelButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
