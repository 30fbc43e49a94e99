/*
 * Makes .hsmpkg and .hsarmy files open in this program for the current Windows user by writing
 * three registry keys for each: the extension naming a ProgID, the ProgID's description, and its
 * open command. It returns silently off Windows, when the process path is unknown, or when any
 * registry write throws.
 */
using System;
using Microsoft.Win32;

namespace HeroscapeCardManager.Services;

/// <summary>Registers .hsmpkg (collection package) and .hsarmy (army) files with this program.</summary>
public static class FileAssociations
{
    public static void RegisterWindowsAssociations()
    {
        if (!OperatingSystem.IsWindows()) return;
        string? exe = Environment.ProcessPath;
        if (exe == null) return;
        try
        {
            foreach (var (ext, progId, description) in new[]
            {
                (".hsmpkg", "HeroscapeCardManager.Package", "Heroscape Collection Package"),
                (".hsarmy", "HeroscapeCardManager.Army",    "Heroscape Army"),
            })
            {
                using (var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ext}"))
                    key.SetValue("", progId);
                using (var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{progId}"))
                    key.SetValue("", description);
                // The shell puts the opened file's path in place of %1, and the quotes keep paths
                // with spaces as single arguments.
                using (var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{progId}\shell\open\command"))
                    key.SetValue("", $"\"{exe}\" \"%1\"");
            }
        }
        catch { }
    }
}
