/*
 * Shows a dialog that finds, downloads and applies a program update, either on its own at startup
 * or when the user asks for it. The constructor builds a status label, a progress bar and a hidden
 * close button. OnShown then does the work: it fetches a package if none was passed in, stages its
 * files on a worker thread while reporting progress back to the UI thread, and then either records
 * the version in place or starts the external updater. ShowFinal ends every path that leaves the
 * dialog open, and it is the only point where the close button becomes visible.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Facad;
using QcMain.Services;
using QcMain.Theme;
using WSConnector;

namespace QcMain.Forms
{
    /// <summary>
    /// گفتگوی بروزرسانی نرم‌افزار. در مسیر خودکار (شروع برنامه) اگر نسخه جدیدی نباشد
    /// بی‌صدا بسته می‌شود و در صورت خطا دفعه بعد دوباره تلاش می‌شود؛ مسیر دستی نتیجه را نشان می‌دهد.
    /// </summary>
    public class QcAppUpdateForm : Form
    {
        /// <summary>
        /// Not readonly because a null package passed to the constructor is looked up and filled in
        /// by OnShown.
        /// </summary>
        private WsUpdatePackage _package;
        /// <summary>
        /// Chooses between the two modes. True means the user asked for the check and sees every
        /// outcome. False means the startup check, which closes silently when there is nothing to
        /// do.
        /// </summary>
        private readonly bool _manual;
        private readonly Label _lblStatus;
        private readonly ProgressBar _progress;
        private readonly Button _btnClose;

        public QcAppUpdateForm(WsUpdatePackage package, bool manual = false)
        {
            _package = package;
            _manual = manual;
            Text = "بروزرسانی نرم‌افزار";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // With the title-bar box removed, the dialog can only close itself or be closed
            // through the button that ShowFinal reveals.
            ControlBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(460, 150);
            Font = FigmaWindowsTheme.Font(9.5f);
            BackColor = FigmaWindowsTheme.Paper;
            Padding = new Padding(20, 16, 20, 12);

            _lblStatus = new Label
            {
                Dock = DockStyle.Top,
                Height = 56,
                Text = "در حال بررسی بروزرسانی...",
                ForeColor = FigmaWindowsTheme.TextSecondary,
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(_lblStatus);
            _progress = new ProgressBar { Dock = DockStyle.Top, Height = 20, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30 };
            _btnClose = new Button { Text = "بستن", Width = 100, Height = 32, Dock = DockStyle.Left, Visible = false };
            _btnClose.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };

            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 36 };
            footer.Controls.Add(_btnClose);
            Controls.Add(footer);
            Controls.Add(_progress);
            Controls.Add(_lblStatus);
        }

        /// <summary>
        /// This is an async void override, so the whole body sits inside a try block: an exception
        /// thrown after an await would otherwise escape unobserved. Each await resumes on the UI
        /// thread, so the controls can be touched directly between the steps.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                if (_package == null)
                {
                    // Manual mode calls CheckPackage and automatic mode calls TryGetPackage. Both
                    // run on the thread pool so the dialog keeps painting while the check runs.
                    _package = _manual
                        ? await Task.Run(delegate { return QcAppUpdater.CheckPackage(); })
                        : await Task.Run(delegate { return QcAppUpdater.TryGetPackage(); });
                    if (_package == null)
                    {
                        if (_manual)
                        {
                            // دستی: «به‌روز است» قابل فهم، با نسخه فعلی.
                            ShowFinal("نرم‌افزار به‌روز است.\nنسخه فعلی: " + Facad.Facad.GetUpVer(), FigmaWindowsTheme.TextSecondary);
                            return;
                        }
                        // In automatic mode with no package, the dialog closes with Cancel and
                        // shows nothing.
                        DialogResult = DialogResult.Cancel;
                        Close();
                        return;
                    }
                }

                string version = _package.Version;
                _lblStatus.Text = "نسخه جدید " + version + " در حال دریافت است. لطفاً صبر کنید...";
                // Switches from the marquee to a continuous bar so that the percentages from
                // ShowProgress are visible.
                _progress.Style = ProgressBarStyle.Continuous;

                // The lambda captures this local copy, so the worker thread reads the package
                // resolved above and not the field.
                WsUpdatePackage package = _package;
                int failures = await Task.Run(delegate
                {
                    return QcAppUpdater.Stage(package, delegate(int done, int total, string name)
                    {
                        // The callback may run off the UI thread, so BeginInvoke posts the update
                        // to the form's thread without blocking staging.
                        BeginInvoke(new Action(delegate { ShowProgress(version, done, total); }));
                    });
                });

                // When Stage returns zero, the version is completed without a restart. Manual mode
                // reports this, and automatic mode closes with Cancel.
                if (failures == 0)
                {
                    QcAppUpdater.CompleteWithoutRestart(version);
                    if (_manual)
                    {
                        ShowFinal("نسخه " + version + " ثبت شد؛ همه فایل‌ها از قبل به‌روز بودند.", FigmaWindowsTheme.TextSecondary);
                        return;
                    }
                    DialogResult = DialogResult.Cancel;
                    Close();
                    return;
                }

                // For any nonzero result, the external updater is launched and the dialog closes
                // with OK.
                _lblStatus.Text = "دریافت کامل شد. نرم‌افزار برای نصب نسخه " + version + " بسته و دوباره باز می‌شود...";
                QcAppUpdater.LaunchUpdater(version);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // Any failure leaves the dialog open with the exception message in the error
                // color. In automatic mode, the text also tells the user the update will be tried
                // again next time.
                ShowFinal((_manual ? "بروزرسانی انجام نشد.\n" : "بروزرسانی انجام نشد؛ دفعه بعد دوباره تلاش می‌شود.\n") + ex.Message, FigmaWindowsTheme.Error);
            }
        }

        /// <summary>
        /// Hides the progress bar, shows the final message and reveals the close button.
        /// </summary>
        private void ShowFinal(string text, Color color)
        {
            _progress.Visible = false;
            _lblStatus.ForeColor = color;
            _lblStatus.Text = text;
            _btnClose.Visible = true;
            // Making the close button the accept button lets Enter dismiss the dialog.
            AcceptButton = _btnClose;
        }

        private void ShowProgress(string version, int done, int total)
        {
            // A progress post can still be queued after the form has closed, so it is dropped once
            // the form is disposed.
            if (IsDisposed)
                return;
            // Integer percent, capped at 100, with a total of zero or less treated as complete.
            // For example, done=3 and total=8 gives 300/8 = 37.
            int percent = total <= 0 ? 100 : Math.Min(100, done * 100 / total);
            _progress.Value = percent;
            _lblStatus.Text = "در حال دریافت نسخه " + version + "   (" + done + " از " + total + " فایل)";
        }
    }
}
