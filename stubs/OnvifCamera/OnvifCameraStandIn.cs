// Stand-in for an ONVIF IP camera (a device), so the NVR can be run and tested without one.
// It answers the SOAP 1.2 calls the NVR's OnvifSoapClient makes, in the standard message form, checks
// the WS-UsernameToken PasswordDigest for real, reports an IsMotion state that flips on a fixed
// period, holding each pull until that state changes or the pull's timeout passes, answers
// WS-Discovery probes, and serves a looping h264 clip as HTTP MPEG-TS through
// LibVLC (Debian's libvlc has no RTSP client, so GetStreamUri returns that http URL).
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using LibVLCSharp.Shared;

namespace NVR.Stubs.OnvifCamera;

public class OnvifCameraOptions
{
    public int Port { get; set; } = 8080;
    public int VideoPort { get; set; } = 8081;
    public string Username { get; set; } = "admin";
    public string Password { get; set; } = "admin";
    /// <summary>IsMotion is false for one period, then true for one, and so on.</summary>
    public TimeSpan MotionPeriod { get; set; } = TimeSpan.FromSeconds(5);
    public bool Discovery { get; set; } = true;
}

public sealed class OnvifCameraStandIn : IDisposable
{
    public const string Manufacturer = "NVR Stand-in";
    public const string Model = "Virtual Camera";
    public const string ProfileToken = "profile_1";

    private static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
    private static readonly XNamespace Tds = "http://www.onvif.org/ver10/device/wsdl";
    private static readonly XNamespace Trt = "http://www.onvif.org/ver10/media/wsdl";
    private static readonly XNamespace Tev = "http://www.onvif.org/ver10/events/wsdl";
    private static readonly XNamespace Tt = "http://www.onvif.org/ver10/schema";
    private static readonly XNamespace Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    private static readonly XNamespace Wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
    private static readonly XNamespace Wsa = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
    private static readonly XNamespace Wsa5 = "http://www.w3.org/2005/08/addressing";
    private static readonly XNamespace Wsdd = "http://schemas.xmlsoap.org/ws/2005/04/discovery";
    private static readonly XNamespace Wsnt = "http://docs.oasis-open.org/wsn/b-2";
    private static readonly IPAddress DiscoveryGroup = IPAddress.Parse("239.255.255.250");

    private readonly OnvifCameraOptions _options;
    private readonly HttpListener _http = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>Each subscription's last reported IsMotion state; null until its first pull.</summary>
    private readonly Dictionary<string, bool?> _subscriptions = new();
    private readonly string _endpointAddress = $"urn:uuid:{Guid.NewGuid()}";
    private readonly DateTime _startedUtc = DateTime.UtcNow;
    private UdpClient? _discovery;
    private LibVLC? _libVlc;
    private Media? _media;
    private MediaPlayer? _player;

    public OnvifCameraStandIn(OnvifCameraOptions options) => _options = options;

    private string BaseUrl => $"http://127.0.0.1:{_options.Port}/onvif";
    public string DeviceServiceUrl => $"{BaseUrl}/device_service";
    public string StreamUri => $"http://127.0.0.1:{_options.VideoPort}/live.ts";
    public bool IsMotion => (int)((DateTime.UtcNow - _startedUtc) / _options.MotionPeriod) % 2 == 1;

    public void Start()
    {
        LibVLCSharp.Shared.Core.Initialize();
        _libVlc = new LibVLC("--no-audio");
        _media = new Media(_libVlc, Path.Combine(AppContext.BaseDirectory, "clip.mp4"));
        _media.AddOption($":sout=#std{{access=http,mux=ts,dst=127.0.0.1:{_options.VideoPort}/live.ts}}");
        _media.AddOption(":sout-keep");
        _media.AddOption(":input-repeat=65535");
        _player = new MediaPlayer(_media);
        _player.Play();

        _http.Prefixes.Add($"http://127.0.0.1:{_options.Port}/");
        _http.Start();
        _ = Task.Run(ServeHttpAsync);

        if (_options.Discovery)
        {
            _discovery = new UdpClient(AddressFamily.InterNetwork);
            _discovery.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _discovery.Client.Bind(new IPEndPoint(IPAddress.Any, 3702));
            foreach (var address in LocalIPv4Addresses())
            {
                try { _discovery.JoinMulticastGroup(DiscoveryGroup, address); }
                catch (SocketException) { /* interface without multicast */ }
            }
            _ = Task.Run(ServeDiscoveryAsync);
        }
    }

    private static IEnumerable<IPAddress> LocalIPv4Addresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
            .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork);

    // ------------------------------------------------------------------ SOAP over HTTP

    private async Task ServeHttpAsync()
    {
        while (_http.IsListening)
        {
            HttpListenerContext context;
            try { context = await _http.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        try
        {
            var (status, body) = await AnswerAsync(context.Request);
            var bytes = Encoding.UTF8.GetBytes(new XDocument(Envelope(body)).ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/soap+xml; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(bytes, _cts.Token);
        }
        catch (Exception) { /* client gone or stopping */ }
        finally { context.Response.Close(); }
    }

    private async Task<(int Status, XElement Body)> AnswerAsync(HttpListenerRequest request)
    {
        XDocument doc;
        try { doc = await XDocument.LoadAsync(request.InputStream, LoadOptions.None, _cts.Token); }
        catch (XmlException) { return (400, Fault("Sender", "Malformed request")); }

        var operation = doc.Root?.Element(Soap + "Body")?.Elements().FirstOrDefault();
        if (operation is null) return (400, Fault("Sender", "Missing body"));
        // Only GetSystemDateAndTime is answered without credentials, as on a real device.
        if (operation.Name != Tds + "GetSystemDateAndTime" && !IsAuthorized(doc))
            return (401, Fault("Sender", "Not authorized"));

        var now = DateTime.UtcNow;
        switch (operation.Name.LocalName)
        {
            // Reports only UTC time with DateTimeType Manual and leaves out DaylightSavings and
            // TimeZone, which a device's reply carries.
            case "GetSystemDateAndTime":
                return (200, new XElement(Tds + "GetSystemDateAndTimeResponse",
                    new XElement(Tds + "SystemDateAndTime",
                        new XElement(Tt + "DateTimeType", "Manual"),
                        new XElement(Tt + "UTCDateTime",
                            new XElement(Tt + "Date", new XElement(Tt + "Year", now.Year), new XElement(Tt + "Month", now.Month), new XElement(Tt + "Day", now.Day)),
                            new XElement(Tt + "Time", new XElement(Tt + "Hour", now.Hour), new XElement(Tt + "Minute", now.Minute), new XElement(Tt + "Second", now.Second))))));
            case "GetDeviceInformation":
                return (200, new XElement(Tds + "GetDeviceInformationResponse",
                    new XElement(Tds + "Manufacturer", Manufacturer),
                    new XElement(Tds + "Model", Model),
                    new XElement(Tds + "FirmwareVersion", "1.0"),
                    new XElement(Tds + "SerialNumber", "0001"),
                    new XElement(Tds + "HardwareId", "stand-in")));
            // Ignores the request's Category and always returns Device, Events and Media, whereas
            // a device returns only the categories asked for.
            case "GetCapabilities":
                return (200, new XElement(Tds + "GetCapabilitiesResponse",
                    new XElement(Tds + "Capabilities",
                        new XElement(Tt + "Device", new XElement(Tt + "XAddr", DeviceServiceUrl)),
                        new XElement(Tt + "Events", new XElement(Tt + "XAddr", $"{BaseUrl}/events_service")),
                        new XElement(Tt + "Media", new XElement(Tt + "XAddr", $"{BaseUrl}/media_service")))));
            case "GetProfiles":
                return (200, new XElement(Trt + "GetProfilesResponse",
                    new XElement(Trt + "Profiles", new XAttribute("token", ProfileToken), new XAttribute("fixed", "true"),
                        new XElement(Tt + "Name", "MainStream"))));
            // Ignores the StreamSetup argument and always gives the same http URL, while a device
            // answers for the requested stream type and transport, typically with an rtsp URI.
            case "GetStreamUri":
                if (operation.Element(Trt + "ProfileToken")?.Value != ProfileToken)
                    return (400, Fault("Receiver", "No such profile"));
                return (200, new XElement(Trt + "GetStreamUriResponse",
                    new XElement(Trt + "MediaUri",
                        new XElement(Tt + "Uri", StreamUri),
                        new XElement(Tt + "InvalidAfterConnect", "false"),
                        new XElement(Tt + "InvalidAfterReboot", "false"),
                        new XElement(Tt + "Timeout", "PT0S"))));
            case "CreatePullPointSubscription":
                var id = Guid.NewGuid().ToString("N");
                // Subscriptions are only added and never removed; the TerminationTime it reports
                // is not enforced, unlike a device, which ends a subscription once that time
                // passes.
                lock (_subscriptions) _subscriptions.Add(id, null);
                return (200, new XElement(Tev + "CreatePullPointSubscriptionResponse",
                    new XElement(Tev + "SubscriptionReference", new XElement(Wsa5 + "Address", $"{BaseUrl}/subscription/{id}")),
                    new XElement(Wsnt + "CurrentTime", XmlConvert.ToString(now, XmlDateTimeSerializationMode.Utc)),
                    new XElement(Wsnt + "TerminationTime", XmlConvert.ToString(now.AddMinutes(5), XmlDateTimeSerializationMode.Utc))));
            case "PullMessages":
                // MessageLimit is ignored; each pull returns at most one NotificationMessage.
                return await PullMessagesAsync(request.Url!.AbsolutePath.Split('/').Last(), operation);
            default:
                // Unsubscribe and Renew also fall through to this fault, whereas a device accepts
                // them for a pull-point subscription.
                return (400, Fault("Receiver", $"Action {operation.Name.LocalName} not supported"));
        }
    }

    /// <summary>
    /// Holds the pull, as a device does, until the IsMotion state differs from the one this
    /// subscription last got or the pull's timeout passes; then reports the new state, or nothing.
    /// </summary>
    private async Task<(int, XElement)> PullMessagesAsync(string subscriptionId, XElement operation)
    {
        bool? reported;
        lock (_subscriptions)
        {
            if (!_subscriptions.TryGetValue(subscriptionId, out reported))
                return (400, Fault("Receiver", "Unknown subscription"));
        }

        var deadline = DateTime.UtcNow + XmlConvert.ToTimeSpan(operation.Element(Tev + "Timeout")?.Value ?? "PT1S");
        while (IsMotion == reported && DateTime.UtcNow < deadline)
            await Task.Delay(100, _cts.Token);
        var isMotion = IsMotion;
        lock (_subscriptions) _subscriptions[subscriptionId] = isMotion;

        var now = DateTime.UtcNow;
        return (200, new XElement(Tev + "PullMessagesResponse",
            new XElement(Tev + "CurrentTime", XmlConvert.ToString(now, XmlDateTimeSerializationMode.Utc)),
            new XElement(Tev + "TerminationTime", XmlConvert.ToString(now.AddMinutes(5), XmlDateTimeSerializationMode.Utc)),
            isMotion == reported ? null : new XElement(Wsnt + "NotificationMessage",
                new XElement(Wsnt + "Topic", "tns1:VideoSource/MotionAlarm"),
                new XElement(Wsnt + "Message",
                    new XElement(Tt + "Message",
                        new XAttribute("UtcTime", XmlConvert.ToString(now, XmlDateTimeSerializationMode.Utc)),
                        new XAttribute("PropertyOperation", reported is null ? "Initialized" : "Changed"),
                        new XElement(Tt + "Source", new XElement(Tt + "SimpleItem", new XAttribute("Name", "Source"), new XAttribute("Value", "video_source_1"))),
                        new XElement(Tt + "Data", new XElement(Tt + "SimpleItem", new XAttribute("Name", "IsMotion"), new XAttribute("Value", isMotion ? "true" : "false"))))))));
    }

    /// <summary>PasswordDigest = Base64(SHA-1(nonce + created + password)).</summary>
    private bool IsAuthorized(XDocument doc)
    {
        var token = doc.Descendants(Wsse + "UsernameToken").FirstOrDefault();
        var username = token?.Element(Wsse + "Username")?.Value;
        var digest = token?.Element(Wsse + "Password")?.Value;
        var nonce = token?.Element(Wsse + "Nonce")?.Value;
        var created = token?.Element(Wsu + "Created")?.Value;
        if (username != _options.Username || digest is null || nonce is null || created is null)
            return false;

        byte[] nonceBytes;
        try { nonceBytes = Convert.FromBase64String(nonce); }
        catch (FormatException) { return false; }

        var expected = SHA1.HashData([.. nonceBytes, .. Encoding.UTF8.GetBytes(created), .. Encoding.UTF8.GetBytes(_options.Password)]);
        return Convert.ToBase64String(expected) == digest;
    }

    private static XElement Fault(string code, string reason) =>
        new(Soap + "Fault",
            new XElement(Soap + "Code", new XElement(Soap + "Value", $"env:{code}")),
            new XElement(Soap + "Reason", new XElement(Soap + "Text", new XAttribute(XNamespace.Xml + "lang", "en"), reason)));

    private static XElement Envelope(XElement body, XElement? header = null) =>
        new(Soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "env", Soap.NamespaceName),
            header,
            new XElement(Soap + "Body", body));

    // ------------------------------------------------------------------ WS-Discovery

    private async Task ServeDiscoveryAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            UdpReceiveResult received;
            try { received = await _discovery!.ReceiveAsync(_cts.Token); }
            catch (Exception) { return; }

            XDocument probe;
            try { probe = XDocument.Parse(Encoding.UTF8.GetString(received.Buffer)); }
            catch (XmlException) { continue; }
            if (!probe.Descendants(Wsdd + "Probe").Any()) continue;

            var header = new XElement(Soap + "Header",
                new XElement(Wsa + "MessageID", $"uuid:{Guid.NewGuid()}"),
                new XElement(Wsa + "RelatesTo", probe.Descendants(Wsa + "MessageID").FirstOrDefault()?.Value),
                new XElement(Wsa + "To", "http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous"),
                new XElement(Wsa + "Action", "http://schemas.xmlsoap.org/ws/2005/04/discovery/ProbeMatches"));
            var body = new XElement(Wsdd + "ProbeMatches",
                new XElement(Wsdd + "ProbeMatch",
                    new XElement(Wsa + "EndpointReference", new XElement(Wsa + "Address", _endpointAddress)),
                    new XElement(Wsdd + "Types", "dn:NetworkVideoTransmitter"),
                    new XElement(Wsdd + "Scopes", "onvif://www.onvif.org/type/video_encoder onvif://www.onvif.org/name/Stand-in"),
                    new XElement(Wsdd + "XAddrs", DeviceServiceUrl),
                    new XElement(Wsdd + "MetadataVersion", 1)));
            var reply = Encoding.UTF8.GetBytes(new XDocument(Envelope(body, header)).ToString());
            try { await _discovery.SendAsync(reply, received.RemoteEndPoint, _cts.Token); }
            catch (Exception) { /* sender gone */ }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _discovery?.Dispose();
        if (_http.IsListening) _http.Stop();
        _http.Close();
        _player?.Stop();
        _player?.Dispose();
        _media?.Dispose();
        _libVlc?.Dispose();
    }
}
