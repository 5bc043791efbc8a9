using Microsoft.Data.Sqlite;
using TouchPOS.Data;

namespace TouchPOS.Tests;

/// <summary>A Database over a fresh temp file, deleted again after the test.</summary>
public sealed class TempDb : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"touchpos-test-{Guid.NewGuid():N}.db");
    public Database Db { get; }

    public TempDb() => Db = new Database(Path);

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        File.Delete(Path);
    }
}
