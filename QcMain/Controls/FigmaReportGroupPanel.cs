/*
 * Adds a clickable bar above a DataGridView for choosing a column to group rows by. Grouping works
 * by sorting the bound DataView on that column first. The first row of each run of equal formatted
 * values is then made taller, and a band is painted in the extra space. A ConditionalWeakTable
 * maps each grid to its panel so the static IsOnBand and Regroup can reach it. Relayout rebuilds
 * both the sort and the band map, and runs after binding, after sorting, on Regroup and whenever
 * SetGroup changes the column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using QcMain.Theme;

namespace QcMain.Controls
{
    /// <summary>
    /// Rounded grey group bar above a report grid: a click picks the column that groups the rows
    /// (the grid's DataView is sorted by it) and each group starts with a title band showing its value and row count.
    /// </summary>
    public class FigmaReportGroupPanel : Panel
    {
        /// <summary>
        /// Extra height added to each band row; the band is painted inside it.
        /// </summary>
        const int BandHeight = 28;
        /// <summary>
        /// Keys are held weakly, so an entry does not by itself keep a grid alive.
        /// </summary>
        static readonly ConditionalWeakTable<DataGridView, FigmaReportGroupPanel> Attached =
            new ConditionalWeakTable<DataGridView, FigmaReportGroupPanel>();

        /// <summary>
        /// Created on first band paint and shared by every panel.
        /// </summary>
        static Font _bandFont;
        readonly DataGridView _grid;
        readonly Action _reload;
        readonly ContextMenuStrip _menu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes };
        /// <summary>
        /// Row index that starts a group, mapped to the number of rows in that group.
        /// </summary>
        readonly Dictionary<int, int> _bands = new Dictionary<int, int>();
        /// <summary>
        /// Key of the grouping column (DataPropertyName, else Name); null when not grouped.
        /// </summary>
        string _groupBy;
        /// <summary>
        /// Sort clause this panel put in front of the view's Sort last time. It is stripped before
        /// a new one is added, so the rest of the sort survives.
        /// </summary>
        string _sortPrefix;
        /// <summary>
        /// True while rows carry band heights, so turning grouping off still resets them once.
        /// </summary>
        bool _banded;
        /// <summary>
        /// Hit area of the chip's clear mark from the last paint; Empty when not grouped.
        /// </summary>
        Rectangle _clearBox;

        FigmaReportGroupPanel(DataGridView grid, Action reload)
        {
            _grid = grid;
            _reload = reload;
            DoubleBuffered = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Dock = DockStyle.Top;
            Height = 48;
            RightToLeft = RightToLeft.Yes;
            Cursor = Cursors.Hand;
            _menu.Font = FigmaWindowsTheme.Font(9.5f);
            MouseClick += Bar_MouseClick;
            grid.DataBindingComplete += delegate { Relayout(); };
            grid.Sorted += delegate { Relayout(); };
            grid.RowPostPaint += Grid_RowPostPaint;
        }

        /// <summary>Puts the group bar right above the grid in the grid's host; reload runs after the grouping changes.</summary>
        public static void AttachAbove(DataGridView grid, Action reload)
        {
            FigmaTableGrid.FillFonts(grid);
            var panel = new FigmaReportGroupPanel(grid, reload);
            // Add throws for a key already present, so the old entry is removed first and
            // attaching twice replaces the earlier panel.
            Attached.Remove(grid);
            Attached.Add(grid, panel);
            Control host = grid.Parent;
            // Without a parent, the panel is registered but not shown.
            if (host == null) return;
            host.Controls.Add(panel);
            // WinForms docks from the highest child index down, so putting the panel just after
            // the grid lets it take the top edge first, directly above the grid.
            host.Controls.SetChildIndex(panel, host.Controls.GetChildIndex(grid) + 1);
        }

        internal static bool IsOnBand(DataGridView grid, Point p)
        {
            FigmaReportGroupPanel panel;
            if (grid == null || !Attached.TryGetValue(grid, out panel)) return false;
            var hit = grid.HitTest(p.X, p.Y);
            if (hit.RowIndex < 0 || !panel._bands.ContainsKey(hit.RowIndex)) return false;
            // True only within the top BandHeight pixels of a band row, i.e. on the band rather
            // than the cells.
            return p.Y < grid.GetRowDisplayRectangle(hit.RowIndex, false).Top + BandHeight;
        }

        /// <summary>Groups the grid's rows again after it was bound or filtered.</summary>
        internal static void Regroup(DataGridView grid)
        {
            FigmaReportGroupPanel panel;
            if (Attached.TryGetValue(grid, out panel)) panel.Relayout();
        }

        static string Key(DataGridViewColumn c)
        {
            return string.IsNullOrEmpty(c.DataPropertyName) ? c.Name : c.DataPropertyName;
        }

        DataGridViewColumn GroupColumn()
        {
            if (_groupBy == null) return null;
            // Hidden columns never match, so hiding the grouping column ungroups without clearing
            // _groupBy.
            foreach (DataGridViewColumn c in _grid.Columns)
                if (c.Visible && Key(c) == _groupBy) return c;
            return null;
        }

        void SetGroup(string key)
        {
            _groupBy = key;
            Invalidate();
            // Reload runs before Relayout so the bands are built from the reloaded rows.
            if (_reload != null) _reload();
            Relayout();
        }

        /// <summary>Sorts a DataView source by the group column, then marks the first row of each group with a band.</summary>
        void Relayout()
        {
            var col = GroupColumn();
            // Only DataView or DataTable sources are re-sorted; other sources are banded in their
            // current row order.
            var view = _grid.DataSource as DataView ?? (_grid.DataSource is DataTable ? ((DataTable)_grid.DataSource).DefaultView : null);
            if (view != null)
            {
                string sort = view.Sort ?? "";
                // With prefix "[Lab] ASC" and Sort "[Lab] ASC, Date DESC", the remainder is "Date
                // DESC"; grouping by Test then gives "[Test] ASC, Date DESC".
                if (_sortPrefix != null && sort.StartsWith(_sortPrefix, StringComparison.Ordinal))
                    sort = sort.Substring(_sortPrefix.Length).TrimStart(',', ' ');
                // A prefix is built only when the column's DataPropertyName is a table column.
                _sortPrefix = col != null && view.Table != null && view.Table.Columns.Contains(col.DataPropertyName)
                    ? "[" + col.DataPropertyName + "] ASC" : null;
                string wanted = _sortPrefix == null ? sort : sort.Length > 0 ? _sortPrefix + ", " + sort : _sortPrefix;
                if (view.Sort != wanted)
                {
                    // sorting rebinds the grid: not from inside its own binding event
                    if (_grid.IsHandleCreated)
                    {
                        // The deferred call sets the sort and then runs Relayout again, which
                        // finds Sort already matching and goes on to the bands. Returning now
                        // avoids banding the old row order.
                        _grid.BeginInvoke(new Action(delegate { view.Sort = wanted; Relayout(); }));
                        return;
                    }
                    view.Sort = wanted;
                }
            }

            _bands.Clear();
            // Nothing to build or undo when neither grouped now nor before.
            if (col == null && !_banded) return;
            int start = -1;
            string last = null;
            if (col != null)
                for (int i = 0; i < _grid.Rows.Count; i++)
                {
                    // A new group starts whenever the formatted value differs from the previous
                    // row. A, A, B, A gives {0: 2, 2: 1, 3: 1}, so unsorted rows can start several
                    // bands with the same value.
                    string value = Convert.ToString(_grid.Rows[i].Cells[col.Index].FormattedValue);
                    if (start < 0 || value != last)
                    {
                        start = i;
                        last = value;
                        _bands[i] = 0;
                    }
                    _bands[start]++;
                }
            int height = _grid.RowTemplate.Height;
            Padding pad = _grid.DefaultCellStyle.Padding;
            foreach (DataGridViewRow row in _grid.Rows)
            {
                bool band = _bands.ContainsKey(row.Index);
                // Plain rows already at template height are skipped.
                if (!band && row.Height == height) continue;
                row.Height = band ? height + BandHeight : height;
                // Band rows get BandHeight of extra top padding so the cell content sits below the
                // band.
                row.DefaultCellStyle.Padding = band ? new Padding(pad.Left, pad.Top + BandHeight, pad.Right, pad.Bottom) : pad;
            }
            _banded = col != null;
            _grid.Invalidate();
        }

        void Grid_RowPostPaint(object sender, DataGridViewRowPostPaintEventArgs e)
        {
            int count;
            var col = GroupColumn();
            if (col == null || !_bands.TryGetValue(e.RowIndex, out count)) return;
            string value = Convert.ToString(_grid.Rows[e.RowIndex].Cells[col.Index].FormattedValue);
            var band = new Rectangle(e.RowBounds.X, e.RowBounds.Y, e.RowBounds.Width, BandHeight);
            using (var b = new SolidBrush(FigmaWindowsTheme.NavActiveBg))
                e.Graphics.FillRectangle(b, band);
            using (var pen = new Pen(FigmaWindowsTheme.Border))
                e.Graphics.DrawLine(pen, band.X, band.Bottom - 1, band.Right, band.Bottom - 1);
            // Header, the value (or a dash when empty) and the row count in Persian digits.
            string text = col.HeaderText + ": " + (value.Length > 0 ? value : "—") + "  ·  " + FigmaWindowsTheme.ToPersianDigits(count) + " ردیف";
            // the text stays over the columns (the row bounds may run under the scroll bar)
            int left = band.Right, right = band.Left;
            // Narrows the text to the span of the visible columns.
            foreach (DataGridViewColumn c in _grid.Columns)
            {
                Rectangle r = c.Visible ? _grid.GetColumnDisplayRectangle(c.Index, true) : Rectangle.Empty;
                if (r.Width == 0) continue;
                left = Math.Min(left, r.Left);
                right = Math.Max(right, r.Right);
            }
            if (right > left) band = new Rectangle(left, band.Y, right - left, BandHeight);
            band.Inflate(-12, 0);
            TextRenderer.DrawText(e.Graphics, text, _bandFont ?? (_bandFont = FigmaWindowsTheme.Font(9f, FontStyle.Bold)), band, FigmaWindowsTheme.Primary,
                TextFormatFlags.Right | TextFormatFlags.RightToLeft | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        void Bar_MouseClick(object sender, MouseEventArgs e)
        {
            // A click on the clear mark ungroups; any other click opens the column menu.
            if (_groupBy != null && _clearBox.Contains(e.Location))
            {
                SetGroup(null);
                return;
            }
            _menu.Items.Clear();
            foreach (DataGridViewColumn c in _grid.Columns)
            {
                // Columns without a header are left out of the menu.
                if (!c.Visible || string.IsNullOrEmpty(c.HeaderText)) continue;
                string key = Key(c);
                var item = new ToolStripMenuItem(c.HeaderText) { Checked = key == _groupBy };
                item.Click += delegate { SetGroup(key); };
                _menu.Items.Add(item);
            }
            if (_groupBy != null)
            {
                _menu.Items.Add(new ToolStripSeparator());
                // The ungroup item is offered only while grouped.
                _menu.Items.Add("بدون گروه‌بندی", null, delegate { SetGroup(null); });
            }
            if (_menu.Items.Count > 0)
                _menu.Show(this, new Point(Width - 16, Height - 4));
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            FigmaWindowsTheme.FillParent(e.Graphics, this);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            FigmaWindowsTheme.EnablePaintSmoothing(g);
            // Bar inset 8 px from the sides and top, and 4 px from the bottom.
            var bar = new Rectangle(8, 8, Width - 16, Height - 12);
            FigmaWindowsTheme.PaintRoundedFill(g, bar, FigmaWindowsTheme.PillBg, 10);
            const TextFormatFlags flags = TextFormatFlags.Right | TextFormatFlags.RightToLeft | TextFormatFlags.VerticalCenter
                                          | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
            using (var font = FigmaWindowsTheme.Font(9f))
            {
                var col = GroupColumn();
                if (col == null)
                {
                    _clearBox = Rectangle.Empty;
                    TextRenderer.DrawText(g, "گروه‌بندی ردیف‌ها: برای انتخاب ستون، روی این نوار کلیک کنید",
                        font, Rectangle.Inflate(bar, -14, 0), FigmaWindowsTheme.TextTertiary, flags);
                    return;
                }
                const string caption = "گروه‌بندی بر اساس";
                int captionW = TextRenderer.MeasureText(caption, font).Width;
                TextRenderer.DrawText(g, caption, font, new Rectangle(bar.Right - 14 - captionW, bar.Y, captionW, bar.Height),
                    FigmaWindowsTheme.TextSecondary, flags);
                using (var bold = FigmaWindowsTheme.Font(9f, FontStyle.Bold))
                {
                    // Header width is capped at half the bar. The chip adds 12 px on the right and
                    // 32 px on the left, where the clear mark sits.
                    int textW = Math.Min(bar.Width / 2, TextRenderer.MeasureText(col.HeaderText, bold).Width);
                    var chip = new Rectangle(bar.Right - 24 - captionW - textW - 44, bar.Y + 5, textW + 44, bar.Height - 10);
                    FigmaWindowsTheme.PaintRoundedFill(g, chip, FigmaWindowsTheme.Paper, chip.Height / 2, FigmaWindowsTheme.Primary);
                    TextRenderer.DrawText(g, col.HeaderText, bold, new Rectangle(chip.Right - 12 - textW, chip.Y, textW, chip.Height),
                        FigmaWindowsTheme.Primary, flags);
                    // Stored for Bar_MouseClick, so the clear mark only responds after a paint has
                    // placed it.
                    _clearBox = new Rectangle(chip.X + 6, chip.Y, 22, chip.Height);
                    using (var pen = new Pen(FigmaWindowsTheme.Primary, 1.5f))
                    {
                        int cx = _clearBox.X + 11, cy = chip.Y + chip.Height / 2;
                        g.DrawLine(pen, cx - 4, cy - 4, cx + 4, cy + 4);
                        g.DrawLine(pen, cx - 4, cy + 4, cx + 4, cy - 4);
                    }
                }
            }
        }
    }
}
