using Xunit;

namespace CurtainController.Tests
{
    /// <summary>The Wi-Fi jobs: moving a controller to another network, and direct control over its access point.</summary>
    public class WifiTests
    {
        const string OwnIp = "192.168.10.14", OwnUuid = "6e7f8a14-2b3c-4d4e-9f14-a1b2c3d4e514";

        [Fact]
        public void ConfigMovesAControllerToAnotherNetwork()
        {
            using var curtain = StubRun.Curtain(OwnIp, OwnUuid);
            using (var phone = StubRun.AtSettings(OwnIp, OwnUuid))
            {
                phone.Do("tap Config", " - HomeNet");
                Assert.DoesNotContain("JALNENOR", phone.Screen);
                phone.Do("select HomeNet", "<SSID: HomeNet (locked)>");
                phone.Do("type Password secret1", "<Password: secret1>");
                phone.Send("tap Save");
                curtain.WaitFor("network set HomeNet password secret1");
                phone.WaitFor("ALERT Info: Device will reboot now");
                phone.Do("answer OK", " - Controller#1  " + OwnIp + "  [Offline]");
            }
            using (var ios = StubRun.AtSettings(OwnIp, OwnUuid, true))
                ios.Do("tap Config", "<SSID: >");
        }

        [Fact]
        public void DirectControlDrivesTheAccessPointController()
        {
            using var phone = StubRun.Phone();
            phone.WaitFor(StubRun.Home);
            phone.Do("tap Direct Control", " - JALNENOR_Curtain_1");
            Assert.DoesNotContain("HomeNet", phone.Screen);
            phone.Do("select JALNENOR_Curtain_1", "* Wi-Fi joined JALNENOR_Curtain_1");
            phone.WaitFor("WIFI established ...");
            phone.WaitFor("Connected");
            phone.Do("tap 3", "[3*]");
            phone.Send("tap Top");
            StubRun.WaitForLog("curtain-ap", "port=2 channel 3 top");
            phone.Do("tap All", "[All*]");
            phone.Send("tap Stop");
            StubRun.WaitForLog("curtain-ap", "port=All channel 1,2,3,4 stop");
            phone.Do("tap Config", " - HomeNet");
            phone.Do("select HomeNet", "<SSID: HomeNet (locked)>");
            phone.Do("type Password pw2", "<Password: pw2>");
            phone.Do("tap Save", "Connected");
            StubRun.WaitForLog("curtain-ap", "network set HomeNet password pw2");
            phone.Do("tap Reboot", "ALERT Success: Device reboot");
            phone.Do("answer OK", "* Wi-Fi forgot the controllers' networks");
            // The scan has answered once the list is no longer busy: the rebooted network is left out.
            phone.WaitFor("== Direct Control ==\n (no rows)\n[Scan]");
        }

        [Fact]
        public void SleepClearsTheControllersNetworkOnceAndResumeTurnsWifiOn()
        {
            using var phone = StubRun.Phone();
            phone.WaitFor(StubRun.Home);
            phone.Do("tap Direct Control", " - JALNENOR_Curtain_1");
            phone.Do("select JALNENOR_Curtain_1", "Connected");
            phone.Do("sleep", "* Wi-Fi forgot the controllers' networks");
            phone.Do("sleep", "> sleep");
            phone.Do("wifi off", "* Wi-Fi off");
            phone.Do("resume", "* Wi-Fi on");
            phone.Do("tap Exit", "* Wi-Fi forgot the controllers' networks");
            Assert.Equal(2, phone.Output.Split("forgot the controllers").Length - 1);
        }

        [Fact]
        public void DirectControlWithoutTheAccessPointCannotConnect()
        {
            using var phone = StubRun.Phone(network: StubRun.EmptyWifi + "ip addr add 192.168.10.1/24 dev ap0; ");
            phone.WaitFor(StubRun.Home);
            phone.Do("tap Direct Control", " - JALNENOR_Curtain_1");
            phone.Do("select JALNENOR_Curtain_1", "!!!Can't connect to device!!!", 60);
        }

        [Fact]
        public void DirectControlOnIosAsksThenOpensTheControlPage()
        {
            using var phone = StubRun.Phone(ios: true);
            phone.WaitFor(StubRun.Home);
            phone.Do("tap Direct Control", "[Continue]  [Setting Page]");
            phone.Do("answer Continue", "Connected");
            phone.Do("back", "ALERT Info: Please disconnect");
            phone.Do("answer Cancel", "ALERT Info: Please disconnect");
            phone.Do("answer ok", StubRun.Home);
            phone.Do("tap Direct Control", "[Continue]  [Setting Page]");
            phone.Do("answer Setting Page", "* Wi-Fi settings screen opened");
            phone.WaitFor("Connected");
        }
    }
}
