/*
 * Each instance gets its own GUID-named file, so tests never share data. The constructor runs the
 * migrations before any repository uses the factory.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using NVR.Data;

namespace NVR.Tests;

/// <summary>A migrated SQLite file in the temp folder, deleted on dispose.</summary>
public sealed class TestDatabase : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"nvr-test-{Guid.NewGuid():N}.db");

    public TestDatabase()
    {
        var options = new DbContextOptionsBuilder<NvrDbContext>()
            .UseSqlite($"Data Source={_path};Pooling=False").Options;
        Factory = new PooledDbContextFactory<NvrDbContext>(options);
        using var db = Factory.CreateDbContext();
        db.Database.Migrate();
    }

    public IDbContextFactory<NvrDbContext> Factory { get; }

    public void Dispose() => File.Delete(_path);
}
