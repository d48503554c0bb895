/*
 * Runs a plain-HTTP web server on a given port that serves a browser page, issues JWTs at login
 * and streams camera video as MJPEG. StartAsync builds the app with JWT bearer authentication,
 * maps the endpoints, then records the running app and port. StopAsync undoes both, and
 * DisposeAsync calls it. Handlers resolve services from the caller's provider at request time.
 * Each stream request runs its own frame grabber and hands encoded frames to the response loop
 * through a small channel.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NVR.Core.Entities;
using NVR.Core.Interfaces;
using NVR.Remote.Api.Auth;
using NVR.Video;
using System.Runtime.Versioning;
using System.Text;
using System.Threading.Channels;

namespace NVR.Remote.Api;

[SupportedOSPlatform("windows")]
public class RemoteApiHost : IAsyncDisposable
{
    private WebApplication? _app;

    public bool IsRunning => _app is not null;
    public int? RunningPort { get; private set; }

    public async Task StartAsync(int port, byte[] jwtSigningKey, IServiceProvider appServices)
    {
        // A second call while the server runs does nothing, even if the port or key differs.
        if (_app is not null) return;

        var jwtService = new JwtTokenService(jwtSigningKey);

        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://0.0.0.0:{port}");

        builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
            .AddJwtBearer(options =>
            {
                options.TokenValidationParameters = jwtService.GetValidationParameters();
                options.Events = new JwtBearerEvents
                {
                    OnMessageReceived = context =>
                    {
                        // The page's img tags cannot send an Authorization header, so under
                        // /api/cameras a token query parameter is used as the bearer token. Other
                        // paths read only the header.
                        if (context.Request.Path.StartsWithSegments("/api/cameras") &&
                            context.Request.Query.TryGetValue("token", out var qsToken))
                        {
                            context.Token = qsToken;
                        }
                        return Task.CompletedTask;
                    }
                };
            });
        builder.Services.AddAuthorization();

        var app = builder.Build();

        app.UseAuthentication();
        app.UseAuthorization();

        MapEndpoints(app, jwtService, appServices);

        await app.StartAsync();
        // This is set only after StartAsync completes, so a failed start leaves IsRunning false.
        _app = app;
        RunningPort = port;
    }

    public async Task StopAsync()
    {
        if (_app is null) return;
        await _app.StopAsync();
        await _app.DisposeAsync();
        _app = null;
        RunningPort = null;
    }

    private static void MapEndpoints(WebApplication app, JwtTokenService jwtService, IServiceProvider appServices)
    {
        app.MapGet("/", () => Results.Content(RemoteClientPage.Html, "text/html"));

        app.MapPost("/api/auth/login", async (LoginRequest request) =>
        {
            var authService = appServices.GetRequiredService<IAuthService>();
            var result = await authService.LoginAsync(request.Username, request.Password);
            // Admin accounts get 401 here even with a correct password, so remote tokens go only
            // to other roles.
            if (!result.Success || result.User is null || result.User.Role == Core.Enums.Role.Admin)
                return Results.Unauthorized();

            var token = jwtService.CreateToken(result.User.Id, result.User.Username, result.User.Role);
            return Results.Ok(new { token });
        });

        app.MapGet("/api/cameras", async () =>
        {
            var cameraRepository = appServices.GetRequiredService<ICameraRepository>();
            var cameras = await cameraRepository.GetAllAsync();
            // Only enabled cameras are returned, with just Id and Name. The default JSON options
            // write these as id and name, which the page reads.
            return Results.Ok(cameras.Where(c => c.Enabled).Select(c => new { c.Id, c.Name }));
        }).RequireAuthorization();

        app.MapGet("/api/cameras/{id:int}/stream.mjpeg", async (int id, HttpContext context) =>
        {
            var cameraRepository = appServices.GetRequiredService<ICameraRepository>();
            var credentialProtector = appServices.GetRequiredService<ICredentialProtector>();
            var loggerFactory = appServices.GetRequiredService<ILoggerFactory>();
            var logger = loggerFactory.CreateLogger("RemoteStream");

            var camera = await cameraRepository.GetByIdAsync(id, context.RequestAborted);
            // A missing camera, or one with a blank stream URI, gets a 404 before any body is
            // written.
            if (camera is null || string.IsNullOrWhiteSpace(camera.StreamUri))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            await StreamMjpegAsync(camera, credentialProtector, context, logger);
        }).RequireAuthorization();
    }

    private static async Task StreamMjpegAsync(Camera camera, ICredentialProtector credentialProtector, HttpContext context, ILogger logger)
    {
        const string boundary = "nvrframe";
        // With multipart/x-mixed-replace, the browser replaces the shown image with each new part.
        context.Response.ContentType = $"multipart/x-mixed-replace; boundary={boundary}";

        // The stored password is decrypted on every request and passed with the username to build
        // the grabber's URI.
        var password = credentialProtector.Unprotect(camera.EncryptedPassword);
        var uri = RtspUriHelper.WithCredentials(camera.StreamUri!, camera.Username, password);

        using var grabber = new FrameGrabber();
        // Capacity 2 with DropOldest keeps a slow client near live. With frames A and B queued, a
        // new frame C drops A, so TryWrite never holds up the grabber's event.
        var frameChannel = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(2)
        {
            FullMode = BoundedChannelFullMode.DropOldest
        });

        grabber.FrameReady += (_, frame) =>
        {
            try
            {
                // If encoding fails, the frame is logged and skipped, and the stream goes on.
                var jpeg = Streaming.JpegEncoder.Encode(frame);
                frameChannel.Writer.TryWrite(jpeg);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to encode frame for camera {CameraId}", camera.Id);
            }
        };

        grabber.Start(uri);
        try
        {
            // Nothing completes the writer, so this loop runs until the request is aborted.
            await foreach (var jpeg in frameChannel.Reader.ReadAllAsync(context.RequestAborted))
            {
                // Each part has its own boundary, type and length header, followed by the JPEG
                // bytes and a CRLF.
                var header = Encoding.ASCII.GetBytes($"--{boundary}\r\nContent-Type: image/jpeg\r\nContent-Length: {jpeg.Length}\r\n\r\n");
                await context.Response.Body.WriteAsync(header, context.RequestAborted);
                await context.Response.Body.WriteAsync(jpeg, context.RequestAborted);
                await context.Response.Body.WriteAsync("\r\n"u8.ToArray(), context.RequestAborted);
                // Flushing after every frame sends the part at once instead of leaving it in a
                // buffer.
                await context.Response.Body.FlushAsync(context.RequestAborted);
            }
        }
        catch (OperationCanceledException)
        {
            // Client disconnected.
        }
        finally
        {
            // The grabber is stopped on every exit path, before the using declaration disposes it.
            grabber.Stop();
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync();
}
