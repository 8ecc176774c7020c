/*
 * Shows a modal, searchable grid of laboratories fetched through Facad.Facad.LaboratoryGetAllList
 * and returns the chosen row's code and name. The constructor only builds the controls; the list
 * is loaded on the first Shown event. Reload stores a copy of the first returned table in _source
 * and passes control to ApplyFilter, which rebuilds a DataView RowFilter from the search text on
 * every keystroke. A double-click, Enter or the pick button all go through Pick, which fills
 * ActiveCode and ActiveName and closes with DialogResult.OK.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Services;
using QcMain.Theme;

namespace QcMain.Forms
{
    public class QcLaboratoryPickerForm : Form
    {
        /// <summary>
        /// Passed unchanged to LaboratoryGetAllList on each Reload, together with _all.
        /// </summary>
        private readonly string _rate;
        private readonly bool _all;
        /// <summary>
        /// Stays null until Reload runs; ApplyFilter checks for this and clears the grid in that
        /// case.
        /// </summary>
        private DataTable _source;
        private DataGridView _grid;
        private FigmaSearchField _txtSearch;
        private Label _lblCount;

        /// <summary>
        /// Set only by Pick, from the Laboratory_Code column, just before the form closes with OK;
        /// if the dialog is cancelled, it stays null.
        /// </summary>
        public string ActiveCode { get; private set; }
        /// <summary>
        /// Empty string rather than null when the loaded table has no Laboratory_Name column.
        /// </summary>
        public string ActiveName { get; private set; }

        public QcLaboratoryPickerForm(string rate, bool all)
        {
            _rate = rate;
            _all = all;
            Text = "انتخاب آزمایشگاه";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            Size = new Size(900, 600);
            MinimumSize = new Size(720, 480);
            Font = FigmaWindowsTheme.Font(9.5f);
            BackColor = FigmaWindowsTheme.PageBg;
            DoubleBuffered = true;
            BuildUi();
            // The fetch runs on the first Shown event, after the form is on screen, so a load
            // error's message box has this form as its owner.
            Shown += delegate { Reload(); };
        }

        private void BuildUi()
        {
            var header = new FigmaModalHeader("انتخاب آزمایشگاه", "آزمایشگاه مورد نظر را با دوبار کلیک انتخاب کنید.", "آزمایشگاه");

            var searchStrip = new Panel
            {
                Dock = DockStyle.Top,
                Height = 76,
                BackColor = FigmaWindowsTheme.Paper,
                Padding = new Padding(24, 12, 24, 12),
                RightToLeft = RightToLeft.No
            };

            _txtSearch = new FigmaSearchField
            {
                Width = 320,
                Height = 52,
                Dock = DockStyle.Right,
                Cue = "جستجو..."
            };
            // Every change to the search text refilters the table already held in _source; no new
            // fetch is made.
            _txtSearch.TextChanged += delegate { ApplyFilter(); };
            searchStrip.Controls.Add(_txtSearch);

            var gridHost = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24, 16, 24, 8),
                BackColor = FigmaWindowsTheme.PageBg
            };

            // Columns are generated from whatever the fetched table contains, so their set and
            // order follow the data source. QcGridHeaderHelper is run again after each rebind.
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
                ReadOnly = true,
                RightToLeft = RightToLeft.Yes,
                Font = FigmaWindowsTheme.Font(9f),
                AutoGenerateColumns = true,
                RowTemplate = { Height = 36 }
            };
            _grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = FigmaWindowsTheme.TableHeaderBg,
                ForeColor = FigmaWindowsTheme.TextSecondary,
                Font = FigmaWindowsTheme.Font(8.5f, FontStyle.Bold),
                Alignment = DataGridViewContentAlignment.MiddleCenter,
                SelectionBackColor = FigmaWindowsTheme.TableHeaderBg,
                SelectionForeColor = FigmaWindowsTheme.TextSecondary
            };
            _grid.ColumnHeadersHeight = 40;
            _grid.DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = FigmaWindowsTheme.Paper,
                ForeColor = FigmaWindowsTheme.TextPrimary,
                SelectionBackColor = FigmaWindowsTheme.PrimarySoft,
                SelectionForeColor = FigmaWindowsTheme.TextPrimary,
                Alignment = DataGridViewContentAlignment.MiddleCenter
            };
            _grid.DefaultCellStyle.Font = _grid.Font;
            _grid.GridColor = FigmaWindowsTheme.Border;
            _grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e)
            {
                // RowIndex is -1 for a double-click on the column header, and that must not pick.
                if (e.RowIndex >= 0)
                    Pick();
            };
            _grid.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Enter picks the current row, the same as a double-click or the pick button.
                if (e.KeyCode == Keys.Return)
                {
                    e.Handled = true;
                    Pick();
                }
            };
            gridHost.Controls.Add(_grid);

            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 72,
                BackColor = FigmaWindowsTheme.Paper,
                RightToLeft = RightToLeft.No,
                Padding = new Padding(24, 14, 24, 14)
            };
            // Draws a one-pixel line in the border color along the footer's top edge, separating
            // it from the grid.
            footer.Paint += delegate(object s, PaintEventArgs e)
            {
                using (var pen = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };

            var btnPick = new FigmaRoundedButton
            {
                Text = "انتخاب",
                Width = 110,
                Height = 44,
                Dock = DockStyle.Right
            };
            FigmaWindowsTheme.ApplyPrimaryButton(btnPick);
            btnPick.Click += delegate { Pick(); };

            var btnClose = new FigmaRoundedButton
            {
                Text = "بستن",
                Width = 100,
                Height = 44,
                Dock = DockStyle.Left
            };
            FigmaWindowsTheme.ApplyGhostButton(btnClose);
            btnClose.Click += delegate { Close(); };

            _lblCount = new Label
            {
                Dock = DockStyle.Fill,
                Font = FigmaWindowsTheme.Font(9f),
                ForeColor = FigmaWindowsTheme.TextSecondary,
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(_lblCount);
            // The label is added first and docked Fill, so it takes the space left between the
            // pick button docked right and the close button docked left.
            footer.Controls.Add(_lblCount);
            footer.Controls.Add(btnPick);
            footer.Controls.Add(btnClose);

            // Esc clicks the close button. Closing without Pick leaves DialogResult at Cancel for
            // a ShowDialog caller.
            CancelButton = btnClose;

            // The Fill host is added first and the header last because docking is laid out from
            // the end of the Controls collection. The header takes the top, the footer the bottom,
            // the search strip sits under the header, and the grid host fills the rest.
            Controls.Add(gridHost);
            Controls.Add(searchStrip);
            Controls.Add(footer);
            Controls.Add(header);
        }

        private void Reload()
        {
            try
            {
                var ds = Facad.Facad.LaboratoryGetAllList(_rate, _all);
                // A copy of the first table is kept, so RowFilter changes act on this form's own
                // table. A null result, or one with no tables, gives an empty table and a count of
                // zero.
                _source = ds != null && ds.Tables.Count > 0 ? ds.Tables[0].Copy() : new DataTable();
            }
            catch (Exception ex)
            {
                // On any failure the user is warned with the exception message and the grid is
                // shown empty, so the form still opens.
                MessageBox.Show(this, "خطا در خواندن لیست آزمایشگاه‌ها: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _source = new DataTable();
            }
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            if (_source == null)
            {
                _grid.DataSource = null;
                return;
            }
            var view = _source.DefaultView;
            // Single quotes, brackets, % and * are removed because they quote or act as wildcards
            // in a RowFilter expression. For example, typing " lab's 5% " gives q = "labs 5".
            var q = (_txtSearch != null ? _txtSearch.Text : "").Trim()
                .Replace("'", "").Replace("[", "").Replace("]", "").Replace("%", "").Replace("*", "");
            if (!string.IsNullOrEmpty(q))
            {
                var parts = new System.Collections.Generic.List<string>();
                foreach (DataColumn col in _source.Columns)
                    parts.Add("Convert([" + col.ColumnName + "], 'System.String') LIKE '%" + q + "%'");
                // A table with no columns gets an empty filter, which shows every row.
                view.RowFilter = parts.Count > 0 ? string.Join(" OR ", parts.ToArray()) : "";
            }
            else
            {
                view.RowFilter = "";
            }
            // Rebinding regenerates the columns, so the header helper is applied again right
            // after.
            _grid.DataSource = view;
            QcGridHeaderHelper.Apply(_grid, true, true);
            // The count is the number of rows that pass the current filter, not the table's total.
            _lblCount.Text = FigmaWindowsTheme.ToPersianDigits(view.Count) + " آزمایشگاه";
        }

        private void Pick()
        {
            // Pick does nothing, and the dialog stays open, when no row is current, when the bound
            // item is not a DataRowView, or when the table lacks Laboratory_Code.
            if (_grid.CurrentRow == null)
                return;
            var rowView = _grid.CurrentRow.DataBoundItem as DataRowView;
            if (rowView == null)
                return;
            var row = rowView.Row;
            if (!row.Table.Columns.Contains("Laboratory_Code"))
                return;
            ActiveCode = Convert.ToString(row["Laboratory_Code"]);
            ActiveName = row.Table.Columns.Contains("Laboratory_Name") ? Convert.ToString(row["Laboratory_Name"]) : "";
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
