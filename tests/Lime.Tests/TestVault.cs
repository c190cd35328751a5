/*
 * Gives each test its own password-protected database file in a new temp folder. The schema is
 * created in the constructor, and the folder is removed on dispose.
 */
using Lime.Core.Data;

namespace Lime.Tests;

/// <summary>테스트마다 임시 폴더의 새 보관함.</summary>
public sealed class TestVault : IDisposable
{
    public const string Password = "test-password";
    public string Dir { get; } = Directory.CreateTempSubdirectory("lime-test-").FullName;
    public string DbPath => Path.Combine(Dir, "lime.db");

    public TestVault()
    {
        using var db = Open();
        db.Database.EnsureCreated();
    }

    public LimeDbContext Open() => LimeDbContext.Open(DbPath, Password);

    public void Dispose()
    {
        // Pooled SQLite connections can keep the file open, so the pools are cleared before the
        // folder is deleted. An IOException from the delete is ignored.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
