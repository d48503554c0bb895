namespace NVR.Core.Entities;

/// <summary>
/// Application-wide preferences persisted as a single row.
/// </summary>
public class AppSettings
{
    public int Id { get; set; }
    public string? MediaRootFolder { get; set; }
    public bool AutoStartEnabled { get; set; }
    /// <summary>Camera IDs in dashboard slot order.</summary>
    public string? DashboardSlotCameraIds { get; set; }
    /// <summary>Whether to start the application window in fullscreen mode.</summary>
    public bool OpenFullScreenOnStartup { get; set; }
    /// <summary>Default dashboard grid layout size.</summary>
    public int DefaultGridLayout { get; set; } = 4;
    /// <summary>Whether to minimize the application to the system tray instead of closing when the user closes the main window.</summary>
    public bool MinimizeToTrayOnClose { get; set; } = true;
    /// <summary>Whether to automatically load camera feeds when the application starts.</summary>
    public bool AutoLoadCameraFeedsOnStartup { get; set; } = true;
}
