using SQLite;

namespace CurtainController
{
    /// <summary>
    /// A controller the user added. Counter counts polls: below 0 after failed pings, above 6 makes
    /// the next poll search it again by UUID.
    /// </summary>
    public class WifiDeviceDB
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }
        public string Name { get; set; }
        public string Serial { get; set; }
        public string IpAddr { get; set; }
        public string Type { get; set; }
        public string UUID { get; set; }
        public bool Online { get; set; }
        public int Counter { get; set; }
        public bool Status { get; set; }
    }

    /// <summary>
    /// A controller found by the last search and not yet added; IpAddr is its presentation URL.
    /// </summary>
    public class WifiAddDeviceDB
    {
        public string Serial { get; set; }
        public string IpAddr { get; set; }
        public string Type { get; set; }
        public string UUID { get; set; }
    }

    /// <summary>
    /// The logged-in account is the row with ID 0; Profile names the profile in use.
    /// </summary>
    public class AccountDB
    {
        [PrimaryKey]
        public int ID { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public string Profile { get; set; }
        public bool Status { get; set; }
        public string DBversion { get; set; }
    }

    public class ControlGroupDB
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }
        public string Name { get; set; }
        public int Position { get; set; }
    }

    /// <summary>
    /// One controller port in a group: DevPort is the device ID shifted left 8 plus the port 1 to 4.
    /// GroupID -1 marks the rows of a group being edited.
    /// </summary>
    public class DevInGroupDB
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }
        public int GroupID { get; set; }
        public int DevID { get; set; }
        public int DevPort { get; set; }
    }

    public class PortPickerDB
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }
    }

    /// <summary>
    /// Time holds HHMM as four 4-bit digits; Action false opens, true closes; Sync is true once every
    /// controller of the group took the schedule, and FailDev names those that did not.
    /// </summary>
    public class ScheduleDB
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }
        public int GroupID { get; set; }
        public int Time { get; set; }
        public bool Action { get; set; }
        public bool Enable { get; set; }
        public bool Sync { get; set; }
        public bool Repeat { get; set; }
        public bool Sun { get; set; }
        public bool Mon { get; set; }
        public bool Tue { get; set; }
        public bool Wed { get; set; }
        public bool Thu { get; set; }
        public bool Fri { get; set; }
        public bool Sat { get; set; }
        public string FailDev { get; set; }
    }

    /// <summary>
    /// A row of Device Manager's list: Control is the button's text, Color its background.
    /// </summary>
    public class WifiDeviceData
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Serial { get; set; }
        public string IpAddr { get; set; }
        public string Type { get; set; }
        public bool Online { get; set; }
        public string Color { get; set; }
        public string Control { get; set; }
    }

    /// <summary>
    /// Messages the phone's Wi-Fi radio sends through MessagingCenter: each network a scan sees, and
    /// "OK" once a ConnectWifi has joined.
    /// </summary>
    public class Messages
    {
        public const string AppSsidMessage = "AppSsidMessage";
        public const string AppWifiStatMessage = "AppWifiStatMessage";

        public class SsidMessage
        {
            public string SsidName { get; set; }
        }

        public class WifiStatMessage
        {
            public string WifiStat { get; set; }
        }
    }
}
