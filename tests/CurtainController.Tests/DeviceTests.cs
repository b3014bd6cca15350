using System.Linq;
using Xunit;

namespace CurtainController.Tests
{
    /// <summary>Finding, adding, editing, watching and driving controllers on the LAN stand-in.</summary>
    public class DeviceTests
    {
        const string OwnIp = "192.168.10.13", OwnUuid = "5d6e7f13-1a2b-4c3d-8e13-f0a1b2c3d413";


        [Fact]
        public void AddFindsTheHomeControllersAndStoresTheChosenOne()
        {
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
                phone.WaitFor("Select device to add\n - 4O2I00000012\n[Scan]", 30);
                phone.Do("back", " - Controller#1  192.168.10.11  [Control*]");
            }
            using (var alone = StubRun.Phone(network: StubRun.EmptyWifi))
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
            phone.Do("tap Save", " - Living room curt  192.168.10.11");
            phone.Do("select Living room curt", "[Save]  [Delete]  [Cancel]");
            phone.Do("type Name Kitchen", "<Name: Kitchen>");
            phone.Do("tap Cancel", " - Living room curt  192.168.10.11");
            phone.Do("select Controller#2", "[Save]  [Delete]  [Cancel]");
            phone.Do("tap Save", "ALERT Info: Device is offline");
            phone.Do("answer ok", " - Controller#2  192.168.10.16  [Offline]");
            phone.Do("select Living room curt", "[Save]  [Delete]  [Cancel]");
            phone.Do("tap Delete", "== Device Manager ==");
            phone.Stop();
            using var db2 = StubRun.Seed(dataHome);
            WifiDeviceDB left = db2.Table<WifiDeviceDB>().Single();
            Assert.Equal("Controller#2", left.Name);
            Assert.False(left.Online);
            Assert.Equal(0, db2.Table<DevInGroupDB>().Count());
        }

        [Fact]
        public void PollingFindsControllersByUuidAndFollowsTheirState()
        {
            using var curtain = StubRun.Curtain(OwnIp, OwnUuid);
            using var phone = StubRun.WithDevices(" - Controller#1  " + OwnIp + "  [Control*]", false, StubRun.Device("192.168.10.14", OwnUuid));
            curtain.Stop();
            phone.WaitFor("[Offline]", 40);
            using var back = StubRun.Curtain(OwnIp, OwnUuid);
            phone.WaitFor("[Control*]", 40);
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
            curtain.WaitFor("channel 1,2,3,4 bottom");
            phone.Send("tap Stop");
            curtain.WaitFor("channel 1,2,3,4 stop");
            phone.Do("tap Config", "Firmware Version : 1.23\nWIFI Version : 2.05");
            phone.Do("tap Cancel", "[Exit]");
            curtain.Stop();
            phone.Do("tap Top", "ALERT Error: Send command fail !!!");
            phone.Do("answer OK", "> answer OK");
            phone.Do("tap Config", "ALERT Error: Can't connect to device", 30);
            phone.Do("answer OK", "[Exit]");
        }
    }
}
