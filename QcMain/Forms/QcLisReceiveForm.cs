/*
 * Shows a modal dialog that collects lab messages for one instrument, either live from a LIS host
 * or by reading journal files over a date range. It groups them into daily batches and lets the
 * user tick days and confirm them one at a time. Every incoming message goes into _messages under
 * _sync, because host callbacks can arrive on another thread and are marshalled back through Ui.
 * RebuildBatches copies that list, builds batches, reapplies any date shift and earlier ticks,
 * then BindGrid draws one row per batch with the batch in the row's Tag. ConfirmSelected opens a
 * confirmation form per ticked batch in sample-time order and adds the saves to SavedCount.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Lis;
using QcMain.Models;
using QcMain.Services;
using QcMain.Theme;

namespace QcMain.Forms
{
    /// <summary>
    /// The caller reads SavedCount after the dialog closes to learn how many daily controls were
    /// recorded during its lifetime.
    /// </summary>
    public class QcLisReceiveForm : Form
    {
        readonly QcDeviceSummary _device;
        readonly QcLisProfile _profile;
        /// <summary>
        /// Identifies the QC form whose existing daily controls mark rows as already done; it comes
        /// from the device's trimmed QcFormId, or from SafeFormId when that is blank or the device
        /// is null.
        /// </summary>
        readonly string _formId;
        /// <summary>
        /// Non-null only while live receiving runs, so it doubles as the "receiving" flag tested by
        /// ToggleReceive and ConfirmSelected.
        /// </summary>
        ILisHost _host;
        /// <summary>
        /// Every read and write of this list happens under _sync; RebuildBatches works on a copy so
        /// host threads can keep adding meanwhile.
        /// </summary>
        readonly List<LabMessage> _messages = new List<LabMessage>();
        readonly object _sync = new object();
        /// <summary>
        /// Replaced wholesale on each rebuild rather than edited in place; grid rows hold
        /// references to these objects through their Tag.
        /// </summary>
        IList<QcLisDailyBatch> _batches = new List<QcLisDailyBatch>();
        /// <summary>
        /// Machine names accepted once stay accepted for the life of the form, compared
        /// case-insensitively.
        /// </summary>
        readonly HashSet<string> _confirmedMachines = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int _savedCount;
        /// <summary>
        /// Day offset added to every batch's file date; null means rows keep their file dates, and
        /// each journal read resets it to null.
        /// </summary>
        int? _dateShift;

        TextBox _txtPatient;
        FigmaPersianDateField _dateFrom, _dateTo;
        Label _lblState;
        DataGridView _grid;
        TextBox _txtLog;
        FigmaRoundedButton _btnReceive, _btnConfirm;

        public QcLisReceiveForm(QcDeviceSummary device, QcLisProfile profile)
        {
            _device = device;
            _profile = profile;
            _formId = device != null && !string.IsNullOrWhiteSpace(device.QcFormId) ? device.QcFormId.Trim() : SafeFormId(device);

            Text = "دریافت از LIS";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = true;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.Sizable;
            // Journal mode gets the wider window because it adds the file date, machine and
            // warning columns.
            ClientSize = new Size(IsJournal ? 1200 : 900, 640);
            MinimumSize = new Size(780, 520);
            Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Regular);
            BackColor = FigmaWindowsTheme.Paper;

            BuildUi();
            // Disposes a still-running host when the dialog closes, so no callbacks target a
            // closed form.
            FormClosing += delegate { StopHost(); };
        }

        public int SavedCount { get { return _savedCount; } }
        /// <summary>
        /// Dereferences _profile without a null check, and the constructor already calls it, so a
        /// null profile throws while the form is being built.
        /// </summary>
        bool IsJournal { get { return _profile.Mode == QcLisReceiveMode.LabJournal; } }

        // ───────── ui

        void BuildUi()
        {
            var header = new FigmaModalHeader("دریافت از LIS", QcLisProfileStore.Summary(_profile), _device != null ? _device.InstrumentName ?? "" : "");
            Panel footer = BuildFooter();

            var top = new Panel { Dock = DockStyle.Top, Height = 84, Padding = new Padding(24, 10, 24, 4), RightToLeft = RightToLeft.No, BackColor = FigmaWindowsTheme.Paper };
            _txtPatient = new TextBox { Width = 180, Font = FigmaWindowsTheme.Font(9.5f), BorderStyle = BorderStyle.FixedSingle, RightToLeft = RightToLeft.Yes };
            // The patient code filters which messages become batches, so the grid is rebuilt when
            // the box loses focus or Enter is pressed.
            _txtPatient.Leave += delegate { RebuildBatches(); };
            _txtPatient.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) RebuildBatches(); };
            // For the saved-code and first-patient rules the box is read-only and only
            // informative; RebuildBatches passes a patient filter only under the AskEachTime rule.
            if (_profile.PatientRule == QcLisPatientRule.SavedCode)
            {
                _txtPatient.Text = _profile.PatientCode ?? "";
                _txtPatient.ReadOnly = true;
            }
            else if (_profile.PatientRule == QcLisPatientRule.FirstPatientOfDay)
            {
                _txtPatient.Text = "اولین بیمار هر روز";
                _txtPatient.ReadOnly = true;
            }
            top.Controls.Add(Inline("کد بیمار / نمونه کنترل", _txtPatient, top, 0));

            // بازه تاریخ فقط در حالت ژورنال
            if (IsJournal)
            {
                // The journal range defaults to the last 30 days up to today.
                string todayShamsi = QcLisBatchBuilder.ToShamsi(DateTime.Now);
                string monthAgo = QcLisBatchBuilder.ToShamsi(DateTime.Now.AddDays(-30));
                _dateFrom = new FigmaPersianDateField { Width = 140 };
                _dateFrom.DateValue = monthAgo;
                _dateTo = new FigmaPersianDateField { Width = 140 };
                _dateTo.DateValue = todayShamsi;
                top.Controls.Add(Inline("از تاریخ", _dateFrom, top, 200));
                top.Controls.Add(Inline("تا تاریخ", _dateTo, top, 360));
            }

            _lblState = new Label
            {
                Dock = DockStyle.Top, Height = 30, Padding = new Padding(24, 0, 24, 0),
                Font = FigmaWindowsTheme.Font(9f, FontStyle.Bold), ForeColor = FigmaWindowsTheme.Primary,
                RightToLeft = RightToLeft.Yes, BackColor = FigmaWindowsTheme.Paper,
                Text = IsJournal ? "بازه تاریخ را انتخاب کنید و «خواندن ژورنال» را بزنید." : "«شروع دریافت» را بزنید و نمونه کنترل را روی دستگاه اجرا کنید."
            };
            FigmaWindowsTheme.ApplyRtlLabel(_lblState);

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AutoGenerateColumns = false, RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = FigmaWindowsTheme.Paper, BorderStyle = BorderStyle.None,
                Font = FigmaWindowsTheme.Font(9.5f), RightToLeft = RightToLeft.Yes
            };
            // The checkbox must stay at column index 0: Grid_CellValueChanged, the double-click
            // handler and the selection logic all test ColumnIndex 0.
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Pick", HeaderText = "انتخاب", Width = 60 });
            // Columns are added conditionally, and BindGrid fills rows from a positional array in
            // the same conditional order, so any change here must be mirrored there.
            _grid.Columns.Add(TextCol("Date", IsJournal ? "تاریخ ثبت" : "تاریخ", 100));
            if (IsJournal) _grid.Columns.Add(TextCol("FileDate", "تاریخ فایل", 100));
            _grid.Columns.Add(TextCol("Time", "ساعت", 70));
            _grid.Columns.Add(TextCol("Sample", "کد نمونه", 140));
            _grid.Columns.Add(TextCol("Lot", "سریال در خروجی", 140));
            _grid.Columns.Add(TextCol("Count", "تعداد نتیجه", 90));
            // ژورنال چند دستگاهه است؛ ثبت روی همین دستگاه انتخاب‌شده
            if (IsJournal) _grid.Columns.Add(TextCol("Machine", "دستگاه", 110));
            _grid.Columns.Add(TextCol("State", "وضعیت روز", 170));
            // هشدار بلند است؛ ستونِ خودش است تا نام دستگاه و توضیح کامل دیده شود
            if (IsJournal)
            {
                var warn = TextCol("Warn", "هشدار تاریخ", 220);
                warn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                warn.MinimumWidth = 160;
                _grid.Columns.Add(warn);
            }
            _grid.ShowCellToolTips = true;
            _grid.CellValueChanged += Grid_CellValueChanged;
            if (IsJournal)
                _grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e)
                {
                    if (e.RowIndex >= 0 && e.ColumnIndex != 0)
                        AdjustDateFromRow(_grid.Rows[e.RowIndex].Tag as QcLisDailyBatch);
                };
            // Commits the checkbox edit as soon as it is clicked so CellValueChanged fires right
            // away instead of only when the user leaves the cell.
            _grid.CurrentCellDirtyStateChanged += delegate
            {
                if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            var gridPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 4, 24, 4), BackColor = FigmaWindowsTheme.Paper };
            gridPanel.Controls.Add(_grid);

            _txtLog = new TextBox
            {
                Dock = DockStyle.Bottom, Height = 96, Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Vertical, Font = FigmaWindowsTheme.Font(8.5f),
                BackColor = FigmaWindowsTheme.PageBg, BorderStyle = BorderStyle.None, RightToLeft = RightToLeft.Yes
            };
            var logPanel = new Panel { Dock = DockStyle.Bottom, Height = 104, Padding = new Padding(24, 0, 24, 8), BackColor = FigmaWindowsTheme.Paper };
            _txtLog.Dock = DockStyle.Fill;
            logPanel.Controls.Add(_txtLog);

            // Docked controls are laid out starting from the last one added, so the header takes
            // the top edge first, then the input panel and state label below it, the footer and
            // log take the bottom, and the grid fills what remains.
            Controls.Add(gridPanel);
            Controls.Add(logPanel);
            Controls.Add(_lblState);
            Controls.Add(top);
            Controls.Add(footer);
            Controls.Add(header);
        }

        Panel BuildFooter()
        {
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 72, Padding = new Padding(24, 16, 24, 16) };
            // Draws a one-pixel separator line along the footer's top edge.
            footer.Paint += delegate(object s, PaintEventArgs e)
            {
                using (var pen = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };
            // All footer buttons dock to one side, and the last one added is placed nearest that
            // edge, so the Add calls below are in reverse of the visible sequence.
            var close = new FigmaRoundedButton { Text = "بستن", Width = 88, Height = 42, Dock = DockStyle.Left };
            FigmaWindowsTheme.ApplyGhostButton(close);
            close.Click += delegate { Close(); };
            var sep = new Panel { Dock = DockStyle.Left, Width = 8 };

            _btnReceive = new FigmaRoundedButton { Text = IsJournal ? "خواندن ژورنال" : "شروع دریافت", Width = 140, Height = 42, Dock = DockStyle.Left };
            StyleReceiveButton(false);
            _btnReceive.Click += delegate { ToggleReceive(); };

            _btnConfirm = new FigmaRoundedButton { Text = "بررسی و تایید روزها", Width = 170, Height = 42, Dock = DockStyle.Right, Enabled = false };
            FigmaWindowsTheme.ApplyPrimaryButton(_btnConfirm);
            _btnConfirm.Click += delegate { ConfirmSelected(); };

            footer.Controls.Add(_btnConfirm);
            if (IsJournal)
            {
                // اصلاح تاریخ اختصاصی ژورنال است (فقط جابه‌جایی روز، فایل دست نمی‌خورد)
                var fix = new FigmaRoundedButton { Text = "تنظیم تاریخ", Width = 110, Height = 42, Dock = DockStyle.Left };
                FigmaWindowsTheme.ApplyTintedOutlineButton(fix, FigmaWindowsTheme.Primary);
                fix.Click += delegate
                {
                    var b = _grid.CurrentRow != null ? _grid.CurrentRow.Tag as QcLisDailyBatch : null;
                    if (b == null) { MessageBox.Show(this, "اول یک ردیف از جدول را انتخاب کنید.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                    AdjustDateFromRow(b);
                };
                // «همین آخرین فایل ژورنال» — فقط در حالت ژورنال
                var latest = new FigmaRoundedButton { Text = "دریافت آخرین فایل", Width = 140, Height = 42, Dock = DockStyle.Left };
                FigmaWindowsTheme.ApplyTintedOutlineButton(latest, FigmaWindowsTheme.Success);
                latest.Click += delegate { ReadLatestFile(); };
                footer.Controls.Add(fix);
                footer.Controls.Add(new Panel { Dock = DockStyle.Left, Width = 8 });
                footer.Controls.Add(latest);
                footer.Controls.Add(new Panel { Dock = DockStyle.Left, Width = 8 });
            }
            footer.Controls.Add(_btnReceive);
            footer.Controls.Add(sep);
            footer.Controls.Add(close);
            // Lets Escape close the dialog.
            CancelButton = close;
            return footer;
        }

        /// <summary>
        /// Reapplies the primary style first and then overrides its colours: red while receiving,
        /// green otherwise. Hover and pressed colours are set to the same fill so the flat button
        /// does not flash a theme colour.
        /// </summary>
        void StyleReceiveButton(bool receiving)
        {
            FigmaWindowsTheme.ApplyPrimaryButton(_btnReceive);
            Color color = receiving ? Color.FromArgb(220, 38, 38) : FigmaWindowsTheme.Success;
            _btnReceive.Height = 42;
            _btnReceive.BackColor = color;
            _btnReceive.HoverBackColor = receiving ? Color.FromArgb(185, 28, 28) : Color.FromArgb(43, 138, 71);
            _btnReceive.FlatAppearance.MouseOverBackColor = color;
            _btnReceive.FlatAppearance.MouseDownBackColor = color;
            _btnReceive.ForeColor = Color.White;
            _btnReceive.Invalidate();
        }

        // ───────── host

        void ToggleReceive()
        {
            // In journal mode the main button only reads files; the start/stop toggle applies to
            // live receiving alone.
            if (IsJournal)
            {
                ReadJournal();
                return;
            }
            if (_host != null)
            {
                StopHost();
                _btnReceive.Text = "شروع دریافت";
                StyleReceiveButton(false);
                _lblState.Text = "دریافت متوقف شد. روزهای بدون کنترل انتخاب شده‌اند؛ «بررسی و تایید روزها» را بزنید.";
                // Rebuilding after stopping picks up every message that arrived during the
                // session.
                RebuildBatches();
                return;
            }
            StartHost();
        }

        void StartHost()
        {
            // A device profile id that is not in the catalogue stops here with a warning and
            // leaves the form idle.
            QcLisDeviceProfile dp = QcLisDeviceCatalog.Find(_profile.DeviceProfileId);
            if (dp == null)
            {
                MessageBox.Show(this, "مدل دستگاه در تنظیم دریافت LIS مشخص نیست.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                _host = LisHostFactory.Create(dp, _profile);
                // Handlers are attached before Start so early trace and message events are not
                // lost; Trace and Error hop to the UI thread through Ui.
                _host.Trace += delegate(string t) { Ui(delegate { Log(t); }); };
                _host.Error += delegate(string t) { Ui(delegate { Log("خطا: " + t); }); };
                _host.MessageReceived += OnMessage;
                _host.Start();
                _btnReceive.Text = "پایان دریافت";
                StyleReceiveButton(true);
                _lblState.Text = "در حال دریافت از " + dp.DisplayName + "… نمونه کنترل را اجرا کنید و بعد «پایان دریافت» را بزنید.";
            }
            catch (Exception ex)
            {
                // Clears and disposes a host that was created but failed to start, so _host stays
                // null and the button still offers to start.
                StopHost();
                MessageBox.Show(this, "شروع دریافت ناموفق بود: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        void StopHost()
        {
            // Clears the field before disposing, so a repeated call or a later check of _host sees
            // no host even if Dispose throws; both teardown steps swallow their exceptions.
            ILisHost host = _host;
            _host = null;
            if (host == null) return;
            try { host.MessageReceived -= OnMessage; } catch { }
            try { host.Dispose(); } catch { }
        }

        /// <summary>
        /// May run on the host's thread: the message is stored under the lock at once, while
        /// logging and rebuilding are queued onto the UI thread. Live messages accumulate for the
        /// life of the form and are not cleared here.
        /// </summary>
        void OnMessage(LabMessage msg)
        {
            if (msg == null) return;
            lock (_sync)
                _messages.Add(msg);
            Ui(delegate
            {
                Log("نمونه " + (string.IsNullOrEmpty(msg.SampleCode) ? "(بدون کد)" : msg.SampleCode) + " — " + msg.Results.Count + " نتیجه");
                RebuildBatches();
            });
        }

        // ───────── ژورنال

        IQcLisJournalReader JournalReader()
        {
            // Returns null after warning the user when no reader is registered for the profile's
            // journal format; callers simply return on null.
            IQcLisJournalReader reader = QcLisJournalReaderRegistry.Find(_profile.JournalFormat);
            if (reader == null)
                MessageBox.Show(this, "قالب ژورنال در تنظیم دریافت LIS انتخاب نشده است.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return reader;
        }

        void ReadJournal()
        {
            IQcLisJournalReader reader = JournalReader();
            if (reader == null) return;
            DateTime? from = QcLisBatchBuilder.FromShamsi(_dateFrom.DateValue);
            DateTime? to = QcLisBatchBuilder.FromShamsi(_dateTo.DateValue);
            // An unparseable bound or a start after the end is rejected; equal bounds read a
            // single day.
            if (from == null || to == null || from.Value > to.Value)
            {
                MessageBox.Show(this, "بازه تاریخ معتبر نیست.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ReadJournalRange(reader, from.Value, to.Value);
        }

        // فقط آخرین روزِ ژورنال «این دستگاه» خوانده می‌شود، نه همه
        // فایل‌های بازه.
        void ReadLatestFile()
        {
            // Reads only the newest day found for this profile's machine, ignoring the date
            // fields, then moves both fields to that day so the form shows what was read.
            IQcLisJournalReader reader = JournalReader();
            if (reader == null) return;
            string machine = (_profile.JournalMachine ?? "").Trim();
            Cursor = Cursors.WaitCursor;
            DateTime? latest;
            // The finally block restores the cursor even if the reader throws; such an exception
            // is not caught here.
            try { latest = reader.LatestDay(_profile.JournalFolder, machine); }
            finally { Cursor = Cursors.Default; }
            if (latest == null)
            {
                MessageBox.Show(this, "فایل ژورنالی در پوشه پیدا نشد.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string day = QcLisBatchBuilder.ToShamsi(latest.Value);
            _dateFrom.DateValue = day;
            _dateTo.DateValue = day;
            // A failed read has already shown its own error, so nothing more is asked.
            if (!ReadJournalRange(reader, latest.Value, latest.Value)) return;
            Log("آخرین فایل ژورنال: " + day);

            int loaded;
            lock (_sync) loaded = _messages.Count;
            // A date question is needed only when something was loaded and the file is not from
            // today. If the user cancels, the file dates stand, because ReadJournalRange already
            // cleared any shift.
            if (loaded == 0 || latest.Value.Date == DateTime.Today) return;
            // تاریخ فایل با تاریخ روز هم‌خوانی ندارد: می‌شود به تاریخ دیگری ثبت کرد.
            string todayShamsi = QcLisBatchBuilder.ToShamsi(DateTime.Today);
            DateTime? pick = AskDate("ثبت آخرین فایل ژورنال",
                "آخرین فایل ژورنال مربوط به تاریخ " + day + " است و با تاریخ امروز سیستم (" + todayShamsi + ") یکی نیست." + Environment.NewLine
                + "این داده برای چه تاریخی ثبت شود؟", todayShamsi);
            if (pick == null)
            {
                Log("تاریخ فایل (" + day + ") برای ثبت نگه داشته شد.");
                return;
            }
            // Example: a latest file 3 days old and a chosen date of today give a shift of +3;
            // picking an earlier date gives a negative shift, and AskDate never returns a day
            // after today.
            SetDateShift((int)(pick.Value.Date - latest.Value.Date).TotalDays);
        }

        // یک ردیف ممکن است با تاریخ فایلش اختلاف داشته باشد؛ اختلاف روز
        // روی همه ردیف‌ها اعمال می‌شود.
        void AdjustDateFromRow(QcLisDailyBatch b)
        {
            if (b == null) return;
            DateTime? pick = AskDate("تنظیم تاریخ ثبت",
                "تاریخ فایل این ردیف: " + b.FileShamsiDate + "   ·   کد نمونه: " + b.SampleCode + Environment.NewLine
                + "تاریخ درست این نمونه را انتخاب کنید؛ همین اختلاف روز روی همه ردیف‌های جدول اعمال می‌شود.", b.ShamsiDate);
            if (pick == null) return;
            // Example: a row whose file day is the 10th, moved to the 12th, gives shift +2, which
            // is then applied to every row and not only this one.
            int shift = (int)(pick.Value.Date - b.FileDay).TotalDays;
            // اگر جابه‌جایی هر ردیفی را به بعد از امروز ببرد، تغییر اعمال نمی‌شود.
            int future = _batches.Count(x => x.FileDay.AddDays(shift) > DateTime.Today);
            if (future > 0)
            {
                MessageBox.Show(this, "با این تغییر (" + shift + " روز)، تاریخ ثبت " + future + " ردیف به بعد از امروز می‌رود؛ تغییر اعمال نشد."
                    + Environment.NewLine + Environment.NewLine + "اگر فقط تاریخ بعضی فایل‌ها اشتباه است، «از تاریخ» و «تا تاریخ» را فقط روی همان فایل بگذارید، دوباره بخوانید و بعد تاریخ را تنظیم کنید.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            SetDateShift(shift);
        }

        // تاریخ فایل‌ها به‌عنوان تاریخ ثبت تأیید/جابه‌جا می‌شود.
        void SetDateShift(int days)
        {
            _dateShift = days;
            // Emptying the batch list first means RebuildBatches finds no earlier ticks to
            // restore, so every row starts from the selection the rebuilt batch carries for its
            // new date.
            _batches = new List<QcLisDailyBatch>();
            RebuildBatches();
            Log(days == 0
                ? "تاریخ فایل‌ها به‌عنوان تاریخ ثبت تایید شد."
                : "تاریخ ثبت همه ردیف‌ها " + Math.Abs(days) + " روز " + (days > 0 ? "جلوتر" : "عقب‌تر") + " از تاریخ فایل تنظیم شد.");
            _lblState.Text = "تاریخ ثبت تنظیم شد؛ ردیف‌ها را بررسی کنید و «بررسی و تایید روزها» را بزنید.";
        }

        // پرسیدن تاریخ ثبت (شمسی)؛ تاریخ بعد از امروز پذیرفته نمی‌شود.
        DateTime? AskDate(string title, string message, string defaultShamsi)
        {
            // Builds a small modal with fixed coordinates; it returns the chosen date only when
            // the OK handler accepted it, and null on cancel or when the window is closed.
            using (var dlg = new Form())
            {
                dlg.Text = title;
                dlg.RightToLeft = RightToLeft.Yes;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MinimizeBox = false;
                dlg.MaximizeBox = false;
                dlg.ShowInTaskbar = false;
                dlg.ClientSize = new Size(460, 190);
                dlg.Font = FigmaWindowsTheme.Font(9.5f);
                dlg.BackColor = FigmaWindowsTheme.Paper;
                var label = new Label { Text = message, Location = new Point(16, 14), Size = new Size(428, 64), RightToLeft = RightToLeft.Yes, TextAlign = ContentAlignment.TopRight };
                var date = new FigmaPersianDateField { Location = new Point(244, 86), Width = 200 };
                date.DateValue = defaultShamsi ?? "";
                var ok = new FigmaRoundedButton { Text = "تایید", Size = new Size(110, 40), Location = new Point(334, 138) };
                FigmaWindowsTheme.ApplyPrimaryButton(ok);
                var cancel = new FigmaRoundedButton { Text = "انصراف", Size = new Size(96, 40), Location = new Point(228, 138) };
                FigmaWindowsTheme.ApplyGhostButton(cancel);
                cancel.Click += delegate { dlg.DialogResult = DialogResult.Cancel; dlg.Close(); };
                DateTime picked = DateTime.Today;
                ok.Click += delegate
                {
                    DateTime parsed;
                    // Returning without setting DialogResult keeps the dialog open, so an invalid
                    // or future date must be corrected or cancelled.
                    if (!FigmaPersianDateField.TryParse(date.DateValue, out parsed))
                    { MessageBox.Show(dlg, "تاریخ معتبر نیست.", title, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    if (parsed.Date > DateTime.Today)
                    { MessageBox.Show(dlg, "تاریخ ثبت نمی‌تواند بعد از امروز باشد.", title, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    picked = parsed.Date;
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                };
                dlg.Controls.Add(label);
                dlg.Controls.Add(date);
                dlg.Controls.Add(ok);
                dlg.Controls.Add(cancel);
                dlg.CancelButton = cancel;
                return dlg.ShowDialog(this) == DialogResult.OK ? picked : (DateTime?)null;
            }
        }

        /// <summary>
        /// Replaces all messages with the journal contents for the range instead of appending. It
        /// returns false only when an exception occurs; an empty result still counts as success.
        /// </summary>
        bool ReadJournalRange(IQcLisJournalReader reader, DateTime from, DateTime to)
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                // جابه‌جایی تاریخ قبلی با هر خواندن پاک می‌شود
                _dateShift = null;
                _txtLog.Clear();
                string machine = (_profile.JournalMachine ?? "").Trim();
                // The filter message is logged only for readers that support filtering by machine;
                // a blank machine name means every machine in the folder is read.
                if (reader.SupportsMachineFilter)
                    Log(string.IsNullOrEmpty(machine)
                        ? "فیلتر دستگاه تعیین نشده؛ داده همه دستگاه‌های این پوشه خوانده می‌شود."
                        : "فقط داده دستگاه «" + machine + "» خوانده می‌شود.");

                // The reader receives Log as a callback for its own progress lines.
                IList<LabMessage> read = reader.Read(_profile.JournalFolder, from, to, machine, Log);
                // When the user declines the machine warning, the read is discarded, and the
                // existing messages are still replaced, so the grid ends up empty.
                if (!ConfirmJournalMachines(read))
                {
                    read = new List<LabMessage>();
                    Log("داده ژورنال کنار گذاشته شد چون دستگاه ژورنال تایید نشد.");
                }
                lock (_sync)
                {
                    _messages.Clear();
                    _messages.AddRange(read);
                }
                Log(read.Count + " پیام از ژورنال خوانده شد.");
                RebuildBatches();
                // Rows with date warnings are counted for the state label, which reports them as
                // not selected.
                int warned = _batches.Count(b => b.HasWarnings);
                _lblState.Text = _batches.Count == 0
                    ? "در این بازه نمونه کنترلی با این کد پیدا نشد."
                    : "روزهای بدون کنترل انتخاب شده‌اند؛ «بررسی و تایید روزها» را بزنید." +
                      (warned > 0 ? "  " + warned + " نمونه هشدار تاریخ دارد و انتخاب نشده است." : "") +
                      "  برای اصلاح تاریخ، روی یک ردیف دوبار کلیک کنید.";
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "خواندن ژورنال ناموفق بود: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        // ژورنال ممکن است داده چند دستگاه را داشته باشد؛ نام هر دستگاه با
        // دستگاه انتخاب‌شده سنجیده می‌شود و فقط با تایید کاربر ادامه می‌دهد.
        // هر نام پس از تایید در همین صفحه دوباره پرسیده نمی‌شود.
        bool ConfirmJournalMachines(IList<LabMessage> read)
        {
            // Only distinct, non-blank names not already accepted are checked; messages without a
            // device name never trigger a question.
            var machines = read.Select(m => (m.DeviceName ?? "").Trim())
                               .Where(n => n.Length > 0 && !_confirmedMachines.Contains(n))
                               .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var warnings = new List<string>();
            foreach (var name in machines)
            {
                QcLisMachineCheck check = QcLisMachineCheckService.Check(_device, name);
                // Names that pass the check are remembered at once, even if another name later
                // makes the user decline.
                if (!check.NeedsConfirm)
                {
                    _confirmedMachines.Add(name);
                    continue;
                }
                warnings.Add("•  " + name + ": " + check.Describe());
                Log("هشدار دستگاه ژورنال «" + name + "»: " + check.Describe());
            }
            if (warnings.Count == 0) return true;

            string here = _device != null ? _device.InstrumentName ?? "" : "";
            string msg = "ممکن است داده ژورنال مربوط به دستگاه دیگری باشد:" + Environment.NewLine
                + Environment.NewLine + string.Join(Environment.NewLine, warnings) + Environment.NewLine + Environment.NewLine
                + "مطمئنید این داده برای «" + here + "» است و ادامه می‌دهید؟";
            // A single Yes/No covers all flagged names, with No as the default. Declining leaves
            // the flagged names unaccepted, so they are asked about again on the next read.
            if (MessageBox.Show(this, msg, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return false;
            // Accepting records every name from this round, including the ones that passed without
            // a warning.
            foreach (var name in machines) _confirmedMachines.Add(name);
            return true;
        }

        // ───────── batches

        void RebuildBatches()
        {
            List<LabMessage> snapshot;
            // Copies the messages under the lock so building never runs while a host thread is
            // adding to the list.
            lock (_sync) snapshot = _messages.ToList();

            string patient = _profile.PatientRule == QcLisPatientRule.AskEachTime ? (_txtPatient.Text ?? "").Trim() : null;
            // Under AskEachTime an empty code shows no rows at all rather than every sample; the
            // hint appears only when messages are waiting.
            if (_profile.PatientRule == QcLisPatientRule.AskEachTime && string.IsNullOrEmpty(patient))
            {
                _batches = new List<QcLisDailyBatch>();
                BindGrid();
                if (snapshot.Count > 0)
                    _lblState.Text = "کد بیمار یا نمونه کنترل را وارد کنید تا نمونه‌ها مشخص شوند.";
                return;
            }

            // Remembers each current row's tick by Key so a rebuild caused by new messages or a
            // new patient code keeps the user's choices. If two batches share a key, the later one
            // wins.
            var keepSelection = new Dictionary<string, bool>();
            foreach (var b in _batches)
                keepSelection[Key(b)] = b.Selected;

            // The shift is reapplied after each build because Build produces rows from the raw
            // file dates again.
            _batches = QcLisBatchBuilder.Build(snapshot, _profile, patient);
            // تاریخ جابه‌جاشده در هر بازسازی دوباره اعمال می‌شود
            if (_dateShift != null)
                QcLisBatchBuilder.ApplyDateShift(_batches, _dateShift.Value);
            // کنترل روزانه‌ای که از قبل برای همین دستگاه و همین صفحه QC ثبت شده علامت می‌خورد.
            QcLisBatchBuilder.MarkExistingControl(_batches, _device != null ? _device.InstrumentCode : "", _formId);
            // Restoration runs last, so an earlier tick or untick overrides the selection a
            // rebuilt batch comes with.
            foreach (var b in _batches)
            {
                bool old;
                if (keepSelection.TryGetValue(Key(b), out old))
                    b.Selected = old;
            }
            BindGrid();
        }

        void BindGrid()
        {
            _grid.Rows.Clear();
            foreach (var b in _batches)
            {
                // Cell order must match the conditional column order set up in BuildUi, because
                // Rows.Add fills columns by position.
                var cells = new List<object>
                {
                    b.Selected,
                    FigmaWindowsTheme.ToPersianDigits(b.ShamsiDate)
                };
                if (IsJournal) cells.Add(FigmaWindowsTheme.ToPersianDigits(b.FileShamsiDate));
                cells.Add(b.SampleTime.ToString("HH:mm", CultureInfo.InvariantCulture));
                cells.Add(b.SampleCode);
                cells.Add(b.LotCandidate);
                cells.Add(b.Message.Results.Count(r => r.IsReportable).ToString());
                if (IsJournal)
                    cells.Add(string.IsNullOrWhiteSpace(b.Message.DeviceName) ? "نامشخص" : b.Message.DeviceName);
                // A registration day after today replaces the control text, and the date-adjusted
                // and warning notes are appended after it.
                string state = b.HasControl ? "کنترل این روز ثبت شده" : "بدون کنترل روزانه";
                if (b.Day > DateTime.Today) state = "تاریخ ثبت بعد از امروز است";
                if (b.DateChangedByUser) state += " · تاریخ تنظیم شد";
                if (b.HasWarnings) state += " · نیاز به بررسی تاریخ";
                cells.Add(state);
                if (IsJournal)
                    cells.Add(b.HasWarnings ? b.Warnings[0] + (b.Warnings.Count > 1 ? "  (+" + (b.Warnings.Count - 1) + ")" : "") : "");
                int rowIndex = _grid.Rows.Add(cells.ToArray());
                DataGridViewRow row = _grid.Rows[rowIndex];
                row.Tag = b;
                // The warning colouring takes priority over the greyed text used for days that
                // already have a control.
                if (b.HasWarnings)
                {
                    row.DefaultCellStyle.BackColor = FigmaWindowsTheme.WarningBg;
                    row.DefaultCellStyle.ForeColor = Color.FromArgb(138, 75, 8);
                    string all = string.Join(Environment.NewLine, b.Warnings);
                    foreach (DataGridViewCell c in row.Cells) c.ToolTipText = all;
                }
                else if (b.HasControl)
                {
                    row.DefaultCellStyle.ForeColor = FigmaWindowsTheme.TextTertiary;
                }
                // تاریخ دستی شده: هایلایت مستقل (با رنگ هشدار قاطی نشود)
                if (b.DateChangedByUser)
                {
                    DataGridViewCell dateCell = row.Cells["Date"];
                    dateCell.Style.Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Bold);
                    dateCell.Style.ForeColor = FigmaWindowsTheme.Primary;
                }
            }
            // The confirm button is enabled only while at least one row is ticked.
            _btnConfirm.Enabled = _batches.Any(b => b.Selected);
        }

        void Grid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Only checkbox edits on data rows matter here; header and other columns are ignored.
            if (e.RowIndex < 0 || e.ColumnIndex != 0) return;
            var b = _grid.Rows[e.RowIndex].Tag as QcLisDailyBatch;
            if (b == null) return;
            bool picked = Convert.ToBoolean(_grid.Rows[e.RowIndex].Cells[0].Value);
            // Resetting the cell to false raises this handler again with picked false, and that
            // second call clears the batch's Selected flag.
            if (picked && b.Day > DateTime.Today)
            {
                _grid.Rows[e.RowIndex].Cells[0].Value = false;
                MessageBox.Show(this, "تاریخ ثبت این ردیف بعد از امروز است؛ اول با دوبار کلیک تاریخ را تنظیم کنید.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            b.Selected = picked;
            _btnConfirm.Enabled = _batches.Any(x => x.Selected);
        }

        void ConfirmSelected()
        {
            // The live host is stopped first so no incoming message triggers a rebuild that would
            // swap _batches while the confirmation dialogs work on the chosen batches.
            if (_host != null)
            {
                StopHost();
                _btnReceive.Text = "شروع دریافت";
                StyleReceiveButton(false);
            }
            // Confirmation proceeds in sample-time order.
            List<QcLisDailyBatch> chosen = _batches
                .Where(b => b.Selected)
                .OrderBy(b => b.SampleTime)
                .ToList();
            if (chosen.Count == 0) return;

            IList<QcILisRow> mapping = QcILisStore.GetForInstrument(_device != null ? _device.InstrumentCode : "");
            // بدون نگاشت تست LIS نتیجه‌ها فقط با نام کوتاه تست تطبیق داده می‌شوند —
            // قبل از تایید هشدار بده
            if (mapping.Count(m => m.Active) == 0)
            {
                if (MessageBox.Show(this, "برای این دستگاه نگاشت تست LIS تعریف نشده و نتیجه‌ها فقط با نام کوتاه تست تطبیق داده می‌شوند. ادامه می‌دهید؟",
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
            }
            int saved = 0;
            int ignored = 0;
            foreach (QcLisDailyBatch b in chosen)
            {
                DialogResult result;
                using (var confirm = new QcLisDailyConfirmForm(_device, _profile, b, mapping))
                    result = confirm.ShowDialog(this);
                // OK counts as saved and marks the day as controlled; Ignore just unticks the row.
                // Any other result stops the loop, and the remaining batches stay ticked for a
                // later try.
                if (result == DialogResult.OK)
                {
                    saved++;
                    b.Selected = false;
                    b.HasControl = true;
                }
                else if (result == DialogResult.Ignore)
                {
                    ignored++;
                    b.Selected = false;
                }
                else
                    break;
            }
            _savedCount += saved;
            // BindGrid, not RebuildBatches, is used so the HasControl flags set in this loop show
            // without rebuilding the batches.
            BindGrid();
            _lblState.Text = saved + " کنترل روزانه ثبت شد" + (ignored > 0 ? "، " + ignored + " نمونه رد شد." : ".");
        }

        // ───────── helpers

        void Log(string text)
        {
            // Skips logging once the log box is gone, since queued host callbacks can still arrive
            // while the form is closing.
            if (_txtLog == null || _txtLog.IsDisposed) return;
            _txtLog.AppendText(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + text + Environment.NewLine);
        }

        /// <summary>
        /// Runs the action directly on the UI thread, or queues it with BeginInvoke from other
        /// threads. Exceptions raised when the handle disappears between the disposal check and the
        /// call are swallowed, and the action is dropped.
        /// </summary>
        void Ui(Action action)
        {
            if (IsDisposed || Disposing) return;
            try
            {
                if (InvokeRequired) BeginInvoke((Delegate)action);
                else action();
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// The key is the file date, sample code and time to the second. It deliberately ignores
        /// the shifted date, so a row keeps its identity when the shift changes.
        /// </summary>
        static string Key(QcLisDailyBatch b)
        {
            return b.FileShamsiDate + "|" + b.SampleCode + "|" + b.SampleTime.ToString("HHmmss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Falls back to "1" when the wizard type yields no id or the conversion throws.
        /// </summary>
        static string SafeFormId(QcDeviceSummary device)
        {
            try
            {
                string id = QcFormMetadata.ToFormId(device != null ? device.WizardType : null);
                if (!string.IsNullOrWhiteSpace(id)) return id;
            }
            catch { }
            return "1";
        }

        /// <summary>
        /// Places the panel from the parent's right edge: with field width 180 the panel is 188
        /// wide, so an offset of 0 gives x = width − 24 − 188. The top-right anchor keeps that
        /// right-hand gap when the parent is later resized.
        /// </summary>
        static Panel Inline(string caption, Control field, Panel parent, int offsetFromRight)
        {
            var panel = new Panel { Size = new Size(field.Width + 8, 66), RightToLeft = RightToLeft.No, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            var label = new Label { Text = caption, Dock = DockStyle.Top, Height = 20, Font = FigmaWindowsTheme.Font(8.5f, FontStyle.Bold), ForeColor = FigmaWindowsTheme.TextTertiary, RightToLeft = RightToLeft.Yes };
            FigmaWindowsTheme.ApplyRtlLabel(label);
            field.Location = new Point(0, 24);
            field.Height = 32;
            panel.Controls.Add(field);
            panel.Controls.Add(label);
            panel.Location = new Point(parent.ClientSize.Width - parent.Padding.Right - panel.Width - offsetFromRight, parent.Padding.Top);
            return panel;
        }

        /// <summary>
        /// Columns are read-only and unsortable, so rows stay in the order BindGrid added them.
        /// </summary>
        static DataGridViewTextBoxColumn TextCol(string name, string header, int width)
        {
            return new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable };
        }
    }
}
