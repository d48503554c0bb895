/*
 * Checks a camera in order: TCP connect, an unauthenticated ONVIF call, an authenticated
 * device-information call, capabilities, profiles and stream URI, then a real LibVLC play attempt.
 * It returns a CameraTestResultInfo naming the first stage that failed, or success with
 * manufacturer, model, stream URI and profile token. Each stage links a timeout token to the
 * caller's token. A timeout or network error becomes a failure result, while cancellation by the
 * caller escapes as OperationCanceledException.
 */
using LibVLCSharp.Shared;
using NVR.Core.Enums;
using NVR.Core.Interfaces;
using NVR.Onvif;

namespace NVR.Video.Services;

/// <summary>
/// Tests a camera through four sequential stages — TCP reachability, ONVIF device service,
/// credentials, and RTSP stream negotiation — stopping at the first failure so the user gets
/// precise, actionable diagnostics instead of a generic ping.
/// </summary>
public class CameraTestService : ICameraTestService
{
    /// <summary>
    /// The 6 s ONVIF budget covers all ONVIF calls together rather than each call. The TCP connect
    /// and the RTSP probe each get their own timer.
    /// </summary>
    private static readonly TimeSpan TcpTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan OnvifTimeout = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan RtspProbeTimeout = TimeSpan.FromSeconds(6);
    private readonly OnvifSoapClient _onvifClient = new();

    public async Task<CameraTestResultInfo> TestConnectionAsync(
        CameraTestRequest request, CancellationToken ct = default)
    {
        // Stage 1 — TCP reachability
        var tcpResult = await TestTcpAsync(request, ct);
        if (tcpResult != null)
            return tcpResult;

        var deviceServiceUrl = $"http://{request.Host}:{request.Port}/onvif/device_service";
        using var onvifCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The countdown starts here, so later ONVIF stages get only the time the earlier ones
        // left.
        onvifCts.CancelAfter(OnvifTimeout);

        // Stage 2 — ONVIF device service
        try
        {
            // This call carries no credentials and its result is discarded. Any answer shows an
            // ONVIF service is listening before credentials are tried.
            await _onvifClient.GetSystemDateAndTimeAsync(deviceServiceUrl, onvifCts.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter catches everything except an OperationCanceledException after the caller
            // cancelled. An ONVIF timeout therefore lands here as unreachable, while a caller's
            // cancel propagates.
            return ServiceUnreachable($"Reachable over TCP, but no ONVIF service responded at {deviceServiceUrl}. ({ex.Message})");
        }

        // Stage 3 — credentials
        OnvifDeviceInfo deviceInfo;
        try
        {
            // The catch order decides the verdict. An authentication exception means bad
            // credentials; network errors and ONVIF timeouts mean an unreachable service; any
            // other non-cancellation exception counts as a credential failure. The only
            // cancellation left after the second filter is the caller's, and it propagates.
            deviceInfo = await _onvifClient.GetDeviceInformationAsync(
                deviceServiceUrl, request.Username, request.Password, onvifCts.Token);
        }
        catch (OnvifAuthenticationException ex)
        {
            return AuthenticationFailed($"Authentication failed — check username/password. ({ex.Message})");
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            // A timeout or network error is the service going silent, not a refused login.
            return ServiceUnreachable($"The ONVIF service at {deviceServiceUrl} stopped answering. ({ex.Message})");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return AuthenticationFailed($"Authentication failed — check username/password. ({ex.Message})");
        }

        // Stage 4 — RTSP stream negotiation
        OnvifCapabilities capabilities;
        List<OnvifProfile> profiles;
        try
        {
            capabilities = await _onvifClient.GetCapabilitiesAsync(
                deviceServiceUrl, request.Username, request.Password, onvifCts.Token);

            // When the camera advertises no separate media address, media calls go to the device
            // service URL.
            var mediaServiceUrl = capabilities.MediaXAddr ?? deviceServiceUrl;
            profiles = await _onvifClient.GetProfilesAsync(
                mediaServiceUrl, request.Username, request.Password, onvifCts.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return NoStreamProfile($"Could not read camera media profiles. ({ex.Message})");
        }

        if (profiles.Count == 0)
            return NoStreamProfile("Camera returned no media profiles.");

        // Only the first profile is tried, and its token is reported in the result.
        var profile = profiles[0];

        string streamUri;
        try
        {
            var mediaServiceUrl = capabilities.MediaXAddr ?? deviceServiceUrl;
            streamUri = await _onvifClient.GetStreamUriAsync(
                mediaServiceUrl, profile.Token, request.Username, request.Password, onvifCts.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return NoStreamProfile($"Could not retrieve the RTSP stream URI. ({ex.Message})");
        }

        if (string.IsNullOrWhiteSpace(streamUri))
            return NoStreamProfile("Camera did not return a stream URI.");

        // Event support is inferred solely from a non-empty events address. It is reported on
        // success and on RTSP failure; Failure always reports false.
        var supportsEvents = !string.IsNullOrWhiteSpace(capabilities.EventsXAddr);

        // RTSP negotiation — actually open the stream in a throwaway MediaPlayer
        var (rtspOk, rtspDetail) = await ProbeRtspAsync(streamUri, request.Username, request.Password, ct);
        // Unlike the Failure helper, an RTSP failure keeps the stream URI, device details and
        // profile token gathered by the earlier stages.
        if (!rtspOk)
            return new CameraTestResultInfo(
                Success: false,
                FailureStage: TestFailureStage.RtspNegotiationFailed,
                Message: rtspDetail,
                StreamUri: streamUri,
                Manufacturer: deviceInfo.Manufacturer,
                Model: deviceInfo.Model,
                SupportsOnvifEvents: supportsEvents,
                ProfileToken: profile.Token);

        // Without a manufacturer, the generic text is used. Otherwise manufacturer "Foo" and model
        // "Bar" give "Foo Bar — reachable, authenticated, and streaming."
        var successMessage = string.IsNullOrWhiteSpace(deviceInfo.Manufacturer)
            ? "Camera reachable, authenticated, and streaming."
            : $"{deviceInfo.Manufacturer} {deviceInfo.Model} — reachable, authenticated, and streaming.";

        return new CameraTestResultInfo(
            Success: true,
            FailureStage: TestFailureStage.None,
            Message: successMessage,
            StreamUri: streamUri,
            Manufacturer: deviceInfo.Manufacturer,
            Model: deviceInfo.Model,
            SupportsOnvifEvents: supportsEvents,
            ProfileToken: profile.Token);
    }

    private static async Task<CameraTestResultInfo?> TestTcpAsync(CameraTestRequest request, CancellationToken ct)
    {
        // The client is disposed on return, so the connection serves only as a reachability probe.
        using var client = new System.Net.Sockets.TcpClient();
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(TcpTimeout);

        try
        {
            // A cancellation while the caller has not cancelled can only be the 3 s timeout.
            // Socket errors report their error code, and any other exception propagates.
            await client.ConnectAsync(request.Host, request.Port, timeoutCts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return TcpUnreachable($"Camera unreachable at {request.Host}:{request.Port} (timed out).");
        }
        catch (System.Net.Sockets.SocketException ex)
        {
            return TcpUnreachable($"Camera unreachable at {request.Host}:{request.Port} ({ex.SocketErrorCode}).");
        }

        return null;
    }

    private static async Task<(bool Success, string Detail)> ProbeRtspAsync(
        string streamUri, string? username, string? password, CancellationToken ct)
    {
        // Credentials go escaped into the URI's user-info part; with no username the URI is used
        // unchanged.
        var uri = RtspUriHelper.WithCredentials(streamUri, username, password);
        using var media = new Media(LibVlcRuntime.Instance, uri);
        media.AddOption(":rtsp-tcp");
        media.AddOption(":network-caching=1000");

        using var player = new MediaPlayer(media);
        // RunContinuationsAsynchronously stops the awaiting code from resuming inline on the
        // completing thread, which may be a LibVLC event thread or the timeout callback.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        // TrySetResult lets the first of playing, error or timeout decide; later signals are
        // ignored.
        void OnPlaying(object? s, EventArgs e) => tcs.TrySetResult(true);
        void OnError(object? s, EventArgs e) => tcs.TrySetResult(false);

        player.Playing += OnPlaying;
        player.EncounteredError += OnError;

        try
        {
            player.Play();

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(RtspProbeTimeout);
            // Both the timeout and caller cancellation complete the probe as false; caller
            // cancellation then propagates instead of becoming a failed result.
            await using var registration = timeoutCts.Token.Register(() => tcs.TrySetResult(false));

            var result = await tcs.Task;
            ct.ThrowIfCancellationRequested();
            return result
                ? (true, "RTSP stream negotiated successfully.")
                : (false, "RTSP stream negotiation failed or timed out.");
        }
        finally
        {
            // Handlers are detached and playback is stopped on every exit, including cancellation,
            // before the using declarations dispose the player and media.
            player.Playing -= OnPlaying;
            player.EncounteredError -= OnError;
            player.Stop();
        }
    }

    private static CameraTestResultInfo TcpUnreachable(string message) =>
        Failure(TestFailureStage.TcpUnreachable, message);

    private static CameraTestResultInfo ServiceUnreachable(string message) =>
        Failure(TestFailureStage.OnvifUnreachable, message);

    private static CameraTestResultInfo AuthenticationFailed(string message) =>
        Failure(TestFailureStage.AuthenticationFailed, message);

    private static CameraTestResultInfo NoStreamProfile(string message) =>
        Failure(TestFailureStage.NoStreamProfile, message);

    /// <summary>
    /// Failure results carry no stream or device details and report no event support.
    /// </summary>
    private static CameraTestResultInfo Failure(TestFailureStage stage, string message) =>
        new(
            Success: false,
            FailureStage: stage,
            Message: message,
            StreamUri: null,
            Manufacturer: null,
            Model: null,
            SupportsOnvifEvents: false,
            ProfileToken: null);
}
