/*
 * xUnit tests that drive AppSettings.Default by writing small appSettings XML files beside the
 * test assembly and reading the resolved properties back. The constructor and Dispose both delete
 * those files and clear the cached DataDir, so each test starts with no config files and an empty
 * cache. WriteConfig creates a file with the layout AppSettings reads, and ReadConfig opens a file
 * through ConfigurationManager to check what AppSettings wrote. The tests cover DataDir caching
 * and the folders derived from it, the first-start default, updates that keep other entries, a
 * failed write, the connection string and the optional files.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Xml.Linq;
using DORDARIO.DzIMAGE.DzImageViewer;
using Xunit;

// The config files sit beside this assembly and AppSettings.Default caches DataDir, so no test may
// run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DzImageViewer.Tests {
    public class AppSettingsTests : IDisposable {
        /// <summary>
        /// Static and shared by every test, so state left by one test would leak into the next
        /// without the reset below.
        /// </summary>
        private static readonly AppSettings Settings = AppSettings.Default;
        private static readonly string[] ConfigFiles = {
            "DataDir.config", "Locale.config", "ExternalServices.config", "PatientInfoFolderRegist.config" };

        public AppSettingsTests() {
            // xUnit builds a new instance for each test, so this runs before every test and
            // Dispose runs after it.
            RemoveConfigFiles();
        }

        public void Dispose() {
            RemoveConfigFiles();
        }

        private static string ConfigPath(string fileName) {
            // The tests write here and AppSettings reads the same files, so this is where it looks
            // for them.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        }

        private static void RemoveConfigFiles() {
            foreach (var fileName in ConfigFiles) {
                var path = ConfigPath(fileName);
                // The failed-write test leaves a directory named DataDir.config, which File.Delete
                // cannot remove, so it is deleted first.
                if (Directory.Exists(path)) Directory.Delete(path, true);
                File.Delete(path);
            }
            // Assigning null drops the cached value, so the next read goes back to DataDir.config.
            Settings.DataDir = null;
        }

        /// <summary>
        /// For example, ("Locale", "ja-JP") saves &lt;configuration&gt;&lt;appSettings&gt;&lt;add
        /// key="Locale" value="ja-JP" /&gt;&lt;/appSettings&gt;&lt;/configuration&gt;, overwriting
        /// any existing file.
        /// </summary>
        private static void WriteConfig(string fileName, params (string key, string value)[] entries) {
            var appSettings = new XElement("appSettings");
            foreach (var (key, value) in entries) {
                appSettings.Add(new XElement("add", new XAttribute("key", key), new XAttribute("value", value)));
            }
            new XDocument(new XElement("configuration", appSettings)).Save(ConfigPath(fileName));
        }

        private static KeyValueConfigurationCollection ReadConfig(string fileName) {
            var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = ConfigPath(fileName) };
            return ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None).AppSettings.Settings;
        }

        [Fact]
        public void FoldersComeFromTheCachedDataDir() {
            WriteConfig("DataDir.config", ("DataDir", "/data/a"));
            // This first read loads the file and caches /data/a.
            Assert.Equal("/data/a", Settings.DataDir);
            // Each folder is the cached DataDir plus a fixed subfolder, and both log folders nest
            // under log.
            Assert.Equal("/data/a/image", Settings.ImageFileDir);
            Assert.Equal("/data/a/multiviewimage", Settings.MultiImageFileDir);
            Assert.Equal("/data/a/thumbnail", Settings.ThumbnailImageFileDir);
            Assert.Equal("/data/a/temp", Settings.TemporaryDir);
            Assert.Equal("/data/a/db", Settings.DBFileDir);
            Assert.Equal("/data/a/log/operation", Settings.OperationLogDir);
            Assert.Equal("/data/a/log/debug", Settings.DebugLogDir);

            WriteConfig("DataDir.config", ("DataDir", "/data/b"));
            // Rewriting the file does not touch the cache, so the old /data/a still applies.
            Assert.Equal("/data/a/image", Settings.ImageFileDir);
            Settings.DataDir = "/data/c";
            Assert.Equal("/data/c/image", Settings.ImageFileDir);
            // Clearing the cache makes the next read pick up /data/b from the rewritten file.
            Settings.DataDir = null;
            Assert.Equal("/data/b/image", Settings.ImageFileDir);
        }

        [Fact]
        public void FirstStartWritesTheDefaultDataDir() {
            // With no DataDir.config, reading DataDir falls back to DefaultDataDir and also writes
            // it to a new file.
            Assert.Equal(Settings.DefaultDataDir, Settings.DataDir);
            Assert.Equal(Settings.DefaultDataDir, ReadConfig("DataDir.config")["DataDir"].Value);
        }

        [Fact]
        public void ChangingTheDataFolderKeepsOtherEntriesAndClearsTheCache() {
            var oldDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "olddata");
            // The extra key must survive the rewrite, since the update changes only the DataDir
            // entry.
            WriteConfig("DataDir.config", ("Other", "kept"), ("DataDir", oldDir));
            Assert.Equal(oldDir, Settings.DataDir);

            // The update returns true and replaces the cache, so DataDir reads back the new value.
            Assert.True(Settings.UpdateDataDirConfiguration("/data/new"));
            Assert.Equal("/data/new", Settings.DataDir);
            Assert.Equal("kept", ReadConfig("DataDir.config")["Other"].Value);
        }

        [Fact]
        public void AFailedWriteReturnsFalseAndKeepsDataDir() {
            // A folder in the file's place can neither be written nor copied over.
            Directory.CreateDirectory(ConfigPath("DataDir.config"));
            // Preset so the test can show that a failed update leaves the cache untouched.
            Settings.DataDir = "/data/kept";

            Assert.False(Settings.UpdateDataDirConfiguration("/data/other"));
            Assert.Equal("/data/kept", Settings.DataDir);
        }

        [Fact]
        public void ConnectionStringFillsTheTemplateWithTheQuotedPath() {
            Settings.DataDir = "/data/x";
            // The database file sits in the db subfolder of DataDir under the fixed DBFileName.
            var path = "/data/x/db/" + Settings.DBFileName;
            Assert.Equal(path, Settings.DBFileFullPath);
            Assert.Equal("System.Data.SQLite", Settings.ProviderName);
            // The path is wrapped in double quotes, and the full string adds
            // password=<DBFilePassword>; after it.
            Assert.Equal("data source=\"" + path + "\";", Settings.ConnectionString_NoPassword);
            Assert.Equal(Settings.ConnectionString_NoPassword + "password=" + Settings.DBFilePassword + ";", Settings.ConnectionString);
        }

        [Fact]
        public void LocaleComesFromItsFile() {
            WriteConfig("Locale.config", ("Locale", "ja-JP"));
            Assert.Equal("ja-JP", Settings.Locale);
        }

        [Fact]
        public void ExternalServicesAreTheKeysSetTrue() {
            // True and true both enable a key and false does not, so the match ignores case and
            // the file order is kept.
            WriteConfig("ExternalServices.config", ("A", "True"), ("B", "false"), ("C", "true"));
            Assert.Equal(new List<string> { "A", "C" }, Settings.ExternalServices);
        }

        [Fact]
        public void PatientFolderSettingsAreFilledByName() {
            WriteConfig("PatientInfoFolderRegist.config",
                ("Folder", "/in"), ("Interval", "30"), ("Format", "csv"), ("PreProc", "pre"), ("PostProc", "post"));
            var config = Settings.PatientInfoFolderRegistConfig;
            // Interval is the only field parsed into a number, here 30.
            Assert.Equal(("/in", 30, "csv", "pre", "post"), (config.Folder, config.Interval, config.Format, config.PreProc, config.PostProc));
        }

        [Fact]
        public void AbsentFilesGiveNullOrEmpty() {
            // The constructor removed every optional file, so each of these reads finds none.
            Assert.Null(Settings.Locale);
            Assert.Null(Settings.PatientInfoFolderRegistConfig);
            Assert.Empty(Settings.ExternalServices);
        }

        [Fact]
        public void ApplicationSettingsHaveTheirDefaults() {
            Assert.Equal(@"C:\Users\Public\DORDARIO\DzImageViewerC\DzImageViewer", Settings.DefaultDataDir);
            // These values come from the application's settings, not from the files written by the
            // tests.
            Assert.True(Settings.EnableDebugLog);
            Assert.Equal(("DataDir.config", "DataDir"), (Settings.DataDirConfigFile, Settings.DataDirConfigKey));
            Assert.Equal(("Locale.config", "Locale"), (Settings.LocaleConfigFile, Settings.LocaleConfigKey));
            Assert.Equal("ExternalServices.config", Settings.ExternalServicesConfigFile);
            Assert.Equal("PatientInfoFolderRegist.config", Settings.PatientInfoFolderRegistConfigFile);
        }

        [Fact]
        public void OnlyRootIsAdministrator() {
            // Compared against the user name so the test passes whether or not it runs as root.
            Assert.Equal(Environment.UserName == "root", Settings.IsAdministrator);
        }
    }
}
