namespace NVR.Onvif;

/// Fields read from GetDeviceInformation.
public record OnvifDeviceInfo(string Manufacturer, string Model, string FirmwareVersion, string SerialNumber);

/// One media profile entry from GetProfiles — Token is the stable profile handle.
public record OnvifProfile(string Token, string Name);

/// XAddrs from GetCapabilities. Only the archive-relevant services are surfaced.
public record OnvifCapabilities(string MediaXAddr, string EventsXAddr);

/// Single motion-state sample read from PullMessages.
public record OnvifMotionState(bool IsMotion, DateTimeOffset Timestamp);

/// A device that answered the WS-Discovery multicast.
public record OnvifDiscoveredDevice(
    string EndpointUuid,
    IReadOnlyList<string> XAddrs,
    IReadOnlyList<string> Scopes)
{
    /// The first XAddr converted to a host string.
    public string? PrimaryHost => XAddrs.Count == 0 ? null : new Uri(XAddrs[0]).Host;

    /// The first XAddr port.
    public int? PrimaryPort => XAddrs.Count == 0 ? null : new Uri(XAddrs[0]).Port;
}
