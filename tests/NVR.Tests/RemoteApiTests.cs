/*
 * Starts RemoteApiHost on a free loopback port for each test, backed by a DI container over a temp
 * database, and calls it through HttpClient. It checks the client page, which roles may log in,
 * token-protected camera listing, the MJPEG stream and releasing the port on stop. xunit calls
 * InitializeAsync before each test and DisposeAsync after it. DisposeAsync takes things down from
 * the client inward: HttpClient, host, service provider, then the database file last, once nothing
 * can still be using it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using NVR.Core.Entities;
using NVR.Core.Enums;
using NVR.Core.Interfaces;
using NVR.Data.Security;
using NVR.Data.Services;
using NVR.Remote.Api;

namespace NVR.Tests;

[Collection("camera")]
public class RemoteApiTests : IAsyncLifetime
{
    private readonly CameraFixture _fixture;
    private readonly TestDatabase _db = new();
    private readonly ServiceProvider _services;
    private readonly RemoteApiHost _host = new();
    private readonly int _port = CameraFixture.FreePort();
    private readonly HttpClient _http;

    public RemoteApiTests(CameraFixture fixture)
    {
        _fixture = fixture;
        // The host resolves these services from the provider. AddSingleton(_db.Factory) registers
        // the factory under the property's type, IDbContextFactory<NvrDbContext>, which the
        // repositories ask for.
        _services = new ServiceCollection()
            .AddLogging()
            .AddSingleton(_db.Factory)
            .AddSingleton<IPasswordHasher, PasswordHasher>()
            .AddSingleton<IAuthService, AuthService>()
            .AddSingleton<ICameraRepository, CameraRepository>()
            .AddSingleton<ICredentialProtector, DpapiCredentialProtector>()
            .BuildServiceProvider();
        _http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{_port}") };
    }

    /// <summary>
    /// The host listens on _port from here until StopAsync or DisposeAsync.
    /// </summary>
    public Task InitializeAsync() => _host.StartAsync(_port, Enumerable.Repeat((byte)3, 32).ToArray(), _services);

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _host.DisposeAsync();
        await _services.DisposeAsync();
        _db.Dispose();
    }

    private T Service<T>() where T : notnull => _services.GetRequiredService<T>();

    private Task<HttpResponseMessage> LoginAsync(string username, string password) =>
        _http.PostAsJsonAsync("/api/auth/login", new { username, password });

    /// <summary>
    /// Creates a Remote-role user "viewer", logs in, and reads the "token" string from the JSON
    /// reply.
    /// </summary>
    private async Task<string> TokenAsync()
    {
        await Service<IAuthService>().CreateUserAsync("viewer", "pw", Role.Remote);
        var response = await LoginAsync("viewer", "pw");
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!;
    }

    /// <summary>
    /// StreamUri stays null unless passed, which leaves the camera without a stream address; the
    /// stream test uses this as its unvalidated camera.
    /// </summary>
    private Task<Camera> AddCameraAsync(string name, bool enabled = true, string? streamUri = null) =>
        Service<ICameraRepository>().AddAsync(new Camera
        {
            Name = name, Host = "127.0.0.1", Username = _fixture.Options.Username, Enabled = enabled, StreamUri = streamUri,
            EncryptedPassword = Service<ICredentialProtector>().Protect(_fixture.Options.Password),
        });

    [Fact]
    public async Task Root_ServesTheClientPage()
    {
        var response = await _http.GetAsync("/");

        Assert.Equal("text/html", response.Content.Headers.ContentType?.MediaType);
        Assert.Contains("/api/auth/login", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Login_GivesRemoteAndUserAccountsAToken_RefusesAdminWrongPasswordAndDisabled()
    {
        var auth = Service<IAuthService>();
        await auth.CreateUserAsync("admin", "pw", Role.Admin);
        await auth.CreateUserAsync("remote", "pw", Role.Remote);
        await auth.CreateUserAsync("user", "pw", Role.User);
        var disabled = await auth.CreateUserAsync("disabled", "pw", Role.Remote);
        // This re-saves the user as Remote with enabled set to false.
        await auth.UpdateUserAsync(disabled.Id, Role.Remote, false, null);

        Assert.Equal(HttpStatusCode.OK, (await LoginAsync("remote", "pw")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await LoginAsync("user", "pw")).StatusCode);
        // Admin accounts are refused even with the right password; only the Remote and User roles
        // get a token here.
        Assert.Equal(HttpStatusCode.Unauthorized, (await LoginAsync("admin", "pw")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await LoginAsync("remote", "wrong")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await LoginAsync("disabled", "pw")).StatusCode);
    }

    [Fact]
    public async Task Cameras_NeedAToken_AndListOnlyEnabledCamerasAsIdAndName()
    {
        var shown = await AddCameraAsync("Yard");
        await AddCameraAsync("Hidden", enabled: false);
        // A request without an Authorization header is refused before any camera is listed.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _http.GetAsync("/api/cameras")).StatusCode);

        var request = new HttpRequestMessage(HttpMethod.Get, "/api/cameras");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await TokenAsync());
        var body = await (await _http.SendAsync(request)).Content.ReadAsStringAsync();

        // The exact body shows the disabled camera is left out and each entry carries only
        // camelCase id and name.
        Assert.Equal($$"""[{"id":{{shown.Id}},"name":"Yard"}]""", body);
    }

    [Fact]
    public async Task Stream_IsMultipartJpegOfTheCamera_UnknownOrUnvalidatedCameraIs404()
    {
        var camera = await AddCameraAsync("Porch", streamUri: _fixture.Camera.StreamUri);
        var unvalidated = await AddCameraAsync("New");
        // The token travels in the query string on the stream URL, so it is escaped for use there.
        var token = Uri.EscapeDataString(await TokenAsync());

        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync($"/api/cameras/9999/stream.mjpeg?token={token}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync($"/api/cameras/{unvalidated.Id}/stream.mjpeg?token={token}")).StatusCode);

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // ResponseHeadersRead returns once headers arrive, since a multipart stream body never
        // ends.
        using var response = await _http.GetAsync($"/api/cameras/{camera.Id}/stream.mjpeg?token={token}", HttpCompletionOption.ResponseHeadersRead, cts.Token);
        Assert.Equal("multipart/x-mixed-replace", response.Content.Headers.ContentType?.MediaType);
        var stream = await response.Content.ReadAsStreamAsync(cts.Token);
        var received = new MemoryStream();
        var buffer = new byte[16384];
        const string partHeader = "Content-Type: image/jpeg\r\n";
        // Reads until the part header splits the text into at least three pieces, i.e. it has
        // appeared twice, so the first part's header and image start are fully buffered. Latin-1
        // maps each byte to one character, so string offsets equal byte offsets.
        while (Encoding.Latin1.GetString(received.GetBuffer(), 0, (int)received.Length).Split(partHeader).Length < 3)
            received.Write(buffer, 0, await stream.ReadAsync(buffer, cts.Token));

        var text = Encoding.Latin1.GetString(received.ToArray());
        // Finds the blank line that ends the first part's headers; adding 4 skips the CRLF CRLF to
        // the first image byte.
        var imageStart = text.IndexOf("\r\n\r\n", text.IndexOf(partHeader)) + 4;
        // FF D8 is the JPEG start-of-image marker, so the part body is a real JPEG.
        Assert.Equal([0xFF, 0xD8], received.ToArray()[imageStart..(imageStart + 2)]);
    }

    [Fact]
    public async Task Stop_FreesThePort()
    {
        await _host.StopAsync();

        // Binding the same port on all interfaces succeeds only if the stopped host let go of it.
        var listener = new TcpListener(IPAddress.Any, _port);
        listener.Start();
        listener.Stop();
        Assert.False(_host.IsRunning);
    }
}
