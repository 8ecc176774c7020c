/*
 * Shows the serum-control catalog as a read-only, sortable grid with a toolbar for text search,
 * form filter and status filter, and a footer count. The constructor builds the controls, then
 * loads the data. Reload fetches the full list into _all. Every filter change, header click and
 * reload then goes through ApplyFilter, which rebuilds the visible rows from _all, sorts them by
 * the remembered column and rebinds the grid. Double-click, Enter or the edit button opens an edit
 * dialog for the current row and reloads after OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Services;
using QcMain.Theme;

namespace QcMain.Forms
{
    /// <summary>Lists serum control rows (serial, dates, form).</summary>
    public class QcSerumControlListPanel : UserControl
    {
        /// <summary>
        /// Unfiltered catalog from the last Reload, never null; ApplyFilter derives every displayed
        /// row from it.
        /// </summary>
        private List<QcSerumControlCatalog.Item> _all = new List<QcSerumControlCatalog.Item>();
        private DataGridView _grid;
        private FigmaSearchField _txtSearch;
        private FigmaComboBox _cboForm;
        private FigmaComboBox _cboStatus;
        private Label _lblCount;
        private FigmaRoundedButton _btnEdit;
        private Panel _toolbar;
        /// <summary>
        /// DataPropertyName of the column last clicked; null or empty means rows keep catalog
        /// order.
        /// </summary>
        private string _sortProperty;
        private bool _sortDescending;

        public QcSerumControlListPanel()
        {
            // Fill docking with a small top padding; the UI is built before any data is loaded,
            // because ApplyFilter reads the grid, combos and count label.
            Dock = DockStyle.Fill;
            BackColor = FigmaWindowsTheme.PageBg;
            RightToLeft = RightToLeft.No;
            Padding = new Padding(0, 4, 0, 0);
            BuildUi();
            ResetFilters();
            Reload();
        }

        private void BuildUi()
        {
            // The body is added to Controls first so that WinForms docks it last, letting the Fill
            // body take only the space the Top toolbar and Bottom footer leave.
            _toolbar = BuildToolbar();
            var body = BuildBody();
            var footer = BuildFooter();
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
            // Draws a one-pixel border line along the toolbar's bottom edge.
            bar.Paint += (s, e) =>
            {
                using (var pen = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(pen, 0, bar.Height - 1, bar.Width, bar.Height - 1);
            };

            _btnEdit = MakeAction("ویرایش", true, OpenEdit, 110);
            _txtSearch = new FigmaSearchField { Width = 320, Height = 52, Cue = "جستجو نام، سریال، شرکت…" };
            // Each keystroke refilters the in-memory list; it does not reload the catalog.
            _txtSearch.TextChanged += (s, e) => ApplyFilter();

            _cboStatus = new FigmaComboBox { Width = 168, Height = 52, FilterChrome = true };
            _cboStatus.Add("همه وضعیت‌ها");
            _cboStatus.Add("معتبر");
            _cboStatus.Add("نامعتبر");
            // Status entries are matched by their text in ApplyFilter, so renaming an entry here
            // changes the filter too.
            _cboStatus.SelectedIndex = 0;
            _cboStatus.SelectedIndexChanged += (s, e) => ApplyFilter();

            _cboForm = new FigmaComboBox { Width = 160, Height = 52, FilterChrome = true };
            _cboForm.Add("همه بخش‌ها");
            // Form entries are added in order "1".."7" after the "all" entry, so the combo index
            // equals the form id that ApplyFilter compares against.
            foreach (string fd in new[] { "1", "2", "3", "4", "5", "6", "7" })
                _cboForm.Add(QcFormMetadata.ToPersianName(fd));
            _cboForm.SelectedIndex = 0;
            _cboForm.SelectedIndexChanged += (s, e) => ApplyFilter();

            bar.Controls.Add(_btnEdit);
            bar.Controls.Add(_cboForm);
            bar.Controls.Add(_cboStatus);
            bar.Controls.Add(_txtSearch);

            // Layout is recomputed on every resize because the controls are placed by absolute
            // coordinates rather than docking.
            bar.Resize += (s, e) => LayoutToolbar(bar);
            LayoutToolbar(bar);
            return bar;
        }

        private void LayoutToolbar(Panel toolbar)
        {
            // Guards against being called before the edit button exists.
            if (toolbar == null || _btnEdit == null) return;
            // Centers vertically: with a 68-pixel toolbar and a 52-pixel button, y = 8.
            int y = Math.Max(0, (toolbar.Height - _btnEdit.Height) / 2);
            int x = 0;
            _btnEdit.Location = new Point(x, y);
            // Edit button sits at the left; the others are packed from the right edge leftwards,
            // with gaps of 10 and 8 pixels.
            x = _btnEdit.Right + 16;
            int right = toolbar.ClientSize.Width;
            // Worked example at width 1000: search at 680, status at 670-168 = 502, form at
            // 494-160 = 334. When the bar is too narrow, Math.Max pins each control at x = 126
            // instead of letting it slide under the edit button, so the controls may overlap one
            // another.
            _txtSearch.Location = new Point(Math.Max(x, right - _txtSearch.Width), y);
            right = _txtSearch.Left - 10;
            _cboStatus.Location = new Point(Math.Max(x, right - _cboStatus.Width), y);
            right = _cboStatus.Left - 8;
            _cboForm.Location = new Point(Math.Max(x, right - _cboForm.Width), y);
        }

        private FigmaRoundedButton MakeAction(string text, bool primary, Action onClick, int width)
        {
            var b = new FigmaRoundedButton
            {
                Text = text,
                Width = width,
                Height = 52,
                CornerRadius = 12
            };
            // Primary buttons get the filled theme style, others the ghost style; both then share
            // the muted outline.
            if (primary)
                FigmaWindowsTheme.ApplyPrimaryButton(b);
            else
                FigmaWindowsTheme.ApplyGhostButton(b);
            b.OutlineColor = FigmaWindowsTheme.BorderMuted;
            b.Font = FigmaWindowsTheme.Font(10f, primary ? FontStyle.Bold : FontStyle.Regular);
            // Height is set again after theming, so the button is 52 pixels tall when it is
            // returned.
            b.Height = 52;
            b.Click += (s, e) => onClick();
            return b;
        }

        private Panel BuildBody()
        {
            var body = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 16, 0, 8),
                BackColor = FigmaWindowsTheme.PageBg
            };

            var gridCard = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = FigmaWindowsTheme.Paper,
                Padding = new Padding(1)
            };
            // Card background and rounded border are painted by the theme with radius 12; the
            // 1-pixel padding keeps the grid inside that border.
            gridCard.Paint += (s, e) => FigmaWindowsTheme.PaintCard(e.Graphics, gridCard.ClientRectangle, 12);

            // Columns are defined manually and bound by DataPropertyName to RowVm properties.
            // Programmatic sort mode means header clicks only raise the event, and sorting is done
            // by SortRows.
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
                AllowUserToResizeColumns = true,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                ScrollBars = ScrollBars.Both,
                ReadOnly = true,
                RightToLeft = RightToLeft.Yes,
                Font = FigmaWindowsTheme.Font(9f, FontStyle.Regular),
                AutoGenerateColumns = false,
                RowTemplate = { Height = 40 }
            };

            // Header colors equal their selection colors so a clicked header does not appear
            // highlighted.
            _grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(247, 248, 250),
                ForeColor = FigmaWindowsTheme.TextSecondary,
                Font = FigmaWindowsTheme.Font(8.5f, FontStyle.Bold),
                Alignment = DataGridViewContentAlignment.MiddleRight,
                SelectionBackColor = Color.FromArgb(247, 248, 250),
                SelectionForeColor = FigmaWindowsTheme.TextSecondary,
                Padding = new Padding(8)
            };
            _grid.ColumnHeadersHeight = 40;
            _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            _grid.DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = FigmaWindowsTheme.Paper,
                ForeColor = FigmaWindowsTheme.TextPrimary,
                SelectionBackColor = FigmaWindowsTheme.PrimarySoft,
                SelectionForeColor = FigmaWindowsTheme.TextPrimary,
                Alignment = DataGridViewContentAlignment.MiddleRight,
                Padding = new Padding(8, 2, 8, 2)
            };
            _grid.GridColor = FigmaWindowsTheme.Border;

            // Each column's DataPropertyName must match a RowVm property and a case in RowValue,
            // or it shows blank and sorts as empty strings.
            _grid.Columns.Add(FixedCol("FormTitle", "بخش", 110));
            _grid.Columns.Add(FixedCol("Name", "نام سرم", 200));
            _grid.Columns.Add(FixedCol("Serial", "سریال", 120));
            _grid.Columns.Add(FixedCol("CompanyName", "شرکت", 160));
            _grid.Columns.Add(FixedCol("LevelLabel", "سطح", 130));
            _grid.Columns.Add(FixedCol("StartDate", "شروع", 100));
            _grid.Columns.Add(FixedCol("EndDate", "پایان", 100));
            _grid.Columns.Add(FixedCol("StatusLabel", "وضعیت", 80));

            _grid.ColumnHeaderMouseClick += Grid_ColumnHeaderMouseClick;
            _grid.CellDoubleClick += (s, e) =>
            {
                // Header double-clicks arrive with RowIndex -1 and are ignored.
                if (e.RowIndex >= 0) OpenEdit();
            };
            _grid.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    // Marked handled so the grid's own Enter handling does not also run alongside
                    // opening the editor.
                    e.Handled = true;
                    OpenEdit();
                }
            };

            gridCard.Controls.Add(_grid);
            // Reload is handed to the helper as the callback it is given for this grid.
            FigmaReportGroupPanel.AttachAbove(_grid, Reload);
            body.Controls.Add(gridCard);
            return body;
        }

        /// <summary>
        /// Builds a fixed-width, resizable text column whose name and bound property are the same
        /// string; widths cannot shrink below 60.
        /// </summary>
        private static DataGridViewTextBoxColumn FixedCol(string prop, string header, int width)
        {
            return new DataGridViewTextBoxColumn
            {
                DataPropertyName = prop,
                HeaderText = header,
                Name = prop,
                Width = width,
                MinimumWidth = 60,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                SortMode = DataGridViewColumnSortMode.Programmatic
            };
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
            // Shows the count of rows left after filtering, written in Persian digits, plus usage
            // hints; refreshed by ApplyFilter.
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
        /// Public entry point that re-reads the catalog; also called after a successful edit.
        /// </summary>
        public void Reload()
        {
            try
            {
                // A null result is treated as an empty catalog.
                _all = QcSerumControlCatalog.LoadAll() ?? new List<QcSerumControlCatalog.Item>();
            }
            catch (Exception ex)
            {
                // On a load failure the user is warned and the grid is emptied rather than keeping
                // stale rows.
                MessageBox.Show(this, "خطا در خواندن سرم‌کنترل‌ها: " + ex.Message, "سرم کنترل",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _all = new List<QcSerumControlCatalog.Item>();
            }
            // Current search, filters and sort are reapplied to the new data.
            ApplyFilter();
        }

        /// <summary>
        /// Puts every filter back to its first ("all") entry; the null checks allow calling it
        /// before the controls exist.
        /// </summary>
        private void ResetFilters()
        {
            if (_txtSearch != null) _txtSearch.Text = "";
            if (_cboForm != null) _cboForm.SetSelectedIndexSilent(0);
            if (_cboStatus != null) _cboStatus.SetSelectedIndexSilent(0);
        }

        /// <summary>
        /// Rebuilds the visible rows from _all in four stages: form filter, status filter,
        /// case-insensitive substring search, then sort and rebind.
        /// </summary>
        private void ApplyFilter()
        {
            string q = (_txtSearch != null ? _txtSearch.Text : "").Trim();
            string formSel = null;
            // Index 0 means all forms; index 3, for example, keeps only items whose FormId is "3".
            if (_cboForm != null && _cboForm.SelectedIndex > 0)
                formSel = _cboForm.SelectedIndex.ToString();
            string statusSel = _cboStatus != null && _cboStatus.SelectedItem != null
                ? _cboStatus.SelectedItem.ToString()
                : "همه وضعیت‌ها";

            var rows = new List<RowVm>();
            foreach (var item in _all)
            {
                // Null catalog entries are skipped, which RowVm relies on since it dereferences
                // its source.
                if (item == null) continue;
                if (formSel != null && item.FormId != formSel) continue;
                if (statusSel == "معتبر" && !item.IsValid) continue;
                if ((statusSel == "نامعتبر" || statusSel == "منقضی") && item.IsValid) continue;

                // Search text is trimmed, so whitespace alone matches everything.
                if (q.Length > 0)
                {
                    // Searches name, serial, both company fields and form title joined by spaces;
                    // lowercasing both sides makes it case-insensitive. For example, "ab12"
                    // matches serial "AB12-X".
                    string hay = (item.Name + " " + item.Serial + " " + item.CompanyName + " " + item.Company + " " + item.FormTitle)
                        .ToLowerInvariant();
                    if (hay.IndexOf(q.ToLowerInvariant(), StringComparison.Ordinal) < 0)
                        continue;
                }
                rows.Add(new RowVm(item));
            }

            SortRows(rows);
            _grid.DataSource = null;
            _grid.DataSource = rows;
            // Glyphs are set after rebinding so the header arrows match the sort just applied.
            ApplySortGlyphs();
            _lblCount.Text = FigmaWindowsTheme.ToPersianDigits(rows.Count)
                + " سرم‌کنترل  ·  کلیک روی هدر برای مرتب‌سازی · دوبار کلیک برای ویرایش.";
        }

        private void Grid_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            // Only left clicks on real column indexes change the sort.
            if (e.Button != MouseButtons.Left || e.ColumnIndex < 0 || e.ColumnIndex >= _grid.Columns.Count)
                return;
            string prop = _grid.Columns[e.ColumnIndex].DataPropertyName;
            if (string.IsNullOrEmpty(prop)) return;
            // Clicking the active column flips its direction; a new column starts ascending. Name,
            // Name, Serial gives ascending, descending, then Serial ascending. The change takes
            // effect through ApplyFilter.
            if (string.Equals(_sortProperty, prop, StringComparison.OrdinalIgnoreCase))
                _sortDescending = !_sortDescending;
            else
            {
                _sortProperty = prop;
                _sortDescending = false;
            }
            ApplyFilter();
        }

        private void SortRows(List<RowVm> rows)
        {
            // Lists of fewer than two rows, or no chosen column, are left in filter order.
            if (rows == null || rows.Count < 2 || string.IsNullOrEmpty(_sortProperty)) return;
            string prop = _sortProperty;
            bool desc = _sortDescending;
            rows.Sort((a, b) =>
            {
                // Compares the displayed strings with current-culture, case-insensitive rules, so
                // dates sort as their Persian-digit text, not as date values; descending just
                // negates the result.
                int cmp = string.Compare(RowValue(a, prop), RowValue(b, prop), StringComparison.CurrentCultureIgnoreCase);
                return desc ? -cmp : cmp;
            });
        }

        /// <summary>
        /// Maps a column's property name to the row's display string; null or unknown names yield
        /// "", which sorts first when ascending.
        /// </summary>
        private static string RowValue(RowVm row, string prop)
        {
            if (row == null || string.IsNullOrEmpty(prop)) return "";
            switch (prop)
            {
                case "FormTitle": return row.FormTitle ?? "";
                case "Name": return row.Name ?? "";
                case "Serial": return row.Serial ?? "";
                case "CompanyName": return row.CompanyName ?? "";
                case "LevelLabel": return row.LevelLabel ?? "";
                case "StartDate": return row.StartDate ?? "";
                case "EndDate": return row.EndDate ?? "";
                case "StatusLabel": return row.StatusLabel ?? "";
                default: return "";
            }
        }

        private void ApplySortGlyphs()
        {
            if (_grid == null) return;
            foreach (DataGridViewColumn col in _grid.Columns)
            {
                // Only the active column shows an arrow; all others are cleared, so the previously
                // sorted column loses its glyph.
                bool active = !string.IsNullOrEmpty(_sortProperty)
                              && string.Equals(col.DataPropertyName, _sortProperty, StringComparison.OrdinalIgnoreCase);
                col.HeaderCell.SortGlyphDirection = active
                    ? (_sortDescending ? SortOrder.Descending : SortOrder.Ascending)
                    : SortOrder.None;
            }
        }

        /// <summary>
        /// Returns the catalog item behind the grid's current row, or null when there is no row or
        /// its bound object is not a RowVm.
        /// </summary>
        private QcSerumControlCatalog.Item SelectedItem()
        {
            if (_grid.CurrentRow == null) return null;
            var vm = _grid.CurrentRow.DataBoundItem as RowVm;
            return vm != null ? vm.Source : null;
        }

        private void OpenEdit()
        {
            var item = SelectedItem();
            // With nothing selected, the user is told to pick a row and no dialog opens.
            if (item == null)
            {
                MessageBox.Show(this, "یک سرم‌کنترل را انتخاب کنید.", "سرم کنترل",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                using (var dlg = new QcSerumControlEditForm(item))
                {
                    // The dialog is owned by the containing form; the list reloads only when it
                    // returns OK, so cancelling leaves the grid unchanged.
                    if (dlg.ShowDialog(FindForm()) == DialogResult.OK)
                        Reload();
                }
            }
            catch (Exception ex)
            {
                // Any exception while creating or showing the editor is reported as a warning
                // instead of propagating.
                MessageBox.Show(this, ex.Message, "سرم کنترل",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Display-ready snapshot of one catalog item; the grid binds to these, and Source leads
        /// back to the item for editing.
        /// </summary>
        private sealed class RowVm
        {
            public RowVm(QcSerumControlCatalog.Item src)
            {
                Source = src;
                // Text fields are null-coalesced to "" so the grid and sorting never see null;
                // StatusLabel is copied as is, and RowValue covers its null.
                FormTitle = src.FormTitle ?? "";
                Name = src.Name ?? "";
                Serial = src.Serial ?? "";
                // Uses Company when CompanyName is blank or whitespace, so the column still shows
                // a company name.
                CompanyName = string.IsNullOrWhiteSpace(src.CompanyName) ? (src.Company ?? "") : src.CompanyName;
                LevelLabel = Models.QcLevelDisplay.Format(src.Level);
                // Dates are stored for display with Persian digits, and sorting compares this
                // converted text.
                StartDate = FigmaWindowsTheme.ToPersianDigits(src.StartDate ?? "");
                EndDate = FigmaWindowsTheme.ToPersianDigits(src.EndDate ?? "");
                StatusLabel = src.StatusLabel;
            }

            public QcSerumControlCatalog.Item Source { get; private set; }
            public string FormTitle { get; private set; }
            public string Name { get; private set; }
            public string Serial { get; private set; }
            public string CompanyName { get; private set; }
            public string LevelLabel { get; private set; }
            public string StartDate { get; private set; }
            public string EndDate { get; private set; }
            public string StatusLabel { get; private set; }
        }
    }
}
