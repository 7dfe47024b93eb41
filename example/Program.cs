/*
 * Console check of the shared AppSettings.Default instance, printing each resolved folder,
 * database, locale, service and patient-folder setting. When given exactly one argument, it first
 * calls UpdateDataDirConfiguration, and the DataDir-based lines then show the new folder only if
 * that call printed True.
 */
using System;
using DORDARIO.DzIMAGE.DzImageViewer;

// Prints what AppSettings.Default resolves; given a folder, first writes it as the data folder.
class Program {
    static void Main(string[] args) {
        // Default is the same cached instance the tests use, so a DataDir read here is reused by
        // every folder property below.
        var settings = AppSettings.Default;
        // Zero or two or more arguments skip the write and just print what the config files
        // already hold.
        if (args.Length == 1) {
            Console.WriteLine("UpdateDataDirConfiguration: " + settings.UpdateDataDirConfiguration(args[0]));
        }
        Console.WriteLine("DataDir: " + settings.DataDir);
        Console.WriteLine("ImageFileDir: " + settings.ImageFileDir);
        Console.WriteLine("MultiImageFileDir: " + settings.MultiImageFileDir);
        Console.WriteLine("ThumbnailImageFileDir: " + settings.ThumbnailImageFileDir);
        Console.WriteLine("TemporaryDir: " + settings.TemporaryDir);
        Console.WriteLine("DBFileDir: " + settings.DBFileDir);
        Console.WriteLine("OperationLogDir: " + settings.OperationLogDir);
        Console.WriteLine("DebugLogDir: " + settings.DebugLogDir);
        Console.WriteLine("DBFileFullPath: " + settings.DBFileFullPath);
        Console.WriteLine("ProviderName: " + settings.ProviderName);
        Console.WriteLine("ConnectionString: " + settings.ConnectionString);
        // Locale is null when Locale.config is absent, so a marker is printed in its place.
        Console.WriteLine("Locale: " + (settings.Locale ?? "(absent)"));
        // No enabled services gives an empty list, which joins to an empty string.
        Console.WriteLine("ExternalServices: " + string.Join(", ", settings.ExternalServices));
        var regist = settings.PatientInfoFolderRegistConfig;
        // The whole object is null, not merely empty, when PatientInfoFolderRegist.config does not
        // exist.
        if (regist is null) {
            Console.WriteLine("PatientInfoFolderRegistConfig: (absent)");
        }
        else {
            Console.WriteLine("PatientInfoFolderRegistConfig.Folder: " + regist.Folder);
            Console.WriteLine("PatientInfoFolderRegistConfig.Interval: " + regist.Interval);
            Console.WriteLine("PatientInfoFolderRegistConfig.Format: " + regist.Format);
            Console.WriteLine("PatientInfoFolderRegistConfig.PreProc: " + regist.PreProc);
            Console.WriteLine("PatientInfoFolderRegistConfig.PostProc: " + regist.PostProc);
        }
        Console.WriteLine("ProductName: " + settings.ProductName);
        Console.WriteLine("EnableDebugLog: " + settings.EnableDebugLog);
        Console.WriteLine("IsAdministrator: " + settings.IsAdministrator);
    }
}
