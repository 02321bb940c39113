/*
 * Runs a single-instance tray icon that polls a background service and shows its state through the
 * icon, the tooltip and a status window. A named mutex picks the first process. Later launches set
 * a named auto-reset event, and the first process waits on it on the thread pool and posts
 * ShowStatus back to the UI context. A WinForms timer drives ReadStatusAsync, which maps each
 * result to a TrayState for ApplyState. ApplyState retunes the poll interval, runs a second timer
 * that animates the busy badge, and rewrites the tooltip only when it changes.
 */
using TorriTec.Observability;
using TorleLix.Core;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace TorleLix.Tray
{
    internal static class Program
    {
        /// <summary>
        /// The same name is created in Main and opened in RequestShowFromRunningInstance, so both
        /// must agree.
        /// </summary>
        private const string ShowRequestEventName = "TorleLix.Tray.ShowRequest";

        private const int IdlePollMs = 4000;

        private const int BusyPollMs = 1200;

        // These are kept alive for the whole process lifetime, so they
        // must be in the GC root set rather than local to Main.
        private static readonly System.Windows.Forms.Timer _statusTimer =
            new System.Windows.Forms.Timer();

        /// <summary>
        /// Each tick advances one busy frame; it runs only while the busy badge is shown.
        /// </summary>
        private static readonly System.Windows.Forms.Timer _animationTimer =
            new System.Windows.Forms.Timer { Interval = 90 };

        private static NotifyIcon _notifyIcon;
        private static StatusForm _statusForm;
        private static SynchronizationContext _ui;
        private static string _tooltip;
        private static int _frame;
        /// <summary>
        /// Guards against overlapping reads: a read may take longer than the 1200 ms busy interval,
        /// so a tick can arrive while the previous await is still pending.
        /// </summary>
        private static bool _reading;
        /// <summary>
        /// Starts as Unknown to match the initial icon, so a first Unknown result causes no redraw.
        /// </summary>
        private static TrayIcons.Badge _badge = TrayIcons.Badge.Unknown;

        [STAThread]
        private static void Main(string[] args)
        {
            // The using keeps the mutex owned until Application.Run returns; isFirstInstance is
            // false when another process already created it.
            using (var singleInstance = new Mutex(true, "TorleLix.Tray.SingleInstance", out var isFirstInstance))
            {
                if (!isFirstInstance)
                {
                    RequestShowFromRunningInstance();
                    return;
                }

                // Logging comes first so the ThreadException handler and the status reads have a
                // sink.
                InitializeLogging();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.ThreadException += (s, e) =>
                    TorriTecLog.Error(e.Exception, "Unhandled tray UI exception");

                AppFont.Initialize();

                _notifyIcon = new NotifyIcon
                {
                    Icon = TrayIcons.Get(TrayIcons.Badge.Unknown),
                    Text = Tooltip("در حال خواندن وضعیت سرویس"),
                    Visible = true,
                    ContextMenuStrip = BuildMenu(),
                };
                _notifyIcon.DoubleClick += (s, e) => ShowStatus();
                // Only the left button opens the window; the right button is left to the context
                // menu.
                _notifyIcon.MouseClick += (s, e) =>
                {
                    if (e.Button == MouseButtons.Left)
                    {
                        ShowStatus();
                    }
                };

                // The context the background watcher posts back onto.
                _ui = new WindowsFormsSynchronizationContext();
                // Installed before polling starts so awaited reads resume on this thread, keeping
                // _reading and icon updates single-threaded.
                SynchronizationContext.SetSynchronizationContext(_ui);

                StartStatusWatch();

                // Auto-reset, so each Set from a second launch releases exactly one callback.
                using (var showEvent = new EventWaitHandle(
                    false,
                    EventResetMode.AutoReset,
                    ShowRequestEventName))
                using (RegisteredWaitHandleWrapper.Register(
                    showEvent,
                    () => _ui.Post(_ => ShowStatus(), null)))
                {
                    if (!args.Any(arg => string.Equals(arg, "--minimized", StringComparison.OrdinalIgnoreCase)))
                    {
                        ShowStatus();
                    }

                    // Timers stop before the icon is disposed so no late tick touches it, and the
                    // log is flushed last.
                    Application.ApplicationExit += (s, e) =>
                    {
                        _statusTimer.Stop();
                        _animationTimer.Stop();
                        _notifyIcon.Visible = false;
                        _notifyIcon.Dispose();
                        TrayIcons.Dispose();
                        AppFont.Dispose();
                        TorriTecLog.CloseAndFlush();
                    };
                    // No main form is passed, so the loop runs until Application.Exit from the
                    // menu.
                    Application.Run();
                }
            }
        }

        /// <summary>
        /// Watches the service without ever blocking the user interface.
        /// </summary>
        /// <remarks>
        /// The status is polled on a timer; the icon changes only along
        /// with the observed state, and a busy face is animated.
        /// </remarks>
        private static void StartStatusWatch()
        {
            // The first read comes after 400 ms; every ApplyState call then replaces this
            // interval.
            _statusTimer.Interval = 400;
            _statusTimer.Tick += async (s, e) => await ReadStatusAsync();
            _statusTimer.Start();

            _animationTimer.Tick += (s, e) =>
            {
                // Wraps the frame index; if BusyFrames were 8, frame 7 becomes 0.
                _frame = (_frame + 1) % TrayIcons.BusyFrames;
                _notifyIcon.Icon = TrayIcons.Get(TrayIcons.Badge.Busy, _frame);
            };
        }

        private static async System.Threading.Tasks.Task ReadStatusAsync()
        {
            if (_reading)
            {
                return;
            }

            _reading = true;
            try
            {
                // Any failure here, including a timeout, falls through to the catch, so the tick
                // handler never sees an exception.
                var status = await AgentControlClient.GetStatusAsync(2_500);
                ApplyState(TrayIcons.Describe(status));
            }
            catch (Exception exception)
            {
                TorriTecLog.Warning(
                    "Tray could not read the service status: {Message}",
                    exception.Message);
                // Describe(null) supplies the state shown when the service cannot be read.
                ApplyState(TrayIcons.Describe(null));
            }
            finally
            {
                _reading = false;
            }
        }

        private static void ApplyState(TrayIcons.TrayState state)
        {
            // The interval is reset on every result, so polling speeds up while busy and slows
            // once idle.
            _statusTimer.Interval = state.Badge == TrayIcons.Badge.Busy
                ? BusyPollMs
                : IdlePollMs;

            // The icon changes only on a badge change, so repeated busy results do not restart the
            // animation.
            if (state.Badge != _badge)
            {
                _badge = state.Badge;
                if (state.Badge == TrayIcons.Badge.Busy)
                {
                    _frame = 0;
                    _notifyIcon.Icon = TrayIcons.Get(TrayIcons.Badge.Busy, 0);
                    _animationTimer.Start();
                }
                else
                {
                    _animationTimer.Stop();
                    _notifyIcon.Icon = TrayIcons.Get(state.Badge);
                }
            }

            var tooltip = Tooltip(state.Tooltip);
            // An ordinal comparison skips the shell update when the text is unchanged.
            if (!string.Equals(_tooltip, tooltip, StringComparison.Ordinal))
            {
                _tooltip = tooltip;
                _notifyIcon.Text = tooltip;
            }
        }

        // NotifyIcon.Text is a fixed 64-character field in the shell.
        private static string Tooltip(string state)
        {
            var text = "TorleLix — " + (state ?? string.Empty);
            // Caps the text at 63 characters: a 70-character string becomes its first 62
            // characters plus the ellipsis.
            return text.Length <= 63 ? text : text.Substring(0, 62) + "…";
        }

        /// <summary>
        /// Lets the registered wait be released by a using block in Main.
        /// </summary>
        private sealed class RegisteredWaitHandleWrapper : IDisposable
        {
            private readonly RegisteredWaitHandle _handle;

            private RegisteredWaitHandleWrapper(RegisteredWaitHandle handle)
            {
                _handle = handle;
            }

            public static RegisteredWaitHandleWrapper Register(WaitHandle waitHandle, Action callback)
            {
                return new RegisteredWaitHandleWrapper(
                    ThreadPool.RegisterWaitForSingleObject(
                        waitHandle,
                        (state, timedOut) =>
                        {
                            // The infinite timeout means the callback fires only on a signal.
                            if (!timedOut)
                            {
                                callback();
                            }
                        },
                        null,
                        Timeout.Infinite,
                        executeOnlyOnce: false));
            }

            public void Dispose()
            {
                // Stops further callbacks before the event handle itself is disposed.
                _handle?.Unregister(null);
            }
        }

        private static void RequestShowFromRunningInstance()
        {
            try
            {
                using (var showEvent = EventWaitHandle.OpenExisting(ShowRequestEventName))
                {
                    // Setting the event is the whole request; this process then exits without a
                    // window.
                    showEvent.Set();
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // Ignore if the startup event is missing for any reason.
            }
            catch (UnauthorizedAccessException)
            {
                // Another session can own the event. Ignore the secondary launch.
            }
        }

        private static ContextMenuStrip BuildMenu()
        {
            // The menu uses right-to-left layout to match its item text.
            var menu = new ContextMenuStrip
            {
                RightToLeft = RightToLeft.Yes,
            };
            menu.Items.Add("نمایش وضعیت", null, (s, e) => ShowStatus());
            menu.Items.Add("رفتن به صفحه همگام‌سازی", null, async (s, e) => await StatusForm.OpenPanelAsync());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("خروج", null, (s, e) => Application.Exit());
            AppFont.Apply(menu);

            return menu;
        }

        public static void ShowStatus()
        {
            // A closed form is disposed, so a fresh one is built on the next request.
            if (_statusForm == null || _statusForm.IsDisposed)
            {
                _statusForm = new StatusForm();
            }

            if (!_statusForm.Visible)
            {
                _statusForm.Show();
            }

            if (_statusForm.WindowState == FormWindowState.Minimized)
            {
                _statusForm.WindowState = FormWindowState.Normal;
            }

            _statusForm.BringToFront();
            _statusForm.Activate();
            // Toggling TopMost lifts the window above others without leaving it pinned on top.
            _statusForm.TopMost = true;
            _statusForm.TopMost = false;
        }

        private static void InitializeLogging()
        {
            var logDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TorleLix",
                "logs");

            var options = TorriTecLogOptions.FromEnvironment(
                applicationName: "TorleLix.Tray",
                applicationVersion: FileVersionInfo.GetVersionInfo(typeof(Program).Assembly.Location).ProductVersion,
                logDirectory: logDirectory,
                false);

            try
            {
                // Any failure while creating the directory or starting the log is swallowed, so
                // the icon still appears.
                Directory.CreateDirectory(options.LogDirectory);
                TorriTecLog.Initialize(options);
            }
            catch
            {
                // Logging must never stop the visible tray icon from starting.
            }
        }
    }
}
