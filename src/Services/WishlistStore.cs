/*
 * Keeps each card's wishlist state, a wanted flag and a quantity, in a JSON file in the data
 * folder, keyed by card name without regard to case. Reads load the file once into a static
 * dictionary. Set changes that dictionary and rewrites the whole file under a shared lock.
 * MigrateFromDatabaseIfNeeded runs only while the file is absent. It copies the legacy wishlist
 * columns from a SQLite cards table into the file and zeroes those columns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace HeroscapeCardManager.Services;

/// <summary>
/// Wishlist lives in its own file (data_folder/wishlist.json) rather than as
/// columns on the cards table.
/// </summary>
public static class WishlistStore
{
    public class WishlistEntry
    {
        public bool Wanted { get; set; }
        public int Qty { get; set; }
    }

    private static readonly object _lock = new();
    /// <summary>
    /// Keys compare case-insensitively, so "Name" and "name" share one entry. Loading and migration
    /// replace the whole dictionary.
    /// </summary>
    private static Dictionary<string, WishlistEntry> _entries = new(StringComparer.OrdinalIgnoreCase);
    private static bool _loaded;

    private static string FilePath =>
        Path.Combine(DatabaseService.GetDataFolder(), "wishlist.json");

    /// <summary>
    /// The unlocked check skips the lock once loading is done. The recheck inside the lock stops
    /// two threads from both reading the file. A missing or unreadable file leaves the dictionary
    /// empty, and _loaded is set either way, so loading is not retried.
    /// </summary>
    private static void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }
        lock (_lock)
        {
            if (_loaded)
            {
                return;
            }
            try
            {
                if (File.Exists(FilePath))
                {
                    var dict = JsonSerializer.Deserialize<Dictionary<string, WishlistEntry>>(File.ReadAllText(FilePath))
                        ?? new Dictionary<string, WishlistEntry>(StringComparer.OrdinalIgnoreCase);
                    // The deserialized dictionary uses the default case-sensitive comparer, so it
                    // is copied to restore case-insensitive keys. Keys that differ only by case
                    // make this copy throw, and the catch then leaves the store empty.
                    _entries = new Dictionary<string, WishlistEntry>(dict, StringComparer.OrdinalIgnoreCase);
                }
            }
            catch
            {
                _entries = new Dictionary<string, WishlistEntry>(StringComparer.OrdinalIgnoreCase);
            }
            _loaded = true;
        }
    }

    /// <summary>
    /// Set and the migration both call this while holding _lock. It rewrites the full dictionary on
    /// every call.
    /// </summary>
    private static void SaveFile()
    {
        try
        {
            var json = JsonSerializer.Serialize(_entries, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FilePath, json);
        }
        catch
        {
            // Best-effort; a failed save just means wishlist changes do not persist this run.
        }
    }

    public static bool IsWishlisted(string name)
    {
        EnsureLoaded();
        // An entry with a quantity but Wanted false still reports false.
        return _entries.TryGetValue(name, out var e) && e.Wanted;
    }

    public static int GetQty(string name)
    {
        EnsureLoaded();
        return _entries.TryGetValue(name, out var e) ? e.Qty : 0;
    }

    public static void Set(string name, bool wanted, int qty)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }
        EnsureLoaded();
        lock (_lock)
        {
            // An entry is removed only when it is not wanted and has no quantity. Set("x", false,
            // 0) removes x, while Set("x", false, 2) keeps it with Qty 2.
            if (!wanted && qty <= 0)
            {
                _entries.Remove(name);
            }
            else
            {
                _entries[name] = new WishlistEntry { Wanted = wanted, Qty = qty };
            }
            SaveFile();
        }
    }

    /// <summary>
    /// Snapshot of all wishlisted cards.
    /// </summary>
    public static IReadOnlyDictionary<string, WishlistEntry> All()
    {
        EnsureLoaded();
        // Callers get the store's own dictionary object, so later Set calls show through it.
        return _entries;
    }

    /// <summary>
    /// One-time migration from the old legacy wishlist columns in the cards table.
    /// Only runs when wishlist.json does not exist yet. Idempotent after first run.
    /// </summary>
    public static void MigrateFromDatabaseIfNeeded(string realDbPath)
    {
        // The file's existence is the only guard, so once any save has written it, migration never
        // runs again.
        if (File.Exists(FilePath))
        {
            return;
        }
        var migrated = new Dictionary<string, WishlistEntry>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(realDbPath))
            {
                // With pooling off, disposing the connection actually closes the database file.
                using var realConn = new SqliteConnection($"Data Source={realDbPath};Pooling=False;");
                realConn.Open();
                // Check whether the legacy wishlist column exists.
                var hasWishlistCol = false;
                using (var colCmd = new SqliteCommand("PRAGMA table_info(cards)", realConn))
                using (var colRd = colCmd.ExecuteReader())
                {
                    while (colRd.Read())
                    {
                        if (string.Equals(colRd["name"]?.ToString(), "wishlist", StringComparison.OrdinalIgnoreCase))
                        {
                            hasWishlistCol = true;
                            break;
                        }
                    }
                }
                if (hasWishlistCol)
                {
                    // COALESCE turns a NULL quantity into 0. If wishlist_qty does not exist, this
                    // query throws, and the catch leaves the file unwritten.
                    using var cmd = new SqliteCommand("SELECT name, wishlist, COALESCE(wishlist_qty,0) AS wq FROM cards", realConn);
                    using var rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        var name = rd["name"]?.ToString() ?? "";
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            continue;
                        }
                        // Only a stored 1 counts as wanted. Rows with wishlist=1, wq=0 and
                        // wishlist=0, wq=3 are both kept, while a row with both at zero is
                        // skipped. A repeated name keeps its last row.
                        var isWish = rd["wishlist"] is not DBNull && Convert.ToInt32(rd["wishlist"]) == 1;
                        var wq = rd["wq"] is DBNull ? 0 : Convert.ToInt32(rd["wq"]);
                        if (isWish || wq > 0)
                        {
                            migrated[name] = new WishlistEntry { Wanted = isWish, Qty = wq };
                        }
                    }
                    // Zero the legacy wishlist columns.
                    using var clearCmd = new SqliteCommand("UPDATE cards SET wishlist=0, wishlist_qty=0", realConn);
                    // The columns are cleared only after every row has been read.
                    clearCmd.ExecuteNonQuery();
                }
            }
        }
        catch
        {
            return; // wishlist.json stays unwritten, so the next start tries again
        }
        lock (_lock)
        {
            // This replaces anything already loaded. The file is written even when nothing
            // migrated, such as when there is no database or no column, so later starts skip
            // migration.
            _entries = migrated;
            _loaded = true;
            SaveFile();
        }
    }
}
