/*
 * Shows a modal dialog where the user picks how this computer reaches the database (a local
 * server, a network server or an attached MDF file) and whether to use Windows or SQL login. It
 * then builds, stores and tests a connection string. The constructor stacks controls top to bottom
 * using a shared y cursor. LoadExisting then fills them from any stored string. Radio events make
 * ApplyRoleDefaults rewrite the server and database fields when the role changes, and make
 * ApplyAuthUi enable the login fields. On OK, BtnOk_Click validates through BuildConnectionString,
 * saves through QcConnectionStore, initialises DLSQLC and tests it, offering database creation if
 * the test fails; DialogResult becomes OK only after a passing test.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Services;
using QcMain.Theme;
using System.Data.SqlClient;
using DLSQLC;
using System.Text.RegularExpressions;

namespace QcMain
{
    public class FormConnection : Form
    {
        private readonly RadioButton _rbtnServer;
        private readonly RadioButton _rbtnClient;
        private readonly RadioButton _rbtnFile;
        private readonly RadioButton _rbtnWindows;
        private readonly RadioButton _rbtnSql;
        private readonly TextBox _txtServer;
        private readonly TextBox _txtDatabase;
        private readonly TextBox _txtUser;
        private readonly TextBox _txtPass;
        private readonly TextBox _txtPassConfirm;
        private readonly Label _lblUser;
        private readonly Label _lblPass;
        private readonly Label _lblPassConfirm;
        /// <summary>
        /// Its text is replaced by ApplyAuthUi for each combination of role and login choice.
        /// </summary>
        private readonly Label _lblHint;
        /// <summary>
        /// Holds the two login radios; ApplyRoleDefaults disables the whole panel in file mode, so
        /// Windows login cannot be changed there.
        /// </summary>
        private readonly Panel _pnlAuth;

        public FormConnection()
        {
            Text = "اتصال به پایگاه داده";
            RightToLeft = RightToLeft.Yes;
            // Text runs right to left but the layout is not mirrored, so the explicit Left = 0
            // positions below stay at the left edge.
            RightToLeftLayout = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(560, 560);
            MaximizeBox = false;
            MinimizeBox = false;
            Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Regular);
            BackColor = FigmaWindowsTheme.Paper;
            ShowInTaskbar = true;

            var header = new FigmaModalHeader("اتصال به پایگاه داده", "سرور محلی، کلاینت شبکه، یا فایل MDF — مانند تنظیمات نصب", "SQL");

            var body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(24, 12, 24, 8), RightToLeft = RightToLeft.Yes };
            // Vertical cursor shared by MakeLabel and MakeField, each moving it past the control
            // it creates; after adding a whole panel the constructor advances it by hand.
            int y = 8;

            body.Controls.Add(MakeLabel("نقش این کامپیوتر", 0, ref y, true, FigmaWindowsTheme.TextPrimary));
            // The role radios sit in their own panel, so they form one exclusive group apart from
            // the login radios; the later y += 98 is the panel height 90 plus 8 spacing.
            var grpRole = new Panel { Left = 0, Top = y, Width = 500, Height = 90, RightToLeft = RightToLeft.Yes };
            _rbtnServer = MakeRadio(grpRole, "سرور: SQL روی همین کامپیوتر", 0, true);
            _rbtnClient = MakeRadio(grpRole, "کلاینت: اتصال به سرور آزمایشگاه در شبکه", 28, false);
            _rbtnFile = MakeRadio(grpRole, "فایل MDF (AttachDbFilename)", 56, false);
            body.Controls.Add(grpRole);
            y += 98;

            body.Controls.Add(MakeLabel("روش ورود به SQL Server", 0, ref y, true, FigmaWindowsTheme.TextPrimary));
            _pnlAuth = new Panel { Left = 0, Top = y, Width = 500, Height = 60, RightToLeft = RightToLeft.Yes };
            _rbtnWindows = MakeRadio(_pnlAuth, "حساب ویندوز (Windows Authentication)", 0, true);
            _rbtnSql = MakeRadio(_pnlAuth, "کاربر اختصاصی SQL (نام کاربری و رمز)", 28, false);
            body.Controls.Add(_pnlAuth);
            // 68 is the login panel height 60 plus 8 spacing.
            y += 68;

            // The hint sits above the server field; ApplyAuthUi overwrites its text at the end of
            // the constructor.
            _lblHint = MakeLabel("برای چند کلاینت در شبکه، کاربر SQL پیشنهاد می\u200Cشود.", 0, ref y, false, FigmaWindowsTheme.TextTertiary);
            body.Controls.Add(_lblHint);

            body.Controls.Add(MakeLabel("نام سرور", 0, ref y, false, FigmaWindowsTheme.TextSecondary));
            // The LocalDB server and the database name "Laboratory" are only starting values;
            // LoadExisting and ApplyRoleDefaults can replace them.
            _txtServer = MakeField(body, ref y, @"(localdb)\MSSQLLocalDB");

            body.Controls.Add(MakeLabel("نام پایگاه داده", 0, ref y, false, FigmaWindowsTheme.TextSecondary));
            _txtDatabase = MakeField(body, ref y, "Laboratory");

            _lblUser = MakeLabel("نام کاربر SQL", 0, ref y, false, FigmaWindowsTheme.TextSecondary);
            body.Controls.Add(_lblUser);
            _txtUser = MakeField(body, ref y, "RenriLor");

            _lblPass = MakeLabel("رمز", 0, ref y, false, FigmaWindowsTheme.TextSecondary);
            body.Controls.Add(_lblPass);
            _txtPass = MakeField(body, ref y, "", password: true);

            _lblPassConfirm = MakeLabel("تکرار رمز", 0, ref y, false, FigmaWindowsTheme.TextSecondary);
            body.Controls.Add(_lblPassConfirm);
            _txtPassConfirm = MakeField(body, ref y, "", password: true);

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 72, Padding = new Padding(24, 16, 24, 16) };
            // Draws a one-pixel line across the top of the footer to separate it from the body.
            footer.Paint += (s, e) =>
            {
                using (var pen = new Pen(FigmaWindowsTheme.Border))
                {
                    e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
                }
            };

            var btnCancel = new FigmaRoundedButton { Text = "انصراف", Width = 120, Height = 42, Dock = DockStyle.Left };
            FigmaWindowsTheme.ApplyGhostButton(btnCancel);
            btnCancel.Click += (s, e) => Close();

            var btnOk = new FigmaRoundedButton { Text = "اتصال و ذخیره", Width = 160, Height = 42, Dock = DockStyle.Right };
            FigmaWindowsTheme.ApplyPrimaryButton(btnOk);
            btnOk.Click += BtnOk_Click;

            footer.Controls.Add(btnCancel);
            footer.Controls.Add(btnOk);

            // The fill-docked body is added first, so the footer docked afterwards claims the
            // bottom edge and the body fills what remains.
            Controls.Add(body);
            Controls.Add(footer);
            Controls.Add(header);

            // Enter triggers the OK button and Escape triggers cancel.
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            // CheckedChanged fires on both the radio losing and the radio gaining the check, so
            // the Checked guard runs ApplyRoleDefaults once per switch; the login radios call
            // ApplyAuthUi both times, which gives the same result because it only reads current
            // state.
            _rbtnServer.CheckedChanged += (s, e) => { if (_rbtnServer.Checked) ApplyRoleDefaults(); };
            _rbtnClient.CheckedChanged += (s, e) => { if (_rbtnClient.Checked) ApplyRoleDefaults(); };
            _rbtnFile.CheckedChanged += (s, e) => { if (_rbtnFile.Checked) ApplyRoleDefaults(); };
            _rbtnWindows.CheckedChanged += (s, e) => ApplyAuthUi();
            _rbtnSql.CheckedChanged += (s, e) => ApplyAuthUi();

            // LoadExisting may check radios and so fire the handlers wired just above; ApplyAuthUi
            // is called again to cover the case where nothing was loaded and no event fired.
            LoadExisting();
            ApplyAuthUi();
        }

        /// <summary>
        /// Places a 500-wide label at the cursor and advances y by 28 for bold headings or 24 for
        /// regular text, leaving 4 px below the 24 or 22 px label.
        /// </summary>
        private static Label MakeLabel(string text, int left, ref int y, bool bold, Color color)
        {
            var lbl = new Label { Text = text, Left = left, Top = y, Width = 500 };
            lbl.Height = bold ? 24 : 22;
            lbl.Font = FigmaWindowsTheme.Font(bold ? 10f : 9f, bold ? FontStyle.Bold : FontStyle.Regular);
            lbl.ForeColor = color;
            lbl.RightToLeft = RightToLeft.Yes;
            FigmaWindowsTheme.ApplyRtlLabel(lbl);
            y += bold ? 28 : 24;
            return lbl;
        }

        /// <summary>
        /// Positions the radio at a fixed top inside its parent panel and leaves the shared cursor
        /// alone; the caller advances y by the panel height.
        /// </summary>
        private static RadioButton MakeRadio(Control parent, string text, int top, bool check)
        {
            var rb = new RadioButton
            {
                Text = text,
                Left = 0,
                Top = top,
                Width = 500,
                Height = 24,
                Checked = check,
                RightToLeft = RightToLeft.Yes,
                Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Regular)
            };
            parent.Controls.Add(rb);
            return rb;
        }

        /// <summary>
        /// Adds a 500-wide left-to-right text box at the cursor, masked when password is true, and
        /// advances y by 36.
        /// </summary>
        private static TextBox MakeField(Control parent, ref int y, string value, bool password = false)
        {
            var txt = new TextBox
            {
                Left = 0,
                Top = y,
                Width = 500,
                Height = 28,
                Text = value,
                Font = FigmaWindowsTheme.Font(10f, FontStyle.Regular),
                RightToLeft = RightToLeft.No,
                UseSystemPasswordChar = password
            };
            parent.Controls.Add(txt);
            y += 36;
            return txt;
        }

        /// <summary>
        /// Fills the controls from the stored connection string; if nothing is stored, or
        /// SqlConnectionStringBuilder throws while parsing it, the constructor defaults stay.
        /// </summary>
        private void LoadExisting()
        {
            var cs = QcConnectionStore.Load();
            if (string.IsNullOrWhiteSpace(cs))
                return;
            try
            {
                var b = new SqlConnectionStringBuilder(cs);
                if (!string.IsNullOrEmpty(b.AttachDBFilename))
                {
                    // Checking this radio first fires ApplyRoleDefaults against the constructor
                    // defaults; the assignments after it then overwrite those values with the
                    // stored ones.
                    _rbtnFile.Checked = true;
                    _txtServer.Text = b.DataSource;
                    var fileName = b.AttachDBFilename;
                    // Keeps the text after the last backslash or slash, e.g.
                    // "|DataDirectory|\Data\Laboratory.mdf" gives "Laboratory.mdf", matching the
                    // prefix that BuildConnectionString adds; with no separator the whole value is
                    // kept.
                    int slash = Math.Max(fileName.LastIndexOf('\\'), fileName.LastIndexOf('/'));
                    _txtDatabase.Text = slash >= 0 ? fileName.Substring(slash + 1) : fileName;
                    // File mode uses Windows login only, matching the Integrated Security=True
                    // that BuildConnectionString writes for it.
                    _rbtnWindows.Checked = true;
                    return;
                }

                _txtServer.Text = b.DataSource;
                _txtDatabase.Text = string.IsNullOrEmpty(b.InitialCatalog) ? "Laboratory" : b.InitialCatalog;

                // SQL login is assumed only when a user ID is present and integrated security is
                // off; otherwise the user field goes back to its default and both password boxes
                // are cleared.
                bool sqlAuth = !string.IsNullOrEmpty(b.UserID) && !b.IntegratedSecurity;
                if (!sqlAuth)
                {
                    _rbtnWindows.Checked = true;
                    _txtUser.Text = "RenriLor";
                    _txtPass.Text = "";
                    _txtPassConfirm.Text = "";
                }
                else
                {
                    _rbtnSql.Checked = true;
                    _txtUser.Text = b.UserID;
                    // Both password boxes receive the same stored value, so saving again without
                    // edits passes the confirmation check.
                    _txtPass.Text = b.Password ?? "";
                    _txtPassConfirm.Text = b.Password ?? "";
                }

                // The role is set last, after the fields are filled, so its handler sees the
                // stored server; ".\…", "(local)…", any LocalDB name, or this machine's name with
                // or without an instance counts as local, e.g. THISPC\SQLEXPRESS on THISPC selects
                // server, while OTHERPC\SQLEXPRESS selects client.
                string ds = (b.DataSource ?? "").Trim();
                if (ds.StartsWith(@".\", StringComparison.Ordinal) ||
                    ds.StartsWith("(local)", StringComparison.OrdinalIgnoreCase) ||
                    ds.IndexOf("localdb", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    string.Equals(ds, Environment.MachineName, StringComparison.OrdinalIgnoreCase) ||
                    ds.StartsWith(Environment.MachineName + @"\", StringComparison.OrdinalIgnoreCase))
                    _rbtnServer.Checked = true;
                else
                    _rbtnClient.Checked = true;
            }
            catch
            {
                // defaults
            }
        }

        /// <summary>
        /// Adjusts the server and database fields to suit the newly checked role while keeping
        /// typed values that already fit, then refreshes the login controls.
        /// </summary>
        private void ApplyRoleDefaults()
        {
            bool file = _rbtnFile.Checked;
            // File mode forces Windows login and locks the login panel so it cannot be switched
            // back.
            _pnlAuth.Enabled = !file;

            if (file)
            {
                _rbtnWindows.Checked = true;
                // An empty or LocalDB server becomes ".\SQLEXPRESS", and any database name not
                // ending in .mdf is replaced outright, e.g. "Stock" becomes "Laboratory.mdf".
                if (string.IsNullOrWhiteSpace(_txtServer.Text) ||
                    _txtServer.Text.IndexOf("localdb", StringComparison.OrdinalIgnoreCase) >= 0)
                    _txtServer.Text = @".\SQLEXPRESS";
                if (!_txtDatabase.Text.EndsWith(".mdf", StringComparison.OrdinalIgnoreCase))
                    _txtDatabase.Text = "Laboratory.mdf";
            }
            else if (_rbtnServer.Checked)
            {
                // Because the last condition requires a blank server, the LocalDB default is
                // written only into an empty field; any typed server is kept.
                if (_txtServer.Text.IndexOf("localdb", StringComparison.OrdinalIgnoreCase) < 0 &&
                    !_txtServer.Text.StartsWith(@".\", StringComparison.Ordinal) && string.IsNullOrWhiteSpace(_txtServer.Text))
                    _txtServer.Text = @"(localdb)\MSSQLLocalDB";
                // Leaving file mode turns an .mdf name back into the plain name "Laboratory"; the
                // client branch does the same.
                if (_txtDatabase.Text.EndsWith(".mdf", StringComparison.OrdinalIgnoreCase))
                    _txtDatabase.Text = "Laboratory";
            }
            else if (_rbtnClient.Checked)
            {
                // A LocalDB or ".\" server is replaced with this computer's name plus \SQLEXPRESS,
                // e.g. ".\SQLEXPRESS" on PC1 becomes "PC1\SQLEXPRESS"; other names are kept.
                if (_txtServer.Text.IndexOf("localdb", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    _txtServer.Text.StartsWith(@".\", StringComparison.Ordinal))
                    _txtServer.Text = Environment.MachineName + @"\SQLEXPRESS";
                if (_txtDatabase.Text.EndsWith(".mdf", StringComparison.OrdinalIgnoreCase))
                    _txtDatabase.Text = "Laboratory";
            }

            ApplyAuthUi();
        }

        /// <summary>
        /// User and password controls are enabled only for SQL login outside file mode; the hint
        /// text picks one of three cases: file mode, SQL login or Windows login.
        /// </summary>
        private void ApplyAuthUi()
        {
            bool sqlAuth = _rbtnSql.Checked && !_rbtnFile.Checked;
            _txtUser.Enabled = sqlAuth;
            _txtPass.Enabled = sqlAuth;
            _txtPassConfirm.Enabled = sqlAuth;
            _lblUser.Enabled = sqlAuth;
            _lblPass.Enabled = sqlAuth;
            _lblPassConfirm.Enabled = sqlAuth;
            _lblHint.Text = _rbtnFile.Checked
                ? "اتصال فایل MDF فقط با حساب ویندوز است."
                : sqlAuth
                    ? "رمز در فایل جدا با رمزنگاری ویندوز ذخیره می\u200Cشود و در Connection.txt نوشته نمی\u200Cشود."
                    : "با حساب ویندوز نیازی به نام کاربری و رمز SQL نیست.";
        }

        /// <summary>
        /// Validates, saves, then initialises DLSQLC and tests it; only a passing test closes with
        /// OK, and every failure path shows a warning and leaves the dialog open for another try.
        /// </summary>
        private void BtnOk_Click(object sender, EventArgs e)
        {
            string err;
            var cs = BuildConnectionString(out err);
            if (cs == null)
            {
                MessageBox.Show(this, err, "اتصال", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                QcConnectionStore.Save(cs);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "ذخیره تنظیمات اتصال انجام نشد:\n" + ex.Message, "اتصال", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Uses the store's Current value when it is set, otherwise the string just built; the
            // same value is used for the retry after creation.
            var csClean = QcConnectionStore.Current ?? cs;
            DLSQLC.DLSQLC.init(csClean);
            if (DLSQLC.DLSQLC.CheckConection())
            {
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            // Failed to connect — offer to create the database.
            if (QcDatabaseCreator.TryCreate(this, csClean))
            {
                // Once TryCreate, owned by this form, reports success, DLSQLC is initialised and
                // tested again before the dialog closes.
                DLSQLC.DLSQLC.init(csClean);
                if (DLSQLC.DLSQLC.CheckConection())
                {
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }
            }

            MessageBox.Show(this, "ارتباط با پایگاه داده برقرار نیست.", "اتصال", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Returns null and sets error for the first rule that fails, otherwise a connection
        /// string; file mode builds it by concatenation, and the other roles go through
        /// SqlConnectionStringBuilder with an 8-second timeout.
        /// </summary>
        private string BuildConnectionString(out string error)
        {
            error = null;
            string server = (_txtServer.Text ?? "").Trim();
            string db = (_txtDatabase.Text ?? "").Trim();

            if (_rbtnFile.Checked)
            {
                if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(db))
                {
                    error = "نام سرور و فایل پایگاه داده را وارد کنید.";
                    return null;
                }
                return "Data Source=" + server + ";AttachDbFilename=|DataDirectory|\\Data\\" + db +
                       ";Integrated Security=True;Connect Timeout=30;User Instance=True";
            }

            // The server is rejected if it is empty or contains a space or any of ; = ' ".
            if (!IsSafeConnValue(server))
            {
                error = "نام سرور معتبر نیست.";
                return null;
            }
            // The database name may use only ASCII letters, digits and underscore, and may not be
            // one of the four SQL Server system databases.
            if (!IsSafeName(db) || string.Equals(db, "master", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(db, "model", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(db, "msdb", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(db, "tempdb", StringComparison.OrdinalIgnoreCase))
            {
                error = "نام پایگاه داده فقط می\u200Cتواند شامل حروف انگلیسی، عدد و _ باشد.";
                return null;
            }

            var sb = new SqlConnectionStringBuilder
            {
                DataSource = server,
                InitialCatalog = db,
                ConnectTimeout = 8
            };

            if (_rbtnWindows.Checked)
            {
                sb.IntegratedSecurity = true;
            }
            else
            {
                string user = (_txtUser.Text ?? "").Trim();
                string pass = _txtPass.Text ?? "";
                string confirm = _txtPassConfirm.Text ?? "";
                // The user name follows the same character rule as the database, and "sa" in any
                // letter case is refused.
                if (!IsSafeName(user) || string.Equals(user, "sa", StringComparison.OrdinalIgnoreCase))
                {
                    error = "نام کاربر SQL فقط می\u200Cتواند شامل حروف انگلیسی، عدد و _ باشد (کاربر sa مجاز نیست).";
                    return null;
                }
                // The password needs at least 8 characters and none of the characters
                // IsSafeConnValue rejects, e.g. "Lab_pass9" passes while "pass word1" fails on the
                // space.
                if (pass.Length < 8 || !IsSafeConnValue(pass))
                {
                    error = "رمز باید حداقل 8 کاراکتر باشد و فاصله یا کاراکترهای ; = ' \" نداشته باشد.";
                    return null;
                }
                if (pass != confirm)
                {
                    error = "رمز و تکرار آن یکسان نیستند.";
                    return null;
                }
                sb.IntegratedSecurity = false;
                sb.UserID = user;
                sb.Password = pass;
            }

            return sb.ConnectionString;
        }

        /// <summary>
        /// True only for a non-empty string made entirely of ASCII letters, digits or underscore.
        /// </summary>
        private static bool IsSafeName(string value)
        {
            return !string.IsNullOrEmpty(value) && Regex.IsMatch(value, "^[A-Za-z0-9_]+$");
        }

        /// <summary>
        /// Null or empty returns allowEmpty; otherwise the value fails on any semicolon, equals
        /// sign, single or double quote, or space, which are characters that delimit or quote
        /// values in a connection string.
        /// </summary>
        private static bool IsSafeConnValue(string value, bool allowEmpty = false)
        {
            if (string.IsNullOrEmpty(value))
                return allowEmpty;
            return value.IndexOfAny(new[] { ';', '=', '\'', '"' }) < 0 && value.IndexOf(' ') < 0;
        }
    }
}
