/*
 * Checks that ZipInfo reads a version and a comma-separated target list from manifest text, and
 * matches device names regardless of letter case.
 */
using System;
using Xunit;

namespace NVXTool.Tests
{
    public class ZipInfoTests
    {
        [Fact]
        public void FirmwareManifestGivesVersionAndTargets()
        {
            var info = new ZipInfo("[Info]\r\nVERSION=6.1.0.123\r\nTARGETS=DM-NVX-350, DM-NVX-360\r\n");

            Assert.Equal(new Version(6, 1, 0, 123), info.Version);
            // The space after the comma must be trimmed, or the second target would not equal
            // "DM-NVX-360".
            Assert.Equal(new[] { "DM-NVX-350", "DM-NVX-360" }, info.Targets);
            Assert.True(info.ContainsDevice("dm-nvx-360"));
            Assert.False(info.ContainsDevice("DM-NVX-E30"));
        }
    }
}
