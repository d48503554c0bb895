/*
 * Sends ONVIF SOAP 1.2 requests over HTTP and turns the replies into small result records or
 * strings. Each public method builds one body element, usually attaches a fresh WS-UsernameToken
 * header from WsUsernameTokenBuilder, and hands both to PostAsync. PostAsync wraps them in an
 * envelope, posts it, sorts failures into authentication or fault exceptions, and returns the
 * parsed document. Results are read with Descendants lookups, so a missing element yields null or
 * an empty list rather than an exception. Values flow from one call to the next: GetCapabilities
 * yields the media and events addresses, GetProfiles yields tokens for GetStreamUri, and
 * CreatePullPointSubscriptionAsync yields the address that PullMessagesAsync posts to.
 */
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace NVR.Onvif;

/// <summary>
/// Thin ONVIF client over plain SOAP/HTTP and <see cref="HttpClient"/>.
/// All operations are one-shot: the method builds the envelope, sends it, checks for faults,
/// and returns the relevant elements or scalars from the response.
/// Throws <see cref="OnvifAuthenticationException"/> or <see cref="OnvifFaultException"/> on any non-success outcome.
/// </summary>
public class OnvifSoapClient
{
    /// <summary>
    /// The only state, reused by every call; an injected client is used as given, so its own
    /// timeout governs how long a pull may wait.
    /// </summary>
    private readonly HttpClient _httpClient;

    /// <summary>
    /// The 15-second default must exceed a pull's server-side wait; PullTimeout is 10 seconds, so a
    /// quiet camera's long poll is answered before the client gives up.
    /// </summary>
    public OnvifSoapClient(HttpClient? httpClient = null)
        => _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    // ------------------------------------------------------------------
    // Probe ops — no WS-UsernameToken required
    // ------------------------------------------------------------------

    /// <summary>Sends an unauthenticated GetSystemDateAndTime request; throws if the service does not answer it.</summary>
    public async Task GetSystemDateAndTimeAsync(string deviceServiceUrl, CancellationToken ct = default)
    {
        // Passing a null security header leaves out soap:Header entirely, so this call can run
        // before any credentials are known.
        var body = new XElement(OnvifNamespaces.Tds + "GetSystemDateAndTime");
        // The response document is discarded; only PostAsync's status, XML and fault checks decide
        // success.
        await PostAsync(deviceServiceUrl, body, securityHeader: null, ct);
    }

    // ------------------------------------------------------------------
    // Device service
    // ------------------------------------------------------------------

    public async Task<OnvifDeviceInfo> GetDeviceInformationAsync(
        string deviceServiceUrl, string username, string password, CancellationToken ct = default)
    {
        var body = new XElement(OnvifNamespaces.Tds + "GetDeviceInformation");
        // A new header is built for every call because each token carries its own nonce and
        // Created time.
        var doc = await PostAsync(deviceServiceUrl, body, WsUsernameTokenBuilder.BuildSecurityHeader(username, password), ct);

        // Descendants finds the response wherever it sits in the envelope; if it is absent, all
        // four fields come back null.
        var response = doc.Descendants(OnvifNamespaces.Tds + "GetDeviceInformationResponse").FirstOrDefault();
        return new OnvifDeviceInfo(
            Manufacturer: response?.Element(OnvifNamespaces.Tds + "Manufacturer")?.Value,
            Model:        response?.Element(OnvifNamespaces.Tds + "Model")?.Value,
            FirmwareVersion: response?.Element(OnvifNamespaces.Tds + "FirmwareVersion")?.Value,
            SerialNumber: response?.Element(OnvifNamespaces.Tds + "SerialNumber")?.Value);
    }

    public async Task<OnvifCapabilities> GetCapabilitiesAsync(
        string deviceServiceUrl, string username, string password, CancellationToken ct = default)
    {
        // Category "All" asks for every capability group, but only the Media and Events XAddr
        // values are read below.
        var body = new XElement(OnvifNamespaces.Tds + "GetCapabilities",
            new XElement(OnvifNamespaces.Tds + "Category", "All"));
        var doc = await PostAsync(deviceServiceUrl, body, WsUsernameTokenBuilder.BuildSecurityHeader(username, password), ct);

        // The Capabilities wrapper is in the device namespace while its Media and Events children
        // are in the schema namespace.
        var caps = doc.Descendants(OnvifNamespaces.Tds + "Capabilities").FirstOrDefault();
        return new OnvifCapabilities(
            MediaXAddr:   caps?.Element(OnvifNamespaces.Tt + "Media")?.Element(OnvifNamespaces.Tt + "XAddr")?.Value,
            EventsXAddr:  caps?.Element(OnvifNamespaces.Tt + "Events")?.Element(OnvifNamespaces.Tt + "XAddr")?.Value);
    }

    // ------------------------------------------------------------------
    // Media service
    // ------------------------------------------------------------------

    public async Task<List<OnvifProfile>> GetProfilesAsync(
        string mediaServiceUrl, string username, string password, CancellationToken ct = default)
    {
        var body = new XElement(OnvifNamespaces.Trt + "GetProfiles");
        var doc = await PostAsync(mediaServiceUrl, body, WsUsernameTokenBuilder.BuildSecurityHeader(username, password), ct);

        // Profiles without a token attribute are dropped, since GetStreamUri needs the token; the
        // others keep document order.
        return doc.Descendants(OnvifNamespaces.Trt + "Profiles")
            .Select(p => new OnvifProfile(
                Token: p.Attribute("token")?.Value ?? string.Empty,
                Name:  p.Element(OnvifNamespaces.Tt + "Name")?.Value))
            .Where(p => !string.IsNullOrEmpty(p.Token))
            .ToList();
    }

    /// <summary>
    /// Returns null when the reply has no MediaUri or no Uri inside it.
    /// </summary>
    public async Task<string?> GetStreamUriAsync(
        string mediaServiceUrl, string profileToken, string username, string password,
        CancellationToken ct = default)
    {
        // Asks for an RTP unicast stream carried over RTSP for the given profile token.
        var body = new XElement(OnvifNamespaces.Trt + "GetStreamUri",
            new XElement(OnvifNamespaces.Trt + "StreamSetup",
                new XElement(OnvifNamespaces.Tt + "Stream", "RTP-Unicast"),
                new XElement(OnvifNamespaces.Tt + "Transport",
                    new XElement(OnvifNamespaces.Tt + "Protocol", "RTSP"))),
            new XElement(OnvifNamespaces.Trt + "ProfileToken", profileToken));

        var doc = await PostAsync(mediaServiceUrl, body, WsUsernameTokenBuilder.BuildSecurityHeader(username, password), ct);

        return doc.Descendants(OnvifNamespaces.Trt + "MediaUri")
            .FirstOrDefault()?
            .Element(OnvifNamespaces.Tt + "Uri")?.Value;
    }

    // ------------------------------------------------------------------
    // Events service — pull-point motion detection
    // ------------------------------------------------------------------

    /// <summary>
    /// Creates a PullPoint subscription with a PT5M termination time.
    /// Returns the subscription reference address (a full HTTP URL) to use for subsequent PullMessages calls.
    /// </summary>
    public async Task<string?> CreatePullPointSubscriptionAsync(
        string eventsServiceUrl, string username, string password, CancellationToken ct = default)
    {
        // PT5M is a relative duration of five minutes; OnvifMotionMonitor re-subscribes after four
        // minutes so that pulls stop before the camera ends the subscription.
        var body = new XElement(OnvifNamespaces.Tev + "CreatePullPointSubscription",
            new XElement(OnvifNamespaces.Tev + "InitialTerminationTime", "PT5M"));

        var doc = await PostAsync(eventsServiceUrl, body, WsUsernameTokenBuilder.BuildSecurityHeader(username, password), ct);

        // The address is looked up only in the 2005/08 addressing namespace; a reference in
        // another namespace yields null.
        return doc.Descendants(OnvifNamespaces.Tev + "SubscriptionReference")
            .FirstOrDefault()?
            .Descendants(OnvifNamespaces.Wsa5 + "Address")
            .FirstOrDefault()?.Value;
    }

    /// <summary>
    /// Pulls pending messages from a PullPoint subscription.
    /// Returns all IsMotion states found in the batch.
    /// An empty list means no pending events within the timeout window.
    /// </summary>
    public async Task<List<OnvifMotionState>> PullMessagesAsync(
        string subscriptionAddress, string username, string password,
        TimeSpan timeout, CancellationToken ct = default)
    {
        // The timeout is truncated to whole seconds, so 10 s becomes "PT10S" and 2.9 s becomes
        // "PT2S"; MessageLimit caps a single batch at 50 messages.
        var body = new XElement(OnvifNamespaces.Tev + "PullMessages",
            new XElement(OnvifNamespaces.Tev + "Timeout", $"PT{(int)timeout.TotalSeconds}S"),
            new XElement(OnvifNamespaces.Tev + "MessageLimit", 50));

        var doc = await PostAsync(subscriptionAddress, body, WsUsernameTokenBuilder.BuildSecurityHeader(username, password), ct);

        var results = new List<OnvifMotionState>();

        // Each notification is handled on its own; those without an IsMotion item are skipped, so
        // a batch of other event types also returns an empty list.
        foreach (var notification in doc.Descendants(OnvifNamespaces.Wsnt + "NotificationMessage"))
        {
            var message = notification.Descendants(OnvifNamespaces.Tt + "Message").FirstOrDefault();
            var data    = message?.Element(OnvifNamespaces.Tt + "Data");

            var isMotionItem = data?.Elements(OnvifNamespaces.Tt + "SimpleItem")
                .FirstOrDefault(e => e.Attribute("Name")?.Value == "IsMotion");

            var raw = isMotionItem?.Attribute("Value")?.Value;
            // bool.TryParse accepts only "true" or "false" in any letter case, so a value such as
            // "1" causes the notification to be skipped.
            if (raw is null || !bool.TryParse(raw, out var isMotion))
                continue;

            // Cameras use various timestamp formats; DateTimeOffset.TryParse handles ISO 8601.
            var utcAttr = message?.Attribute("UtcTime")?.Value;
            // A missing or unparseable UtcTime is replaced by the local arrival time, which is the
            // timestamp the monitor then sorts on.
            var ts = DateTimeOffset.TryParse(utcAttr, out var parsed) ? parsed : DateTimeOffset.UtcNow;

            results.Add(new OnvifMotionState(isMotion, ts));
        }

        return results;
    }

    // ------------------------------------------------------------------
    // Core HTTP layer
    // ------------------------------------------------------------------

    private async Task<XDocument> PostAsync(
        string url, XElement body, XElement? securityHeader, CancellationToken ct)
    {
        XNamespace soap = OnvifNamespaces.Soap;
        // A null child is ignored by XElement, so the Header element appears only when a security
        // header was supplied.
        var envelope = new XElement(soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "soap", soap.NamespaceName),
            securityHeader is null ? null : new XElement(soap + "Header", securityHeader),
            new XElement(soap + "Body", body));

        // SOAP 1.2 uses the application/soap+xml media type rather than text/xml.
        using var content = new StringContent(
            new XDocument(envelope).ToString(),
            Encoding.UTF8,
            "application/soap+xml");

        // The body is read before the status is checked so that a fault body sent with an error
        // status can still be parsed.
        using var httpResponse = await _httpClient.PostAsync(url, content, ct);
        var responseText = await httpResponse.Content.ReadAsStringAsync(ct);

        // 401 / 403 → authentication failure regardless of body content.
        if (httpResponse.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new OnvifAuthenticationException(
                $"Authentication rejected ({(int)httpResponse.StatusCode}).");

        // Parsing comes before the success check; a body that is not XML becomes a fault exception
        // carrying the HTTP status code.
        XDocument doc;
        try { doc = XDocument.Parse(responseText); }
        catch (Exception ex)
        {
            throw new OnvifFaultException(
                $"Camera returned a non-XML response ({(int)httpResponse.StatusCode}): {ex.Message}");
        }

        // Check for a SOAP Fault (some cameras return HTTP 200 with a fault body).
        var fault = doc.Descendants(soap + "Fault").FirstOrDefault();
        if (fault is not null)
        {
            // The reason is the first soap:Text, else the whole Reason text, else a fixed message.
            var reason = fault.Descendants(soap + "Text").FirstOrDefault()?.Value
                      ?? fault.Element(soap + "Reason")?.Value
                      ?? "Unknown SOAP fault.";

            // Sorting is by substring, case-insensitive: "Sender not authorized" matches both
            // words, and any reason containing "sender" counts as an authentication failure.
            if (reason.Contains("auth", StringComparison.OrdinalIgnoreCase) ||
                reason.Contains("sender", StringComparison.OrdinalIgnoreCase))
                throw new OnvifAuthenticationException(reason);

            throw new OnvifFaultException(reason);
        }

        // Reached only for XML replies with no fault; a non-success status still throws a fault
        // exception naming the URL.
        if (!httpResponse.IsSuccessStatusCode)
            throw new OnvifFaultException(
                $"HTTP {(int)httpResponse.StatusCode} from {url}.");

        return doc;
    }
}
