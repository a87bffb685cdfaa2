/*
 * Shows a message in a modal window. OK or Enter sets DialogResult to true, which closes the
 * window, while Escape closes it without setting a result, so a ShowDialog caller gets false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ECCollectorWin
{
    /// <summary>
    /// Interaction logic for Confirm.xaml
    /// </summary>
    public partial class ConfirmDialog : Window
    {
        public ConfirmDialog(string Message)
        {
            InitializeComponent();
            MessageLabel.Content = Message;
        }

        private void OnDialogKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
            if (e.Key == Key.Return) // OK clicked
            {
                OnOKButtonClick(null, null);
            }
        }

        private void OnOKButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
