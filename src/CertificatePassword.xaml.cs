/*
 * Password dialog for a certificate file. It accepts a password only if it has at least six
 * characters, is typed the same twice and opens the file as an X509 certificate. It then returns
 * the password through Password, along with the reboot choice.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Security.Cryptography.X509Certificates;

namespace NVXTool
{
    /// <summary>
    /// Interaction logic for CertificatePassword.xaml
    /// </summary>
    public partial class CertificatePassword : Window
    {
        public string Password { get; set; }
        public string Filename { get; private set; }
        public bool Reboot { get; private set; }

        public CertificatePassword(string Filename, eNvxCertificateType certType)
        {
            InitializeComponent();
            this.Filename = Filename;
            // Other types hide the reboot box and its note, and the window shrinks to 250 to fit.
            if (certType != eNvxCertificateType.WebServer)
            {
                RebootCheckbox.Visibility = Visibility.Collapsed;
                RootCertFirstTextBlock.Visibility = Visibility.Collapsed;
                Height = 250;
            }
        }

        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (Password1.Password.Length < 6)
            {
                ErrorTextBlock.Text = "Password is too short, minimum 6 characters";
                return;
            }
            if (Password1.Password != Password2.Password)
            {
                ErrorTextBlock.Text = "Passwords to not match";
                return;
            }
            try
            {
                // Opening the file is the password check; any failure, including a missing or
                // unreadable file, is reported as an invalid password.
                X509Certificate2 cert = new X509Certificate2(Filename, Password1.SecurePassword);
                Password = Password1.Password;
                Reboot = (RebootCheckbox.IsChecked==true);
                DialogResult = true; Close();
                return;
            }
            catch (Exception)
            {
                ErrorTextBlock.Text = "Invalid Password";
                return;
            }
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false; Close();
        }
    }
}
