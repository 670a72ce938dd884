/*
 * Modal help window that closes on OK and reports a true dialog result however it is closed.
 */
using System.ComponentModel;
using System.Windows;

namespace NVXTool
{
    /// <summary>
    /// Interaction logic for AllowedCertsHelp.xaml
    /// </summary>
    public partial class AllowedCertsHelp : Window
    {
        public AllowedCertsHelp()
        {
            InitializeComponent();
        }

        private void OK_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_OnClosing(object sender, CancelEventArgs e)
        {
            // Runs on every close, whether from the OK button or the title bar, so ShowDialog
            // returns true in both cases.
            DialogResult = true;
        }
    }
}
