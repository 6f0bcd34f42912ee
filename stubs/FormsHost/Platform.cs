// The host's stand-in: the headless platform that Forms.Init and a phone's platform would give
// Xamarin.Forms. One main-thread loop (BeginInvokeOnMainThread work, StartTimer ticks, animation
// ticks and await continuations, in order), Device.PlatformServices, Device.Info, the ticker and
// isolated storage in the data folder. No renderer, no layout.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace TalkHost
{
    /// <summary>
    /// The main thread: runs queued work one item at a time. It is also the thread's
    /// SynchronizationContext, so the continuations of the app's awaits come back to it as on a phone.
    /// </summary>
    internal sealed class MainLoop : SynchronizationContext
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly HashSet<Timer> timers = new HashSet<Timer>();
        readonly Action<Exception> crash;
        readonly Thread thread;

        public MainLoop(Action<Exception> crash)
        {
            this.crash = crash;
            thread = new Thread(Run) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public bool IsMainThread => Thread.CurrentThread == thread;

        /// <summary>How much work waits in the queue.</summary>
        public int Pending => queue.Count;

        void Run()
        {
            SetSynchronizationContext(this);
            foreach (Action action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    // An exception nobody catches on the main thread ends the app, as on a phone.
                    crash(e);
                }
            }
        }

        /// <summary>Queues work for the main thread; after Stop it is dropped.</summary>
        public void Enqueue(Action action)
        {
            try
            {
                queue.Add(action);
            }
            catch (InvalidOperationException)
            {
            }
        }

        public override void Post(SendOrPostCallback d, object state) => Enqueue(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsMainThread)
            {
                d(state);
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                Exception error = null;
                Enqueue(() =>
                {
                    try { d(state); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                });
                done.Wait();
                if (error != null)
                    throw error;
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs callback on the main thread after each interval while it returns true.</summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => Enqueue(() =>
            {
                bool again = callback();
                lock (timers)
                {
                    if (again && timers.Contains(timer))
                        timer.Change(interval, Timeout.InfiniteTimeSpan);
                    else if (timers.Remove(timer))
                        timer.Dispose();
                }
            }));
            lock (timers)
                timers.Add(timer);
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }

        /// <summary>Runs what is queued already, then ends the loop and its timers.</summary>
        public void Stop()
        {
            queue.CompleteAdding();
            lock (timers)
            {
                foreach (Timer timer in timers)
                    timer.Dispose();
                timers.Clear();
            }
            if (!IsMainThread)
                thread.Join();
        }
    }

    /// <summary>Device.PlatformServices of the stand-in (RuntimePlatform "Android").</summary>
    internal sealed class PlatformServices : IPlatformServices
    {
        static readonly HttpClient http = new HttpClient();
        readonly Host host;

        public PlatformServices(Host host)
        {
            this.host = host;
        }

        public string RuntimePlatform => Device.Android;

        public bool IsInvokeRequired => !host.Loop.IsMainThread;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => host.Loop.Enqueue(action);

        public void StartTimer(TimeSpan interval, Func<bool> callback) => host.Loop.StartTimer(interval, callback);

        public Ticker CreateTicker() => new MainLoopTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        }

        [Obsolete]
        public string GetMD5Hash(string input) => GetHash(input);

        public Color GetNamedColor(string name) => Color.Default;

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Header: return 96;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Caption: return 12;
                default: return 14;
            }
        }

        // Nothing is drawn, so native views have no size.
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) =>
            new SizeRequest(Size.Zero);

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => http.GetStreamAsync(uri);

        public IIsolatedStorageFile GetUserStoreForApplication() => new DataFolderStorage();

        public void OpenUriAction(Uri uri) => host.Print("open: " + uri);

        public void QuitApplication()
        {
            host.Print("quit");
            host.Stop();
        }
    }

    /// <summary>Device.Info of a phone-sized screen.</summary>
    internal sealed class HostDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 1920);

        public override Size ScaledScreenSize => new Size(360, 640);

        public override double ScalingFactor => 3;
    }

    /// <summary>The animation ticker: a tick about every 16 ms, run on the main thread.</summary>
    internal sealed class MainLoopTicker : Ticker
    {
        Timer timer;
        int queued;

        protected override void EnableTimer()
        {
            timer = new Timer(_ =>
            {
                // One tick waits in the queue at most, however slow the main thread is.
                if (Interlocked.Exchange(ref queued, 1) == 0)
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        queued = 0;
                        SendSignals(16);
                    });
            }, null, 16, 16);
        }

        protected override void DisableTimer()
        {
            timer?.Dispose();
            timer = null;
        }
    }

    /// <summary>Isolated storage: paths under the data folder.</summary>
    internal sealed class DataFolderStorage : IIsolatedStorageFile
    {
        static string Full(string path) => Path.Combine(HostSettings.DataFolder, path);

        public Task CreateDirectoryAsync(string path)
        {
            Directory.CreateDirectory(Full(path));
            return Task.CompletedTask;
        }

        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) =>
            Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) =>
            Task.FromResult<Stream>(new FileStream(Full(path), mode, access));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) =>
            Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
    }
}
