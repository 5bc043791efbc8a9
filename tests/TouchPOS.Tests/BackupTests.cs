/*
 * Tests restoring a zipped backup over the live order database. Each test runs in a fresh temp
 * folder that becomes the process's working folder, holding a database with one paid order whose
 * bytes are kept. A refused restore can then be checked to leave the live file unchanged byte for
 * byte. The constructor builds this setup and Dispose undoes it.
 */
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using TouchPOS.Data;
using TouchPOS.Models;
using TouchPOS.Services;

namespace TouchPOS.Tests;

/// <summary>Tests that move the process's working folder run alone.</summary>
[CollectionDefinition(nameof(WorkingFolder), DisableParallelization = true)]
public class WorkingFolder { }

/// <summary>Restoring a backup (BackupService) over the live touchpos.db in the working folder.
/// Only zips without a licence entry: importing one would reach the licence registry.</summary>
[Collection(nameof(WorkingFolder))]
public sealed class BackupTests : IDisposable
{
    /// <summary>
    /// Captured before the constructor moves the working folder, so Dispose can put it back.
    /// </summary>
    private readonly string _home = Environment.CurrentDirectory;
    private readonly string _dir = Path.Combine(Path.GetTempPath(), $"touchpos-backup-test-{Guid.NewGuid():N}");
    private readonly string _live;
    private readonly byte[] _liveBytes;

    public BackupTests()
    {
        Directory.CreateDirectory(_dir);
        Environment.CurrentDirectory = _dir;
        _live = Path.Combine(_dir, "touchpos.db");
        new Database(_live).SaveOrder(Paid("Live"));
        // Releases pooled SQLite connections so the file is closed before its bytes are read;
        // Dispose does the same before deleting the folder.
        SqliteConnection.ClearAllPools();
        _liveBytes = File.ReadAllBytes(_live);
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Environment.CurrentDirectory = _home;
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void RestoreReplacesTheLiveDatabaseWithTheBackup()
    {
        using var backup = new TempDb();
        int id = backup.Db.SaveOrder(Paid("Backup"));

        // A null result means the restore went through; the refusals below return a message
        // instead.
        Assert.Null(BackupService.Restore(Zip("touchpos.db", File.ReadAllBytes(backup.Path))));

        Assert.Equal("Backup", new Database(_live).GetFullOrder(id)!.ClerkName);
    }

    [Fact]
    public void RestoreRefusesAZipWithNoDatabase()
    {
        var error = BackupService.Restore(Zip("notes.txt", "hello"u8.ToArray()));

        Assert.StartsWith("This isn't a TouchPOS backup", error);
        Assert.Equal(_liveBytes, File.ReadAllBytes(_live));
    }

    [Fact]
    public void RestoreRefusesAFileThatIsNotAnOrderDatabase()
    {
        string other = Path.Combine(_dir, "other.db");
        // A valid SQLite file whose only table is Notes, so it passes the zip check and fails when
        // read as an order database.
        using (var c = new SqliteConnection($"Data Source={other};Pooling=False"))
        {
            c.Open();
            using var cmd = new SqliteCommand("CREATE TABLE Notes (Text TEXT)", c);
            cmd.ExecuteNonQuery();
        }
        // Restore temp files may already exist in the shared temp folder, so the check compares
        // counts instead of expecting none.
        int leftovers = RestoreTempFiles();

        var error = BackupService.Restore(Zip("touchpos.db", File.ReadAllBytes(other)));

        Assert.StartsWith("This backup can't be read", error);
        Assert.Equal(_liveBytes, File.ReadAllBytes(_live));
        Assert.Equal(leftovers, RestoreTempFiles());
    }

    private static int RestoreTempFiles() => Directory.GetFiles(Path.GetTempPath(), "touchpos-restore-*.db").Length;

    private string Zip(string entry, byte[] content)
    {
        string path = Path.Combine(_dir, "backup.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using (var s = zip.CreateEntry(entry).Open()) s.Write(content);
        return path;
    }

    private static Order Paid(string clerk) => new()
    {
        Status = OrderStatus.Paid, ClerkName = clerk,
        Items = { new OrderItem { MenuItemId = 1, Name = "Chips", UnitPrice = 3m, Quantity = 1 } },
    };
}
