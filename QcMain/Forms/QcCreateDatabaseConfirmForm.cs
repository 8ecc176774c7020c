/*
 * Asks the user to confirm that a new database should be built when the saved installation details
 * no longer match. Creation is enabled only after three checks all pass: the database name typed
 * exactly, a fixed phrase typed (after normalization), and a checkbox ticked. Every edit to any of
 * the three inputs reruns UpdateButton, and the dialog returns OK only from the create button.
 * Enter and Esc both map to cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Theme;

namespace QcMain.Forms
{
    /// <summary>
    /// گفتگوی ایمنی ساخت مجدد پایگاه داده هنگام ناسازگاری مشخصات نصب.
    /// </summary>
    public class QcCreateDatabaseConfirmForm : Form
    {
        /// <summary>
        /// The phrase the user must type. It is compared through Normalize, so variants of some
        /// letters and spacing still match.
        /// </summary>
        public const string Phrase = "پایگاه داده جدید ساخته شود";

        /// <summary>
        /// The expected name. UpdateButton compares it ordinally against the trimmed name box.
        /// </summary>
        private readonly string _database;
        private TextBox _txtName;
        private TextBox _txtPhrase;
        private CheckBox _chkChecked;
        private FigmaRoundedButton _btnCreate;

        public QcCreateDatabaseConfirmForm(string server, string database, string lastInstallInfo)
        {
            _database = database;
            Text = "ساخت مجدد پایگاه داده";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = true;
            ClientSize = new Size(560, 560);
            Font = FigmaWindowsTheme.Font(9.5f);
            BackColor = FigmaWindowsTheme.Paper;

            BuildUi(server, lastInstallInfo);
        }

        private void BuildUi(string server, string lastInstallInfo)
        {
            FigmaModalHeader header = new FigmaModalHeader(
                "ساخت مجدد پایگاه داده",
                "این برنامه قبلاً روی همین سیستم به یک پایگاه داده متصل بوده است.",
                "DB");

            Panel body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 12, 24, 8), RightToLeft = RightToLeft.Yes };

            // The info block shows the server and the database. A third line with the last
            // recorded build is added only when lastInstallInfo is neither null nor empty.
            Label info = Text_("سرور: " + server + Environment.NewLine +
                               "پایگاه داده: " + _database +
                               (string.IsNullOrEmpty(lastInstallInfo) ? "" : Environment.NewLine + "آخرین ساخت ثبت‌شده: " + lastInstallInfo),
                              66, FigmaWindowsTheme.TextPrimary, true);

            Label warn = Text_("نبودن پایگاه داده ممکن است موقتی باشد: خاموش بودن یا تغییر نام سرور، قطعی شبکه، تغییر تنظیمات SQL یا جابه‌جایی فایل‌ها. با ساخت پایگاه داده جدید، اطلاعات قبلی در این برنامه دیده نمی‌شود و ثبت‌های بعدی در پایگاه داده جدید انجام می‌شود. فقط پس از بررسی دقیق سرور و هماهنگی با پشتیبانی ادامه دهید.",
                               110, FigmaWindowsTheme.Error, false);

            Label lblName = Text_("۱. برای تأیید، نام پایگاه داده را دقیقاً تایپ کنید:", 28, FigmaWindowsTheme.TextSecondary, false);
            // The name box is left to right because the database name is matched character for
            // character.
            _txtName = new TextBox { Dock = DockStyle.Top, RightToLeft = RightToLeft.No, Font = FigmaWindowsTheme.Font(10f) };

            Label lblPhrase = Text_("۲. عبارت «" + Phrase + "» را تایپ کنید:", 36, FigmaWindowsTheme.TextSecondary, false);
            _txtPhrase = new TextBox { Dock = DockStyle.Top, RightToLeft = RightToLeft.Yes, Font = FigmaWindowsTheme.Font(10f) };

            _chkChecked = new CheckBox
            {
                Dock = DockStyle.Top,
                Height = 48,
                Text = "۳. سرور و شبکه را بررسی کرده‌ام و مطمئنم پایگاه داده قبلی موقتاً از دسترس خارج نشده است.",
                RightToLeft = RightToLeft.Yes
            };

            // All three inputs share one handler, so the create button always reflects the current
            // state of all of them.
            _txtName.TextChanged += delegate { UpdateButton(); };
            _txtPhrase.TextChanged += delegate { UpdateButton(); };
            _chkChecked.CheckedChanged += delegate { UpdateButton(); };

            // Top-docked controls added later claim their place first, so info ends up at the top
            // and the checkbox at the bottom.
            body.Controls.Add(_chkChecked);
            body.Controls.Add(_txtPhrase);
            body.Controls.Add(lblPhrase);
            body.Controls.Add(_txtName);
            body.Controls.Add(lblName);
            body.Controls.Add(warn);
            body.Controls.Add(info);

            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 72, Padding = new Padding(24, 16, 24, 16) };
            footer.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(p, 0, 0, footer.Width, 0);
            };
            FigmaRoundedButton btnCancel = new FigmaRoundedButton { Text = "انصراف", Width = 120, Height = 42, Dock = DockStyle.Left };
            FigmaWindowsTheme.ApplyGhostButton(btnCancel);
            btnCancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };

            _btnCreate = new FigmaRoundedButton { Text = "ساخت پایگاه داده", Width = 160, Height = 42, Dock = DockStyle.Right };
            FigmaWindowsTheme.ApplyDangerButton(_btnCreate);
            _btnCreate.Click += delegate { DialogResult = DialogResult.OK; Close(); };

            footer.Controls.Add(btnCancel);
            footer.Controls.Add(_btnCreate);

            // Body is added before the footer and header, so it docks last and fills the space
            // between them.
            Controls.Add(body);
            Controls.Add(footer);
            Controls.Add(header);

            AcceptButton = btnCancel; // جلوگیری از کلید Enter روی ساخت
            // Esc also maps to cancel, so neither keyboard shortcut can trigger creation.
            CancelButton = btnCancel;
            // Sets the initial state, which leaves create disabled unless all three checks already
            // hold.
            UpdateButton();
        }

        /// <summary>
        /// Builds a top-docked right-to-left label of the given height, in bold or regular theme
        /// font.
        /// </summary>
        private static Label Text_(string text, int height, Color color, bool bold)
        {
            Label l = new Label { Dock = DockStyle.Top, Height = height, Text = text };
            l.Font = FigmaWindowsTheme.Font(9.5f, bold ? FontStyle.Bold : FontStyle.Regular);
            l.ForeColor = color;
            l.RightToLeft = RightToLeft.Yes;
            FigmaWindowsTheme.ApplyRtlLabel(l);
            return l;
        }

        private void UpdateButton()
        {
            // The name match is ordinal and only trimmed, so case and inner spacing must be exact.
            // A null database name can never match, which keeps the button disabled.
            _btnCreate.Enabled = string.Equals(_txtName.Text.Trim(), _database, StringComparison.Ordinal) &&
                                 Normalize(_txtPhrase.Text) == Normalize(Phrase) &&
                                 _chkChecked.Checked;
        }

        /// <summary>
        /// Maps Arabic Yeh and Kaf to their Persian forms, turns zero-width non-joiners into
        /// spaces, and collapses runs of spaces. For example, "پايگاه  داده" with an Arabic Yeh and
        /// two spaces becomes "پایگاه داده". Null becomes an empty string.
        /// </summary>
        private static string Normalize(string s)
        {
            s = (s ?? "").Replace('ي', 'ی').Replace('ك', 'ک').Replace('\u200C', ' ');
            return string.Join(" ", s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
