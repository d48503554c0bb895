/*
 * Tests the ONVIF client side against the shared fixture camera: CameraTestService's staged
 * connection check, OnvifDiscoveryService, OnvifMotionMonitor's edge detection and
 * OnvifSoapClient's pull-point polling. The success and discovery tests only read the fixture
 * camera. The failure and pull-timeout tests start their own listeners or devices on free ports.
 * Those builds a reply, or a silence, that lands on exactly one failure stage or pull result.
 */
using System.Net;
using System.Net.Sockets;
using NVR.Core.Enums;
using NVR.Core.Interfaces;
using NVR.Onvif;
using NVR.Stubs.OnvifCamera;
using NVR.Video.Services;

namespace NVR.Tests;

/// <summary>
/// Joining the "camera" collection hands this class the shared CameraFixture, and xunit runs it one
/// test at a time with the other classes that drive the same camera.
/// </summary>
[Collection("camera")]
public class OnvifTests(CameraFixture fixture)
{
    /// <summary>
    /// xunit builds a new class instance for each test, so each test gets its own
    /// CameraTestService.
    /// </summary>
    private readonly CameraTestService _tester = new();

    /// <summary>
    /// Each failure case can override one value, port or password, and keep the fixture's working
    /// loopback address and user for the rest. For example, Request(password: "wrong") still
    /// reaches the real ONVIF port.
    /// </summary>
    private CameraTestRequest Request(int? port = null, string? password = null) =>
        new("127.0.0.1", port ?? fixture.Options.Port, fixture.Options.Username, password ?? fixture.Options.Password);

    [Fact]
    public async Task ConnectionTest_SucceedsWithTheCamerasDetailsAndAnOpenedStream()
    {
        var result = await _tester.TestConnectionAsync(Request());

        // Passing result.Message as the failure text shows why the check failed when this
        // assertion breaks.
        Assert.True(result.Success, result.Message);
        Assert.Equal(TestFailureStage.None, result.FailureStage);
        Assert.Equal(OnvifCameraStandIn.Manufacturer, result.Manufacturer);
        Assert.Equal(OnvifCameraStandIn.Model, result.Model);
        Assert.Equal(fixture.Camera.StreamUri, result.StreamUri);
        Assert.Equal(OnvifCameraStandIn.ProfileToken, result.ProfileToken);
        // The fixture camera offers an events service, so the check must report ONVIF event
        // support.
        Assert.True(result.SupportsOnvifEvents);
    }

    [Fact]
    public async Task ConnectionTest_NamesTheStageThatFailed()
    {
        // With a wrong password the service is reached, so the failure must be blamed on the login
        // and not on the network.
        Assert.Equal(TestFailureStage.AuthenticationFailed,
            (await _tester.TestConnectionAsync(Request(password: "wrong"))).FailureStage);

        // Nothing answers on the free port, so the check must stop at the TCP connect.
        Assert.Equal(TestFailureStage.TcpUnreachable,
            (await _tester.TestConnectionAsync(Request(port: CameraFixture.FreePort()))).FailureStage);

        // A port that accepts connections and closes them serves no ONVIF.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS choose an unused port, which is read back from LocalEndpoint below.
        listener.Start();
        using var cts = new CancellationTokenSource();
        // Each accepted client is disposed at once, so the TCP connect succeeds but no request
        // ever gets an answer. Cancelling the token makes the pending accept throw, which ends
        // this discarded task.
        _ = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
                (await listener.AcceptTcpClientAsync(cts.Token)).Dispose();
        });
        try
        {
            var result = await _tester.TestConnectionAsync(Request(port: ((IPEndPoint)listener.LocalEndpoint).Port));
            Assert.Equal(TestFailureStage.OnvifUnreachable, result.FailureStage);
        }
        finally
        {
            // The loop is cancelled before the listener stops, so no accept is left waiting on a
            // stopped socket.
            cts.Cancel();
            listener.Stop();
        }

        // A service that answers the unauthenticated call and then goes away has not refused the
        // login.
        var port = CameraFixture.FreePort();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        _ = Task.Run(async () =>
        {
            var first = await http.GetContextAsync();
            // Turning off keep-alive closes the connection after this reply, so the next,
            // authenticated call has to reconnect and finds the listener stopped.
            first.Response.KeepAlive = false;
            // The u8 literal gives the UTF-8 bytes of an empty SOAP envelope, which is enough to
            // pass the first, unauthenticated call.
            await first.Response.OutputStream.WriteAsync("<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\"><s:Body/></s:Envelope>"u8.ToArray());
            first.Response.Close();
            http.Stop();
        });
        // The expected stage is OnvifUnreachable, not AuthenticationFailed, because the login was
        // never refused; the service just vanished.
        Assert.Equal(TestFailureStage.OnvifUnreachable, (await _tester.TestConnectionAsync(Request(port: port))).FailureStage);
    }

    [Fact]
    public async Task Discovery_FindsTheCameraOnceWithItsDeviceService()
    {
        // Discovery listens for 2 seconds of replies.
        var devices = await new OnvifDiscoveryService().DiscoverAsync(TimeSpan.FromSeconds(2));

        // Assert.Single requires repeated replies from one camera to come back as one device. The
        // other tests' own devices set Discovery = false, so they never add a second entry.
        var device = Assert.Single(devices);
        Assert.Contains(fixture.Camera.DeviceServiceUrl, device.XAddrs);
        Assert.Equal(fixture.Options.Port, device.PrimaryPort);
    }

    [Fact]
    public async Task MotionMonitor_RaisesOnTheFalseToTrueEdgeOnly()
    {
        var period = fixture.Options.MotionPeriod;
        // Start during a false phase, so the first event is a real edge.
        await CameraFixture.WaitUntilAsync(() => !fixture.Camera.IsMotion, period * 2);
        var events = 0;
        using var monitor = new OnvifMotionMonitor();
        // The event is raised off the test thread, so the counter is bumped with Interlocked.
        monitor.MotionDetected += (_, _) => Interlocked.Increment(ref events);
        // The events address comes from the device's capabilities, the same way the coordinator's
        // events path finds it.
        var capabilities = await new OnvifSoapClient().GetCapabilitiesAsync(
            fixture.Camera.DeviceServiceUrl, fixture.Options.Username, fixture.Options.Password);
        monitor.Start(capabilities.EventsXAddr, fixture.Options.Username, fixture.Options.Password);

        // Three periods are enough for the false phase to end and the true phase to begin.
        Assert.True(await CameraFixture.WaitUntilAsync(() => events > 0, period * 3));
        // Checking IsMotion confirms the event arrived during a true phase, not from a stale or
        // wrong reading.
        Assert.True(fixture.Camera.IsMotion);

        // The camera keeps reporting true for the rest of the phase; no second event comes.
        await CameraFixture.WaitUntilAsync(() => !fixture.Camera.IsMotion, period * 2);
        // A count still at 1 after the true phase ends shows the repeated true reports raised
        // nothing.
        Assert.Equal(1, events);
    }

    [Fact]
    public async Task PullMessages_WaitsOutAQuietCamerasPullTimeout()
    {
        // A one-hour motion period keeps this device in one state for the whole test. Discovery =
        // false keeps it out of the discovery test's results.
        var options = new OnvifCameraOptions
        {
            Port = CameraFixture.FreePort(), VideoPort = CameraFixture.FreePort(), MotionPeriod = TimeSpan.FromHours(1), Discovery = false,
        };
        using var quiet = new OnvifCameraStandIn(options);
        quiet.Start();
        var client = new OnvifSoapClient();
        var capabilities = await client.GetCapabilitiesAsync(quiet.DeviceServiceUrl, options.Username, options.Password);
        var address = await client.CreatePullPointSubscriptionAsync(capabilities.EventsXAddr!, options.Username, options.Password);

        // The first pull gets the initial state; the next has nothing to report for the monitor's
        // whole 10 s pull.
        var pullTimeout = TimeSpan.FromSeconds(10);
        // The first pull returns exactly one message, the subscription's initial state.
        Assert.Single(await client.PullMessagesAsync(address!, options.Username, options.Password, pullTimeout));
        // The second pull must wait out the whole 10 s and return an empty list, not fail, so the
        // client's own HTTP timeout has to outlast the pull timeout.
        Assert.Empty(await client.PullMessagesAsync(address!, options.Username, options.Password, pullTimeout));
    }
}
