using Microsoft.Data.Sqlite;
using PriraLix.Services.Data;

namespace PriraLix.Tests;

/// <summary>A LocalDataStore in its own temp folder, removed after the test.</summary>
public sealed class TempStore : IDisposable
{
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "prx_test_" + Guid.NewGuid().ToString("N")[..8]);
    public LocalDataStore Store { get; }

    public TempStore() => Store = new LocalDataStore(Dir);

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
