/*
 * Stores recording clips: add or update a clip, find one camera's clips older than a cutoff or
 * within a start-to-end range, and delete one clip by id or all clips at once.
 */
using NVR.Core.Entities;

namespace NVR.Core.Interfaces;

public interface IRecordingClipRepository
{
    Task<RecordingClip> AddAsync(RecordingClip clip, CancellationToken ct = default);
    Task UpdateAsync(RecordingClip clip, CancellationToken ct = default);
    Task<List<RecordingClip>> GetOlderThanAsync(int cameraId, DateTimeOffset cutoff, CancellationToken ct = default);
    Task<List<RecordingClip>> GetByCameraAndDateRangeAsync(int cameraId, DateTimeOffset start, DateTimeOffset end, CancellationToken ct = default);
    Task DeleteAsync(int clipId, CancellationToken ct = default);
    Task DeleteAllAsync(CancellationToken ct = default);
}
