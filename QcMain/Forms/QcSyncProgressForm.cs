/*
 * Shows a dialog for one exchange with the central server: BeginWork starts a BackgroundWorker
 * that polls Facad every half second, and each changed message goes through ReportProgress to the
 * UI thread, which rewrites the log list, progress bar and status label. The volatile _end flag is
 * shared by both threads: the poll loop sets it on timeouts, and the progress handler sets it when
 * a message carries an "end" line. While work runs, a user close only hides the window and raises
 * BackgroundRequested. When the worker stops, Completed fires once, and PresentAsFinalReport can
 * later turn the same window into a closable summary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Facad;
using QcMain.Controls;
using QcMain.Theme;

namespace QcMain.Forms
{
    /// <summary>
    /// وضعیت همگام‌سازی با مرکز؛ پیشرفت از <see cref="Facad.Facad.WSGetEventMessage"/> خوانده می‌شود.
    /// </summary>
    public class QcSyncProgressForm : Form
    {
        /// <summary>
        /// Raised at most once, from the worker's completion handler, guarded by _completedFired.
        /// </summary>
        public event EventHandler Completed;
        /// <summary>کاربر فرم را به‌صورت موقت پنهان کرد تا فرم اصلی کار ادامه دهد.</summary>
        public event EventHandler BackgroundRequested;
        private const int MaxEmptyPollsConnected = 480; // ~4 دقیقه (500 ms/poll)
        private const int MaxEmptyPollsIdle = 80;
        private readonly string _ws;
        private readonly string _function;
        private readonly BackgroundWorker _worker;
        private readonly Timer _elapsedTimer;
        private readonly DateTime _startedUtc = DateTime.UtcNow;
        /// <summary>
        /// Written on the worker thread by the poll loop and on the UI thread by the progress
        /// handler, and read by the loop condition, hence volatile.
        /// </summary>
        private volatile bool _end;
        /// <summary>
        /// Lets OnFormClosing pass a close through instead of turning it into a hide; set by Finish
        /// and PresentAsFinalReport.
        /// </summary>
        private bool _allowClose;
        private bool _completedFired;
        /// <summary>
        /// Set by PresentAsFinalReport: it freezes the elapsed label, lets the window close
        /// normally and makes the background action close instead of hide.
        /// </summary>
        private bool _reportMode;
        private ListBox _list;
        private ProgressBar _progress;
        private Label _lblProgress;
        private Label _lblElapsed;
        private Label _lblHint;
        private FigmaRoundedButton _btnBackground;
        private FigmaRoundedButton _btnClose;

        /// <summary>
        /// These three are set together on the UI thread in Worker_RunWorkerCompleted before
        /// Completed fires, so handlers of that event can read how the run ended.
        /// </summary>
        public bool WorkerFinished { get; private set; }
        public bool WorkerCancelled { get; private set; }
        public Exception WorkerError { get; private set; }

        /// <summary>
        /// Builds the UI first and then creates the worker and timer; nothing is polled until
        /// BeginWork. A null or blank phaseTitle falls back to a default subtitle, and a null
        /// function becomes empty so the SCD comparison in the poll loop never meets null.
        /// </summary>
        public QcSyncProgressForm(string ws, string function, string phaseTitle = null)
        {
            _ws = ws;
            _function = function ?? "";
            Text = "همگام‌سازی با مرکز";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(560, 420);
            Font = FigmaWindowsTheme.Font(9.5f);
            BackColor = FigmaWindowsTheme.Paper;

            string subtitle = string.IsNullOrWhiteSpace(phaseTitle) ? "در حال تبادل اطلاعات با مرکز…" : phaseTitle;
            BuildUi(subtitle);

            _worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            _worker.DoWork += Worker_DoWork;
            _worker.ProgressChanged += Worker_ProgressChanged;
            _worker.RunWorkerCompleted += Worker_RunWorkerCompleted;

            // The one-second timer starts only once the form is shown, but _startedUtc is set when
            // the object is created, so time before display still counts.
            _elapsedTimer = new Timer { Interval = 1000 };
            _elapsedTimer.Tick += (s, e) => UpdateElapsed();
            Shown += (s, e) =>
            {
                UpdateElapsed();
                if (!_elapsedTimer.Enabled)
                    _elapsedTimer.Start();
            };
        }

        public void BeginWork()
        {
            // One run per form: a call while the worker is busy or after it has finished does
            // nothing, which also avoids the exception RunWorkerAsync throws on a busy worker.
            if (_worker.IsBusy || WorkerFinished)
                return;
            _worker.RunWorkerAsync(_ws);
        }

        /// <summary>
        /// پیام جاری مرحله همگام‌سازی.
        /// </summary>
        public void SetStatus(string message)
        {
            if (_lblProgress == null || _lblProgress.IsDisposed)
                return;
            // A blank message shows a generic in-progress text instead of an empty label.
            _lblProgress.Text = string.IsNullOrWhiteSpace(message) ? "در حال انجام…" : message;
        }

        /// <summary>
        /// یک سطر گزارش را در همان فهرست لاگ جلسه نمایش می‌دهد.
        /// </summary>
        public void AppendLogLine(string line)
        {
            // Blank lines are dropped, and TopIndex scrolls the newest line into view; lines added
            // here are wiped the next time a progress report rewrites the list.
            if (_list == null || _list.IsDisposed || string.IsNullOrWhiteSpace(line)) return;
            _list.Items.Add(line);
            _list.TopIndex = _list.Items.Count - 1;
        }

        private void BuildUi(string subtitle)
        {
            var header = new FigmaModalHeader("همگام‌سازی با مرکز", subtitle, "در حال انجام");

            var content = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24, 12, 24, 8),
                RightToLeft = RightToLeft.No,
                BackColor = FigmaWindowsTheme.Paper
            };

            _progress = new ProgressBar { Dock = DockStyle.Top, Height = 10, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 25 };

            _lblElapsed = new Label
            {
                Dock = DockStyle.Top,
                Height = 28,
                Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Bold),
                ForeColor = FigmaWindowsTheme.TextPrimary,
                TextAlign = ContentAlignment.MiddleRight
            };
            FigmaWindowsTheme.ApplyRtlLabel(_lblElapsed);

            _lblHint = new Label
            {
                Dock = DockStyle.Top,
                Height = 40,
                Text = "این عملیات ممکن است چند دقیقه طول بکشد. می‌توانید ادامه را در پس‌زمینه بگذارید و با نرم‌افزار کار کنید.",
                Font = FigmaWindowsTheme.Font(8.5f),
                ForeColor = FigmaWindowsTheme.TextSecondary,
                TextAlign = ContentAlignment.TopRight
            };
            FigmaWindowsTheme.ApplyRtlLabel(_lblHint);

            _lblProgress = new Label
            {
                Dock = DockStyle.Top,
                Height = 24,
                Text = "در حال برقراری ارتباط با مرکز…",
                Font = FigmaWindowsTheme.Font(9f),
                ForeColor = FigmaWindowsTheme.TextSecondary,
                TextAlign = ContentAlignment.MiddleRight
            };
            FigmaWindowsTheme.ApplyRtlLabel(_lblProgress);

            _list = new ListBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                Font = FigmaWindowsTheme.Font(9f),
                RightToLeft = RightToLeft.Yes,
                IntegralHeight = false
            };

            // Docked controls are laid out from the last added to the first, so _progress, added
            // last, sits at the very top; the Top-docked labels and spacers stack below it in
            // reverse order of adding, and _list, added first with Fill, takes what remains.
            content.Controls.Add(_list);
            content.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8, BackColor = FigmaWindowsTheme.Paper });
            content.Controls.Add(_lblProgress);
            content.Controls.Add(_lblHint);
            content.Controls.Add(_lblElapsed);
            content.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8, BackColor = FigmaWindowsTheme.Paper });
            content.Controls.Add(_progress);

            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 68,
                Padding = new Padding(24, 14, 24, 14),
                BackColor = FigmaWindowsTheme.Paper
            };
            // Draws a one-pixel separator along the footer's top edge; the pen is disposed after
            // each paint.
            footer.Paint += (s, e) =>
            {
                using (var pen = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };

            _btnBackground = new FigmaRoundedButton { Text = "ادامه در پس‌زمینه", Width = 150, Height = 40 };
            FigmaWindowsTheme.ApplyPrimaryButton(_btnBackground);
            // The height is set again after the theme call so the button ends up 40 px tall
            // whatever that styling applied.
            _btnBackground.Height = 40;
            _btnBackground.Click += (s, e) => GoBackground();

            _btnClose = new FigmaRoundedButton { Text = "بستن", Width = 100, Height = 40, Enabled = false };
            FigmaWindowsTheme.ApplyGhostButton(_btnClose);
            _btnClose.Height = 40;
            _btnClose.Click += (s, e) => Finish();

            footer.Controls.Add(_btnBackground);
            footer.Controls.Add(_btnClose);
            // Puts the background button against the right padding edge and the close button
            // against the left one; it reruns on resize and on first show, when the footer's width
            // is final.
            Action layout = () =>
            {
                _btnBackground.Location = new Point(footer.Width - footer.Padding.Right - _btnBackground.Width, 14);
                _btnClose.Location = new Point(footer.Padding.Left, 14);
            };
            footer.Resize += (s, e) => layout();
            Shown += (s, e) => layout();

            // The same reverse docking order applies here: the header, added last, docks first at
            // the top, the footer at the bottom, and the content fills between them.
            Controls.Add(content);
            Controls.Add(footer);
            Controls.Add(header);
        }

        /// <summary>
        /// Does nothing in report mode so the total-duration text stays. Minutes come from
        /// TotalMinutes, so long runs keep counting past an hour: 3725 s shows 62:05.
        /// </summary>
        public void UpdateElapsed()
        {
            if (_reportMode)
                return;
            var elapsed = DateTime.UtcNow - _startedUtc;
            string t = string.Format("{0:00}:{1:00}", (int)elapsed.TotalMinutes, elapsed.Seconds);
            _lblElapsed.Text = "زمان سپری‌شده: " + FigmaWindowsTheme.ToPersianDigits(t);
            // After 45 seconds without the end flag, the hint becomes a warning about a slow link;
            // nothing here turns it back.
            if (elapsed.TotalSeconds >= 45 && !_end)
            {
                _lblHint.Text = "هنوز در حال انجام است و ممکن است به‌خاطر کندی ارتباط بیشتر طول بکشد. می‌توانید ادامه را در پس‌زمینه بگذارید.";
                _lblHint.ForeColor = FigmaWindowsTheme.WarningText;
            }
        }

        /// <summary>
        /// Copies the list items as strings in display order; a missing list gives an empty array.
        /// </summary>
        public string[] GetLogLines()
        {
            if (_list == null)
                return new string[0];
            string[] arr = new string[_list.Items.Count];
            for (int i = 0; i < _list.Items.Count; i++)
                arr[i] = Convert.ToString(_list.Items[i]) ?? "";
            return arr;
        }

        /// <summary>
        /// Builds the summary from priorLines first, then the current list, with blanks dropped;
        /// when both are empty, a single placeholder chosen by ok is shown. It then stops the
        /// timer, fills the bar, hides the background button and shows the window again if it was
        /// hidden.
        /// </summary>
        public void PresentAsFinalReport(IEnumerable<string> priorLines, bool ok)
        {
            _reportMode = true;
            _allowClose = true;
            try { if (_elapsedTimer != null) _elapsedTimer.Stop(); } catch { }

            Text = "گزارش همگام‌سازی";
            var lines = new List<string>();
            if (priorLines != null)
                foreach (string l in priorLines)
                    if (!string.IsNullOrWhiteSpace(l)) lines.Add(l);

            foreach (string l in GetLogLines())
                if (!string.IsNullOrWhiteSpace(l)) lines.Add(l);

            // BeginUpdate and EndUpdate suppress repainting while the list is refilled; the
            // finally block keeps them paired if an add throws.
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                foreach (string l in lines)
                    _list.Items.Add(l);
                if (_list.Items.Count == 0)
                    _list.Items.Add(ok ? "همگام‌سازی بدون پیام اضافی به پایان رسید." : "همگام‌سازی متوقف شد.");
            }
            finally { _list.EndUpdate(); }

            if (_list.Items.Count > 0)
                _list.TopIndex = _list.Items.Count - 1;

            _progress.Style = ProgressBarStyle.Continuous;
            _progress.Value = 100;
            _lblProgress.Text = ok ? "همگام‌سازی به پایان رسید" : "همگام‌سازی با خطا متوقف شد";
            _lblProgress.ForeColor = ok ? FigmaWindowsTheme.Success : FigmaWindowsTheme.Error;
            _lblHint.Text = "گزارش رویدادهای همگام‌سازی در فهرست بالا آمده است.";
            _lblHint.ForeColor = FigmaWindowsTheme.TextSecondary;

            // Uses the same mm:ss format as UpdateElapsed, measured up to now as the total
            // duration.
            var total = DateTime.UtcNow - _startedUtc;
            string tl = string.Format("{0:00}:{1:00}", (int)total.TotalMinutes, total.Seconds);
            _lblElapsed.Text = "مدت کل: " + FigmaWindowsTheme.ToPersianDigits(tl);

            _btnBackground.Visible = false;
            _btnClose.Enabled = true;
            _btnClose.Text = "بستن گزارش";

            if (!Visible)
                Show();
            Activate();
        }

        /// <summary>
        /// Allows the close before calling Close so OnFormClosing lets it through; the timer is
        /// stopped and disposed, which ends the elapsed ticks.
        /// </summary>
        public void Finish()
        {
            _allowClose = true;
            try
            {
                if (_elapsedTimer != null)
                {
                    _elapsedTimer.Stop();
                    _elapsedTimer.Dispose();
                }
            }
            catch { }
            Close();
        }

        /// <summary>
        /// In report mode the window just closes; otherwise it hides while the worker keeps
        /// running, and the owner is told through BackgroundRequested.
        /// </summary>
        private void GoBackground()
        {
            if (_reportMode)
            {
                Finish();
                return;
            }
            Hide();
            BackgroundRequested?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close is intercepted, and only while closing is not yet allowed and the
            // form is not in report mode; closes from code or a system shutdown reach the base
            // handler.
            if (!_allowClose && !_reportMode && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                GoBackground();
                return;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Runs on the worker thread. Only the "SR" and "UP" codes poll; any other code finishes at
        /// once with an empty result.
        /// </summary>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            var ws = Convert.ToString(e.Argument);
            string lastWsMessage = "";
            int syntheticProgress = 0;

            if (ws == "SR" || ws == "UP")
            {
                int emptyPolls = 0;
                // The loop starts because _end is false and continues while the connection or SR
                // check is true even after _end is set; it exits at this test once _end is set and
                // both checks are false, or through cancel or one of the breaks below.
                while (!_end || Facad.Facad.WSConnected() || Facad.Facad.WSSRNeeded())
                {
                    try
                    {
                        // Cancellation is checked once per poll, so a CancelAsync request takes
                        // effect within about half a second.
                        if (_worker.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }

                        System.Threading.Thread.Sleep(500);
                        string wsMsg = Facad.Facad.WSGetEventMessage(ws);
                        bool connected = Facad.Facad.WSConnected();
                        bool srNeeded = Facad.Facad.WSSRNeeded();

                        // A changed message resets the silence counter and is reported. A parsed
                        // percent is capped at 99 so only the end paths report 100; otherwise
                        // synthetic progress grows by 2 per new message and caps at 95, so the
                        // third untagged message shows 6.
                        if (wsMsg != lastWsMessage)
                        {
                            lastWsMessage = wsMsg;
                            emptyPolls = 0;
                            int parsed = ExtractProgressPercent(wsMsg);
                            int display = parsed >= 0
                                ? Math.Min(parsed, 99)
                                : Math.Min(syntheticProgress += 2, 95);
                            _worker.ReportProgress(display, wsMsg ?? "");
                            continue;
                        }

                        // With no connection and no SR needed, the limit is 60 polls (about 30 s)
                        // for SCD and 8 (about 4 s) otherwise. At the limit, an empty message
                        // reports a no-items text plus the end marker, while a non-empty one exits
                        // without reporting again.
                        if (!connected && !srNeeded)
                        {
                            emptyPolls++;
                            int idleLimit = _function == "SCD" ? 60 : 8;
                            if (string.IsNullOrEmpty(wsMsg) && emptyPolls >= idleLimit)
                            {
                                _end = true;
                                _worker.ReportProgress(100, "موردی اضافه نشده است\nend");
                                break;
                            }
                            if (!string.IsNullOrEmpty(wsMsg) && emptyPolls >= idleLimit)
                            {
                                _end = true;
                                break;
                            }
                            continue;
                        }

                        // The counter is shared with the idle branch and rises only while the
                        // message stays unchanged. The limit is 1440 polls (about 12 minutes) when
                        // connected and 240 (about 2 minutes) when only SR is pending; reaching it
                        // reports 100 with a timeout line and the end marker.
                        emptyPolls++;
                        int connectedLimit = connected ? 1440 : 240;
                        if (emptyPolls >= connectedLimit)
                        {
                            _end = true;
                            _worker.ReportProgress(100, wsMsg + "\nزمان انتظار به پایان رسید — ارتباط کند یا قطع شده است\nend");
                            break;
                        }
                        // After about 20 s and again after about 60 s of an unchanged message, a
                        // waiting note is reported, with a percent one above synthetic progress,
                        // capped at 95.
                        if (emptyPolls == 40 || emptyPolls == 120)
                        {
                            _worker.ReportProgress(
                                Math.Min(syntheticProgress + 1, 95),
                                wsMsg + "\nدر حال انتظار پاسخ مرکز (ارتباط ممکن است کند باشد)…");
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // The last message seen becomes the worker's result.
            e.Result = lastWsMessage;
        }

        /// <summary>
        /// Finds the last progress tag, keeps its line up to the next newline, and reads the number
        /// between that line's last '(' and the following "%)". A tagged line ending "(42 %)" gives
        /// 42, and "(150%)" clamps to 100. A missing tag, missing brackets or a non-number gives
        /// -1.
        /// </summary>
        private static int ExtractProgressPercent(string full)
        {
            if (string.IsNullOrEmpty(full))
                return -1;
            int head = full.LastIndexOf("[پیشرفت]", StringComparison.Ordinal);
            if (head < 0)
                return -1;
            int nl = full.IndexOf('\n', head);
            string line = nl > head ? full.Substring(head, nl - head) : full.Substring(head);
            int open = line.LastIndexOf('(');
            int close = open >= 0 ? line.IndexOf("%)", open, StringComparison.Ordinal) : -1;
            if (open < 0 || close <= open)
                return -1;
            if (int.TryParse(line.Substring(open + 1, close - open - 1).Trim(), out int p))
                return Math.Max(0, Math.Min(100, p));
            return -1;
        }

        /// <summary>
        /// Runs on the UI thread. Each report replaces the whole list with the lines of the new
        /// message. An "end" line sets _end and is not shown, and the last line holding the
        /// progress tag becomes the status text with the tag removed.
        /// </summary>
        private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.UserState == null) return;
            string text = e.UserState.ToString();
            string percentLine = null;
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                foreach (string line in text.Split('\n'))
                {
                    if (line == "end")
                    {
                        _end = true;
                        continue;
                    }
                    if (string.IsNullOrEmpty(line))
                        continue;
                    _list.Items.Add(line);
                    if (line.IndexOf("[پیشرفت]", StringComparison.Ordinal) >= 0)
                        percentLine = line;
                }
            }
            finally
            {
                _list.EndUpdate();
            }

            if (_list.Items.Count > 0)
                _list.TopIndex = _list.Items.Count - 1;

            // With a tagged line, the bar becomes determinate and shows the reported percent.
            // Failing that, the end flag or a percent of 100 fills the bar. Otherwise the bar
            // stays a marquee and the status shows the last list line.
            int percent = e.ProgressPercentage;
            if (!string.IsNullOrEmpty(percentLine))
            {
                _progress.Style = ProgressBarStyle.Continuous;
                if (percent >= 0 && percent <= 100)
                    _progress.Value = percent;
                _lblProgress.Text = percentLine.Replace("[پیشرفت]", "").Trim();
            }
            else if (_end || percent >= 100)
            {
                _progress.Style = ProgressBarStyle.Continuous;
                _progress.Value = 100;
                _lblProgress.Text = "پایان این مرحله";
            }
            else
            {
                _progress.Style = ProgressBarStyle.Marquee;
                if (_list.Items.Count > 0)
                    _lblProgress.Text = Convert.ToString(_list.Items[_list.Items.Count - 1]);
                else
                    _lblProgress.Text = "در حال انجام عملیات…";
            }
        }

        /// <summary>
        /// Runs on the UI thread after DoWork returns or throws. It records the outcome first, then
        /// shows the error, cancelled or done state, disables the background button and enables
        /// close.
        /// </summary>
        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            WorkerFinished = true;
            WorkerCancelled = e.Cancelled;
            WorkerError = e.Error;

            try { if (_elapsedTimer != null) _elapsedTimer.Stop(); } catch { }

            if (e.Error != null)
            {
                _list.Items.Add(e.Error.Message);
                _lblProgress.Text = "خطا در همگام‌سازی";
                _lblHint.Text = "عملیات با خطا متوقف شد. جزئیات در فهرست بالا است.";
                _lblHint.ForeColor = FigmaWindowsTheme.Error;
            }
            else if (e.Cancelled)
            {
                _list.Items.Add("انصراف از انجام تراکنش");
                _lblProgress.Text = "لغو شد";
            }
            else
            {
                _progress.Style = ProgressBarStyle.Continuous;
                _progress.Value = 100;
                _lblProgress.Text = "این مرحله تمام شد";
                _lblHint.Text = "می‌توانید پنجره را ببندید؛ در صورت نیاز مرحله بعد به‌صورت خودکار ادامه می‌یابد.";
                _lblHint.ForeColor = FigmaWindowsTheme.TextSecondary;
            }

            _btnBackground.Enabled = false;
            _btnClose.Enabled = true;
            FireCompletedOnce();
        }

        /// <summary>
        /// The flag keeps Completed handlers from running more than once for this form.
        /// </summary>
        private void FireCompletedOnce()
        {
            if (_completedFired) return;
            _completedFired = true;
            Completed?.Invoke(this, EventArgs.Empty);
        }
    }
}
