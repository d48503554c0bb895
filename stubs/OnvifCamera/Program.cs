// Stand-in for an ONVIF IP camera: see OnvifCameraStandIn. Runs until Ctrl+C.
// dotnet run --project stubs/OnvifCamera -- [--port 8080] [--video-port 8081]
//     [--username admin] [--password admin] [--motion-period 5] [--no-discovery]
using NVR.Stubs.OnvifCamera;

var options = new OnvifCameraOptions();
for (var i = 0; i < args.Length; i++)
{
    string Next() => args[++i];
    switch (args[i])
    {
        case "--port": options.Port = int.Parse(Next()); break;
        case "--video-port": options.VideoPort = int.Parse(Next()); break;
        case "--username": options.Username = Next(); break;
        case "--password": options.Password = Next(); break;
        case "--motion-period": options.MotionPeriod = TimeSpan.FromSeconds(double.Parse(Next())); break;
        case "--no-discovery": options.Discovery = false; break;
        default: Console.Error.WriteLine($"Unknown option {args[i]}"); return 2;
    }
}

using var camera = new OnvifCameraStandIn(options);
camera.Start();
Console.WriteLine($"ONVIF camera stand-in: {camera.DeviceServiceUrl}, video {camera.StreamUri}, user {options.Username}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
