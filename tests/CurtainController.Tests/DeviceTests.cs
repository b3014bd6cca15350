using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CurtainController.Tests
{
    /// <summary>Finding, adding, editing, watching and driving controllers on the LAN stand-in.</summary>
    public class DeviceTests
    {
        /// <summary>
        /// The scan lists this controller as 4O2I1921681013, the prefix followed by the digits of
        /// this address.
        /// </summary>
        const string OwnIp = "192.168.10.13", OwnUuid = "5d6e7f13-1a2b-4c3d-8e13-f0a1b2c3d413";


        /// <summary>A device that answers searches with a description address where nothing answers.</summary>
        static UdpClient UnreadableDevice()
        {
            var udp = new UdpClient();
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, 1900));
            udp.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"));
            byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nST: urn:pelrovia-com:device:EMT_Curtain:1\r\nUSN: uuid:00000015-0000-4000-8000-000000000015\r\nLOCATION: http://192.168.10.15:9/description.xml\r\n\r\n");
            Task.Run(async () =>
            {
                while (true)
                {
                    UdpReceiveResult request = await udp.ReceiveAsync();
                    if (Encoding.ASCII.GetString(request.Buffer).StartsWith("M-SEARCH"))
                        await udp.SendAsync(reply, reply.Length, request.RemoteEndPoint);
                }
            });
            return udp;
        }

        [Fact]
        public void AddFindsTheHomeControllersAndStoresTheChosenOne()
        {
            using (var unreadable = UnreadableDevice())
            using (var phone = StubRun.Phone())
            {
                phone.WaitFor(StubRun.Home);
                phone.Do("tap Device Manager", "== Device Manager ==");
                phone.Do("tap Add", "Scanning device ...");
                phone.WaitFor("Select device to add\n - 4O2I000000", 30);
                Assert.Contains(" - 4O2I00000011", phone.Screen);
                Assert.Contains(" - 4O2I00000012", phone.Screen);
                phone.Do("select 4O2I00000011", "[Save]  [Cancel]");
                Assert.Contains("<Name: Controller#1>\nSerial : 4O2I00000011\nType : EMT_Curtain_4O2I\nIP : 192.168.10.11\n", phone.Screen);
                phone.Do("tap Save", "== Add Device ==");
                // A saved controller is no longer offered, so only ...12 remains after the rescan.
                phone.WaitFor("Select device to add\n - 4O2I00000012\n[Scan]", 30);
                phone.Do("back", " - Controller#1  192.168.10.11  [Control*]");
                // Started after the first scan, so only a fresh Add can find it.
                using var curtain = StubRun.Curtain(OwnIp, OwnUuid);
                phone.Do("tap Add", " - 4O2I1921681013", 30);
                phone.Do("select 4O2I1921681013", "IP : " + OwnIp);
                phone.Do("tap Save", "== Add Device ==");
                phone.Do("back", " - Controller#2  " + OwnIp + "  [Control*]");
                curtain.Stop();
                phone.WaitFor(" - Controller#2  " + OwnIp + "  [Offline]", 40);
            }
            // A Wi-Fi link with no route for multicast, where the search itself fails.
            using (var alone = StubRun.Phone(network: StubRun.EmptyWifi.Replace("ip route add 239.0.0.0/8 dev wlan0; ", "")))
            {
                alone.WaitFor(StubRun.Home);
                alone.Do("tap Device Manager", "== Device Manager ==");
                alone.Do("tap Add", "Not found any device", 30);
            }
        }

        [Fact]
        public void EditRenamesCancelsDeletesAndMarksOffline()
        {
            string dataHome = StubRun.NewDataHome();
            using (var db = StubRun.Seed(dataHome))
            {
                db.Insert(StubRun.Device("192.168.10.11", "3f2a1c11-0b7e-4d2a-9c11-a0b1c2d3e411"));
                db.Insert(StubRun.Device("192.168.10.16", "00000016-0000-4000-8000-000000000016", "Controller#2"));
                db.Insert(new DevInGroupDB { GroupID = 1, DevID = 1, DevPort = 0x101 });
            }
            using var phone = StubRun.Phone(dataHome);
            phone.WaitFor(StubRun.Home);
            phone.Do("tap Device Manager", "Controller#1");
            phone.Do("select Controller#1", "[Save]  [Delete]  [Cancel]");
            phone.Do("type Name Living room curtain left", "<Name: Living room curtain left>");
            // The list shows only the first 16 characters of a name.
            phone.Do("tap Save", " - Living room curt  192.168.10.11");
            phone.Do("select Living room curt", "[Save]  [Delete]  [Cancel]");
            phone.Do("type Name Kitchen", "<Name: Kitchen>");
            phone.Do("tap Cancel", " - Living room curt  192.168.10.11");
            phone.Do("select Controller#2", "[Save]  [Delete]  [Cancel]");
            phone.Do("type Name Living room curtain right", "<Name: Living room curtain right>");
            // Nothing answers at .16, so the app warns that the device is offline but still saves
            // the new name.
            phone.Do("tap Save", "ALERT Info: Device is offline");
            phone.Do("answer ok", " - Living room curt  192.168.10.16  [Offline]");
            phone.Do("select Living room curt", "[Save]  [Delete]  [Cancel]");
            phone.Do("tap Delete", "== Device Manager ==");
            phone.Stop();
            using var db2 = StubRun.Seed(dataHome);
            WifiDeviceDB left = db2.Table<WifiDeviceDB>().Single();
            Assert.Equal("192.168.10.16", left.IpAddr);
            Assert.False(left.Online);
            // Deleting a controller also deletes its group memberships.
            Assert.Equal(0, db2.Table<DevInGroupDB>().Count());
        }

        static void LanLink(string state) => System.Diagnostics.Process.Start("ip", "link set wlan0 " + state).WaitForExit();

        [Fact]
        public void PollingFindsControllersByUuidAndFollowsTheirState()
        {
            using var curtain = StubRun.Curtain(OwnIp, OwnUuid);
            // The stored address .14 differs from the running controller's .13 and only the UUID
            // matches, so polling must find the controller by UUID and show its current address.
            using var phone = StubRun.WithDevices(" - Controller#1  " + OwnIp + "  [Control*]", false, StubRun.Device("192.168.10.14", OwnUuid));
            curtain.Stop();
            phone.WaitFor(OwnIp + "  [Offline]", 40);
            phone.Do("back", StubRun.Home);
            phone.Do("tap Device Manager", "[Offline]");
            using var back = StubRun.Curtain(OwnIp, OwnUuid);
            phone.WaitFor("[Control*]", 40);
            // A poll round that begins while the link is down waits for the next one.
            LanLink("down");
            // Keeps the link down for 12 s, long enough that a poll round starts while it is down.
            Thread.Sleep(12000);
            LanLink("up");
            phone.Do("back", StubRun.Home);
            phone.Do("tap Device Manager", "[Control*]");
            back.Stop();
            phone.WaitFor("[Offline]", 40);
        }

        [Fact]
        public void ControlMovesTheChosenChannelsAndReportsFailures()
        {
            using var curtain = StubRun.Curtain(OwnIp, OwnUuid, "--fw", "1.23", "--wifi", "2.05");
            using var phone = StubRun.WithDevices("[Control*]", false, StubRun.Device(OwnIp, OwnUuid));
            phone.Do("tap Control", "[1*]  [2]  [3]  [4]  [All]");
            phone.Do("tap 2", "[2*]");
            curtain.Send("");
            phone.Send("tap Top");
            curtain.WaitFor("channel 2 top");
            phone.Do("tap All", "[All*]");
            phone.Send("tap Bottom");
            // "All" drives channels 1 to 4 in a single command.
            curtain.WaitFor("channel 1,2,3,4 bottom");
            phone.Send("tap Stop");
            curtain.WaitFor("channel 1,2,3,4 stop");
            phone.Do("tap Config", "Firmware Version : 1.23\nWIFI Version : 2.05");
            phone.Do("tap Cancel", "[Exit]");
            curtain.Stop();
            // Once the controller is gone, a move reports a failure instead of hanging.
            phone.Do("tap Top", "ALERT Error: Send command fail !!!");
            phone.Do("answer OK", "> answer OK");
            phone.Do("tap Config", "ALERT Error: Can't connect to device", 30);
            phone.Do("answer OK", "[Exit]");
        }
    }
}
