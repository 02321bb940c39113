/*
 * Lets the user edit one company's server, database and login, then asks the agent to test those
 * values or to save them. The fields start from the company snapshot, except the password, which
 * always starts empty. Test and Save both go through RunAsync. RunAsync builds a
 * DatabaseConnectionSettings from the fields, locks the inputs through the _working flag and shows
 * the reply in the result label. It closes the dialog with OK only after a successful save. The
 * agent call is awaited on the UI thread, so each step after it first checks whether the dialog is
 * still alive.
 */
using TorleLix.Core;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TorleLix.Tray
{
    /// <summary>Edits one company's SQL Server connection; the agent tests and saves it.</summary>
    internal sealed class ConnectionDialog : Form
    {
        private readonly int _companyId;
        private readonly TextBox _server = Field();
        private readonly TextBox _database = Field();
        private readonly ComboBox _auth = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
        private readonly TextBox _username = Field();
        private readonly TextBox _password = Field();
        /// <summary>
        /// A zero maximum height with a 420-pixel width makes long replies wrap instead of widening
        /// the dialog.
        /// </summary>
        private readonly Label _result = new Label { AutoSize = true, MaximumSize = new Size(420, 0), Margin = new Padding(3, 9, 3, 3) };
        private readonly Button _test = new Button { Text = "آزمایش", AutoSize = true };
        private readonly Button _save = new Button { Text = "ذخیره", AutoSize = true };
        /// <summary>
        /// True while a test or a save is running; UpdateFields reads it to lock every input and
        /// both action buttons.
        /// </summary>
        private bool _working;

        public ConnectionDialog(CompanyStatusSnapshot company)
        {
            _companyId = company.companyId;
            CodeDialog.Prepare(this, "تنظیم اتصال — " + TrayIcons.CompanyName(company));

            _auth.Items.AddRange(new object[] { "ورود ویندوز", "ورود SQL Server" });
            _password.UseSystemPasswordChar = true;
            _server.Text = company.server ?? string.Empty;
            _database.Text = company.database ?? string.Empty;
            _username.Text = company.username ?? string.Empty;
            // The handler is hooked before SelectedIndex is set, so the first assignment already
            // runs UpdateFields and sets the login fields' state.
            _auth.SelectedIndexChanged += (s, e) => UpdateFields();
            // Only the SQL login mode selects the second item; any other stored value shows
            // Windows login.
            _auth.SelectedIndex = company.authMode == DatabaseAuthMode.SqlLogin ? 1 : 0;

            var close = new Button { Text = "بستن", AutoSize = true, DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 6, 0, 0) };
            buttons.Controls.AddRange(new Control[] { _test, _save, close });

            var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill };
            AddRow(layout, "سرور:", _server);
            AddRow(layout, "پایگاه داده:", _database);
            AddRow(layout, "نوع ورود:", _auth);
            AddRow(layout, "نام کاربری:", _username);
            AddRow(layout, "گذرواژه:", _password);
            layout.Controls.Add(_result);
            layout.SetColumnSpan(_result, 2);
            layout.Controls.Add(buttons);
            layout.SetColumnSpan(buttons, 2);
            Controls.Add(layout);

            // Only Close is set as the cancel button. There is no accept button, so Enter neither
            // tests nor saves.
            CancelButton = close;
            // Both handlers are async lambdas. RunAsync catches failures of the agent call itself,
            // so those do not reach the message loop.
            _test.Click += async (s, e) => await RunAsync(save: false);
            _save.Click += async (s, e) => await RunAsync(save: true);
            AppFont.Apply(this);
        }

        // Server names, logins and passwords are Latin text, so they are typed left to right.
        private static TextBox Field() => new TextBox { Width = 280, RightToLeft = RightToLeft.No };

        private static void AddRow(TableLayoutPanel layout, string caption, Control field)
        {
            layout.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Right | AnchorStyles.Left, Margin = new Padding(3, 6, 3, 3) });
            layout.Controls.Add(field);
        }

        /// <summary>
        /// Index 1 is the SQL Server login item, the second one added in the constructor.
        /// </summary>
        private bool SqlLogin => _auth.SelectedIndex == 1;

        private void UpdateFields()
        {
            _username.Enabled = SqlLogin && !_working;
            _password.Enabled = SqlLogin && !_working;
            _test.Enabled = !_working;
            _save.Enabled = !_working;
        }

        /// <summary>
        /// Username and password are sent only for SQL login; Windows login sends nulls for both.
        /// The password is not trimmed, so leading or trailing spaces stay part of it.
        /// </summary>
        private DatabaseConnectionSettings Candidate() => new DatabaseConnectionSettings
        {
            Server = _server.Text.Trim(),
            Database = _database.Text.Trim(),
            AuthMode = SqlLogin ? DatabaseAuthMode.SqlLogin : DatabaseAuthMode.WindowsIntegrated,
            Username = SqlLogin ? _username.Text.Trim() : null,
            Password = SqlLogin ? _password.Text : null,
        };

        private void ShowResult(bool? ok, string text)
        {
            _result.Text = StatusForm.Ltr(text);
            // A null result gives the normal text colour, which the progress message uses; true
            // gives green and false red.
            _result.ForeColor = ok == true ? Color.ForestGreen : ok == false ? Color.Firebrick : SystemColors.ControlText;
        }

        private async Task RunAsync(bool save)
        {
            // The values are taken before the fields are locked, so the agent gets what was on
            // screen when the button was pressed.
            var candidate = Candidate();
            _working = true;
            UpdateFields();
            ShowResult(null, save ? "در حال ذخیره…" : "در حال آزمایش اتصال…");
            try
            {
                var response = save
                    ? await AgentControlClient.SaveConnectionAsync(_companyId, candidate)
                    : await AgentControlClient.TestConnectionAsync(_companyId, candidate);
                // The dialog may have been closed and disposed while the agent was working.
                // Touching its controls then would throw, so the reply is dropped.
                if (IsDisposed)
                {
                    return;
                }
                var ok = response != null && response.ok;
                // The agent's own message wins when it has one. Otherwise one of three default
                // texts is shown: a successful save, a successful test, or a failure. A null
                // response counts as a failure.
                var text = !string.IsNullOrWhiteSpace(response?.message) ? response.message
                    : ok ? (save ? "اتصال ذخیره شد." : "اتصال برقرار است.")
                    : "اتصال برقرار نشد.";
                ShowResult(ok, text);
                // Only a successful save closes the dialog; setting DialogResult on a modal form
                // ends ShowDialog with OK. A successful test leaves the dialog open.
                if (ok && save)
                {
                    StatusForm.Inform(this, text);
                    DialogResult = DialogResult.OK;
                }
            }
            catch (Exception exception)
            {
                if (!IsDisposed)
                {
                    ShowResult(false, StatusForm.Unreachable(exception));
                }
            }
            finally
            {
                // The flag is cleared even on failure so the fields come back. The controls are
                // updated only while the form still exists.
                _working = false;
                if (!IsDisposed)
                {
                    UpdateFields();
                }
            }
        }
    }
}
