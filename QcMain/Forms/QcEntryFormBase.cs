/*
 * Provides a reusable modal shell for quality-control entry windows and one concrete window that
 * compares two measurement runs per test. The base form stacks a header, a Body panel and a footer
 * whose Save button runs the subclass's Save inside a guard. That guard resets the Facad
 * transaction before and after, and closes the form with OK only on success. Its static helpers
 * build captioned fields, equal-width rows, themed grids and status-colored cells. The paired-test
 * form reads test names, row count and a limit from settings, then builds run 1, run 2 and result
 * grids. It recomputes per-test statuses as values are edited and, on save, serializes the grids
 * into delimited strings for Facad.tbrittinInsert.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Facad;
using QcMain.Controls;
using QcMain.Theme;

namespace QcMain.Forms
{
    /// <summary>Shared shell for every QC entry window: Figma modal header, RTL body, Persian field
    /// captions and a consistent footer with Save. Concrete tools build their page inside Body.</summary>
    public abstract class QcEntryFormBase : Form
    {
        /// <summary>
        /// Kept as a field so SaveGuarded can be wired to it and SaveButtonText can rename it after
        /// construction.
        /// </summary>
        private readonly FigmaRoundedButton _save;

        /// <summary>
        /// size is the client area; this constructor runs before the subclass constructor, so
        /// subclasses fill Body only after it returns.
        /// </summary>
        protected QcEntryFormBase(string title, string subtitle, string chipText, Size size)
        {
            Text = title;
            // RightToLeft Yes with RightToLeftLayout false reverses text direction in child
            // controls without mirroring the form's own layout.
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.Sizable;
            ClientSize = size;
            // The minimum is capped at 720x520: a 900x640 form gets a 720x520 minimum, while a
            // 600x400 form cannot shrink below its starting size.
            MinimumSize = new Size(Math.Min(size.Width, 720), Math.Min(size.Height, 520));
            Font = FigmaWindowsTheme.Font(9.5f);
            BackColor = FigmaWindowsTheme.Paper;
            DoubleBuffered = true;

            // Body turns right-to-left off so each child chooses its own direction; subclasses add
            // their page content here.
            Body = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24, 16, 24, 12),
                RightToLeft = RightToLeft.No,
                BackColor = FigmaWindowsTheme.Paper
            };

            Panel footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 72,
                Padding = new Padding(24, 16, 24, 16)
            };
            // Draws a one-pixel rule in the theme border color along the footer's top edge,
            // separating it from Body.
            footer.Paint += delegate (object s, System.Windows.Forms.PaintEventArgs e)
            {
                using (Pen line = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(line, 0, 0, footer.Width, 0);
            };

            FigmaRoundedButton cancel = new FigmaRoundedButton { Text = "انصراف", Width = 88, Height = 42, Dock = DockStyle.Left };
            FigmaWindowsTheme.ApplyGhostButton(cancel);
            // Cancel closes without setting DialogResult; only a successful SaveGuarded sets OK.
            cancel.Click += delegate { Close(); };

            _save = new FigmaRoundedButton { Text = "ثبت کنترل", Width = 140, Height = 42, Dock = DockStyle.Right };
            FigmaWindowsTheme.ApplyPrimaryButton(_save);
            // The abstract Save is never called directly from the button; SaveGuarded wraps it
            // with the transaction reset and error reporting.
            _save.Click += delegate { SaveGuarded(); };

            footer.Controls.Add(_save);
            footer.Controls.Add(cancel);

            // Docked controls are laid out in reverse order of addition, so the header added last
            // takes the top, the footer the bottom, and Body, added first, fills what remains.
            // Reordering these calls would let Body overlap the header or footer.
            Controls.Add(Body);
            Controls.Add(footer);
            Controls.Add(new FigmaModalHeader(title, subtitle, chipText ?? ""));
        }

        protected Panel Body { get; private set; }
        protected string SaveButtonText { get { return _save.Text; } set { _save.Text = value; } }

        /// <summary>
        /// Runs the subclass Save between two ResetTransaction calls; the finally call runs whether
        /// Save succeeds, returns false or throws.
        /// </summary>
        private void SaveGuarded()
        {
            try
            {
                Facad.Facad.ResetTransaction();
                // A false result means the subclass has already shown its own message, so there is
                // no success alert, no DialogResult change and the dialog stays open.
                if (!Save()) return;
                Facad.Facad.ShowAlert("داده ها ثبت گردید", 0, this);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // Exceptions from Save or Facad are shown with their message, and the form stays
                // open so the user can correct the input and retry.
                MessageBox.Show(this, "خطا در ثبت: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Facad.Facad.ResetTransaction();
            }
        }

        /// <summary>Concrete forms validate and persist here. Return true on success.</summary>
        protected abstract bool Save();

        /// <summary>
        /// Warning box captioned with the form title, used by subclasses for validation messages
        /// before anything is persisted.
        /// </summary>
        protected void Warn(string message)
        {
            MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Generic error box for when persistence reports failure without throwing.
        /// </summary>
        protected void SaveFailed()
        {
            MessageBox.Show(this, "ثبت انجام نشد. مقادیر را بررسی کنید.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>Persian caption stacked above an input.</summary>
        protected static Panel Field(string caption, Control field, int fieldHeight = 40)
        {
            // Holder height is the field height plus 22 for the caption and 4 for bottom padding:
            // the default 40 gives 66, the height passed to Row in QcPairedTestForm.
            Panel holder = new Panel
            {
                Dock = DockStyle.Top,
                Height = fieldHeight + 26,
                RightToLeft = RightToLeft.No,
                BackColor = Color.Transparent
            };
            // The input fills the space left by the caption; it is added before the label, so the
            // label, added last, docks to the top first.
            field.Dock = DockStyle.Fill;
            Label label = new Label
            {
                Dock = DockStyle.Top,
                Height = 22,
                Text = caption,
                Font = FigmaWindowsTheme.Font(9f),
                ForeColor = FigmaWindowsTheme.TextTertiary,
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(label);
            holder.Controls.Add(field);
            holder.Controls.Add(label);
            holder.Padding = new Padding(0, 0, 0, 4);
            return holder;
        }

        /// <summary>Row of equal-width fields. Persian RTL order: first declared item sits on the right.</summary>
        protected static Panel Row(int height, params Control[] cells)
        {
            // Because the table is right-to-left, column 0 sits on the right. ColumnCount is at
            // least 1, so a call with no cells still yields a valid empty one-column table.
            TableLayoutPanel table = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = height,
                ColumnCount = Math.Max(1, cells.Length),
                RowCount = 1,
                RightToLeft = RightToLeft.Yes,
                BackColor = Color.Transparent
            };
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            for (int i = 0; i < cells.Length; i++)
            {
                // Each column gets an equal percentage; three cells get 33.33% each.
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / cells.Length));
                cells[i].Dock = DockStyle.Fill;
                // The first cell gets no left margin and the last no right margin, while every
                // other side gets 6, so a lone cell gets none.
                cells[i].Margin = new Padding(i == 0 ? 0 : 6, 0, i == cells.Length - 1 ? 0 : 6, 0);
                table.Controls.Add(cells[i], i, 0);
            }
            return table;
        }

        protected static Label SectionTitle(string text)
        {
            Label label = new Label
            {
                Dock = DockStyle.Top,
                Height = 30,
                Text = text,
                Font = FigmaWindowsTheme.Font(10f, FontStyle.Bold),
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(label);
            // Setting ForeColor after ApplyRtlLabel makes the primary text color the final value,
            // whatever that call assigns.
            label.ForeColor = FigmaWindowsTheme.TextPrimary;
            return label;
        }

        protected static TextBox MakeTextBox()
        {
            return new TextBox
            {
                BorderStyle = BorderStyle.FixedSingle,
                Font = FigmaWindowsTheme.Font(10f),
                RightToLeft = RightToLeft.Yes,
                TextAlign = HorizontalAlignment.Right,
                ForeColor = FigmaWindowsTheme.TextPrimary,
                BackColor = FigmaWindowsTheme.Paper
            };
        }

        protected static FigmaComboBox MakeCombo(params string[] items)
        {
            FigmaComboBox combo = new FigmaComboBox();
            foreach (string item in items) combo.Add(item);
            // Selects the first item silently when any items exist; with no items nothing is
            // selected.
            if (combo.Count > 0) combo.SetSelectedIndexSilent(0);
            return combo;
        }

        /// <summary>Flat grid: theme header, fixed rows, RTL.</summary>
        protected static DataGridView MakeEntryGrid(bool allowAddRows = false)
        {
            // allowAddRows controls both adding and deleting rows. With the default false, the row
            // set stays fixed and callers add rows themselves. Disabling header visual styles lets
            // the theme header colors take effect.
            DataGridView grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                AllowUserToAddRows = allowAddRows,
                AllowUserToDeleteRows = allowAddRows,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RightToLeft = RightToLeft.Yes,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                Font = FigmaWindowsTheme.Font(9.5f),
                EnableHeadersVisualStyles = false,
                ColumnHeadersDefaultCellStyle =
                {
                    BackColor = FigmaWindowsTheme.NavActiveBg,
                    ForeColor = FigmaWindowsTheme.TextSecondary,
                    Font = FigmaWindowsTheme.Font(9f, FontStyle.Bold),
                    Alignment = DataGridViewContentAlignment.MiddleCenter
                },
                ColumnHeadersHeight = 36,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                RowTemplate = { Height = 34 },
                DefaultCellStyle =
                {
                    Alignment = DataGridViewContentAlignment.MiddleCenter,
                    SelectionBackColor = FigmaWindowsTheme.PrimarySoft,
                    SelectionForeColor = FigmaWindowsTheme.TextPrimary
                }
            };
            FigmaWindowsTheme.EnableDoubleBuffer(grid);
            return grid;
        }

        protected static DataGridViewTextBoxColumn TextColumn(string name, string header, float fill, bool readOnly = false)
        {
            // fill is a relative FillWeight because grids use Fill auto-sizing. Sorting is off, so
            // rows keep the index order that the paired grids rely on.
            return new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                FillWeight = fill,
                ReadOnly = readOnly,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                Resizable = DataGridViewTriState.False
            };
        }

        /// <summary>Paints a quality-status cell with theme colors (for the دستگاه / آماری grids).</summary>
        protected static void PaintStatusCell(DataGridViewCell cell, string status)
        {
            // "Ok" matches case-insensitively, so Ok, OK and ok all count as success. "Invalid"
            // gets warning colors, and any other non-empty text, such as Reject, gets error
            // colors.
            bool ok = string.Equals(status, "Ok", StringComparison.OrdinalIgnoreCase) || string.Equals(status, "OK", StringComparison.Ordinal);
            bool invalid = string.Equals(status, "Invalid", StringComparison.OrdinalIgnoreCase);
            // The value is written before the checks, so an empty status also clears the cell
            // text.
            cell.Value = status;
            if (string.IsNullOrEmpty(status))
            {
                // Null or empty resets both colors to the grid defaults and leaves the font
                // unchanged.
                cell.Style.BackColor = Color.Empty;
                cell.Style.ForeColor = Color.Empty;
                return;
            }
            cell.Style.BackColor = ok ? FigmaWindowsTheme.SuccessBg : (invalid ? FigmaWindowsTheme.WarningBg : FigmaWindowsTheme.ErrorBg);
            cell.Style.ForeColor = ok ? FigmaWindowsTheme.Success : (invalid ? FigmaWindowsTheme.WarningText : FigmaWindowsTheme.Error);
            cell.Style.Font = FigmaWindowsTheme.Font(9f, FontStyle.Bold);
        }

        protected static double ParseCell(DataGridViewRow row, string column)
        {
            double value;
            // Digits are converted to Latin before parsing; an empty, null or unparsable cell
            // yields 0, which callers treat as a missing value.
            double.TryParse(FigmaWindowsTheme.ToLatinDigits(Convert.ToString(row.Cells[column].Value)), out value);
            return value;
        }
    }

    /// <summary>Check Test / Duplicate / T-Test: run 1 and run 2 at the same levels,
    /// per-test difference of means vs a cut-off (2·SD for the two, Student-t for T-Test).</summary>
    public class QcPairedTestForm : QcEntryFormBase
    {
        /// <summary>
        /// Selects the title, the comparison rule, the stored kind string and the reserve table.
        /// </summary>
        private readonly QcMain.Models.QcControlKind _kind;
        private readonly string _insCode;
        /// <summary>
        /// The same value is passed to tbrittinGetNextCode and to RezervCodeRefresh on closing.
        /// </summary>
        private readonly string _reserveId;
        /// <summary>
        /// checktest, duplicate, or empty for T-Test; sent to tbrittinInsert as the kind.
        /// </summary>
        private readonly string _storedValue;
        /// <summary>
        /// T-Test limit from settings. The failure flag is set only when a settings row exists but
        /// its MinValue does not parse, and Save then refuses T-Test saves.
        /// </summary>
        private double _threshold;
        private bool _thresholdLoadFailed;

        private FigmaPersianDateField _date;
        private FigmaSegmentTabs _tabs;
        private Panel _pages;
        private DataGridView _run1;
        private DataGridView _run2;
        private DataGridView _result;
        private Label _overall;
        /// <summary>
        /// Comes from tbrittinGetNextCode and keys both the insert and the stored-reason lookup; it
        /// stays empty if that call fails.
        /// </summary>
        private string _code = "";
        private string[] _tests = new string[0];
        /// <summary>
        /// Default used until LoadSettings replaces it, and again whenever settings give a
        /// non-positive count.
        /// </summary>
        private int _rowCount = 5;

        public QcPairedTestForm(QcMain.Models.QcControlKind kind, string instrumentCode, string instrumentName)
            : base(TitleOf(kind), SubtitleOf(kind), instrumentName ?? "", new Size(900, 640))
        {
            _kind = kind;
            _insCode = instrumentCode;
            _storedValue = StoredValueOf(kind);
            _reserveId = Guid.NewGuid().GetHashCode().ToString();
            // BuildUi must run first, because LoadSettings writes to _date and BuildColumns fills
            // the grids BuildUi creates. BuildColumns in turn needs the test list and row count
            // that LoadSettings reads.
            BuildUi(instrumentName);
            LoadSettings();
            BuildColumns();
            FormClosing += delegate
            {
                // Releases the reserved code in the kind's table on close; failures are ignored so
                // closing is never blocked.
                try { Facad.Facad.RezervCodeRefresh(ReserveTableOf(_kind), _reserveId); } catch { }
            };
        }

        private static string TitleOf(QcMain.Models.QcControlKind kind)
        {
            if (kind == QcMain.Models.QcControlKind.CheckTest) return "Check Test";
            if (kind == QcMain.Models.QcControlKind.Duplicate) return "Duplicate";
            // Any kind other than CheckTest and Duplicate gets the T-Test title.
            return "T-Test";
        }

        private static string SubtitleOf(QcMain.Models.QcControlKind kind)
        {
            if (kind == QcMain.Models.QcControlKind.TTest) return "مقایسه دو نوبت اندازه‌گیری با آزمون T";
            // Only T-Test gets the T-statistic subtitle; the other two kinds share the two-SD
            // text.
            return "مقایسه دو نوبت اندازه‌گیری با معیار ۲ انحراف معیار";
        }

        private static string StoredValueOf(QcMain.Models.QcControlKind kind)
        {
            if (kind == QcMain.Models.QcControlKind.CheckTest) return "checktest";
            if (kind == QcMain.Models.QcControlKind.Duplicate) return "duplicate";
            return "";
        }

        private static string ReserveTableOf(QcMain.Models.QcControlKind kind)
        {
            // T-Test reserves in tbrittin, the others in the table named by their stored value.
            return kind == QcMain.Models.QcControlKind.TTest ? "tbrittin" : StoredValueOf(kind);
        }

        private bool IsTTest { get { return _kind == QcMain.Models.QcControlKind.TTest; } }

        // ------------------------------------------------------------------
        // UI
        // ------------------------------------------------------------------
        private void BuildUi(string instrumentName)
        {
            // Height 40 matches Field's default fieldHeight.
            _date = new FigmaPersianDateField { Height = 40 };
            _overall = new Label
            {
                Dock = DockStyle.Top,
                Height = 34,
                Text = "وضعیت کلی: —",
                Font = FigmaWindowsTheme.Font(10f, FontStyle.Bold),
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(_overall);

            _run1 = MakeEntryGrid();
            _run2 = MakeEntryGrid();
            _result = MakeEntryGrid();

            // Recalculation runs after each committed edit in either run grid and when rows are
            // added to run 1.
            _run1.CellEndEdit += delegate { Recalculate(); };
            _run2.CellEndEdit += delegate { Recalculate(); };
            _run1.RowsAdded += delegate { Recalculate(); };

            _pages = new Panel { Dock = DockStyle.Fill, BackColor = FigmaWindowsTheme.Paper };
            // All three grids fill the same panel; ShowPage keeps exactly one of them visible.
            _pages.Controls.Add(_result);
            _pages.Controls.Add(_run2);
            _pages.Controls.Add(_run1);

            _tabs = new FigmaSegmentTabs(new[] { "نوبت اول", "نوبت دوم", "نتیجه" });
            _tabs.SelectedIndexChanged += delegate { ShowPage(_tabs.SelectedIndex); };

            // _pages is added first, so it fills whatever the controls added after it leave; the
            // date and instrument row, added last, sits above the overall label.
            Body.Controls.Add(_pages);
            Body.Controls.Add(_tabs);
            Body.Controls.Add(_overall);
            Body.Controls.Add(Row(66,
                Field("تاریخ", _date),
                Field("دستگاه", ReadOnlyBox(instrumentName ?? _insCode))));

            ShowPage(0);
        }

        private static TextBox ReadOnlyBox(string text)
        {
            TextBox box = MakeTextBox();
            box.Text = text;
            box.ReadOnly = true;
            box.BackColor = FigmaWindowsTheme.PageBg;
            return box;
        }

        private void ShowPage(int index)
        {
            _run1.Visible = index == 0;
            _run2.Visible = index == 1;
            _result.Visible = index == 2;
            // Opening the result tab recomputes, so it reflects the current contents of both run
            // grids.
            if (index == 2) Recalculate();
        }

        // ------------------------------------------------------------------
        // Settings / grids
        // ------------------------------------------------------------------
        private void LoadSettings()
        {
            // A failure leaves _code empty instead of aborting the form.
            try { _code = Facad.Facad.tbrittinGetNextCode(_reserveId); }
            catch { _code = ""; }
            // Defaults the date to Facad's current date; on failure the field keeps its own
            // initial value.
            try { _date.DateValue = Facad.Facad.GetDateTimeNow(); } catch { }

            try
            {
                System.Data.DataSet ds = Facad.Facad.tbrittinSettingGetAllList();
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    // Only the first settings row is read.
                    System.Data.DataRow row = ds.Tables[0].Rows[0];
                    // Test names are hyphen-separated, so A-B-C yields three tests; BuildColumns
                    // does the trimming and drops blank names.
                    _tests = Convert.ToString(row["TBRittinSetting_Test"]).Split('-');
                    // A non-numeric row count makes TryParse write 0, which the check below turns
                    // back into 5.
                    int.TryParse(Convert.ToString(row["TBRittinSetting_RowCount"]), out _rowCount);
                    if (!double.TryParse(Convert.ToString(row["TBRittinSetting_MinValue"]), out _threshold))
                        _thresholdLoadFailed = true;
                }
            }
            catch { }
            if (_rowCount <= 0) _rowCount = 5;
        }

        private void BuildColumns()
        {
            // Trims names and drops empty entries, so a stray or doubled hyphen creates no column.
            System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
            foreach (string raw in _tests)
            {
                string name = (raw ?? "").Trim();
                if (name.Length > 0) names.Add(name);
            }
            _tests = names.ToArray();

            DataGridView[] grids = new[] { _run1, _run2 };
            foreach (DataGridView grid in grids)
            {
                // Both run grids get identical columns. pcode takes weight 18 and the tests share
                // 82, so four tests get 20.5 each.
                grid.Columns.Add(TextColumn("pcode", "کد نمونه", 18f));
                foreach (string test in _tests) grid.Columns.Add(TextColumn(test, test, 82f / Math.Max(1, _tests.Length)));
                for (int i = 0; i < _rowCount; i++) grid.Rows.Add();
            }
            _run2.Columns["pcode"].ReadOnly = true;
            // Attached after the rows exist, so creating the initial rows copies nothing.
            _run1.CellValueChanged += Run1_CellValueChanged;

            // test, value and status are computed and read-only; reason and action stay editable
            // and survive Recalculate.
            _result.Columns.Add(TextColumn("test", "تست", 22f, true));
            _result.Columns.Add(TextColumn("value", IsTTest ? "آماره T" : "۲SD", 18f, true));
            _result.Columns.Add(TextColumn("status", "وضعیت", 20f, true));
            _result.Columns.Add(TextColumn("reason", "علت", 20f));
            _result.Columns.Add(TextColumn("result", "اقدام", 20f));
        }

        /// <summary>Run 2 mirrors the sample codes typed on run 1.</summary>
        private void Run1_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Reacts only to the sample-code column of real rows; header events and other columns
            // are ignored.
            if (e.RowIndex < 0 || e.ColumnIndex != _run1.Columns["pcode"].Index) return;
            // Skips run 1 rows that have no counterpart in run 2.
            if (e.RowIndex >= _run2.Rows.Count) return;
            _run2.Rows[e.RowIndex].Cells["pcode"].Value = _run1.Rows[e.RowIndex].Cells["pcode"].Value;
        }

        // ------------------------------------------------------------------
        // Math
        // ------------------------------------------------------------------
        /// <summary>Rebuilds the result grid and the overall status, keeping reason/action text already entered.</summary>
        private void Recalculate()
        {
            // With no tests or no result columns there is nothing to rebuild. This also covers
            // RowsAdded firing while BuildColumns is still adding rows.
            if (_tests.Length == 0 || _result.Columns.Count == 0) return;

            // Keep reason/action text the user typed.
            System.Collections.Generic.Dictionary<string, string[]> notes = new System.Collections.Generic.Dictionary<string, string[]>();
            // Notes are keyed by test name, so they survive the clear below as long as the test
            // list is unchanged.
            foreach (DataGridViewRow row in _result.Rows)
            {
                if (row.IsNewRow) continue;
                string name = Convert.ToString(row.Cells["test"].Value) ?? "";
                notes[name] = new[] { Convert.ToString(row.Cells["reason"].Value) ?? "", Convert.ToString(row.Cells["result"].Value) ?? "" };
            }

            _result.Rows.Clear();
            bool anyInvalid = false;
            bool anyReject = false;
            foreach (string test in _tests)
            {
                string status;
                // Returns the number to display and sets status to OK, Reject or Invalid.
                double value = Evaluate(test, out status);
                if (status == "Invalid") anyInvalid = true;
                else if (status == "Reject") anyReject = true;
                string reason = "";
                string action = "";
                // Notes are restored only for rejected tests; OK and Invalid rows are rebuilt with
                // empty reason and action.
                if (status == "Reject")
                {
                    if (notes.ContainsKey(test))
                    {
                        reason = notes[test][0];
                        action = notes[test][1];
                    }
                    // When nothing is typed for a rejected test, the reason and action stored for
                    // this code and test are loaded instead.
                    if (reason.Length == 0 && action.Length == 0) LoadStoredReason(test, out reason, out action);
                }
                // The value is shown with two decimals through the N2 format.
                int index = _result.Rows.Add(test, value.ToString("N2"), status, reason, action);
                PaintStatusCell(_result.Rows[index].Cells["status"], status);
            }

            // Invalid outranks Reject, which outranks OK, so one invalid test makes the whole run
            // Invalid even if others reject.
            string overall = anyInvalid ? "Invalid" : (anyReject ? "Reject" : "OK");
            // Save reads this label back by stripping the prefix, so this prefix and the one
            // removed in Save must match.
            _overall.Text = "وضعیت کلی: " + overall;
            _overall.ForeColor = overall == "OK" ? FigmaWindowsTheme.Success
                : (overall == "Reject" ? FigmaWindowsTheme.Error : FigmaWindowsTheme.WarningText);
        }

        private double Evaluate(string test, out string status)
        {
            // Rows are paired by index across both grids, up to the length of the shorter grid.
            int rows = Math.Min(_run1.Rows.Count, _run2.Rows.Count);
            double sum = 0;
            double sumSq = 0;
            int count = 0;
            for (int r = 0; r < rows; r++)
            {
                if (_run1.Rows[r].IsNewRow || _run2.Rows[r].IsNewRow) continue;
                double a = ParseCell(_run1.Rows[r], test);
                double b = ParseCell(_run2.Rows[r], test);
                // A zero or missing value in either run for this test makes the whole test Invalid
                // at once.
                if (a == 0 || b == 0) { status = "Invalid"; return 0; }
                sum += b - a;
                sumSq += Math.Pow(b - a, 2);
                count++;
            }
            // At least two complete pairs are required; with fewer, the test is Invalid.
            if (count < 2) { status = "Invalid"; return 0; }

            if (!IsTTest)
            {
                // Per-pair difference vs 2*SD; the rounded 2*SD limit is reported.
                double sd = Math.Sqrt(sumSq / (count * 2.0));
                double limit = Math.Round(2 * sd, 2);
                // The unrounded 2*sd is used for the comparison, and the rounded value is the one
                // displayed.
                status = AnyDiffOutside(test, 2 * sd) ? "Reject" : "OK";
                return limit;
            }

            // Sample standard deviation of the differences. Example: differences 1, 2 and 3 give
            // sum 6 and sumSq 14, so sdT = sqrt((14 - 12) / 2) = 1.
            double sdT = Math.Sqrt((sumSq - Math.Pow(sum, 2) / count) / (count - 1));
            // Identical differences give sdT 0, which would divide by zero below, so such a test
            // is Invalid.
            if (sdT == 0 || double.IsNaN(sdT) || double.IsInfinity(sdT)) { status = "Invalid"; return 0; }
            double tf = Math.Abs(sum) / count;
            // Continuing the example, the mean |6|/3 = 2 gives sqrt(3) * 2 / 1 = 3.464, rounded to
            // 3.46.
            double value = Math.Round(Math.Sqrt(count) * tf / sdT, 2);
            if (double.IsNaN(value) || double.IsInfinity(value)) { status = "Invalid"; return 0; }
            // Only a value strictly above the threshold rejects; an equal value passes.
            status = value > _threshold ? "Reject" : "OK";
            return value;
        }

        /// <summary>Two-SD test paints compared cells: red when run2 − run1 ≥ 2SD, plain otherwise; stops at the first red cell.</summary>
        private bool AnyDiffOutside(string test, double limit)
        {
            int rows = Math.Min(_run1.Rows.Count, _run2.Rows.Count);
            for (int r = 0; r < rows; r++)
            {
                if (_run1.Rows[r].IsNewRow || _run2.Rows[r].IsNewRow) continue;
                double a = ParseCell(_run1.Rows[r], test);
                double b = ParseCell(_run2.Rows[r], test);
                if (a == 0 || b == 0) continue;
                // The comparison is signed, run 2 minus run 1, so a large negative difference is
                // not flagged.
                bool diff = (b - a) >= limit;
                // Only run 2 cells are recolored; each checked cell is set either to the error
                // color or back to the default.
                _run2.Rows[r].Cells[test].Style.BackColor = diff ? FigmaWindowsTheme.ErrorBg : Color.Empty;
                // Returns at the first hit, so later rows keep whatever color an earlier
                // calculation gave them.
                if (diff) return true;
            }
            return false;
        }

        private void LoadStoredReason(string test, out string reason, out string result)
        {
            reason = "";
            result = "";
            try
            {
                // Looks up the stored status by current code, lab code and test; any error or
                // empty result leaves both strings empty.
                System.Data.DataSet ds = Facad.Facad.tbrittinGetTBRStatus(_code, Facad.Facad.GetLabCode(), test);
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    reason = Convert.ToString(ds.Tables[0].Rows[0]["TBRStatus_Reason"]);
                    result = Convert.ToString(ds.Tables[0].Rows[0]["TBRStatus_Result"]);
                }
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // Save
        // ------------------------------------------------------------------
        protected override bool Save()
        {
            // Checks run in order (instrument, test list, then the T-Test limit), and each failure
            // warns and returns false so the dialog stays open.
            if (string.IsNullOrWhiteSpace(_insCode)) { Warn("دستگاه مشخص نیست."); return false; }
            if (_tests.Length == 0)
            {
                Warn("لیست تست‌ها در تنظیمات T-Test خالی است. ابتدا تنظیمات را کامل کنید.");
                return false;
            }
            if (IsTTest && _thresholdLoadFailed)
            {
                Warn("حد T-Test در تنظیمات نامعتبر است. ابتدا تنظیمات را کامل کنید.");
                return false;
            }
            // Recomputed first so the saved overall status and result rows match the current grid
            // values.
            Recalculate();
            string overall = _overall.Text.Replace("وضعیت کلی: ", "").Trim();
            if (overall == "Invalid")
            {
                Warn("مقادیر هر دو نوبت باید برای همه تست‌ها کامل و غیر صفر باشد.");
                return false;
            }

            // The date, kind string, overall status and both serialized arrays go to one insert
            // call.
            bool ok = Facad.Facad.tbrittinInsert(_code, _insCode, _date.DateValue, _storedValue, overall, BuildRunValues(), BuildStatusValues());
            // A false result from the insert shows the generic failure box; returning false keeps
            // the dialog open.
            if (!ok) { SaveFailed(); return false; }
            return true;
        }

        /// <summary>One element per sample: "code`test`run1`run2|code`test`…".</summary>
        private string[] BuildRunValues()
        {
            // Example: code S1 with tests A and B, run 1 values 3.1 and blank, run 2 values 3.2
            // and 2.9, yields S1`A`3.1`3.2|S1`B`0`2.9.
            System.Collections.Generic.List<string> rows = new System.Collections.Generic.List<string>();
            int count = Math.Min(_run1.Rows.Count, _run2.Rows.Count);
            for (int r = 0; r < count; r++)
            {
                if (_run1.Rows[r].IsNewRow || _run2.Rows[r].IsNewRow) continue;
                // The sample code is read from run 1, which run 2 mirrors.
                string code = Convert.ToString(_run1.Rows[r].Cells["pcode"].Value) ?? "";
                System.Collections.Generic.List<string> pairs = new System.Collections.Generic.List<string>();
                foreach (string test in _tests)
                {
                    string a = Convert.ToString(_run1.Rows[r].Cells[test].Value);
                    string b = Convert.ToString(_run2.Rows[r].Cells[test].Value);
                    // Cell text is sent as typed, with no Latin-digit conversion, and blank cells
                    // become 0.
                    pairs.Add(code + "`" + test + "`" + (string.IsNullOrWhiteSpace(a) ? "0" : a) + "`" + (string.IsNullOrWhiteSpace(b) ? "0" : b));
                }
                rows.Add(string.Join("|", pairs.ToArray()));
            }
            return rows.ToArray();
        }

        /// <summary>T-Test only: one "test`value`status`reason`action" row per result line;
        /// Check Test/Duplicate send no rows.</summary>
        private string[] BuildStatusValues()
        {
            // Check Test and Duplicate send an empty array.
            if (!IsTTest) return new string[0];
            System.Collections.Generic.List<string> rows = new System.Collections.Generic.List<string>();
            // Reads the result grid as rebuilt by the Recalculate call in Save, including any
            // reason and action text the user typed.
            foreach (DataGridViewRow row in _result.Rows)
            {
                if (row.IsNewRow) continue;
                rows.Add(Convert.ToString(row.Cells["test"].Value) + "`" + Convert.ToString(row.Cells["value"].Value)
                    + "`" + Convert.ToString(row.Cells["status"].Value) + "`" + Convert.ToString(row.Cells["reason"].Value)
                    + "`" + Convert.ToString(row.Cells["result"].Value));
            }
            return rows.ToArray();
        }
    }
}
