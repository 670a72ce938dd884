/*
 * Dialog that shows the installation key, the expiration date and any stored activation key, then
 * stores or erases the entered key based on the Licensing validation result before closing.
 */
using System.Windows;

namespace NVXTool;

public partial class LicenseSetup
{
    public LicenseSetup()
    {
        InitializeComponent();

        InstallationKeyTxt.Text = Licensing.GetInstallationKey();
        ExpirationLabel.Content = $"Expires on: {Licensing.ExpirationDate.ToShortDateString()}";
        ActivationKeyTxt.Text   = Licensing.ReadLicenseKey();
    }

    private void Validate_OnClick(object sender, RoutedEventArgs e)
    {
        var checkKey = ActivationKeyTxt.Text;

        if(Licensing.ValidateLicenseKey(checkKey, out _) == Licensing.KeyValidationResult.Valid)
        {
            Licensing.WriteLicenseKey(checkKey);
            MessageBox.Show(this, "License Key Accepted");
            Close();
        }
        else if(Licensing.ValidateLicenseKey(checkKey, out _) == Licensing.KeyValidationResult.Expired)
        {
            // An expired key is still saved like a valid one, and validation runs a second time to
            // reach this branch.
            Licensing.WriteLicenseKey(checkKey);
            MessageBox.Show(this, "License Key Expired");
            Close();
        }
        else
        {
            // Any other result removes the stored key, and every branch closes the dialog.
            Licensing.EraseLicenseKey();
            MessageBox.Show(this, "License Key Invalid");
            Close();
        }
    }
}
