// The host's stand-in: puts the headless platform in place, creates and starts an Application on
// its main thread, prints what the app shows, and is the small API the tests use (Start, Answer,
// Output, Pages, Run, WaitFor, Stop).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Services;
using Talk.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace TalkHost
{
    public sealed partial class Host : IDisposable
    {
        readonly object gate = new object();
        readonly StringBuilder output = new StringBuilder();
        readonly TextWriter echo;
        readonly ManualResetEventSlim ended = new ManualResetEventSlim();
        bool stopped;

        Host(TextWriter echo)
        {
            this.echo = echo;
            Loop = new MainLoop(Crash);
        }

        internal MainLoop Loop { get; }

        /// <summary>The running app.</summary>
        public Application App { get; private set; }

        /// <summary>The data folder (TALK_DATA) this run uses.</summary>
        public string DataFolder => HostSettings.DataFolder;

        /// <summary>The exception that ended the app, if one did.</summary>
        public Exception Error { get; private set; }

        /// <summary>Set when the run has ended.</summary>
        public WaitHandle Ended => ended.WaitHandle;

        /// <summary>Everything printed so far.</summary>
        public string Output
        {
            get { lock (gate) return output.ToString(); }
        }

        /// <summary>
        /// Starts the app that createApp makes, on a fresh stand-in, with dataFolder as TALK_DATA
        /// (a new empty folder when null).
        /// </summary>
        public static Host Start(Func<Application> createApp, string dataFolder = null)
        {
            Environment.SetEnvironmentVariable("TALK_DATA",
                dataFolder ?? Path.Combine(Path.GetTempPath(), "talk-" + Guid.NewGuid().ToString("N")));
            return Launch(createApp, null);
        }

        /// <summary>Starts the app with the data folder as set; what is printed also goes to echo.</summary>
        internal static Host Launch(Func<Application> createApp, TextWriter echo)
        {
            var host = new Host(echo);
            host.SetUp();
            try
            {
                host.Run(() =>
                {
                    host.App = createApp();
                    host.Watch(host.App);
                    host.App.SendStart();
                    host.ShowMainPage();
                });
            }
            catch
            {
                host.Stop();
                throw;
            }
            return host;
        }

        /// <summary>What Forms.Init and the Android head do before the app is created.</summary>
        void SetUp()
        {
            // Subscriptions left by the apps of earlier runs would answer this run's messages.
            // ClearSubscribers is internal, so it is called by reflection.
            typeof(MessagingCenter).GetMethod("ClearSubscribers", BindingFlags.Static | BindingFlags.NonPublic)
                .Invoke(null, null);
            Application.Current = null;
            // A new process starts with no popup shown.
            PopupNavigation.Instance.PopAllAsync(false);
            Device.PlatformServices = new PlatformServices(this);
            Device.Info = new HostDeviceInfo();
            Device.SetIdiom(HostSettings.Idiom);
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResourcesProvider());
            DependencyService.RegisterSingleton<IDeserializer>(new PropertiesStore());
            DependencyService.RegisterSingleton<IVersion>(new VersionService(this));
            DependencyService.RegisterSingleton<ICloseApplication>(new CloseApplicationService(this));
            DependencyService.RegisterSingleton<IMapService>(new MapService());
            SubscribeDialogs();
            WatchPopups();
        }

        /// <summary>Queues answers for the app's alerts, action sheets and prompts, in order.</summary>
        public void Answer(params string[] answers)
        {
            lock (gate)
                foreach (string answer in answers)
                    this.answers.Enqueue(answer ?? "");
            AnswerDialogs();
        }

        /// <summary>Runs action on the main thread and waits for it; its exception is thrown here.</summary>
        public void Run(Action action) => Run<object>(() =>
        {
            action();
            return null;
        });

        /// <summary>Runs func on the main thread and returns its result; its exception is thrown here.</summary>
        public T Run<T>(Func<T> func)
        {
            if (Loop.IsMainThread)
                return func();
            if (stopped)
                throw new InvalidOperationException("the run has ended", Error);
            var result = new TaskCompletionSource<T>();
            Loop.Enqueue(() =>
            {
                try { result.SetResult(func()); }
                catch (Exception e) { result.SetException(e); }
            });
            if (Task.WaitAny(new Task[] { result.Task }, TimeSpan.FromSeconds(60)) < 0)
                throw new TimeoutException(stopped ? "the run has ended" : "the main thread is busy");
            return result.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Waits until condition, checked on the main thread, is true; throws after timeoutMs, or
        /// when the app has crashed.
        /// </summary>
        public void WaitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                if (Error != null)
                    throw new InvalidOperationException("the app crashed", Error);
                if (Run(condition))
                    return;
                if (DateTime.UtcNow > end)
                    throw new TimeoutException("condition not met; output:\n" + Output);
                Thread.Sleep(20);
            }
        }

        internal void Print(string line)
        {
            lock (gate)
            {
                output.AppendLine(line);
                echo?.WriteLine(line);
            }
        }

        void Crash(Exception e)
        {
            Error = e;
            Print("crash: " + e);
            Stop();
        }

        /// <summary>The input has ended: the app goes to sleep (Forms saves Properties), and the run ends.</summary>
        internal void EndOfInput()
        {
            Loop.Enqueue(() => App?.SendSleep());
            Stop();
        }

        /// <summary>Ends the run: the main thread runs what is queued, then stops.</summary>
        public void Stop()
        {
            lock (gate)
            {
                if (stopped)
                    return;
                stopped = true;
            }
            UnsubscribeDialogs();
            UnwatchPopups();
            Loop.Stop();
            ended.Set();
        }

        public void Dispose() => Stop();
    }
}
