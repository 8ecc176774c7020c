/*
 * Shows a list of tests with their lab activation status, lets the user filter it, open an edit
 * form for a new or selected test, and activate the selected test from a chosen start date. The
 * constructor builds the UI and then calls Reload. Reload fetches a DataSet through Facad, copies
 * its first table into _source, derives a StatusLabel column, rebuilds the standard combo and
 * calls ApplyFilter. ApplyFilter sets a RowFilter on the table's default view and rebinds the
 * grid. Each completed binding schedules freezing of the analyte and standard columns. Custom
 * CellPainting and Paint handlers draw frozen cells and active rows, and IsActiveInLabRow decides
 * which rows count as active.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Facad;
using QcMain.Controls;
using QcMain.Services;
using QcMain.Theme;

namespace QcMain.Forms
{
    /// <summary>
    /// جدول TEa — خواندن نمایش‌دادنی (در دسترس) + تعریف/ویرایش QcCILATest + فعال‌سازی در آزمایشگاه (QcCILATestInLab).
    /// </summary>
    public class QcTeaActiveListPanel : UserControl
    {
        /// <summary>
        /// Backgrounds for active rows: normal, selected, and inside a frozen column. The two
        /// colours below are for frozen cells and headers of rows that are not active.
        /// </summary>
        private static readonly Color ActiveRowBg = Color.FromArgb(230, 246, 238);
        private static readonly Color ActiveRowSelect = Color.FromArgb(197, 232, 212);
        private static readonly Color ActiveFrozenBg = Color.FromArgb(216, 240, 228);
        private static readonly Color FrozenColBg = Color.FromArgb(238, 242, 247);   // خنثی؛ نه قرمز هشدار
        private static readonly Color FrozenHeaderBg = Color.FromArgb(226, 232, 240);

        /// <summary>
        /// Copy of the first table from the last Reload, replaced on every reload. Its DefaultView
        /// is what gets filtered and bound to the grid.
        /// </summary>
        private DataTable _source;
        private DataGridView _grid;
        private FigmaSearchField _txtSearch;
        private FigmaComboBox _cboScope;
        private FigmaComboBox _cboStandard;
        private Label _lblCount;
        private FigmaRoundedButton _btnNew;
        private FigmaRoundedButton _btnEdit;
        private FigmaRoundedButton _btnActivate;
        private Panel _toolbar;
        /// <summary>
        /// Ensures the one-time report styling call in ApplyFilter runs only on the first filter
        /// pass.
        /// </summary>
        private bool _reportApplied;
        /// <summary>
        /// Guards the CellPainting subscription so it is added once, even though ApplyFilter runs
        /// on every search keystroke and combo change.
        /// </summary>
        private bool _frozenPaintHooked;

        public QcTeaActiveListPanel()
        {
            Dock = DockStyle.Fill;
            BackColor = FigmaWindowsTheme.PageBg;
            RightToLeft = RightToLeft.No;
            Padding = new Padding(0, 4, 0, 0);
            // BuildUi must run before Reload. Reload touches _cboStandard without a null check and
            // ends in ApplyFilter, which needs _grid.
            BuildUi();
            Reload();
        }

        private void BuildUi()
        {
            _toolbar = BuildToolbar();
            var body = BuildBody();
            var footer = BuildFooter();

            // The Fill body is added first and the edge-docked toolbar and footer after it.
            // Docking lays out later-added controls first, so the body gets only the space left
            // between them.
            Controls.Add(body);
            Controls.Add(_toolbar);
            Controls.Add(footer);
        }

        private Panel BuildToolbar()
        {
            var bar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 68,
                BackColor = FigmaWindowsTheme.Paper,
                Padding = new Padding(0, 8, 0, 8),
                RightToLeft = RightToLeft.No
            };
            // Draws a one-pixel bottom border at Height - 1 as the toolbar's divider.
            bar.Paint += delegate (object s, PaintEventArgs e)
            {
                using (var pen = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(pen, 0, bar.Height - 1, bar.Width, bar.Height - 1);
            };

            // Only the first button gets primary styling. Widths 120, 120 and 110 feed the x
            // positions computed in LayoutToolbar.
            _btnNew = MakeAction("تعریف تست", true, OpenNewTest, 120);
            _btnEdit = MakeAction("ویرایش و حذف", false, OpenEditTest, 120);
            _btnActivate = MakeAction("فعال\u200Cسازی", false, ActivateSelected, 110);

            _txtSearch = new FigmaSearchField { Width = 320, Height = 52, Cue = "جستجو آنالیت، استاندارد، کد…" };
            // Every text change re-runs ApplyFilter, which rebuilds the filter and rebinds the
            // grid.
            _txtSearch.TextChanged += delegate { ApplyFilter(); };

            // ApplyFilter reads only SelectedIndex, so the Add order matters: 0 shows all, 1
            // active only, 2 inactive only.
            _cboScope = new FigmaComboBox { Width = 150, Height = 52, FilterChrome = true };
            _cboScope.Add("همه");
            _cboScope.Add("فقط فعال");
            _cboScope.Add("فقط غیرفعال");
            _cboScope.SelectedIndex = 0;
            _cboScope.SelectedIndexChanged += delegate { ApplyFilter(); };

            _cboStandard = new FigmaComboBox { Width = 180, Height = 52, FilterChrome = true };
            // Index 0 is the "all" entry. Reload and ApplyFilter treat SelectedIndex > 0 as a
            // chosen standard, and Reload refills the list from the data.
            _cboStandard.Add("همه استانداردها");
            _cboStandard.SelectedIndex = 0;
            _cboStandard.SelectedIndexChanged += delegate { ApplyFilter(); };

            bar.Controls.Add(_btnNew);
            bar.Controls.Add(_btnEdit);
            bar.Controls.Add(_btnActivate);
            bar.Controls.Add(_cboStandard);
            bar.Controls.Add(_cboScope);
            bar.Controls.Add(_txtSearch);

            // Re-lays out on every resize and once now, so positions are set before the first
            // show.
            bar.Resize += delegate { LayoutToolbar(bar); };
            LayoutToolbar(bar);
            return bar;
        }

        /// <summary>
        /// Places the three buttons left to right from x = 0 with 8px gaps. It then places search,
        /// scope and standard from the right edge leftwards, each clamped so it never starts left
        /// of the buttons' end plus 16. Example: 120+8+120+8+110+16 gives a minimum x of 382. On a
        /// 1200 wide bar, search sits at 880, scope at 720 and standard at 532. On a 600 wide bar,
        /// all three clamp to 382.
        /// </summary>
        private void LayoutToolbar(Panel toolbar)
        {
            if (toolbar == null || _btnNew == null) return;
            // Vertical centring ignores the panel padding because Location is absolute. With the
            // toolbar at 68 high and buttons at 52, y is 8.
            int y = Math.Max(0, (toolbar.Height - _btnNew.Height) / 2);
            int x = 0;
            _btnNew.Location = new Point(x, y);
            x = _btnNew.Right + 8;
            _btnEdit.Location = new Point(x, y);
            x = _btnEdit.Right + 8;
            _btnActivate.Location = new Point(x, y);
            x = _btnActivate.Right + 16;

            int right = toolbar.ClientSize.Width;
            _txtSearch.Location = new Point(Math.Max(x, right - _txtSearch.Width), y);
            right = _txtSearch.Left - 10;
            _cboScope.Location = new Point(Math.Max(x, right - _cboScope.Width), y);
            right = _cboScope.Left - 8;
            _cboStandard.Location = new Point(Math.Max(x, right - _cboStandard.Width), y);
        }

        /// <summary>
        /// Builds a 52-high rounded action button, styled primary or ghost, that calls onClick when
        /// clicked.
        /// </summary>
        private FigmaRoundedButton MakeAction(string text, bool primary, Action onClick, int width)
        {
            var b = new FigmaRoundedButton { Text = text, Width = width, Height = 52, CornerRadius = 12 };
            if (primary) FigmaWindowsTheme.ApplyPrimaryButton(b);
            else FigmaWindowsTheme.ApplyGhostButton(b);
            b.OutlineColor = FigmaWindowsTheme.BorderMuted;
            b.Font = FigmaWindowsTheme.Font(10f, primary ? FontStyle.Bold : FontStyle.Regular);
            // Height is set again after the theme calls, so the final height is 52 whatever those
            // calls set.
            b.Height = 52;
            b.Click += delegate { onClick(); };
            return b;
        }

        private Panel BuildBody()
        {
            var panel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 16, 0, 8),
                BackColor = FigmaWindowsTheme.PageBg
            };

            var card = new Panel { Dock = DockStyle.Fill, BackColor = FigmaWindowsTheme.Paper, Padding = new Padding(1) };
            card.Paint += delegate (object s, PaintEventArgs e)
                { FigmaWindowsTheme.PaintCard(e.Graphics, card.ClientRectangle, 12); };

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = FigmaWindowsTheme.Paper,
                BorderStyle = BorderStyle.None,
                EnableHeadersVisualStyles = false,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AllowUserToResizeColumns = true,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                ScrollBars = ScrollBars.Both,
                ReadOnly = true,
                RightToLeft = RightToLeft.Yes,
                Font = FigmaWindowsTheme.Font(9f, FontStyle.Regular),
                AutoGenerateColumns = true,
                RowTemplate = { Height = 36 }
            };
            // Uses the cursor position at the time of the event. Double-clicks on the group band
            // above the rows are ignored; elsewhere the current row is opened for editing.
            _grid.DoubleClick += delegate
            {
                var hit = _grid.PointToClient(Cursor.Position);
                if (!FigmaTableGrid.IsOnGroupBand(_grid, hit))
                    OpenEditTest();
            };
            _grid.CellFormatting += Grid_CellFormatting;
            // Defers the first ApplyFilter to the message loop after the grid's handle exists, so
            // binding happens on a live control.
            _grid.HandleCreated += delegate { _grid.BeginInvoke(new Action(ApplyFilter)); };
            // Both binding completion and re-parenting schedule the freeze.
            // ScheduleApplyFrozenColumns silently skips when there is no parent or handle yet, so
            // the second trigger covers that case.
            _grid.DataBindingComplete += delegate
            {
                ScheduleApplyFrozenColumns();
            };
            ParentChanged += delegate
            {
                ScheduleApplyFrozenColumns();
            };
            // A full invalidate is needed because the Paint overlay depends on which rows are
            // displayed and which row is selected.
            _grid.Scroll += Grid_ScrollOrSelectInvalidateFrozen;
            _grid.SelectionChanged += Grid_ScrollOrSelectInvalidateFrozen;
            // A width change only moves frozen cells, so only their region is repainted.
            _grid.ColumnWidthChanged += delegate
            {
                InvalidateFrozenRegion();
            };
            // Runs after the grid's own painting and redraws frozen cells on top of it.
            _grid.Paint += Grid_PaintFrozenOverlay;
            FigmaWindowsTheme.EnableDoubleBuffer(_grid);
            card.Controls.Add(_grid);

            // Reload is passed as the callback for the group panel placed above the grid.
            FigmaReportGroupPanel.AttachAbove(_grid, Reload);

            panel.Controls.Add(card);
            return panel;
        }

        private Panel BuildFooter()
        {
            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 48,
                BackColor = Color.Transparent,
                Padding = new Padding(4, 8, 4, 0)
            };
            _lblCount = new Label
            {
                Dock = DockStyle.Fill,
                Text = "",
                Font = FigmaWindowsTheme.Font(9f, FontStyle.Regular),
                ForeColor = FigmaWindowsTheme.TextSecondary,
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(_lblCount);
            footer.Controls.Add(_lblCount);
            return footer;
        }

        /// <summary>
        /// Refetches the data, keeps the user's standard choice where it still exists, and
        /// reapplies all filters.
        /// </summary>
        public void Reload()
        {
            try
            {
                // Tries the lab-specific list first and falls back to the full list when that
                // returns null or no tables. The first table is copied so later column additions
                // and RowFilter changes stay on this panel's own table.
                var ds = Facad.Facad.QCCILATestInLabGetAllForLab();
                if (ds == null || ds.Tables.Count == 0)
                    ds = Facad.Facad.QCCILATestGetAllList();
                _source = ds != null && ds.Tables.Count > 0 ? ds.Tables[0].Copy() : new DataTable();
            }
            catch (Exception ex)
            {
                // On any failure the user sees a warning and an empty table is used, so the code
                // below still runs.
                MessageBox.Show(this, "خطا در خواندن جدول TEa: " + ex.Message,
                    "جدول TEa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _source = new DataTable();
            }

            // Must run before ApplyFilter, since the scope filter and the active-row painting read
            // StatusLabel.
            EnsureStatusLabelColumn();

            // Collects distinct standards case-insensitively. "ABC" and "abc" yield one entry, the
            // first seen; the order is not sorted.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (_source != null)
            {
                foreach (DataRow r in _source.Rows)
                {
                    string std = Cell(r, "QCTest_Standard");
                    if (!string.IsNullOrWhiteSpace(std)) names.Add(std);
                }
            }

            // Remembers the chosen standard before the combo is cleared. It is restored by
            // case-insensitive match below, and if it no longer exists the selection stays on
            // index 0.
            string keepStd = _cboStandard != null && _cboStandard.SelectedIndex > 0 && _cboStandard.SelectedItem != null
                ? _cboStandard.SelectedItem.ToString()
                : "";
            _cboStandard.Clear();
            _cboStandard.Add("همه استانداردها");
            foreach (var n in names) _cboStandard.Add(n);
            _cboStandard.SelectedIndex = 0;
            if (!string.IsNullOrEmpty(keepStd))
            {
                for (int i = 0; i < _cboStandard.Count; i++)
                {
                    if (string.Equals(Convert.ToString(_cboStandard.Items[i]), keepStd, StringComparison.OrdinalIgnoreCase))
                    {
                        _cboStandard.SelectedIndex = i;
                        break;
                    }
                }
            }

            ApplyFilter();
        }

        /// <summary>
        /// Adds StatusLabel if it is missing and fills it for every row. A non-null InLabStatus is
        /// parsed as an int, and a failed parse gives 0. Otherwise a start date with no end gives
        /// 1, a start date with an end gives 2, and no start date gives 0. Only 1 becomes the
        /// active label; every other value becomes the inactive one.
        /// </summary>
        private void EnsureStatusLabelColumn()
        {
            if (_source == null) return;
            if (!_source.Columns.Contains("StatusLabel"))
                _source.Columns.Add("StatusLabel", typeof(string));

            foreach (DataRow r in _source.Rows)
            {
                int st = 0;
                if (_source.Columns.Contains("InLabStatus") && r["InLabStatus"] != DBNull.Value)
                    int.TryParse(Convert.ToString(r["InLabStatus"]), out st);
                else
                {
                    var start = Cell(r, "QCCILATestInLab_StartDate");
                    var end = Cell(r, "QCCILATestInLab_EndDate");
                    if (!string.IsNullOrWhiteSpace(start))
                        st = string.IsNullOrWhiteSpace(end) ? 1 : 2;
                }
                r["StatusLabel"] = st == 1 ? "فعال" : "غیرفعال";
            }
        }

        /// <summary>
        /// Builds a RowFilter by joining the scope, standard and search conditions with AND. It
        /// then rebinds the grid, reapplies column styling and updates the row count.
        /// </summary>
        private void ApplyFilter()
        {
            if (_grid == null) return;

            // Frozen columns are cleared before rebinding. They are frozen again only after
            // DataBindingComplete fires.
            ClearFrozenColumns();

            if (_source == null)
            {
                _grid.DataSource = null;
                return;
            }

            DataView view = _source.DefaultView;
            var filters = new List<string>();

            int scope = _cboScope != null ? _cboScope.SelectedIndex : 0;
            // When InLabStatus exists, scope 1 keeps rows with status 1 plus null-status rows
            // whose derived label is active, and scope 2 keeps the complement. Without that
            // column, the derived label alone decides.
            if (_source.Columns.Contains("InLabStatus"))
            {
                if (scope == 1)
                    filters.Add("(InLabStatus = 1 OR (InLabStatus IS NULL AND StatusLabel = 'فعال'))");
                else if (scope == 2)
                    filters.Add("(InLabStatus <> 1 OR (InLabStatus IS NULL AND StatusLabel = 'غیرفعال'))");
            }
            else if (_source.Columns.Contains("StatusLabel"))
            {
                if (scope == 1) filters.Add("StatusLabel = 'فعال'");
                else if (scope == 2) filters.Add("StatusLabel = 'غیرفعال'");
            }

            string std = _cboStandard != null && _cboStandard.SelectedIndex > 0 && _cboStandard.SelectedItem != null
                ? _cboStandard.SelectedItem.ToString()
                : "";
            // Exact match on the standard column, with single quotes doubled by EscapeFilter.
            if (!string.IsNullOrEmpty(std) && _source.Columns.Contains("QCTest_Standard"))
                filters.Add("QCTest_Standard = '" + EscapeFilter(std) + "'");

            // Single quotes are removed from the term and it is trimmed. Every string or object
            // column is converted to string and tested with LIKE, and the tests are ORed. For a
            // term of Na, each test reads Convert([col], 'System.String') LIKE '%Na%'.
            string term = ((_txtSearch != null ? _txtSearch.Text : "") ?? "").Trim().Replace("'", "");
            if (!string.IsNullOrEmpty(term))
            {
                var or = new List<string>();
                foreach (DataColumn c in _source.Columns)
                {
                    if (c.DataType == typeof(string) || c.DataType == typeof(object))
                        or.Add("Convert([" + c.ColumnName + "], 'System.String') LIKE '%" + EscapeLike(term) + "%'");
                }
                if (or.Count > 0) filters.Add("(" + string.Join(" OR ", or.ToArray()) + ")");
            }

            if (!_reportApplied)
            {
                FigmaTableGrid.ApplyReport(_grid);
                _reportApplied = true;
            }

            EnsureFrozenPaintHook();

            // The filter is stored on the table's DefaultView, so it stays until the next
            // ApplyFilter replaces it. An empty string removes it.
            view.RowFilter = filters.Count > 0 ? string.Join(" AND ", filters.ToArray()) : "";

            ClearFrozenColumns();
            // Setting DataSource to null first forces the columns to be regenerated. Header text,
            // hidden columns, widths and the grid look are therefore reapplied each time after the
            // rebind.
            _grid.DataSource = null;
            _grid.DataSource = view;
            QcGridHeaderHelper.Apply(_grid, datePersian: true, colorFilter: false);
            QcGridHeaderHelper.HideTeaCatalogColumns(_grid);
            FigmaTableGrid.FitReportColumns(_grid);
            ApplyExcelLook();

            // Counts the rows left after filtering and shows the number in Persian digits.
            _lblCount.Text = FigmaWindowsTheme.ToPersianDigits(view.Count) + " ردیف  ·  کلیک هدر برای مرتب\u200Cسازی"
                + "  ·  تعریف/ویرایش و فعال\u200Cسازی.";
        }

        /// <summary>
        /// Unfreezes every column and ignores any exception raised while doing so.
        /// </summary>
        private void ClearFrozenColumns()
        {
            if (_grid == null) return;
            try
            {
                foreach (DataGridViewColumn c in _grid.Columns)
                    c.Frozen = false;
            }
            catch { }
        }

        /// <summary>
        /// Freezing is queued with BeginInvoke so it runs after the current binding finishes. The
        /// checks are repeated inside the callback because the control may have been disposed or
        /// detached by then. An InvalidOperationException from the grid is swallowed.
        /// </summary>
        private void ScheduleApplyFrozenColumns()
        {
            if (_grid == null || _grid.IsDisposed || IsDisposed) return;
            if (Parent == null) return;
            if (!_grid.IsHandleCreated) return;
            _grid.BeginInvoke(new Action(delegate
            {
                if (_grid == null || _grid.IsDisposed || IsDisposed || Parent == null) return;
                try { ApplyFrozenColumns(); }
                catch (InvalidOperationException) { }
            }));
        }

        /// <summary>
        /// Doubles single quotes for a quoted RowFilter literal: a'b becomes a''b. Null becomes an
        /// empty string.
        /// </summary>
        private static string EscapeFilter(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Wraps [, ], * and % in brackets so LIKE matches them literally. For example, 10% becomes
        /// 10[%] and [x] becomes [[]x[]].
        /// </summary>
        private static string EscapeLike(string value)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char ch in value ?? "")
            {
                if (ch == '[' || ch == ']' || ch == '*' || ch == '%')
                    sb.Append('[').Append(ch).Append(']');
                else
                    sb.Append(ch);
            }
            return sb.ToString();
        }

        private void EnsureFrozenPaintHook()
        {
            if (_frozenPaintHooked || _grid == null) return;
            _grid.CellPainting += Grid_RepaintFrozenOrActiveCells;
            _frozenPaintHooked = true;
        }

        private void Grid_ScrollOrSelectInvalidateFrozen(object sender, EventArgs e)
        {
            if (_grid == null || _grid.IsDisposed || !_grid.IsHandleCreated) return;
            try { _grid.Invalidate(); }
            catch { }
        }

        /// <summary>
        /// Repaints only the area covered by frozen cells, grown by 2px on each side so edge lines
        /// are included. An empty union repaints nothing.
        /// </summary>
        private void InvalidateFrozenRegion()
        {
            if (_grid == null || _grid.IsDisposed || !_grid.IsHandleCreated) return;
            try
            {
                Rectangle r = GetFrozenDisplayUnion();
                if (!r.IsEmpty)
                {
                    r.Inflate(2, 2);
                    _grid.Invalidate(r);
                }
            }
            catch { }
        }

        /// <summary>
        /// Unions the display rectangles of the header and each displayed row of every visible
        /// frozen column. If no row is scrolled into view, only the header is counted for that
        /// column.
        /// </summary>
        private Rectangle GetFrozenDisplayUnion()
        {
            Rectangle u = Rectangle.Empty;
            if (_grid == null) return u;
            foreach (DataGridViewColumn col in _grid.Columns)
            {
                if (!col.Frozen || !col.Visible) continue;
                Rectangle hdr = _grid.GetCellDisplayRectangle(col.Index, -1, true);
                if (!hdr.IsEmpty) u = u.IsEmpty ? hdr : Rectangle.Union(u, hdr);
                int vis = _grid.DisplayedRowCount(true);
                int first = _grid.FirstDisplayedScrollingRowIndex;
                if (first < 0) continue;
                for (int i = 0; i < vis; i++)
                {
                    int ri = first + i;
                    if (ri < 0 || ri >= _grid.Rows.Count) continue;
                    Rectangle cell = _grid.GetCellDisplayRectangle(col.Index, ri, true);
                    if (!cell.IsEmpty) u = u.IsEmpty ? cell : Rectangle.Union(u, cell);
                }
            }
            return u;
        }

        /// <summary>
        /// Redraws each visible frozen column's header and displayed cells over the finished grid.
        /// Any exception is swallowed so painting never throws.
        /// </summary>
        private void Grid_PaintFrozenOverlay(object sender, PaintEventArgs e)
        {
            if (_grid == null || _grid.Columns.Count == 0) return;
            try
            {
                foreach (DataGridViewColumn col in _grid.Columns)
                {
                    if (!col.Frozen || !col.Visible) continue;
                    PaintFrozenCellOverlay(e.Graphics, col.Index, -1);
                    int visible = _grid.DisplayedRowCount(true);
                    int first = _grid.FirstDisplayedScrollingRowIndex;
                    if (first < 0) continue;
                    for (int i = 0; i < visible; i++)
                    {
                        int ri = first + i;
                        if (ri < 0 || ri >= _grid.Rows.Count) continue;
                        PaintFrozenCellOverlay(e.Graphics, col.Index, ri);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Draws one frozen cell, or the header when rowIndex is -1. It clips to the cell, fills by
        /// state, and draws a left separator. Row cells get a bottom line except on the last
        /// visible row, and the header gets the theme border. Text is right-aligned RTL with a 10px
        /// inset and an ellipsis, and the previous clip is restored at the end.
        /// </summary>
        private void PaintFrozenCellOverlay(Graphics g, int columnIndex, int rowIndex)
        {
            var r = _grid.GetCellDisplayRectangle(columnIndex, rowIndex, true);
            if (r.IsEmpty || r.Width <= 0 || r.Height <= 0) return;
            var oldClip = g.Clip;
            g.SetClip(r);
            bool sel = false;
            bool active = false;
            string text = "";
            if (rowIndex < 0)
            {
                text = _grid.Columns[columnIndex].HeaderText ?? "";
            }
            else
            {
                var row = _grid.Rows[rowIndex];
                sel = row.Selected;
                var rowView = row.DataBoundItem as DataRowView;
                active = rowView != null && IsActiveInLabRow(rowView.Row);
                object v = row.Cells[columnIndex].FormattedValue;
                text = v != null ? v.ToString() : "";
            }
            // Chooses the fill: header first, then selection (green if active, near-white
            // otherwise), then active, then the neutral frozen colour.
            var fill =
                rowIndex < 0 ? FrozenHeaderBg :
                sel ? (active ? ActiveRowSelect : Color.FromArgb(247, 248, 250)) :
                active ? ActiveFrozenBg :
                FrozenColBg;
            using (var fillBrush = new SolidBrush(fill))
                g.FillRectangle(fillBrush, r);
            using (var sep = new Pen(Color.FromArgb(197, 205, 212), 1))
                g.DrawLine(sep, r.Left, r.Top, r.Left, r.Bottom - 1);
            if (rowIndex >= 0 && !IsLastVisibleRow(rowIndex))
            {
                using (var bottom = new Pen(Color.FromArgb(208, 213, 221), 1))
                    g.DrawLine(bottom, r.Left, r.Bottom - 1, r.Right - 1, r.Bottom - 1);
            }
            else if (rowIndex < 0)
            {
                using (var hdr = new Pen(FigmaWindowsTheme.Border, 1))
                    g.DrawLine(hdr, r.Left, r.Bottom - 1, r.Right - 1, r.Bottom - 1);
            }
            var font = rowIndex < 0
                ? FigmaWindowsTheme.Font(9f, FontStyle.Bold)
                : FigmaWindowsTheme.Font(9f, FontStyle.Regular);
            var fg = rowIndex < 0
                ? FigmaWindowsTheme.TableHeaderFg
                : FigmaWindowsTheme.TextPrimary;
            TextRenderer.DrawText(g, text, font, Rectangle.Inflate(r, -10, 0), fg,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.RightToLeft
                | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            g.Clip = oldClip;
        }

        /// <summary>
        /// Custom-paints frozen header cells, frozen body cells, and every cell of an active row.
        /// Setting Handled stops the default drawing. All other cells, including headers of
        /// non-frozen columns, are left to the grid.
        /// </summary>
        private void Grid_RepaintFrozenOrActiveCells(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (_grid == null || e.ColumnIndex < 0 || e.ColumnIndex >= _grid.Columns.Count) return;
            bool isFrozen = _grid.Columns[e.ColumnIndex].Frozen;

            if (e.RowIndex < 0)
            {
                if (!isFrozen) return;
                PaintFrozenCellOverlay(e.Graphics, e.ColumnIndex, e.RowIndex);
                e.Handled = true;
                return;
            }

            var row = _grid.Rows[e.RowIndex];
            var rowView = row.DataBoundItem as DataRowView;
            bool rowActive = rowView != null && IsActiveInLabRow(rowView.Row);

            if (isFrozen)
            {
                PaintFrozenCellOverlay(e.Graphics, e.ColumnIndex, e.RowIndex);
                e.Handled = true;
                return;
            }

            if (rowActive)
            {
                PaintActiveCellOverlay(e.Graphics, e.ColumnIndex, e.RowIndex);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Paints one non-frozen cell of an active row with the active or active-selected
        /// background. It adds a bottom line except on the last visible row and draws the formatted
        /// value as in the frozen overlay.
        /// </summary>
        private void PaintActiveCellOverlay(Graphics g, int columnIndex, int rowIndex)
        {
            var r = _grid.GetCellDisplayRectangle(columnIndex, rowIndex, true);
            if (r.IsEmpty || r.Width <= 0 || r.Height <= 0) return;

            var oldClip = g.Clip;
            g.SetClip(r);
            var row = _grid.Rows[rowIndex];
            var bg = row.Selected ? ActiveRowSelect : ActiveRowBg;
            using (var brush = new SolidBrush(bg))
                g.FillRectangle(brush, r);

            if (!IsLastVisibleRow(rowIndex))
            {
                using (var bottom = new Pen(Color.FromArgb(208, 213, 221), 1))
                    g.DrawLine(bottom, r.Left, r.Bottom - 1, r.Right - 1, r.Bottom - 1);
            }
            object value = row.Cells[columnIndex].FormattedValue;
            string text = value != null ? value.ToString() : "";
            TextRenderer.DrawText(g, text, FigmaWindowsTheme.Font(9f, FontStyle.Regular),
                Rectangle.Inflate(r, -10, 0), FigmaWindowsTheme.TextPrimary,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.RightToLeft
                | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            g.Clip = oldClip;
        }

        /// <summary>
        /// Scans forward for any later visible row, so each call is linear in the remaining rows.
        /// It returns true for the header (rowIndex &lt; 0) and when there is no grid.
        /// </summary>
        private bool IsLastVisibleRow(int rowIndex)
        {
            if (_grid == null || rowIndex < 0) return true;
            for (int i = rowIndex + 1; i < _grid.Rows.Count; i++)
                if (_grid.Rows[i].Visible) return false;
            return true;
        }

        /// <summary>
        /// Sets cell styles that match the custom overlays for the cases where the grid paints
        /// cells itself. Active takes precedence over frozen, and plain rows are left unchanged.
        /// </summary>
        private void Grid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || _grid == null || e.RowIndex >= _grid.Rows.Count) return;
            var rowView = _grid.Rows[e.RowIndex].DataBoundItem as DataRowView;
            if (rowView == null) return;

            bool frozen = e.ColumnIndex >= 0 && e.ColumnIndex < _grid.Columns.Count && _grid.Columns[e.ColumnIndex].Frozen;
            bool active = IsActiveInLabRow(rowView.Row);

            if (active)
            {
                e.CellStyle.BackColor = frozen ? ActiveFrozenBg : ActiveRowBg;
                e.CellStyle.SelectionBackColor = ActiveRowSelect;
                e.CellStyle.SelectionForeColor = FigmaWindowsTheme.TextPrimary;
                return;
            }

            if (frozen)
            {
                e.CellStyle.BackColor = FrozenColBg;
                e.CellStyle.SelectionBackColor = Color.FromArgb(247, 248, 250);
                e.CellStyle.SelectionForeColor = FigmaWindowsTheme.TextPrimary;
            }
        }

        /// <summary>
        /// A parseable, non-null InLabStatus decides on its own: 1 is active, so "2" is inactive.
        /// Otherwise the row is active only when StatusLabel equals the active label exactly, using
        /// ordinal comparison.
        /// </summary>
        private static bool IsActiveInLabRow(DataRow row)
        {
            if (row == null || row.Table == null) return false;
            int st;
            if (row.Table.Columns.Contains("InLabStatus") && row["InLabStatus"] != DBNull.Value
                && int.TryParse(Convert.ToString(row["InLabStatus"]), out st))
                return st == 1;
            return row.Table.Columns.Contains("StatusLabel")
                && string.Equals(Convert.ToString(row["StatusLabel"]), "فعال", StringComparison.Ordinal);
        }

        /// <summary>
        /// Reapplied after each rebind because regenerated columns lose their settings. It also
        /// hides the raw status column and renames the derived one.
        /// </summary>
        private void ApplyExcelLook()
        {
            if (_grid == null) return;
            _grid.CellBorderStyle = DataGridViewCellBorderStyle.Single;
            _grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            _grid.GridColor = Color.FromArgb(208, 213, 221);
            // The alternating style starts as a copy of the default style, so only its background
            // differs.
            _grid.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle(_grid.DefaultCellStyle)
            {
                BackColor = Color.FromArgb(247, 249, 252)
            };

            if (_grid.Columns.Contains("InLabStatus"))
                _grid.Columns["InLabStatus"].Visible = false;
            if (_grid.Columns.Contains("StatusLabel"))
            {
                _grid.Columns["StatusLabel"].HeaderText = "وضعیت";
                _grid.Columns["StatusLabel"].Width = 80;
            }
        }

        /// <summary>
        /// Moves analyte to display position 0 and standard to position 1 before freezing them. The
        /// grid freezes every column to the left of a frozen one in display order, so moving first
        /// keeps exactly these two frozen. Narrow columns are widened: analyte under 160 becomes
        /// 200, and standard under 120 becomes 140.
        /// </summary>
        private void ApplyFrozenColumns()
        {
            if (_grid == null || _grid.Columns.Count == 0) return;
            ClearFrozenColumns();
            var colAnalyte = FindColumn("QCTest_Analyte");
            var colStandard = FindColumn("QCTest_Standard");
            if (colAnalyte == null && colStandard == null) return;

            int displayIndex = 0;
            if (colAnalyte != null)
            {
                colAnalyte.DisplayIndex = displayIndex++;
                colAnalyte.MinimumWidth = 120;
                if (colAnalyte.Width < 160) colAnalyte.Width = 200;
            }
            if (colStandard != null)
            {
                colStandard.DisplayIndex = displayIndex++;
                colStandard.MinimumWidth = 100;
                if (colStandard.Width < 120) colStandard.Width = 140;
            }

            if (colAnalyte != null)
            {
                colAnalyte.Frozen = true;
                StyleFrozenColumn(colAnalyte);
            }
            if (colStandard != null)
            {
                colStandard.Frozen = true;
                StyleFrozenColumn(colStandard);
            }
            InvalidateFrozenRegion();
        }

        private static void StyleFrozenColumn(DataGridViewColumn col)
        {
            // Copies the column's current style and overrides its colours. Padding is set
            // afterwards on the new style object.
            col.DefaultCellStyle = new DataGridViewCellStyle(col.DefaultCellStyle ?? new DataGridViewCellStyle())
            {
                BackColor = FrozenColBg,
                SelectionBackColor = Color.FromArgb(247, 248, 250),
                SelectionForeColor = FigmaWindowsTheme.TextPrimary
            };
            col.HeaderCell.Style.BackColor = FrozenHeaderBg;
            col.DefaultCellStyle.Padding = new Padding(10, 4, 10, 4);
        }

        /// <summary>
        /// Tries an exact name lookup first. It then falls back to a case-insensitive match on
        /// DataPropertyName or Name, and returns null when nothing matches.
        /// </summary>
        private DataGridViewColumn FindColumn(string name)
        {
            if (_grid == null || string.IsNullOrEmpty(name)) return null;
            if (_grid.Columns.Contains(name)) return _grid.Columns[name];
            foreach (DataGridViewColumn col in _grid.Columns)
            {
                if (string.Equals(col.DataPropertyName, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(col.Name, name, StringComparison.OrdinalIgnoreCase))
                    return col;
            }
            return null;
        }

        /// <summary>
        /// Uses the current row rather than the selection. It returns null when there is no current
        /// row or the row is not bound to a DataRowView.
        /// </summary>
        private DataRow SelectedRow()
        {
            if (_grid.CurrentRow == null) return null;
            var rowView = _grid.CurrentRow.DataBoundItem as DataRowView;
            return rowView != null ? rowView.Row : null;
        }

        /// <summary>
        /// Returns an empty string for a null row, a missing column or DBNull, so callers only need
        /// to check for blank.
        /// </summary>
        private static string Cell(DataRow row, string col)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(col)) return "";
            return row[col] == DBNull.Value ? "" : Convert.ToString(row[col]) ?? "";
        }

        private void OpenNewTest()
        {
            // An empty id makes the edit form start a new test.
            OpenQcTest("");
        }

        private void OpenEditTest()
        {
            // The edit form needs an id, so the user is prompted when there is no current row or
            // its QCTest_Id is blank.
            string id = Cell(SelectedRow(), "QCTest_Id");
            if (string.IsNullOrWhiteSpace(id))
            {
                MessageBox.Show(this, "یک ردیف را انتخاب کنید.", "جدول TEa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            OpenQcTest(id);
        }

        /// <summary>
        /// Shows the edit form modally, owned by the containing form. Data is reloaded only when
        /// the form returns OK, and any exception is shown as a warning.
        /// </summary>
        private void OpenQcTest(string id)
        {
            try
            {
                using (var frm = new QcCilaTestEditForm(id ?? ""))
                {
                    if (frm.ShowDialog(this.FindForm()) == DialogResult.OK)
                        Reload();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "جدول TEa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Requires a row with a QCTest_Id. The date dialog is prefilled with the value returned by
        /// Facad.GetDateTimeNow, and then the activation call is made. A false result shows a
        /// warning; success reloads the list.
        /// </summary>
        private void ActivateSelected()
        {
            var row = SelectedRow();
            string id = Cell(row, "QCTest_Id");
            if (string.IsNullOrWhiteSpace(id))
            {
                MessageBox.Show(this, "یک ردیف از کاتالوگ را انتخاب کنید.", "جدول TEa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string analyte = Cell(row, "QCTest_Analyte");
            string standard = Cell(row, "QCTest_Standard");
            string startDt = Facad.Facad.GetDateTimeNow();
            using (var dlg = new ActivateTeaDialog(analyte, standard, startDt))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Reads the chosen date before the using block disposes the dialog.
                startDt = dlg.StartDate;
            }

            try
            {
                bool ok = Facad.Facad.QCCILATestInLabActivate(id, startDt);
                if (!ok)
                {
                    MessageBox.Show(this, "فعال\u200Cسازی انجام نشد.", "جدول TEa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                Reload();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "جدول TEa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Modal prompt for the activation start date. It closes with OK only when a date is
        /// entered.
        /// </summary>
        private sealed class ActivateTeaDialog : Form
        {
            private readonly FigmaPersianDateField _dt;
            public string StartDate
            {
                // Returns an empty string when the date control or its value is null, which is
                // what the OK check tests for.
                get { return _dt == null ? "" : (_dt.DateValue ?? ""); }
            }

            public ActivateTeaDialog(string analyte, string standard, string defaultDate)
            {
                Text = "فعال\u200Cسازی TEa";
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.CenterParent;
                ClientSize = new Size(420, 220);
                RightToLeft = RightToLeft.Yes;
                Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Regular);
                BackColor = FigmaWindowsTheme.Paper;

                var lbl = new System.Windows.Forms.Label
                {
                    AutoSize = false,
                    Dock = DockStyle.Top,
                    Height = 72,
                    Padding = new Padding(16),
                    Text = "استاندارد «" + standard + "» برای «" + analyte + "» از چه تاریخی برای این آزمایشگاه فعال شود؟\nبازهٔ فعال قبلی همان TestCode بسته می\u200cشود.",
                    ForeColor = FigmaWindowsTheme.TextPrimary
                };
                FigmaWindowsTheme.ApplyRtlLabel(lbl);

                _dt = new FigmaPersianDateField { Width = 200, Height = 40 };
                _dt.DateValue = defaultDate ?? "";
                var rowPanel = new Panel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(16, 8, 16, 8) };
                var dtLbl = new System.Windows.Forms.Label
                {
                    Text = "تاریخ شروع",
                    AutoSize = true,
                    Location = new Point(rowPanel.Width - 100, 14),
                    Anchor = AnchorStyles.Top | AnchorStyles.Right
                };
                FigmaWindowsTheme.ApplyRtlLabel(dtLbl);
                _dt.Location = new Point(16, 8);
                rowPanel.Controls.Add(_dt);
                rowPanel.Controls.Add(dtLbl);

                // OK is docked to the right of the footer and Cancel to the left.
                var foot = new Panel { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(16, 12, 16, 12) };
                var ok = new FigmaRoundedButton { Text = "تأیید", Width = 110, Height = 40, Dock = DockStyle.Right };
                FigmaWindowsTheme.ApplyPrimaryButton(ok);
                ok.Click += delegate
                {
                    // Refuses to close while the date is blank, so callers that receive OK always
                    // get a non-blank StartDate.
                    if (string.IsNullOrWhiteSpace(StartDate))
                    {
                        MessageBox.Show(this, "تاریخ شروع را وارد کنید.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    DialogResult = DialogResult.OK;
                    Close();
                };

                var cancel = new FigmaRoundedButton { Text = "انصراف", Width = 100, Height = 40, Dock = DockStyle.Left };
                FigmaWindowsTheme.ApplyGhostButton(cancel);
                cancel.Click += delegate
                {
                    DialogResult = DialogResult.Cancel;
                    Close();
                };

                foot.Controls.Add(ok);
                foot.Controls.Add(cancel);
                // Both panels dock to the top, and the one added later docks first. The prompt
                // label therefore sits above the date row.
                Controls.Add(rowPanel);
                Controls.Add(lbl);
                Controls.Add(foot);
            }
        }
    }
}
