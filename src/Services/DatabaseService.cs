using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using HeroscapeCardManager.Models;

namespace HeroscapeCardManager.Services
{
    /// <summary>
    /// All state is static and shared across the process. Every query goes through GetConnection,
    /// which also applies the schema migration.
    /// </summary>
    public static class DatabaseService
    {
        // ── ACTIVE PACKAGE DATABASE ─────────────────────
        /// <summary>Path to the active package database. Null = using own collection.</summary>
        public static string? ActiveDbPath     { get; set; }
        /// <summary>Display name of the active package.</summary>
        public static string? ActivePackageName { get; set; }
        /// <summary>
        /// This only checks that a path is set. GetDbPath also requires the file to exist, so a set
        /// but missing path reports external while queries use the session or real database.
        /// </summary>
        public static bool    IsExternalDatabase => ActiveDbPath != null;
        /// <summary>
        /// For example, ".../Pack/pack.db" shows as "Pack — pack.db".
        /// </summary>
        public static string  ActiveDatabaseName =>
            ActiveDbPath == null ? "My Collection"
            : Path.GetFileName(Path.GetDirectoryName(ActiveDbPath) ?? "") + " — " +
              Path.GetFileName(ActiveDbPath);

        // ── SESSION SYSTEM ──────────────────────────────
        public static string SessionDbPath { get; private set; } = "";
        /// <summary>
        /// RealDbPath and SessionDbPath are "" until InitialiseSession runs. Backup and commit
        /// methods return early in that state.
        /// </summary>
        public static string RealDbPath    { get; private set; } = "";
        public static int SessionAdditions { get; private set; } = 0;
        public static int SessionEdits     { get; private set; } = 0;
        public static int SessionDeletions { get; private set; } = 0;
        public static bool HasSessionChanges =>
            SessionAdditions > 0 || SessionEdits > 0 || SessionDeletions > 0;
        public static List<string> SessionChangeLog { get; } = new();

        /// <summary>Call on app startup — copies real DB to session.</summary>
        public static void InitialiseSession()
        {
            RealDbPath    = GetRealDbPath();
            SessionDbPath = Path.Combine(GetDataFolder(), "heroscape_session.db");

            // Clear any lingering WAL data before copying
            using (var conn = new SqliteConnection($"Data Source={RealDbPath};Pooling=False;"))
            {
                conn.Open();
                // The migration runs on the real database before the copy, so the session copy
                // starts with the current schema and backfilled columns.
                RunSchemaMigration(conn);
                // Flush WAL to main DB file before we copy it
                try { new SqliteCommand("PRAGMA wal_checkpoint(TRUNCATE);", conn)
                    .ExecuteNonQuery(); } catch { }
                conn.Close();
            }
            // Pooling=False on the connection above, plus clearing every pool and running
            // finalizers, releases file handles still held by earlier connections. Without this,
            // File.Copy below can fail on platforms that lock open files.
            SqliteConnection.ClearAllPools();
            GC.Collect();
            GC.WaitForPendingFinalizers();

            // Move the wishlist out of the database if that hasn't happened yet
            WishlistStore.MigrateFromDatabaseIfNeeded(RealDbPath);

            // The copy happens after the checkpoint and the wishlist migration, so whatever those
            // leave in the real file is carried into the session. Overwriting replaces a session
            // file left from an earlier run, and its uncommitted changes are lost.
            File.Copy(RealDbPath, SessionDbPath, overwrite: true);
            ResetSessionCounters();
        }

        /// <summary>Save session changes back to the real DB.</summary>
        public static void CommitSession()
        {
            if (SessionDbPath == "" || !File.Exists(SessionDbPath)) return;
            // Rotation happens before the overwrite, so backup_1 always holds the real database as
            // it was just before this commit.
            RotateBackups();
            File.Copy(SessionDbPath, RealDbPath, overwrite: true);
            Console.WriteLine($"[CommitSession] Committed to RealDb={RealDbPath}");
            // This only clears SessionDbPath. The counters and change log keep their values until
            // InitialiseSession runs again. Until then GetDbPath falls through to the real
            // database.
            CleanupSession();
        }

        /// <summary>Throw away session changes — keep original DB.</summary>
        public static void DiscardSession() => CleanupSession();

        private static void CleanupSession()
        {
            try { if (SessionDbPath != "" && File.Exists(SessionDbPath)) File.Delete(SessionDbPath); }
            catch { }
            SessionDbPath = "";
        }

        private static void ResetSessionCounters()
        {
            SessionAdditions = 0; SessionEdits = 0;
            SessionDeletions = 0; SessionChangeLog.Clear();
        }

        public static void LogChange(string action, string description)
        {
            // The action is matched ignoring case. Other action names are still logged but change
            // no counter.
            switch (action.ToLower())
            {
                case "add":    SessionAdditions++; break;
                case "edit":   SessionEdits++;     break;
                case "delete": SessionDeletions++; break;
            }
            // The timestamp is local time without a date.
            string timestamp = DateTime.Now.ToString("HH:mm:ss");
            SessionChangeLog.Add($"[{timestamp}] [{action.ToUpper()}] {description}");
        }

        // ── BACKUP SYSTEM (3 rotating slots) ────────────
        public static void RotateBackups()
        {
            if (RealDbPath == "" || !File.Exists(RealDbPath)) return;
            string? dir      = Path.GetDirectoryName(RealDbPath);
            string  baseName = Path.GetFileNameWithoutExtension(RealDbPath);

            string s3 = Path.Combine(dir!, $"{baseName}_backup_3.db");
            // Slot 3 is deleted first because File.Move throws when the destination exists. The
            // oldest copy is dropped to make room for the shift.
            if (File.Exists(s3)) File.Delete(s3);
            // The shift runs from the highest slot down, so no move ever lands on an occupied
            // slot. With all three present: backup_2 → backup_3, then backup_1 → backup_2, then
            // the live file → backup_1.
            for (int i = 2; i >= 1; i--)
            {
                string src  = Path.Combine(dir!, $"{baseName}_backup_{i}.db");
                string dest = Path.Combine(dir!, $"{baseName}_backup_{i + 1}.db");
                if (File.Exists(src)) File.Move(src, dest);
            }
            File.Copy(RealDbPath, Path.Combine(dir!, $"{baseName}_backup_1.db"), overwrite: true);
        }

        public static List<BackupInfo> GetAvailableBackups()
        {
            var backups = new List<BackupInfo>();
            // Before InitialiseSession there is no real path, so the list is empty.
            if (RealDbPath == "") return backups;
            string? dir      = Path.GetDirectoryName(RealDbPath);
            string  baseName = Path.GetFileNameWithoutExtension(RealDbPath);
            for (int i = 1; i <= 3; i++)
            {
                string path = Path.Combine(dir!, $"{baseName}_backup_{i}.db");
                if (File.Exists(path))
                {
                    var info = new FileInfo(path);
                    backups.Add(new BackupInfo
                    {
                        SlotNumber = i,
                        FilePath   = path,
                        CreatedAt  = info.LastWriteTime,
                        SizeKb     = (int)(info.Length / 1024),
                    });
                }
            }
            return backups;
        }

        /// <summary>
        /// The chosen backup is copied aside first because RotateBackups renames the slot files.
        /// For example, restoring backup_1 rotates that file to backup_2, and backup_1 is then
        /// overwritten with the current database. Reading backupPath after the rotation would
        /// restore the wrong data.
        /// </summary>
        public static void RestoreBackup(string backupPath)
        {
            // Stage the chosen backup first: rotating renames the backup slots
            string staged = Path.Combine(GetDataFolder(), "heroscape_restore.db");
            File.Copy(backupPath, staged, overwrite: true);
            RotateBackups();
            File.Copy(staged, RealDbPath, overwrite: true);
            try { File.Delete(staged); } catch { }
            // Rebuilds the session from the restored file. Any uncommitted session changes are
            // overwritten, because the session copy is replaced.
            InitialiseSession();
        }

        // ── LAST PACKAGE MEMORY ─────────────────────────
        private static string GetLastPackagePath() =>
            Path.Combine(GetDataFolder(), "last_package.txt");

        public static void SaveLastPackage(string packageName, string packageZipPath)
        {
            try
            {
                // The format is two lines: the name, then the zip path. A name containing a
                // newline would push the path onto the wrong line.
                File.WriteAllText(GetLastPackagePath(),
                    $"{packageName}\n{packageZipPath}");
            }
            catch { }
        }

        public static (string? name, string? path) LoadLastPackage()
        {
            try
            {
                var path = GetLastPackagePath();
                if (!File.Exists(path)) return (null, null);
                var lines = File.ReadAllLines(path);
                if (lines.Length < 2) return (null, null);
                // Only return if the zip still exists
                if (!File.Exists(lines[1])) return (null, null);
                return (lines[0], lines[1]);
            }
            catch { return (null, null); }
        }

        // ── PATHS ──────────────────────────────────────
        /// <summary>App data folder — always writable, works on Mac/Linux.</summary>
        public static string GetDataFolder()
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "HeroscapeCardManager");
            // The folder is created on first use, so callers can write into it straight away.
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            return folder;
        }

        public static string GetImageFolder()
        {
            // Always store images in AppData so they persist across updates
            // and are writable on Mac/Linux (Program Files is read-only on those platforms)
            string folder = Path.Combine(GetDataFolder(), "card_images");
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Resolve a stored image path to an absolute path.
        /// Handles paths stored on other operating systems (backslashes, different user directories)
        /// by extracting the filename and looking it up in the current image folder.
        /// </summary>
        public static string ResolveImagePath(string? stored)
        {
            if (string.IsNullOrWhiteSpace(stored)) return "";
            // A path that already exists is used as is. A null or blank path becomes "".
            if (File.Exists(stored)) return stored;
            // Extract just the filename — handles cross-platform and cross-user path differences
            string filename = Path.GetFileName(
                stored.Replace('\\', Path.DirectorySeparatorChar));
            // For example, a stored Windows path ending in card_images\Foo.png is reduced to
            // Foo.png and looked up in the local image folder. If that file is missing, the stored
            // string is returned unchanged.
            if (string.IsNullOrEmpty(filename)) return stored;
            string resolved = Path.Combine(GetImageFolder(), filename);
            return File.Exists(resolved) ? resolved : stored;
        }

        /// <summary>
        /// Copy (or, if it already lives there, rename) a card image into the image
        /// folder under the card's sanitised name. Returns the stored path, or the
        /// source path if anything fails.
        /// </summary>
        public static string ImportCardImage(string sourcePath, string cardName)
        {
            // Blank input returns "", not the source. Any later failure returns sourcePath via the
            // catch.
            if (string.IsNullOrWhiteSpace(sourcePath)) return "";
            try
            {
                string imageFolder = GetImageFolder();
                Directory.CreateDirectory(imageFolder);
                string fullImageFolder = Path.GetFullPath(imageFolder);

                string ext = Path.GetExtension(sourcePath);
                if (string.IsNullOrWhiteSpace(ext)) ext = ".png";

                string sanitised = SanitiseFileName(cardName);
                if (string.IsNullOrWhiteSpace(sanitised))
                    sanitised = $"card_{Guid.NewGuid().ToString("N")[..8]}";

                // A full path is used so the ordinal comparisons with fullSource below compare
                // normalised forms.
                string destPath = Path.GetFullPath(Path.Combine(imageFolder, sanitised + ext));

                // Source no longer exists: look for a file of that name in our folder
                // rather than attempting a move.
                if (!File.Exists(sourcePath))
                {
                    // A missing source is matched by bare file name inside the image folder. If
                    // nothing matches, the original string is returned unchanged.
                    string candidate = Path.Combine(imageFolder,
                        Path.GetFileName(sourcePath.Replace('\\', Path.DirectorySeparatorChar)));
                    return File.Exists(candidate) ? candidate : sourcePath;
                }

                string fullSource = Path.GetFullPath(sourcePath);

                // Already exactly the destination file
                if (string.Equals(fullSource, destPath, StringComparison.Ordinal))
                    return destPath;

                // Source already lives in our image folder (user is editing a card and
                // the name changed, so the old image is being renamed to match)
                if (fullSource.StartsWith(
                        fullImageFolder + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase))
                {
                    // If the destination name is already taken by some OTHER file — e.g.
                    // two card names that differ only in stripped characters and so
                    // sanitise to the same name — moving the source onto it would
                    // overwrite that file and destroy whichever card owned it. Only the
                    // case-differing spelling of OUR OWN source file counts as "the same file".
                    if (!string.Equals(fullSource, destPath, StringComparison.OrdinalIgnoreCase)
                        && File.Exists(destPath))
                    {
                        // For example, with Foo.png taken by another card, the image becomes
                        // Foo_2.png, and the returned path records that name.
                        destPath = NextFreeName(imageFolder, sanitised, ext);
                    }

                    // The move goes through MoveFileCaseAware because a rename that only changes
                    // letter case fails with a plain File.Move on a case-insensitive filesystem.
                    MoveFileCaseAware(fullSource, destPath);
                    return destPath;
                }

                // The source is outside the image folder, so it is copied, not moved. Overwriting
                // replaces any image already stored under this name; FindImageNameClash is where
                // that is warned about.
                File.Copy(fullSource, destPath, overwrite: true);
                return destPath;
            }
            catch { return sourcePath; }
        }

        /// <summary>
        /// Move a file, handling case-only renames (which File.Move refuses on a
        /// case-insensitive filesystem) via a temporary name, and falling back to
        /// copy-and-delete on an IO error.
        /// </summary>
        private static void MoveFileCaseAware(string src, string dest)
        {
            if (string.Equals(src, dest, StringComparison.Ordinal)) return;

            try
            {
                // A case-only rename goes through a temporary name because the filesystem may
                // treat src and dest as the same file.
                if (string.Equals(src, dest, StringComparison.OrdinalIgnoreCase))
                {
                    string temp = dest + ".tmprename";
                    File.Move(src, temp);
                    File.Move(temp, dest);
                }
                else
                {
                    File.Move(src, dest);
                }
            }
            catch (IOException)
            {
                // overwrite: false means an existing dest makes this throw. The exception
                // propagates to the caller. A failed delete leaves the source in place alongside
                // the copy.
                File.Copy(src, dest, overwrite: false);
                try { File.Delete(src); } catch { }
            }
        }

        /// <summary>
        /// Return a destination path in <paramref name="folder"/> for
        /// <paramref name="baseName"/> that does not already exist, appending an
        /// incrementing "_2", "_3", ... suffix until a free slot is found.
        /// </summary>
        private static string NextFreeName(string folder, string baseName, string ext)
        {
            // The suffix starts at 2 and the loop runs until a free name is found. For example:
            // Foo_2.png, then Foo_3.png, and so on.
            int n = 2;
            string path;
            do
            {
                path = Path.Combine(folder, $"{baseName}_{n}{ext}");
                n++;
            } while (File.Exists(path));
            return Path.GetFullPath(path);
        }

        /// <summary>
        /// Return the name of another card with an image whose name sanitises to
        /// exactly the same file name as <paramref name="cardName"/> would. Two
        /// different names can sanitise alike, so attaching such an image would
        /// silently clobber the other card's picture. That's what the warning is for.
        /// </summary>
        public static string? FindImageNameClash(string cardName, int excludeId)
        {
            string sanitised = SanitiseFileName(cardName);
            if (string.IsNullOrWhiteSpace(sanitised)) return null;

            try
            {
                using var conn = GetConnection();
                var cmd = new SqliteCommand(
                    "SELECT name FROM cards WHERE id != $ex AND image_path IS NOT NULL AND image_path != ''", conn);
                cmd.Parameters.AddWithValue("$ex", excludeId);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    string other = r["name"]?.ToString() ?? "";
                    // The comparison ignores case because the image folder may be on a
                    // case-insensitive filesystem, where Foo.png and foo.png are one file.
                    if (string.Equals(SanitiseFileName(other), sanitised,
                            StringComparison.OrdinalIgnoreCase))
                        return other;
                }
            }
            catch { }
            // Null means no clash was found, and also that the query failed.
            return null;
        }

        /// <summary>
        /// The file name <see cref="ImportCardImage"/> would store this card's image
        /// under, ignoring collisions. Used purely for the warning message.
        /// </summary>
        public static string PredictImageFileName(string cardName, string sourcePath)
        {
            string ext = Path.GetExtension(sourcePath ?? "");
            if (string.IsNullOrWhiteSpace(ext)) ext = ".png";
            string sanitised = SanitiseFileName(cardName);
            // ImportCardImage adds a random suffix in this case. The warning shows just "card".
            if (string.IsNullOrWhiteSpace(sanitised)) sanitised = "card";
            return sanitised + ext;
        }

        /// <summary>
        /// True if some card other than <paramref name="excludeId"/> already has this
        /// name (case-insensitive). The database enforces this with a UNIQUE index
        /// (<c>idx_cards_name_nocase</c>), so saving a duplicate would otherwise fail
        /// with a confusing raw error instead of a clear message.
        /// </summary>
        public static bool CardNameExists(string cardName, int excludeId)
        {
            // On error this reports false, so the save goes ahead and the index itself rejects a
            // duplicate.
            if (string.IsNullOrWhiteSpace(cardName)) return false;
            try
            {
                using var conn = GetConnection();
                var cmd = new SqliteCommand(
                    "SELECT COUNT(*) FROM cards WHERE id != $ex AND name = $n COLLATE NOCASE", conn);
                cmd.Parameters.AddWithValue("$ex", excludeId);
                cmd.Parameters.AddWithValue("$n", cardName);
                // COLLATE NOCASE folds only ASCII letters, matching the idx_cards_name_nocase
                // index.
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
            catch { return false; }
        }

        private static string SanitiseFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            // Spaces become underscores before stripping. For example, "Foo's Bar, Jr" becomes
            // "Foos_Bar_Jr".
            string s = name.Trim().Replace(' ', '_');
            // The invalid-character set depends on the platform, so one name can sanitise
            // differently on different systems.
            foreach (char c in Path.GetInvalidFileNameChars())
                s = s.Replace(c.ToString(), "");
            // Also strip chars valid on Unix but bad as filenames
            s = s.Replace("'", "").Replace(",", "")
                 .Replace("(", "").Replace(")", "");
            return s;
        }

        public static string GetArmiesFolder()
        {
            string folder = Path.Combine(GetDataFolder(), "armies");
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Returns the folder where the executable is sitting — used to find shipped
        /// assets. Do NOT use this for the database; see GetRealDbPath().
        /// </summary>
        public static string GetAppDirectory()
        {
            // Fall back to AppContext.BaseDirectory when the assembly location has no directory.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                   ?? AppContext.BaseDirectory;
        }

        public static string GetRealDbPath()
        {
            // ALWAYS use AppData — never the install folder.
            // The install folder may be read-only, or get wiped by an installer update,
            // and the database must be persistent and fully writable regardless of
            // where the app binary lives.
            string appDbPath = Path.Combine(GetDataFolder(), "heroscape.db");

            // If a database lives next to the executable, bring it across to AppData
            // when the AppData copy is absent, or small and smaller than it.
            string exeDir = GetAppDirectory();
            string exeDb  = Path.Combine(exeDir, "heroscape.db");
            if (File.Exists(exeDb))
            {
                bool appExists = File.Exists(appDbPath);
                long appSize   = appExists ? new FileInfo(appDbPath).Length : 0;
                long exeSize   = new FileInfo(exeDb).Length;
                // The install copy replaces the AppData copy only when AppData has none, or when
                // the AppData copy is under 10 KB (10240 bytes) and smaller. For example, AppData
                // at 8 KB with the install copy at 500 KB is replaced. AppData at 12 KB is never
                // replaced.
                if (!appExists || (appSize < 10 * 1024 && exeSize > appSize))
                    File.Copy(exeDb, appDbPath, overwrite: true);
            }
            else if (!File.Exists(appDbPath))
            {
                // Genuinely fresh install — create the schema with an empty DB.
                using var c = new SqliteConnection($"Data Source={appDbPath};");
                // Opening a missing file creates it, and the migration then builds the empty
                // schema.
                c.Open();
                RunSchemaMigration(c);
            }

            // Sync the shipped card images into AppData so artwork for cards
            // introduced in this release still appears even for existing users.
            string exeImages = Path.Combine(exeDir, "card_images");
            string appImages = GetImageFolder();
            if (Directory.Exists(exeImages))
            {
                foreach (string f in Directory.GetFiles(exeImages))
                {
                    string dest = Path.Combine(appImages, Path.GetFileName(f));
                    // Files already in AppData are never overwritten, so images the user replaced
                    // under the same name are kept.
                    if (!File.Exists(dest)) File.Copy(f, dest);
                }
            }

            // Point stored image paths at the AppData image folder
            FixImagePaths(appDbPath);

            return appDbPath;
        }

        /// <summary>
        /// Rewrite cards.image_path values that are placeholders or point outside the
        /// AppData card_images folder so they refer to the same file name inside it.
        /// Safe to run on every startup — it only touches rows that need fixing.
        /// </summary>
        public static void FixImagePaths(string dbPath)
        {
            // Any failure is swallowed, so rows already updated stay updated and the rest are left
            // as they were.
            try
            {
                using var conn = new SqliteConnection($"Data Source={dbPath};");
                conn.Open();
                string imageFolder = GetImageFolder();

                // Fix placeholder paths
                var checkCmd = new SqliteCommand(
                    "SELECT COUNT(*) FROM cards WHERE image_path LIKE 'APPDATA_PLACEHOLDER%'", conn);
                int placeholderCount = Convert.ToInt32(checkCmd.ExecuteScalar());
                if (placeholderCount > 0)
                {
                    using var rdr = new SqliteCommand(
                        "SELECT id, image_path FROM cards WHERE image_path LIKE 'APPDATA_PLACEHOLDER%'",
                        conn).ExecuteReader();
                    // Updates are collected first and run only after the reader is closed, so the
                    // same table is not modified while it is still being read.
                    var updates = new System.Collections.Generic.List<(int id, string path)>();
                    while (rdr.Read())
                    {
                        string oldPath  = rdr["image_path"].ToString()!;
                        // Backslashes are turned into '/' before taking the file name, so paths
                        // written on Windows also reduce to the bare name on other platforms.
                        string filename = Path.GetFileName(oldPath.Replace('\\', '/'));
                        updates.Add((Convert.ToInt32(rdr["id"]),
                            Path.Combine(imageFolder, filename)));
                    }
                    rdr.Close();
                    foreach (var (cardId, newPath) in updates)
                    { var upd = new SqliteCommand("UPDATE cards SET image_path=$p WHERE id=$id", conn);
                      upd.Parameters.AddWithValue("$p", newPath); upd.Parameters.AddWithValue("$id", cardId); upd.ExecuteNonQuery(); }
                }

                // Fix any absolute paths pointing outside our controlled folder
                var outsideCmd = new SqliteCommand(
                    "SELECT COUNT(*) FROM cards WHERE image_path != '' AND image_path NOT LIKE $folder", conn);
                // This is a prefix match: the folder path followed by any suffix. Rows with NULL
                // image_path are skipped by both queries, since NULL != '' is not true.
                // Placeholder rows fixed above already start with the folder, so this pass does
                // not touch them again.
                outsideCmd.Parameters.AddWithValue("$folder", imageFolder + "%");
                int outsideCount = Convert.ToInt32(outsideCmd.ExecuteScalar());
                if (outsideCount > 0)
                {
                    var outsideSelect = new SqliteCommand(
                        "SELECT id, image_path FROM cards WHERE image_path != '' AND image_path NOT LIKE $folder",
                        conn);
                    outsideSelect.Parameters.AddWithValue("$folder", imageFolder + "%");
                    using var r2 = outsideSelect.ExecuteReader();
                    var outsideUpdates = new System.Collections.Generic.List<(int id, string path)>();
                    while (r2.Read())
                    {
                        string oldPath = r2["image_path"].ToString()!;
                        // Extract just the filename to look in our controlled folder
                        string filename = Path.GetFileName(oldPath.Replace('\\', '/'));
                        // The row is rewritten even if no file by that name exists in the image
                        // folder.
                        string newPath  = Path.Combine(imageFolder, filename);
                        outsideUpdates.Add((Convert.ToInt32(r2["id"]), newPath));
                    }
                    r2.Close();
                    foreach (var (cardId, newPath) in outsideUpdates)
                    {
                        var upd = new SqliteCommand("UPDATE cards SET image_path=$p WHERE id=$id", conn);
                        upd.Parameters.AddWithValue("$p", newPath);
                        upd.Parameters.AddWithValue("$id", cardId);
                        upd.ExecuteNonQuery();
                    }
                }
            }
            catch { /* Never let a startup fix crash the app */ }
        }

        /// <summary>The path every query reads/writes — the active package database,
        /// else the session copy if one is active, otherwise the real AppData database.</summary>
        public static string GetDbPath()
        {
            // An opened package database takes priority over everything else
            if (ActiveDbPath != null && File.Exists(ActiveDbPath))
                return ActiveDbPath;
            // When no session file exists, this calls GetRealDbPath every time. That also repeats
            // the exe-database check, the image sync and FixImagePaths.
            return (SessionDbPath != "" && File.Exists(SessionDbPath))
                ? SessionDbPath : GetRealDbPath();
        }

        public static SqliteConnection GetConnection()
        {
            // Pooling=False: every open/close cycle releases the DB file cleanly so
            // InitialiseSession's File.Copy never hits a lock.
            var conn = new SqliteConnection($"Data Source={GetDbPath()};Pooling=False;");
            conn.Open();
            // The migration runs on every connection opened here. That covers package databases
            // and the session copy, whichever GetDbPath picks.
            RunSchemaMigration(conn);
            return conn;
        }

        public static void RunSchemaMigration(SqliteConnection conn)
        {
            // CREATE IF NOT EXISTS leaves existing tables untouched. Columns added later are
            // handled by the list below.
            string[] schemaSetupSql = { @"
            CREATE TABLE IF NOT EXISTS cards (
                id          INTEGER PRIMARY KEY AUTOINCREMENT,
                name        TEXT    UNIQUE NOT NULL,
                allegiance  TEXT    DEFAULT '',
                cost        INTEGER DEFAULT 0,
                set_name    TEXT    DEFAULT '',
                life        INTEGER DEFAULT 0,
                move        INTEGER DEFAULT 0,
                range       INTEGER DEFAULT 0,
                attack      INTEGER DEFAULT 0,
                defence     INTEGER DEFAULT 0,
                type        TEXT    DEFAULT '',
                class       TEXT    DEFAULT '',
                species     TEXT    DEFAULT '',
                personality TEXT    DEFAULT '',
                size        TEXT    DEFAULT '',
                image_path  TEXT    DEFAULT '',
                owned       INTEGER DEFAULT 0,
                quantity    INTEGER DEFAULT 0,
                custom      INTEGER DEFAULT 0
            )", @"
            CREATE TABLE IF NOT EXISTS abilities (
                id          INTEGER PRIMARY KEY AUTOINCREMENT,
                card_id     INTEGER NOT NULL REFERENCES cards(id),
                order_num   INTEGER DEFAULT 0,
                name        TEXT    DEFAULT '',
                description TEXT    DEFAULT ''
            )", @"
            CREATE TABLE IF NOT EXISTS bonding (
                id          INTEGER PRIMARY KEY AUTOINCREMENT,
                card_id_a   INTEGER NOT NULL,
                card_id_b   INTEGER NOT NULL,
                UNIQUE(card_id_a, card_id_b)
            )", @"
            CREATE TABLE IF NOT EXISTS armies (
                id           INTEGER  PRIMARY KEY AUTOINCREMENT,
                name         TEXT     NOT NULL,
                points_limit INTEGER  DEFAULT 500,
                points_total INTEGER  DEFAULT 0,
                updated_at   DATETIME DEFAULT CURRENT_TIMESTAMP
            )", @"
            CREATE TABLE IF NOT EXISTS army_cards (
                id       INTEGER PRIMARY KEY AUTOINCREMENT,
                army_id  INTEGER NOT NULL REFERENCES armies(id),
                card_id  INTEGER NOT NULL REFERENCES cards(id),
                cost     INTEGER DEFAULT 0
            )", @"
            CREATE TABLE IF NOT EXISTS set_metadata (
                set_name     TEXT PRIMARY KEY,
                sort_order   REAL    DEFAULT 999,
                label        TEXT    DEFAULT '',
                release_date TEXT    DEFAULT '',
                wave_number  TEXT    DEFAULT ''
            )", @"
            CREATE TABLE IF NOT EXISTS deletions (
                uuid       TEXT PRIMARY KEY,
                name       TEXT DEFAULT '',
                deleted_at TEXT DEFAULT ''
            )" };
            // Each CREATE has its own try, so a failure on one table does not prevent the others
            // from being created.
            foreach (string sql in schemaSetupSql)
                try { new SqliteCommand(sql, conn).ExecuteNonQuery(); } catch { }

            // Cumulative migrations — one tuple per column added over time, so a
            // database created by any earlier version gets brought up to date on
            // startup.
            var addedColumns = new[]
            {
                ("cards", "quantity",    "INTEGER DEFAULT 0"),
                ("cards", "owned",       "INTEGER DEFAULT 0"),
                ("cards", "image_path",  "TEXT DEFAULT ''"),
                ("cards", "personality", "TEXT DEFAULT ''"),
                ("cards", "size",        "TEXT DEFAULT ''"),
                ("cards", "custom",      "INTEGER DEFAULT 0"),
                ("cards", "publisher",   "INTEGER DEFAULT 0"),
                ("cards", "wishlist",        "INTEGER DEFAULT 0"),
                ("cards", "wishlist_qty",    "INTEGER DEFAULT 0"),
                // Number of figures on one card; defaults to 1.
                ("cards", "figures_per_card", "INTEGER DEFAULT 1"),
                // Renegade point value; may be empty.
                ("cards", "renegade_points",  "INTEGER"),
                // Per-record sync metadata:
                ("cards", "uuid",        "TEXT DEFAULT ''"),
                ("cards", "updated_at",  "TEXT DEFAULT ''"),
                ("armies", "updated_at", "DATETIME DEFAULT CURRENT_TIMESTAMP"),
            };
            foreach (var (tbl, col, spec) in addedColumns)
                try
                {
                    // The table and column names are interpolated. They only ever come from the
                    // fixed array above.
                    var chk = new SqliteCommand(
                        $"SELECT COUNT(*) FROM pragma_table_info('{tbl}') WHERE name='{col}'", conn);
                    if (Convert.ToInt32(chk.ExecuteScalar()) == 0)
                        new SqliteCommand(
                            $"ALTER TABLE {tbl} ADD COLUMN {col} {spec}", conn).ExecuteNonQuery();
                }
                catch { }

            // Seeding runs before BackfillPublisher because the publisher bands are read from
            // set_metadata.sort_order.
            SeedSetMetadata(conn);

            BackfillPublisher(conn);
            // Both backfills run after the column loop because they write publisher, uuid and
            // updated_at. The uuid unique index is created after the uuid backfill. Its WHERE uuid
            // != '' clause keeps rows that still have an empty uuid from colliding with each
            // other.
            BackfillSyncColumns(conn);

            // Unique index on uuid — prevents duplicate cards from sync replaying an insert
            try { new SqliteCommand(
                "CREATE UNIQUE INDEX IF NOT EXISTS idx_cards_uuid ON cards(uuid) WHERE uuid != ''",
                conn).ExecuteNonQuery(); } catch { }

            // Case-insensitive uniqueness of card names (see CardNameExists).
            try { new SqliteCommand(
                "CREATE UNIQUE INDEX IF NOT EXISTS idx_cards_name_nocase ON cards(name COLLATE NOCASE)",
                conn).ExecuteNonQuery(); }
            catch (SqliteException) { /* names differing only in case already exist in this DB;
                                         the app-level duplicate-name check in CardNameExists
                                         still applies. */ }
        }

        /// <summary>
        /// Data backfill: classify the cards already in the database by their set's
        /// sort-order band. This runs every startup but only touches rows still
        /// marked 'Unknown' (publisher = 0).
        /// </summary>
        private static void BackfillPublisher(SqliteConnection conn)
        {
            try
            {
                // Sets with sort_order in [20, 900) get publisher 2. For example, "Age of
                // Annihilation" at 20.0 becomes 2. The two updates cover disjoint bands, so their
                // order does not matter.
                new SqliteCommand(@"
                UPDATE cards SET publisher = 2
                WHERE publisher = 0
                  AND set_name IN (
                      SELECT set_name FROM set_metadata
                      WHERE sort_order >= 20 AND sort_order < 900
                  )", conn).ExecuteNonQuery();

                // Sets below 20 get publisher 1. For example, "Rise of the Valkyrie" at 0.0
                // becomes 1. Sets at 900 or above, including the column default of 999, and cards
                // whose set_name is absent from set_metadata all stay at 0.
                new SqliteCommand(@"
                UPDATE cards SET publisher = 1
                WHERE publisher = 0
                  AND set_name IN (
                      SELECT set_name FROM set_metadata
                      WHERE sort_order < 20
                  )", conn).ExecuteNonQuery();
            }
            catch { }
        }

        public static void SeedSetMetadata(SqliteConnection conn)
        {
            // Fractional orders slot sets between waves. For example, 2.5 sorts between Wave 2
            // (2.0) and Wave 3 (3.0), and "Promotional 2007" at 1.5 sorts between Waves 1 and 2.
            // Two spellings share 7.1, so either name in cards finds its row.
            var defaults = new[]
            {
                ("Rise of the Valkyrie",    0.0,  "Master Set"),
                ("Malliddon's Prophecy",    1.0,  "Wave 1"),
                ("Utgar's Rage",            2.0,  "Wave 2"),
                ("Orm's Return",            2.5,  "Wave 2.5"),
                ("The Road to the Forgotten Forest", 2.6, "Wave 2.5"),
                ("Volcarren Wasteland",     2.7,  "Wave 2.5"),
                ("Jandar's Oath",           3.0,  "Wave 3"),
                ("Zanafor's Discovery",     4.0,  "Wave 4"),
                ("Raknar's Vision",         4.5,  "Wave 4.5"),
                ("Thaelenk Tundra",         4.6,  "Wave 4.5"),
                ("Thora's Vengeance",       5.0,  "Wave 5"),
                ("Fortress of the Archkyrie", 5.1, "Wave 5"),
                ("Crest of the Valkyrie",   5.5,  "Wave 5.5"),
                ("Dawn of Darkness",        6.0,  "Wave 6"),
                ("Fields of Valor",         7.0,  "Wave 7"),
                ("Marvel: The Conflict Begins", 7.1, "Marvel Master Set"),
                ("The Conflict Begins",          7.1, "Marvel Master Set"),
                ("Swarm of the Marro",      7.2,  "Master Set"),
                ("Defenders of Kinsland",   8.0,  "Wave 8"),
                ("Aquilla's Alliance",      8.1,  "Large Expansion"),
                ("Ticalla Jungle",          8.2,  "Large Expansion"),
                ("Blackmoon's Siege",       9.0,  "Wave 9"),
                ("Valkrill's Gambit",       10.0, "Wave 10"),
                ("Battle for the Underdark", 10.5, "D&D Master Set"),
                ("Champions of the Forgotten Realms", 11.0, "Wave D1"),
                ("Warriors of Eberron",     12.0, "Wave D2"),
                ("Moltenclaw's Invasion",   13.0, "Wave D3"),
                ("Age of Annihilation",     20.0, "Master Set (2024)"),
                ("Battle for the Wellspring", 20.1, "Battle Box (2024)"),
                ("The Grove at Laur's End",  20.2, "Terrain (2024)"),
                ("Revna's Rebuke",          21.0, "2024"),
                ("Rising Tide",             22.0, "2025"),
                ("Boiling Tension",         22.1, "Age of Annihilation"),
                ("Embers of War",           22.2, "Age of Annihilation"),
                ("Gathering Storm",         22.3, "Age of Annihilation"),
                ("Thormun's Thunder",       22.4, "Age of Annihilation"),
                ("GI Joe",                  23.0, "G.I. Joe (2024)"),
                ("Promotional 2007",        1.5,  "Promotional"),
                ("Promotional 2008",        2.8,  "Promotional"),
                ("Promotional 2024",        20.5, "Promotional"),
                ("Promotional 2025",        22.5, "Promotional"),
                ("Promotional 2026",        22.6, "Promotional"),
            };
            // INSERT OR IGNORE never overwrites an existing row. Sort orders or labels edited
            // through AddSetMetadata survive every startup, and only names missing from the table
            // are added.
            foreach (var (name, order, label) in defaults)
                try
                {
                    var cmd = new SqliteCommand(
                        "INSERT OR IGNORE INTO set_metadata (set_name, sort_order, label) VALUES ($n,$s,$l)", conn);
                    cmd.Parameters.AddWithValue("$n", name);
                    cmd.Parameters.AddWithValue("$s", order);
                    cmd.Parameters.AddWithValue("$l", label);
                    cmd.ExecuteNonQuery();
                }
                catch { }
        }

        /// <summary>
        /// Look up the image path for each card name in one round trip, reading from
        /// the active source database (whichever GetDbPath() resolves to). Matching is
        /// case-insensitive. Names with no stored image path are simply absent from the
        /// returned dictionary. Returns an empty dictionary rather than throwing on failure.
        /// </summary>
        public static Dictionary<string, string> GetImagePathsForNames(IEnumerable<string> names)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The input is enumerated once into a list, so the parameter names and values line up
            // by index.
            List<string> nameList = names.ToList();
            // With no names, the query is skipped, which avoids an empty IN () list.
            if (nameList.Count == 0) return result;

            try
            {
                using var conn = GetConnection();

                // One "$nK"-style parameter per name keeps this a single
                // query instead of one roundtrip per card.
                List<string> paramNames = nameList
                    .Select((_, i) => $"$n{i}")
                    .ToList();

                using var cmd = new SqliteCommand(
                    "SELECT name, image_path FROM cards WHERE name COLLATE NOCASE IN (" +
                    string.Join(",", paramNames) + ")", conn);

                for (int i = 0; i < nameList.Count; i++)
                    cmd.Parameters.AddWithValue(paramNames[i], nameList[i]);

                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    string cardName = r["name"]?.ToString() ?? "";
                    string imgPath  = r["image_path"]?.ToString() ?? "";
                    // Rows with an empty name or image path are left out. Keys use the database's
                    // spelling, but the case-insensitive comparer lets callers look them up with
                    // their own spelling. Paths are returned as stored, without ResolveImagePath.
                    if (cardName.Length > 0 && imgPath.Length > 0)
                        result[cardName] = imgPath;
                }
            }
            catch { }
            return result;
        }

        public static List<CardData> GetAllCards()
        {
            var cards = new List<CardData>();
            try
            {
                using var conn = GetConnection();
                var cmd = new SqliteCommand("SELECT * FROM cards ORDER BY name ASC", conn);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // NULL numbers read as 0, except figures_per_card, which reads as 1, and
                    // renegade_points, which stays null. Flags count as set only when the value is
                    // exactly 1.
                    cards.Add(new CardData
                    {
                        Id = Convert.ToInt32(r["id"]),
                        Name = r["name"].ToString()!,
                        Allegiance = r["allegiance"]?.ToString() ?? "",
                        Cost = r["cost"] is DBNull ? 0 : Convert.ToInt32(r["cost"]),
                        SetName = r["set_name"]?.ToString() ?? "",
                        Life = r["life"] is DBNull ? 0 : Convert.ToInt32(r["life"]),
                        Move = r["move"] is DBNull ? 0 : Convert.ToInt32(r["move"]),
                        Range = r["range"] is DBNull ? 0 : Convert.ToInt32(r["range"]),
                        Attack = r["attack"] is DBNull ? 0 : Convert.ToInt32(r["attack"]),
                        Defence = r["defence"] is DBNull ? 0 : Convert.ToInt32(r["defence"]),
                        UnitType = r["type"]?.ToString() ?? "",
                        CardClass = r["class"]?.ToString() ?? "",
                        Species = r["species"]?.ToString() ?? "",
                        Personality = r["personality"]?.ToString() ?? "",
                        Size = r["size"]?.ToString() ?? "",
                        ImagePath = ResolveImagePath(r["image_path"]?.ToString()),
                        Owned = !(r["owned"] is DBNull) && Convert.ToInt32(r["owned"]) == 1,
                        Quantity = r["quantity"] is DBNull ? 0 : Convert.ToInt32(r["quantity"]),
                        IsCustom = !(r["custom"] is DBNull) && Convert.ToInt32(r["custom"]) == 1,
                        Publisher = r["publisher"] is DBNull ? 0 : Convert.ToInt32(r["publisher"]),
                        IsWishlist = !(r["wishlist"] is DBNull) && Convert.ToInt32(r["wishlist"]) == 1,
                        WishlistQty = r["wishlist_qty"] is DBNull ? 0 : Convert.ToInt32(r["wishlist_qty"]),
                        FiguresPerCard = r["figures_per_card"] is DBNull ? 1 : Convert.ToInt32(r["figures_per_card"]),
                        RenegadePoints = r["renegade_points"] is DBNull ? null : Convert.ToInt32(r["renegade_points"]),
                    });
                }

                // Load abilities
                var abCmd = new SqliteCommand("SELECT card_id, name, description FROM abilities ORDER BY card_id, order_num ASC", conn);
                // Abilities come ordered by card_id then order_num, so each card's list is built
                // in display order.
                var abilities = new Dictionary<int, List<AbilityData>>();
                using var abR = abCmd.ExecuteReader();
                while (abR.Read())
                {
                    int cid = Convert.ToInt32(abR["card_id"]);
                    if (!abilities.ContainsKey(cid)) abilities[cid] = new List<AbilityData>();
                    abilities[cid].Add(new AbilityData
                    {
                        Name = abR["name"]?.ToString() ?? "",
                        Description = abR["description"]?.ToString() ?? ""
                    });
                }

                // Load bonding, keyed by card id on both sides
                string bondSql = @"SELECT ca.id AS id_a, cb.id AS id_b,
                                          ca.name AS name_a, cb.name AS name_b
                                   FROM bonding b
                                   JOIN cards ca ON b.card_id_a = ca.id
                                   JOIN cards cb ON b.card_id_b = cb.id";
                var bondCmd = new SqliteCommand(bondSql, conn);
                var bonds = new Dictionary<int, List<string>>();
                using var bondR = bondCmd.ExecuteReader();
                while (bondR.Read())
                {
                    int idA  = Convert.ToInt32(bondR["id_a"]);
                    int idB  = Convert.ToInt32(bondR["id_b"]);
                    string nameA = bondR["name_a"].ToString()!;
                    string nameB = bondR["name_b"].ToString()!;
                    // A bond row gives each side the other's name. Contains checks stop a repeated
                    // pair from listing a name twice.
                    if (!bonds.ContainsKey(idA)) bonds[idA] = new List<string>();
                    if (!bonds.ContainsKey(idB)) bonds[idB] = new List<string>();
                    // Each card lists the other card's name
                    if (!bonds[idA].Contains(nameB)) bonds[idA].Add(nameB);
                    if (!bonds[idB].Contains(nameA)) bonds[idB].Add(nameA);
                }

                // Attach to cards
                foreach (var card in cards)
                {
                    if (abilities.TryGetValue(card.Id, out var abs)) card.Abilities = abs;
                    if (bonds.TryGetValue(card.Id,     out var bnd)) card.Bonded    = bnd;
                }
            }
            catch { }
            // If anything throws part way through, the cards read so far are returned, possibly
            // without abilities or bonds.
            return cards;
        }

        public static bool SetMetadataExists(string setName)
        {
            if (string.IsNullOrWhiteSpace(setName)) return true; // empty = no set, ok
            try
            {
                using var conn = GetConnection();
                var cmd = new Microsoft.Data.Sqlite.SqliteCommand(
                    "SELECT COUNT(*) FROM set_metadata WHERE set_name=$n COLLATE NOCASE", conn);
                // The name is trimmed and compared ignoring case. A blank name, or a lookup error,
                // counts as existing so saving is never blocked.
                cmd.Parameters.AddWithValue("$n", setName.Trim());
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
            catch { return true; } // fail safe — don't block saving on DB error
        }

        public static List<(string name, double order)> GetAllSetMetadata()
        {
            var results = new List<(string, double)>();
            try
            {
                using var conn = GetConnection();
                var cmd = new Microsoft.Data.Sqlite.SqliteCommand(
                    "SELECT set_name, sort_order FROM set_metadata ORDER BY sort_order ASC", conn);
                // GetString and GetDouble throw on NULL. An exception ends the loop, keeping the
                // rows read so far.
                using var r = cmd.ExecuteReader();
                while (r.Read()) results.Add((r.GetString(0), r.GetDouble(1)));
            }
            catch { }
            return results;
        }

        /// <summary>Insert or update a set's sort order and label.</summary>
        public static void AddSetMetadata(string setName, double sortOrder,
                                           string label, string releaseDate, string waveNumber)
        {
            try
            {
                using var conn = GetConnection();
                // INSERT OR REPLACE swaps the whole row, so release_date and wave_number are reset
                // to whatever is passed in. Null values become "".
                var cmd = new Microsoft.Data.Sqlite.SqliteCommand(
                    "INSERT OR REPLACE INTO set_metadata (set_name, sort_order, label, release_date, wave_number) VALUES ($n,$s,$l,$rd,$wn)", conn);
                cmd.Parameters.AddWithValue("$n",  setName.Trim());
                cmd.Parameters.AddWithValue("$s",  sortOrder);
                cmd.Parameters.AddWithValue("$l",  label ?? "");
                cmd.Parameters.AddWithValue("$rd", releaseDate ?? "");
                cmd.Parameters.AddWithValue("$wn", waveNumber ?? "");
                cmd.ExecuteNonQuery();
            }
            catch { }
        }

        public static List<string> GetDistinctValues(string column)
        {
            // "All" is always the first entry. An unknown or rejected column yields only "All".
            // NULL values are excluded by != ''.
            var values = new List<string> { "All" };
            // Only plain column names may be placed into the query
            if (string.IsNullOrEmpty(column) ||
                !Regex.IsMatch(column, "^[A-Za-z_][A-Za-z0-9_]*$"))
                return values;
            try
            {
                using var conn = GetConnection();
                var cmd = new SqliteCommand($"SELECT DISTINCT {column} FROM cards WHERE {column} != '' ORDER BY {column} ASC", conn);
                using var r = cmd.ExecuteReader();
                while (r.Read()) values.Add(r[0].ToString()!);
            }
            catch { }
            return values;
        }

        public static void AddBond(string cardA, string cardB)
        {
            // There is no try here, so connection or query errors reach the caller.
            using var conn = GetConnection();

            var cmdA = new SqliteCommand("SELECT id FROM cards WHERE name = $name COLLATE NOCASE", conn);
            cmdA.Parameters.AddWithValue("$name", cardA);
            object? resultA = cmdA.ExecuteScalar();

            var cmdB = new SqliteCommand("SELECT id FROM cards WHERE name = $name COLLATE NOCASE", conn);
            cmdB.Parameters.AddWithValue("$name", cardB);
            object? resultB = cmdB.ExecuteScalar();

            if (resultA == null || resultA == DBNull.Value ||
                resultB == null || resultB == DBNull.Value)
            {
                DebugLog.Log($"AddBond: name not found - cardA='{cardA}' cardB='{cardB}'. Bond not added.");
                return;
            }

            int idA = Convert.ToInt32(resultA);
            int idB = Convert.ToInt32(resultB);

            // Always store lower ID first so A-B and B-A are treated as the same
            int lo = Math.Min(idA, idB);
            int hi = Math.Max(idA, idB);

            // Storing the lower id first, together with UNIQUE(card_id_a, card_id_b), makes A–B
            // and B–A one row. INSERT OR IGNORE then turns a repeat into a no-op.
            var insert = new SqliteCommand(
                "INSERT OR IGNORE INTO bonding (card_id_a, card_id_b) VALUES ($a, $b)", conn);
            insert.Parameters.AddWithValue("$a", lo);
            insert.Parameters.AddWithValue("$b", hi);
            insert.ExecuteNonQuery();
            // The edit is counted even when the insert was ignored as a duplicate.
            LogChange("edit", $"Bond added: {cardA} ↔ {cardB}");
        }

        /// <summary>Returns card names matching the given filters. Any can be empty/null to skip that filter.</summary>
        public static List<string> GetCardsByCategory(
            string? allegiance, string? cardClass, string? species,
            string? unitTypeContains, string? personality)
        {
            // With every filter blank, this returns early, which avoids building "WHERE" with no
            // conditions.
            if (string.IsNullOrWhiteSpace(allegiance) && string.IsNullOrWhiteSpace(cardClass) &&
                string.IsNullOrWhiteSpace(species) && string.IsNullOrWhiteSpace(unitTypeContains) &&
                string.IsNullOrWhiteSpace(personality))
                return new List<string>();

            var result = new List<string>();
            try
            {
                using var conn = GetConnection();
                var conditions = new List<string>();
                var cmd = new SqliteCommand();

                if (!string.IsNullOrWhiteSpace(allegiance))
                {
                    conditions.Add("LOWER(allegiance) = LOWER($alleg)");
                    cmd.Parameters.AddWithValue("$alleg", allegiance);
                }
                if (!string.IsNullOrWhiteSpace(cardClass))
                {
                    conditions.Add("LOWER(class) = LOWER($cls)");
                    cmd.Parameters.AddWithValue("$cls", cardClass);
                }
                if (!string.IsNullOrWhiteSpace(species))
                {
                    conditions.Add("LOWER(species) = LOWER($sp)");
                    cmd.Parameters.AddWithValue("$sp", species);
                }
                if (!string.IsNullOrWhiteSpace(unitTypeContains))
                {
                    // The unit type is a substring match, and all the other filters are exact
                    // matches. LOWER folds only ASCII letters.
                    conditions.Add("LOWER(type) LIKE '%' || LOWER($ut) || '%'");
                    cmd.Parameters.AddWithValue("$ut", unitTypeContains);
                }
                if (!string.IsNullOrWhiteSpace(personality))
                {
                    conditions.Add("LOWER(personality) = LOWER($pers)");
                    cmd.Parameters.AddWithValue("$pers", personality);
                }

                string where = string.Join(" AND ", conditions);
                string sql = $"SELECT DISTINCT name FROM cards WHERE {where} ORDER BY name";

                cmd.CommandText = sql;
                // The connection is attached after the parameters are collected, because the
                // command was built before the conditions were known.
                cmd.Connection  = conn;
                using var rdr = cmd.ExecuteReader();
                while (rdr.Read()) result.Add(rdr.GetString(0));
            }
            catch { }
            return result;
        }

        public static void RemoveBond(string cardA, string cardB)
        {
            using var conn = GetConnection();

            var cmdA = new SqliteCommand("SELECT id FROM cards WHERE name = $name COLLATE NOCASE", conn);
            cmdA.Parameters.AddWithValue("$name", cardA);
            object? resultA = cmdA.ExecuteScalar();

            var cmdB = new SqliteCommand("SELECT id FROM cards WHERE name = $name COLLATE NOCASE", conn);
            cmdB.Parameters.AddWithValue("$name", cardB);
            object? resultB = cmdB.ExecuteScalar();

            if (resultA == null || resultA == DBNull.Value ||
                resultB == null || resultB == DBNull.Value)
            {
                DebugLog.Log($"RemoveBond: name not found - cardA='{cardA}' cardB='{cardB}'. Nothing removed.");
                return;
            }

            int idA = Convert.ToInt32(resultA);
            int idB = Convert.ToInt32(resultB);
            // The pair must be ordered exactly as AddBond stores it, or the DELETE matches no row.
            int lo = Math.Min(idA, idB);
            int hi = Math.Max(idA, idB);

            var delete = new SqliteCommand(
                "DELETE FROM bonding WHERE card_id_a = $a AND card_id_b = $b", conn);
            delete.Parameters.AddWithValue("$a", lo);
            delete.Parameters.AddWithValue("$b", hi);
            delete.ExecuteNonQuery();
            LogChange("edit", $"Bond removed: {cardA} ↔ {cardB}");
        }

        /// <summary>
        /// Stamp a card as modified right now — call this after any insert/update to a
        /// cards row, which is what sync keys off.
        /// </summary>
        public static void TouchCard(SqliteConnection conn, int cardId)
        {
            try
            {
                // The "o" format is fixed-width UTC, so comparing the TEXT values sorts them
                // chronologically.
                string now = DateTime.UtcNow.ToString("o"); // ISO 8601, sortable as TEXT
                var cmd = new SqliteCommand("UPDATE cards SET updated_at=$ts WHERE id=$id", conn);
                cmd.Parameters.AddWithValue("$ts", now);
                cmd.Parameters.AddWithValue("$id", cardId);
                cmd.ExecuteNonQuery();
            }
            catch { }
        }

        private static void BackfillSyncColumns(SqliteConnection conn)
        {
            // Rows without a uuid get one each, assigned row by row since
            // Guid.NewGuid() isn't evaluated per-row inside a single SQL statement.
            try
            {
                var missing = new SqliteCommand(
                    "SELECT id FROM cards WHERE uuid='' OR uuid IS NULL", conn);
                // The ids are read fully before any update, so the reader is closed before the
                // table changes. Each row gets its own GUID.
                var ids = new List<int>();
                using (var r = missing.ExecuteReader())
                    while (r.Read()) ids.Add(Convert.ToInt32(r["id"]));

                foreach (int id in ids)
                {
                    string uuid = Guid.NewGuid().ToString();
                    var upd = new SqliteCommand(
                        "UPDATE cards SET uuid=$uuid WHERE id=$id", conn);
                    upd.Parameters.AddWithValue("$uuid", uuid);
                    upd.Parameters.AddWithValue("$id",   id);
                    upd.ExecuteNonQuery();
                }

                // updated_at: treat pre-existing rows as "last touched just now".
                string now = DateTime.UtcNow.ToString("o");
                // Rows that had no timestamp all receive the same current time.
                var ts = new SqliteCommand(
                    "UPDATE cards SET updated_at=$ts WHERE updated_at='' OR updated_at IS NULL", conn);
                ts.Parameters.AddWithValue("$ts", now);
                ts.ExecuteNonQuery();
            }
            catch { }
        }
    }
}
