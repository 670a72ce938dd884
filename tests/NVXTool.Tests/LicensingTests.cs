using Xunit;

namespace NVXTool.Tests
{
    public class LicensingTests
    {
        [Fact]
        public void EveryKeyIsRefusedAndTheDefaultLicenceIsHandedBack()
        {
            var result = Licensing.ValidateLicenseKey("PExpY2Vuc2U+PC9MaWNlbnNlPg==", out var license);

            Assert.Equal(Licensing.KeyValidationResult.Invalid, result);
            Assert.Same(NvxLicense.Default, license);
            Assert.False(license.Features.ReadOnly);
            Assert.False(license.Features.AllowGlobalPassword);
            Assert.False(license.Features.AllowDirectorUtilities);
        }
    }
}
