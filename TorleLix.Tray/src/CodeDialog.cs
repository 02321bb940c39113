/*
 * A small modal form that asks for the pairing code. Its static Prepare also gives
 * ConnectionDialog the same fixed, auto-sized, right-to-left frame. The caller shows the form with
 * ShowDialog and reads Code only after an OK result.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TorleLix.Tray
{
    /// <summary>Asks for the pairing code that the panel shows.</summary>
    internal sealed class CodeDialog : Form
    {
        /// <summary>
        /// The box stays left to right inside the right-to-left form, so text is typed in Latin
        /// order. The wider bottom margin spaces it from the buttons.
        /// </summary>
        private readonly TextBox _code = new TextBox { Width = 300, Margin = new Padding(3, 3, 3, 9), RightToLeft = RightToLeft.No };

        /// <summary>The look both dialogs share: a fixed, right-to-left box sized to its contents.</summary>
        internal static void Prepare(Form dialog, string title)
        {
            dialog.Text = title;
            dialog.RightToLeft = RightToLeft.Yes;
            dialog.RightToLeftLayout = true;
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.MaximizeBox = false;
            dialog.MinimizeBox = false;
            dialog.ShowInTaskbar = false;
            dialog.StartPosition = FormStartPosition.CenterParent;
            // With GrowAndShrink the dialog takes the size of its layout, and the fixed border
            // keeps the user from resizing it.
            dialog.AutoSize = true;
            dialog.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            dialog.Padding = new Padding(10);
        }

        public CodeDialog()
        {
            Prepare(this, "اتصال با کد");

            var ok = new Button { Text = "تأیید", DialogResult = DialogResult.OK, AutoSize = true };
            var cancel = new Button { Text = "انصراف", DialogResult = DialogResult.Cancel, AutoSize = true };
            var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);

            var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
            layout.Controls.Add(new Label { Text = "کد اتصالی را که پنل نشان می‌دهد وارد کنید:", AutoSize = true, Margin = new Padding(3, 3, 3, 6) });
            layout.Controls.Add(_code);
            layout.Controls.Add(buttons);
            Controls.Add(layout);

            // Enter presses OK and Escape presses Cancel. Each button's DialogResult closes the
            // form with that result.
            AcceptButton = ok;
            CancelButton = cancel;
            // Called last so that every label and button built above gets the shared font.
            AppFont.Apply(this);
        }

        /// <summary>The code, trimmed.</summary>
        public string Code => _code.Text.Trim();
    }
}
