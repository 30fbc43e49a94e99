using System;

namespace HeroscapeCardManager.Services;

/// <summary>One of the rotating database backup slots.</summary>
public class BackupInfo
{
    public int SlotNumber { get; set; }
    public string FilePath { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public int SizeKb { get; set; }
}
