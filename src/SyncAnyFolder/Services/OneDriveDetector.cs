using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using SyncAnyFolder.Models;

namespace SyncAnyFolder.Services;

/// <summary>Finds the cloud clients' folders (OneDrive, Google Drive, Dropbox) and whether the clients run.</summary>
public static class OneDriveDetector
{
    /// <summary>"My Drive" as Google Drive names it in English, Polish and German.</summary>
    private static readonly string[] MyDriveNames = ["My Drive", "Mój dysk", "Meine Ablage"];

    /// <summary>Every cloud folder found: OneDrive first, then Google Drive, then Dropbox. Each provider stands alone.</summary>
    public static List<OneDriveAccount> GetAllAccounts()
    {
        var list = new List<OneDriveAccount>();
        foreach (var detect in new Action<List<OneDriveAccount>>[] { AddOneDrive, AddGoogleDrive, AddDropbox })
        {
            try { detect(list); }
            catch { /* missing or unreadable: this provider adds nothing */ }
        }
        return list;
    }

    public static bool IsOneDriveRunning() => IsRunning("OneDrive");
    public static bool IsGoogleDriveRunning() => IsRunning("GoogleDriveFS");
    public static bool IsDropboxRunning() => IsRunning("Dropbox");

    private static bool IsRunning(string processName)
    {
        var processes = Process.GetProcessesByName(processName);
        foreach (var p in processes) p.Dispose();
        return processes.Length > 0;
    }

    /// <summary>HKCU\Software\Microsoft\OneDrive\Accounts\{Personal, Business1, …}\UserFolder.</summary>
    private static void AddOneDrive(List<OneDriveAccount> list)
    {
        using var accounts = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\OneDrive\Accounts");
        if (accounts is null) return;
        foreach (var name in accounts.GetSubKeyNames())
        {
            using var key = accounts.OpenSubKey(name);
            if (key?.GetValue("UserFolder") is string folder && Directory.Exists(folder))
                list.Add(new OneDriveAccount { Provider = "OneDrive", UserFolder = folder, AccountKey = name });
        }
    }

    /// <summary>
    /// Google Drive for desktop: in mirror mode "My Drive" is a folder in the user profile; in streaming mode
    /// it is on a virtual drive (DefaultMountPoint under HKCU\Software\Google\DriveFS, or labelled "Google Drive").
    /// </summary>
    private static void AddGoogleDrive(List<OneDriveAccount> list)
    {
        var mirror = FindMyDrive(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        if (mirror is not null)
            list.Add(new OneDriveAccount { Provider = "Google Drive", UserFolder = mirror, AccountKey = "GDrive-Mirror" });

        string? root = null;
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Google\DriveFS"))
            if (key?.GetValue("DefaultMountPoint") is string letter && letter.Length > 0)
                root = letter.TrimEnd(':', '\\') + @":\";
        root ??= DriveInfo.GetDrives()
            .FirstOrDefault(d => d.IsReady && d.VolumeLabel == "Google Drive")?.RootDirectory.FullName;
        var stream = root is null ? null : FindMyDrive(root);
        if (stream is not null)
            list.Add(new OneDriveAccount { Provider = "Google Drive", UserFolder = stream, AccountKey = "GDrive-Stream" });
    }

    private static string? FindMyDrive(string parent) =>
        string.IsNullOrEmpty(parent) ? null
            : MyDriveNames.Select(n => Path.Combine(parent, n)).FirstOrDefault(Directory.Exists);

    /// <summary>Dropbox's info.json: {"personal": {"path": …}, "business": {"path": …}}.</summary>
    private static void AddDropbox(List<OneDriveAccount> list)
    {
        var info = new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData }
            .Select(f => Path.Combine(Environment.GetFolderPath(f), "Dropbox", "info.json"))
            .FirstOrDefault(File.Exists);
        if (info is null) return;
        using var doc = JsonDocument.Parse(File.ReadAllText(info));
        foreach (var entry in doc.RootElement.EnumerateObject())
        {
            if (entry.Value.ValueKind == JsonValueKind.Object &&
                entry.Value.TryGetProperty("path", out var path) && path.GetString() is { } folder &&
                Directory.Exists(folder))
                list.Add(new OneDriveAccount { Provider = "Dropbox", UserFolder = folder, AccountKey = entry.Name });
        }
    }
}
