/*
 * Resolves every folder the viewer uses from one data folder, builds the database connection
 * string, and reads locale, external-service flags and patient-folder import settings from small
 * config files beside the executable. The data folder is read lazily from its own config file and
 * cached, and the derived folders and connection string are recomputed from that cache on each
 * access. When that file is missing or must change, UpdateDataDirConfiguration writes it, either
 * directly when the process is elevated or through a temp copy and an elevated shell copy. After a
 * successful write it clears the cache so the next read picks up the new value.
 */
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System;
using System.Xml;
using System.Net.Configuration;
using System.Diagnostics;

namespace DORDARIO.DzIMAGE.DzImageViewer {
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.9.0.0")]
    public sealed class AppSettings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// The single synchronized instance that every getter reaches through Default, so even a
        /// separately constructed AppSettings resolves folders from this instance's cached DataDir.
        /// </summary>
        private static AppSettings defaultInstance = ((AppSettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new AppSettings())));

        // DB 関連の AppSettings はプログラム初期化時に設定するので内部で値を保持する
        public string DBFileName { get; set; } = "db_dzimageviewerc.sqlite3";

        /// <summary>
        /// Cache for DataDir, where null means not yet read; setting it to null forces the next
        /// DataDir read to reopen the config file.
        /// </summary>
        private string _datadir = null;

        public AppSettings() {
        }
        
        private void SettingChangingEventHandler(object sender, global::System.Configuration.SettingChangingEventArgs e) {
        }
        
        private void SettingsSavingEventHandler(object sender, global::System.ComponentModel.CancelEventArgs e) {
        }

        /// <summary>
        /// Like the other folder properties, this is recomputed from Default.DataDir on every
        /// access, e.g. DataDir "D:\data" gives "D:\data\image"; if DataDir resolves to null,
        /// Path.Combine throws ArgumentNullException.
        /// </summary>
        public string ImageFileDir {
            get {
                return Path.Combine(AppSettings.Default.DataDir, "image");
            }
        }

        public string MultiImageFileDir {
            get {
                return Path.Combine(AppSettings.Default.DataDir, "multiviewimage");
            }
        }

        public string ThumbnailImageFileDir {
            get {
                return Path.Combine(AppSettings.Default.DataDir, "thumbnail");
            }
        }

        public string TemporaryDir {
            get {
                return Path.Combine(AppSettings.Default.DataDir, "temp");
            }
        }

        public string DBFileDir {
            get {
                return Path.Combine(AppSettings.Default.DataDir, "db");
            }
        }

        /// <summary>
        /// With DataDir "D:\data" and the default DBFileName this yields
        /// "D:\data\db\db_dzimageviewerc.sqlite3", so DBFileName must be set before the connection
        /// string is read.
        /// </summary>
        public string DBFileFullPath {
            get {
                return Path.Combine(this.DBFileDir, this.DBFileName);
            }
        }

        public string DBFilePassword {
            get {
                return "DB_PASSWORD_PLACEHOLDER";
            }
        }

        /// <summary>
        /// The first connection string entry, whose ConnectionString is used as a format template
        /// with {0} standing for the database file path.
        /// </summary>
        private System.Configuration.ConnectionStringSettings css {
            get {
                return ConfigurationManager.ConnectionStrings[0];
            }
        }

        public string ProviderName {
            get {
                return this.css.ProviderName;
            }
        }

        /// <summary>
        /// The full database path is quoted and substituted into {0}, so a template "data
        /// source={0};" becomes data source="D:\data\db\….sqlite3";, and the template must end with
        /// a separator because ConnectionString appends directly to it.
        /// </summary>
        public string ConnectionString_NoPassword {
            get {
                return string.Format(this.css.ConnectionString, "\"" + DBFileFullPath.Replace(@"\\", @"\\\\") + "\"");
            }
        }

        /// <summary>
        /// Appends the password key last, so the result is the template text followed by
        /// "password=…;".
        /// </summary>
        public string ConnectionString {
            get {
                return this.ConnectionString_NoPassword + "password=" + this.DBFilePassword + ";";
            }
        }

        /// <summary>
        /// Log folders sit two levels below the data folder, e.g. "D:\data\log\operation" and
        /// "D:\data\log\debug".
        /// </summary>
        public string OperationLogDir {
            get {
                return Path.Combine(AppSettings.Default.DataDir, "log", "operation");
            }
        }

        public string DebugLogDir {
            get {
                return Path.Combine(AppSettings.Default.DataDir, "log", "debug");
            }
        }

        /// <summary>
        /// Reads the configured folder once and caches it. If the config file is missing, it first
        /// writes the default folder, and on failure it returns null without caching, so each later
        /// access retries the write. The file must contain the DataDirConfigKey entry.
        /// </summary>
        public string DataDir {
            get {
                if (this._datadir is null) {

                    System.Configuration.Configuration config = DataDirConfiguration;
                    if (!File.Exists(config.FilePath)) {
                        if (!UpdateDataDirConfiguration()) {
                            return null;
                        }
                        // Reopened because the object from before the write still reports no file.
                        config = DataDirConfiguration;
                    }

                    this._datadir = config.AppSettings.Settings[AppSettings.Default.DataDirConfigKey].Value;
                }
                return this._datadir;
            }
            // Assigning null clears the cache, and assigning a path overrides the file for this
            // process only.
            set {
                this._datadir = value;
            }
        }

        /// <summary>
        /// Opens a fresh view of the data-folder config file in the application base directory on
        /// each call; the file need not exist, and File.Exists(FilePath) tells whether it does.
        /// </summary>
        private Configuration DataDirConfiguration {
            get {
                var exeConfigFilename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppSettings.Default.DataDirConfigFile);
                var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = exeConfigFilename };
                return ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            }
        }

        /// <summary>
        /// Writes the default data folder, which is how DataDir creates a missing config file.
        /// </summary>
        public bool UpdateDataDirConfiguration() {
            return UpdateDataDirConfiguration(AppSettings.Default.DefaultDataDir);
        }

        /// <summary>
        /// Returns true only when the file was written, and clears the DataDir cache on success.
        /// Any exception on either path is swallowed and yields false.
        /// </summary>
        public bool UpdateDataDirConfiguration(string data_dir) {
            bool retValue = false;

            if (this.IsAdministrator) {
                try {
                    Configuration config = AppSettings.Default.DataDirConfiguration;
                    // Removing before adding leaves the key with only the new value, whether or
                    // not it already existed.
                    config.AppSettings.Settings.Remove(AppSettings.Default.DataDirConfigKey);
                    config.AppSettings.Settings.Add(AppSettings.Default.DataDirConfigKey, data_dir);
                    config.Save();
                    AppSettings.Default.DataDir = null;

                    retValue = true;
                }
                catch {
                }

                return retValue;
            }

            // Without elevation the executable's folder may not be writable, so the new file is
            // built elsewhere and copied in by an elevated process.
            try {
                // 設定ファイルを一時PATHに作成する
                Configuration config = AppSettings.Default.DataDirConfiguration;

                String exeConfigFilename = config.FilePath;
                System.Xml.XmlDocument doc = new XmlDocument();
                // An existing file is edited in place so its other entries survive. The add
                // element for the key must already exist, or node is null and the outer catch
                // returns false.
                if (File.Exists(config.FilePath)) {
                    doc.Load(exeConfigFilename);
                    XmlNode node = doc.SelectSingleNode($"/configuration/appSettings/add[@key='{AppSettings.Default.DataDirConfigKey}']");
                    node.Attributes["value"].Value = data_dir;
                }
                else {
                    // With no existing file, a minimal configuration/appSettings/add document
                    // holding just the data-folder key is built.
                    doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
                    var configurationElement = doc.CreateElement("configuration");
                    doc.AppendChild(configurationElement);
                    var appSettingsElement = doc.CreateElement("appSettings");
                    configurationElement.AppendChild(appSettingsElement);
                    var addElement = doc.CreateElement("add");
                    addElement.SetAttribute("key", AppSettings.Default.DataDirConfigKey);
                    addElement.SetAttribute("value", data_dir);
                    appSettingsElement.AppendChild(addElement);
                }
                // TemporaryDir goes through DataDir, which with no config file would call back
                // into this method, so the missing-file case uses DefaultDataDir\temp instead.
                var tempDir = File.Exists(config.FilePath) ? AppSettings.Default.TemporaryDir : Path.Combine(AppSettings.Default.DefaultDataDir, "temp");
                // The temp file keeps the target's file name, so the copy only has to change
                // folders.
                var exeConfigFileTempPath = Path.Combine(tempDir, Path.GetFileName(exeConfigFilename));
                if (!Directory.Exists(tempDir)) Directory.CreateDirectory(tempDir);
                doc.Save(exeConfigFileTempPath);

                // ファイルのコピーを別プロセスで実行
                ProcessStartInfo psInfo = new ProcessStartInfo();
                // Runs copy /Y through the command interpreter so the target is overwritten
                // without a prompt. The runas verb asks the user for elevation, and declining
                // makes Process.Start throw, which leaves the result false.
                psInfo.FileName = System.Environment.GetEnvironmentVariable("COMSPEC");
                psInfo.Arguments = $"/c copy /Y \"{exeConfigFileTempPath}\" \"{exeConfigFilename}\"";
                psInfo.Verb = "runas"; // これが管理者権限操作にするオプション
                try {
                    Process p = Process.Start(psInfo);
                    // Blocks the caller until the copy finishes, and exit code 0 is taken as
                    // success.
                    p.WaitForExit();
                    retValue = (p.ExitCode == 0);
                    if (retValue) AppSettings.Default.DataDir = null;
                }
                catch {
                }

                // 一時ファイルを削除
                try {
                    // The temp file is removed whether or not the copy worked, and a failed delete
                    // is ignored.
                    File.Delete(exeConfigFileTempPath);
                }
                catch {

                }
            }
            catch {
            }

            return retValue;
        }

        /// <summary>
        /// Picks between direct write and elevated copy. Under UAC an administrator running
        /// unelevated is not in the role, so that user takes the copy path.
        /// </summary>
        public bool IsAdministrator {
            get {
                WindowsIdentity id = WindowsIdentity.GetCurrent();
                WindowsPrincipal prin = new WindowsPrincipal(id);
                return prin.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// Reread from the file on every access, with no cache, and null when the file is absent.
        /// </summary>
        public string Locale {
            get {
                var exeConfigFilename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppSettings.Default.LocaleConfigFile);
                var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = exeConfigFilename };
                var config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
                return File.Exists(config.FilePath) ? config.AppSettings.Settings[AppSettings.Default.LocaleConfigKey].Value : null;
            }
        }

        /// <summary>
        /// 外部システム連動管理ファイルのキーで、「外部サービスの名称」を表す
        /// </summary>
        public List<string> ExternalServices {
            // Every key whose value converts to true names an enabled service, e.g. A=True,
            // B=false gives ["A"]. A value that is not a boolean string makes Convert.ToBoolean
            // throw to the caller.
            get {
                List<string> retValue = new List<string>();

                var exeConfigFilename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppSettings.Default.ExternalServicesConfigFile);
                var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = exeConfigFilename };
                var config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
                if (config.HasFile) {
                    var kvs = config.AppSettings.Settings;
                    foreach (var key in config.AppSettings.Settings.AllKeys) {
                        if (Convert.ToBoolean(kvs[key].Value))
                            retValue.Add(key);
                    }
                }

                return retValue;
            }
        }

        /// <summary>
        /// 「患者情報フォルダ登録」設定
        /// </summary>
#nullable enable
        public PatientInfoFolderRegistConfigClass? PatientInfoFolderRegistConfig {
            // Each public property of the result is filled from the config key of the same name,
            // so "30" under Interval becomes 30. A missing key passes null to ChangeType, which
            // leaves string properties null but throws for Interval, so that key must be present.
            get {
                var exeConfigFilename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppSettings.Default.PatientInfoFolderRegistConfigFile);
                var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = exeConfigFilename };
                var config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
                if (!File.Exists(config.FilePath)) return null;

                var retValue = new PatientInfoFolderRegistConfigClass();
                var kvs = config.AppSettings.Settings;
                foreach (var prop in retValue.GetType().GetProperties()) {
                    prop.SetValue(retValue, Convert.ChangeType(kvs[prop.Name]?.Value, prop.PropertyType));
                }

                return retValue;
            }
        }
#nullable disable

        /// <summary>
        /// 製品名
        /// </summary>
        public string ProductName {
            get {
                return "D'z IMAGE Viewer C";
            }
        }

        /// <summary>
        /// 製品略称
        /// </summary>
        public string ProductShortName {
            get {
                return "DzIMAGEViewerC";
            }
        }

        /// <summary>
        /// Application-scoped and read-only at run time; this is the folder written when no
        /// data-folder config file exists yet.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"C:\Users\Public\DORDARIO\DzImageViewerC\DzImageViewer")]
        public string DefaultDataDir {
            get {
                return ((string)(this["DefaultDataDir"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool EnableDebugLog {
            get {
                return ((bool)(this["EnableDebugLog"]));
            }
        }

        /// <summary>
        /// Resolved against the application base directory by DataDirConfiguration.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("DataDir.config")]
        public string DataDirConfigFile {
            get {
                return ((string)(this["DataDirConfigFile"]));
            }
        }

        /// <summary>
        /// The same key is used for reading and for both write paths, so it must match the entry in
        /// the file.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("DataDir")]
        public string DataDirConfigKey {
            get {
                return ((string)(this["DataDirConfigKey"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Locale.config")]
        public string LocaleConfigFile {
            get {
                return ((string)(this["LocaleConfigFile"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Locale")]
        public string LocaleConfigKey {
            get {
                return ((string)(this["LocaleConfigKey"]));
            }
        }

        /// <summary>
        /// 外部連動サービス管理ファイル
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("ExternalServices.config")]
        public string ExternalServicesConfigFile {
            get {
                return ((string)(this["ExternalServicesConfigFile"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("PatientInfoFolderRegist.config")]
        public string PatientInfoFolderRegistConfigFile {
            get {
                return ((string)(this["PatientInfoFolderRegistConfigFile"]));
            }
        }

        public static AppSettings Default {
            get {
                return defaultInstance;
            }
        }

        /// <summary>
        /// 「患者情報フォルダ登録」の設定値を保管するためにクラスにしておく
        /// </summary>
        public class PatientInfoFolderRegistConfigClass {
            /// <summary>
            /// Property names double as the config keys read by PatientInfoFolderRegistConfig, so
            /// renaming or adding a property changes which keys the file must contain.
            /// </summary>
            public string Folder { get; internal set; }
            public int Interval { get; internal set; }
            public string Format { get; internal set; }
            public string PreProc { get; internal set; }
            public string PostProc { get; internal set; }

        }
    }
}
