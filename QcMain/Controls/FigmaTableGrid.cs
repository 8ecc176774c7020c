/*
 * Static helpers that give a DataGridView the Figma table look. Wrap and ApplyReport both run
 * Style. Style sets behaviour flags, applies the palette only to grids whose selection colour is
 * still SystemColors.Highlight, fills missing fonts and hooks PaintPillCell. Report grids refit
 * their columns on every size change, and FitReportColumns ends by calling
 * FigmaReportGroupPanel.Regroup. ClearAutoSelection clears the selection at once and, for a grid
 * without a handle, clears it again after the first binding that completes once the handle exists.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using QcMain.Theme;

namespace QcMain.Controls
{
    /// <summary>
    /// Figma table look for a DataGridView: white rounded card, grey header, 36px rows, pale alternate rows,
    /// pill cells for "status" and "level" columns; report grids size their columns to their content.
    /// </summary>
    public static class FigmaTableGrid
    {
        /// <summary>
        /// Upper limit for a column's measured width, before spare room is shared out.
        /// </summary>
        const int MaxReportColumnWidth = 360;
        /// <summary>
        /// Created on first use by PaintPillCell and then shared by every grid.
        /// </summary>
        static Font _pillFont;

        /// <summary>A text column that fills by weight; kind "status" or "level" draws its text as a pill.</summary>
        public static DataGridViewTextBoxColumn Column(string dataProperty, string header, float fillWeight, string kind = null)
        {
            // Name and DataPropertyName are both dataProperty; Tag holds the kind that
            // PaintPillCell reads.
            return new DataGridViewTextBoxColumn
            {
                Name = dataProperty,
                DataPropertyName = dataProperty,
                HeaderText = header,
                FillWeight = fillWeight,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                MinimumWidth = 48,
                Tag = kind
            };
        }

        /// <summary>Styles the grid and puts it in a white rounded card that fills its host.</summary>
        public static Panel Wrap(DataGridView grid)
        {
            // The 1 px padding leaves a border around the docked grid where the card's painted
            // edge shows.
            Style(grid);
            var card = new Panel { Dock = DockStyle.Fill, BackColor = FigmaWindowsTheme.Paper, Padding = new Padding(1) };
            // Each paint fills the parent's background first, then draws the rounded card with
            // radius 12.
            card.Paint += delegate(object s, PaintEventArgs e)
            {
                FigmaWindowsTheme.FillParent(e.Graphics, card);
                FigmaWindowsTheme.PaintCard(e.Graphics, card.ClientRectangle, 12);
            };
            FigmaWindowsTheme.EnableDoubleBuffer(card);
            grid.Dock = DockStyle.Fill;
            card.Controls.Add(grid);
            return card;
        }

        /// <summary>Read-only report grid: Figma look, columns sized by FitReportColumns, both scroll bars.</summary>
        public static void ApplyReport(DataGridView grid)
        {
            Style(grid);
            grid.ReadOnly = true;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid.ScrollBars = ScrollBars.Both;
            // Removing before adding keeps repeated ApplyReport calls to a single Refit
            // subscription.
            grid.SizeChanged -= Refit;
            grid.SizeChanged += Refit;
        }

        /// <summary>Sizes each visible column to its header and first rows, then stretches them to fill the width;
        /// a grouped grid gets its group bands again.</summary>
        public static void FitReportColumns(DataGridView grid)
        {
            // A null grid or a grid without columns is left alone.
            if (grid == null || grid.Columns.Count == 0) return;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            var widths = new int[grid.Columns.Count];
            int total = 0;
            // Only the first 60 rows are measured, which bounds the cost on large grids.
            int rows = Math.Min(grid.Rows.Count, 60);
            foreach (DataGridViewColumn c in grid.Columns)
            {
                if (!c.Visible) continue;
                c.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                // Each visible column starts from the header's preferred width and grows to fit
                // its widest sampled cell, plus 20 px.
                int w = c.GetPreferredWidth(DataGridViewAutoSizeColumnMode.ColumnHeader, true);
                Font font = c.InheritedStyle.Font ?? grid.Font;
                for (int r = 0; r < rows; r++)
                {
                    string text = Convert.ToString(grid.Rows[r].Cells[c.Index].FormattedValue);
                    w = Math.Max(w, TextRenderer.MeasureText(text, font).Width + 20);
                }
                // The width is clamped between the column's MinimumWidth and 360: a header of 80
                // and a longest cell of 500 give 360.
                widths[c.Index] = Math.Max(c.MinimumWidth, Math.Min(MaxReportColumnWidth, w));
                total += widths[c.Index];
            }
            // A zero total means no column is visible.
            if (total == 0) return;
            // Room is the client width minus 2, less any visible vertical scroll bar found among
            // the grid's child controls.
            int room = grid.ClientSize.Width - 2;
            foreach (Control bar in grid.Controls)
                if (bar is VScrollBar && bar.Visible) room -= bar.Width;
            // Columns only grow: when the measured total exceeds the room, they keep their
            // measured widths and the grid becomes wider than its client area.
            int extra = total < room ? room - total : 0;
            // Spare room is shared in proportion to width, using long arithmetic to avoid
            // overflow. Widths 100 and 300 with 200 spare become 150 and 450; truncation can leave
            // a few pixels unused.
            foreach (DataGridViewColumn c in grid.Columns)
                if (c.Visible)
                    c.Width = widths[c.Index] + (int)((long)extra * widths[c.Index] / total);
            // Regrouping runs last, after the new widths are set.
            FigmaReportGroupPanel.Regroup(grid);
        }

        /// <summary>No row is selected or current after binding, until the user picks one.</summary>
        public static void ClearAutoSelection(DataGridView grid)
        {
            // An InvalidOperationException from clearing CurrentCell is ignored, leaving the
            // current cell as it was.
            grid.ClearSelection();
            if (grid.CurrentCell != null)
                try { grid.CurrentCell = null; } catch (InvalidOperationException) { }
            // Removing before adding keeps a single pending one-shot handler.
            if (!grid.IsHandleCreated)
            {
                // the grid picks its first row once it is shown: clear that one too
                grid.DataBindingComplete -= ClearOnFirstBind;
                grid.DataBindingComplete += ClearOnFirstBind;
            }
        }

        static void ClearOnFirstBind(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            var grid = (DataGridView)sender;
            // Bindings that finish before the handle exists are skipped, and the handler stays
            // subscribed for a later one.
            if (!grid.IsHandleCreated) return;
            grid.DataBindingComplete -= ClearOnFirstBind;
            // BeginInvoke runs the clear after the current binding work. The handle now exists, so
            // ClearAutoSelection does not subscribe again.
            grid.BeginInvoke(new Action(() => ClearAutoSelection(grid)));
        }

        /// <summary>True when the point (grid client coordinates) lies on a group title band of a grouped grid.</summary>
        public static bool IsOnGroupBand(DataGridView grid, Point p)
        {
            return FigmaReportGroupPanel.IsOnBand(grid, p);
        }

        static void Refit(object sender, EventArgs e)
        {
            FitReportColumns((DataGridView)sender);
        }

        static void Style(DataGridView grid)
        {
            grid.BorderStyle = BorderStyle.None;
            grid.BackgroundColor = FigmaWindowsTheme.Paper;
            grid.EnableHeadersVisualStyles = false;
            grid.RowHeadersVisible = false;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            // The grid allows single full-row selection only, with no adding, deleting or row
            // resizing, and lays out right to left.
            grid.MultiSelect = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.RightToLeft = RightToLeft.Yes;
            FigmaWindowsTheme.EnableDoubleBuffer(grid);
            // a grid that its form has already styled keeps its own colours
            if (grid.DefaultCellStyle.SelectionBackColor == SystemColors.Highlight)
            {
                // Replacing DefaultCellStyle also changes SelectionBackColor to PrimarySoft, so a
                // second Style call skips this block.
                grid.Font = FigmaWindowsTheme.Font(9f);
                grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
                grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
                grid.GridColor = FigmaWindowsTheme.Border;
                grid.RowTemplate.Height = 36;
                grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
                grid.ColumnHeadersHeight = 40;
                grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = FigmaWindowsTheme.TableHeaderBg,
                    ForeColor = FigmaWindowsTheme.TableHeaderFg,
                    SelectionBackColor = FigmaWindowsTheme.TableHeaderBg,
                    SelectionForeColor = FigmaWindowsTheme.TableHeaderFg,
                    Font = FigmaWindowsTheme.Font(8.5f, FontStyle.Bold),
                    Alignment = DataGridViewContentAlignment.MiddleRight,
                    Padding = new Padding(6)
                };
                grid.DefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = FigmaWindowsTheme.Paper,
                    ForeColor = FigmaWindowsTheme.TextPrimary,
                    SelectionBackColor = FigmaWindowsTheme.PrimarySoft,
                    SelectionForeColor = FigmaWindowsTheme.TextPrimary,
                    Alignment = DataGridViewContentAlignment.MiddleRight,
                    Padding = new Padding(6, 2, 6, 2)
                };
                grid.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle { BackColor = FigmaWindowsTheme.PageBg };
            }
            // Fonts are filled whether or not the palette was applied.
            FillFonts(grid);
            // Removing before adding keeps repeated Style calls from painting pills twice.
            grid.CellPainting -= PaintPillCell;
            grid.CellPainting += PaintPillCell;
        }

        /// <summary>Mono's grid, unlike .NET's, paints a style without a font with none: give it the grid's font.</summary>
        internal static void FillFonts(DataGridView grid)
        {
            // Only missing fonts are filled; fonts that are already set stay as they are.
            if (grid.DefaultCellStyle.Font == null) grid.DefaultCellStyle.Font = grid.Font;
            if (grid.ColumnHeadersDefaultCellStyle.Font == null) grid.ColumnHeadersDefaultCellStyle.Font = grid.Font;
        }

        /// <summary>"status" cells: green or grey pill; "level" cells: one level-coloured pill per level.</summary>
        static void PaintPillCell(object sender, DataGridViewCellPaintingEventArgs e)
        {
            var grid = (DataGridView)sender;
            // Header cells (row -1) and row headers (column -1) get the default painting.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            string kind = grid.Columns[e.ColumnIndex].Tag as string;
            // Columns of any other kind return with Handled false, so the grid paints them
            // normally.
            if (kind != "status" && kind != "level") return;
            // Only the background is painted, showing the selection state; the pills replace the
            // cell text.
            e.PaintBackground(e.CellBounds, (e.State & DataGridViewElementStates.Selected) != 0);
            string text = Convert.ToString(e.FormattedValue) ?? "";
            Font font = _pillFont ?? (_pillFont = FigmaWindowsTheme.Font(8f, FontStyle.Bold));
            Padding pad = e.CellStyle.Padding;
            // Pills are laid from 8 px inside the right edge, moving left with 6 px between them.
            int right = e.CellBounds.Right - 8;
            // The pill is 26 px tall, centred in the padded area. A 36 px cell at Y 0 with padding
            // 2 and 2 gives top = 0 + 2 + 16 - 13 = 5.
            int top = e.CellBounds.Y + pad.Top + (e.CellBounds.Height - pad.Vertical) / 2 - 13;
            // Level text is split on the Arabic and ASCII commas, with empty pieces dropped;
            // status text makes a single pill.
            var parts = kind == "level" ? text.Split(new[] { '،', ',' }, StringSplitOptions.RemoveEmptyEntries) : new[] { text };
            foreach (string part in parts)
            {
                string caption = part.Trim();
                if (caption.Length == 0) continue;
                Color bg, fg;
                if (kind == "level") FigmaWindowsTheme.GetLevelBadgeColors(caption, out bg, out fg);
                else if (caption == "فعال") { bg = FigmaWindowsTheme.SuccessBg; fg = FigmaWindowsTheme.Success; }
                else { bg = FigmaWindowsTheme.PillBg; fg = FigmaWindowsTheme.TextTertiary; }
                // The width is capped by the space left toward the cell's left edge; once it falls
                // below 24, this pill and all later ones are dropped.
                int w = Math.Min(right - e.CellBounds.X - 4, TextRenderer.MeasureText(caption, font).Width + 20);
                if (w < 24) break;
                var pill = new Rectangle(right - w, top, w, 26);
                FigmaWindowsTheme.PaintRoundedFill(e.Graphics, pill, bg, 13);
                TextRenderer.DrawText(e.Graphics, caption, font, pill, fg,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                right -= w + 6;
            }
            // Marking the event handled stops the grid from drawing the cell's own text over the
            // pills.
            e.Handled = true;
        }
    }
}
