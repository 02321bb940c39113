/*
 * Builds the status window and keeps it in step with the agent by polling the control client on a
 * UI timer every three seconds. Each reply goes through ApplyStatus, which updates the badge, the
 * detail labels, the company tiles and then the button states. A null status means the read
 * failed. User actions (pairing, unpairing, the update check, connection editing, opening a panel)
 * run through CallAsync. CallAsync locks the buttons through _working, shows failures in message
 * boxes and applies any status the agent sends back. _reading keeps polls from overlapping. The
 * static helpers for time text, message boxes and error text are also used by the dialogs.
 */
using TorriTec.Observability;
using TorleLix.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TorleLix.Tray
{
    /// <summary>
    /// The status window: the agent's and the server's state, one tile per company and the
    /// pairing and update actions. Every call to the agent is caught; the window never throws.
    /// </summary>
    internal sealed class StatusForm : Form
    {
        private const int RefreshMs = 3000;

        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so the handler can update controls
        /// directly.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = RefreshMs };
        private readonly PictureBox _badge = new PictureBox { Size = new Size(32, 32), Margin = new Padding(6) };
        private readonly Label _headline = new Label { AutoSize = true, Margin = new Padding(4, 12, 4, 4) };
        private readonly Label _paired = Value();
        private readonly Label _server = Value();
        private readonly Label _lastContact = Value();
        private readonly Label _lastError = Value();
        private readonly Label _activity = Value();
        private readonly Label _commands = Value();
        private readonly Label _update = Value();
        /// <summary>
        /// Stays a child of the company panel across rebuilds and is shown only when the list is
        /// empty.
        /// </summary>
        private readonly Label _noCompanies = new Label { AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(4, 8, 4, 8) };
        private readonly Panel _companies = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BorderStyle = BorderStyle.FixedSingle };
        private readonly Button _pairButton = ActionButton("اتصال با کد…");
        private readonly Button _unpairButton = ActionButton("قطع اتصال");
        private readonly Button _checkUpdateButton = ActionButton("بررسی به‌روزرسانی");
        /// <summary>
        /// Tiles keyed by company id for in-place updates. _tileOrder keeps the ids in display
        /// order so that ShowCompanies can tell when the list changed.
        /// </summary>
        private readonly Dictionary<int, CompanyTile> _tiles = new Dictionary<int, CompanyTile>();
        private readonly List<int> _tileOrder = new List<int>();

        /// <summary>
        /// The last status read; null while the agent cannot be read. The button states and the
        /// update check depend on it.
        /// </summary>
        private AgentStatusSnapshot _status;
        /// <summary>
        /// The badge currently drawn. It is null at start, so the first ApplyStatus always draws
        /// one.
        /// </summary>
        private TrayIcons.Badge? _shownBadge;
        /// <summary>
        /// True while a poll is running; a tick that fires meanwhile is skipped, not queued.
        /// </summary>
        private bool _reading;
        /// <summary>
        /// True while a user action runs; it disables the action buttons and every tile's buttons.
        /// </summary>
        private bool _working;

        public StatusForm()
        {
            Text = "TorleLix — وضعیت همگام‌سازی";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(640, 660);
            MinimumSize = new Size(540, 480);
            Icon = TrayIcons.Get(TrayIcons.Badge.Online);

            var header = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false };
            header.Controls.Add(_badge);
            header.Controls.Add(_headline);

            var details = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(4) };
            details.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            AddRow(details, "اتصال به پنل:", _paired);
            AddRow(details, "سرور TorriTec:", _server);
            AddRow(details, "آخرین ارتباط:", _lastContact);
            AddRow(details, "آخرین خطا:", _lastError);
            AddRow(details, "کار جاری:", _activity);
            AddRow(details, "فرمان‌ها:", _commands);
            AddRow(details, "نسخه:", _update);

            var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
            buttons.Controls.AddRange(new Control[] { _pairButton, _unpairButton, _checkUpdateButton });

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(8) };
            // Only the company row has a percent height, so it fills what the auto-sized rows
            // leave. The 100 has no effect on the auto-sized rows.
            foreach (var size in new[] { SizeType.AutoSize, SizeType.AutoSize, SizeType.AutoSize, SizeType.Percent, SizeType.AutoSize })
            {
                root.RowStyles.Add(new RowStyle(size, 100));
            }
            root.Controls.Add(header, 0, 0);
            root.Controls.Add(details, 0, 1);
            // Its bold font is in the app's family, so Apply below leaves it bold.
            root.Controls.Add(new Label { Text = "کسب‌وکارها", AutoSize = true, Font = AppFont.Bold, Margin = new Padding(4, 8, 4, 4) }, 0, 2);
            root.Controls.Add(_companies, 0, 3);
            root.Controls.Add(buttons, 0, 4);
            Controls.Add(root);

            AppFont.Apply(this);
            _headline.Font = AppFont.Bold;

            _pairButton.Click += async (s, e) => await PairAsync();
            _unpairButton.Click += async (s, e) => await UnpairAsync();
            _checkUpdateButton.Click += async (s, e) => await CheckUpdateAsync();
            _timer.Tick += async (s, e) => await RefreshStatusAsync();
            // A placeholder state shows until the first read. That read starts at once instead of
            // after a full interval, and ticks that fire during it are skipped by the _reading
            // guard.
            Load += async (s, e) =>
            {
                ApplyStatus(null, new TrayIcons.TrayState(TrayIcons.Badge.Unknown, "در حال خواندن وضعیت سرویس…"));
                _timer.Start();
                await RefreshStatusAsync();
            };
        }

        /// <summary>Opens the panel of the first company; called from the tray menu.</summary>
        public static async Task OpenPanelAsync()
        {
            try
            {
                // Reads a fresh status itself, so this works whether or not a status window is
                // open.
                var status = await AgentControlClient.GetStatusAsync(5000);
                // Only the first company in the agent's list is opened. A null status or an empty
                // list counts as having no company.
                var company = status?.companies?.FirstOrDefault();
                if (company == null)
                {
                    // A paired agent with no companies gets one message. An unpaired agent, or a
                    // null status, gets the hint to pair with a code.
                    ShowError(null, status != null && status.paired
                        ? "هنوز کسب‌وکاری به این رایانه وصل نشده است."
                        : "این رایانه هنوز به پنل متصل نشده است. از پنجره وضعیت «اتصال با کد…» را بزنید.");
                    return;
                }
                // A second call asks the agent for that company's panel link; OpenUrl handles a
                // reply that has no link.
                OpenUrl(null, await AgentControlClient.GetPanelUrlAsync(company.companyId));
            }
            catch (Exception exception)
            {
                TorriTecLog.Warning("Tray could not open the panel: {Message}", exception.Message);
                ShowError(null, Unreachable(exception));
            }
        }

        internal static string FormatTime(DateTime? utc)
        {
            // Values before the year 2000, which include an unset DateTime in year 1, show a dash.
            if (utc == null || utc.Value.Year < 2000)
            {
                return "—";
            }
            // Unspecified and Utc values are treated as UTC and converted to local time; only a
            // Local value is used as it is. The date is then written in the Persian calendar as
            // year/month/day with Latin digits and two-digit month and day, followed by the
            // 24-hour time.
            var value = utc.Value.Kind == DateTimeKind.Local ? utc.Value : DateTime.SpecifyKind(utc.Value, DateTimeKind.Utc).ToLocalTime();
            var calendar = new PersianCalendar();
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0}/{1:00}/{2:00} {3:HH:mm:ss}",
                calendar.GetYear(value),
                calendar.GetMonth(value),
                calendar.GetDayOfMonth(value),
                value);
        }

        // A trailing left-to-right mark keeps the end punctuation of an English message in place
        // inside right-to-left text.
        internal static string Ltr(string message) => (message ?? string.Empty).Trim() + "\u200E";

        /// <summary>
        /// Puts the fixed agent-down text and the exception message on two lines.
        /// </summary>
        internal static string Unreachable(Exception exception) =>
            TrayIcons.AgentDownText + ".\n" + exception.Message;

        internal static void ShowError(IWin32Window owner, string text) =>
            Say(owner, text, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);

        internal static void Inform(IWin32Window owner, string text) =>
            Say(owner, text, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);

        /// <summary>
        /// The default button is the second one (No), so pressing Enter answers no.
        /// </summary>
        internal static bool Confirm(IWin32Window owner, string text) =>
            Say(owner, text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _timer.Stop();
            _timer.Dispose();
            _badge.Image?.Dispose();
            base.OnFormClosed(e);
        }

        private static DialogResult Say(IWin32Window owner, string text, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            // Right-to-left reading and right alignment suit the Persian text; Ltr keeps trailing
            // English punctuation in place.
            const MessageBoxOptions rtl = MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign;
            // A disposed or hidden control is not used as owner; the box is then shown without
            // one.
            if (owner is Control control && (control.IsDisposed || !control.Visible))
            {
                owner = null;
            }
            return owner == null
                ? MessageBox.Show(Ltr(text), "TorleLix", buttons, icon, defaultButton, rtl)
                : MessageBox.Show(owner, Ltr(text), "TorleLix", buttons, icon, defaultButton, rtl);
        }

        private static void OpenUrl(IWin32Window owner, AgentControlResponse response)
        {
            // A failed reply, or one without a link, shows the agent's message or a default text,
            // and no browser is started.
            if (response == null || !response.ok || string.IsNullOrWhiteSpace(response.url))
            {
                ShowError(owner, response?.message ?? "پیوند پنل دریافت نشد.");
                return;
            }

            try
            {
                // UseShellExecute opens the link with the system's default handler. The returned
                // process, which may be null, is disposed at once because nothing tracks it.
                Process.Start(new ProcessStartInfo(response.url.Trim()) { UseShellExecute = true })?.Dispose();
            }
            catch (Exception exception)
            {
                TorriTecLog.Warning("Tray could not start the browser: {Message}", exception.Message);
                ShowError(owner, "مرورگر باز نشد.\n" + exception.Message);
            }
        }

        private static Label Value() =>
            new Label { AutoSize = true, MaximumSize = new Size(440, 0), Margin = new Padding(3, 3, 3, 3) };

        private static Button ActionButton(string text) =>
            new Button { Text = text, AutoSize = true, Padding = new Padding(6, 2, 6, 2) };

        private static void AddRow(TableLayoutPanel table, string caption, Label value)
        {
            table.Controls.Add(new Label { Text = caption, AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(3) });
            table.Controls.Add(value);
        }

        private async Task RefreshStatusAsync()
        {
            // Skips the poll if one is already running or the window is gone. The flag is reset in
            // finally even if ApplyStatus throws.
            if (_reading || IsDisposed)
            {
                return;
            }

            _reading = true;
            try
            {
                AgentStatusSnapshot status = null;
                try
                {
                    // On failure status stays null, and ApplyStatus then blanks the details and
                    // shows the waiting text in the company area.
                    status = await AgentControlClient.GetStatusAsync(2500);
                }
                catch (Exception exception)
                {
                    // Logged once when the agent goes away, not on every tick.
                    if (_status != null)
                    {
                        TorriTecLog.Warning("Status window lost the service: {Message}", exception.Message);
                    }
                }

                // Checked again after the await because the window may have closed during the
                // read.
                if (!IsDisposed)
                {
                    ApplyStatus(status);
                }
            }
            finally
            {
                _reading = false;
            }
        }

        private void ApplyStatus(AgentStatusSnapshot status, TrayIcons.TrayState state = null)
        {
            _status = status;
            // Describe derives the badge and headline from the status. A caller can pass a ready
            // state instead, as the load handler does.
            state = state ?? TrayIcons.Describe(status);
            // The image is redrawn only when the badge changes. The old image is disposed after
            // the new one is set, so the picture box never holds a disposed image.
            if (state.Badge != _shownBadge)
            {
                _shownBadge = state.Badge;
                var old = _badge.Image;
                _badge.Image = TrayIcons.Render(state.Badge, 0, 32);
                old?.Dispose();
            }
            _headline.Text = state.Tooltip;
            // Offline shows in red, Warning in dark yellow, and everything else in the normal text
            // colour.
            _headline.ForeColor = state.Badge == TrayIcons.Badge.Offline ? Color.Firebrick
                : state.Badge == TrayIcons.Badge.Warning ? Color.DarkGoldenrod
                : SystemColors.ControlText;

            if (status == null)
            {
                // Without a status every detail shows a dash, and the company area shows only the
                // waiting text.
                foreach (var label in new[] { _paired, _server, _lastContact, _lastError, _activity, _commands, _update })
                {
                    label.Text = "—";
                }
                ShowCompanies(null, "اطلاعات کسب‌وکارها پس از برقراری ارتباط با سرویس نمایش داده می‌شود.");
            }
            else
            {
                // Revoked access is reported only for a paired agent; an unpaired one shows as not
                // connected whatever the flag says.
                _paired.Text = !status.paired ? "متصل نیست"
                    : status.accessRevoked ? "دسترسی این رایانه از پنل لغو شده است"
                    : "متصل است";
                _server.Text = status.serverReachable ? "در دسترس است" : "در دسترس نیست";
                _lastContact.Text = FormatTime(status.lastServerContactUtc);
                _lastError.Text = string.IsNullOrWhiteSpace(status.lastServerError) ? "—" : Ltr(status.lastServerError);
                _activity.Text = string.IsNullOrWhiteSpace(status.currentActivity) ? "بیکار" : status.currentActivity.Trim();
                _commands.Text = status.commandsExecuted + " اجرا شده، " + status.commandsFailed + " ناموفق";
                // The ready-to-install part is added only when an available version is named.
                _update.Text = "نسخه فعلی " + (status.serviceVersion ?? "—") +
                    (string.IsNullOrWhiteSpace(status.updateAvailableVersion) ? string.Empty : "؛ نسخه " + status.updateAvailableVersion + " آماده نصب است");
                ShowCompanies(status.companies, status.paired
                    ? "کسب‌وکاری به این رایانه وصل نشده است."
                    : "این رایانه هنوز به پنل متصل نشده است. «اتصال با کد…» را بزنید و کدی را که پنل نشان می‌دهد وارد کنید.");
            }
            UpdateButtons();
        }

        // Tiles are rebuilt only when the list of companies changes, so a refresh keeps focus and scroll.
        private void ShowCompanies(IList<CompanyStatusSnapshot> companies, string emptyText)
        {
            // Null lists and null entries are removed first, so the rest of the method sees only
            // real companies.
            companies = (companies ?? new List<CompanyStatusSnapshot>()).Where(c => c != null).ToList();
            var ids = companies.Select(c => c.companyId).ToList();
            // Tiles are rebuilt when the ids or their order differ, or on the first call while the
            // panel is still empty. For example, ids 1,2 followed by 2,1 rebuild, while 1,2
            // followed by 1,2 only refresh the existing tiles.
            if (!ids.SequenceEqual(_tileOrder) || _companies.Controls.Count == 0)
            {
                _companies.SuspendLayout();
                // Tile boxes are disposed, but the shared empty-state label is kept and added back
                // after the tiles.
                foreach (var control in _companies.Controls.Cast<Control>().Where(c => c != _noCompanies).ToList())
                {
                    control.Dispose();
                }
                _companies.Controls.Clear();
                _tiles.Clear();
                _tileOrder.Clear();
                _tileOrder.AddRange(ids);
                // Dock=Top stacks the last added control at the top, so the tiles go in reverse.
                for (var i = companies.Count - 1; i >= 0; i--)
                {
                    var tile = new CompanyTile(this, companies[i].companyId);
                    _tiles[companies[i].companyId] = tile;
                    _companies.Controls.Add(tile.Box);
                }
                // Added last, so with Dock=Top it sits above every tile.
                _companies.Controls.Add(_noCompanies);
                _companies.ResumeLayout();
            }

            _noCompanies.Text = emptyText;
            // Shown only when no company is left after the filter above.
            _noCompanies.Visible = companies.Count == 0;
            foreach (var company in companies)
            {
                // Every id has a tile here, because the dictionary was built from this same id
                // list.
                _tiles[company.companyId].Show(company);
            }
        }

        private void UpdateButtons()
        {
            // Pairing needs only a status; unpairing and the update check also need the agent to
            // be paired. All of them are off while an action runs.
            var reachable = _status != null;
            var paired = reachable && _status.paired;
            _pairButton.Enabled = reachable && !_working;
            _unpairButton.Enabled = paired && !_working;
            _checkUpdateButton.Enabled = paired && !_working;
            foreach (var tile in _tiles.Values)
            {
                tile.Enable(!_working);
            }
        }

        /// <summary>Runs one agent action with the buttons disabled; a failure is shown, never thrown.</summary>
        private async Task<AgentControlResponse> CallAsync(Func<Task<AgentControlResponse>> call)
        {
            // The flag is set before the await so that a second click cannot start another action
            // in the meantime.
            _working = true;
            UpdateButtons();
            UseWaitCursor = true;
            try
            {
                var response = await call();
                if (IsDisposed)
                {
                    return null;
                }
                // A status in the reply is applied even when the reply is a failure, so the window
                // updates without waiting for the next poll.
                if (response?.status != null)
                {
                    ApplyStatus(response.status);
                }
                // For a null reply or ok=false, the agent's message or a default text is shown and
                // null is returned. Callers treat null as "stop here", because the error has
                // already been shown.
                if (response == null || !response.ok)
                {
                    ShowError(this, response?.message ?? "سرویس پاسخ روشنی نداد.");
                    return null;
                }
                return response;
            }
            catch (Exception exception)
            {
                TorriTecLog.Warning("Tray action failed: {Message}", exception.Message);
                ShowError(this, Unreachable(exception));
                return null;
            }
            finally
            {
                // The flag is cleared even when the window has closed; the cursor and the buttons
                // are touched only on a live form.
                _working = false;
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                    UpdateButtons();
                }
            }
        }

        private async Task PairAsync()
        {
            string code;
            // The dialog is disposed before the agent call, and only an OK result goes on. The
            // code passed along may be empty.
            using (var dialog = new CodeDialog())
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                code = dialog.Code;
            }

            var response = await CallAsync(() => AgentControlClient.PairAsync(code));
            if (response != null)
            {
                Inform(this, string.IsNullOrWhiteSpace(response.message) ? "اتصال برقرار شد." : response.message);
                // A fresh read follows so the window shows the new pairing state even when the
                // reply carried no status.
                await RefreshStatusAsync();
            }
        }

        private async Task UnpairAsync()
        {
            if (!Confirm(this, "اتصال این رایانه به پنل قطع شود؟\nتا اتصال دوباره با کد، هیچ فرمانی از پنل اجرا نمی‌شود."))
            {
                return;
            }

            var response = await CallAsync(AgentControlClient.UnpairAsync);
            if (response != null)
            {
                Inform(this, string.IsNullOrWhiteSpace(response.message) ? "اتصال قطع شد." : response.message);
                await RefreshStatusAsync();
            }
        }

        private async Task CheckUpdateAsync()
        {
            // After the profile refresh, _status is brought up to date, either from the reply
            // through CallAsync or by the separate read below, before it is checked for an
            // available version.
            var response = await CallAsync(AgentControlClient.RefreshProfileAsync);
            if (response == null)
            {
                return;
            }
            if (response.status == null)
            {
                await RefreshStatusAsync();
            }
            // The window may have closed during the awaits above.
            if (IsDisposed)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(_status?.updateAvailableVersion))
            {
                Inform(this, "نسخه تازه‌ای در دسترس نیست.");
                return;
            }
            await InstallUpdateAsync();
        }

        private async Task InstallUpdateAsync()
        {
            // Taken from _status, which CheckUpdateAsync has just refreshed.
            var version = _status?.updateAvailableVersion;
            if (!Confirm(this, "نسخه " + version + " آماده نصب است. اکنون نصب شود؟\nسرویس در حین نصب چند لحظه در دسترس نخواهد بود."))
            {
                return;
            }

            var response = await CallAsync(AgentControlClient.InstallUpdateAsync);
            if (response != null)
            {
                Inform(this, "نصب به‌روزرسانی آغاز شد.");
            }
        }

        private async Task EditConnectionAsync(int companyId)
        {
            // Works from the latest status. If the company has left the list in the meantime,
            // nothing opens.
            var company = _status?.companies?.FirstOrDefault(c => c?.companyId == companyId);
            if (company == null)
            {
                return;
            }

            using (var dialog = new ConnectionDialog(company))
            {
                // The dialog talks to the agent itself, so its result is not needed here; the read
                // afterwards picks up any saved change.
                dialog.ShowDialog(this);
            }
            if (!IsDisposed)
            {
                await RefreshStatusAsync();
            }
        }

        private async Task OpenCompanyPanelAsync(int companyId)
        {
            // Runs through CallAsync so the buttons lock and failures are shown; OpenUrl then
            // starts the browser.
            var response = await CallAsync(() => AgentControlClient.GetPanelUrlAsync(companyId));
            if (response != null)
            {
                OpenUrl(this, response);
            }
        }

        /// <summary>
        /// One group box per company, holding its own labels and buttons. Show refills it on every
        /// poll without rebuilding it.
        /// </summary>
        private sealed class CompanyTile
        {
            private readonly Label _info = new Label { AutoSize = true, Margin = new Padding(3) };
            private readonly Label _check = new Label { AutoSize = true, MaximumSize = new Size(520, 0), Margin = new Padding(3) };
            private readonly Button _connection = ActionButton("تنظیم اتصال…");
            private readonly Button _panel = ActionButton("ورود به پنل");

            public CompanyTile(StatusForm owner, int companyId)
            {
                // The box caption is bold. The inner layout sets the regular font so its labels
                // and buttons are not bold.
                Box = new GroupBox { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(8, 4, 8, 6), Font = AppFont.Bold };
                var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
                buttons.Controls.Add(_connection);
                buttons.Controls.Add(_panel);
                var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Font = AppFont.Regular };
                layout.Controls.Add(_info);
                layout.Controls.Add(_check);
                layout.Controls.Add(buttons);
                Box.Controls.Add(layout);
                // The handlers capture the owner and the id, not a snapshot, so a click always
                // acts on the latest status.
                _connection.Click += async (s, e) => await owner.EditConnectionAsync(companyId);
                _panel.Click += async (s, e) => await owner.OpenCompanyPanelAsync(companyId);
            }

            public GroupBox Box { get; }

            public void Show(CompanyStatusSnapshot company)
            {
                Box.Text = TrayIcons.CompanyName(company);
                // Server and database are shown only for a configured company.
                var database = company.isConfigured
                    ? (company.server ?? "—") + " / " + (company.database ?? "—")
                    : "تنظیم نشده";
                _info.Text = "کد اقتصادی: " + (string.IsNullOrWhiteSpace(company.economicCode) ? "—" : company.economicCode) +
                    "\nپایگاه داده: " + database;
                // The check time appears only when a check has run. The agent's message, if there
                // is one, comes last in left-to-right form.
                var message = string.IsNullOrWhiteSpace(company.connectionMessage) ? string.Empty : " — " + Ltr(company.connectionMessage);
                var checkedAt = " (" + FormatTime(company.connectionCheckedAtUtc) + ")";
                _check.Text = company.connectionOk == null ? "آخرین بررسی اتصال: هنوز بررسی نشده" + message
                    : company.connectionOk == true ? "آخرین بررسی اتصال: برقرار" + checkedAt + message
                    : "آخرین بررسی اتصال: برقرار نیست" + checkedAt + message;
                // A failed check shows in red, a passed one in green, and an unchecked one in
                // grey.
                _check.ForeColor = company.connectionOk == false ? Color.Firebrick
                    : company.connectionOk == true ? Color.ForestGreen
                    : SystemColors.GrayText;
            }

            public void Enable(bool enabled)
            {
                _connection.Enabled = enabled;
                _panel.Enabled = enabled;
            }
        }
    }
}
