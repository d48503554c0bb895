/*
 * A view model for one cell of the camera grid that plays a camera's live stream and exposes
 * layout and status to the view. Assign first clears any previous stream, then unprotects the
 * stored password, builds a stream URI with credentials and starts a CameraStreamPlayer whose
 * MediaPlayer is exposed as Player. Status events from that player set StatusText and HasError.
 * Unassign releases the player and resets every per-camera flag, and Dispose only calls it. The
 * Effective and IsVideoVisible properties have no backing fields, so changes to their inputs raise
 * notifications for them.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LibVLCSharp.Shared;
using NVR.Core.Entities;
using NVR.Core.Enums;
using NVR.Core.Interfaces;
using NVR.Video;
using NVR.Video.Services;

namespace NVR.App.ViewModels;

public partial class ViewSlotViewModel : ObservableObject, IDisposable
{
    private readonly ICredentialProtector _credentialProtector;
    private CameraStreamPlayer? _streamPlayer;

    [ObservableProperty]
    private Camera? _assignedCamera;

    [ObservableProperty]
    private MediaPlayer? _player;

    [ObservableProperty]
    private string? _statusText;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private bool _isActivelyRecording;

    /// <summary>Recording is paused although the camera would otherwise be recording.</summary>
    [ObservableProperty]
    private bool _isRecordingPaused;

    [ObservableProperty]
    private bool _showInfo;

    [ObservableProperty]
    private string? _infoText;

    /// <summary>Uniform grid: saved cell.</summary>
    [ObservableProperty]
    private int _gridRow;

    [ObservableProperty]
    private int _gridColumn;

    /// <summary>Set by MainViewModel — Grid.RowSpan must be >= 1.</summary>
    [ObservableProperty]
    private int _totalRows = 1;

    [ObservableProperty]
    private int _totalColumns = 1;

    [ObservableProperty]
    private bool _isFullscreen;

    [ObservableProperty]
    private bool _isDimmedByFullscreen;

    public ViewSlotViewModel(int index, ICredentialProtector credentialProtector)
    {
        Index = index;
        _credentialProtector = credentialProtector;
    }

    public int Index { get; }

    /// <summary>Grid cell actually rendered right now: the whole grid while this slot is fullscreen, its saved cell otherwise.</summary>
    public int EffectiveRow => IsFullscreen ? 0 : GridRow;
    public int EffectiveColumn => IsFullscreen ? 0 : GridColumn;
    /// <summary>
    /// Spans are clamped to at least 1 even if the grid size is 0; for a 3x4 grid a fullscreen slot
    /// gets cell 0,0 with span 3x4, and ZIndex 10 draws it above the other slots.
    /// </summary>
    public int EffectiveRowSpan => IsFullscreen ? Math.Max(1, TotalRows) : 1;
    public int EffectiveColumnSpan => IsFullscreen ? Math.Max(1, TotalColumns) : 1;
    public int EffectiveZIndex => IsFullscreen ? 10 : 0;

    /// <summary>
    /// The video is hidden when there is no player or while the slot is dimmed, even though the
    /// stream keeps playing.
    /// </summary>
    public bool IsVideoVisible => Player is not null && !IsDimmedByFullscreen;

    /// <summary>Backs the red REC pill in the slot corner.</summary>
    public RecordingMode RecordingMode => AssignedCamera?.RecordingSettings?.Mode ?? default;

    partial void OnPlayerChanged(MediaPlayer? value) => OnPropertyChanged(nameof(IsVideoVisible));
    partial void OnGridRowChanged(int value) => RaiseEffectivePropertiesChanged();
    partial void OnGridColumnChanged(int value) => RaiseEffectivePropertiesChanged();
    partial void OnTotalRowsChanged(int value) => RaiseEffectivePropertiesChanged();
    partial void OnTotalColumnsChanged(int value) => RaiseEffectivePropertiesChanged();
    partial void OnIsFullscreenChanged(bool value) => RaiseEffectivePropertiesChanged();
    partial void OnIsDimmedByFullscreenChanged(bool value) => OnPropertyChanged(nameof(IsVideoVisible));

    /// <summary>
    /// These values are computed from other properties, so bindings would not refresh without these
    /// explicit notifications.
    /// </summary>
    private void RaiseEffectivePropertiesChanged()
    {
        OnPropertyChanged(nameof(EffectiveRow));
        OnPropertyChanged(nameof(EffectiveColumn));
        OnPropertyChanged(nameof(EffectiveRowSpan));
        OnPropertyChanged(nameof(EffectiveColumnSpan));
        OnPropertyChanged(nameof(EffectiveZIndex));
    }

    public void Assign(Camera camera)
    {
        // Clearing first disposes any earlier stream and detaches its handler before it is
        // replaced, and resets error, recording and fullscreen flags.
        Unassign();
        AssignedCamera = camera;
        // RecordingMode is derived from AssignedCamera, so it must be raised by hand.
        OnPropertyChanged(nameof(RecordingMode));

        // With no stream URI no player is created, so Player stays null and only the error text
        // shows.
        if (string.IsNullOrWhiteSpace(camera.StreamUri))
        {
            StatusText = "Not yet validated — run Test Connection on this camera in the Cameras screen first.";
            HasError = true;
            return;
        }

        var password = _credentialProtector.Unprotect(camera.EncryptedPassword);
        var uri = RtspUriHelper.WithCredentials(camera.StreamUri, camera.Username, password);

        _streamPlayer = new CameraStreamPlayer();
        // Subscribing before Start lets status raised during startup reach this slot.
        _streamPlayer.StatusChanged += OnStreamStatusChanged;
        Player = _streamPlayer.Player;
        _streamPlayer.Start(uri);
    }

    private void OnStreamStatusChanged(object? sender, string status)
    {
        StatusText = status;
        // Only statuses beginning with "Stream error" or "Stream ended", in any case, count as
        // errors; any other status clears HasError.
        HasError = status.StartsWith("Stream error", StringComparison.OrdinalIgnoreCase)
            || status.StartsWith("Stream ended", StringComparison.OrdinalIgnoreCase);
    }

    public void RefreshInfo()
    {
        // While hidden or without a player nothing is computed and InfoText keeps its last value.
        if (!ShowInfo || Player is null)
        {
            return;
        }

        // When Media is null the list shows "Bitrate: n/a" and an empty frames line.
        var stats = Player.Media?.Statistics;
        var lines = new[]
        {
            $"State: {Player.State}",
            $"FPS: {Player.Fps.ToString("0.0", CultureInfo.InvariantCulture)}",
            $"Video/Audio tracks: {Player.VideoTrackCount}/{Player.AudioTrackCount}",
            stats is null ? "Bitrate: n/a" : $"Input bitrate: {stats.Value.InputBitrate:0} kb/s",
            stats is null ? string.Empty : $"Displayed/Lost frames: {stats.Value.DisplayedPictures}/{stats.Value.LostPictures}"
        };
        InfoText = string.Join(Environment.NewLine, lines);
    }

    [RelayCommand]
    private void ToggleInfo()
    {
        ShowInfo = !ShowInfo;
        if (ShowInfo)
        {
            RefreshInfo();
        }
        else
        {
            InfoText = null;
        }
    }

    [RelayCommand]
    public void Unassign()
    {
        if (_streamPlayer is not null)
        {
            // The handler is detached before disposal so this slot stops receiving that player's
            // status events.
            _streamPlayer.StatusChanged -= OnStreamStatusChanged;
            _streamPlayer.Dispose();
            _streamPlayer = null;
        }

        Player = null;
        AssignedCamera = null;
        StatusText = null;
        HasError = false;
        IsActivelyRecording = false;
        IsRecordingPaused = false;
        // Clearing fullscreen raises the Effective notifications, putting the slot back in its
        // saved cell.
        IsFullscreen = false;
        IsDimmedByFullscreen = false;
        ShowInfo = false;
        InfoText = null;
        OnPropertyChanged(nameof(RecordingMode));
    }

    public void Dispose() => Unassign();
}
