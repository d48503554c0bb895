/*
 * Exercises the app's view models against a throwaway test database. The users list and add/edit
 * dialog run over AuthService, and the main dashboard grid, fullscreen and slot status run over
 * the camera and settings repositories. The constructor builds fresh repositories, one credential
 * protector and a RecordingCoordinator on the same database factory for each test. Dispose tears
 * the coordinator down before the database. Each test that builds a MainViewModel disposes it
 * itself.
 */
using Microsoft.Extensions.Logging.Abstractions;
using NVR.App.ViewModels;
using NVR.Core.Entities;
using NVR.Core.Enums;
using NVR.Data.Security;
using NVR.Data.Services;
using NVR.Video.Services;

namespace NVR.Tests;

public class AppViewModelTests : IDisposable
{
    private readonly TestDatabase _db = new();
    private readonly AuthService _auth;
    private readonly CameraRepository _cameras;
    private readonly AppSettingsRepository _settings;
    /// <summary>
    /// One protector encrypts the test cameras' passwords and is also handed to the view models and
    /// the coordinator, so the same protector instance both encrypts and decrypts those passwords.
    /// </summary>
    private readonly DpapiCredentialProtector _protector = new();
    private readonly RecordingCoordinator _coordinator;

    public AppViewModelTests()
    {
        _auth = new AuthService(_db.Factory, new PasswordHasher());
        _cameras = new CameraRepository(_db.Factory);
        _settings = new AppSettingsRepository(_db.Factory);
        _coordinator = new RecordingCoordinator(_cameras, new RecordingClipRepository(_db.Factory), _settings, _protector,
            NullLogger<RecordingCoordinator>.Instance);
    }

    public void Dispose()
    {
        // The coordinator is built over repositories on the test database, so it is disposed first
        // and the database last.
        _coordinator.Dispose();
        _db.Dispose();
    }

    private MainViewModel NewMainViewModel() => new(_cameras, _settings, _protector, _coordinator, new UsersViewModel(_auth));

    /// <summary>
    /// Cameras are stored with placeholder host and credentials and no stream URI; the slot test at
    /// the end depends on that missing URI.
    /// </summary>
    private Task<Camera> AddCameraAsync(string name, bool enabled = true) =>
        _cameras.AddAsync(new Camera { Name = name, Host = "127.0.0.1", Username = "u", EncryptedPassword = _protector.Protect("p"), Enabled = enabled });

    [Fact]
    public async Task Users_LoadListsUsers_RefusedDeleteShowsTheReason()
    {
        var admin = await _auth.CreateUserAsync("admin", "pw", Role.Admin);
        await _auth.CreateUserAsync("viewer", "pw", Role.Remote);
        var users = new UsersViewModel(_auth);

        await users.LoadCommand.ExecuteAsync(null);
        Assert.Equal(["admin", "viewer"], users.Users.Select(u => u.Username));

        // admin is the only Admin, so the delete is refused: the view model reports a reason in
        // ErrorMessage, and neither the list nor the store loses a user.
        await users.DeleteCommand.ExecuteAsync(admin);
        Assert.False(string.IsNullOrEmpty(users.ErrorMessage));
        Assert.Equal(2, users.Users.Count);
        Assert.Equal(2, (await _auth.GetAllUsersAsync()).Count);
    }

    [Fact]
    public async Task AddEditUser_AddsAndEdits_RefusesEmptyFields()
    {
        var dialog = new AddEditUserViewModel(_auth);
        var saved = 0;
        dialog.Saved += (_, _) => saved++;

        // Both saves below fail, first with the password still empty and then with the username
        // empty, so Saved never fires and no user is written.
        dialog.InitializeForAdd();
        dialog.Username = "frank";
        await dialog.SaveCommand.ExecuteAsync(null);
        dialog.Username = "";
        dialog.Password = "pw";
        await dialog.SaveCommand.ExecuteAsync(null);
        Assert.Equal(0, saved);
        Assert.NotNull(dialog.ErrorMessage);
        Assert.Empty(await _auth.GetAllUsersAsync());

        dialog.Username = "frank";
        dialog.Role = Role.Admin;
        await dialog.SaveCommand.ExecuteAsync(null);
        Assert.Equal(1, saved);
        var frank = (await _auth.GetAllUsersAsync()).Single();

        // frank is the only admin, so demoting him is refused; once root exists the same save goes
        // through and sign-in with his original password still works.
        dialog.InitializeForEdit(frank);
        dialog.Role = Role.User;
        await dialog.SaveCommand.ExecuteAsync(null);
        Assert.Equal(1, saved);
        Assert.NotNull(dialog.ErrorMessage);

        await _auth.CreateUserAsync("root", "pw", Role.Admin);
        await dialog.SaveCommand.ExecuteAsync(null);
        Assert.Equal(2, saved);
        Assert.Equal(Role.User, (await _auth.GetAllUsersAsync()).Single(u => u.Username == "frank").Role);
        Assert.True((await _auth.LoginAsync("frank", "pw")).Success);
    }

    [Fact]
    public async Task Main_LaysOutASquareGrid_AssignsFromSavedIds_AndSavesAssignments()
    {
        var a = await AddCameraAsync("A");
        var b = await AddCameraAsync("B");
        var off = await AddCameraAsync("C", enabled: false);
        var settings = await _settings.GetAsync();
        // Nine slots give a square grid of side 3.
        settings.DefaultGridLayout = 9;
        await _settings.SaveAsync(settings);

        using var main = NewMainViewModel();
        await main.LoadAsync();
        Assert.Equal(3, main.GridSize);
        Assert.Equal(9, main.Slots.Count);
        // Slot 5 sits at row 5 / 3 = 1 and column 5 % 3 = 2 in a 3 by 3 grid.
        Assert.Equal((1, 2, 3, 3), (main.Slots[5].GridRow, main.Slots[5].GridColumn, main.Slots[5].TotalRows, main.Slots[5].TotalColumns));
        // With no saved assignment the enabled cameras fill the first slots in order, and the
        // disabled camera C is left out; OfType drops the empty slots.
        Assert.Equal([a.Id, b.Id], main.Slots.Select(s => s.AssignedCamera?.Id).OfType<int>());

        // The saved list is read by position: the leading empty entry leaves slot 0 empty, and an
        // id is honoured even for a disabled camera.
        settings.DashboardSlotCameraIds = $",{off.Id},{a.Id}";
        await _settings.SaveAsync(settings);
        await main.LoadAsync();
        Assert.Equal([null, off.Id, a.Id, null], main.Slots.Take(4).Select(s => s.AssignedCamera?.Id));

        // Each change saves all nine positions, empty ones as blanks: slot 1 cleared, A still in
        // slot 2, B now in slot 3.
        await main.AssignCameraAsync(main.Slots[3], b);
        await main.ClearSlotCommand.ExecuteAsync(main.Slots[1]);
        Assert.Equal($",,{a.Id},{b.Id},,,,,", (await _settings.GetAsync()).DashboardSlotCameraIds);
    }

    [Fact]
    public async Task Main_FullscreenTogglesOneSlotOverTheGrid()
    {
        using var main = NewMainViewModel();
        await main.LoadAsync();
        var slot = main.Slots[3];

        // The default grid here is 2 by 2, so slot 3 starts at row 1, column 1; fullscreen moves
        // it to the origin spanning the whole grid and dims every other slot.
        main.ToggleFullscreenCommand.Execute(slot);
        Assert.Equal((0, 0, 2, 2), (slot.EffectiveRow, slot.EffectiveColumn, slot.EffectiveRowSpan, slot.EffectiveColumnSpan));
        Assert.All(main.Slots.Where(s => s != slot), s => Assert.True(s.IsDimmedByFullscreen));

        main.ToggleFullscreenCommand.Execute(slot);
        Assert.Equal((1, 1, 1), (slot.EffectiveRow, slot.EffectiveColumn, slot.EffectiveRowSpan));
        Assert.All(main.Slots, s => Assert.False(s.IsFullscreen || s.IsDimmedByFullscreen));
    }

    [Fact]
    public async Task Slot_CameraWithoutStreamUriShowsTheNotValidatedError()
    {
        // A slot built alone with the protector; assigning a camera with no stream URI leaves it
        // in an error state with no player.
        using var slot = new ViewSlotViewModel(0, _protector);

        slot.Assign(await AddCameraAsync("New"));

        Assert.True(slot.HasError);
        Assert.StartsWith("Not yet validated", slot.StatusText);
        Assert.Null(slot.Player);
    }
}
