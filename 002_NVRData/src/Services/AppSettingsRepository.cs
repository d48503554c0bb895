/*
 * Loads and stores the one application settings row, each call opening its own short-lived context
 * from the factory. Returned entities are therefore detached, so SaveAsync must decide insert
 * versus update itself.
 */
using Microsoft.EntityFrameworkCore;
using NVR.Core.Entities;
using NVR.Core.Interfaces;

namespace NVR.Data.Services;

public class AppSettingsRepository : IAppSettingsRepository
{
    private readonly IDbContextFactory<NvrDbContext> _dbFactory;

    public AppSettingsRepository(IDbContextFactory<NvrDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<AppSettings> GetAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var settings = await db.AppSettings.FirstOrDefaultAsync(ct);
        // On a first run the table is empty, so a default row is inserted and returned instead of
        // null.
        if (settings is null)
        {
            settings = new AppSettings();
            db.AppSettings.Add(settings);
            await db.SaveChangesAsync(ct);
        }
        return settings;
    }

    public async Task SaveAsync(AppSettings settings, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Id 0 means the object was never saved; otherwise Update attaches it and marks all its
        // columns modified.
        if (settings.Id == 0)
            db.AppSettings.Add(settings);
        else
            db.AppSettings.Update(settings);
        await db.SaveChangesAsync(ct);
    }
}
