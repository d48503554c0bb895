/*
 * Reads and writes the remote access settings; GetAsync takes no id and returns non-null.
 */
using NVR.Core.Entities;

namespace NVR.Core.Interfaces;

public interface IRemoteAccessSettingsRepository
{
    Task<RemoteAccessSettings> GetAsync(CancellationToken ct = default);
    Task SaveAsync(RemoteAccessSettings settings, CancellationToken ct = default);
}
