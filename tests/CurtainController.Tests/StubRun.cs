using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SQLite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CurtainController.Tests
{
    /// <summary>
    /// Runs a stand-in in its own process: the phone as a user does, with its own app folder, typing
    /// commands and waiting for what its screen shows; or a controller of the test's own.
    /// </summary>
    public sealed class StubRun : IDisposable
    {
        public const string Home = "== Curtain Controller ==";
        public static readonly string Root = FindRoot();
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();
        int mark;

        public string DataHome { get; }
        public string Folder => Path.Combine(DataHome, "CurtainController");
        public string DbPath => Path.Combine(Folder, "CurtainSQLite.db3");

        static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "CurtainController.sln")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public static string Dll(string project) => Path.Combine(Root, "stubs", project, "bin", "Debug", "net10.0", project + ".dll");

        public static string NewDataHome() => Directory.CreateTempSubdirectory("phone").FullName;

        /// <summary>A connection to the app's database in a new app folder, to seed it before a start.</summary>
        public static SQLiteConnection Seed(string dataHome)
        {
            Directory.CreateDirectory(Path.Combine(dataHome, "CurtainController"));
            var db = new SQLiteConnection(Path.Combine(dataHome, "CurtainController", "CurtainSQLite.db3"));
            db.CreateTable<WifiDeviceDB>();
            db.CreateTable<AccountDB>();
            db.CreateTable<ControlGroupDB>();
            db.CreateTable<DevInGroupDB>();
            db.CreateTable<ScheduleDB>();
            return db;
        }

        /// <summary>
        /// The phone; with a network setup it runs in a network of its own made by that shell
        /// script ("" for one with no link up).
        /// </summary>
        public static StubRun Phone(string dataHome = null, bool ios = false, string network = null)
        {
            dataHome ??= NewDataHome();
            string run = "exec dotnet " + Dll("Phone") + (ios ? " --ios" : "");
            return network == null ? new StubRun(dataHome, "dotnet", Dll("Phone"), ios ? "--ios" : null)
                : new StubRun(dataHome, "unshare", "-n", "sh", "-c", network + run);
        }

        /// <summary>A stored controller of the type the app drives, its serial made from its address.</summary>
        public static WifiDeviceDB Device(string ip, string uuid, string name = "Controller#1") =>
            new WifiDeviceDB { Name = name, Serial = "4O2I" + ip.Replace(".", ""), IpAddr = ip, Type = "EMT_Curtain_4O2I", UUID = uuid };

        /// <summary>A phone whose database holds the given controllers, on Device Manager once it shows the text.</summary>
        public static StubRun WithDevices(string shows, bool ios, params WifiDeviceDB[] devices)
        {
            string dataHome = NewDataHome();
            using (var db = Seed(dataHome))
                db.InsertAll(devices);
            var phone = Phone(dataHome, ios);
            phone.WaitFor(Home);
            phone.Do("tap Device Manager", shows, 30);
            return phone;
        }

        /// <summary>A phone on the settings page of its one controller, which answers at that address.</summary>
        public static StubRun AtSettings(string ip, string uuid, bool ios = false)
        {
            var phone = WithDevices("[Control*]", ios, Device(ip, uuid));
            phone.Do("tap Control", "[Exit]");
            phone.Do("tap Config", "Firmware Version : ");
            return phone;
        }

        /// <summary>A network of the phone's own: a Wi-Fi link that is up, with nothing else on it.</summary>
        public const string EmptyWifi = "ip link set lo up; ip link add wlan0 type veth peer name ap0; ip link set ap0 up; ip link set wlan0 up; ip addr add 192.168.10.2/24 dev wlan0; ip route add 239.0.0.0/8 dev wlan0; ";

        public static StubRun Curtain(string ip, string uuid, params string[] more)
        {
            var curtain = new StubRun(null, "dotnet", new[] { Dll("Curtain"), "--ip", ip, "--serial", Device(ip, uuid).Serial, "--uuid", uuid }.Concat(more).ToArray());
            curtain.WaitFor(" at " + ip);
            return curtain;
        }

        StubRun(string dataHome, string program, params string[] args)
        {
            DataHome = dataHome;
            var start = new ProcessStartInfo(program)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (string arg in args)
                if (arg != null)
                    start.ArgumentList.Add(arg);
            if (dataHome != null)
                start.Environment["XDG_DATA_HOME"] = DataHome;
            process = Process.Start(start);
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public string Output { get { lock (output) return output.ToString(); } }

        /// <summary>The screen printed last.</summary>
        public string Screen { get { string all = Output; return all.Substring(all.LastIndexOf("--------\n") + 9); } }

        public void Send(string command)
        {
            lock (output) mark = output.Length;
            process.StandardInput.WriteLine(command);
        }

        /// <summary>Waits until the screen shows the text, after the last command sent.</summary>
        public string WaitFor(string text, int seconds = 20)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                string seen;
                lock (output) seen = output.ToString(mark, output.Length - mark);
                int at = seen.IndexOf(text, StringComparison.Ordinal);
                if (at >= 0)
                    return seen.Substring(0, at + text.Length);
                Thread.Sleep(100);
            }
            throw new Xunit.Sdk.XunitException("Not shown: " + text + "\n" + Output);
        }

        /// <summary>Sends the command and waits for the text.</summary>
        public string Do(string command, string text, int seconds = 20)
        {
            Send(command);
            return WaitFor(text, seconds);
        }

        /// <summary>Waits until a log of the LAN's own stand-ins shows the text.</summary>
        public static void WaitForLog(string name, string text, int seconds = 20)
        {
            string path = Path.Combine(Environment.GetEnvironmentVariable("LAN_LOGS") ?? "", name + ".log");
            var clock = Stopwatch.StartNew();
            while (!File.ReadAllText(path).Contains(text))
            {
                if (clock.Elapsed.TotalSeconds > seconds)
                    throw new Xunit.Sdk.XunitException("Not logged: " + text + "\n" + File.ReadAllText(path));
                Thread.Sleep(100);
            }
        }

        public bool Exited(int seconds = 10) => process.WaitForExit(seconds * 1000);

        public void Stop() => Dispose();

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill(true);
            process.WaitForExit();
        }
    }
}
