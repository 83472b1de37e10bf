/*
 * Drives VepaManager.UpdateTimerEvent by hand against the PDF the fixture serves, and checks the
 * version rows and stored files it leaves. A tick with the served file unchanged adds no row. Once
 * the file's bytes and last-write time change, the next tick adds version 1 with the new release
 * time and writes the new bytes over a leftover partial 1.pdf.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

using Vepa.Server;
using Vepa.Server.Config;
using Vepa.Shared;
using Xunit;

namespace Vepa.Tests
{
    [Collection("Server")]
    public class UpdateTests
    {
        readonly ServerFixture fixture;

        public UpdateTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void UpdateTimerEvent_StoresANewVersionOnlyWhenThePdfChanged()
        {
            // The fixture's first tick stored version 0.
            VepaInfo first = Assert.Single(VepaManager.getAllVepaInfos());
            Assert.Equal(0, first.Version);
            Assert.Equal(fixture.Version0Release, first.ReleaseDateTime);
            // PdfHash is the lowercase hex MD5 of the stored bytes.
            Assert.Equal(Convert.ToHexStringLower(MD5.HashData(fixture.Version0Bytes)), first.PdfHash);
            Assert.Equal(fixture.Version0Bytes, File.ReadAllBytes(ConfigManager.config.PDFLocation + "0.pdf"));

            VepaManager.UpdateTimerEvent(null, null);
            // Same bytes and same time, so this second tick must not add a row.
            Assert.Single(VepaManager.getAllVepaInfos());

            // A download that failed midway left a partial file and no row.
            File.WriteAllText(ConfigManager.config.PDFLocation + "1.pdf", "%PDF-");
            // Changed within the hour, so a release read back as local time would hide it.
            File.AppendAllText(fixture.ServedPdf, "% changed\n");
            DateTime changed = fixture.Version0Release.AddMinutes(30);
            File.SetLastWriteTimeUtc(fixture.ServedPdf, changed);
            VepaManager.UpdateTimerEvent(null, null);

            // Single also fails if the change tick stored more than one new row.
            VepaInfo second = VepaManager.getAllVepaInfos().Single(info => info.Version != 0);
            Assert.Equal(1, second.Version);
            Assert.Equal(changed, second.ReleaseDateTime);
            Assert.Equal(File.ReadAllBytes(fixture.ServedPdf), File.ReadAllBytes(ConfigManager.config.PDFLocation + "1.pdf"));
        }
    }
}
