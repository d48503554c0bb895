/*
 * Discovers devices by sending one WS-Discovery probe per active IPv4 address and collecting the
 * replies until a shared timeout or cancellation fires. DiscoverAsync starts one listener per
 * address, and all listeners run at the same time. Each listener sends the probe, then receives
 * datagrams and parses each one as a probe match. Every parsed match goes through a lock-guarded
 * callback into one dictionary keyed by endpoint. Replies for the same endpoint arriving on
 * several interfaces are merged into one entry by combining their service addresses.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace NVR.Onvif
{
    public class OnvifDiscoveryService
    {
        /// <summary>
        /// The standard WS-Discovery multicast group and port, used as the destination of every
        /// probe.
        /// </summary>
        private static readonly IPEndPoint MulticastEndpoint = new(IPAddress.Parse("239.255.255.250"), 3702);

        /// <summary>
        /// Runs a WS-Discovery probe for ONVIF devices on every active
        /// IPv4 interface and returns the de-duplicated result set.
        /// Never throws for "no devices found" — just returns an empty list.
        /// </summary>
        public async Task<List<OnvifDiscoveredDevice>> DiscoverAsync(TimeSpan timeout, CancellationToken ct = default)
        {
            List<IPAddress> interfaces = GetActiveIPv4Addresses();
            byte[] probeBytes = BuildProbeMessage();

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One deadline bounds the whole discovery, not each interface, so the call takes about
            // `timeout` even when no device answers.
            cts.CancelAfter(timeout);

            var devices = new Dictionary<string, OnvifDiscoveredDevice>();
            // Listeners on different interfaces call back concurrently, so every dictionary access
            // inside the callback takes this lock.
            object lockObj = new();

            var tasks = interfaces.Select(async address =>
            {
                await ListenOnInterfaceAsync(address, probeBytes, cts.Token, match =>
                {
                    lock (lockObj)
                    {
                        if (!devices.TryGetValue(match.EndpointUuid, out OnvifDiscoveredDevice? existing))
                        {
                            devices[match.EndpointUuid] = match;
                        }
                        else
                        {
                            List<string> merged = existing.XAddrs.Union(match.XAddrs).ToList();
                            // Merging keeps the first-seen order and drops duplicates: existing
                            // [A, B] plus a new match [B, C] gives [A, B, C].
                            devices[match.EndpointUuid] = existing with { XAddrs = merged };
                        }
                    }
                });
            });

            // With no active IPv4 addresses there are no tasks, so this completes at once and an
            // empty list is returned without waiting for the timeout.
            await Task.WhenAll(tasks);
            // Callbacks run inside the listeners, so once all of them have finished nothing else
            // writes the dictionary and no lock is needed here.
            return devices.Values.ToList();
        }

        private static async Task ListenOnInterfaceAsync(
            IPAddress localAddress,
            byte[] probeBytes,
            CancellationToken ct,
            Action<OnvifDiscoveredDevice> onMatch)
        {
            try
            {
                using UdpClient client = new(new IPEndPoint(localAddress, 0));
                // Limits the multicast probe to four router hops.
                client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 4);
                await client.SendAsync(probeBytes, probeBytes.Length, MulticastEndpoint);

                while (!ct.IsCancellationRequested)
                {
                    UdpReceiveResult result;
                    try
                    {
                        Task<UdpReceiveResult> receiveTask = client.ReceiveAsync();
                        // The delay task never ends by itself and only completes when the token is
                        // cancelled, so this waits for either a datagram or cancellation without
                        // throwing.
                        Task completed = await Task.WhenAny(receiveTask, Task.Delay(Timeout.Infinite, ct));
                        if (completed != receiveTask)
                        {
                            break;
                        }

                        // receiveTask has already completed at this point, so reading Result does
                        // not block.
                        result = receiveTask.Result;
                    }
                    catch (Exception) when (ct.IsCancellationRequested)
                    {
                        break;
                    }
                    catch (SocketException)
                    {
                        break;
                    }

                    // Replies are assumed to be UTF-8, and anything that fails to parse is dropped
                    // by TryParseProbeMatch.
                    string xml = Encoding.UTF8.GetString(result.Buffer);
                    OnvifDiscoveredDevice? match = TryParseProbeMatch(xml);
                    if (match is not null)
                    {
                        onMatch(match);
                    }
                }
            }
            catch (SocketException)
            {
                // Interface-specific error (wrong interface, port in use, etc.)
                // Not fatal — another interface may succeed.
            }
        }

        private static byte[] BuildProbeMessage()
        {
            XNamespace s = OnvifNamespaces.Soap;
            XNamespace a = OnvifNamespaces.Wsa;
            XNamespace d = OnvifNamespaces.Wsdd;
            XNamespace dn = "http://www.onvif.org/ver10/network/wsdl";

            // The prefixes are declared explicitly because the Types value
            // "dn:NetworkVideoTransmitter" is a qualified name that only resolves if the dn prefix
            // is in scope.
            XElement envelope = new(s + "Envelope",
                new XAttribute(XNamespace.Xmlns + "e", s.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "w", a.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "d", d.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "dn", dn.NamespaceName),
                new XElement(s + "Header",
                    new XElement(a + "MessageID", $"uuid:{Guid.NewGuid()}"),
                    new XElement(a + "To", "urn:schemas-xmlsoap-org:ws:2005:04:discovery"),
                    new XElement(a + "Action", "http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe")
                ),
                new XElement(s + "Body",
                    new XElement(d + "Probe",
                        new XElement(d + "Types", "dn:NetworkVideoTransmitter")
                    )
                )
            );

            XDocument doc = new(envelope);
            return Encoding.UTF8.GetBytes(doc.ToString());
        }

        /// <summary>
        /// Returns null for unparsable XML, for no ProbeMatch, for a blank endpoint address, or
        /// when there are no XAddrs. Only the first ProbeMatch in a reply is used.
        /// </summary>
        private static OnvifDiscoveredDevice? TryParseProbeMatch(string xml)
        {
            try
            {
                XDocument doc = XDocument.Parse(xml);
                XElement? match = doc.Descendants(OnvifNamespaces.Wsdd + "ProbeMatch").FirstOrDefault();
                if (match is null)
                {
                    return null;
                }

                string? address = match.Descendants(OnvifNamespaces.Wsa + "Address").FirstOrDefault()?.Value;
                if (string.IsNullOrWhiteSpace(address))
                {
                    return null;
                }

                var xaddrsElement = match.Element(OnvifNamespaces.Wsdd + "XAddrs")?.Value ?? string.Empty;
                var scopesElement = match.Element(OnvifNamespaces.Wsdd + "Scopes")?.Value ?? string.Empty;

                var xaddrs = xaddrsElement.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                var scopes = scopesElement.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

                if (xaddrs.Count == 0)
                {
                    return null;
                }

                return new OnvifDiscoveredDevice(address, xaddrs, scopes);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static List<IPAddress> GetActiveIPv4Addresses()
        {
            // Loopback and down interfaces are excluded. Distinct keeps an address that is
            // reported twice from getting two listeners.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up
                    && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && nic.Supports(NetworkInterfaceComponent.IPv4))
                .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
                .Where(addr => addr.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(addr => addr.Address)
                .Distinct()
                .ToList();
        }
    }
}
