// Stand-in for the Android platform under Xamarin.Forms: runs the app's main thread as a queue
// of actions, with timers and animation ticks, and no renderer (so no layout or drawing).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Prirenix.Host
{
    public class Platform : IPlatformServices
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread mainThread = Thread.CurrentThread;

        /// <summary>Installs this platform, with the calling thread as the main thread.</summary>
        public static Platform Init()
        {
            var platform = new Platform();
            Device.PlatformServices = platform;
            Device.Info = new Info();
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
            // Awaits on the main thread come back to it, as on the device.
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext(platform));
            return platform;
        }

        /// <summary>Runs what is queued for the main thread, waiting for up to the given time for work.</summary>
        public bool RunOne(int millisecondsTimeout)
        {
            Action action;
            if (!queue.TryTake(out action, millisecondsTimeout))
                return false;
            action();
            return true;
        }

        public bool IsIdle => queue.Count == 0;

        public void BeginInvokeOnMainThread(Action action) => queue.Add(action);
        public bool IsInvokeRequired => Thread.CurrentThread != mainThread;
        public string RuntimePlatform => Device.Android;
        /// <summary>
        /// Fixed at Light in this stub, unlike the Android platform, which reports the device's
        /// theme, so App always merges LightMode.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public Ticker CreateTicker() => new TimerTicker(this);
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) =>
            size == NamedSize.Large ? 22 : size == NamedSize.Small ? 12 : 14;

        public Color GetNamedColor(string name) => Color.Default;

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) =>
            new SizeRequest(new Size(Math.Min(widthConstraint, 100), Math.Min(heightConstraint, 20)));

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) =>
            Task.Run(() => (Stream)new MemoryStream(new WebClient().DownloadData(uri)), cancellationToken);

        /// <summary>
        /// Throws in this stub, whereas the Android platform returns the app's isolated storage.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        /// <summary>The platform hands a link to the app that opens it; here it is only said.</summary>
        public void OpenUriAction(Uri uri) => Console.WriteLine("(opens {0})", uri);

        public void QuitApplication() => Environment.Exit(0);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => BeginInvokeOnMainThread(() =>
            {
                if (!callback())
                    timer.Dispose();
            }), null, interval, interval);
        }

        class MainThreadContext : SynchronizationContext
        {
            readonly Platform platform;

            public MainThreadContext(Platform platform) { this.platform = platform; }

            public override void Post(SendOrPostCallback callback, object state) =>
                platform.BeginInvokeOnMainThread(() => callback(state));
        }

        class TimerTicker : Ticker
        {
            readonly Platform platform;
            Timer timer;

            public TimerTicker(Platform platform) { this.platform = platform; }

            protected override void EnableTimer() =>
                timer = new Timer(_ => platform.BeginInvokeOnMainThread(() => SendSignals()), null, 16, 16);

            protected override void DisableTimer() => timer?.Dispose();
        }

        class Info : DeviceInfo
        {
            /// <summary>
            /// Fixed screen sizes in this stub; on Android these come from the device's display.
            /// </summary>
            public override Size PixelScreenSize => new Size(1080, 1920);
            public override Size ScaledScreenSize => new Size(360, 640);
            public override double ScalingFactor => 3;
        }

        class SystemResources : ISystemResourcesProvider
        {
            /// <summary>
            /// An empty dictionary in this stub, whereas the Android provider fills it with the
            /// Device.Styles entries such as TitleStyle.
            /// </summary>
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }
    }
}
