/*
 * Tests the phone's Wi-Fi jobs: sending a new network to a controller on the LAN, and driving a
 * controller over its own access point through Direct Control. Each test drives a phone through
 * StubRun. Controller-side checks come from a controller process's output or from the logs read by
 * StubRun.WaitForLog. Failures are made by stopping or killing the controller before a save. One
 * test runs the phone in a private network built by a shell script, with its controller started in
 * the background.
 */
using Xunit;

namespace CurtainController.Tests
{
    /// <summary>The Wi-Fi jobs: moving a controller to another network, and direct control over its access point.</summary>
    public class WifiTests
    {
        /// <summary>
        /// The controller process and the device stored in the phone share these values, so the
        /// phone finds this controller.
        /// </summary>
        const string OwnIp = "192.168.10.14", OwnUuid = "6e7f8a14-2b3c-4d4e-9f14-a1b2c3d4e514";

        [Fact]
        public void ConfigMovesAControllerToAnotherNetwork()
        {
            // Stopping it below and disposing it at the end are both allowed, because Dispose only
            // kills a process that is still running.
            using var curtain = StubRun.Curtain(OwnIp, OwnUuid);
            using (var phone = StubRun.AtSettings(OwnIp, OwnUuid))
            {
                // Config scans for networks, and the list leaves out the access point name that
                // Direct Control lists.
                phone.Do("tap Config", " - HomeNet");
                Assert.DoesNotContain("JALNENOR", phone.Screen);
                phone.Do("select HomeNet", "<SSID: HomeNet (locked)>");
                phone.Do("type Password secret1", "<Password: secret1>");
                // The test waits on the controller's output first; the phone's reboot alert is
                // still searched from this command on.
                phone.Send("tap Save");
                curtain.WaitFor("network set HomeNet password secret1");
                phone.WaitFor("ALERT Info: Device will reboot now");
                phone.Do("answer OK", " - Controller#1  " + OwnIp + "  [Offline]");
            }
            using (var ios = StubRun.AtSettings(OwnIp, OwnUuid, true))
            {
                // On iOS there is no network list, so the SSID field starts empty and is typed by
                // hand.
                ios.Do("tap Config", "<SSID: >");
                ios.Do("type SSID HomeNet", "<SSID: HomeNet>");
                ios.Do("type Password secret2", "<Password: secret2>");
                // Stopped before Save so the config cannot be delivered; the 40 seconds give the
                // send attempt time to fail.
                curtain.Stop();
                ios.Do("tap Save", "ALERT Error: Can't send config to device", 40);
            }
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
            // A star marks the selected channel; the log line shows what the controller received.
            phone.Do("tap 3", "[3*]");
            phone.Send("tap Top");
            StubRun.WaitForLog("curtain-ap", "port=2 channel 3 top");
            // All sends a single command covering channels 1 to 4.
            phone.Do("tap All", "[All*]");
            phone.Send("tap Stop");
            StubRun.WaitForLog("curtain-ap", "port=All channel 1,2,3,4 stop");
            phone.Do("tap Config", " - HomeNet");
            phone.Do("select HomeNet", "<SSID: HomeNet (locked)>");
            phone.Do("type Password pw2", "<Password: pw2>");
            phone.Do("tap Save", "Connected");
            StubRun.WaitForLog("curtain-ap", "network set HomeNet password pw2");
            // After the reboot the phone forgets the controller's networks and scans again.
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
            // The first sleep forgets the controller's network; the second has nothing left to
            // forget and only echoes.
            phone.Do("sleep", "* Wi-Fi forgot the controllers' networks");
            phone.Do("sleep", "> sleep");
            phone.Do("wifi off", "* Wi-Fi off");
            phone.Do("resume", "* Wi-Fi on");
            phone.Do("tap Exit", "* Wi-Fi forgot the controllers' networks");
            // The number of split parts minus one counts two forgets: one from the first sleep and
            // one from Exit.
            Assert.Equal(2, phone.Output.Split("forgot the controllers").Length - 1);
        }

        [Fact]
        public void DirectControlWithoutTheAccessPointCannotConnect()
        {
            // The phone's own access-point controller, until the test ends it.
            const string Uuid = "2c3d4e01-5f60-4a71-8b01-d3e4f5a60701";
            // The script brings up the empty Wi-Fi link and gives its peer end an address. It
            // starts a controller there in access-point mode in the background, with its output
            // discarded, before the phone is started.
            using var phone = StubRun.Phone(network: StubRun.EmptyWifi + "ip addr add 192.168.10.1/24 dev ap0; dotnet " + StubRun.Dll("Curtain") +
                " --ip 192.168.10.1 --serial 4O2I00000001 --uuid " + Uuid + " --ap >/dev/null 2>&1 & ");
            phone.WaitFor(StubRun.Home);
            phone.Do("tap Direct Control", " - JALNENOR_Curtain_1");
            phone.Do("select JALNENOR_Curtain_1", "Connected", 30);
            phone.Do("tap Config", " - HomeNet");
            phone.Do("select HomeNet", "<SSID: HomeNet (locked)>");
            phone.Do("type Password pw2", "<Password: pw2>");
            // Kills the controller by its command line, which holds the UUID, so Save has nothing
            // to reach.
            System.Diagnostics.Process.Start("pkill", "-KILL -f " + Uuid).WaitForExit();
            phone.Do("tap Save", "ALERT Error: Can't send config to device");
            phone.Do("answer OK", "> answer OK");
            phone.Do("tap Cancel", " - HomeNet");
            phone.Do("back", "[Exit]");
            phone.Do("tap Exit", " - JALNENOR_Curtain_1");
            // The join still reports the link as established, but the command that follows finds
            // no controller.
            phone.Do("select JALNENOR_Curtain_1", "WIFI established ...");
            phone.Send("tap Top");
            phone.WaitFor("!!!Can't connect to device!!!", 60);
            // The failure shows only as a connection error, not as a send failure, anywhere in the
            // output.
            Assert.DoesNotContain("Send command fail", phone.Output);
        }

        [Fact]
        public void DirectControlOnIosAsksThenOpensTheControlPage()
        {
            using var phone = StubRun.Phone(ios: true);
            phone.WaitFor(StubRun.Home);
            // On iOS, Direct Control first asks whether to continue or to open the Wi-Fi settings.
            phone.Do("tap Direct Control", "[Continue]  [Setting Page]");
            phone.Do("answer Continue", "Connected");
            // Leaving asks the user to disconnect; Cancel brings the same alert back, and only ok
            // returns home.
            phone.Do("back", "ALERT Info: Please disconnect");
            phone.Do("answer Cancel", "ALERT Info: Please disconnect");
            phone.Do("answer ok", StubRun.Home);
            phone.Do("tap Direct Control", "[Continue]  [Setting Page]");
            // The settings choice opens the phone's Wi-Fi screen and still ends connected.
            phone.Do("answer Setting Page", "* Wi-Fi settings screen opened");
            phone.WaitFor("Connected");
        }
    }
}
