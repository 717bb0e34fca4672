/*
 * Checks signature verification against a signature made with the test private key. It also checks
 * that resources are embedded under the exact manifest names the program builds, and that
 * translation falls back to the given default text.
 */
using System.IO;
using System.Linq;
using System.Resources;
using WebInstaller.Extensions;
using WebInstaller.Helpers.RSA;
using Xunit;

namespace WebInstaller.Tests
{
    public class ResourceTests
    {
        [Fact]
        public void VerifyFile_AcceptsOnlyTheUnchangedFileWithAValidSignature()
        {
            var file = Path.Combine(TestSupport.NewTempDirectory(), "package.zip");
            File.WriteAllText(file, "package content");
            var signature = TestSupport.Sign(file);

            Assert.True(RsaHelper.VerifyFile(file, signature));
            // A signature that is not valid base64 is expected to give false rather than throw.
            Assert.False(RsaHelper.VerifyFile(file, "not base64!"));

            // Same length; only the last letter's case changes, and that alone must make
            // verification fail.
            File.WriteAllText(file, "package contenT");
            Assert.False(RsaHelper.VerifyFile(file, signature));
        }

        [Fact]
        public void TheResourcesTheCodeLoadsAreEmbeddedUnderTheNamesItBuilds()
        {
            var assembly = typeof(RsaHelper).Assembly;
            var names = assembly.GetManifestResourceNames();

            Assert.Contains("WebInstaller.Resources.public.key", names);
            Assert.Contains("WebInstaller.MetaData.metaServers.json", names);
            // The EULA name is built from the theme's short product name, so changing the theme
            // requires a matching embedded file.
            Assert.Contains("WebInstaller.Resources.EULA." + TestSupport.Theme.ProductNameShort + ".EULA_EN.rtf", names);
            Assert.Contains("WebInstaller.Translations.Installer.resources", names);
            Assert.DoesNotContain("WebInstaller.MetaData.MetaDataEntry.cs", names);
            // Compiled XAML lives in the g.resources entry, keyed by the lowercased path ending in
            // .baml.
            using (var reader = new ResourceReader(assembly.GetManifestResourceStream("WebInstaller.g.resources")))
            {
                var baml = reader.Cast<System.Collections.DictionaryEntry>().Select(e => (string)e.Key).ToList();
                Assert.Contains("themes/" + TestSupport.Theme.ProductNameShort.ToLower() + ".baml", baml);
                Assert.Contains("themes/brirenix.baml", baml);
            }
        }

        [Fact]
        public void Translation_ComesFromTheResxElseTheDefault()
        {
            Assert.Equal("Downloading...", CgTranslationExtension._T("Downloading", "fallback", true));
            // A key missing from the resx returns the default that was passed in.
            Assert.Equal("fallback", CgTranslationExtension._T("NoSuchText", "fallback", true));
        }
    }
}
