/*
 * Checks ProjectInstaller's config helpers on a temp copy of LWS.exe.config, so the real file is
 * left untouched.
 */
using System.IO;
using Xunit;

namespace Syrario.LocalWebServer.Tests
{
    public class InstallerTests
    {
        [Fact]
        public void AppSettingsAreRewrittenAndReadBack()
        {
            string config = Path.GetTempFileName();
            // Swaps the RequestTimeout entry for one with an empty value, to cover that case.
            File.WriteAllText(config, File.ReadAllText(LWS.MapPath("LWS.exe.config")).Replace("<add key=\"RequestTimeout\" value=\"10\" />", "<add key=\"Empty\" value=\"\" />"));
            ProjectInstaller installer = new ProjectInstaller();

            installer.UpdateAppSetting(config, "FQDN", "MYHOST.LAN");
            installer.UpdateAppSetting(config, "HttpsPortNumber", "5444");
            installer.UpdateAppSetting(config, "Empty", "x");

            Assert.Equal("MYHOST.LAN", installer.GetAppSetting(config, "FQDN"));
            Assert.Equal("5444", installer.GetAppSetting(config, "HttpsPortNumber"));
            // The empty-valued key stays empty even though UpdateAppSetting was asked to set it to
            // x.
            Assert.Contains("<add key=\"Empty\" value=\"\" />", File.ReadAllText(config));
            // A missing key reads back as an empty string.
            Assert.Equal("", installer.GetAppSetting(config, "Missing"));
        }

        [Fact]
        public void FormatPathForCombineTrimsSpacesAndTrailingBackslashes()
        {
            // Spaces at both ends and both trailing backslashes are removed.
            Assert.Equal(@"C:\App", new ProjectInstaller().FormatPathForCombine(@" C:\App\\ "));
        }
    }
}
