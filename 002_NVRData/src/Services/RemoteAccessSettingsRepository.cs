/*
 * Loads and stores the remote access settings row, each call opening its own short-lived context.
 * GetAsync creates and saves a default row when the table is empty, so callers never receive null.
 * Entities are detached after each call, so SaveAsync picks insert or update from the Id.
 */
using Microsoft.EntityFrameworkCore;
using NVR.Core.Entities;
using NVR.Core.Interfaces;

namespace NVR.Data.Services;

public class RemoteAccessSettingsRepository : IRemoteAccessSettingsRepository
{
    private readonly IDbContextFactory<NvrDbContext> _dbFactory;

    public RemoteAccessSettingsRepository(IDbContextFactory<NvrDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<RemoteAccessSettings> GetAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // With no ordering, this returns whichever row the database gives first.
        var settings = await db.RemoteAccessSettings.FirstOrDefaultAsync(ct);
        if (settings is null)
        {
            settings = new RemoteAccessSettings();
            db.RemoteAccessSettings.Add(settings);
            await db.SaveChangesAsync(ct);
        }
        return settings;
    }

    public async Task SaveAsync(RemoteAccessSettings settings, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Id 0 marks an unsaved object; anything else is attached with all columns modified.
        if (settings.Id == 0)
            db.RemoteAccessSettings.Add(settings);
        else
            db.RemoteAccessSettings.Update(settings);
        await db.SaveChangesAsync(ct);
    }
}
