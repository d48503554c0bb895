/*
 * Reads and writes cameras together with their recording settings, using a fresh context per call,
 * so returned cameras are detached and updates must attach the whole graph again. Reads always
 * include RecordingSettings, and adds stamp creation times and supply default settings.
 */
using Microsoft.EntityFrameworkCore;
using NVR.Core.Entities;
using NVR.Core.Interfaces;

namespace NVR.Data.Services;

public class CameraRepository : ICameraRepository
{
    private readonly IDbContextFactory<NvrDbContext> _dbFactory;

    public CameraRepository(IDbContextFactory<NvrDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<List<Camera>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Ordered by Name so listings come back in a stable, readable order.
        return await db.Cameras
            .Include(c => c.RecordingSettings)
            .OrderBy(c => c.Name)
            .ToListAsync(ct);
    }

    public async Task<Camera?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.Cameras
            .Include(c => c.RecordingSettings)
            .SingleOrDefaultAsync(c => c.Id == id, ct);
    }

    public async Task<Camera> AddAsync(Camera camera, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // On a new camera UpdatedAt starts equal to CreatedAt, both taken from one UTC reading.
        camera.CreatedAt = DateTimeOffset.UtcNow;
        camera.UpdatedAt = camera.CreatedAt;
        // A camera is not stored without settings; a default object is created when none is given.
        camera.RecordingSettings ??= new RecordingSettings();
        db.Cameras.Add(camera);
        await db.SaveChangesAsync(ct);
        return camera;
    }

    public async Task UpdateAsync(Camera camera, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        camera.UpdatedAt = DateTimeOffset.UtcNow;
        db.Cameras.Update(camera);

        if (camera.RecordingSettings is not null)
        {
            // The settings state is set explicitly after Update, so settings with Id 0 are
            // inserted and existing ones are marked modified.
            db.Entry(camera.RecordingSettings).State = camera.RecordingSettings.Id == 0
                ? EntityState.Added
                : EntityState.Modified;
        }

        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Deletes straight in the database without loading the camera; an unknown id deletes
        // nothing and raises no error.
        await db.Cameras.Where(c => c.Id == id).ExecuteDeleteAsync(ct);
    }
}
