/*
 * Builds the dashboard's slot grid from saved settings, fills the slots with cameras, and writes
 * the slot-to-camera layout back to settings whenever a slot is assigned or cleared. Slots stays
 * empty until LoadAsync runs, and each call disposes and replaces the existing slots. Fullscreen
 * toggling, layout saving and RefreshSlots all walk that collection, and RefreshSlots copies
 * recording state from the coordinator into each slot.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NVR.Core.Entities;
using NVR.Core.Enums;
using NVR.Core.Interfaces;
using NVR.Video.Services;

namespace NVR.App.ViewModels;

/// <summary>
/// The main window: the live dashboard's slots in a square grid, the cameras that can be put into
/// them, recording pause, and the Users screen.
/// </summary>
public partial class MainViewModel : ObservableObject, IDisposable
{
    private readonly ICameraRepository _cameraRepository;
    private readonly IAppSettingsRepository _appSettingsRepository;
    private readonly ICredentialProtector _credentialProtector;
    private readonly RecordingCoordinator _recordingCoordinator;

    public MainViewModel(
        ICameraRepository cameraRepository,
        IAppSettingsRepository appSettingsRepository,
        ICredentialProtector credentialProtector,
        RecordingCoordinator recordingCoordinator,
        UsersViewModel users)
    {
        _cameraRepository = cameraRepository;
        _appSettingsRepository = appSettingsRepository;
        _credentialProtector = credentialProtector;
        _recordingCoordinator = recordingCoordinator;
        Users = users;
    }

    public UsersViewModel Users { get; }

    public ObservableCollection<ViewSlotViewModel> Slots { get; } = new();

    public ObservableCollection<Camera> Cameras { get; } = new();

    /// <summary>Rows and columns of the square dashboard grid.</summary>
    [ObservableProperty]
    private int _gridSize = 1;

    [ObservableProperty]
    private bool _isRecordingPaused;

    /// <summary>
    /// Creates DefaultGridLayout slots and, when AutoLoadCameraFeedsOnStartup, fills them from
    /// DashboardSlotCameraIds (camera ids in slot order, blank for an empty slot), or with the
    /// enabled cameras in order when none are saved.
    /// </summary>
    public async Task LoadAsync()
    {
        var settings = await _appSettingsRepository.GetAsync();
        var cameras = await _cameraRepository.GetAllAsync();
        Cameras.Clear();
        foreach (var camera in cameras)
        {
            Cameras.Add(camera);
        }

        foreach (var slot in Slots)
        {
            slot.Dispose();
        }
        Slots.Clear();

        // Any DefaultGridLayout below 1 still gives one slot. GridSize is the smallest square side
        // that fits the count: 5 slots gives ceil(sqrt 5) = 3, a 3x3 grid with slot 4 at row 1,
        // column 1 and four cells left empty.
        var slotCount = Math.Max(1, settings.DefaultGridLayout);
        GridSize = (int)Math.Ceiling(Math.Sqrt(slotCount));
        for (var i = 0; i < slotCount; i++)
        {
            Slots.Add(new ViewSlotViewModel(i, _credentialProtector)
            {
                GridRow = i / GridSize,
                GridColumn = i % GridSize,
                TotalRows = GridSize,
                TotalColumns = GridSize,
            });
        }

        if (!settings.AutoLoadCameraFeedsOnStartup) return;

        // Each saved entry maps to the camera with that id, and blank, unparseable or unknown ids
        // give null, which leaves that slot empty. Zip stops at the shorter list, so extra ids or
        // extra slots are ignored. For example, "3,,7" puts camera 3 in slot 0, leaves slot 1
        // empty and puts camera 7 in slot 2.
        var slotCameras = string.IsNullOrWhiteSpace(settings.DashboardSlotCameraIds)
            ? cameras.Where(c => c.Enabled).ToList<Camera?>()
            : settings.DashboardSlotCameraIds.Split(',')
                .Select(id => cameras.FirstOrDefault(c => int.TryParse(id, out var cameraId) && c.Id == cameraId))
                .ToList();
        foreach (var (slot, camera) in Slots.Zip(slotCameras))
        {
            if (camera is not null)
            {
                slot.Assign(camera);
            }
        }
    }

    public async Task AssignCameraAsync(ViewSlotViewModel slot, Camera camera)
    {
        slot.Assign(camera);
        await SaveSlotLayoutAsync();
    }

    [RelayCommand]
    private async Task ClearSlotAsync(ViewSlotViewModel slot)
    {
        slot.Unassign();
        await SaveSlotLayoutAsync();
    }

    private async Task SaveSlotLayoutAsync()
    {
        var settings = await _appSettingsRepository.GetAsync();
        // An empty slot joins as an empty entry, so slot positions survive the round trip through
        // LoadAsync's parsing.
        settings.DashboardSlotCameraIds = string.Join(",", Slots.Select(s => s.AssignedCamera?.Id.ToString()));
        await _appSettingsRepository.SaveAsync(settings);
    }

    /// <summary>Shows one slot over the whole grid and dims the others, or returns to the grid.</summary>
    [RelayCommand]
    private void ToggleFullscreen(ViewSlotViewModel slot)
    {
        // Toggling the slot that is already fullscreen makes entering false, which clears
        // fullscreen and dimming on every slot.
        var entering = !slot.IsFullscreen;
        foreach (var other in Slots)
        {
            other.IsFullscreen = entering && other == slot;
            other.IsDimmedByFullscreen = entering && other != slot;
        }
    }

    [RelayCommand]
    private void ToggleRecordingPause()
    {
        // The coordinator holds the pause state and the property only mirrors it. The RefreshSlots
        // call updates the slot marks at once instead of waiting for the next periodic call.
        _recordingCoordinator.IsPaused = !_recordingCoordinator.IsPaused;
        IsRecordingPaused = _recordingCoordinator.IsPaused;
        RefreshSlots();
    }

    /// <summary>Called periodically: recording marks and the info overlay of every slot.</summary>
    public void RefreshSlots()
    {
        foreach (var slot in Slots)
        {
            var camera = slot.AssignedCamera;
            slot.IsActivelyRecording = camera is not null && _recordingCoordinator.IsCameraRecording(camera.Id);
            // A slot shows as paused only when it holds an enabled camera whose recording mode is
            // not Off.
            slot.IsRecordingPaused = camera is not null && _recordingCoordinator.IsPaused
                && camera.Enabled && slot.RecordingMode != RecordingMode.Off;
            slot.RefreshInfo();
        }
    }

    public void Dispose()
    {
        foreach (var slot in Slots)
        {
            slot.Dispose();
        }
    }
}
