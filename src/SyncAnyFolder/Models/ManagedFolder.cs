namespace SyncAnyFolder.Models;

/// <summary>A folder moved into a cloud, with a junction left at its original path.</summary>
public class ManagedFolder
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string OriginalPath { get; set; } = "";
    public string OneDrivePath { get; set; } = "";
    /// <summary>The *.sqf-backup of a cross-volume migration.</summary>
    public string? BackupPath { get; set; }
    public bool Pinned { get; set; }
    public List<string> ExcludedPaths { get; set; } = new();
    public string? LocalStorePath { get; set; }
    public string Provider { get; set; } = "";
    public List<MirrorTarget> Mirrors { get; set; } = new();
}

/// <summary>A mirror copy of a folder in another cloud (robocopy /MIR).</summary>
public class MirrorTarget
{
    public string Provider { get; set; } = "";
    public string Path { get; set; } = "";
    public DateTime? LastSync { get; set; }
}
