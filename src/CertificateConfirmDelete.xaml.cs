/*
 * Confirmation dialog for deleting a certificate of a given type. It shows a root-certificate
 * warning or a reboot option as the type calls for. On Yes it stores the "don't ask again" choice
 * for that type in the shared GlobalVars and exposes the reboot choice through Reboot once
 * ShowDialog returns.
 */
using System.Windows;
using System.Windows.Controls;

namespace NVXTool
{
    /// <summary>
    /// Interaction logic for CertificateConfirmDelete.xaml
    /// </summary>
    public partial class CertificateConfirmDelete : Window
    {
        /// <summary>
        /// Shared settings instance that receives the dialog's choices.
        /// </summary>
        private GlobalVars GV = GlobalVars.Instance;
        private eNvxCertificateType certType;
        public bool Reboot { get; private set; }

        public CertificateConfirmDelete(eNvxCertificateType certType)
        {
            InitializeComponent();
            this.certType = certType;
            RootCertWarning_TextBlock.Visibility = (certType == eNvxCertificateType.Root) ? Visibility.Visible : Visibility.Collapsed;
            Reboot_Checkbox.Visibility = (certType == eNvxCertificateType.WebServer) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void DontAsk_OnClick(object sender, RoutedEventArgs e)
        {
        }

        private void Yes_OnClick(object sender, RoutedEventArgs e)
        {
            // For web-server certificates the reboot choice is always stored, even without "Don't
            // ask again". Other types hide the box, so they leave the stored choice alone.
            if (certType == eNvxCertificateType.WebServer)
            {
                GV.RebootOnWebCertDelete = (Reboot_Checkbox.IsChecked == true);
            }
            Reboot = (Reboot_Checkbox.IsChecked == true);
            SetGlobalProperty();
            DialogResult = true; Close();
        }

        /// <summary>
        /// Stores nothing, so earlier don't-ask and reboot settings stay as they were.
        /// </summary>
        private void No_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false; Close();
        }

        /// <summary>
        /// Copies the don't-ask box into the flag for this certificate type only, so pressing Yes
        /// with the box clear resets a flag set earlier; any other type changes nothing.
        /// </summary>
        private void SetGlobalProperty()
        {
            switch (certType)
            {
                case eNvxCertificateType.Root:
                    GV.DeleteRootCertOK = (DontAsk_CheckBox.IsChecked == true);
                    break;
                case eNvxCertificateType.Intermediate:
                    GV.DeleteIntermediateCertOK = (DontAsk_CheckBox.IsChecked == true);
                    break;
                case eNvxCertificateType.Machine:
                    GV.DeleteMachineCertOK = (DontAsk_CheckBox.IsChecked == true);
                    break;
                case eNvxCertificateType.WebServer:
                    GV.DeleteWebCertOK = (DontAsk_CheckBox.IsChecked == true);
                    break;
                default:
                    break;
            }
        }

    }
}
