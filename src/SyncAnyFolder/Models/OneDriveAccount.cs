namespace SyncAnyFolder.Models;

/// <summary>A cloud client's folder: OneDrive, Google Drive or Dropbox.</summary>
public class OneDriveAccount
{
    /// <summary>"OneDrive", "Google Drive" or "Dropbox".</summary>
    public string Provider { get; set; } = "";
    public string UserFolder { get; set; } = "";
    public string AccountKey { get; set; } = "";

    public override string ToString() => $"{Provider} ({UserFolder})";
}
