using System.Diagnostics;
using System.IO;
using SyncAnyFolder.Models;

namespace SyncAnyFolder.Services;

/// <summary>
/// Percent runs from 0 to 100.
/// </summary>
public record MigrationProgress(string Message, double Percent);

public static class MigrationService
{
    /// <summary>FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS (not part of the FileAttributes enum).</summary>
    private const int RecallOnDataAccess = 0x00400000;

    /// <summary>
    /// A file with either of these attributes counts as a cloud placeholder.
    /// </summary>
    private const FileAttributes PlaceholderAttrs =
        FileAttributes.Offline | (FileAttributes)RecallOnDataAccess;

    /// <summary>Are both paths on the same volume (instant folder move)?</summary>
    public static bool IsSameVolume(string a, string b) =>
        string.Equals(Path.GetPathRoot(Path.GetFullPath(a)), Path.GetPathRoot(Path.GetFullPath(b)),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Moves the contents of the source folder to OneDrive and leaves a junction behind.
    /// Safe: a migration journal is written first, and on a different volume the source is renamed as a backup only after verification.
    /// </summary>
    public static ManagedFolder Migrate(string sourcePath, string oneDriveTargetPath, bool pin,
        PreScanResult scan, IProgress<MigrationProgress> progress, CancellationToken ct,
        ISet<string>? excludeNames = null)
    {
        // Trimming keeps the suffixes below as siblings: "D:\Proj\" would otherwise produce
        // "D:\Proj\.sqf-local" instead of "D:\Proj.sqf-local".
        sourcePath = Path.GetFullPath(sourcePath).TrimEnd('\\');
        oneDriveTargetPath = Path.GetFullPath(oneDriveTargetPath).TrimEnd('\\');
        excludeNames ??= new HashSet<string>();

        // Both Directory.Move and CopyTree need a target path that does not exist yet.
        if (Directory.Exists(oneDriveTargetPath) || File.Exists(oneDriveTargetPath))
            throw new IOException(L.T("exTargetExists", oneDriveTargetPath));

        var journal = new MigrationJournal
        {
            OriginalPath = sourcePath,
            OneDrivePath = oneDriveTargetPath,
            SameVolume = IsSameVolume(sourcePath, oneDriveTargetPath),
            State = MigrationState.Scanned
        };
        // The journal is written before anything on disk changes, so an interrupted run always
        // leaves a record for rollback.
        ConfigStore.WriteJournal(journal);

        try
        {
            // 0) Folders to exclude (node_modules, .venv...) are moved to a LOCAL mirror that is not under OneDrive.
            //    After the move, the junctions re-create them back INSIDE the cloud folder:
            //    the graph is unchanged, the dependencies remain only on the disk, not in the cloud.
            if (excludeNames.Count > 0)
            {
                var excluded = FindExcludedDirs(sourcePath, excludeNames).ToList();
                if (excluded.Count > 0)
                {
                    // The local store sits next to the source, so moving into it stays on the same
                    // volume.
                    string localStore = sourcePath + ".sqf-local";
                    progress.Report(new MigrationProgress(L.T("pExcluded", excluded.Count), 3));
                    // Recorded before the first move, so a rollback returns whatever has already moved.
                    journal.ExcludedPaths = excluded;
                    journal.LocalStorePath = localStore;
                    ConfigStore.WriteJournal(journal);
                    foreach (var rel in excluded)
                    {
                        ct.ThrowIfCancellationRequested();
                        string from = Path.Combine(sourcePath, rel);
                        string to = Path.Combine(localStore, rel);
                        // Relative paths can be nested, e.g. "web\node_modules", so their parents
                        // must exist first.
                        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                        Directory.Move(from, to); // same volume → instant
                    }
                    journal.State = MigrationState.ExcludedMoved;
                    ConfigStore.WriteJournal(journal);
                }
            }

            if (journal.SameVolume)
            {
                // Instant move of the folder itself - the contents do not travel at all.
                progress.Report(new MigrationProgress(L.T("pMoveSame"), 10));
                Directory.CreateDirectory(Path.GetDirectoryName(oneDriveTargetPath)!);
                Directory.Move(sourcePath, oneDriveTargetPath);
                // In this case no backup exists and BackupPath stays null.
                journal.State = MigrationState.OriginalRenamed; // source = "original" at target path
                ConfigStore.WriteJournal(journal);
            }
            else
            {
                // Different volume: copy structure, verify sizes, only then rename the source.
                progress.Report(new MigrationProgress(L.T("pCopying"), 0));
                // CopyTree reports at most 79%, leaving the range above it for the later steps.
                CopyTree(sourcePath, oneDriveTargetPath, scan.TotalBytes, progress, ct);
                journal.State = MigrationState.Copied;
                ConfigStore.WriteJournal(journal);

                progress.Report(new MigrationProgress(L.T("pVerify"), 80));
                VerifyTree(sourcePath, oneDriveTargetPath, ct);
                journal.State = MigrationState.Verified;
                ConfigStore.WriteJournal(journal);

                string backup = sourcePath + ".sqf-backup";
                // A timestamped name keeps an earlier backup from being overwritten.
                if (Directory.Exists(backup))
                    backup = sourcePath + ".sqf-backup-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                progress.Report(new MigrationProgress(L.T("pRenameBackup"), 88));
                Directory.Move(sourcePath, backup);
                journal.BackupPath = backup;
                journal.State = MigrationState.OriginalRenamed;
                ConfigStore.WriteJournal(journal);
            }

            // 2) Junction in place of the former location.
            progress.Report(new MigrationProgress(L.T("pJunction"), 92));
            // Create refuses an existing path; here the source has just been moved or renamed
            // away.
            JunctionPoint.Create(sourcePath, oneDriveTargetPath);
            journal.State = MigrationState.JunctionCreated;
            ConfigStore.WriteJournal(journal);

            // 2b) Excluded folders return as junctions INSIDE the cloud folder → still addressable, but local.
            if (journal.LocalStorePath is not null)
            {
                progress.Report(new MigrationProgress(L.T("pBackJunctions"), 94));
                foreach (var rel in journal.ExcludedPaths)
                {
                    string inOneDrive = Path.Combine(oneDriveTargetPath, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(inOneDrive)!);
                    JunctionPoint.Create(inOneDrive, Path.Combine(journal.LocalStorePath, rel));
                }
            }

            // 3) Verification of the working path.
            if (!Directory.Exists(sourcePath))
                throw new IOException(L.T("exJunctionVerify"));

            if (pin)
            {
                progress.Report(new MigrationProgress(L.T("pPinning"), 96));
                // A failed pin does not abort the migration; only the Pinned flag records it.
                pin = PinFolder(oneDriveTargetPath);
            }

            journal.State = MigrationState.Completed;
            ConfigStore.WriteJournal(journal);

            // The journal is removed only after Completed has been written.
            ConfigStore.RemoveJournal(journal);
            progress.Report(new MigrationProgress(L.T("pDone"), 100));

            return new ManagedFolder
            {
                OriginalPath = sourcePath,
                OneDrivePath = oneDriveTargetPath,
                BackupPath = journal.BackupPath,
                Pinned = pin,
                ExcludedPaths = journal.ExcludedPaths,
                LocalStorePath = journal.LocalStorePath
            };
        }
        catch
        {
            // The caller still receives the original exception after rollback.
            TryRollback(journal);
            throw;
        }
    }

    /// <summary>Finds the top directories with an exact name match (not descending into them). Reparse points are not tracked.</summary>
    private static IEnumerable<string> FindExcludedDirs(string root, ISet<string> excludeNames)
    {
        var result = new List<string>();
        void Walk(string dir)
        {
            foreach (var sub in Directory.EnumerateDirectories(dir))
            {
                var di = new DirectoryInfo(sub);
                // Reparse points are skipped, so the walk never follows a junction out of the tree
                // or into a loop.
                if ((di.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                if (excludeNames.Contains(di.Name))
                    result.Add(Path.GetRelativePath(root, sub)); // the top one only - do not descend into it
                else
                    Walk(sub);
            }
        }
        Walk(root);
        return result;
    }

    /// <summary>Removes the local store if no files remain in it.</summary>
    private static void TryDeleteEmptyTree(string path)
    {
        try
        {
            // The store is deleted only if no file is left anywhere under it; empty subfolders go
            // with it.
            if (Directory.Exists(path) &&
                !Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Any())
                Directory.Delete(path, recursive: true);
        }
        catch { /* leftovers do not matter */ }
    }

    private static void CopyTree(string src, string dst, long totalBytes, IProgress<MigrationProgress> progress,
        CancellationToken ct)
    {
        long copied = 0;
        Directory.CreateDirectory(dst);
        // Directories are created first, so empty ones are copied too and every file's parent
        // exists.
        foreach (var dir in Directory.EnumerateDirectories(src, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            Directory.CreateDirectory(Path.Combine(dst, Path.GetRelativePath(src, dir)));
        }
        foreach (var file in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            string target = Path.Combine(dst, Path.GetRelativePath(src, file));
            // Without overwrite this throws if the target file already exists.
            File.Copy(file, target);
            File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(file));
            copied += new FileInfo(file).Length;
            // Example: 50 MB of 100 MB copied gives 39.5%. The cap at 79 covers a scan total
            // smaller than the real size, and a zero total reports a fixed 40.
            double pct = totalBytes > 0 ? Math.Min(79, copied * 79.0 / totalBytes) : 40;
            progress.Report(new MigrationProgress(L.T("pCopyFmt", FormatBytes(copied), FormatBytes(totalBytes)), pct));
        }
    }

    private static void VerifyTree(string src, string dst, CancellationToken ct)
    {
        foreach (var file in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            string target = Path.Combine(dst, Path.GetRelativePath(src, file));
            var fi = new FileInfo(file);
            var ti = new FileInfo(target);
            // Only existence and length are compared, not content.
            if (!ti.Exists || fi.Length != ti.Length)
                throw new IOException(L.T("exVerifyFail", target));
        }
    }

    // ---------------- ROLLBACK ----------------

    /// <summary>
    /// Safe rollback: whatever happens, you end up with either the original path or an intact folder in OneDrive.
    /// No operation will delete data that the user has not explicitly confirmed.
    /// </summary>
    public static void TryRollback(MigrationJournal j)
    {
        try
        {
            // The junction is removed first so the original path is free for the folder to return.
            if (JunctionPoint.IsJunction(j.OriginalPath))
                JunctionPoint.Delete(j.OriginalPath);

            if (j.SameVolume)
            {
                // Move the folder back to its original place.
                if (Directory.Exists(j.OneDrivePath) && !Directory.Exists(j.OriginalPath))
                    Directory.Move(j.OneDrivePath, j.OriginalPath);
            }
            else
            {
                // Restore the original from the backup (if it was renamed) and remove the unfinished copy.
                if (j.BackupPath is not null && Directory.Exists(j.BackupPath)
                    && !Directory.Exists(j.OriginalPath))
                    Directory.Move(j.BackupPath, j.OriginalPath);

                // The OneDrive copy is deleted only once a real directory, not a junction, is back
                // at the original path.
                if (Directory.Exists(j.OriginalPath) && !JunctionPoint.IsJunction(j.OriginalPath))
                {
                    // The original is back in place → the copy in OneDrive is removed.
                    if (Directory.Exists(j.OneDrivePath))
                        Directory.Delete(j.OneDrivePath, recursive: true);
                }
            }

            // Return the excluded folders too, including mirrors that have already moved inside OneDrive.
            if (j.LocalStorePath is not null && Directory.Exists(j.OriginalPath) && !JunctionPoint.IsJunction(j.OriginalPath))
            {
                foreach (var rel in j.ExcludedPaths)
                {
                    string inWork = Path.Combine(j.OriginalPath, rel);
                    string inStore = Path.Combine(j.LocalStorePath, rel);
                    // After a same-volume move, the back-junctions sit inside the returned folder
                    // and must go before the stored directories can move in.
                    if (JunctionPoint.IsJunction(inWork)) JunctionPoint.Delete(inWork);
                    if (Directory.Exists(inStore) && !Directory.Exists(inWork))
                        Directory.Move(inStore, inWork);
                }
                TryDeleteEmptyTree(j.LocalStorePath);
            }

            // RolledBack is written before the journal is removed.
            j.State = MigrationState.RolledBack;
            ConfigStore.WriteJournal(j);
            ConfigStore.RemoveJournal(j);
        }
        catch
        {
            // If the rollback fails, the journal remains on disk - the startup check will offer to fix it.
            ConfigStore.WriteJournal(j);
        }
    }

    // ---------------- RESTORE (undo) ----------------

    /// <summary>
    /// Hydrates all placeholders from OneDrive (downloads from the cloud), removes the junction and
    /// moves the folder back to its original location. Nothing is deleted without verification.
    /// </summary>
    public static void Restore(ManagedFolder f, IProgress<MigrationProgress> progress, CancellationToken ct)
    {
        string original = f.OriginalPath;
        string oneDrive = f.OneDrivePath;

        if (!JunctionPoint.IsJunction(original))
            throw new IOException(L.T("exNotJunction", original));
        if (!Directory.Exists(oneDrive))
            throw new IOException(L.T("exCloudMissing", oneDrive));

        // 0) Disconnect excluded folders from the OneDrive folder, so that HydrateAll does not
        //    pull dependencies from the cloud (the point of excluding one is not to store it there).
        if (f.LocalStorePath is not null)
        {
            progress.Report(new MigrationProgress(L.T("pDetach"), 2));
            foreach (var rel in f.ExcludedPaths)
            {
                string inOneDrive = Path.Combine(oneDrive, rel);
                // Only the link is removed; the contents of the local store stay untouched.
                if (JunctionPoint.IsJunction(inOneDrive))
                    JunctionPoint.Delete(inOneDrive);
            }
        }

        // 1) Download everything that is a cloud placeholder (cloud-only).
        try
        {
            progress.Report(new MigrationProgress(L.T("pHydrate"), 5));
            HydrateAll(oneDrive, progress, ct);
            progress.Report(new MigrationProgress(L.T("pCheck"), 60));
            // Any placeholder still left aborts the restore before anything has moved.
            string? leftover = FindPlaceholders(oneDrive).FirstOrDefault();
            if (leftover is not null)
                throw new IOException(L.T("exHydrateLeft", leftover));
        }
        catch when (f.LocalStorePath is not null)
        {
            // Nothing has moved yet: the excluded folders are linked back, as step 0 found them.
            foreach (var rel in f.ExcludedPaths)
            {
                string inOneDrive = Path.Combine(oneDrive, rel);
                string inStore = Path.Combine(f.LocalStorePath, rel);
                if (Directory.Exists(inStore) && !Directory.Exists(inOneDrive))
                    JunctionPoint.Create(inOneDrive, inStore);
            }
            throw;
        }

        // 2) Remove the junction (removing a junction leaves the target directory intact).
        progress.Report(new MigrationProgress(L.T("pDelJunction"), 70));
        // After this, the original path no longer exists, which the move or copy below requires.
        JunctionPoint.Delete(original);

        // 3) Moving back to the original path.
        progress.Report(new MigrationProgress(L.T("pMoveBack"), 75));
        if (IsSameVolume(oneDrive, original))
        {
            Directory.Move(oneDrive, original);
        }
        else
        {
            // The total is taken after hydration, so it reflects the real file sizes.
            long total = new DirectoryInfo(oneDrive).EnumerateFiles("*", SearchOption.AllDirectories)
                .Sum(x => x.Length);
            CopyTree(oneDrive, original, total, progress, ct);
            VerifyTree(oneDrive, original, ct);
            // The OneDrive folder is deleted only after verification has passed.
            Directory.Delete(oneDrive, recursive: true);
        }

        // 4) Excluded folders return to their original place (into the restored folder).
        if (f.LocalStorePath is not null)
        {
            progress.Report(new MigrationProgress(L.T("pRestoreExcluded"), 95));
            foreach (var rel in f.ExcludedPaths)
            {
                string target = Path.Combine(original, rel);
                string inStore = Path.Combine(f.LocalStorePath, rel);
                // Existing content at the target is never overwritten.
                if (Directory.Exists(inStore) && !Directory.Exists(target))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    Directory.Move(inStore, target);
                }
            }
            TryDeleteEmptyTree(f.LocalStorePath);
        }

        progress.Report(new MigrationProgress(L.T("pRestored"), 100));
    }

    private static void HydrateAll(string root, IProgress<MigrationProgress> progress, CancellationToken ct)
    {
        // The list is built first, so the count is known for the percentage.
        var placeholders = FindPlaceholders(root).ToList();
        for (int i = 0; i < placeholders.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            // File.Open triggers hydration (OneDrive starts downloading the file from the cloud).
            // The file is read fully so that its whole content gets downloaded.
            using (var s = new FileStream(placeholders[i], FileMode.Open, FileAccess.Read, FileShare.Read))
                s.CopyTo(Stream.Null);
            // Progress runs from 5 to 60: with 10 placeholders, the first gives 10.5% and the last
            // 60%.
            progress.Report(new MigrationProgress(L.T("pHydrateFmt", i + 1, placeholders.Count),
                5 + 55.0 * (i + 1) / placeholders.Count));
        }
    }

    private static IEnumerable<string> FindPlaceholders(string root) =>
        Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Where(f => (File.GetAttributes(f) & PlaceholderAttrs) != 0);

    // ---------------- PIN ----------------

    /// <summary>Applies the "Always keep on this device" (pinned) attribute recursively to all files; false if attrib failed or timed out.</summary>
    public static bool PinFolder(string path)
    {
        var psi = new ProcessStartInfo("attrib.exe")
        { CreateNoWindow = true, UseShellExecute = false };
        psi.ArgumentList.Add("+p");
        psi.ArgumentList.Add("-u");
        // "path\*" with /s /d applies the pin to files and subfolders throughout the tree.
        psi.ArgumentList.Add(path + "\\*");
        psi.ArgumentList.Add("/s");
        psi.ArgumentList.Add("/d");
        using var p = Process.Start(psi);
        // The wait is 120000 ms (2 minutes); a timeout or a non-zero exit code returns false.
        return p is not null && p.WaitForExit(120000) && p.ExitCode == 0;
    }

    /// <summary>
    /// Thresholds are binary: 1572864 bytes shows as "1.5 MB".
    /// </summary>
    public static string FormatBytes(long b) =>
        b >= 1024L * 1024 * 1024 ? $"{b / 1073741824.0:F1} GB" :
        b >= 1024 * 1024 ? $"{b / 1048576.0:F1} MB" :
        b >= 1024 ? $"{b / 1024.0:F0} KB" : $"{b} B";
}
