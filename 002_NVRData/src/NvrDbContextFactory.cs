using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace NVR.Data;

/// <summary>
/// Lets <c>dotnet ef migrations add</c>/<c>database update</c> construct the context
/// at design time; the migration CLI just needs a valid connection.
/// </summary>
public class NvrDbContextFactory : IDesignTimeDbContextFactory<NvrDbContext>
{
    public NvrDbContext CreateDbContext(string[] args)
    {
        // SQLite will not create a missing folder, so the directory must exist before the
        // connection opens.
        NvrPaths.EnsureDataDirectoryExists();
        var options = new DbContextOptionsBuilder<NvrDbContext>()
            .UseSqlite(NvrPaths.ConnectionString)
            .Options;
        return new NvrDbContext(options);
    }
}

/// <summary>
/// Shared filesystem/connection-string layout, kept in one place.
/// </summary>
public static class NvrPaths
{
    /// <summary>
    /// Resolved once per process; every database path hangs off this per-user folder.
    /// </summary>
    public static string DataDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NVR");

    public static string DatabasePath => Path.Combine(DataDirectory, "nvr.db");

    /// <summary>
    /// Plain file data source with no extra options; design-time tooling and anything else reading
    /// this property share the same file.
    /// </summary>
    public static string ConnectionString => $"Data Source={DatabasePath}";

    public static void EnsureDataDirectoryExists() => Directory.CreateDirectory(DataDirectory);
}
