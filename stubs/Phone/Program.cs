// Stand-in for the phone: the Xamarin.Forms platform services, the phone's services in
// DependencyService, and the screen as text on standard output with typed commands on standard
// input. Start with --ios to run as iOS; the app runs as Android otherwise.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CurtainController;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Phone
{
    /// <summary>The app's main thread: one queue of actions, also its SynchronizationContext.</summary>
    class MainThread : SynchronizationContext
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        public int ThreadId = Environment.CurrentManagedThreadId;
        public Action AfterEach = () => { };

        public override void Post(SendOrPostCallback d, object state) => queue.Add(() => d(state));
        public override void Send(SendOrPostCallback d, object state) => Post(d, state);
        public void Invoke(Action action) => queue.Add(action);

        public void Run()
        {
            SetSynchronizationContext(this);
            foreach (Action action in queue.GetConsumingEnumerable())
            {
                try { action(); AfterEach(); }
                catch (Exception e) { Console.WriteLine("! " + e); }
            }
        }
    }

    class PlatformServices : IPlatformServices
    {
        readonly MainThread main;
        public PlatformServices(MainThread main, string platform) { this.main = main; RuntimePlatform = platform; }

        public string RuntimePlatform { get; }
        public bool IsInvokeRequired => Environment.CurrentManagedThreadId != main.ThreadId;
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public void BeginInvokeOnMainThread(Action action) => main.Invoke(action);
        public Ticker CreateTicker() => new TimerTicker(main);
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size == NamedSize.Large ? 22 : 14;
        public Color GetNamedColor(string name) => Color.Default;
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri, cancellationToken);
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
        public void OpenUriAction(Uri uri) => Console.WriteLine("* opened " + uri);
        public void QuitApplication() => Environment.Exit(0);
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 20));

        readonly ConcurrentDictionary<Timer, bool> timers = new ConcurrentDictionary<Timer, bool>();

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => main.Invoke(() =>
            {
                if (callback())
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                else if (timers.TryRemove(timer, out bool _))
                    timer.Dispose();
            }), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            timers[timer] = true;
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }

        class TimerTicker : Ticker
        {
            readonly MainThread main;
            Timer timer;
            public TimerTicker(MainThread main) { this.main = main; }
            protected override void EnableTimer() => timer = new Timer(_ => main.Invoke(() => SendSignals()), null, 16, 16);
            protected override void DisableTimer() => timer?.Dispose();
        }
    }

    class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    static class Program
    {
        static void Main(string[] args)
        {
            var main = new MainThread();
            Device.PlatformServices = new PlatformServices(main, args.Contains("--ios") ? Device.iOS : Device.Android);
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
            var radio = new WifiRadio();
            DependencyService.RegisterSingleton<IWifiScan>(radio);
            DependencyService.RegisterSingleton<IWifiConnect>(radio);
            DependencyService.RegisterSingleton<IWifiDelete>(radio);
            DependencyService.RegisterSingleton<IWifiRedirect>(radio);
            DependencyService.RegisterSingleton<IFileHelper>(new FileHelper());

            var screen = new Screen();
            main.Invoke(() =>
            {
                var app = new App();
                app.SendStart();
                screen.Start();
                main.AfterEach = screen.Refresh;
            });
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string command = line;
                    main.Invoke(() => screen.Command(command));
                }
                main.Invoke(() => Environment.Exit(0));
            }) { IsBackground = true }.Start();
            main.Run();
        }
    }
}
