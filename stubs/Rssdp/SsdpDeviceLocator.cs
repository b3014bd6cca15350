// Replacement for Rssdp, which no registry serves: the members the app calls, doing real SSDP.
// Searches send M-SEARCH to the multicast group and gather the unicast replies; listening takes
// NOTIFY ssdp:alive from the group; a found device's description document is fetched over HTTP.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Rssdp.Infrastructure;

namespace Rssdp.Infrastructure
{
    public static class SsdpConstants
    {
        public const string MulticastLocalAdminAddress = "239.255.255.250";
        public const int MulticastPort = 1900;

        /// <summary>Reads the headers of an SSDP message ("NAME: value" lines) into a dictionary.</summary>
        internal static Dictionary<string, string> ParseHeaders(string message)
        {
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in message.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                    headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            return headers;
        }
    }
}

namespace Rssdp
{
    public class SsdpDevice
    {
        public string Uuid { get; set; } = "";
        public string SerialNumber { get; set; } = "";
        public string ModelName { get; set; } = "";
        public Uri PresentationUrl { get; set; }
    }

    public class DiscoveredSsdpDevice
    {
        public Uri DescriptionLocation { get; set; }
        internal string Usn { get; set; }

        /// <summary>Fetches and reads the device's description document.</summary>
        public async Task<SsdpDevice> GetDeviceInfo()
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
            {
                string xml = await client.GetStringAsync(DescriptionLocation).ConfigureAwait(false);
                XElement device = XDocument.Parse(xml).Descendants().First(e => e.Name.LocalName == "device");
                string Field(string name) => device.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? "";
                string udn = Field("UDN");
                string presentation = Field("presentationURL");
                return new SsdpDevice
                {
                    Uuid = udn.StartsWith("uuid:") ? udn.Substring(5) : udn,
                    SerialNumber = Field("serialNumber"),
                    ModelName = Field("modelName"),
                    PresentationUrl = presentation.Length > 0 ? new Uri(DescriptionLocation, presentation) : null
                };
            }
        }
    }

    public class DeviceAvailableEventArgs : EventArgs
    {
        public DeviceAvailableEventArgs(DiscoveredSsdpDevice discoveredDevice) { DiscoveredDevice = discoveredDevice; }
        public DiscoveredSsdpDevice DiscoveredDevice { get; }
    }

    public class SsdpDeviceLocator : IDisposable
    {
        static readonly IPEndPoint MulticastEndPoint =
            new IPEndPoint(IPAddress.Parse(SsdpConstants.MulticastLocalAdminAddress), SsdpConstants.MulticastPort);
        readonly HashSet<string> announced = new HashSet<string>();
        UdpClient listener;

        public string NotificationFilter { get; set; }
        public bool IsSearching { get; private set; }
        public event EventHandler<DeviceAvailableEventArgs> DeviceAvailable;

        bool Matches(string type)
        {
            return string.IsNullOrEmpty(NotificationFilter) || NotificationFilter == "ssdp:all" ||
                string.Equals(NotificationFilter, type, StringComparison.OrdinalIgnoreCase);
        }

        DiscoveredSsdpDevice Found(Dictionary<string, string> headers, string typeHeader)
        {
            if (!headers.TryGetValue("LOCATION", out string location) || !headers.TryGetValue(typeHeader, out string type) || !Matches(type))
                return null;
            var device = new DiscoveredSsdpDevice { DescriptionLocation = new Uri(location), Usn = headers.TryGetValue("USN", out string usn) ? usn : location };
            bool isNew;
            lock (announced)
                isNew = announced.Add(device.Usn);
            if (isNew)
                DeviceAvailable?.Invoke(this, new DeviceAvailableEventArgs(device));
            return device;
        }

        public async Task<IEnumerable<DiscoveredSsdpDevice>> SearchAsync(string searchTarget, TimeSpan searchWaitTime)
        {
            var found = new Dictionary<string, DiscoveredSsdpDevice>();
            IsSearching = true;
            try
            {
                using (var client = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
                {
                    int mx = Math.Max(1, (int)searchWaitTime.TotalSeconds - 1);
                    byte[] request = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: " + MulticastEndPoint + "\r\nMAN: \"ssdp:discover\"\r\nMX: " + mx + "\r\nST: " + searchTarget + "\r\n\r\n");
                    await client.SendAsync(request, request.Length, MulticastEndPoint).ConfigureAwait(false);
                    DateTime end = DateTime.UtcNow + searchWaitTime;
                    while (DateTime.UtcNow < end)
                    {
                        Task<UdpReceiveResult> receive = client.ReceiveAsync();
                        if (await Task.WhenAny(receive, Task.Delay(end - DateTime.UtcNow)).ConfigureAwait(false) != receive)
                            break;
                        var headers = SsdpConstants.ParseHeaders(Encoding.ASCII.GetString(receive.Result.Buffer));
                        DiscoveredSsdpDevice device = Found(headers, "ST");
                        if (device != null)
                            found[device.Usn] = device;
                    }
                }
            }
            finally
            {
                IsSearching = false;
            }
            return found.Values.ToList();
        }

        public void StartListeningForNotifications()
        {
            if (listener != null)
                return;
            listener = new UdpClient();
            listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Client.Bind(new IPEndPoint(IPAddress.Any, SsdpConstants.MulticastPort));
            listener.JoinMulticastGroup(MulticastEndPoint.Address);
            UdpClient current = listener;
            Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        UdpReceiveResult result = await current.ReceiveAsync().ConfigureAwait(false);
                        string message = Encoding.ASCII.GetString(result.Buffer);
                        var headers = SsdpConstants.ParseHeaders(message);
                        if (message.StartsWith("NOTIFY") && headers.TryGetValue("NTS", out string nts) && nts == "ssdp:alive")
                            Found(headers, "NT");
                    }
                }
                catch (ObjectDisposedException) { }
                catch (SocketException) { }
            });
        }

        public void StopListeningForNotifications()
        {
            listener?.Dispose();
            listener = null;
        }

        public void Dispose()
        {
            StopListeningForNotifications();
        }
    }
}
