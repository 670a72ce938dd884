/*
 * Checks licence handling: ValidateLicenseKey refuses a key and hands back the shared
 * NvxLicense.Default with its three feature flags off; LicenseTools.ParseLicense returns null for
 * text that is not base64, XML with no Signature and XML with two; and a stored key survives a
 * write and read and reads as empty after erasing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace NVXTool.Tests
{
    public class LicensingTests
    {
        [Fact]
        public void EveryKeyIsRefusedAndTheDefaultLicenceIsHandedBack()
        {
            var result = Licensing.ValidateLicenseKey("PEpcR9Awb9D+WO2RzURqgoMiKu==", out var license);

            Assert.Equal(Licensing.KeyValidationResult.Invalid, result);
            Assert.Same(NvxLicense.Default, license);
            Assert.False(license.Features.ReadOnly);
            Assert.False(license.Features.AllowGlobalPassword);
            Assert.False(license.Features.AllowDirectorUtilities);
        }

        // A public CA certificate of this machine: its key is nobody's here, so nothing can be signed for it.
        static byte[] SystemCertificate()
        {
            var pem = File.ReadAllText("/etc/ssl/certs/ca-certificates.crt");
            // Keeps the text between the first BEGIN marker and the END marker after it; the line
            // breaks left inside are whitespace, which Convert.FromBase64String skips.
            var body = pem.Split(new[] { "-----BEGIN CERTIFICATE-----" }, StringSplitOptions.None)[1]
                .Split(new[] { "-----END CERTIFICATE-----" }, StringSplitOptions.None)[0];
            return Convert.FromBase64String(body);
        }

        static string Encode(string xml) => Convert.ToBase64String(Encoding.UTF8.GetBytes(xml));

        [Theory]
        [InlineData("not*base64")]
        [InlineData("<LicenseBase><Id>x</Id></LicenseBase>")]
        [InlineData("<LicenseBase><Signature/><Signature/></LicenseBase>")]
        public void ParserRejectsBadBase64UnsignedAndDoublySignedLicences(string input)
        {
            // Inputs starting with '<' are XML and get base64-encoded first; "not*base64" is
            // passed as is, since '*' is not a base64 character.
            var key = input.StartsWith("<") ? Encode(input) : input;

            Assert.Null(LicenseTools.ParseLicense(typeof(NvxLicense), key, SystemCertificate()));
        }

        [Fact]
        public void StoredKeyIsWrittenReadBackAndErased()
        {
            Licensing.WriteLicenseKey("KEY-123");
            Assert.Equal("KEY-123", Licensing.ReadLicenseKey());

            Licensing.EraseLicenseKey();
            // After erasing, ReadLicenseKey gives an empty string, not null.
            Assert.Equal("", Licensing.ReadLicenseKey());
        }
    }
}
