/*
 * Restores the last opened package at desktop startup and then opens the main window. The package
 * zip's database is extracted to a side file, and its card images are extracted into the image
 * folder. Image paths in the cards table are rewritten to those local copies, and only then does
 * the side file replace the live database. Any restore failure is logged and startup continues.
 * Session setup, file associations and the main window follow, and a UI-thread handler appends
 * unhandled exceptions to a crash log and marks them handled.
 */
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using HeroscapeCardManager.Services;
using HeroscapeCardManager.ViewModels;
using HeroscapeCardManager.Views;

namespace HeroscapeCardManager;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // QuestPDF Community licence
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Restore the last opened package database so cards are immediately available.
            var (pkgName, pkgPath) = DatabaseService.LoadLastPackage();
            if (pkgName is not null && pkgPath is not null)
            {
                try
                {
                    using var zip = System.IO.Compression.ZipFile.OpenRead(pkgPath);

                    // Extract DB (beside the real one until the whole restore has worked)
                    string realDbPath = System.IO.Path.Combine(DatabaseService.GetDataFolder(), "heroscape.db");
                    string dbPath = realDbPath + ".restore";
                    var dbEntry = zip.GetEntry("heroscape.db");
                    dbEntry?.ExtractToFile(dbPath, overwrite: true);

                    // Extract card images
                    string imgFolder = DatabaseService.GetImageFolder();
                    System.IO.Directory.CreateDirectory(imgFolder);
                    foreach (var entry in zip.Entries)
                    {
                        // Only entries under the card_images/ prefix are images; the rest of the
                        // archive is ignored here.
                        if (!entry.FullName.StartsWith("card_images/")) continue;
                        string fileName = entry.Name;
                        // Directory entries have an empty Name, so they are skipped; Name also
                        // drops any subfolder, so nested images all land flat in imgFolder and a
                        // later same-named entry overwrites an earlier one.
                        if (fileName == "") continue;
                        entry.ExtractToFile(
                            System.IO.Path.Combine(imgFolder, fileName), overwrite: true);
                    }

                    // Patch DB image paths to point at local folder
                    using var conn = new Microsoft.Data.Sqlite.SqliteConnection(
                        $"Data Source={dbPath};Pooling=False;");
                    // Pooling is off so that Close really releases the file handle, which the
                    // later File.Move needs.
                    conn.Open();
                    // All rows are read into memory first so the reader is closed before the
                    // update commands run on the same connection.
                    var ids = new System.Collections.Generic.List<(long id, string path)>();
                    using (var cmd = new Microsoft.Data.Sqlite.SqliteCommand(
                        "SELECT id, image_path FROM cards WHERE image_path != ''", conn))
                    using (var rdr = cmd.ExecuteReader())
                        while (rdr.Read())
                            ids.Add((rdr.GetInt64(0), rdr.GetString(1)));

                    foreach (var (id, origPath) in ids)
                    {
                        // Only the file name survives, e.g. a stored path old/cards/hero.png
                        // becomes imgFolder combined with hero.png.
                        string local = System.IO.Path.Combine(imgFolder,
                            System.IO.Path.GetFileName(origPath));
                        using var upd = new Microsoft.Data.Sqlite.SqliteCommand(
                            "UPDATE cards SET image_path=$p WHERE id=$id", conn);
                        upd.Parameters.AddWithValue("$p", local);
                        upd.Parameters.AddWithValue("$id", id);
                        upd.ExecuteNonQuery();
                    }

                    conn.Close();
                    // The live database is replaced only after extraction and patching have
                    // succeeded, so a failure before this point leaves it intact.
                    System.IO.File.Move(dbPath, realDbPath, overwrite: true);
                    DatabaseService.ActivePackageName = pkgName;
                    // Drops any pooled connections so later connections open the newly moved-in
                    // file.
                    Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                }
                catch (System.Exception ex) { DebugLog.Log($"Restoring the last package failed: {ex.Message}"); }
            }
            // Runs whether or not the restore succeeded.
            DatabaseService.InitialiseSession();
            FileAssociations.RegisterWindowsAssociations();
            desktop.MainWindow = new MainView { DataContext = new MainViewModel() };
        }
        base.OnFrameworkInitializationCompleted();

        // Log unhandled UI exceptions so crashes are diagnosable
        Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (s, e) =>
        {
            try
            {
                // If this folder does not exist yet, the write throws and the catch silently
                // discards the crash entry.
                var logPath = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                    "HeroscapeCardManager", "crash.log");
                System.IO.File.AppendAllText(logPath,
                    $"[{System.DateTime.Now}] UI THREAD: {e.Exception}\n\n");
            }
            catch { }
            e.Handled = true;   // keep app alive so we can read the log
        };
    }
}
