/*
 * A dialog that records one day's control results for one control serum at one level. On
 * construction it builds a header, a read-only info panel and a grid with one row per test defined
 * for the serum. Each row carries a TestLine with the test's code, method, stored value and
 * allowed low/high range. When the session points to an existing run, the form first loads that
 * run's stored values and record id, which switches it into edit mode and shows a reason column.
 * Save checks the grid, builds one pipe-joined string per test and calls the Facad insert or
 * update between two ResetTransaction calls; closing calls RezervCodeRefresh with the form's
 * reservation id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Models;
using QcMain.Services;
using QcMain.Theme;

namespace QcMain.Forms
{
    /// <summary>
    /// ثبت کنترل روزانه یک سرم کنترل در یک سطح: مقدار هر تست سرم با هدف و محدوده مجاز آن؛
    /// Run جدید با QCBiochemistryInsert و Run ثبت‌شده با QCBiochemistryUpdate (با ثبت علت تغییر) ذخیره می‌شود.
    /// </summary>
    public class QcDailyQcRegistrationForm : Form
    {
        private readonly QcDailyControlSession _session;
        private readonly string _labCode;
        private readonly string _level;
        /// <summary>
        /// A per-form id, passed to QCBiochemistryGetNextCode on insert and to RezervCodeRefresh
        /// when the form closes.
        /// </summary>
        private readonly string _reserveId = Guid.NewGuid().GetHashCode().ToString();
        /// <summary>
        /// The record id of the run being edited; it stays empty for a new run, which is what
        /// Editing tests.
        /// </summary>
        private string _qcId = "";
        /// <summary>
        /// The kit code of an existing run, sent back unchanged on update; inserts send an empty
        /// kit code.
        /// </summary>
        private string _kitCode = "";

        private FigmaPersianDateField _date;
        private TextBox _txtRun;
        private TextBox _txtCompany;
        private DataGridView _grid;

        public QcDailyQcRegistrationForm(QcDailyControlSession session)
        {
            if (session == null) throw new ArgumentNullException("session");
            _session = session;
            _labCode = Facad.Facad.GetLabCode();
            // LevelIndex is clamped to 0..2 and made 1-based: index 1 gives "2", -3 gives "1" and
            // 5 gives "3".
            _level = (Math.Max(0, Math.Min(2, session.LevelIndex)) + 1).ToString();

            Text = "ثبت کنترل روزانه";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = true;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.Sizable;
            ClientSize = new Size(900, 640);
            MinimumSize = new Size(720, 520);
            Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Regular);
            BackColor = FigmaWindowsTheme.Paper;

            // LoadTests fills controls that BuildUi creates, so BuildUi must run first.
            BuildUi();
            LoadTests();
            // This runs on every close, saved or cancelled; any exception is ignored so closing
            // cannot fail.
            FormClosing += delegate
            {
                try { Facad.Facad.RezervCodeRefresh("QCBiochemistry", _reserveId); } catch { }
            };
        }

        private bool Editing { get { return _qcId.Length > 0; } }

        private void BuildUi()
        {
            // The subtitle falls back to TitleFa when the program name is blank.
            var header = new FigmaModalHeader(
                "ثبت کنترل روزانه",
                "مقدار هر تست را وارد کنید؛ مقادیر خارج از محدوده مجاز مشخص می‌شوند.",
                string.IsNullOrWhiteSpace(_session.ProgramName) ? _session.TitleFa ?? "" : _session.ProgramName);

            var info = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 160,
                ColumnCount = 3,
                RowCount = 2,
                Padding = new Padding(24, 12, 24, 4),
                RightToLeft = RightToLeft.Yes,
                BackColor = FigmaWindowsTheme.Paper
            };
            for (var i = 0; i < 3; i++) info.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            for (var i = 0; i < 2; i++) info.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));

            _date = new FigmaPersianDateField();
            _date.SetDate(_session.Date ?? "", false);
            _date.DateChanged += (s, e) => OnDateChanged();
            // This is built before LoadTests can set _qcId, so it shows the new-run suffix until
            // LoadTests sets the text again.
            _txtRun = ReadOnlyBox(RunText());
            _txtCompany = ReadOnlyBox(_session.Company);
            var serum = string.IsNullOrWhiteSpace(_session.SerumCaption) ? _session.SerumSerial : _session.SerumCaption;

            // Cells are given as column, row: instrument, serum and level go on the first row;
            // date, run and company go on the second.
            info.Controls.Add(Field("دستگاه", ReadOnlyBox(_session.InstrumentCaption ?? _session.InstrumentCode)), 0, 0);
            info.Controls.Add(Field("سرم کنترل (سریال)", ReadOnlyBox(serum)), 1, 0);
            info.Controls.Add(Field("Level", ReadOnlyBox(_session.LevelText)), 2, 0);
            info.Controls.Add(Field("تاریخ", _date), 0, 1);
            info.Controls.Add(Field("Run", _txtRun), 1, 1);
            info.Controls.Add(Field("شرکت سازنده", _txtCompany), 2, 1);

            _grid = new DataGridView
            {
                AutoGenerateColumns = false,
                EditMode = DataGridViewEditMode.EditOnEnter,
                Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Regular)
            };
            _grid.Columns.Add(FigmaTableGrid.Column("test", "تست", 22));
            _grid.Columns.Add(FigmaTableGrid.Column("metude", "روش", 14));
            _grid.Columns.Add(FigmaTableGrid.Column("target", "هدف", 12));
            _grid.Columns.Add(FigmaTableGrid.Column("range", "محدوده مجاز", 18));
            _grid.Columns.Add(FigmaTableGrid.Column("value", "نتیجه", 14));
            _grid.Columns.Add(FigmaTableGrid.Column("status", "وضعیت", 16));
            _grid.Columns.Add(FigmaTableGrid.Column("reason", "علت تغییر", 20));
            foreach (DataGridViewColumn c in _grid.Columns)
            {
                // Only the result and change-reason cells can be edited.
                c.ReadOnly = c.Name != "value" && c.Name != "reason";
                c.SortMode = DataGridViewColumnSortMode.NotSortable;
            }
            _grid.CellValueChanged += (s, e) =>
            {
                // Only edits to the value column update the status. When RefreshStatus writes back
                // a normalised value, this handler runs once more with an unchanged value and
                // stops there.
                if (e.RowIndex >= 0 && e.ColumnIndex == _grid.Columns["value"].Index) RefreshStatus(_grid.Rows[e.RowIndex]);
            };
            var gridHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 8, 24, 12), BackColor = FigmaWindowsTheme.Paper };
            gridHost.Controls.Add(FigmaTableGrid.Wrap(_grid));
            _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            _grid.ScrollBars = ScrollBars.Vertical;

            // The header is added last so it docks first at the top. Then the footer docks at the
            // bottom and the info panel sits under the header, and the grid host fills what is
            // left.
            Controls.Add(gridHost);
            Controls.Add(info);
            Controls.Add(BuildFooter());
            Controls.Add(header);
        }

        private Panel BuildFooter()
        {
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 72, Padding = new Padding(24, 16, 24, 16) };
            footer.Paint += (s, e) =>
            {
                using (var pen = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };

            var cancel = new FigmaRoundedButton { Text = "انصراف", Width = 88, Height = 42, Dock = DockStyle.Left };
            FigmaWindowsTheme.ApplyGhostButton(cancel);
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            var save = new FigmaRoundedButton { Text = "ثبت کنترل", Width = 140, Height = 42, Dock = DockStyle.Right };
            FigmaWindowsTheme.ApplyPrimaryButton(save);
            save.Click += (s, e) => Save();

            footer.Controls.Add(save);
            footer.Controls.Add(cancel);
            // Escape triggers Cancel, which closes with DialogResult.Cancel.
            CancelButton = cancel;
            return footer;
        }

        // ---------------- load ----------------

        /// <summary>تست‌های سرم کنترل با هدف و محدوده؛ در Run ثبت‌شده مقادیر ذخیره‌شده همان Run.</summary>
        private void LoadTests()
        {
            // Stored values are keyed by code|method, ignoring case, to match the serum's test
            // rows below.
            var saved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!_session.IsNewRun)
            {
                // Each row of the stored run holds one test. The id and kit code from the last row
                // are the ones kept.
                var runRows = Rows(Facad.Facad.QCBiochemistryGetKhastListByDate(_labCode, _session.Date, _session.Run, _level,
                    _session.SerumSerial, _session.InstrumentCode, _session.FormId));
                foreach (DataRow row in runRows)
                {
                    _qcId = Str(row, "QCBio_Id");
                    _kitCode = Str(row, "QCBio_KitCode");
                    saved[Str(row, "QCBio_Test") + "|" + Str(row, "QCBio_TestMetude")] = Str(row, "QCBio_Value");
                }
            }
            // The reason column appears only when an existing run is edited.
            _grid.Columns["reason"].Visible = Editing;
            _txtRun.Text = RunText();

            foreach (DataRow row in Rows(Facad.Facad.SerumControlInLabGetKhastListByTest(_labCode, _session.SerumSerial, _session.Company, _session.FormId, true)))
            {
                // A company name from the serum definition replaces the session's value when
                // present.
                _txtCompany.Text = First(Str(row, "Company_Name"), _session.Company);
                var test = new TestLine { Code = Str(row, "SerumControlTest_TestCode"), Metude = Str(row, "SerumControlTest_Metude") };
                double target, twoSd, min, max;
                bool hasTarget = TryNum(Str(row, "SerumControlTest_Target"), out target);
                TryNum(Str(row, "SerumControlTest_2SD"), out twoSd);
                // Explicit Min and Max take priority; otherwise the range is target ± 2SD, so
                // target 100 with 2SD 8 gives 92 – 108. A missing target or 2SD parses as 0.
                test.Low = TryNum(Str(row, "SerumControlTest_Min"), out min) ? min : target - twoSd;
                test.High = TryNum(Str(row, "SerumControlTest_Max"), out max) ? max : target + twoSd;
                string old;
                // Tests without a stored value get "0" as their old value.
                test.Old = saved.TryGetValue(test.Code + "|" + test.Metude, out old) ? old : "0";

                // The range is shown only when High > Low, and a stored value of zero is shown as
                // an empty cell.
                int i = _grid.Rows.Add(
                    First(Str(row, "QCTest_ShortName"), Str(row, "SerumControlInLabTest_TestName"), test.Code),
                    First(Str(row, "TestMetudeName_Name"), test.Metude),
                    hasTarget ? Format(target) : "",
                    test.High > test.Low ? Format(test.Low) + " – " + Format(test.High) : "",
                    Num(test.Old) == 0 ? "" : test.Old, "", "");
                // The Tag links the row to its TestLine, which RefreshStatus and Save need; rows
                // without one are skipped.
                _grid.Rows[i].Tag = test;
                RefreshStatus(_grid.Rows[i]);
            }
        }

        private void OnDateChanged()
        {
            // While editing, the stored run number is kept, but Save still uses the new date.
            if (Editing) return;
            DateTime d;
            if (!FigmaPersianDateField.TryParse(_date.DateValue, out d)) return;
            // Run جدید همان روز، دستگاه و سطح
            _session.Date = FigmaPersianDateField.FormatLatin(d);
            // The Run returned by Resolve for the new date, instrument and level becomes the
            // session's run.
            _session.Run = QcDailyControlDefaultsService.Resolve(_session.FormId, _session.InstrumentCode, _session.LevelIndex,
                _session.Date, null, true, _session.ProgramCode).Run;
            _txtRun.Text = RunText();
        }

        private string RunText()
        {
            // The run is shown with a new-run suffix while not editing.
            return FigmaWindowsTheme.ToPersianDigits(_session.Run ?? "") + (Editing ? "" : " (جدید)");
        }

        private void RefreshStatus(DataGridViewRow row)
        {
            var test = row.Tag as TestLine;
            if (test == null) return;
            // The value is normalised in place, so an entry such as "12/5" is rewritten as "12.5".
            string raw = Convert.ToString(row.Cells["value"].Value), text = Normalize(raw);
            if (text != raw) row.Cells["value"].Value = text;
            double v;
            bool number = TryNum(text, out v);
            // The range check applies only when High > Low, so a test without a usable range is
            // never outside it. With range 92–108, the value 110 is outside.
            bool outside = number && test.High > test.Low && (v < test.Low || v > test.High);
            var status = row.Cells["status"];
            // Empty gives a blank status, non-numeric gives invalid, then out of range or within
            // range.
            status.Value = text.Length == 0 ? "" : !number ? "نامعتبر" : outside ? "خارج از محدوده" : "در محدوده";
            // Invalid and out-of-range values both use the error colours.
            status.Style.BackColor = text.Length == 0 ? Color.Empty : number && !outside ? FigmaWindowsTheme.SuccessBg : FigmaWindowsTheme.ErrorBg;
            status.Style.ForeColor = number && !outside ? FigmaWindowsTheme.Success : FigmaWindowsTheme.Error;
            row.Cells["value"].Style.ForeColor = outside ? FigmaWindowsTheme.Error : Color.Empty;
        }

        // ---------------- save ----------------

        private void Save()
        {
            // Commit any pending cell edit so the last typed value is read.
            _grid.EndEdit();
            DateTime date;
            if (!FigmaPersianDateField.TryParse(_date.DateValue, out date))
            {
                Warn("تاریخ کنترل معتبر نیست.");
                return;
            }
            var payload = new List<string>();
            int entered = 0;
            foreach (DataGridViewRow row in _grid.Rows)
            {
                var test = row.Tag as TestLine;
                if (test == null) continue;
                string text = Normalize(Convert.ToString(row.Cells["value"].Value));
                double v;
                // Any non-numeric entry stops the save with a warning that names the test.
                if (text.Length > 0 && !TryNum(text, out v))
                {
                    Warn("مقدار تست " + row.Cells["test"].Value + " عدد نیست.");
                    return;
                }
                // An empty cell is not counted but is still sent as 0, so every test row gives one
                // payload entry. Any '|' in the reason becomes a space so the fields keep their
                // places.
                if (text.Length > 0) entered++;
                // value|test|metude|old value|reason: QCBio.Update logs every changed value with its reason
                payload.Add((text.Length > 0 ? text : "0") + "|" + test.Code + "|" + test.Metude + "|" + test.Old + "|"
                    + Convert.ToString(row.Cells["reason"].Value).Replace("|", " "));
            }
            // No rows with a TestLine means the serum has no tests; at least one entered value is
            // also required.
            if (payload.Count == 0)
            {
                Warn("برای این سرم کنترل تست فعالی تعریف نشده است.");
                return;
            }
            if (entered == 0)
            {
                Warn("مقدار هیچ تستی وارد نشده است.");
                return;
            }

            try
            {
                // The transaction state is reset before the call and again in finally, whatever
                // the outcome.
                Facad.Facad.ResetTransaction();
                string shamsi = FigmaPersianDateField.FormatLatin(date);
                // Editing updates the stored id, passed twice, with the saved kit code. A new run
                // gets a code from QCBiochemistryGetNextCode for this form's reservation id and an
                // empty kit code.
                bool ok = Editing
                    ? Facad.Facad.QCBiochemistryUpdate(_qcId, _session.InstrumentCode, shamsi, payload.ToArray(),
                        _session.SerumSerial, _session.Company, _kitCode, _session.Run, _session.FormId, _qcId)
                    : Facad.Facad.QCBiochemistryInsert(Facad.Facad.QCBiochemistryGetNextCode(_reserveId), _session.InstrumentCode, shamsi,
                        payload.ToArray(), _session.SerumSerial, _session.Company, "", _session.Run, _session.FormId);
                // A false result keeps the dialog open so the values can be corrected.
                if (!ok)
                {
                    MessageBox.Show(this, "ثبت انجام نشد. مقادیر را بررسی کنید.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                Facad.Facad.ShowAlert("داده ها ثبت گردید", 0, this);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "خطا در ثبت: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Facad.Facad.ResetTransaction();
            }
        }

        private void Warn(string message)
        {
            MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // ---------------- helpers ----------------

        private static Panel Field(string caption, Control input)
        {
            var field = new FigmaLabeledField(caption, input);
            field.Host.Margin = new Padding(0, 0, 8, 4);
            return field.Host;
        }

        private static TextBox ReadOnlyBox(string text)
        {
            return new TextBox
            {
                ReadOnly = true,
                Text = text ?? "",
                BorderStyle = BorderStyle.FixedSingle,
                Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Regular),
                BackColor = FigmaWindowsTheme.NavActiveBg,
                RightToLeft = RightToLeft.Yes
            };
        }

        private static DataRowCollection Rows(DataSet ds)
        {
            // A null DataSet, or one with no tables, gives an empty row collection, so callers'
            // loops simply do nothing.
            return (ds != null && ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable()).Rows;
        }

        private static string Str(DataRow row, string column)
        {
            // A missing column and DBNull both give an empty string; other values are converted
            // with the invariant culture and trimmed.
            return row.Table.Columns.Contains(column) && row[column] != DBNull.Value ? Convert.ToString(row[column], CultureInfo.InvariantCulture).Trim() : "";
        }

        /// <summary>
        /// Returns the first argument that is not null or empty, or "" if there is none.
        /// </summary>
        private static string First(params string[] values)
        {
            foreach (var v in values)
                if (!string.IsNullOrEmpty(v)) return v;
            return "";
        }

        private static string Normalize(string raw)
        {
            // Trims, converts the digits through the theme, and turns the Arabic decimal separator
            // and '/' into '.', so "3/5" parses as 3.5.
            return FigmaWindowsTheme.ToLatinDigits((raw ?? "").Trim()).Replace("٫", ".").Replace("/", ".");
        }

        private static bool TryNum(string s, out double v)
        {
            // Float style with the invariant culture accepts a sign, an exponent and a '.' decimal
            // point, but not thousands separators.
            return double.TryParse(Normalize(s), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        private static double Num(string s)
        {
            double v;
            // Text that cannot be parsed counts as 0.
            return TryNum(s, out v) ? v : 0;
        }

        private static string Format(double v)
        {
            // Up to three decimals with trailing zeros dropped: 92.5 gives "92.5", 100 gives "100"
            // and 1.23456 gives "1.235".
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Test data for one row. Code and Metude identify the test in the payload and in the
        /// saved-value keys; Old is the stored value sent back on save; Low and High bound the
        /// allowed range.
        /// </summary>
        private sealed class TestLine
        {
            public string Code;
            public string Metude;
            public string Old;
            public double Low;
            public double High;
        }
    }
}
