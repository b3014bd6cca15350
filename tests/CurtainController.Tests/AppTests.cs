using System.Linq;
using System.Threading;
using Xunit;

namespace CurtainController.Tests
{
    /// <summary>The app's start and its pages that need no controller, driven on the phone's screen.</summary>
    public class AppTests
    {

        [Fact]
        public void StartOpensTheDatabaseStartsPollingAndWarnsWithoutWifi()
        {
            string dataHome = StubRun.NewDataHome();
            using (var db = StubRun.Seed(dataHome))
                db.Insert(new WifiDeviceDB { Name = "Controller#1", UUID = "3f2a1c11-0b7e-4d2a-9c11-a0b1c2d3e499", IpAddr = "192.168.10.19", Online = true, Counter = 3 });
            // A network of its own with no link up: the phone is not on Wi-Fi.
            using var phone = StubRun.Phone(dataHome, network: "");
            string screen = phone.WaitFor("ALERT Info: Please check wifi conectivity");
            foreach (string tile in new[] { "My Curtain", "Schedule", "Device Manager", "Direct Control", "My Account", "About" })
                Assert.Contains("\n" + tile + "\n", screen);
            using var check = new SQLite.SQLiteConnection(phone.DbPath);
            var tables = check.QueryScalars<string>("SELECT name FROM sqlite_master WHERE type='table'");
            // Assert.Subset checks that the second set is contained in the first, so every listed
            // table must exist and any extra tables are allowed.
            Assert.Subset(tables.ToHashSet(), new[] { "WifiDeviceDB", "WifiAddDeviceDB", "AccountDB", "ControlGroupDB", "DevInGroupDB", "PortPickerDB", "ScheduleDB" }.ToHashSet());
            // Polling starts by marking every stored controller offline.
            for (int i = 0; i < 50 && check.Table<WifiDeviceDB>().First().Online; i++)
                Thread.Sleep(100);
            Assert.False(check.Table<WifiDeviceDB>().First().Online);
            // A link that is up but not Wi-Fi.
            using var wired = StubRun.Phone(network: "ip link add eth0 type veth peer name eth1; ip link set eth1 up; ip link set eth0 up; ");
            wired.WaitFor("ALERT Info: Please enable wifi");
        }

        [Fact]
        public void TilesAndMenuOpenEachPage()
        {
            using var phone = StubRun.Phone();
            phone.WaitFor(StubRun.Home);
            foreach (string page in new[] { "My Curtain", "Schedule", "Device Manager", "Direct Control", "My Account", "About" })
            {
                phone.Do("tap " + page, "== " + page + " ==");
                phone.Do("back", StubRun.Home);
            }
            // The menu is opened from the page the previous step reached, not from Home, so every
            // page must offer it.
            foreach (string page in new[] { "My Curtain", "Schedule", "Device Manager", "Direct Control", "My Account", "About" })
            {
                phone.Do("menu", "== Menu ==");
                phone.Do("select " + page, "== " + page + " ==");
            }
            phone.Do("back", StubRun.Home);
            phone.Do("menu", "== Menu ==");
            phone.Do("select Home", StubRun.Home);
        }

        [Fact]
        public void AboutCountsClicks()
        {
            using var phone = StubRun.Phone();
            phone.WaitFor(StubRun.Home);
            phone.Do("tap About", "You clicked 0 times.");
            phone.Do("tap Click me", "You clicked 1 times");
            phone.Do("tap Click me", "You clicked 2 times");
        }

        [Fact]
        public void MyAccountLoggedOutOffersLogInAndRefusesProfiles()
        {
            using var phone = StubRun.Phone();
            phone.WaitFor(StubRun.Home);
            phone.Do("tap My Account", "You're not log in");
            phone.Do("tap Log In", "== Log In ==");
            phone.Do("tap Cancel", "== My Account ==");
            phone.Do("tap Create New", "== Create new user ==");
            phone.Do("tap Cancel", "== My Account ==");
            phone.Do("tap Download", "ALERT Error: Please log in");
            // The alert has to be answered before the next tap can reach the page.
            phone.Do("answer OK", "> answer OK");
            phone.Do("tap Upload", "ALERT Error: Please log in");
        }

        /// <summary>
        /// Counts come in the order devices, groups, group members, schedules, which is the order
        /// the Reset assertions expect.
        /// </summary>
        static int[] Rows(string dataHome)
        {
            using var db = StubRun.Seed(dataHome);
            return new[] { db.Table<WifiDeviceDB>().Count(), db.Table<ControlGroupDB>().Count(), db.Table<DevInGroupDB>().Count(), db.Table<ScheduleDB>().Count() };
        }

        /// <summary>
        /// Seeds one row in each of the four counted tables, so any change in a count shows which
        /// table a reset emptied.
        /// </summary>
        static int[] Reset(string button, params string[] answers)
        {
            string dataHome = StubRun.NewDataHome();
            using (var db = StubRun.Seed(dataHome))
            {
                db.Insert(new WifiDeviceDB { Name = "Controller#1", UUID = "3f2a1c11-0b7e-4d2a-9c11-a0b1c2d3e499", IpAddr = "192.168.10.19" });
                db.Insert(new ControlGroupDB { Name = "CtrlGroup#1", Position = 1 });
                db.Insert(new DevInGroupDB { GroupID = 1, DevID = 1, DevPort = 0x101 });
                db.Insert(new ScheduleDB { GroupID = 1, Time = 0x0730, Enable = true });
            }
            using (var phone = StubRun.Phone(dataHome))
            {
                phone.WaitFor(StubRun.Home);
                phone.Do("tap My Account", "You're not log in");
                phone.Do("tap " + button, "ALERT Warnning");
                foreach (string answer in answers)
                    phone.Do("answer " + answer, "> answer " + answer);
                // The app closes only when every answer is Confirm, and the rows are counted only
                // after the phone has been disposed.
                if (answers.All(a => a == "Confirm"))
                {
                    phone.WaitFor("ALERT Success: Application will close now.");
                    phone.Send("answer ok");
                    Assert.True(phone.Exited());
                }
            }
            return Rows(dataHome);
        }

        [Fact]
        public void ResetEmptiesItsTablesAfterBothConfirmations()
        {
            // "Reset config" keeps the controller but drops groups, members and schedules. "Reset
            // all" drops all four. A Cancel at either confirmation leaves every row in place.
            Assert.Equal(new[] { 1, 0, 0, 0 }, Reset("Reset config", "Confirm", "Confirm"));
            Assert.Equal(new[] { 0, 0, 0, 0 }, Reset("Reset all", "Confirm", "Confirm"));
            Assert.Equal(new[] { 1, 1, 1, 1 }, Reset("Reset all", "Cancel"));
            Assert.Equal(new[] { 1, 1, 1, 1 }, Reset("Reset config", "Confirm", "Cancel"));
        }

        [Fact]
        public void ScheduleNeedsAControlGroup()
        {
            using var phone = StubRun.Phone();
            phone.WaitFor(StubRun.Home);
            phone.Do("tap Schedule", "== Schedule ==");
            // A new data home has no control group, so a schedule cannot be added yet.
            phone.Do("tap Add", "ALERT Error: Not have any control group");
        }
    }
}
