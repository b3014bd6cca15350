/*
 * Drives a phone process against the web portal to test accounts, database profiles and firmware
 * updates. Each test starts its own phone, and a curtain controller where needed, through StubRun.
 * It sends user commands with Do and checks the screen text, then asks the portal directly with
 * blocking HTTP calls to confirm what the app changed there. Account names are new for each test
 * so they do not clash with earlier runs. App folders are reused across phone starts to show what
 * the database keeps.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Xunit;

namespace CurtainController.Tests
{
    /// <summary>Accounts, profiles and firmware through the portal stand-in.</summary>
    public class PortalTests
    {
        /// <summary>
        /// One client is shared by every test, and the paths given to it are resolved against its
        /// base address.
        /// </summary>
        static readonly HttpClient Portal = new HttpClient { BaseAddress = new Uri("http://www.device-portal.example/app/") };

        /// <summary>
        /// Blocks on the result so tests stay synchronous; a failed HTTP status comes out as an
        /// AggregateException that fails the test.
        /// </summary>
        static string Get(string path) => Portal.GetStringAsync(path).Result;

        /// <summary>
        /// Gives nine characters: u plus the first eight hex digits of a new GUID, since the N
        /// format has no dashes.
        /// </summary>
        static string NewName() => "u" + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>A phone logged in to a new portal account, on My Account.</summary>
        static StubRun LoggedIn(string name, string dataHome = null)
        {
            // The portal answers ACK once the account exists with password pw1, the same password
            // written into the phone's database below.
            Assert.Equal("ACK", Get("manageUser.php?op=i&n=" + name + "&p=pw1"));
            // A caller passes its own folder when it must start a phone on the same database again
            // later.
            dataHome ??= StubRun.NewDataHome();
            // Writing the account row before the phone starts makes the app open already logged
            // in; disposing the connection closes the file before the phone opens it.
            using (var db = StubRun.Seed(dataHome))
                db.InsertOrReplace(new AccountDB { ID = 0, Name = name, Password = "pw1", Profile = "" });
            var phone = StubRun.Phone(dataHome);
            phone.WaitFor(StubRun.Home);
            // Confirms the seeded login took effect; the caller owns and disposes the returned
            // phone.
            phone.Do("tap My Account", "Account Name : " + name);
            return phone;
        }

        static void LogIn(StubRun phone, string button, string name, string password, string shows)
        {
            // The button opens the login form, and each type step waits for its field to echo the
            // value.
            phone.Do("tap " + button, "<Password: >");
            phone.Do("type Name " + name, "<Name: " + name + ">");
            phone.Do("type Password " + password, "<Password: " + password + ">");
            // OK goes to the portal, so it gets 30 seconds instead of the default 20; shows is
            // whatever the caller expects, success or an alert.
            phone.Do("tap OK", shows, 30);
        }

        [Fact]
        public void AccountsAreCreatedLoggedInAndChangedOnThePortal()
        {
            // The second phone at the end uses the same folder to check that the login survives a
            // restart.
            string name = NewName(), dataHome = StubRun.NewDataHome();
            using (var phone = StubRun.Phone(dataHome))
            {
                phone.WaitFor(StubRun.Home);
                phone.Do("tap My Account", "You're not log in");
                LogIn(phone, "Create New", name, "pw1", "ALERT Success: Welcome " + name);
                phone.Do("answer ok", "Account Name : " + name);
                phone.Do("tap Log Out", "You're not log in");
                // A wrong password is refused and the phone stays logged out after the alert.
                LogIn(phone, "Log In", name, "wrong", "ALERT Error: Log in fail");
                phone.Do("answer ok", "You're not log in");
                LogIn(phone, "Log In", name, "pw1", "Account Name : " + name);
                phone.Do("tap Change Password", "== Change Password ==");
                phone.Do("type Password wrong", "<Password: wrong>");
                phone.Do("type New password pw2", "<New password: pw2>");
                // With the wrong current password the change is refused, and the page returns to
                // the account view.
                phone.Do("tap OK", "ALERT Error: Change password fail", 30);
                phone.Do("answer ok", "[Log Out]");
                phone.Do("tap Change Password", "== Change Password ==");
                phone.Do("type Password pw1", "<Password: pw1>");
                phone.Do("type New password pw2", "<New password: pw2>");
                phone.Do("tap OK", "ALERT Success: Password is changed", 30);
                phone.Do("answer ok", "[Log Out]");
                // The portal itself now refuses pw1 and gives a session for pw2, so the change
                // reached the portal and not just the app.
                Assert.Equal("NACK", Get("login.php?n=" + name + "&p=pw1"));
                Assert.NotEqual("NACK", Get("login.php?n=" + name + "&p=pw2"));
                phone.Do("tap Log Out", "You're not log in");
                // Creating a name that already exists fails, whatever the password.
                LogIn(phone, "Create New", name, "pw3", "ALERT Error: Create user fail, please try to change user name.");
                phone.Do("answer ok", "You're not log in");
                // A password with + and & only arrives intact if the app escapes it; the direct
                // login below sends it escaped and must succeed.
                LogIn(phone, "Create New", name + "b", "a+b&c", "ALERT Success: Welcome " + name + "b");
                phone.Do("answer ok", "Account Name : " + name + "b");
                Assert.NotEqual("NACK", Get("login.php?n=" + name + "b&p=" + Uri.EscapeDataString("a+b&c")));
                phone.Do("tap Log Out", "You're not log in");
                // Logs back in as the first account so the restart below has that name to show.
                LogIn(phone, "Log In", name, "pw2", "Account Name : " + name);
            }
            using (var again = StubRun.Phone(dataHome))
            {
                again.WaitFor(StubRun.Home);
                again.Do("menu", "== Menu ==\n" + name + "\n");
            }
        }

        [Fact]
        public void UploadStoresTheDatabaseAsANamedProfile()
        {
            string name = NewName();
            using var phone = LoggedIn(name);
            phone.Do("tap Upload", "== Upload Profile ==");
            phone.Do("tap Upload", "ALERT Error: Please enter profile name");
            // The alert leaves no new screen text, so the test waits for the phone to echo the
            // command.
            phone.Do("answer ok", "> answer ok");
            phone.Do("type Profile flat", "<Profile: flat>");
            phone.Do("tap Upload", "Profile : flat", 30);
            string session = Get("login.php?n=" + name + "&p=pw1");
            // Profiles come back one per comma separated line; a new account has only this one,
            // with row 0 as the name and row 2 as where the file is stored.
            string[] row = Get("listOfProfile.php?id=" + session).TrimEnd().Split(',');
            Assert.Equal("flat", row[0]);
            byte[] stored = Portal.GetByteArrayAsync(row[2]).Result;
            // The first 15 bytes are the SQLite header text, which shows the database file itself
            // was uploaded.
            Assert.Equal("SQLite format 3", System.Text.Encoding.ASCII.GetString(stored, 0, 15));
        }

        [Fact]
        public void DownloadListsDeletesAndReplacesTheDatabase()
        {
            // otherHome only builds a database to upload; dataHome belongs to the phone whose
            // database is replaced.
            string name = NewName(), dataHome = StubRun.NewDataHome(), otherHome = StubRun.NewDataHome();
            // The block closes the connection before the file is read for upload.
            using (var db = StubRun.Seed(otherHome))
            {
                db.Insert(new WifiDeviceDB { Name = "Bedroom", Serial = "4O2I00000011", IpAddr = "192.168.10.11", Type = "EMT_Curtain_4O2I", UUID = "3f2a1c11-0b7e-4d2a-9c11-a0b1c2d3e411" });
                db.Insert(new ControlGroupDB { Name = "Night", Position = 1 });
            }
            using (var phone = LoggedIn(name, dataHome))
            {
                string session = Get("login.php?n=" + name + "&p=pw1");
                // Uploads the same file twice straight to the portal, so the phone sees two
                // profiles in this order.
                foreach (string profile in new[] { "old", "bedroom" })
                {
                    var content = new MultipartFormDataContent { { new ByteArrayContent(File.ReadAllBytes(Path.Combine(otherHome, "CurtainController", "CurtainSQLite.db3"))), "file", "CurtainSQLite.db3" } };
                    Assert.Equal("ACK", Portal.PostAsync("manageProfile.php?op=1&n=" + profile + "&id=" + session, content).Result.Content.ReadAsStringAsync().Result);
                }
                phone.Do("tap Download", "Select profile to download", 30);
                // Each row shows a name, two spaces and an upload time, with old listed before
                // bedroom.
                Assert.Matches(@" - old  \d{4}-\d\d-\d\d \d\d:\d\d\n - bedroom  \d{4}", phone.Screen);
                phone.Do("tap Edit", "[Done]");
                Assert.Contains("[Delete]", phone.Screen);
                phone.Do("tap Done", "[Edit]");
                Assert.DoesNotContain("[Delete]", phone.Screen);
                phone.Do("tap Edit", "[Done]");
                // Delete 1 targets the first listed row, old, and asks for confirmation first.
                phone.Do("tap Delete 1", "ALERT Confirm: Please confirm to delete profile:old");
                phone.Do("answer Confirm", "[Done]\n - bedroom", 30);
                Assert.DoesNotContain("old,", Get("listOfProfile.php?id=" + Get("login.php?n=" + name + "&p=pw1")));
                phone.Do("select bedroom", "ALERT Confirm: Please confirm to download profile:bedroom");
                phone.Do("answer Confirm", "ALERT Success: Application will close now. Please re-open to use new profile data", 30);
                // The app closes itself after replacing its database, so there is no screen to
                // wait for; Exited waits up to 10 seconds.
                phone.Send("answer ok");
                Assert.True(phone.Exited());
            }
            // A fresh phone on the same folder shows the device and group from the downloaded
            // profile, which its own database never held.
            using var next = StubRun.Phone(dataHome);
            next.WaitFor(StubRun.Home);
            next.Do("tap Device Manager", " - Bedroom  192.168.10.11");
            next.Do("back", StubRun.Home);
            next.Do("tap My Curtain", " - Night  [Up]");
        }

        [Fact]
        public void FirmwareUpdatesWhenThePortalHasNewer()
        {
            using (var curtain = StubRun.Curtain("192.168.10.13", "5d6e7f13-1a2b-4c3d-8e13-f0a1b2c3d413"))
            using (var phone = StubRun.AtSettings("192.168.10.13", "5d6e7f13-1a2b-4c3d-8e13-f0a1b2c3d413"))
            {
                phone.Do("tap Update", "ALERT Info: Firmware version 1.1 available to update", 30);
                phone.Do("answer Update", "ALERT Confirm: Please confirm to update firmware", 30);
                // Send instead of Do, because the first sign of the write is on the controller;
                // Send has already set the mark that phone.WaitFor searches from.
                phone.Send("answer Confirm");
                curtain.WaitFor("firmware 1.01 written");
                phone.WaitFor("ALERT Success: Update firmware success", 60);
                // Answering the success alert leads straight to the offer for the Wi-Fi firmware.
                phone.Do("answer ok", "ALERT Info: WIFI version 1.1 available to update");
                phone.Do("answer Update", "ALERT Confirm: Please confirm to update WIFI", 30);
                phone.Send("answer Confirm");
                curtain.WaitFor("Wi-Fi firmware 1.01 written");
                phone.WaitFor("ALERT Success: Update WIFI success", 60);
                phone.Do("answer ok", "> answer ok");
                phone.Do("tap Cancel", "[Exit]");
                // Config reads both versions back from the controller, showing both writes took
                // effect.
                phone.Do("tap Config", "Firmware Version : 1.01\nWIFI Version : 1.01", 30);
            }
            // This controller already reports both versions, so no update is offered; the using
            // keeps it running during the phone's check.
            using (var current = StubRun.Curtain("192.168.10.13", "5d6e7f13-1a2b-4c3d-8e13-f0a1b2c3d413", "--fw", "1.01", "--wifi", "1.01"))
            using (var phone = StubRun.AtSettings("192.168.10.13", "5d6e7f13-1a2b-4c3d-8e13-f0a1b2c3d413"))
                phone.Do("tap Update", "ALERT Success: You're currently update firmware version", 30);
        }
    }
}
