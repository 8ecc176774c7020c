/*
 * Shows a modal, searchable grid of laboratories built from a list of WebLabCatalogItem objects
 * supplied by the caller, and returns the chosen code and name. The constructor copies the items
 * into a four-column DataTable and builds the controls with fixed columns bound to those column
 * names. It then applies an empty filter at once, so the full list is visible when the form opens.
 * Typing rebuilds a RowFilter over the four columns. A double-click, Enter or the pick button go
 * through Pick, which sets SelectedCode and SelectedName and closes with DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Models;
using QcMain.Theme;

namespace QcMain.Forms
{
    public class QcWebLaboratoryPickerForm : Form
    {
        /// <summary>
        /// Built once in the constructor and never replaced; filtering changes only its
        /// DefaultView.
        /// </summary>
        private readonly DataTable _source;
        private DataGridView _grid;
        private FigmaSearchField _txtSearch;
        private Label _lblCount;

        /// <summary>
        /// Read by the caller after ShowDialog returns OK. Only a row with a non-blank code closes
        /// the dialog that way.
        /// </summary>
        public string SelectedCode { get; private set; }
        public string SelectedName { get; private set; }

        public QcWebLaboratoryPickerForm(IList<WebLabCatalogItem> labs)
        {
            // The table is built before BuildUi attaches the search field's TextChanged handler,
            // so ApplyFilter always finds _source set and needs no null check.
            _source = BuildTable(labs);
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
            ApplyFilter();
        }

        /// <summary>
        /// These column names must match the DataPropertyName of the grid columns and the names
        /// used in ApplyFilter and Pick.
        /// </summary>
        private static DataTable BuildTable(IList<WebLabCatalogItem> labs)
        {
            var t = new DataTable();
            t.Columns.Add("LaboratoryName", typeof(string));
            t.Columns.Add("ProvinceName", typeof(string));
            t.Columns.Add("CountyName", typeof(string));
            t.Columns.Add("LaboratoryCode", typeof(string));
            // A null list gives an empty table with the same columns, so the grid shows its
            // headers and a count of zero.
            if (labs == null)
                return t;
            foreach (var lab in labs)
            {
                // Null items, and items whose Code is null, empty or whitespace, are skipped. A
                // missing name, province or county becomes an empty string.
                if (lab == null || string.IsNullOrWhiteSpace(lab.Code))
                    continue;
                // Values are given in column order: name, province, county, code.
                t.Rows.Add(lab.Name ?? "", lab.Province ?? "", lab.County ?? "", lab.Code);
            }
            return t;
        }

        private void BuildUi()
        {
            var header = new FigmaModalHeader("انتخاب آزمایشگاه", "نام آزمایشگاه را جستجو کنید و با دوبار کلیک انتخاب کنید.", "وب");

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
                Cue = "جستجوی نام، استان یا کد..."
            };
            _txtSearch.TextChanged += delegate { ApplyFilter(); };
            searchStrip.Controls.Add(_txtSearch);

            var gridHost = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24, 16, 24, 8),
                BackColor = FigmaWindowsTheme.PageBg
            };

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
                AutoGenerateColumns = false,
                RowTemplate = { Height = 36 }
            };
            _grid.Columns.Add(TextColumn("LaboratoryName", "نام", 280));
            _grid.Columns.Add(TextColumn("ProvinceName", "استان", 140));
            _grid.Columns.Add(TextColumn("CountyName", "شهرستان", 140));
            _grid.Columns.Add(TextColumn("LaboratoryCode", "کد", 90));
            // The name column stretches to take whatever width the other three leave; their widths
            // stay as given.
            _grid.Columns["LaboratoryName"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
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
                // RowIndex is -1 for a header double-click. A single header click sorts instead,
                // through the Automatic sort mode set in TextColumn.
                if (e.RowIndex >= 0)
                    Pick();
            };
            _grid.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Enter picks the current row, like a double-click.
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
            // The Fill label is added before the two buttons, so it takes the space between the
            // pick button on the right and the close button on the left.
            footer.Controls.Add(_lblCount);
            footer.Controls.Add(btnPick);
            footer.Controls.Add(btnClose);

            // Esc clicks the close button. Closing without Pick leaves DialogResult at Cancel for
            // the caller.
            CancelButton = btnClose;

            // Docking is laid out from the end of the Controls collection, so the header takes the
            // top, the footer the bottom, the search strip sits under the header, and the grid
            // host fills the rest.
            Controls.Add(gridHost);
            Controls.Add(searchStrip);
            Controls.Add(footer);
            Controls.Add(header);
        }

        /// <summary>
        /// Name and DataPropertyName both take the table column name. Each grid column therefore
        /// binds to the DataTable column of that name, and it can be looked up by that name, as the
        /// Fill setting for LaboratoryName does.
        /// </summary>
        private static DataGridViewTextBoxColumn TextColumn(string name, string header, int width)
        {
            return new DataGridViewTextBoxColumn
            {
                Name = name,
                DataPropertyName = name,
                HeaderText = header,
                Width = width,
                SortMode = DataGridViewColumnSortMode.Automatic
            };
        }

        private void ApplyFilter()
        {
            var view = _source.DefaultView;
            // Quote, brackets, % and * are stripped because inside the LIKE literal they would
            // quote or act as wildcards. For example, " 12% " becomes q = "12".
            var q = (_txtSearch != null ? _txtSearch.Text : "").Trim()
                .Replace("'", "").Replace("[", "").Replace("]", "").Replace("%", "").Replace("*", "");
            if (!string.IsNullOrEmpty(q))
            {
                // Only the four known columns are searched. For q = "12", a row matches if any of
                // name, province, county or code contains "12", such as a row whose LaboratoryCode
                // is "3120".
                view.RowFilter = "Convert(LaboratoryName, 'System.String') LIKE '%" + q + "%' OR " +
                    "Convert(ProvinceName, 'System.String') LIKE '%" + q + "%' OR " +
                    "Convert(CountyName, 'System.String') LIKE '%" + q + "%' OR " +
                    "Convert(LaboratoryCode, 'System.String') LIKE '%" + q + "%'";
            }
            else
            {
                view.RowFilter = "";
            }
            _grid.DataSource = view;
            // The count shows the rows that pass the current filter, not the table's total.
            _lblCount.Text = FigmaWindowsTheme.ToPersianDigits(view.Count) + " آزمایشگاه";
        }

        private void Pick()
        {
            // A missing current row or a negative index both mean there is no row to take.
            if (_grid.CurrentRow == null || _grid.CurrentRow.Index < 0)
                return;
            var rowView = _grid.CurrentRow.DataBoundItem as DataRowView;
            if (rowView == null)
                return;
            // The values come from the bound DataRowView, so after a header sort or a filter the
            // current grid row still maps to its own table row.
            SelectedCode = Convert.ToString(rowView.Row["LaboratoryCode"]);
            SelectedName = Convert.ToString(rowView.Row["LaboratoryName"]);
            // A blank code keeps the dialog open instead of returning OK.
            if (string.IsNullOrWhiteSpace(SelectedCode))
                return;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
