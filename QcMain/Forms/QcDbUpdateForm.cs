/*
 * Runs a database update in three steps: take a backup, run the update scripts, and restore from
 * the backup if the scripts fail. All database work is delegated to DbScriptUpdater, built from
 * the old version, the script files and the connection string. The form only sequences the
 * buttons: a radio choice enables backup, and update asks for confirmation when no backup exists.
 * Restore appears only after a failed run that had a backup. Each operation runs through RunBusy,
 * which locks the form while the work runs synchronously on the UI thread. The finish button
 * reports OK whenever an update was attempted.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DBUpdate;
using Facad;
using QcMain.Controls;
using QcMain.Theme;

namespace QcMain.Forms
{
    /// <summary>
    /// فرایند بروزرسانی پایگاه داده
    /// (تهیه پشتیبان → اجرای اسکریپت‌ها → بازگردانی در صورت خطا…).
    /// </summary>
    public class QcDbUpdateForm : Form
    {
        /// <summary>
        /// The single updater shared by backup, update, restore and NewVersion, so its BackupDone
        /// state carries across the buttons.
        /// </summary>
        private readonly DbScriptUpdater _updater;
        /// <summary>
        /// Set as soon as the scripts start, so the dialog reports OK even when the run failed.
        /// </summary>
        private bool _updateAttempted;

        private RadioButton _rbLocal;
        private RadioButton _rbServer;
        private FigmaRoundedButton _btnBackup;
        private Label _lblBackup;
        private ListView _list;
        private FigmaRoundedButton _btnUpdate;
        private Label _lblUpdate;
        private FigmaRoundedButton _btnRestore;
        private FigmaRoundedButton _btnFinish;

        public QcDbUpdateForm(string oldVersion, string[] scriptFiles, string connectionString)
        {
            // The constructor builds the updater before BuildUi and LoadScripts, because the
            // script list is read from it.
            _updater = new DbScriptUpdater(oldVersion, scriptFiles, connectionString);

            Text = "عملیات پایگاه داده";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            ClientSize = new Size(720, 600);
            Font = FigmaWindowsTheme.Font(9.5f);
            BackColor = FigmaWindowsTheme.Paper;

            BuildUi();
            LoadScripts();
        }

        /// <summary>
        /// Passed straight through from the updater, for the caller to read after the dialog
        /// closes.
        /// </summary>
        public string NewVersion
        {
            get { return _updater.NewVersion; }
        }

        private void BuildUi()
        {
            FigmaModalHeader header = new FigmaModalHeader(
                "بروزرسانی پایگاه داده",
                "قبل از شروع، از پایگاه داده فایل پشتیبان بگیرید؛ سپس بروزرسانی را اجرا کنید.",
                "DB");

            Panel body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 12, 24, 8), RightToLeft = RightToLeft.Yes };

            Label hsBackup = SectionLabel("۱. گرفتن پشتیبان");
            _rbLocal = new RadioButton
            {
                Dock = DockStyle.Top,
                Height = 28,
                Text = "از پایگاه داده پیش‌فرض (پوشه Data کنار برنامه) استفاده می‌کنید",
                RightToLeft = RightToLeft.Yes
            };
            _rbServer = new RadioButton
            {
                Dock = DockStyle.Top,
                Height = 28,
                Text = "از پایگاه داده روی سرور SQL شبکه استفاده می‌کنید",
                RightToLeft = RightToLeft.Yes
            };
            // Either radio change re-evaluates the backup button, which stays disabled until one
            // of them is chosen.
            _rbLocal.CheckedChanged += delegate { UpdateButtons(); };
            _rbServer.CheckedChanged += delegate { UpdateButtons(); };

            Panel pnlBackup = new Panel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(0, 6, 0, 6) };
            _btnBackup = new FigmaRoundedButton { Text = "گرفتن فایل پشتیبان", Width = 170, Dock = DockStyle.Right };
            FigmaWindowsTheme.ApplyPrimaryButton(_btnBackup);
            _btnBackup.Click += BtnBackup_Click;
            _lblBackup = StatusLabel();
            pnlBackup.Controls.Add(_lblBackup);
            pnlBackup.Controls.Add(_btnBackup);

            Label hsUpdate = SectionLabel("۲. اجرای اسکریپت‌های بروزرسانی");
            _list = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                RightToLeft = RightToLeft.Yes,
                RightToLeftLayout = true,
                Font = FigmaWindowsTheme.Font(9f, FontStyle.Regular)
            };
            _list.Columns.Add("نسخه", 360);
            _list.Columns.Add("وضعیت", 260);

            Panel pnlUpdate = new Panel { Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(0, 6, 0, 6) };
            _btnUpdate = new FigmaRoundedButton { Text = "شروع عملیات بروزرسانی", Width = 190, Dock = DockStyle.Right };
            FigmaWindowsTheme.ApplyPrimaryButton(_btnUpdate);
            _btnUpdate.Click += BtnUpdate_Click;
            // Hidden until a failed update that had a completed backup.
            _btnRestore = new FigmaRoundedButton { Text = "بازیابی پایگاه داده", Width = 160, Dock = DockStyle.Left, Visible = false };
            FigmaWindowsTheme.ApplyDangerButton(_btnRestore);
            _btnRestore.Click += BtnRestore_Click;
            _lblUpdate = StatusLabel();
            pnlUpdate.Controls.Add(_lblUpdate);
            pnlUpdate.Controls.Add(_btnRestore);
            pnlUpdate.Controls.Add(_btnUpdate);

            // Dock order: add later controls first.
            body.Controls.Add(_list);
            body.Controls.Add(pnlUpdate);
            body.Controls.Add(hsUpdate);
            body.Controls.Add(pnlBackup);
            body.Controls.Add(_rbServer);
            body.Controls.Add(_rbLocal);
            body.Controls.Add(hsBackup);

            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 72, Padding = new Padding(24, 16, 24, 16) };
            footer.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(p, 0, 0, footer.Width, 0);
            };
            _btnFinish = new FigmaRoundedButton { Text = "پایان", Width = 120, Height = 42, Dock = DockStyle.Left };
            FigmaWindowsTheme.ApplyGhostButton(_btnFinish);
            _btnFinish.Click += delegate
            {
                // OK tells the caller an update was tried, whatever its outcome. Cancel means the
                // scripts were never run.
                DialogResult = _updateAttempted ? DialogResult.OK : DialogResult.Cancel;
                Close();
            };
            footer.Controls.Add(_btnFinish);

            Controls.Add(body);
            Controls.Add(footer);
            Controls.Add(header);
            // Disables backup at first, since neither radio starts checked.
            UpdateButtons();
        }

        private static Label SectionLabel(string text)
        {
            Label l = new Label
            {
                Dock = DockStyle.Top,
                Height = 32,
                Text = text,
                Font = FigmaWindowsTheme.Font(10.5f, FontStyle.Bold),
                ForeColor = FigmaWindowsTheme.TextTitle,
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(l);
            return l;
        }

        private static Label StatusLabel()
        {
            Label l = new Label
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12, 0, 12, 0),
                Font = FigmaWindowsTheme.Font(9f, FontStyle.Regular),
                ForeColor = FigmaWindowsTheme.TextSecondary,
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(l);
            return l;
        }

        /// <summary>
        /// Rows are added in the same order as ScriptFiles. The RunScripts callback relies on this,
        /// because it addresses rows by index.
        /// </summary>
        private void LoadScripts()
        {
            _list.Items.Clear();
            foreach (string file in _updater.ScriptFiles)
                _list.Items.Add(new ListViewItem(new string[] { Path.GetFileNameWithoutExtension(file), "آماده جهت بروزرسانی" }));
        }

        private void UpdateButtons()
        {
            // Backup needs a choice between the local and server database, because that choice is
            // passed to Backup.
            _btnBackup.Enabled = _rbLocal.Checked || _rbServer.Checked;
        }

        /// <summary>
        /// Sets the text, green on success and the error color otherwise.
        /// </summary>
        private static void SetStatus(Label label, string text, bool ok)
        {
            label.Text = text;
            label.ForeColor = ok ? FigmaWindowsTheme.Success : FigmaWindowsTheme.Error;
        }

        /// <summary>
        /// Disables the whole form and shows the wait cursor around a synchronous action on the UI
        /// thread. The finally block re-enables the form even if the action throws, and the
        /// exception then propagates to the caller.
        /// </summary>
        private void RunBusy(Action action)
        {
            UseWaitCursor = true;
            Enabled = false;
            // Repaints now, because the UI thread is blocked until the action returns.
            Refresh();
            try { action(); }
            finally
            {
                Enabled = true;
                UseWaitCursor = false;
            }
        }

        private void BtnBackup_Click(object sender, EventArgs e)
        {
            RunBusy(delegate
            {
                string error;
                // The local radio state is passed as a flag, so Backup is told which kind of
                // database is in use.
                bool ok = _updater.Backup(_rbLocal.Checked, out error);
                if (ok)
                    SetStatus(_lblBackup, "عملیات پشتیبان‌گیری با موفقیت انجام شد", true);
                else
                    SetStatus(_lblBackup, "عملیات پشتیبان‌گیری با خطا مواجه شد " + error, false);
            });
        }

        private void BtnUpdate_Click(object sender, EventArgs e)
        {
            // Without a completed backup, the user must confirm before running the scripts.
            // Declining returns without doing anything.
            if (!_updater.BackupDone && !FigmaConfirmForm.Ask(this,
                    "بروزرسانی بدون پشتیبان",
                    "هنوز از پایگاه داده پشتیبان گرفته نشده است.",
                    "در صورت بروز خطا امکان بازیابی وجود نخواهد داشت. ادامه می‌دهید؟",
                    "ادامه"))
                return;

            bool ok = false;
            string error = null;
            RunBusy(delegate
            {
                // Marked before running, so an exception inside RunScripts still counts as an
                // attempt.
                _updateAttempted = true;
                // The lambda assigns ok and error. Both are read after RunBusy returns, which is
                // safe because the action runs synchronously.
                ok = _updater.RunScripts(delegate(int i, bool success)
                {
                    // Index i refers to the row built by LoadScripts. Refresh shows each status at
                    // once while the UI thread is still busy.
                    _list.Items[i].SubItems[1].Text = success ? "بروزرسانی شد" : "خطا در بروزرسانی";
                    _list.Refresh();
                }, ref error);
            });

            if (ok)
            {
                // A successful run cannot be repeated, so the update button is disabled and
                // restore stays hidden.
                _btnUpdate.Enabled = false;
                _btnRestore.Visible = false;
                SetStatus(_lblUpdate, "عملیات بروزرسانی با موفقیت انجام شده است", true);
            }
            else
            {
                // Restore is offered only when a backup exists to restore from.
                _btnRestore.Visible = _updater.BackupDone;
                SetStatus(_lblUpdate, "عملیات بروزرسانی با خطا مواجه شده است " + error, false);
            }
        }

        private void BtnRestore_Click(object sender, EventArgs e)
        {
            // Restoring always asks first. Declining leaves everything unchanged.
            if (!FigmaConfirmForm.Ask(this,
                    "بازیابی پایگاه داده",
                    "پایگاه داده به نسخهٔ پشتیبان قبل از بروزرسانی برگردانده می‌شود.",
                    null,
                    "بازیابی"))
                return;

            RunBusy(delegate
            {
                string error;
                bool ok = _updater.Restore(out error);
                if (ok)
                {
                    SetStatus(_lblUpdate, "عملیات بازیابی با موفقیت انجام شد", true);
                    // A successful restore hides the button. The update button keeps its state, so
                    // the scripts can be run again.
                    _btnRestore.Visible = false;
                }
                else
                {
                    SetStatus(_lblUpdate, "عملیات بازیابی با خطا مواجه شد " + error, false);
                }
            });
        }
    }
}
