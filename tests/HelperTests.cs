/*
 * Unit tests for the click-data helper and the logger setup. Each click-data test wraps a
 * dictionary of custom text values in a fresh click-data object and checks how the helper reads
 * typed values, writes them back and filters key-value entries. The logger test runs the setup and
 * then searches the log file beside the test binaries for a new entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using log4net;
using WebInstaller.Helpers.ClickData;
using WebInstaller.Helpers.Logging;
using WebInstaller.Tracking.Events;
using Xunit;

namespace WebInstaller.Tests
{
    public class ClickDataHelperTests
    {
        /// <summary>
        /// IsDirty is reset after Custom is filled, so a later dirty flag can only come from a
        /// write through the helper.
        /// </summary>
        private static ClickDataHelper HelperOver(Dictionary<string, string> custom)
        {
            var clickData = new WebInstallerClickData { Custom = custom };
            clickData.IsDirty = false;
            return new ClickDataHelper(clickData);
        }

        [Fact]
        public void CustomValues_AreConvertedToTheirTypes_ElseTheDefaultsHold()
        {
            var clickData = HelperOver(new Dictionary<string, string>
            {
                { "skipTermsAndConditions", "true" }, { "installationCounter", "3" }, { "language", "de" }
            });

            Assert.True(clickData.SkipTermsAndConditions);
            Assert.Equal(3, clickData.InstallationCounter);
            Assert.Equal("de", clickData.Language);
            Assert.False(clickData.DoNotUninstallOldVersions);
            Assert.Equal("Live", clickData.ReleaseChannel);
            // A null Custom dictionary is expected to leave every default in place; here the
            // bundle reads "Core".
            Assert.Equal("Core", HelperOver(null).Bundle);
        }

        [Fact]
        public void InstallationCounter_IsWrittenBackAsTextAndMarksTheDataDirty()
        {
            var clickData = HelperOver(new Dictionary<string, string> { { "installationCounter", "3" } });

            // This reads "3" as 3, increments it, and is expected to write "4" back as text.
            clickData.InstallationCounter++;

            Assert.Equal("4", clickData.ClickData.Custom["installationCounter"]);
            Assert.True(clickData.ClickData.IsDirty);
        }

        [Fact]
        public async Task KvStoreValues_AreTheKvEntriesWithoutTheirPrefix()
        {
            // The two KV keys differ only in the case of their prefix, so the match is expected to
            // ignore case; "language" has no prefix and must be left out.
            var clickData = HelperOver(new Dictionary<string, string> { { "KV_plan", "pro" }, { "kv_Region", "eu" }, { "language", "de" } });

            var values = await clickData.GetKvStoreValues();

            Assert.Equal(new Dictionary<string, object> { { "plan", "pro" }, { "Region", "eu" } }, values);
        }
    }

    public class LoggerTests
    {
        [Fact]
        public void Setup_SendsLaterEntriesToInstallerLogBesideTheProgram()
        {
            Logger.Setup();

            // A fresh GUID makes the text unique, so an entry left in the same file by an earlier
            // run cannot satisfy the check.
            var entry = "entry after setup " + Guid.NewGuid();
            LogManager.GetLogger(typeof(LoggerTests)).Info(entry);

            // FileShare.ReadWrite lets the read succeed while the logger still holds the file open
            // for writing.
            using (var log = new FileStream(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Installer.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                Assert.Contains("INFO  WebInstaller.Tests.LoggerTests - " + entry, new StreamReader(log).ReadToEnd());
        }
    }
}
