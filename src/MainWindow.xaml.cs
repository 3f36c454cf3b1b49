/*
 * Implements the main window that lists managed folders, moves a chosen local folder into a
 * cloud-synced location and keeps extra mirror copies in other clouds. Startup detects cloud
 * accounts, offers rollback of unfinished migrations, reads the autostart checkbox from the
 * registry Run key and then fills the list from ConfigStore. RefreshList reloads _folders from
 * ConfigStore and builds Row objects bound to both the list view and the tile view, while file
 * statistics arrive later from background tasks. Adding, restoring, deleting a backup and editing
 * mirrors each run long work on a Task behind a ProgressWindow, then save _folders and refresh.
 * Closing the window only hides it to a tray icon unless exit was chosen from the tray menu.
 */
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using SyncAnyFolder.Models;
using SyncAnyFolder.Services;
using Application = System.Windows.Application;

namespace SyncAnyFolder;

public partial class MainWindow : Window
{
    /// <summary>
    /// Per-user Run key; a value here makes Windows start the program at logon, and ChkAutostart
    /// mirrors whether that value exists.
    /// </summary>
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "SyncAnyFolder";
    /// <summary>
    /// Set while LoadAutostartState assigns IsChecked from code, so ChkAutostart_Changed does not
    /// write the registry back in response to its own load.
    /// </summary>
    private bool _initializingAutostart;

    /// <summary>
    /// Replaced wholesale by every RefreshList from ConfigStore.Load, and saved back through
    /// ConfigStore.Save after each change, so edits made to the old list before a refresh are lost
    /// unless saved first.
    /// </summary>
    private List<ManagedFolder> _folders = [];
    private List<OneDriveAccount> _accounts = [];
    private System.Windows.Forms.NotifyIcon? _tray;
    /// <summary>
    /// Lets Closing tell a real exit from the user closing the window; only ExitApp sets it.
    /// </summary>
    private bool _reallyExit;
    /// <summary>
    /// Incremented by each RefreshList; background scans compare their captured value against it
    /// and drop results from an older refresh.
    /// </summary>
    private int _refreshGeneration;

    public MainWindow()
    {
        InitializeComponent();
        ApplyLanguage();
        InitTray();
        // The autostart value written by ChkAutostart_Changed passes "--autostart", so a logon
        // start shows nothing but the tray icon.
        var autostart = Environment.GetCommandLineArgs().Contains("--autostart");
        Loaded += (_, _) =>
        {
            // Init runs on Loaded rather than in the constructor so its message boxes and status
            // text have a loaded window to work with; hiding comes after it so startup prompts
            // still appear.
            Init();
            if (autostart) HideToTray();
        };
        Closing += (_, e) =>
        {
            if (_reallyExit) return;
            // Cancelling turns every close (title bar, Alt+F4) into hide-to-tray; ExitApp sets
            // _reallyExit first so its own Close goes through.
            e.Cancel = true;
            HideToTray();
        };
    }

    // XAML ma napisy polskie na sztywno — dla innych języków podmieniamy je na słownikowe.
    // Nagłówki kolumn są podmieniane po indeksie.
    private void ApplyLanguage()
    {
        if (L.Lang == "pl") return;
        BtnAdd.Content = L.T("addFolder");
        BtnRestore.Content = L.T("restoreFolder");
        BtnDeleteBackup.Content = L.T("deleteBackup");
        BtnRefresh.Content = L.T("refresh");
        BtnMirrors.Content = L.T("refreshMirrors");
        ChkAutostart.Content = L.T("autostart");
        HelpLinkText.Text = L.T("help");
        ProductLinkText.Text = L.T("productPage");
        HeadTitle.Text = L.T("headTitle");
        BtnViewList.Content = L.T("viewList");
        BtnViewTiles.Content = L.T("viewTiles");
        BannerTitle.Text = L.T("bannerTitle");
        BannerDesc.Text = L.T("bannerDesc");
        StatusText.Text = L.T("checking");
        if (FolderList.View is GridView gv)
        {
            // Keys are matched to GridView columns by position, so reordering columns in XAML
            // needs the same reorder here; columns past the seventh keep their XAML header.
            string[] keys = ["colFolder", "colCloudPath", "colClouds", "colState", "colChange", "colFiles", "colSize"];
            for (var i = 0; i < gv.Columns.Count && i < keys.Length; i++)
                gv.Columns[i].Header = L.T(keys[i]);
        }
    }

    private void ProductLink_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("https://vendor.example/produkty/any-folder-sync.html")
                { UseShellExecute = true });
        }
        catch { /* brak przeglądarki — trudno, nie wywalajmy okna */ }
    }

    /// <summary>
    /// The tray menu and double-click are the only way back to a hidden window, and "trayExit" is
    /// the only path that really closes the program.
    /// </summary>
    private void InitTray()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add(L.T("trayOpen"), null, (_, _) => ShowFromTray());
        menu.Items.Add(L.T("trayExit"), null, (_, _) => ExitApp());
        System.Drawing.Icon trayIcon;
        try
        {
            // Icon lookup falls back in order: app.ico beside the executable, then the icon
            // embedded in the running executable, then the stock application icon; any exception,
            // such as an empty ExePath, also lands on the stock icon.
            var exeIcon = Path.Combine(AppContext.BaseDirectory, "app.ico");
            trayIcon = File.Exists(exeIcon) ? new System.Drawing.Icon(exeIcon)
                : System.Drawing.Icon.ExtractAssociatedIcon(ExePath) ?? System.Drawing.SystemIcons.Application;
        }
        catch { trayIcon = System.Drawing.SystemIcons.Application; }
        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = trayIcon,
            Text = L.T("app"),
            Visible = true,
            ContextMenuStrip = menu
        };
        _tray.DoubleClick += (_, _) => ShowFromTray();
    }

    private void HideToTray()
    {
        Hide();
        _tray?.ShowBalloonTip(1500, L.T("app"), L.T("trayBalloon"),
            System.Windows.Forms.ToolTipIcon.Info);
    }

    private void ShowFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
        // Reloads the list on each reopen, since folders or backups on disk may have changed while
        // the window was hidden.
        RefreshList();
    }

    private void ExitApp()
    {
        _reallyExit = true;
        // Disposing removes the icon from the notification area right away instead of leaving it
        // behind after the process ends.
        _tray?.Dispose();
        _tray = null;
        Close();
    }

    private static string ExePath => Environment.ProcessPath ?? "";

    private void LoadAutostartState()
    {
        _initializingAutostart = true;
        using var run = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        // Only a string value counts as enabled; a missing key, missing value or value of another
        // type leaves the box unchecked.
        ChkAutostart.IsChecked = run?.GetValue(RunValueName) is string;
        _initializingAutostart = false;
    }

    private void ChkAutostart_Changed(object sender, RoutedEventArgs e)
    {
        if (_initializingAutostart) return;
        try
        {
            // CreateSubKey opens the key, or creates it if absent, with write access, which
            // OpenSubKey without a writable flag would not give.
            using var run = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (ChkAutostart.IsChecked == true)
                run.SetValue(RunValueName, $"\"{ExePath}\" --autostart");
            else
                run.DeleteValue(RunValueName, false);
        }
        catch (Exception ex)
        {
            StyledMessageBox.Show(L.T("mAutostartErr", ex.Message), L.T("tError"));
        }
    }

    // ---------------------------------------------------------------- state

    private void Init()
    {
        _accounts = OneDriveDetector.GetAllAccounts();
        // With no accounts there is nowhere to move a folder, so adding is disabled; existing
        // entries still load and can be restored.
        if (_accounts.Count == 0)
        {
            StatusText.Text = L.T("noClouds");
            BtnAdd.IsEnabled = false;
        }
        else
        {
            List<string> accInfo = [];
            // One running-state note is added per provider that has at least one account, e.g. two
            // OneDrive accounts yield a single "OneDrive: ✔" entry.
            if (_accounts.Any(a => a.Provider == "OneDrive"))
                accInfo.Add($"OneDrive: {(OneDriveDetector.IsOneDriveRunning() ? "✔" : L.T("clientOff"))}");
            if (_accounts.Any(a => a.Provider == "Google Drive"))
                accInfo.Add($"Google Drive: {(OneDriveDetector.IsGoogleDriveRunning() ? "✔" : L.T("clientOff"))}");
            if (_accounts.Any(a => a.Provider == "Dropbox"))
                accInfo.Add($"Dropbox: {(OneDriveDetector.IsDropboxRunning() ? "✔" : L.T("clientOff"))}");
            StatusText.Text = L.T("accounts", string.Join(";  ", _accounts.Select(a => a.ToString())), string.Join("   ", accInfo));
        }

        // Niedokończone migracje z poprzedniego uruchomienia (awaria?).
        foreach (var j in ConfigStore.GetIncompleteJournals())
        {
            // Each leftover journal is asked about separately; answering No leaves it in place, so
            // the same prompt returns on the next start.
            if (StyledMessageBox.Show(
                    L.T("mIncomplete", j.OriginalPath, j.OneDrivePath, j.State),
                    L.T("tIncomplete"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                MigrationService.TryRollback(j);
                StyledMessageBox.Show(L.T("mRolledBack"));
            }
        }

        LoadAutostartState();
        // RefreshList is what fills _folders, so the mirror check below must come after it.
        RefreshList();

        // Mirrory: synchronizacja w tle, potem zapis konfiguracji.
        if (_folders.Any(f => f.Mirrors.Count > 0))
        {
            // Fire-and-forget: no progress window and exceptions are swallowed, so a startup
            // mirror failure is silent; the save is marshalled back to the UI thread through the
            // Dispatcher.
            _ = Task.Run(() =>
            {
                try
                {
                    var changed = MirrorService.SyncAll(_folders, null, default);
                    Dispatcher.BeginInvoke(() =>
                    {
                        ConfigStore.Save(_folders);
                        // SyncAll's return value is used as a change count; only a positive count
                        // triggers a second list refresh.
                        if (changed > 0) RefreshList();
                    });
                }
                catch { }
            });
        }
    }

    private void RefreshList()
    {
        // Everything that reads _folders afterwards (Selected, duplicates check, mirror buttons)
        // sees this freshly loaded list, not objects from earlier refreshes.
        _folders = ConfigStore.Load();

        // 1) Szybkie, natychmiastowe wiersze — state/backup nie wymagają skanowania folderu.
        var rows = _folders.Select(f => new Row
        {
            Folder = f,
            Status = !Directory.Exists(f.OneDrivePath) ? L.T("stNoCloud") :
                     JunctionPoint.IsJunction(f.OriginalPath) ? L.T("stActive") : L.T("stBroken"),
            BackupInfo = f.BackupPath != null && Directory.Exists(f.BackupPath) ? L.T("copyYes") : "—"
        }).ToList();
        // Both views share the same Row objects, so one background update shows in list and tiles
        // alike.
        FolderList.ItemsSource = rows;
        FolderTiles.ItemsSource = rows;

        // 2) Kosztowne: pliki + rozmiar + ostatnia zmiana — w tle, wartości spadają
        //    do wierszy asynchronicznie. Nowsze odświeżenie unieważnia stare skany.
        var gen = ++_refreshGeneration;
        // One Task per row, so large folders scan in parallel and each row fills in as soon as its
        // own scan finishes.
        foreach (var row in rows)
        {
            _ = Task.Run(() =>
            {
                try
                {
                    var (count, bytes, newest) = FolderStats(row.Folder.OneDrivePath);
                    // Example: refresh A gets gen 1, refresh B gets gen 2; A's scans finishing
                    // later see 1 != 2 and discard their numbers instead of writing stale values.
                    if (gen != _refreshGeneration) return; // odświeżono w międzyczasie
                    Dispatcher.BeginInvoke(() =>
                    {
                        row.FileCount = count.ToString("N0");
                        row.Size = MigrationService.FormatBytes(bytes);
                        row.LastSync = newest == DateTime.MinValue ? "—" : newest.ToString("yyyy-MM-dd HH:mm");
                    });
                }
                catch
                {
                    // Any scan failure, such as an access-denied subfolder, marks all three
                    // columns "?" rather than showing partial totals.
                    Dispatcher.BeginInvoke(() => { row.FileCount = "?"; row.Size = "?"; row.LastSync = "?"; });
                }
            });
        }
    }

    // Jeden przejazd po folderze.
    private static (int count, long bytes, DateTime newest) FolderStats(string root)
    {
        int count = 0;
        long bytes = 0;
        var newest = DateTime.MinValue;
        // A missing root yields (0, 0, MinValue), which RefreshList shows as "0", a zero size and
        // "—".
        if (Directory.Exists(root))
            AddStats(new DirectoryInfo(root), ref count, ref bytes, ref newest);
        return (count, bytes, newest);
    }

    /// <summary>
    /// Recursive depth-first walk that accumulates through ref parameters, so the whole tree is
    /// counted in one pass without building intermediate lists.
    /// </summary>
    private static void AddStats(DirectoryInfo dir, ref int count, ref long bytes, ref DateTime newest)
    {
        foreach (var e in dir.EnumerateFileSystemInfos())
        {
            if (e is DirectoryInfo d)
            {
                // Directories with the ReparsePoint attribute (junctions, symlinks) are not
                // entered, so a link pointing back up the tree cannot recurse forever and linked
                // content is not counted twice; such links add nothing to the totals.
                if ((d.Attributes & FileAttributes.ReparsePoint) == 0)
                    AddStats(d, ref count, ref bytes, ref newest);
            }
            else if (e is FileInfo f)
            {
                count++;
                bytes += f.Length;
                // LastWriteTime is local time; the newest write across all files becomes the "last
                // change" column.
                if (f.LastWriteTime > newest) newest = f.LastWriteTime;
            }
        }
    }

    /// <summary>
    /// Each view keeps its own selection, so only the visible one decides; a row picked in tiles is
    /// ignored after switching to list view.
    /// </summary>
    private ManagedFolder? Selected =>
        (FolderList.Visibility == Visibility.Visible
            ? FolderList.SelectedItem as Row
            : FolderTiles.SelectedItem as Row)?.Folder;

    private void BtnViewList_Click(object sender, RoutedEventArgs e)
    {
        FolderList.Visibility = Visibility.Visible;
        FolderTiles.Visibility = Visibility.Collapsed;
    }

    private void BtnViewTiles_Click(object sender, RoutedEventArgs e)
    {
        FolderList.Visibility = Visibility.Collapsed;
        FolderTiles.Visibility = Visibility.Visible;
    }

    // ---------------------------------------------------------------- add folder
    private async void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = L.T("pickFolder") };
        if (dlg.ShowDialog(this) != true) return;
        // Trimming the trailing backslash keeps later name logic working, e.g. "D:\Projects\"
        // becomes "D:\Projects" so Path.GetFileName returns "Projects" instead of an empty string.
        var source = dlg.FolderName.TrimEnd('\\');

        Environment.CurrentDirectory = AppContext.BaseDirectory;

        var blacklistReason = PreScanner.CheckBlacklist(source, _accounts);
        if (blacklistReason != null)
        {
            StyledMessageBox.Show(blacklistReason, L.T("tCantAdd"), icon: MessageBoxImage.Warning);
            return;
        }
        // Duplicates are checked case-insensitively against the list from the last RefreshList,
        // matching Windows path comparison.
        if (_folders.Any(f => f.OriginalPath.Equals(source, StringComparison.OrdinalIgnoreCase)))
        {
            StyledMessageBox.Show(L.T("mAlreadyManaged"));
            return;
        }

        // 0) Wybór chmur — okno wyboru tylko gdy kont jest kilka. Pierwsza wybrana
        //    chmura jest główna, pozostałe dostają lustra.
        List<OneDriveAccount> chosen;
        // With a single account no dialog appears and that account becomes the primary with no
        // mirrors.
        if (_accounts.Count == 1)
            chosen = [_accounts[0]];
        else
        {
            var selectedAccounts = PickAccounts();
            if (selectedAccounts == null || selectedAccounts.Count == 0) return; // anulowano albo nic nie zaznaczono
            chosen = selectedAccounts;
        }
        // The primary is the first checked account in _accounts order, not click order; the rest
        // become mirror targets.
        var account = chosen[0];
        List<OneDriveAccount> mirrorAccounts = chosen.Skip(1).ToList();

        // 1) Cel w chmurze nie może jeszcze istnieć; klient chmury powinien działać.
        var target = Path.Combine(account.UserFolder, "Foldery komputera", Environment.MachineName,
            Path.GetFileName(source));
        if (Directory.Exists(target))
        {
            StyledMessageBox.Show(L.T("mNameConflict", target), L.T("tNameConflict"));
            return;
        }
        // The client check matches by provider name; any provider other than Google Drive and
        // Dropbox is checked as OneDrive. A stopped client only warns, and answering Yes
        // continues.
        if (!(account.Provider switch { "Google Drive" => OneDriveDetector.IsGoogleDriveRunning(), "Dropbox" => OneDriveDetector.IsDropboxRunning(), _ => OneDriveDetector.IsOneDriveRunning() })
            && StyledMessageBox.Show(L.T("mClientOff", account.Provider), L.T("tClientOff", account.Provider),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        var exclusions = AskExclusions();
        // Null means the exclusions dialog was cancelled; an empty set is a valid answer meaning
        // exclude nothing.
        if (exclusions == null) return;

        // 2) Pre-skan (okno progresu, tani).
        var progressWin = new ProgressWindow(L.T("tScan")) { Owner = this };
        PreScanResult? scan = null;
        Exception? scanErr = null;
        var scanTask = Task.Run(() =>
        {
            try
            {
                // Scan runs off the UI thread and reports text through Progress, which posts back
                // to the thread that created it; cancelling the progress window signals
                // progressWin.Token.
                scan = PreScanner.Scan(source, target, exclusions,
                    new Progress<string>(m => progressWin.Report(m)), progressWin.Token);
            }
            catch (Exception ex) { scanErr = ex; }
        });
        progressWin.RunUntil(scanTask);
        // A cancelled scan ends the add silently; other scan errors are shown and also end it.
        if (scanErr is OperationCanceledException) return;
        if (scanErr != null) { StyledMessageBox.Show(scanErr.Message, L.T("tScanErr")); return; }

        // scan is read as non-null here because the task either assigned it or recorded scanErr,
        // and both error cases returned above.
        var report = L.T("sumFmt",
                source,
                target,
                scan!.FileCount,
                scan.DirCount,
                MigrationService.FormatBytes(scan.TotalBytes)) +
            (MigrationService.IsSameVolume(source, target)
                ? L.T("sumSameVol")
                : L.T("sumCrossVol"));

        // Blocking issues stop the add with the full error list; warnings only get a confirmation,
        // trimmed to the first 15 lines so the dialog stays readable.
        if (scan.HasBlockingIssues)
        {
            StyledMessageBox.Show(report + L.T("blockHdr") + string.Join("\n", scan.Errors),
                L.T("tCantMigrate"), icon: MessageBoxImage.Error);
            return;
        }

        var warnings = scan.Warnings.Count > 0
            ? L.T("warnHdr") + string.Join("\n", scan.Warnings.Take(15))
            : "";
        if (StyledMessageBox.Show(report + warnings + L.T("confirmSpace"),
                L.T("tConfirm"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // 3) Procesy blokujące pliki (próbka do 512 plików), potem próbna zmiana
        //    nazwy folderu, która wychwytuje pozostałe blokady.
        var sampleFiles = Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories).Take(512);
        // Take(512) is lazy, so the directory walk happens inside the Task and stops after 512
        // files; locks on files beyond that sample are left to the rename probe below.
        var lockers = await Task.Run(() => RestartManagerHelper.GetLockingProcesses(sampleFiles));
        if (lockers.Count > 0 && StyledMessageBox.Show(
                L.T("mLocking", string.Join("\n", lockers)),
                L.T("tLocking"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        var probe = source + ".sqf-probe";
        try
        {
            // A folder rename fails if any process holds a handle inside it, so moving to
            // "<source>.sqf-probe" and straight back detects locks the sample missed without
            // changing anything when it succeeds.
            Directory.Move(source, probe);
            Directory.Move(probe, source);
        }
        catch (Exception)
        {
            // Only when the first move succeeded and the move back failed does the folder sit
            // under the probe name; this tries once more to restore the original name.
            if (Directory.Exists(probe) && !Directory.Exists(source))
                try { Directory.Move(probe, source); } catch { /* awaryjnie — trudno */ }
            StyledMessageBox.Show(L.T("mInUse"), L.T("tInUse"), icon: MessageBoxImage.Warning);
            return;
        }

        // 4) Pytanie o placeholdery (tylko OneDrive).
        var pin = account.Provider == "OneDrive" && StyledMessageBox.Show(
                      L.T("qOnDemand"),
                      L.T("qOnDemandTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        // Google Drive accounts other than the one keyed "GDrive-Mirror" get an information notice
        // only; the migration itself is not changed by it.
        if (account.Provider == "Google Drive" && account.AccountKey != "GDrive-Mirror")
            StyledMessageBox.Show(L.T("mGdriveOffline"),
                L.T("tGdriveOffline"), icon: MessageBoxImage.Information);

        // 5) Migracja.
        var winm = new ProgressWindow(L.T("opProgressTitle")) { Owner = this };
        ManagedFolder? added = null;
        Exception? err = null;
        var t = Task.Run(() =>
        {
            try
            {
                added = MigrationService.Migrate(source, target, pin, scan,
                    new Progress<MigrationProgress>(p => winm.Report(p.Message, p.Percent)),
                    winm.Token, exclusions);
            }
            catch (Exception ex) { err = ex; }
        });
        // Any migration exception, cancellation included, is reported as failure; added stays null
        // then and nothing is saved.
        winm.RunUntil(t);
        if (err != null)
        {
            StyledMessageBox.Show(L.T("mMigFailed", err.Message), L.T("tMigError"), icon: MessageBoxImage.Error);
        }
        else if (added != null)
        {
            added.Provider = account.Provider;
            // Mirrory = pozostałe wybrane chmury; pierwsza synchronizacja od razu.
            foreach (var acc in mirrorAccounts)
                added.Mirrors.Add(new MirrorTarget
                {
                    Provider = acc.Provider,
                    Path = Path.Combine(acc.UserFolder, "Foldery komputera",
                        Environment.MachineName, Path.GetFileName(source))
                });
            _folders.Add(added);
            // Saved before the first mirror sync so the migrated folder is recorded even if that
            // sync fails or is cancelled; the second save after it keeps whatever the sync left on
            // the folder.
            ConfigStore.Save(_folders);
            if (added.Mirrors.Count > 0)
            {
                var mirwin = new ProgressWindow(L.T("tFirstMirror")) { Owner = this };
                Exception? mirrorErr = null;
                var mirtask = Task.Run(() =>
                {
                    try
                    {
                        MirrorService.SyncFolder(added,
                            new Progress<MigrationProgress>(p => mirwin.Report(p.Message, p.Percent)),
                            mirwin.Token);
                    }
                    catch (Exception ex) { mirrorErr = ex; }
                });
                mirwin.RunUntil(mirtask);
                if (mirrorErr is not null and not OperationCanceledException)
                    StyledMessageBox.Show(mirrorErr.Message, L.T("tError"), icon: MessageBoxImage.Error);
                ConfigStore.Save(_folders);
            }
            var backupNote = added.BackupPath != null ? L.T("mBackupNote", added.BackupPath) : "";
            StyledMessageBox.Show(L.T("mDone", source) + backupNote,
                L.T("doneTitle"), icon: MessageBoxImage.Information);
        }
        RefreshList();
    }

    /// <summary>Nazwy folderów do pominięcia, po jednej w linii. null = anulowano.</summary>
    private HashSet<string>? AskExclusions()
    {
        // Prefilled with three common build and repository folder names; the user can edit or
        // clear them.
        var tb = new TextBox
        {
            AcceptsReturn = true, MinHeight = 90, Margin = new Thickness(0, 8, 0, 8),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Text = "node_modules\r\n.next\r\n.git"
        };
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = L.T("dlgExclText"), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(tb);
        if (!StyledDialog.Show(this, L.T("dlgExcl"), panel, L.T("btnNext")))
            return null;
        // Lines are split on CR and LF, trimmed and blanks dropped, e.g. " node_modules
        // \r\n\r\n.GIT" gives {"node_modules", ".GIT"}, and the case-insensitive set also matches
        // ".git".
        return tb.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Wybór chmury głównej (pierwsza zaznaczona) + ewentualne miejsca na lustra.</summary>
    private List<OneDriveAccount>? PickAccounts()
    {
        var boxes = new List<(CheckBox box, OneDriveAccount acc)>();
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = L.T("dlgWhereText"), TextWrapping = TextWrapping.Wrap });
        foreach (var a in _accounts)
        {
            var cb = new CheckBox
            {
                Content = a.ToString(),
                Margin = new Thickness(0, 10, 0, 0),
                IsChecked = boxes.Count == 0
            };
            boxes.Add((cb, a));
            panel.Children.Add(cb);
        }
        if (!StyledDialog.Show(this, L.T("dlgWhere"), panel, L.T("btnNext")))
            return null;
        var selectedAccs = boxes.Where(c => c.box.IsChecked == true).Select(c => c.acc).ToList();
        // Confirming with nothing checked shows a message and returns null, which BtnAdd_Click
        // treats the same as cancel.
        if (selectedAccs.Count == 0) { StyledMessageBox.Show(L.T("mNoCloudSel")); return null; }
        return selectedAccs;
    }

    // ---------------------------------------------------------------- restore
    private void BtnRestore_Click(object sender, RoutedEventArgs e)
    {
        var f = Selected;
        if (f == null) { StyledMessageBox.Show(L.T("mSelectRow")); return; }
        if (StyledMessageBox.Show(L.T("mRestoreConfirm", f.OriginalPath),
                L.T("tRestore"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        ProgressWindow win = new ProgressWindow(L.T("tRestore")) { Owner = this };
        Exception? err = null;
        var t = Task.Run(() =>
        {
            try
            {
                // f is the Selected folder captured before the dialog, so a refresh during the
                // restore cannot change which folder is restored.
                MigrationService.Restore(f, new Progress<MigrationProgress>(p => win.Report(p.Message, p.Percent)), win.Token);
            }
            catch (Exception ex) { err = ex; }
        });
        win.RunUntil(t);
        if (err != null)
        {
            StyledMessageBox.Show(L.T("mRestoreFailed", err.Message),
                L.T("tError"), icon: MessageBoxImage.Error);
        }
        else
        {
            // Removal is by Id, not by reference, because f may come from an older list than the
            // current _folders.
            _folders.RemoveAll(x => x.Id == f.Id);
            ConfigStore.Save(_folders);
            StyledMessageBox.Show(L.T("mRestored"), L.T("doneTitle"));
        }
        RefreshList();
    }

    // ---------------------------------------------------------------- backup
    private void BtnDeleteBackup_Click(object sender, RoutedEventArgs e)
    {
        var f = Selected;
        // The button does nothing useful without an existing backup folder; a path recorded but
        // already deleted counts as no backup.
        if (f?.BackupPath == null || !Directory.Exists(f.BackupPath))
        {
            StyledMessageBox.Show(L.T("mNoBackup"));
            return;
        }
        if (StyledMessageBox.Show(L.T("mDelBackupConfirm", f.BackupPath),
                L.T("tDelBackup"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        try
        {
            // A junction is refused before deleting so a recursive delete is never started on a
            // link.
            if (JunctionPoint.IsJunction(f.BackupPath))
                throw new IOException(L.T("exBackupIsLink"));
            Directory.Delete(f.BackupPath, true);
            // BackupPath is cleared and saved only after the delete succeeds; on any failure the
            // config keeps the old path.
            f.BackupPath = null;
            ConfigStore.Save(_folders);
        }
        catch (Exception ex)
        {
            StyledMessageBox.Show(ex.Message, L.T("tError"));
        }
        RefreshList();
    }

    private void BtnRefresh_Click(object sender, RoutedEventArgs e) => RefreshList();

    private void BtnMirrors_Click(object sender, RoutedEventArgs e)
    {
        if (!_folders.Any(f => f.Mirrors.Count > 0))
        {
            StyledMessageBox.Show(L.T("mNoMirrors"));
            return;
        }
        var winm = new ProgressWindow(L.T("tMirrorsRefresh")) { Owner = this };
        Exception? mirrorErr = null;
        var tm = Task.Run(() =>
        {
            try
            {
                // Syncs every folder with mirrors; the config is saved afterwards even after an
                // error or cancellation so partial progress is kept.
                MirrorService.SyncAll(_folders,
                    new Progress<MigrationProgress>(p => winm.Report(p.Message, p.Percent)), winm.Token);
            }
            catch (Exception ex) { mirrorErr = ex; }
        });
        winm.RunUntil(tm);
        if (mirrorErr is not null and not OperationCanceledException)
            StyledMessageBox.Show(mirrorErr.Message, L.T("tError"), icon: MessageBoxImage.Error);
        ConfigStore.Save(_folders);
        RefreshList();
    }

    /// <summary>
    /// Edytuje listę mirrorów folderu: zaznacz dodatkowe chmury, gdzie ma powstać
    /// kopia. Przy odznaczeniu pyta o skasowanie.
    /// </summary>
    private void EditClouds_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the Row it sits in; anything else is ignored.
        if ((sender as Button)?.Tag is not Row row) return;
        var folder = row.Folder;

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock
        {
            Text = L.T("dlgCloudsText", folder.OriginalPath),
            TextWrapping = TextWrapping.Wrap
        });

        // Główna chmura jest zablokowana; pozostałe — lustra:
        // zaznaczone = mirror, odznaczenie mirrora = usunięcie.
        var boxes = new List<(CheckBox box, OneDriveAccount acc)>();
        foreach (var acc in _accounts)
        {
            // An account is the primary when the folder's cloud path lies inside its UserFolder;
            // that box is checked and disabled so the primary cannot be turned into or removed as
            // a mirror.
            var isPrimary = PreScanner.IsSameOrInside(folder.OneDrivePath, acc.UserFolder);
            // A mirror belongs to an account by the same containment test, so a mirror stored
            // under another path layout in that account is still recognised.
            var hasMirror = folder.Mirrors.Any(m => PreScanner.IsSameOrInside(m.Path, acc.UserFolder));
            var cb = new CheckBox
            {
                Content = acc + (isPrimary ? L.T("primarySuffix") : ""),
                IsChecked = isPrimary || hasMirror,
                IsEnabled = !isPrimary,
                Margin = new Thickness(0, 10, 0, 0)
            };
            boxes.Add((cb, acc));
            panel.Children.Add(cb);
        }

        if (!StyledDialog.Show(this, L.T("dlgClouds"), panel, L.T("btnSave"))) return;

        var changed = false;
        foreach (var (box, acc) in boxes)
        {
            if (PreScanner.IsSameOrInside(folder.OneDrivePath, acc.UserFolder))
                continue; // chmura główna nietykalna
            var existing = folder.Mirrors.FirstOrDefault(m =>
                PreScanner.IsSameOrInside(m.Path, acc.UserFolder));
            // Only state changes act: newly checked adds a mirror, newly unchecked removes one,
            // and unchanged boxes leave Mirrors alone.
            if (box.IsChecked == true && existing == null)
            {
                folder.Mirrors.Add(new MirrorTarget
                {
                    Provider = acc.Provider,
                    Path = Path.Combine(acc.UserFolder, "Foldery komputera",
                        Environment.MachineName, Path.GetFileName(folder.OriginalPath))
                });
                changed = true;
            }
            else if (box.IsChecked == false && existing != null)
            {
                // The mirror leaves the list before the delete question, so declining or a failed
                // delete still drops it from the config and leaves its files on disk.
                folder.Mirrors.Remove(existing);
                changed = true;
                if (Directory.Exists(existing.Path) && StyledMessageBox.Show(
                        L.T("mMirrorRemoveAsk", existing.Path),
                        L.T("tMirrorRemove"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    try { Directory.Delete(existing.Path, true); }
                    catch (Exception ex) { StyledMessageBox.Show(L.T("mMirrorDelFail", ex.Message), L.T("tError")); }
                }
            }
        }
        // No change means no save and no sync.
        if (!changed) return;
        ConfigStore.Save(_folders);

        // Dopisane chmury dostają pełny komplet plików od razu (pasek postępu).
        if (folder.Mirrors.Count > 0)
        {
            var pw = new ProgressWindow(L.T("tMirrorsUpdate")) { Owner = this };
            Exception? mirrorErr = null;
            var task = Task.Run(() =>
            {
                // SyncFolder covers all remaining mirrors of this folder, which gives newly added
                // ones their first full copy.
                try { MirrorService.SyncFolder(folder,
                          new Progress<MigrationProgress>(p => pw.Report(p.Message, p.Percent)), pw.Token); }
                catch (Exception ex) { mirrorErr = ex; }
            });
            pw.RunUntil(task);
            if (mirrorErr is not null and not OperationCanceledException)
                StyledMessageBox.Show(mirrorErr.Message, L.T("tError"), icon: MessageBoxImage.Error);
            ConfigStore.Save(_folders);
        }
        RefreshList();
    }

    private void HelpLink_Click(object sender, RoutedEventArgs e)
    {
        StyledMessageBox.Show(L.T("helpText"), L.T("helpTitle"), icon: MessageBoxImage.Information);
    }

    /// <summary>
    /// Both the banner button and a click anywhere on the banner open the same page in the default
    /// browser; failures are ignored.
    /// </summary>
    private void BannerButton_Click(object sender, RoutedEventArgs e) => OpenLorrino();
    private void Banner_Click(object sender, MouseButtonEventArgs e) => OpenLorrino();
    private void OpenLorrino()
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://vendor.example") { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>
    /// Display wrapper for one ManagedFolder; only the three scan-filled values raise
    /// PropertyChanged, the rest are fixed once the row is built.
    /// </summary>
    private class Row : System.ComponentModel.INotifyPropertyChanged
    {
        public required ManagedFolder Folder { get; init; }
        public string OriginalPath => Folder.OriginalPath;
        public string OneDrivePath => Folder.OneDrivePath;
        public string FolderName => Path.GetFileName(Folder.OriginalPath);
        /// <summary>
        /// Example: primary "OneDrive" with two mirrors shows "OneDrive" followed by the
        /// mirrorsSuffix text for 2; with none it shows just the provider.
        /// </summary>
        public string Clouds => Folder.Provider + (Folder.Mirrors.Count > 0 ? L.T("mirrorsSuffix", Folder.Mirrors.Count) : "");
        public string Status { get; init; } = "";
        public string BackupInfo { get; init; } = "";

        // Wartości domyślnie „…”, uzupełniane przez skan w tle (RefreshList).
        private string _lastSync = "…";
        private string _fileCount = "…";
        private string _size = "…";
        /// <summary>
        /// Setters notify so the bound cells update when RefreshList's background scan posts values
        /// through the Dispatcher.
        /// </summary>
        public string LastSync { get => _lastSync; set { _lastSync = value; Notify(nameof(LastSync)); } }
        public string FileCount { get => _fileCount; set { _fileCount = value; Notify(nameof(FileCount)); } }
        public string Size { get => _size; set { _size = value; Notify(nameof(Size)); } }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raised on whatever thread sets the property; RefreshList only sets these from the
        /// Dispatcher, so handlers run on the UI thread.
        /// </summary>
        private void Notify(string n) => PropertyChanged?.Invoke(this, new(n));
    }
}
