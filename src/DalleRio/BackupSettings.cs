/*
 * Keeps one store's automatic backup settings in a JSON file under the app data root and runs at
 * most one database backup per local day into a folder the user picks. The constructor loads the
 * settings; Start launches RunIfDueAsync in the background, which skips the backup when no folder
 * is set or the last success was today, while RunNowAsync forces a backup. Runs and Configure all
 * take the same one-slot semaphore, so settings changes, the backup write, pruning and the
 * settings save happen one at a time. Errors from the backup and pruning go into LastError and are
 * saved rather than thrown.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DalleRio.Core;

namespace DalleRio;

/// <summary>
/// An empty Destination means backups are off. LastSuccess holds a round-trip timestamp string or
/// null, and LastError holds a message or null.
/// </summary>
internal sealed record BackupSettings(string Destination, int RetentionDays, string LastSuccess, string LastError)
{
    public static BackupSettings Empty => new("", 30, null, null);
    public bool Enabled => Destination.Length > 0;
}

internal sealed class BackupScheduler : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly ShopDatabase db;
    private readonly StoreLicense store;
    private readonly string settingsPath;
    /// <summary>
    /// A one-slot lock shared by RunAsync and Configure.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose, so that waits on the gate end instead of hanging.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Always replaced by a whole new record and never changed in place, so a caller that copies it
    /// to a local gets a consistent snapshot.
    /// </summary>
    private BackupSettings settings;

    public BackupScheduler(ShopDatabase db, StoreLicense store)
    {
        this.db = db;
        this.store = store;
        var storeRoot = Path.Combine(App.DataRoot, "stores", store.StoreId.ToString("N"));
        settingsPath = Path.Combine(storeRoot, "backup-settings.json");
        settings = Load();
    }

    public BackupSettings Settings => settings;

    /// <summary>
    /// The returned task is discarded. Cancellation caused by disposal is swallowed inside
    /// RunIfDueSafelyAsync.
    /// </summary>
    public void Start() => _ = RunIfDueSafelyAsync();

    private async Task RunIfDueSafelyAsync()
    {
        try
        {
            await RunIfDueAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
    }

    public async Task<BackupSettings> RunIfDueAsync()
    {
        var current = settings;
        // The comparison uses local calendar dates. For example, a success at 23:50 yesterday and
        // a check at 00:10 today fall on different days, so the backup runs again.
        if (!current.Enabled || SameLocalDay(current.LastSuccess, DateTimeOffset.Now))
            return current;
        return await RunAsync().ConfigureAwait(false);
    }

    public async Task<BackupSettings> RunNowAsync()
    {
        if (!settings.Enabled)
            throw new ShopException("اختار مجلد النسخ التلقائي الأول.");
        return await RunAsync().ConfigureAwait(false);
    }

    public void Configure(string destination)
    {
        destination = destination.Trim();
        if (destination.Length == 0)
            throw new ShopException("اختار مجلد النسخ التلقائي.");
        // Relative input is resolved against the current directory. CreateDirectory throws for a
        // folder that cannot be created, before any setting changes.
        destination = Path.GetFullPath(destination);
        Directory.CreateDirectory(destination);
        // Waits for a running backup, so its result cannot overwrite the new folder and the two
        // saves never share the temp file.
        gate.Wait(lifetime.Token);
        try
        {
            // Retention goes back to 30 days and LastSuccess is kept, so changing the folder on a
            // day that already had a backup does not make RunIfDueAsync run again that day.
            settings = settings with { Destination = destination, RetentionDays = 30, LastError = null };
            Save(settings);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<BackupSettings> RunAsync()
    {
        // Serialises runs and Configure, so a scheduled backup and a manual "run now" never write or
        // prune at the same time.
        await gate.WaitAsync(lifetime.Token).ConfigureAwait(false);
        try
        {
            // Works from one snapshot, so the file name, the prune folder and the new record all
            // come from the same settings.
            var current = settings;
            var day = DateTimeOffset.Now;
            // One file per store per local day, for example DalleRio-<id>-2024-03-05.smbackup. The
            // pattern must keep matching the Prune filter.
            var file = Path.Combine(
                current.Destination,
                $"DalleRio-{store.StoreId:N}-{day:yyyy-MM-dd}.smbackup");
            try
            {
                Directory.CreateDirectory(current.Destination);
                // Runs the backup on the thread pool. The token only stops the task if it has not
                // started yet.
                await Task.Run(() => db.CreateBackup(file), lifetime.Token).ConfigureAwait(false);
                // Pruning runs only after the new backup succeeded, so a failed run never deletes
                // old copies.
                Prune(current.Destination, current.RetentionDays);
                // The "O" format includes the offset, which SameLocalDay needs to parse the value
                // back into local time.
                settings = current with { LastSuccess = day.ToString("O"), LastError = null };
            }
            catch (Exception ex)
            {
                // LastSuccess stays unchanged, so the next due check tries again on the same day.
                settings = current with { LastError = ex.Message };
            }
            Save(settings);
            return settings;
        }
        finally
        {
            gate.Release();
        }
    }

    private BackupSettings Load()
    {
        try
        {
            // A missing file, or JSON that deserialises to null, gives the default settings.
            return File.Exists(settingsPath)
                && JsonSerializer.Deserialize<BackupSettings>(File.ReadAllText(settingsPath)) is { } value
                    ? value
                    : BackupSettings.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable or corrupt file gives disabled defaults with a message the UI can
            // show.
            return BackupSettings.Empty with { LastError = "تعذر قراءة إعدادات النسخ التلقائي." };
        }
    }

    private void Save(BackupSettings value)
    {
        // The file is written to a temp file next to the settings file and then moved over it, so
        // the settings file is only ever replaced by a complete copy.
        var temp = settingsPath + ".tmp";
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        File.WriteAllText(temp, JsonSerializer.Serialize(value, JsonOptions));
        AtomicFiles.MoveReplacing(temp, settingsPath);
    }

    private static void Prune(string destination, int retentionDays)
    {
        // The cutoff never drops below one day: a retention of 0 or less acts as 1. With 30 days,
        // any matching file last written more than 30×24 hours before now (UTC) is deleted.
        var oldest = DateTime.UtcNow.AddDays(-Math.Max(1, retentionDays));
        // The file age comes from the last write time, not from the date in the name. The pattern
        // matches backups of every store id in the folder.
        foreach (var file in Directory.EnumerateFiles(destination, "DalleRio-*.smbackup"))
            if (File.GetLastWriteTimeUtc(file) < oldest)
                File.Delete(file);
    }

    /// <summary>
    /// A null or unparseable value counts as a different day, so a backup runs.
    /// </summary>
    private static bool SameLocalDay(string value, DateTimeOffset now) =>
        value is not null && DateTimeOffset.TryParse(value, out var at)
        && at.LocalDateTime.Date == now.LocalDateTime.Date;

    public void Dispose()
    {
        // Cancelling first makes any caller waiting on the gate throw OperationCanceledException
        // before the gate is disposed.
        lifetime.Cancel();
        lifetime.Dispose();
        gate.Dispose();
    }
}
