using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace TouchPOS.Services;

/// <summary>
/// Packages the order history and settings (touchpos.db) plus the licence registration record
/// into one recoverable zip, and restores them from it.
/// </summary>
public static class BackupService
{
    private const string DbEntry = "touchpos.db";
    private const string LicenceEntry = "licence.json";

    // Full path of the database file in the working directory.
    private static string DbPath => Path.GetFullPath("touchpos.db");

    public static string SuggestedName() => $"TouchPOS-backup-{DateTime.Now:yyyy-MM-dd-HHmm}.zip";

    /// <summary>Copies the open database first so the backup is a complete, consistent snapshot even
    /// though the POS is holding the file open.</summary>
    public static string? Save(string zipPath)
    {
        // Random temp name, so two backups cannot collide on the snapshot file.
        string snapshot = Path.Combine(Path.GetTempPath(), $"touchpos-backup-{Guid.NewGuid():N}.db");
        try
        {
            if (!File.Exists(DbPath))
                return "There's nothing to back up yet.";

            using (var source = new SqliteConnection("Data Source=" + DbPath))
            using (var target = new SqliteConnection("Data Source=" + snapshot + ";Pooling=False"))
            {
                source.Open();
                target.Open();
                // SQLite's online backup copies a consistent image even while the till holds the
                // live file.
                source.BackupDatabase(target);
            }

            // ZipArchiveMode.Create fails on an existing file, so an older zip at that path is
            // replaced.
            if (File.Exists(zipPath)) File.Delete(zipPath);
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(snapshot, DbEntry);
                var licenceEntry = zip.CreateEntry(LicenceEntry);
                using var writer = new StreamWriter(licenceEntry.Open());
                // The licence record goes in as JSON text beside the database.
                writer.Write(JsonSerializer.Serialize(LicenseService.Instance.ExportRegistry()));
            }
            File.Delete(snapshot);
            return null;
        }
        catch (Exception ex)
        {
            // Clean-up is best effort so the real error message still reaches the cashier.
            try { File.Delete(snapshot); } catch { }
            return "Backup failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Extracts and validates everything *before* touching the live database, so a bad or wrong-file
    /// backup can never destroy the till's current orders — the cashier only ever sees an error.
    /// </summary>
    public static string? Restore(string zipPath)
    {
        // Restores extract to a temp file first; the live database is not touched until it has
        // passed the checks.
        string extracted = Path.Combine(Path.GetTempPath(), $"touchpos-restore-{Guid.NewGuid():N}.db");
        Dictionary<string, string>? licence = null;
        try
        {
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                var dbEntry = zip.GetEntry(DbEntry);
                // Missing the database entry means the zip is rejected outright; a missing licence
                // entry is allowed.
                if (dbEntry == null) return "This isn't a TouchPOS backup (choose the TouchPOS-backup-….zip file).";
                dbEntry.ExtractToFile(extracted, overwrite: true);
                var licenceEntry = zip.GetEntry(LicenceEntry);
                if (licenceEntry != null)
                {
                    using var reader = new StreamReader(licenceEntry.Open());
                    licence = JsonSerializer.Deserialize<Dictionary<string, string>>(reader.ReadToEnd());
                }
            }

            // The file has to actually be an order-history database.
            using (var check = new SqliteConnection("Data Source=" + extracted + ";Mode=ReadOnly;Pooling=False"))
            {
                check.Open();
                // Reading the Orders table fails on a file that is not SQLite or lacks the table,
                // sending it to the error path.
                using var probe = new SqliteCommand("SELECT COUNT(*) FROM Orders", check);
                probe.ExecuteScalar();
            }
        }
        catch (Exception ex)
        {
            // Clean-up is best effort so the real error message still reaches the cashier.
            try { File.Delete(extracted); } catch { }
            return "This backup can't be read: " + ex.Message;
        }

        try
        {
            // Pooled connections would keep the live file open and block the overwrite.
            SqliteConnection.ClearAllPools();

            // An SQLite journal left next to the old file would get applied on top of the restored one.
            foreach (var suffix in new[] { "-journal", "-wal", "-shm" })
                if (File.Exists(DbPath + suffix)) File.Delete(DbPath + suffix);

            // The licence is imported only after the database copy succeeds.
            File.Copy(extracted, DbPath, overwrite: true);
            File.Delete(extracted);
            if (licence != null) LicenseService.Instance.ImportRegistry(licence);
            return null;
        }
        catch (Exception ex)
        {
            try { File.Delete(extracted); } catch { }
            return "Restore failed: " + ex.Message;
        }
    }

    /// <summary>Relaunches from the same executable so the restored data loads cleanly.</summary>
    public static void Restart()
    {
        var exe = Environment.ProcessPath;
        if (exe != null)
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) ?? "" });
        // The new process starts before shutdown; if the path is unknown the app just closes.
        System.Windows.Application.Current.Shutdown();
    }
}
