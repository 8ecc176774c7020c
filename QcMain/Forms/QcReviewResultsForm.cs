/*
 * Shows the saved quality-control records for one form kind in a maximized window, optionally
 * limited to one instrument, and opens chart, TEa-table and edit dialogs from there. The
 * constructor maps the wizard type to a form id and display name, builds the docked UI, and defers
 * loading to the Shown event. Reload fetches the list through Facad by form id, copies the first
 * table into _source and drops rows of other instruments. ApplyFilter then binds _source's
 * DefaultView to the grid with the search text as a row filter and refreshes the count label.
 * After an edit dialog closes, and through the group panel above the grid, Reload runs again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Facad;
using QcMain.Controls;
using QcMain.Models;
using QcMain.Services;
using QcMain.Theme;

namespace QcMain.Forms
{
    /// <summary>
    /// فهرست ثبت\u200Cشده کنترل کیفی.
    /// جدول، ویرایش، TEa و چارت وصل شده به رویه\u200Cهای موجود برنامه در همین پنجره.
    /// </summary>
    public class QcReviewResultsForm : Form
    {
        private readonly string _wizardType;
        private readonly string _formId;
        private readonly string _titleFa;
        private readonly QcDeviceSummary _device;
        /// <summary>
        /// Holds a private copy of the fetched table after device filtering. Its DefaultView is the
        /// grid's data source. It is null until the first Reload.
        /// </summary>
        private DataTable _source;
        private DataGridView _grid;
        private FigmaSearchField _txtSearch;
        private Label _lblCount;

        /// <summary>
        /// A null device means no instrument filtering and no device name in the captions.
        /// </summary>
        public QcReviewResultsForm(string wizardType) : this(wizardType, null)
        {
        }

        public QcReviewResultsForm(string wizardType, QcDeviceSummary device)
        {
            _device = device;
            // A null wizard type becomes empty before it is mapped to a form id. That form id is
            // what Reload and the chart use.
            _wizardType = wizardType ?? "";
            _formId = QcFormMetadata.ToFormId(_wizardType);
            _titleFa = QcFormMetadata.ToPersianName(_formId);

            Text = "بررسی نتایج — " + _titleFa + (HasDevice ? " — " + DeviceCaption() : "");
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            WindowState = FormWindowState.Maximized;
            ShowInTaskbar = false;
            MinimumSize = new Size(960, 640);
            Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Regular);
            BackColor = FigmaWindowsTheme.PageBg;
            DoubleBuffered = true;

            BuildUi();
            // Data is fetched only once the window is shown. Until then _source is null and the
            // grid stays unbound.
            Shown += delegate { Reload(); };
        }

        private void BuildUi()
        {
            var header = new FigmaModalHeader("بررسی نتایج",
                HasDevice
                    ? "لیست کنترل\u200Cهای ثبت\u200Cشده دستگاه " + DeviceCaption() + " — چارت و ویرایش از همین صفحه."
                    : "لیست کنترل\u200Cهای ثبت\u200Cشده این بخش — چارت و ویرایش از همین صفحه.",
                _titleFa);

            var toolbar = BuildToolbar();
            var footer = BuildFooter();
            var body = BuildBody();

            // Fill را همیشه اول اضافه می‌کنیم تا هدر/فوتر روی آن ننشیند.
            Controls.Add(body);
            // Added after the body and before the header, the toolbar docks just below the header,
            // because the header is docked first.
            Controls.Add(toolbar);
            Controls.Add(footer);
            Controls.Add(header);
        }

        // نوار ابزار بالای فهرست: جستجو در سمت چپ؛ دکمه‌های پر در سمت راست (جدول TEa، ویرایش، چارت).
        private Panel BuildToolbar()
        {
            var bar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 80,
                BackColor = FigmaWindowsTheme.Paper,
                Padding = new Padding(24, 12, 24, 12),
                RightToLeft = RightToLeft.No
            };
            bar.Paint += delegate (object sender, PaintEventArgs e)
            {
                using (var p = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(p, 0, bar.Height - 1, bar.Width, bar.Height - 1);
            };

            // دکمه‌ها از راست: چارت، ویرایش، جدول TEa (با Dock=Right و ترتیب افزودن ثابت).
            var btnChart = MakeAction("بررسی نتایج (چارت)", true, OpenChart);
            btnChart.Width = 168;
            btnChart.Dock = DockStyle.Right;

            var btnEdit = MakeAction("ویرایش و حذف", false, OpenEdit);
            btnEdit.Width = 128;
            btnEdit.Dock = DockStyle.Right;

            var btnTea = MakeAction("جدول TEa", false, OpenTea);
            btnTea.Width = 120;
            btnTea.Dock = DockStyle.Right;

            // جستجو در سمت چپ (Dock Fill تا دکمه‌های راست جا را نگیرند).
            var fill = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(16, 0, 16, 0),
                BackColor = Color.Transparent
            };
            // TextChanged re-runs ApplyFilter on every keystroke, so the grid and count follow the
            // typed text without a search button.
            _txtSearch = new FigmaSearchField
            {
                Width = 320,
                Height = 52,
                Dock = DockStyle.Right,
                Cue = "جستجو..."
            };
            _txtSearch.TextChanged += delegate { ApplyFilter(); };
            fill.Controls.Add(_txtSearch);

            // The fill panel is added first so it docks last and takes only the width left after
            // the Right-docked buttons. The 8-px spacers between them separate the buttons.
            bar.Controls.Add(fill);
            bar.Controls.Add(Pad(8));
            bar.Controls.Add(btnTea);
            bar.Controls.Add(Pad(8));
            bar.Controls.Add(btnEdit);
            bar.Controls.Add(Pad(8));
            bar.Controls.Add(btnChart);
            return bar;
        }

        /// <summary>
        /// A transparent, Right-docked spacer whose only job is to keep a fixed gap between
        /// neighbouring toolbar buttons.
        /// </summary>
        private static Panel Pad(int width)
        {
            return new Panel { Dock = DockStyle.Right, Width = width, BackColor = Color.Transparent };
        }

        private FigmaRoundedButton MakeAction(string text, bool primary, Action onClick)
        {
            var btn = new FigmaRoundedButton
            {
                Text = text,
                Height = 44,
                CornerRadius = 12
            };
            if (primary) FigmaWindowsTheme.ApplyPrimaryButton(btn);
            else FigmaWindowsTheme.ApplyGhostButton(btn);

            // Ghost شفاف رنگی ندارد؛ چارچوب خاکستری ثابت.
            btn.OutlineColor = FigmaWindowsTheme.BorderMuted;
            btn.Font = FigmaWindowsTheme.Font(10f, primary ? FontStyle.Bold : FontStyle.Regular);
            btn.Height = 44;
            // The Action is invoked from inside a Click delegate, so callers pass plain methods
            // such as OpenChart without event arguments.
            btn.Click += delegate { onClick(); };
            return btn;
        }

        private Panel BuildBody()
        {
            var host = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24, 16, 24, 8),
                BackColor = FigmaWindowsTheme.PageBg
            };

            var card = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = FigmaWindowsTheme.Paper,
                Padding = new Padding(1)
            };
            card.Paint += delegate (object sender, PaintEventArgs e)
            {
                FigmaWindowsTheme.PaintCard(e.Graphics, card.ClientRectangle, 12);
            };

            // The grid is read-only with single, full-row selection. Its columns are generated
            // from whatever columns the bound view has, so the visible columns depend entirely on
            // the fetched table.
            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = FigmaWindowsTheme.Paper,
                BorderStyle = BorderStyle.None,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None,
                EnableHeadersVisualStyles = false,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells,
                ReadOnly = true,
                RightToLeft = RightToLeft.Yes,
                Font = FigmaWindowsTheme.Font(9f, FontStyle.Regular),
                AutoGenerateColumns = true,
                RowTemplate = { Height = 36 }
            };

            _grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(247, 248, 250),
                ForeColor = FigmaWindowsTheme.TextSecondary,
                Font = FigmaWindowsTheme.Font(8.5f, FontStyle.Bold),
                Alignment = DataGridViewContentAlignment.MiddleRight,
                SelectionBackColor = Color.FromArgb(247, 248, 250),
                SelectionForeColor = FigmaWindowsTheme.TextSecondary,
                Padding = new Padding(6)
            };
            _grid.ColumnHeadersHeight = 40;
            _grid.DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = FigmaWindowsTheme.Paper,
                ForeColor = FigmaWindowsTheme.TextPrimary,
                SelectionBackColor = FigmaWindowsTheme.PrimarySoft,
                SelectionForeColor = FigmaWindowsTheme.TextPrimary,
                Alignment = DataGridViewContentAlignment.MiddleRight,
                Padding = new Padding(6, 2, 6, 2)
            };
            _grid.GridColor = FigmaWindowsTheme.Border;

            _grid.DoubleClick += delegate
            {
                // The cursor position is converted to grid coordinates so that a double-click on
                // the group band is ignored and only row clicks open the editor.
                if (!FigmaTableGrid.IsOnGroupBand(_grid, _grid.PointToClient(Cursor.Position)))
                    OpenEdit();
            };

            FigmaTableGrid.ApplyReport(_grid);
            card.Controls.Add(_grid);
            // ورود تاریخ و گروه در نوار گرد خاکستری بالای جدول
            FigmaReportGroupPanel.AttachAbove(_grid, Reload);
            host.Controls.Add(card);
            return host;
        }

        private Panel BuildFooter()
        {
            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 72,
                BackColor = FigmaWindowsTheme.Paper,
                RightToLeft = RightToLeft.No,
                Padding = new Padding(24, 14, 24, 14)
            };
            footer.Paint += delegate (object sender, PaintEventArgs e)
            {
                using (var p = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(p, 0, 0, footer.Width, 0);
            };

            var btnClose = new FigmaRoundedButton
            {
                Text = "بستن",
                Width = 100,
                Height = 44,
                Dock = DockStyle.Left,
                CornerRadius = 12
            };
            FigmaWindowsTheme.ApplyGhostButton(btnClose);
            btnClose.Height = 44;
            btnClose.Click += delegate { Close(); };

            _lblCount = new Label
            {
                Dock = DockStyle.Fill,
                Text = "",
                Font = FigmaWindowsTheme.Font(9f, FontStyle.Regular),
                ForeColor = FigmaWindowsTheme.TextSecondary,
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.Yes,
                TextAlign = ContentAlignment.MiddleRight
            };
            FigmaWindowsTheme.ApplyRtlLabel(_lblCount);

            footer.Controls.Add(_lblCount);
            // The close button is added after the label, so it docks to the left first and the
            // Fill label gets the rest of the footer.
            footer.Controls.Add(btnClose);
            return footer;
        }

        private void Reload()
        {
            try
            {
                var ds = Facad.Facad.QCBiochemistryGetAllList(_formId);
                // A null DataSet or one with no tables yields an empty table. Copying the first
                // table means the rows removed by FilterByDevice are removed from the copy, not
                // from the fetched DataSet.
                _source = (ds != null && ds.Tables.Count > 0) ? ds.Tables[0].Copy() : new DataTable();
                FilterByDevice(_source);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "خطا در خواندن لیست: " + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // On failure the user sees a warning and the list becomes empty. ApplyFilter still
                // runs afterwards, so the grid and count reflect either outcome.
                _source = new DataTable();
            }

            ApplyFilter();
        }


        private bool HasDevice
        {
            // A device counts only when its InstrumentCode is non-blank. A device with just a name
            // leaves all rows unfiltered.
            get { return _device != null && !string.IsNullOrWhiteSpace(_device.InstrumentCode); }
        }

        private string DeviceCaption()
        {
            if (_device == null) return "";
            // The name is preferred, and the code is the fallback when the name is blank.
            return !string.IsNullOrWhiteSpace(_device.InstrumentName)
                ? _device.InstrumentName
                : _device.InstrumentCode;
        }

        private void FilterByDevice(DataTable table)
        {
            // Nothing is removed when there is no device, no table, or no QCBio_InsSerial column.
            if (!HasDevice || table == null || !table.Columns.Contains("QCBio_InsSerial")) return;
            var sn = _device.InstrumentCode.Trim();
            // The loop walks backwards so that RemoveAt does not shift rows that have not been
            // checked yet. The match is trimmed and case-insensitive, so " ab12 " keeps a row for
            // device "AB12".
            for (int i = table.Rows.Count - 1; i >= 0; i--)
            {
                var serial = NullStr(table.Rows[i], "QCBio_InsSerial").Trim();
                if (!string.Equals(serial, sn, StringComparison.OrdinalIgnoreCase))
                    table.Rows.RemoveAt(i);
            }
            table.AcceptChanges();
        }

        private void ApplyFilter()
        {
            if (_source == null)
            {
                _grid.DataSource = null;
                _lblCount.Text = "";
                return;
            }

            var view = _source.DefaultView;
            // Single quotes are stripped because the query is placed inside a quoted RowFilter
            // literal, where a quote would end the string.
            var q = (_txtSearch != null ? _txtSearch.Text : "").Trim().Replace("'", "");
            if (!string.IsNullOrEmpty(q))
            {
                var parts = new List<string>();
                foreach (DataColumn c in _source.Columns)
                {
                    // Only string or object columns are searched, and the per-column conditions
                    // are joined with OR. For example, "a*b" becomes Convert([Col],
                    // 'System.String') LIKE '%a[*]b%' for each such column. If no column
                    // qualifies, the filter is empty and all rows show.
                    if (c.DataType == typeof(string) || c.DataType == typeof(object))
                        parts.Add("Convert([" + c.ColumnName + "], 'System.String') LIKE '%" + EscapeLike(q) + "%'");
                }
                view.RowFilter = parts.Count > 0 ? string.Join(" OR ", parts.ToArray()) : "";
            }
            else
            {
                view.RowFilter = "";
            }

            // The view is rebound on every call, so the header labels and column widths are
            // reapplied. The count comes from view.Count after filtering, written in Persian
            // digits.
            _grid.DataSource = view;
            QcGridHeaderHelper.Apply(_grid, true, false);
            QcMain.Controls.FigmaTableGrid.FitReportColumns(_grid);
            var digits = FigmaWindowsTheme.ToPersianDigits(view.Count);
            _lblCount.Text = digits + " مورد  ·  عملیات روی ردیف انتخابی انجام می\u200Cشود.";
        }

        private DataRow SelectedRow()
        {
            // Returns null when no row is current or when the bound item is not a DataRowView.
            // Callers treat that as "no selection".
            if (_grid.CurrentRow == null) return null;
            var drv = _grid.CurrentRow.DataBoundItem as DataRowView;
            return drv != null ? drv.Row : null;
        }

        private string GetLabCodeInGrid()
        {
            try
            {
                // The selected row's Laboratory_Code is used only when GetLabRate is not "4" and
                // the column exists; a DBNull value gives "". In every other case, including any
                // exception, the code from GetLabCode is used.
                if (Facad.Facad.GetLabRate() != "4")
                {
                    var r = SelectedRow();
                    if (r != null && _source.Columns.Contains("Laboratory_Code"))
                        return NullStr(r, "Laboratory_Code");
                }
                return Facad.Facad.GetLabCode();
            }
            catch
            {
                return Facad.Facad.GetLabCode();
            }
        }

        private void OpenChart()
        {
            try
            {
                // The chart receives the lab code, form id and device, and is shown only if it has
                // not already been disposed during construction. Any exception becomes a warning
                // box.
                using (var chart = new QcReviewChartForm(GetLabCodeInGrid(), _formId, _device))
                    if (!chart.IsDisposed) chart.ShowDialog(this);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void OpenTea()
        {
            try
            {
                using (var frm = new QcCilaTestForm(true, false))
                    frm.ShowDialog(this);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        private void OpenEdit()
        {
            var row = SelectedRow();
            if (row == null)
            {
                MessageBox.Show(this, "یک ردیف را انتخاب کنید.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // The editor is built from the selected row. Reload runs after it closes, whatever
                // the dialog result, so edits and deletions show up in the list.
                using (var frm = new QcDailyQcRegistrationForm(SessionFromRow(row)))
                    frm.ShowDialog(this);
                Reload();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "خطا در باز کردن ویرایش: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private QcDailyControlSession SessionFromRow(DataRow row)
        {
            var sn = NullStr(row, "QCBio_InsSerial");
            var date = NullStr(row, "QCBio_Date");
            var run = NullStr(row, "QCBio_Run");
            var levelIdx = LevelIndexFromText(NullStr(row, "SerumControl_Level"));
            // Defaults are resolved from the row's serial, level, date and run. The row's serum,
            // instrument, date, run and level values are then written over the result, so the
            // row's values take precedence over the defaults.
            var session = QcDailyControlDefaultsService.Resolve(
                _wizardType,
                sn,
                levelIdx,
                date,
                run,
                false);

            session.SerumSerial = NullStr(row, "QCBio_Serum");
            session.Company = NullStr(row, "SerumControl_Company");
            session.SerumCaption = NullStr(row, "SerumControl_Name");
            session.HasSerum = !string.IsNullOrWhiteSpace(session.SerumSerial);
            if (!string.IsNullOrWhiteSpace(sn))
            {
                session.InstrumentCode = sn;
                var ciType = NullStr(row, "InsType_NameFa");
                var ciName = NullStr(row, "Instrument_Name");
                // Surrounding spaces and dashes are trimmed, so a type "A" with an empty name
                // gives "A", and two empty values give "".
                session.InstrumentCaption = (ciType + " - " + ciName).Trim(' ', '-');
                session.HasInstrument = true;
            }
            session.Date = date;
            session.Run = run;
            session.LevelIndex = levelIdx;
            return session;
        }


        /// <summary>
        /// Returns 2 if the text contains "3", otherwise 1 if it contains "2", otherwise 0. For
        /// example, "Level 2" gives 1, and "23" gives 2 because "3" is checked first. Empty or null
        /// text gives 0.
        /// </summary>
        private static int LevelIndexFromText(string level)
        {
            if (string.IsNullOrEmpty(level)) return 0;
            if (level.IndexOf("3", StringComparison.OrdinalIgnoreCase) >= 0) return 2;
            if (level.IndexOf("2", StringComparison.OrdinalIgnoreCase) >= 0) return 1;
            return 0;
        }

        private static string EscapeLike(string s)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var ch in s)
            {
                // Wrapping *, %, [ and ] in brackets makes the DataView LIKE expression treat them
                // as literal characters instead of wildcards or set syntax.
                if (ch == '*' || ch == '%' || ch == '[' || ch == ']') sb.Append('[').Append(ch).Append(']');
                else sb.Append(ch);
            }
            return sb.ToString();
        }

        private static string NullStr(DataRow row, string col)
        {
            // Returns an empty string for a null row, a row with no table, a missing column or a
            // DBNull value. This lets callers read optional columns without checking for each
            // case.
            if (row == null || row.Table == null || !row.Table.Columns.Contains(col) || row[col] == DBNull.Value)
                return "";
            return Convert.ToString(row[col]) ?? "";
        }
    }
}
