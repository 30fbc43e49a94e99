using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;

namespace HeroscapeCardManager.Services;

/// <summary>
/// Set placement (sort order, wave label, publisher) from the set_metadata table
/// that DatabaseService seeds. Read once and kept until the database file changes.
/// </summary>
public static class SetWaveData
{
    private static Dictionary<string, (double order, string label)> _sets = new(StringComparer.OrdinalIgnoreCase);
    private static string _loadedKey = "";

    private static Dictionary<string, (double order, string label)> Sets()
    {
        string path = DatabaseService.GetDbPath();
        // The key combines path and last write time, so switching or rewriting the database file
        // forces a reload.
        string key = path + "|" + File.GetLastWriteTimeUtc(path).Ticks;
        if (key == _loadedKey) return _sets;
        var sets = new Dictionary<string, (double, string)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var conn = DatabaseService.GetConnection();
            using var r = new SqliteCommand("SELECT set_name, sort_order, label FROM set_metadata", conn).ExecuteReader();
            while (r.Read())
                sets[r.GetString(0)] = (r.IsDBNull(1) ? 999 : r.GetDouble(1), r.IsDBNull(2) ? "" : r.GetString(2));
        }
        catch { return sets; }
        _sets = sets;
        _loadedKey = path + "|" + File.GetLastWriteTimeUtc(path).Ticks;
        return _sets;
    }

    public static IEnumerable<string> GetAllSetNames() => Sets().Keys;

    /// <summary>Placement of a set; sets without metadata sort last.</summary>
    public static double GetSortOrder(string setName) =>
        Sets().TryGetValue(setName ?? "", out var s) ? s.order : 999;

    public static string GetWaveLabel(string setName) =>
        Sets().TryGetValue(setName ?? "", out var s) ? s.label : "";

    /// <summary>"Classic" or "Renegade" by the sort-order bands of DatabaseService.BackfillPublisher; "" when unknown.</summary>
    public static string GetPublisher(string setName)
    {
        if (!Sets().TryGetValue(setName ?? "", out var s)) return "";
        // Bands: below 20 is Classic, 20 up to 900 is Renegade, anything else is "". For example
        // 12.5 gives Classic, 45 gives Renegade and 999 gives "".
        return s.order < 20 ? "Classic" : s.order < 900 ? "Renegade" : "";
    }
}
