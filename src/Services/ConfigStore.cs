/*
 * Persists the list of managed folders as indented JSON in a per-user local application data
 * folder, and keeps one JSON file per migration journal in a subfolder beneath it. Load and
 * GetIncompleteJournals swallow read and parse errors, while Save and WriteJournal let I/O
 * exceptions reach the caller.
 */
using System.IO;
using System.Text.Json;
using SyncAnyFolder.Models;

namespace SyncAnyFolder.Services;

public static class ConfigStore
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyncAnyFolder");
    private static readonly string ConfigPath = Path.Combine(Dir, "config.json");
    private static readonly string JournalDir = Path.Combine(Dir, "journal");

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>
    /// Returns an empty list when the file is missing, when its JSON is null, or when reading
    /// fails. A failed read also moves the file aside under a timestamped name, and a failed move
    /// is ignored, so Load does not pass errors on.
    /// </summary>
    public static List<ManagedFolder> Load()
    {
        try
        {
            if (File.Exists(ConfigPath))
                return JsonSerializer.Deserialize<List<ManagedFolder>>(File.ReadAllText(ConfigPath)) ?? new();
        }
        catch
        {
            // uszkodzony plik → zacznij od czysta, ale odłóż go obok, żeby następny zapis go nie nadpisał
            try { File.Move(ConfigPath, ConfigPath + ".bad-" + DateTime.Now.ToString("yyyyMMddHHmmss")); } catch { }
        }
        return new();
    }

    public static void Save(List<ManagedFolder> folders)
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(folders, JsonOpts));
    }

    public static void WriteJournal(MigrationJournal j)
    {
        Directory.CreateDirectory(JournalDir);
        // The timestamp is set on the passed object before serializing, so the caller's instance
        // and the file agree. A journal with the same Id overwrites its earlier file.
        j.UpdatedAt = DateTime.Now;
        File.WriteAllText(Path.Combine(JournalDir, $"{j.Id}.json"), JsonSerializer.Serialize(j, JsonOpts));
    }

    public static void RemoveJournal(MigrationJournal j)
    {
        try { File.Delete(Path.Combine(JournalDir, $"{j.Id}.json")); } catch { /* ignore */ }
    }

    public static List<MigrationJournal> GetIncompleteJournals()
    {
        var list = new List<MigrationJournal>();
        if (!Directory.Exists(JournalDir)) return list;
        foreach (var f in Directory.GetFiles(JournalDir, "*.json"))
        {
            try
            {
                var j = JsonSerializer.Deserialize<MigrationJournal>(File.ReadAllText(f));
                // Journals in Completed or RolledBack are skipped, and unreadable files are
                // ignored rather than moved aside as Load does.
                if (j != null && j.State is not (MigrationState.Completed or MigrationState.RolledBack))
                    list.Add(j);
            }
            catch { /* uszkodzony dziennik */ }
        }
        return list;
    }
}
