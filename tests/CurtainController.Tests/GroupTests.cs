using System.Linq;
using Xunit;

namespace CurtainController.Tests
{
    /// <summary>Control groups of ports on several controllers, their commands and their schedules.</summary>
    public class GroupTests
    {
        const string Uuid1 = "8a9b0c15-3d4e-4f5a-8b15-c1d2e3f4a515", Uuid2 = "9b0c1d16-4e5f-4a6b-9c16-d2e3f4a5b616";

        /// <summary>A phone with both controllers and, unless empty, a group Living of ports 1 and 3 of the first and 2 of the second.</summary>
        static StubRun Phone(bool group, string page, params ScheduleDB[] schedules)
        {
            string dataHome = StubRun.NewDataHome();
            using (var db = StubRun.Seed(dataHome))
            {
                db.Insert(StubRun.Device("192.168.10.15", Uuid1));
                db.Insert(StubRun.Device("192.168.10.16", Uuid2, "Controller#2"));
                if (group)
                {
                    db.Insert(new ControlGroupDB { Name = "Living", Position = 1 });
                    db.InsertAll(schedules);
                    // The high byte of DevPort is the device id and the low byte the port, so
                    // 0x103 is port 3 of Controller#1.
                    db.InsertAll(new[] { new DevInGroupDB { GroupID = 1, DevID = 1, DevPort = 0x101 }, new DevInGroupDB { GroupID = 1, DevID = 1, DevPort = 0x103 }, new DevInGroupDB { GroupID = 1, DevID = 2, DevPort = 0x202 } });
                }
            }
            var phone = StubRun.Phone(dataHome);
            phone.WaitFor(StubRun.Home);
            if (group)
            {
                // Polling finds both controllers again before their group is driven.
                phone.Do("tap Device Manager", "192.168.10.15  [Control*]\n - Controller#2  192.168.10.16  [Control*]", 30);
                phone.Do("back", StubRun.Home);
            }
            phone.Do("tap " + page, "== " + page + " ==");
            return phone;
        }

        [Fact]
        public void GroupsGatherPortsAndKeepThemUntilSaved()
        {
            using var phone = Phone(false, "My Curtain");
            phone.Do("tap Add", "== Add new control group ==\n<Group name: CtrlGroup#1>\n<Order: 1>\n(Add port: - | Controller#1 port 1, Controller#1 port 2, Controller#1 port 3, Controller#1 port 4, Controller#2 port 1, Controller#2 port 2, Controller#2 port 3, Controller#2 port 4)");
            phone.Do("pick Add port Controller#1 port 1", " - Controller#1 Port#1");
            phone.Do("pick Add port Controller#1 port 3", " - Controller#1 Port#3");
            // Ports already chosen drop out of the picker, which otherwise lists every port of
            // both controllers.
            phone.Do("pick Add port Controller#2 port 2", "(Add port: - | Controller#1 port 2, Controller#1 port 4, Controller#2 port 1, Controller#2 port 3, Controller#2 port 4)\n - Controller#1 Port#1\n - Controller#1 Port#3\n - Controller#2 Port#2\n");
            phone.Do("select Controller#1 Port#3", "ALERT Remove port");
            phone.Do("answer Remove", " - Controller#1 Port#1\n - Controller#2 Port#2\n[Save]");
            phone.Do("tap Save", " - CtrlGroup#1  [Up]");
            phone.Do("select CtrlGroup#1", " - Controller#1 Port#1\n - Controller#2 Port#2\n[Save]  [Delete]");
            phone.Do("type Group name Living", "<Group name: Living>");
            phone.Do("tap Save", " - Living  [Up]");
            phone.Do("select Living", " - Controller#1 Port#1\n - Controller#2 Port#2\n[Save]  [Delete]");
            phone.Do("select Controller#2 Port#2", "ALERT Remove port");
            phone.Do("answer Remove", " - Controller#1 Port#1\n[Save]");
            // Cancel discards the removal, so membership changes only when the group is saved.
            phone.Do("tap Cancel", " - Living  [Up]");
            phone.Do("select Living", " - Controller#1 Port#1\n - Controller#2 Port#2\n[Save]  [Delete]");
            phone.Do("tap Delete", "== My Curtain ==\ntoolbar: [Add]\n (no rows)");
            phone.Do("tap Add", "<Group name: CtrlGroup#1>");
            phone.Do("tap Save", " - CtrlGroup#1  [Up]");
            phone.Do("tap Add", "<Group name: CtrlGroup#2>");
            phone.Do("type Group name CtrlGroup#1", "<Group name: CtrlGroup#1>");
            // Group names must be unique, including against a default name typed by hand.
            phone.Do("tap Save", "ALERT Error: Control group name already exist");
        }

        [Fact]
        public void GroupCommandsCombinePortsPerControllerAndNameTheFailed()
        {
            using var curtain1 = StubRun.Curtain("192.168.10.15", Uuid1);
            using var curtain2 = StubRun.Curtain("192.168.10.16", Uuid2);
            using var phone = Phone(true, "My Curtain");
            phone.WaitFor(" - Living  [Up]  [Stop]  [Down]");
            phone.Send("tap Up");
            // Ports of one controller are combined into a single command, while the second
            // controller gets its own.
            curtain1.WaitFor("channel 1,3 top");
            curtain2.WaitFor("channel 2 top");
            phone.Send("tap Stop");
            curtain1.WaitFor("channel 1,3 stop");
            curtain2.WaitFor("channel 2 stop");
            phone.Send("tap Down");
            curtain1.WaitFor("channel 1,3 bottom");
            curtain2.WaitFor("channel 2 bottom");
            curtain2.Stop();
            // Only the unreachable controller is named in the error.
            phone.Do("tap Up", "ALERT Error: Can't send command to these device :  / Controller#2 /", 40);
            curtain1.Stop();
        }

        [Fact]
        public void SchedulesGoToTheGroupsControllersAndMarkTheFailed()
        {
            using var curtain1 = StubRun.Curtain("192.168.10.15", Uuid1);
            using var curtain2 = StubRun.Curtain("192.168.10.16", Uuid2);
            using var phone = Phone(true, "Schedule");
            phone.Do("tap Add", "== Add new schedule ==");
            phone.Do("time 07:30", "(time 07:30)");
            phone.Do("tap Save", "ALERT Error: Please select Action");
            phone.Do("answer OK", "> answer OK");
            phone.Do("pick Action Close", "(Action: Close");
            phone.Do("tap Save", "ALERT Error: Please select Control Group");
            phone.Do("answer OK", "> answer OK");
            phone.Do("tap Mon", "Mon*");
            phone.Do("tap Fri", "Fri*");
            phone.Do("toggle 1", "Repeat  {switch on}");
            phone.Do("pick Control group Living", "(Control group: Living");
            phone.Send("tap Save");
            // Ports 1 and 3 give 0x01 | 0x04 = 0x05. Mon, Fri and Repeat give 0xA2, while Mon
            // alone without Repeat gives 0x20 further below.
            curtain1.WaitFor("; 07:30 close days 0xA2 ports 0x05");
            curtain2.WaitFor("; 07:30 close days 0xA2 ports 0x02");
            phone.WaitFor(" - Living  07:30  Close  Repeat  Sun  Mon*  Tue  Wed  Thu  Fri*  Sat  {switch on}");
            phone.Do("toggle 1", "{switch off}");
            curtain1.WaitFor("schedule cleared");
            phone.Send("toggle 1");
            curtain2.WaitFor("schedule cleared");
            curtain1.Send("");
            curtain1.WaitFor("; 07:30 close days 0xA2 ports 0x05");
            phone.WaitFor("{switch on}");
            curtain2.Stop();
            phone.Do("tap Add", "== Add new schedule ==");
            phone.Do("time 19:45", "(time 19:45)");
            phone.Do("pick Action Open", "(Action: Open");
            phone.Do("pick Control group Living", "(Control group: Living");
            phone.Do("tap Save", "ALERT Error: Can't send config to device :  / Controller#2 /", 40);
            // The "!" marks a schedule that some controller did not receive, and its detail view
            // names that controller.
            phone.Do("answer OK", " - !  Living  19:45  Open");
            phone.Do("select 19:45", "Error Device : \nController#2");
            phone.Do("tap Delete", "ALERT Confirm Delete");
            curtain1.Send("");
            // Deleting a schedule sends the remaining ones to every controller again, so the
            // failure with Controller#2 comes back.
            phone.Send("answer Confirm");
            curtain1.WaitFor("; 07:30 close days 0xA2 ports 0x05");
            phone.WaitFor("ALERT Error: Can't send config to device :  / Controller#2 /", 40);
            curtain1.Stop();
        }

        [Fact]
        public void ManySchedulesAllReachTheControllerAndOneOfADeletedGroupAsksForAGroup()
        {
            using var curtain1 = StubRun.Curtain("192.168.10.15", Uuid1);
            using var curtain2 = StubRun.Curtain("192.168.10.16", Uuid2);
            // Minutes are written as two hex digits: i = 25 gives 0x0600 | 2 << 4 | 5 = 0x0625,
            // shown as 06:25.
            using var phone = Phone(true, "Schedule", Enumerable.Range(0, 26).Select(i =>
                new ScheduleDB { GroupID = 1, Time = 0x0600 | i / 10 << 4 | i % 10, Enable = true, Sync = true, Mon = true }).ToArray());
            phone.WaitFor(" - Living  06:25");
            phone.Send("toggle 1");
            string stored = curtain1.WaitFor("06:25 open days 0x20 ports 0x05");
            // Turning off the first of the 26 schedules leaves 25 entries, counted as the ";"
            // separators after the last "schedule stored".
            Assert.Equal(25, stored.Substring(stored.LastIndexOf("schedule stored")).Split(';').Length - 1);
            phone.Do("back", StubRun.Home);
            phone.Do("tap My Curtain", " - Living  [Up]");
            phone.Do("select Living", "[Save]  [Delete]");
            phone.Do("tap Delete", " (no rows)");
            phone.Do("back", StubRun.Home);
            phone.Do("tap Schedule", " - 06:25");
            phone.Do("select 06:25", "== Edit schedule ==");
            // A schedule whose group was deleted is left without a group, so saving it asks for
            // one.
            phone.Do("tap Save", "ALERT Error: Please select Control Group");
        }
    }
}
