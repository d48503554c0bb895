/*
 * Reads and writes the application settings; GetAsync takes no id and returns non-null.
 */
using NVR.Core.Entities;

namespace NVR.Core.Interfaces;

public interface IAppSettingsRepository
{
    Task<AppSettings> GetAsync(CancellationToken ct = default);
    Task SaveAsync(AppSettings settings, CancellationToken ct = default);
}
