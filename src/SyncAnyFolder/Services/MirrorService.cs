using System.Diagnostics;
using System.IO;
using SyncAnyFolder.Models;

namespace SyncAnyFolder.Services;

public static class MirrorService
{
    /// <summary>Synchronizes the OneDrive folder to all its mirrors (robocopy /MIR; extra files in the mirror are removed).</summary>
    public static int SyncFolder(ManagedFolder f, IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        // With no mirrors, or a missing OneDrive folder, nothing is synced and the result is 0.
        if (f.Mirrors.Count == 0 || !Directory.Exists(f.OneDrivePath)) return 0;
        // done counts mirrors whose robocopy finished with an exit code below 8; LastSync changes
        // only for those.
        int done = 0;
        for (int i = 0; i < f.Mirrors.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var m = f.Mirrors[i];
            progress?.Report(new MigrationProgress(
                L.T("pMirrorFmt", m.Provider, Path.GetFileName(f.OriginalPath)), (i + 1) * 100.0 / f.Mirrors.Count));
            Directory.CreateDirectory(m.Path);
            // /XJ excludes junctions (e.g. the excluded folders inside OneDrive). /R:1 /W:1 keep retries short when a disk is missing.
            var psi = new ProcessStartInfo("robocopy.exe")
            { CreateNoWindow = true, UseShellExecute = false };
            psi.ArgumentList.Add(f.OneDrivePath);
            psi.ArgumentList.Add(m.Path);
            // /MIR deletes files in the mirror that are not present in the OneDrive folder.
            foreach (var option in new[] { "/MIR", "/XJ", "/R:1", "/W:1", "/NP", "/NFL", "/NDL", "/NJH", "/NJS" })
                psi.ArgumentList.Add(option);
            using var p = Process.Start(psi)!;
            if (!p.WaitForExit(1800000)) { p.Kill(entireProcessTree: true); continue; } // over 30 min: stopped, not synced
            if (p.ExitCode < 8) { m.LastSync = DateTime.Now; done++; } // 0-7 = success in robocopy
        }
        return done;
    }

    public static int SyncAll(IEnumerable<ManagedFolder> folders, IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        int done = 0;
        // Folders without mirrors are skipped, and the result is the total number of successful
        // mirror syncs.
        foreach (var f in folders.Where(x => x.Mirrors.Count > 0))
            done += SyncFolder(f, progress, ct);
        return done;
    }
}
