/*
 * Checks the data layer against a throwaway test database: sign-in, user management and import
 * through AuthService, the camera, recording clip and settings repositories, and the credential
 * protector. Each test gets its own TestDatabase and an AuthService built over its factory with a
 * real PasswordHasher, and Dispose drops the database. The auth tests pin down three rules: at
 * least one enabled admin must remain, every refused sign-in gets the same message, and a password
 * is left unchanged when none is given.
 */
using System.Security.Cryptography;
using NVR.Core.Entities;
using NVR.Core.Enums;
using NVR.Data.Security;
using NVR.Data.Services;

namespace NVR.Tests;

public class DataTests : IDisposable
{
    private readonly TestDatabase _db = new();
    private readonly AuthService _auth;

    public DataTests() => _auth = new AuthService(_db.Factory, new PasswordHasher());

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task Auth_CreateThenSignIn_SetsLastLogin()
    {
        await _auth.CreateUserAsync("alice", "s3cret", Role.User);

        var result = await _auth.LoginAsync("alice", "s3cret");

        Assert.True(result.Success);
        Assert.Equal("alice", result.User!.Username);
        // A successful sign-in stamps LastLoginAt on the stored user.
        Assert.NotNull((await _auth.GetAllUsersAsync()).Single().LastLoginAt);
    }

    [Fact]
    public async Task Auth_WrongPasswordUnknownAndDisabledUserGetTheSameRefusal()
    {
        await _auth.CreateUserAsync("admin", "pw", Role.Admin);
        var bob = await _auth.CreateUserAsync("bob", "pw", Role.User);
        // Disables bob; the null password leaves his hash as it was.
        await _auth.UpdateUserAsync(bob.Id, Role.User, false, null);

        var refusals = new[]
        {
            await _auth.LoginAsync("admin", "wrong"),
            await _auth.LoginAsync("nobody", "pw"),
            await _auth.LoginAsync("bob", "pw"),
        };

        Assert.All(refusals, r => Assert.False(r.Success));
        // One distinct message across wrong password, unknown user and disabled user, so the
        // refusal does not reveal which case applied.
        Assert.Single(refusals.Select(r => r.Message).Distinct());
        // A failed sign-in leaves LastLoginAt unset.
        Assert.Null((await _auth.GetAllUsersAsync()).Single(u => u.Username == "admin").LastLoginAt);
    }

    [Fact]
    public async Task Auth_DuplicateUsernameIsRefused()
    {
        await _auth.CreateUserAsync("carol", "pw", Role.User);
        await Assert.ThrowsAsync<InvalidOperationException>(() => _auth.CreateUserAsync("carol", "other", Role.Remote));
    }

    [Fact]
    public async Task Auth_UpdateAndDeleteKeepAnEnabledAdmin()
    {
        var first = await _auth.CreateUserAsync("first", "pw", Role.Admin);

        // While first is the sole enabled admin, demoting, disabling and deleting each throw
        // InvalidOperationException; adding a second admin lifts the rule.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _auth.UpdateUserAsync(first.Id, Role.User, true, null));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _auth.UpdateUserAsync(first.Id, Role.Admin, false, null));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _auth.DeleteUserAsync(first.Id));

        await _auth.CreateUserAsync("second", "pw", Role.Admin);
        await _auth.UpdateUserAsync(first.Id, Role.User, true, null);
        Assert.Equal(Role.User, (await _auth.GetAllUsersAsync()).Single(u => u.Id == first.Id).Role);
        await _auth.DeleteUserAsync(first.Id);
        Assert.Equal(["second"], (await _auth.GetAllUsersAsync()).Select(u => u.Username));
    }

    [Fact]
    public async Task Auth_EmptyNewPasswordKeepsTheOldOne()
    {
        var user = await _auth.CreateUserAsync("dave", "original", Role.Admin);

        // An empty string counts as no new password, as null does.
        await _auth.UpdateUserAsync(user.Id, Role.Admin, true, "");

        Assert.True((await _auth.LoginAsync("dave", "original")).Success);
    }

    [Fact]
    public async Task Auth_ImportStoresTheGivenHash_AndUpdatesWithoutRehashing()
    {
        var hasher = new PasswordHasher();
        var hash = hasher.Hash("imported");

        // The hash is stored exactly as given, and sign-in verifies the plain password against it.
        await _auth.ImportUserAsync("erin", hash, Role.Remote, true);
        Assert.Equal(hash, (await _auth.GetAllUsersAsync()).Single().PasswordHash);
        Assert.True((await _auth.LoginAsync("erin", "imported")).Success);

        var newHash = hasher.Hash("changed");
        // Importing an existing username updates that row's hash, role and enabled flag instead of
        // adding a second user, as Single below shows.
        await _auth.ImportUserAsync("erin", newHash, Role.User, false);
        var erin = (await _auth.GetAllUsersAsync()).Single();
        Assert.Equal((newHash, Role.User, false), (erin.PasswordHash, erin.Role, erin.IsEnabled));
    }

    /// <summary>
    /// EncryptedPassword is a placeholder; these tests store and read it but never decrypt it.
    /// </summary>
    private static Camera NewCamera(string name) =>
        new() { Name = name, Host = "127.0.0.1", Username = "u", EncryptedPassword = "x" };

    [Fact]
    public async Task Cameras_AddStoresDefaultSettings_UpdateChangesThem_DeleteRemovesClips()
    {
        var cameras = new CameraRepository(_db.Factory);
        var clips = new RecordingClipRepository(_db.Factory);
        var camera = await cameras.AddAsync(NewCamera("Gate"));

        var stored = (await cameras.GetByIdAsync(camera.Id))!;
        // AddAsync gives each camera a RecordingSettings row holding the defaults of a new
        // RecordingSettings.
        Assert.Equal(new RecordingSettings().SegmentDurationMinutes, stored.RecordingSettings!.SegmentDurationMinutes);

        stored.RecordingSettings.Mode = RecordingMode.Continuous;
        stored.RecordingSettings.RetentionDays = 3;
        await cameras.UpdateAsync(stored);
        var updated = (await cameras.GetByIdAsync(camera.Id))!.RecordingSettings!;
        Assert.Equal((RecordingMode.Continuous, (int?)3), (updated.Mode, updated.RetentionDays));

        await clips.AddAsync(new RecordingClip { CameraId = camera.Id, FilePath = "a.mkv", StartTime = DateTimeOffset.UtcNow });
        // Deleting a camera also removes its clips, checked over the widest possible date range.
        await cameras.DeleteAsync(camera.Id);
        Assert.Null(await cameras.GetByIdAsync(camera.Id));
        Assert.Empty(await clips.GetByCameraAndDateRangeAsync(camera.Id, DateTimeOffset.MinValue, DateTimeOffset.MaxValue));
    }

    [Fact]
    public async Task Settings_FirstReadCreatesTheRow_SaveThenReadReturnsTheChange()
    {
        var app = new AppSettingsRepository(_db.Factory);
        var appSettings = await app.GetAsync();
        // The first GetAsync creates and stores the settings row, so its Id is non-zero and a
        // later read returns the same row.
        Assert.NotEqual(0, appSettings.Id);
        appSettings.MediaRootFolder = "/media";
        await app.SaveAsync(appSettings);
        var reread = await app.GetAsync();
        Assert.Equal((appSettings.Id, "/media"), (reread.Id, reread.MediaRootFolder));

        var remote = new RemoteAccessSettingsRepository(_db.Factory);
        var remoteSettings = await remote.GetAsync();
        Assert.NotEqual(0, remoteSettings.Id);
        remoteSettings.Port = 9443;
        await remote.SaveAsync(remoteSettings);
        var rereadRemote = await remote.GetAsync();
        Assert.Equal((remoteSettings.Id, 9443), (rereadRemote.Id, rereadRemote.Port));
    }

    [Fact]
    public async Task Clips_OlderThanKeepsTheCutoff_RangeIncludesBothBounds_DeleteAllEmptiesEveryCamera()
    {
        var cameras = new CameraRepository(_db.Factory);
        var clips = new RecordingClipRepository(_db.Factory);
        var a = await cameras.AddAsync(NewCamera("A"));
        var b = await cameras.AddAsync(NewCamera("B"));
        // Camera A gets clips starting at t - 1h, t, t + 1h and t + 2h; camera B gets one at t.
        var t = new DateTimeOffset(2026, 1, 10, 12, 0, 0, TimeSpan.Zero);
        foreach (var hours in new[] { -1, 0, 1, 2 })
            await clips.AddAsync(new RecordingClip { CameraId = a.Id, FilePath = $"{hours}.mkv", StartTime = t.AddHours(hours) });
        await clips.AddAsync(new RecordingClip { CameraId = b.Id, FilePath = "b.mkv", StartTime = t });

        // GetOlderThanAsync is strict: of A's clips only the one before t counts, not the one at
        // t.
        Assert.Equal(["-1.mkv"], (await clips.GetOlderThanAsync(a.Id, t)).Select(c => c.FilePath));
        // The range t to t + 1h includes both ends, giving the clips at 0 and 1 hours; Order makes
        // the check independent of return order.
        Assert.Equal(["0.mkv", "1.mkv"], (await clips.GetByCameraAndDateRangeAsync(a.Id, t, t.AddHours(1))).Select(c => c.FilePath).Order());

        // DeleteAllAsync clears the clips of every camera, not just one.
        await clips.DeleteAllAsync();
        Assert.Empty(await clips.GetOlderThanAsync(a.Id, DateTimeOffset.MaxValue));
        Assert.Empty(await clips.GetOlderThanAsync(b.Id, DateTimeOffset.MaxValue));
    }

    [Fact]
    public void Protector_RoundTripsNonAscii_AlteredTextThrows()
    {
        var protector = new DpapiCredentialProtector();
        // Protect returns Base64 text, which is decoded below to alter a byte.
        var protectedText = protector.Protect("pässwörd-密码");

        Assert.NotEqual("pässwörd-密码", protectedText);
        Assert.Equal("pässwörd-密码", protector.Unprotect(protectedText));

        var bytes = Convert.FromBase64String(protectedText);
        // Flipping one bit of the last byte makes Unprotect throw; ThrowsAny also accepts
        // subclasses such as an authentication tag mismatch.
        bytes[^1] ^= 0x01;
        Assert.ThrowsAny<CryptographicException>(() => protector.Unprotect(Convert.ToBase64String(bytes)));
    }
}
