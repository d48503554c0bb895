using System.Net;
using System.Net.Sockets;
using NVR.Stubs.OnvifCamera;

namespace NVR.Tests;

/// <summary>One camera stand-in on free loopback ports, shared by the tests that need a camera.</summary>
public sealed class CameraFixture : IDisposable
{
    public CameraFixture()
    {
        Camera = new OnvifCameraStandIn(Options);
        Camera.Start();
    }

    public OnvifCameraOptions Options { get; } = new()
    {
        Port = FreePort(), VideoPort = FreePort(), Username = "admin", Password = "s3cret", MotionPeriod = TimeSpan.FromSeconds(3),
    };

    public OnvifCameraStandIn Camera { get; }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Polls until the condition holds or the timeout passes; returns the last result.</summary>
    public static async Task<bool> WaitUntilAsync(Func<bool> condition, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (!condition() && DateTime.UtcNow < deadline)
            await Task.Delay(200);
        return condition();
    }

    public void Dispose() => Camera.Dispose();
}

[CollectionDefinition("camera")]
public class CameraCollection : ICollectionFixture<CameraFixture>;
