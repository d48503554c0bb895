/*
 * Stores cameras: list all, fetch one by id with a nullable result, add returning the stored
 * camera, update, and delete by id.
 */
using NVR.Core.Entities;

namespace NVR.Core.Interfaces;

public interface ICameraRepository
{
    Task<List<Camera>> GetAllAsync(CancellationToken ct = default);
    Task<Camera?> GetByIdAsync(int id, CancellationToken ct = default);
    Task<Camera> AddAsync(Camera camera, CancellationToken ct = default);
    Task UpdateAsync(Camera camera, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
}
