/*
 * Holds one camera's storage totals, including its size in megabytes.
 */
namespace NVR.App.Services;

/// <summary>Per-camera storage statistics.</summary>
public record CameraStorageStat(string CameraName, long TotalBytes, int FileCount, int FolderCount)
{
    /// <summary>
    /// Uses binary units, so 1048576 bytes gives 1.0.
    /// </summary>
    public double TotalMegabytes => TotalBytes / 1024.0 / 1024.0;
}
