using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FenreNix.Host
{
    /// <summary>
    /// The phone's UI thread: one thread that runs posted work in order, with its own
    /// SynchronizationContext, so awaits on it come back to it as on a phone.
    /// </summary>
    public sealed class UiThread : SynchronizationContext, IDisposable
    {
        readonly Queue<Action> _queue = new Queue<Action>();
        readonly Thread _thread;
        bool _running;
        bool _stopped;
        long _posted;

        /// <summary>Runs on the UI thread after each piece of work (the renderer's turn).</summary>
        public Action AfterWork;

        /// <summary>Receives what escapes a piece of work (on a phone: a crash).</summary>
        public Action<Exception> Unhandled;

        public UiThread()
        {
            _thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
            _thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == _thread;

        /// <summary>No work queued or running, and the count of work posted so far.</summary>
        public bool IsIdle(out long posted)
        {
            lock (_queue)
            {
                posted = _posted;
                return _queue.Count == 0 && !_running;
            }
        }

        public override void Post(SendOrPostCallback d, object state) => Enqueue(() => d(state));

        public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));

        public override SynchronizationContext CreateCopy() => this;

        public void Enqueue(Action action)
        {
            lock (_queue)
            {
                if (_stopped)
                    return;
                _queue.Enqueue(action);
                _posted++;
                Monitor.Pulse(_queue);
            }
        }

        /// <summary>Runs the action on the UI thread and waits for it; its exception is rethrown.</summary>
        public void Invoke(Action action)
        {
            if (IsCurrent)
            {
                action();
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Enqueue(() =>
                {
                    try { action(); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null)
                throw new TargetInvocationException(error.Message, error);
        }

        void Loop()
        {
            SetSynchronizationContext(this);
            while (true)
            {
                Action action;
                lock (_queue)
                {
                    while (_queue.Count == 0 && !_stopped)
                        Monitor.Wait(_queue);
                    if (_stopped)
                        return;
                    action = _queue.Dequeue();
                    _running = true;
                }
                try
                {
                    action();
                    AfterWork?.Invoke();
                }
                catch (Exception e)
                {
                    Unhandled?.Invoke(e);
                }
                lock (_queue)
                    _running = false;
            }
        }

        public void Dispose()
        {
            lock (_queue)
            {
                _stopped = true;
                Monitor.Pulse(_queue);
            }
        }
    }

    /// <summary>What Forms.Init sets up on a phone: the platform services Xamarin.Forms asks for.</summary>
    public sealed class PlatformServices : IPlatformServices
    {
        readonly UiThread _ui;

        public PlatformServices(UiThread ui)
        {
            _ui = ui;
        }

        public bool IsInvokeRequired => !_ui.IsCurrent;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => _ui.Enqueue(action);

        public Ticker CreateTicker() => new UiTicker(_ui);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(input))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>Android's named text sizes, in scaled pixels.</summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Title: return 24;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            using (var client = new System.Net.Http.HttpClient())
                return new MemoryStream(await client.GetByteArrayAsync(uri));
        }

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("No isolated storage on this host.");

        public void OpenUriAction(Uri uri) => Xamarin.Essentials.Browser.OpenAsync(uri.ToString());

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => _ui.Enqueue(() =>
            {
                if (!callback())
                    timer.Dispose();
            }), null, interval, interval);
        }

        public void QuitApplication() { }

        /// <summary>No native views here: every view measures as one line of text.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
            => new SizeRequest(new Size(Math.Min(widthConstraint, 360), 40));
    }

    /// <summary>Animation frames, sent on the UI thread about 60 times a second.</summary>
    sealed class UiTicker : Ticker
    {
        readonly UiThread _ui;
        Timer _timer;

        public UiTicker(UiThread ui)
        {
            _ui = ui;
        }

        protected override void EnableTimer()
        {
            _timer = new Timer(_ => _ui.Enqueue(() => SendSignals()), null, 16, 16);
        }

        protected override void DisableTimer()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>The screen of a small Android phone.</summary>
    sealed class PhoneInfo : Xamarin.Forms.Internals.DeviceInfo
    {
        public override Size PixelScreenSize => new Size(720, 1280);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 2;
    }

    /// <summary>The platform's own resources (none are used by the app).</summary>
    public sealed class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
