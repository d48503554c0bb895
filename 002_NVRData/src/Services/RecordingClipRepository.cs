/*
 * Stores recording clip rows and queries them per camera by start time, each call using a fresh
 * context from the factory. Only the camera filter is sent to the database; the time comparisons
 * then run in memory over all of that camera's clips.
 */
using Microsoft.EntityFrameworkCore;
using NVR.Core.Entities;
using NVR.Core.Interfaces;

namespace NVR.Data.Services;

public class RecordingClipRepository : IRecordingClipRepository
{
    private readonly IDbContextFactory<NvrDbContext> _dbFactory;

    public RecordingClipRepository(IDbContextFactory<NvrDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<RecordingClip> AddAsync(RecordingClip clip, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // After SaveChanges the generated Id is set on this same object, which is what gets
        // returned.
        db.RecordingClips.Add(clip);
        await db.SaveChangesAsync(ct);
        return clip;
    }

    public async Task UpdateAsync(RecordingClip clip, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Update attaches the detached clip and marks every column modified.
        db.RecordingClips.Update(clip);
        await db.SaveChangesAsync(ct);
    }

    public async Task<List<RecordingClip>> GetOlderThanAsync(int cameraId, DateTimeOffset cutoff, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var clips = await db.RecordingClips
            .Where(c => c.CameraId == cameraId)
            .ToListAsync(ct);
        // Strictly earlier: a clip starting exactly at cutoff is not returned.
        return clips.Where(c => c.StartTime < cutoff).ToList();
    }

    public async Task<List<RecordingClip>> GetByCameraAndDateRangeAsync(int cameraId, DateTimeOffset start, DateTimeOffset end, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var clips = await db.RecordingClips
            .Where(c => c.CameraId == cameraId)
            .ToListAsync(ct);
        // Both bounds are inclusive, so a clip starting exactly at start or at end is returned.
        return clips.Where(c => c.StartTime >= start && c.StartTime <= end).ToList();
    }

    public async Task DeleteAsync(int clipId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Bulk delete without loading; an unknown id deletes nothing.
        await db.RecordingClips.Where(c => c.Id == clipId).ExecuteDeleteAsync(ct);
    }

    public async Task DeleteAllAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Removes every clip row for all cameras in one statement, bypassing the change tracker.
        await db.RecordingClips.ExecuteDeleteAsync(ct);
    }
}
