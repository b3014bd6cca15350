using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using SQLite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CurtainController.Tests
{
    /// <summary>
    /// Runs the phone stand-in as a user does, in its own process with its own app folder, types
    /// commands and waits for what its screen shows.
    /// </summary>
    public sealed class PhoneRun : IDisposable
    {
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

        public PhoneRun(string dataHome = null, bool ios = false, string prefix = null, string prefixArgs = null)
        {
            DataHome = dataHome ?? NewDataHome();
            var start = new ProcessStartInfo(prefix ?? "dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            if (prefixArgs != null)
                start.ArgumentList.Add(prefixArgs);
            if (prefix != null)
                start.ArgumentList.Add("dotnet");
            start.ArgumentList.Add(Dll("Phone"));
            if (ios)
                start.ArgumentList.Add("--ios");
            start.Environment["XDG_DATA_HOME"] = DataHome;
            process = Process.Start(start);
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public string Output { get { lock (output) return output.ToString(); } }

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

        public bool Exited(int seconds = 10) => process.WaitForExit(seconds * 1000);

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill(true);
            process.WaitForExit();
        }
    }
}
