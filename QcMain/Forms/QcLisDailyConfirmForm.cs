/*
 * Implements a modal dialog for confirming one daily control sample read from an LIS file. The
 * constructor indexes the test-to-LIS-code mappings and builds the layout, and data loading waits
 * until the form is first shown. Loading fills the source and date fields, resolves a run number
 * and lists the lab's serums. It then picks a serum from the serial found in the output, falling
 * back to the lab default. Choosing a serum rebuilds the result grid by matching each configured
 * test against the batch's reportable results. Confirm validates the serum, date and results, asks
 * for a final yes, and inserts one record built from every grid line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Lis;
using QcMain.Models;
using QcMain.Services;
using QcMain.Theme;
using WSConnector;

namespace QcMain.Forms
{
    /// <summary>
    /// تاییدیه روزانه: هرچه از فایل LIS خوانده شده نمایش می‌دهد، سرم مرجع و تاریخ را پیشنهاد می‌کند و تنها پس از تایید
    /// دادهٔ کنترل را از طریق همان روش‌های استاندارد ذخیره می‌کند.
    /// </summary>
    public class QcLisDailyConfirmForm : Form
    {
        /// <summary>
        /// Captures the first signed number, whose decimal part may follow '.', ',' or '/'. For "H
        /// 4/25 mg" the match is "4/25", which NormalizeValue turns into "4.25".
        /// </summary>
        private static readonly Regex NumberPattern = new Regex(@"-?\d+(?:[.,/]\d+)?", RegexOptions.Compiled);

        private readonly QcDeviceSummary _device;
        private readonly QcLisProfile _profile;
        private readonly QcLisDailyBatch _batch;
        /// <summary>
        /// Test code to the LIS codes mapped to it, kept in mapping order. Keys are trimmed and
        /// compared case-insensitively, so "glu" and "GLU" share one list.
        /// </summary>
        private readonly Dictionary<string, List<string>> _lisCodesByTest =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Unit id to unit name cache, filled once by EnsureUnitMap and read by ResolveUnit.
        /// </summary>
        private readonly Dictionary<string, string> _unitMap = new Dictionary<string, string>();
        private readonly string _labCode;
        private readonly string _formId;
        /// <summary>
        /// Grid rows for the selected serum. ResultLine raises no change events, so edits are
        /// pushed back to the grid with ResetItem.
        /// </summary>
        private readonly BindingList<ResultLine> _lines = new BindingList<ResultLine>();

        /// <summary>
        /// Run number shown to the user and saved, paired with _runDate, the shamsi date it was
        /// resolved for. Confirm compares the final date with _runDate to decide whether the run
        /// must be resolved again.
        /// </summary>
        private string _run;
        private string _runDate;
        /// <summary>
        /// Stays false until LoadData finishes, so date-change events raised while the first date
        /// is being set do not trigger a second run lookup.
        /// </summary>
        private bool _loaded;

        private TextBox _txtDevice;
        private FigmaPersianDateField _dateField;
        private FigmaComboBox _cboSerum;
        private TextBox _txtLevel;
        private TextBox _txtLot;
        private TextBox _txtRun;
        private Label _lblStatus;
        private DataGridView _grid;
        private CheckBox _chkDateOk;

        public QcLisDailyConfirmForm(QcDeviceSummary device, QcLisProfile profile,
                                     QcLisDailyBatch batch, IList<QcILisRow> mappings)
        {
            _device = device;
            // A null profile is replaced by a default built from the device's instrument code, so
            // PatientHint always has a profile to describe.
            _profile = profile ?? QcLisProfile.CreateDefault(device != null ? device.InstrumentCode : "");
            _batch = batch;
            _labCode = SafeLabCode();
            _formId = ResolveFormId(device);
            // Mappings are indexed before any results are matched, because FindResult reads
            // _lisCodesByTest when a serum is bound.
            IndexMappings(mappings);

            Text = "تایید کنترل روزانه از LIS";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = true;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.Sizable;
            // The extra 100 pixels of height leave room for the date warning panel, which is added
            // only when HasDateWarnings is true.
            ClientSize = new Size(940, HasDateWarnings ? 780 : 680);
            MinimumSize = new Size(800, 560);
            Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Regular);
            BackColor = FigmaWindowsTheme.Paper;

            BuildUi();
            // LoadData is deferred to Shown so the controls it fills already exist and its
            // failures can be written to the status label.
            Shown += (s, e) => LoadData();
        }

        private void BuildUi()
        {
            var header = new FigmaModalHeader(
                "تایید کنترل روزانه از LIS",
                "نتایج دریافتی را بررسی کنید. " + PatientHint(_profile) + " تا تایید شما چیزی در پایگاه ذخیره نمی‌شود.",
                _device?.InstrumentName ?? "");
            var footer = BuildFooter();

            var info = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 200,
                ColumnCount = 2,
                RowCount = 3,
                Padding = new Padding(24, 12, 24, 4),
                RightToLeft = RightToLeft.Yes,
                BackColor = FigmaWindowsTheme.Paper,
            };
            info.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            info.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // Three fixed 60-pixel rows fill most of the 200-pixel panel; the remainder is taken
            // by the top and bottom padding.
            for (var i = 0; i < 3; i++) info.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));

            _txtDevice = ReadOnlyBox();
            // The date can only be edited when the batch carries date warnings; otherwise the date
            // read from the file is used as it is.
            _dateField = new FigmaPersianDateField { Enabled = HasDateWarnings };
            _dateField.DateChanged += (s, e) => OnDateChanged();
            _cboSerum = new FigmaComboBox();
            _cboSerum.SelectedIndexChanged += (s, e) => OnSerumChanged();
            _txtLevel = ReadOnlyBox();
            _txtLot = ReadOnlyBox();
            _txtRun = ReadOnlyBox();

            info.Controls.Add(Field("دستگاه", _txtDevice), 0, 0);
            info.Controls.Add(Field(HasDateWarnings ? "تاریخ کنترل (قابل اصلاح)" : "تاریخ", _dateField), 1, 0);
            info.Controls.Add(Field("سرم کنترل (سریال)", _cboSerum), 0, 1);
            info.Controls.Add(Field("Level", _txtLevel), 1, 1);
            info.Controls.Add(Field("نمونه / سریال خوانده‌شده از خروجی", _txtLot), 0, 2);
            info.Controls.Add(Field("Run", _txtRun), 1, 2);

            _lblStatus = new Label
            {
                Dock = DockStyle.Top,
                Height = 40,
                Padding = new Padding(24, 0, 24, 0),
                Font = FigmaWindowsTheme.Font(8.5f, FontStyle.Regular),
                ForeColor = FigmaWindowsTheme.TextSecondary,
                RightToLeft = RightToLeft.Yes,
                BackColor = FigmaWindowsTheme.Paper,
            };
            FigmaWindowsTheme.ApplyRtlLabel(_lblStatus);

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoGenerateColumns = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                EditMode = DataGridViewEditMode.EditOnEnter,
                BackgroundColor = FigmaWindowsTheme.Paper,
                BorderStyle = BorderStyle.None,
                Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Regular),
                RightToLeft = RightToLeft.Yes,
            };
            _grid.Columns.Add(Col("TestName", "تست", 170, true));
            _grid.Columns.Add(Col("MetudeName", "روش", 130, true));
            _grid.Columns.Add(Col("LisCode", "کد LIS", 100, true));
            // Value is the only editable column; an edited cell is re-normalized and re-checked in
            // RefreshStatus when editing ends.
            _grid.Columns.Add(Col("Value", "نتیجه", 100, false)); // قابل اصلاح
            _grid.Columns.Add(Col("Unit", "واحد", 80, true));
            _grid.Columns.Add(Col("Range", "محدوده مجاز", 120, true));
            _grid.Columns.Add(Col("Status", "وضعیت", 130, true));
            _grid.CellEndEdit += (s, e) => RefreshStatus(e.RowIndex);
            _grid.DataSource = _lines;

            var gridHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 4, 24, 8), BackColor = FigmaWindowsTheme.Paper };
            gridHost.Controls.Add(_grid);

            // Docked controls are laid out from the last added to the first. The header, added
            // last, takes the top edge, the footer takes the bottom, and the grid host added first
            // fills whatever space remains.
            Controls.Add(gridHost);
            Controls.Add(_lblStatus);
            if (HasDateWarnings) Controls.Add(BuildDateWarning());
            Controls.Add(info);
            Controls.Add(footer);
            Controls.Add(header);
        }

        /// <summary>
        /// True when the batch reports date warnings or a user-changed date. It decides the form
        /// height, whether the date field is enabled, whether the warning panel exists, and whether
        /// Confirm demands the check box.
        /// </summary>
        private bool HasDateWarnings => _batch != null && (_batch.HasWarnings || _batch.DateChangedByUser);

        private Panel BuildDateWarning()
        {
            var lines = new List<string>();
            if (_batch.DateChangedByUser)
                lines.Add("تاریخ ثبت توسط کاربر از تاریخ فایل (" + _batch.FileShamsiDate + ") به " + _batch.ShamsiDate + " تغییر داده شده است.");
            lines.AddRange(_batch.Warnings);

            // The height grows 20 pixels per warning line, capped before the fixed 52 for padding
            // and check box. Two lines give min(132, 64) + 52 = 116; six lines give min(132, 144)
            // + 52 = 184.
            var host = new Panel { Dock = DockStyle.Top, Height = Math.Min(132, 24 + lines.Count * 20) + 52, Padding = new Padding(24, 4, 24, 4), BackColor = FigmaWindowsTheme.Paper };
            var box = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 6, 12, 6), BackColor = FigmaWindowsTheme.WarningBg };
            box.Paint += (s, e) =>
            {
                using (var pen = new Pen(FigmaWindowsTheme.WarningBorder))
                    e.Graphics.DrawRectangle(pen, 0, 0, box.Width - 1, box.Height - 1);
            };
            var text = new Label
            {
                Dock = DockStyle.Fill,
                Font = FigmaWindowsTheme.Font(8.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(138, 75, 8),
                RightToLeft = RightToLeft.Yes,
                BackColor = Color.Transparent,
                Text = "!  تاریخ این نمونه نیاز به بررسی دارد (ممکن است ساعت کامپیوتر یا دستگاه تغییر کرده باشد):" + Environment.NewLine +
                       "•  " + string.Join(Environment.NewLine + "•  ", lines),
            };
            FigmaWindowsTheme.ApplyRtlLabel(text);

            // This check box exists only when the warning panel is built, which is why Confirm
            // tests it for null.
            _chkDateOk = new CheckBox
            {
                Dock = DockStyle.Bottom,
                Height = 26,
                Text = "تاریخ را بررسی کردم و تایید می‌کنم",
                Font = FigmaWindowsTheme.Font(9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(138, 75, 8),
                RightToLeft = RightToLeft.Yes,
                BackColor = Color.Transparent
            };

            box.Controls.Add(text);
            box.Controls.Add(_chkDateOk);
            host.Controls.Add(box);
            return host;
        }

        private void OnDateChanged()
        {
            // Ignored before loading completes; afterwards each valid date picked by the user
            // re-resolves the run for that date.
            if (!_loaded) return;
            DateTime d;
            if (FigmaPersianDateField.TryParse(_dateField.DateValue, out d))
                ResolveRun(FigmaPersianDateField.FormatLatin(d));
        }

        private void ResolveRun(string shamsiDate)
        {
            // Asks the defaults service for the session on this device and date; only the returned
            // Run is used here.
            var session = QcDailyControlDefaultsService.Resolve(
                _device != null ? _device.WizardType : null,
                _device != null ? _device.InstrumentCode : null,
                0,
                shamsiDate,
                null,
                null);
            // A blank run from the service falls back to "1"; the "(new)" suffix shown in the box
            // is not part of the saved value.
            _run = string.IsNullOrWhiteSpace(session.Run) ? "1" : session.Run;
            _runDate = shamsiDate;
            _txtRun.Text = _run + " (جدید)";
        }

        private string SourceText()
        {
            var deviceName = _device?.InstrumentName ?? "";
            var msg = _batch != null ? _batch.Message : null;
            // Without a parsed message only the device name is shown. Otherwise the message's
            // device name and the source file name without folders are appended, for example
            // "Analyzer  ·  source: Unit 2 / qc.txt".
            if (msg == null) return deviceName;
            var src = new List<string>();
            if (!string.IsNullOrWhiteSpace(msg.DeviceName)) src.Add(msg.DeviceName.Trim());
            if (!string.IsNullOrWhiteSpace(msg.SourceFile)) src.Add(Path.GetFileName(msg.SourceFile));
            return src.Count == 0 ? deviceName : deviceName + "  ·  منبع: " + string.Join(" / ", src);
        }

        private Panel BuildFooter()
        {
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 72, Padding = new Padding(24, 16, 24, 16) };
            footer.Paint += (s, e) =>
            {
                using (var pen = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };

            var cancel = new FigmaRoundedButton { Text = "توقف", Width = 88, Height = 42, Dock = DockStyle.Left };
            FigmaWindowsTheme.ApplyGhostButton(cancel);
            // Cancel closes with DialogResult.Cancel and "reject this sample" with
            // DialogResult.Ignore, so the caller can tell stopping from skipping; only a
            // successful save in Confirm returns OK.
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            var sep = new Panel { Dock = DockStyle.Left, Width = 8 };
            var ignore = new FigmaRoundedButton { Text = "رد این نمونه", Width = 120, Height = 42, Dock = DockStyle.Left };
            FigmaWindowsTheme.ApplyTintedOutlineButton(ignore, FigmaWindowsTheme.Primary);
            ignore.Click += (s, e) => { DialogResult = DialogResult.Ignore; Close(); };

            var save = new FigmaRoundedButton { Text = "تایید و ذخیره", Width = 150, Height = 42, Dock = DockStyle.Right };
            FigmaWindowsTheme.ApplyPrimaryButton(save);
            save.Click += (s, e) => Confirm();

            // Save is docked right. Cancel, added last among the left-docked controls, sits at the
            // far left edge, followed by the spacer and the reject button.
            footer.Controls.Add(save);
            footer.Controls.Add(ignore);
            footer.Controls.Add(sep);
            footer.Controls.Add(cancel);
            CancelButton = cancel;
            return footer;
        }

        // ---------------- load ----------------

        private void LoadData()
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                // Units are loaded before serums, because binding tests resolves each test's unit
                // through _unitMap.
                EnsureUnitMap();
                _txtDevice.Text = SourceText();
                _dateField.SetDate(_batch != null ? _batch.ShamsiDate : "", false);
                var sample = _batch != null ? _batch.SampleCode ?? "" : "";
                var lot = _batch != null ? _batch.LotCandidate ?? "" : "";
                _txtLot.Text = string.IsNullOrEmpty(lot) ? "کد نمونه: " + sample : "کد نمونه: " + sample + "  ·  سریال: " + lot;
                // The run is resolved directly for the file date here, because OnDateChanged
                // ignores events until _loaded is set.
                ResolveRun(_batch != null ? _batch.ShamsiDate : null);

                LoadSerums();
                // Selecting a serum fires SelectedIndexChanged, which fills the level box and
                // binds the grid; _loaded is set only after that, so a failure leaves date changes
                // ignored.
                SelectSerum(lot);
                _loaded = true;
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "بارگذاری اطلاعات ناموفق بود: " + ex.Message;
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        private void LoadSerums()
        {
            _cboSerum.Clear();
            // Serums are queried level by level, 1 to 3, and each option remembers the level it
            // came from. A failed or empty query for one level is skipped without stopping the
            // others.
            for (var level = 1; level <= 3; level++)
            {
                DataSet ds = null;
                try { ds = Facad.Facad.SerumControlInLabGetSerumControlByLevel(level.ToString(), _formId); } catch { }
                if (ds == null || ds.Tables.Count == 0) continue;
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    var opt = new SerumOption
                    {
                        Serial = NullStr(row, "SerumControl_Serial"),
                        Company = NullStr(row, "SerumControl_Company"),
                        Level = level.ToString(),
                    };
                    // Rows without a serial are dropped, so every listed option has a non-empty
                    // Serial, which FindSerumIndex relies on.
                    if (string.IsNullOrEmpty(opt.Serial)) continue;
                    var label = opt.Serial + " · " + NullStr(row, "SerumControl_Name") + " · " + NullStr(row, "Company_Name") + " · " + QcLevelDisplay.Format(opt.Level);
                    // The item key joins serial and company with '|'; the SerumOption in Tag is
                    // what the rest of the form reads back.
                    _cboSerum.Add(new QcNamedItem(opt.Serial + "|" + opt.Company, label) { Tag = opt });
                }
            }
        }

        private void SelectSerum(string lot)
        {
            // The choice goes in order: serial matched from the output, then the lab default, then
            // the first listed serum. matched records only the first case, for the status text.
            var index = FindSerumIndex(lot);
            var matched = index >= 0;
            if (!matched) index = DefaultSerumIndex();          // مرجع پیش‌فرض آزمایشگاه
            if (index < 0 && _cboSerum.Count > 0) index = 0;     // در خطر انتخاب نشدن
            // With no serums there is nothing to select, so OnSerumChanged is called directly to
            // clear the level box and the grid.
            if (index >= 0) _cboSerum.SelectedIndex = index; else OnSerumChanged();

            if (_cboSerum.Count == 0)
            {
                _lblStatus.Text = "هیچ سرم کنترل فعالی برای این فرم در آزمایشگاه تعریف نشده است.";
            }
            else if (matched)
            {
                _lblStatus.Text = "سرم کنترل از روی سریال خروجی پیدا شد. سطح از همین سرم تعیین شد. نتیجه‌ها قابل اصلاح است.";
            }
            else if (string.IsNullOrWhiteSpace(lot))
            {
                _lblStatus.Text = "سریال در خروجی پیدا نشد؛ سرم پیش‌فرض انتخاب شد. در صورت نیاز سرم درست را انتخاب کنید.";
            }
            else
            {
                _lblStatus.Text = "سریال «" + lot + "» در سرم‌های آزمایشگاه نیست؛ سرم پیش‌فرض انتخاب شد. سرم درست را انتخاب کنید.";
            }
        }

        private int FindSerumIndex(string lot)
        {
            if (string.IsNullOrWhiteSpace(lot)) return -1;
            var wanted = lot.Trim();
            // Pass 0 looks for an exact case-insensitive serial. Pass 1 accepts a serial that
            // contains, or is contained in, the lot, with both at least 3 characters. A lot
            // "LOT12345X" matches serial "12345" only in pass 1, and only if no exact match exists
            // anywhere in the list.
            for (var pass = 0; pass < 2; pass++)
            {
                for (var i = 0; i < _cboSerum.Count; i++)
                {
                    var opt = OptionAt(i);
                    if (opt == null) continue;
                    if (pass == 0 && string.Equals(opt.Serial, wanted, StringComparison.OrdinalIgnoreCase)) return i;
                    if (pass == 1 && opt.Serial.Length >= 3 && wanted.Length >= 3 &&
                        (wanted.IndexOf(opt.Serial, StringComparison.OrdinalIgnoreCase) >= 0 ||
                         opt.Serial.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0)) return i;
                }
            }
            return -1;
        }

        private int DefaultSerumIndex()
        {
            try
            {
                // The default is expected as "serial|company"; a blank reply, a reply without '|',
                // or a thrown call all give -1.
                string raw = Facad.Facad.SerumControlInLabGetDefualtSerumControl("1", _device != null ? _device.InstrumentCode : "", _formId);
                if (string.IsNullOrWhiteSpace(raw) || raw.IndexOf('|') < 0) return -1;
                var parts = raw.Split('|');
                for (var i = 0; i < _cboSerum.Count; i++)
                {
                    var opt = OptionAt(i);
                    // Serial and company are compared exactly and case-sensitively here, unlike
                    // the lot matching above.
                    if (opt != null && opt.Serial == parts[0] && opt.Company == parts[1]) return i;
                }
            }
            catch { }
            return -1;
        }

        private SerumOption OptionAt(int index)
        {
            // Returns null for an out-of-range index, including -1 when nothing is selected, and
            // for items without a SerumOption tag.
            var item = index >= 0 && index < _cboSerum.Count ? _cboSerum.Items[index] as QcNamedItem : null;
            return item == null ? null : item.Tag as SerumOption;
        }

        private SerumOption SelectedSerum() { return OptionAt(_cboSerum.SelectedIndex); }

        private void OnSerumChanged()
        {
            var opt = SelectedSerum();
            _txtLevel.Text = opt != null ? QcLevelDisplay.Format(opt.Level) : "";
            BindTests(opt);
        }

        private void BindTests(SerumOption opt)
        {
            // The grid is cleared first, so any failure or missing serum leaves it empty; Confirm
            // then refuses to save.
            _lines.Clear();
            if (opt == null) return;
            DataSet ds = null;
            try { ds = Facad.Facad.SerumControlInLabGetKhastListByTest(_labCode, opt.Serial, opt.Company, _formId, true); } catch { }
            if (ds == null || ds.Tables.Count == 0) return;

            foreach (DataRow row in ds.Tables[0].Rows)
            {
                var testCode = NullStr(row, "SerumControlTest_TestCode");
                var shortName = NullStr(row, "QCTest_ShortName");
                var target = ParseDouble(NullStr(row, "SerumControlTest_Target"));
                // The SD column chooses the multiplier for the 2SD value: "3SD" gives sd × 3,
                // "1SD" gives sd, anything else sd × 2. With target 10, a 2SD value of 0.5 and
                // "3SD", the range is 8.5 – 11.5.
                var sd = Setsd(NullStr(row, "SerumControl_SD"), ParseDouble(NullStr(row, "SerumControlTest_2SD")));
                string lisCode;
                // A result found in the LIS message is normalized to a plain number; when none is
                // found, Value stays empty and the status reports why.
                var lisResult = FindResult(testCode, shortName, out lisCode);
                var line = new ResultLine
                {
                    TestCode = testCode,
                    MetudeCode = NullStr(row, "SerumControlTest_Metude"),
                    TestName = shortName,
                    MetudeName = NullStr(row, "TestMetudeName_Name"),
                    LisCode = lisCode,
                    Value = lisResult != null ? NormalizeValue(lisResult.Value) : "",
                    Unit = ResolveUnit(NullStr(row, "SerumControlTest_Unit")),
                    Low = target - sd,
                    High = target + sd,
                    Range = FormatNum(target - sd) + " – " + FormatNum(target + sd),
                };
                // Status is computed only after Value, Low, High and LisCode are set, since
                // StatusOf reads all four.
                line.Status = StatusOf(line);
                _lines.Add(line);
            }
        }

        private LabResult FindResult(string testCode, string shortName, out string lisCode)
        {
            lisCode = "";
            if (_batch == null || _batch.Message == null) return null;
            // Only reportable results are candidates for matching.
            var reportable = _batch.Message.Results.Where(r => r.IsReportable).ToList();
            List<string> codes;
            // When a test has mappings, lisCode first holds all its codes joined, so a test that
            // is mapped but has no result still shows its codes and gets "result not received".
            // The codes are tried in mapping order, and the first code that matches a result's
            // code or name wins.
            if (_lisCodesByTest.TryGetValue(testCode ?? "", out codes))
            {
                lisCode = string.Join("، ", codes);
                foreach (var code in codes)
                {
                    var hit = reportable.FirstOrDefault(r => Same(r.TestCode, code) || Same(r.TestName, code));
                    if (hit != null) { lisCode = code; return hit; }
                }
                // A mapped test with no hit stops here and does not fall back to matching by short
                // name.
                return null;
            }
            // Without any mapping, the test's short name is compared with result codes and names.
            // On a hit, the result's own code is shown as the LIS code.
            if (!string.IsNullOrWhiteSpace(shortName))
            {
                var hit = reportable.FirstOrDefault(r => Same(r.TestCode, shortName) || Same(r.TestName, shortName));
                if (hit != null) { lisCode = hit.TestCode; return hit; }
            }
            return null;
        }

        private string StatusOf(ResultLine line)
        {
            double value;
            // An empty or unparsable value gives "no LIS mapping" when LisCode is blank, and
            // "result not received" when it is not.
            if (!TryParseNum(line.Value, out value))
                return string.IsNullOrWhiteSpace(line.LisCode) ? "نگاشت LIS ندارد" : "نتیجه دریافت نشد";
            // The range is applied only when High is above Low, so a zero SD or a missing target
            // never marks a value as out of range. For example, 12 against 8.5 – 11.5 is "out of
            // range".
            if (line.High > line.Low && (value < line.Low || value > line.High))
                return "خارج از محدوده";
            return "دریافت شد";
        }

        private void RefreshStatus(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= _lines.Count) return;
            var line = _lines[rowIndex];
            line.Value = NormalizeValue(line.Value);
            line.Status = StatusOf(line);
            // ResultLine does not notify the grid of property changes, so the row is reset to
            // repaint the normalized value and its new status.
            _lines.ResetItem(rowIndex);
        }

        // ---------------- save ----------------

        private void Confirm()
        {
            // Commits a cell still being edited, so its value is part of the checks and the
            // payload below.
            _grid.EndEdit();
            var opt = SelectedSerum();
            if (opt == null)
            {
                MessageBox.Show(this, "سرم کنترل را انتخاب کنید.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_lines.Count == 0)
            {
                MessageBox.Show(this, "برای این سرم تست فعالی تعریف نشده است.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            DateTime date;
            if (!FigmaPersianDateField.TryParse(_dateField.DateValue, out date))
            {
                MessageBox.Show(this, "تاریخ کنترل معتبر نیست.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Dates after today's calendar date are refused; the time of day is ignored on both
            // sides.
            if (date.Date > DateTime.Today)
            {
                MessageBox.Show(this, "تاریخ کنترل نمی‌تواند بعد از امروز باشد. تاریخ و ساعت این کامپیوتر را هم بررسی کنید.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (HasDateWarnings && (_chkDateOk == null || !_chkDateOk.Checked))
            {
                MessageBox.Show(this, "هشدار تاریخ این نمونه را بررسی کنید و گزینه «تاریخ را بررسی کردم و تایید می‌کنم» را بزنید.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var shamsiDate = FigmaPersianDateField.FormatLatin(date);
            // If the user moved the date after the last run lookup, the run is resolved again, so
            // the saved run matches the saved date.
            if (!string.Equals(shamsiDate, _runDate, StringComparison.Ordinal)) ResolveRun(shamsiDate);

            // Only lines with a parsable value count as results. Lines without one are still
            // saved, with "0", by BuildPayload.
            var resultCount = _lines.Count(l => { double v; return TryParseNum(l.Value, out v); });
            if (resultCount == 0)
            {
                MessageBox.Show(this, "هیچ نتیجه‌ای با تست‌های این سرم تطبیق نخورد. نگاشت تست LIS را بررسی کنید.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            bool active = true;
            // If the active-lab check throws, active keeps its true default and saving goes ahead.
            try { active = Facad.Facad.checkActiveLabCode(_labCode); } catch { }
            if (!active)
            {
                MessageBox.Show(this, "امکان ثبت برای این آزمایشگاه فعال نیست.", Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            var fileDate = _batch != null ? _batch.FileShamsiDate ?? "" : "";
            // The journal date is mentioned only when the file had a date and it differs from the
            // date being saved.
            var dateHint = !string.IsNullOrEmpty(fileDate) && !string.Equals(fileDate, shamsiDate, StringComparison.Ordinal)
                ? " (تاریخ در ژورنال: " + fileDate + ")" : "";
            var message = "کنترل روزانه " + shamsiDate + dateHint + " با " + resultCount + " نتیجه از " + _lines.Count + " تست، " +
                          QcLevelDisplay.Format(opt.Level) + " و Run " + _run + " ثبت شود؟";
            if (MessageBox.Show(this, message, "ثبت کنترل", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            try
            {
                Cursor = Cursors.WaitCursor;
                // The transaction reset and code refresh run before the next code is taken, and
                // again in finally, so every exit path ends with the same calls, including the
                // early return when the insert reports failure.
                Facad.Facad.ResetTransaction();
                Facad.Facad.RezervCodeRefresh("QCBiochemistry", "f0");
                var code = Facad.Facad.QCBiochemistryGetNextCode("f0");
                var ok = Facad.Facad.QCBiochemistryInsert(code,
                    _device != null ? _device.InstrumentCode : "",
                    shamsiDate,
                    BuildPayload(),
                    opt.Serial, opt.Company, "", _run, _formId);
                if (!ok)
                {
                    MessageBox.Show(this, "ثبت انجام نشد. مقادیر را بررسی کنید.", "خطا در عملیات", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // OK is set only after the insert succeeds; on failure the dialog stays open for
                // another try.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "خطا در ثبت: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                try { Facad.Facad.RezervCodeRefresh("QCBiochemistry", "f0"); } catch { }
                Facad.Facad.ResetTransaction();
                Cursor = Cursors.Default;
            }
        }

        private string[] BuildPayload()
        {
            var payload = new string[_lines.Count];
            for (var i = 0; i < _lines.Count; i++)
            {
                var line = _lines[i];
                double v;
                // Each line becomes "value|test|method|0|". For value "4.25", test "T1" and method
                // "M2" this gives "4.25|T1|M2|0|"; an empty value is sent as "0".
                var cell = TryParseNum(line.Value, out v) ? line.Value.Replace("/", ".") : "0";
                payload[i] = cell + "|" + line.TestCode + "|" + line.MetudeCode + "|0|";
            }
            return payload;
        }

        private void IndexMappings(IList<QcILisRow> mappings)
        {
            if (mappings == null) return;
            foreach (var row in mappings)
            {
                // Inactive rows and rows with a blank test code or LIS code are skipped. Repeated
                // rows add the same code again, which does not change the first match.
                if (row == null || !row.Active || string.IsNullOrWhiteSpace(row.TestCode) || string.IsNullOrWhiteSpace(row.LisCode)) continue;
                List<string> codes;
                if (!_lisCodesByTest.TryGetValue(row.TestCode.Trim(), out codes))
                {
                    codes = new List<string>();
                    _lisCodesByTest[row.TestCode.Trim()] = codes;
                }
                codes.Add(row.LisCode.Trim());
            }
        }

        private void EnsureUnitMap()
        {
            // The map is filled only while it is empty. After a failed or empty load, the next
            // call tries again; for duplicate ids the first unit name is kept.
            if (_unitMap.Count != 0) return;
            try
            {
                var ds = Facad.Facad.GetTestUnit();
                if (ds == null || ds.Tables.Count == 0) return;
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    var id = NullStr(row, "TestUnit_Id");
                    if (!string.IsNullOrEmpty(id) && !_unitMap.ContainsKey(id)) _unitMap[id] = NullStr(row, "TestUnit_Unit");
                }
            }
            catch { }
        }

        private string ResolveUnit(string unitIdOrName)
        {
            // Returns the unit name when the value is a known id with a non-blank name, otherwise
            // the trimmed value as given, so unit names stored directly pass through unchanged.
            if (string.IsNullOrWhiteSpace(unitIdOrName)) return "";
            string name;
            return _unitMap.TryGetValue(unitIdOrName.Trim(), out name) && !string.IsNullOrWhiteSpace(name)
                ? name
                : unitIdOrName.Trim();
        }

        private static string ResolveFormId(QcDeviceSummary device)
        {
            // The form id comes from the device's own QcFormId, then from its wizard type, and
            // finally falls back to "1" when both are blank or the lookup throws.
            if (device != null && !string.IsNullOrWhiteSpace(device.QcFormId)) return device.QcFormId.Trim();
            try
            {
                var formId = QcFormMetadata.ToFormId(device != null ? device.WizardType : null);
                if (!string.IsNullOrWhiteSpace(formId)) return formId;
            }
            catch { }
            return "1";
        }

        private static string NormalizeValue(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            // Digits are converted to Latin and the Arabic decimal separator to '.', before the
            // first number is taken. Text without any digits yields "".
            var text = FigmaWindowsTheme.ToLatinDigits(raw.Trim()).Replace("٫", ".");
            var m = NumberPattern.Match(text);
            return !m.Success ? "" : m.Value.Replace(",", ".").Replace("/", ".");
        }

        private static bool Same(string a, string b)
        {
            // Blank values never match, even each other; otherwise the comparison ignores
            // surrounding spaces and case.
            return !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b) &&
                   string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static string PatientHint(QcLisProfile profile)
        {
            if (profile == null) return "";
            // The hint sentence is chosen by the profile's rule. Any rule other than the two named
            // cases means the sample was picked by a code entered at receive time.
            switch (profile.PatientRule)
            {
                case QcLisPatientRule.SavedCode:
                    return string.IsNullOrWhiteSpace(profile.PatientCode) ? "کد بیمار ذخیره نشده است." : "کد بیمار ذخیره‌شده: " + profile.PatientCode + ".";
                case QcLisPatientRule.FirstPatientOfDay: return "نمونه، اولین بیمار همان روز است.";
                default: return "نمونه با کد واردشده هنگام دریافت انتخاب شد.";
            }
        }

        private static double Setsd(string sdt, double sd)
        {
            if (sdt == "3SD") return sd * 3;
            if (sdt == "1SD") return sd;
            return sd * 2;
        }

        private static bool TryParseNum(string s, out double v)
        {
            v = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            // '/' and the Arabic decimal separator are treated as decimal points before parsing
            // with the invariant culture, so "4/25" parses as 4.25 on any system locale.
            s = s.Trim().Replace("/", ".").Replace("٫", ".");
            return double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v);
        }

        /// <summary>
        /// Unparsable or blank text becomes 0, which is how missing targets and SDs enter the range
        /// calculation.
        /// </summary>
        private static double ParseDouble(string s) { double d; return TryParseNum(s, out d) ? d : 0; }

        private static string FormatNum(double v)
        {
            // Shows at most two decimals with the invariant culture, for example 8.456 as "8.46"
            // and 9 as "9"; NaN and infinities show as a dash.
            return double.IsNaN(v) || double.IsInfinity(v)
                ? "—"
                : v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string NullStr(DataRow row, string col)
        {
            // A null row, a missing column, DBNull or a failed conversion all give "", and other
            // values are trimmed, so callers never get null.
            try { return row == null || !row.Table.Columns.Contains(col) || row[col] == DBNull.Value ? "" : Convert.ToString(row[col]).Trim(); }
            catch { return ""; }
        }

        /// <summary>
        /// A failure reading the lab code leaves it empty instead of stopping construction of the
        /// form.
        /// </summary>
        private static string SafeLabCode() { try { return Facad.Facad.GetLabCode(); } catch { return ""; } }

        private static DataGridViewTextBoxColumn Col(string prop, string header, int width, bool readOnly)
        {
            return new DataGridViewTextBoxColumn
            {
                DataPropertyName = prop,
                HeaderText = header,
                Width = width,
                ReadOnly = readOnly,
                SortMode = DataGridViewColumnSortMode.NotSortable,
            };
        }

        private static Panel Field(string caption, Control input)
        {
            // The label is added after the input, so docking places it first, above the input. The
            // panel is left-to-right while the label itself stays right-to-left.
            var field = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 8, 4), RightToLeft = RightToLeft.No };
            var label = new Label
            {
                Dock = DockStyle.Top,
                Height = 18,
                Text = caption,
                Font = FigmaWindowsTheme.Font(8.5f, FontStyle.Bold),
                ForeColor = FigmaWindowsTheme.TextTertiary,
                RightToLeft = RightToLeft.Yes,
            };
            FigmaWindowsTheme.ApplyRtlLabel(label);
            input.Dock = DockStyle.Top;
            input.Height = 32;
            field.Controls.Add(input);
            field.Controls.Add(label);
            return field;
        }

        private static TextBox ReadOnlyBox()
        {
            return new TextBox
            {
                ReadOnly = true,
                BorderStyle = BorderStyle.FixedSingle,
                Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Regular),
                BackColor = FigmaWindowsTheme.NavActiveBg,
                RightToLeft = RightToLeft.Yes,
            };
        }

        /// <summary>
        /// One grid row. Low and High hold the allowed range as numbers for StatusOf, and Range
        /// holds the same range as text for display.
        /// </summary>
        private sealed class ResultLine
        {
            public string TestCode { get; set; }
            public string MetudeCode { get; set; }
            public string TestName { get; set; }
            public string MetudeName { get; set; }
            public string LisCode { get; set; }
            public string Value { get; set; }
            public string Unit { get; set; }
            public string Range { get; set; }
            public string Status { get; set; }
            public double Low { get; set; }
            public double High { get; set; }
        }

        /// <summary>
        /// One serum choice, carried in the combo item's Tag. Serial and Company identify it in the
        /// queries and the insert, and Level is the query level it was listed under.
        /// </summary>
        private sealed class SerumOption
        {
            public string Serial;
            public string Company;
            public string Level;
        }
    }
}
