using System;
using System.IO;

namespace HeroscapeCardManager.Services;

/// <summary>Appends diagnostic lines to debug.log in the data folder.</summary>
public static class DebugLog
{
    public static void Log(string message)
    {
        try
        {
            File.AppendAllText(Path.Combine(DatabaseService.GetDataFolder(), "debug.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\n");
        }
        catch { }
    }
}
