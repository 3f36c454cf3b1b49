namespace SyncAnyFolder.Models;

/// <summary>The steps a migration passes, in order.</summary>
public enum MigrationState
{
    Scanned, ExcludedMoved, Copied, Verified, OriginalRenamed, JunctionCreated, Completed, RolledBack
}

/// <summary>Migration journal: written before every step, so an interrupted migration can be rolled back.</summary>
public class MigrationJournal
{
    /// <summary>Names the journal's file.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string OriginalPath { get; set; } = "";
    public string OneDrivePath { get; set; } = "";
    public bool SameVolume { get; set; }
    public MigrationState State { get; set; }
    public List<string> ExcludedPaths { get; set; } = new();
    public string? LocalStorePath { get; set; }
    public string? BackupPath { get; set; }
    public DateTime UpdatedAt { get; set; }
}
