/*
 * Modal dialog that lists the lab test catalog from Facad.Facad.TestGetAllList("") and lets the
 * user pick one test, or only browse it when the form is constructed with browseOnly. The
 * constructor builds the controls, and the Shown event runs Reload, which then calls ApplyFilter.
 * ApplyFilter filters the table's DefaultView over a fixed set of catalog fields, rebinds the grid
 * and hides columns outside a keep list. In pick mode, a double-click, Enter or the pick button
 * calls Pick, which copies the code, names and group into the Selected properties and closes with
 * OK. In browse mode none of those are wired, and Pick returns at once.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Facad;
using QcMain.Controls;
using QcMain.Services;
using QcMain.Theme;

namespace QcMain.Forms
{
    /// <summary>Centered modal — pick one QC test from catalog (TestGetAllList).</summary>
    public class QcTestPickerForm : Form
    {
        /// <summary>
        /// Fixed at construction; it decides whether pick handlers and the pick button exist, and
        /// Pick checks it again.
        /// </summary>
        private readonly bool _browseOnly;
        private DataTable _source;
        private DataGridView _grid;
        private FigmaSearchField _txtSearch;
        private Label _lblCount;

        /// <summary>مقدار Test_Code کاتالوگ (کنترل تنها می\u200Cخواند)</summary>
        public string SelectedTestCode { get; private set; }
        /// <summary>
        /// These are set only by Pick; a dialog closed any other way leaves them null.
        /// </summary>
        public string SelectedShortName { get; private set; }
        public string SelectedFullName { get; private set; }
        public string SelectedGroup { get; private set; }

        /// <summary>
        /// The parameterless constructor opens in pick mode.
        /// </summary>
        public QcTestPickerForm() : this(false)
        {
        }

        public QcTestPickerForm(bool browseOnly)
        {
            _browseOnly = browseOnly;
            // Text must be set before BuildUi, because the header is created from it.
            Text = _browseOnly ? "کاتالوگ تست‌ها" : "انتخاب تست";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            Size = new Size(920, 640);
            MinimumSize = new Size(720, 480);
            Font = FigmaWindowsTheme.Font(9.5F, FontStyle.Regular);
            BackColor = FigmaWindowsTheme.PageBg;
            DoubleBuffered = true;
            BuildUi();
            Shown += (s, e) => Reload();
        }

        private void BuildUi()
        {
            FigmaModalHeader header = new FigmaModalHeader(Text,
                _browseOnly ? "فهرست تست‌های کاتالوگ آزمایشگاه (فقط مشاهده)." : "تست مورد نظر را از کاتالوگ آزمایشگاه انتخاب کنید (دوبار کلیک یا دکمه انتخاب).",
                "Test");

            Panel searchBar = new Panel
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
                Cue = "جستجو کد، نام کوتاه، نام کامل…"
            };
            _txtSearch.TextChanged += (s, e) => ApplyFilter();
            searchBar.Controls.Add(_txtSearch);

            Panel gridHost = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24, 16, 24, 8),
                BackColor = FigmaWindowsTheme.PageBg
            };

            Panel card = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = FigmaWindowsTheme.Paper,
                Padding = new Padding(1)
            };
            card.Paint += (s, e) => FigmaWindowsTheme.PaintCard(e.Graphics, card.ClientRectangle, 12);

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
                Font = FigmaWindowsTheme.Font(9F, FontStyle.Regular),
                AutoGenerateColumns = true,
                RowTemplate = { Height = 36 }
            };
            _grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = FigmaWindowsTheme.TableHeaderBg,
                ForeColor = FigmaWindowsTheme.TextSecondary,
                Font = FigmaWindowsTheme.Font(8.5F, FontStyle.Bold),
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
                Alignment = DataGridViewContentAlignment.MiddleRight
            };
            _grid.GridColor = FigmaWindowsTheme.Border;
            // Handlers are attached only in pick mode. RowIndex >= 0 ignores double-clicks on the
            // column header, and marking Enter as handled keeps the grid from moving to the next
            // row before Pick reads the current one.
            if (!_browseOnly)
            {
                _grid.CellDoubleClick += (s, e) =>
                {
                    if (e.RowIndex >= 0)
                        Pick();
                };
                _grid.KeyDown += (s, e) =>
                {
                    if (e.KeyCode == Keys.Enter)
                    {
                        e.Handled = true;
                        Pick();
                    }
                };
            }
            FigmaTableGrid.ApplyReport(_grid);

            card.Controls.Add(_grid);
            gridHost.Controls.Add(card);

            Panel footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 72,
                BackColor = FigmaWindowsTheme.Paper,
                RightToLeft = RightToLeft.No,
                Padding = new Padding(24, 14, 24, 14)
            };
            footer.Paint += (s, e) =>
            {
                using (Pen p = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(p, 0, 0, footer.Width, 0);
            };

            FigmaRoundedButton btnClose = new FigmaRoundedButton
            {
                Text = "بستن",
                Width = 100,
                Height = 44,
                Dock = DockStyle.Left
            };
            FigmaWindowsTheme.ApplyGhostButton(btnClose);
            btnClose.Click += (s, e) => Close();

            _lblCount = new Label
            {
                Dock = DockStyle.Fill,
                Font = FigmaWindowsTheme.Font(9F, FontStyle.Regular),
                ForeColor = FigmaWindowsTheme.TextSecondary,
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(_lblCount);
            footer.Controls.Add(_lblCount);

            // Docking order, where the last added docks first: close at the left, the pick button
            // at the right in pick mode, and the count label filling the space between them.
            if (!_browseOnly)
            {
                FigmaRoundedButton btnPick = new FigmaRoundedButton
                {
                    Text = "انتخاب",
                    Width = 110,
                    Height = 44,
                    Dock = DockStyle.Right
                };
                FigmaWindowsTheme.ApplyPrimaryButton(btnPick);
                btnPick.Click += (s, e) => Pick();
                footer.Controls.Add(btnPick);
            }
            footer.Controls.Add(btnClose);

            // Pressing Esc invokes the close button.
            CancelButton = btnClose;

            // The header is added last, so it docks to the top first, then the footer to the
            // bottom, then the search bar under the header, and gridHost fills the rest.
            Controls.Add(gridHost);
            Controls.Add(searchBar);
            Controls.Add(footer);
            Controls.Add(header);
        }

        /// <summary>
        /// Copies the first table of the result into _source. A null result, a result with no
        /// tables or an exception gives an empty table, and ApplyFilter runs in every case.
        /// </summary>
        private void Reload()
        {
            try
            {
                DataSet ds = Facad.Facad.TestGetAllList("");
                _source = ds != null && ds.Tables.Count > 0 ? ds.Tables[0].Copy() : new DataTable();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "خطا در خواندن کاتالوگ تست: " + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _source = new DataTable();
            }
            ApplyFilter();
        }

        /// <summary>
        /// Unlike the TEa list, this filter removes only quotes and then escapes LIKE wildcards;
        /// for example, "5%" becomes "5[%]". The search covers only the catalog fields that exist.
        /// If none exist, every column is searched, and binary or Guid columns are not skipped.
        /// </summary>
        private void ApplyFilter()
        {
            if (_source == null)
            {
                _grid.DataSource = null;
                return;
            }
            DataView dv = _source.DefaultView;
            string raw = (_txtSearch != null ? _txtSearch.Text : "").Trim();
            string esc = EscapeLike(raw.Replace("'", ""));
            if (!string.IsNullOrEmpty(esc))
            {
                List<string> parts = new List<string>();
                string[] fields = { "Test_Code", "Test_ShortName", "Test_FullName", "Test_FullNameFA", "Test_Group", "TestGroup_Group" };
                foreach (string f in fields)
                {
                    if (_source.Columns.Contains(f))
                        parts.Add("Convert([" + f + "], 'System.String') LIKE '%" + esc + "%'");
                }
                if (parts.Count == 0)
                {
                    foreach (DataColumn col in _source.Columns)
                        parts.Add("Convert([" + col.ColumnName + "], 'System.String') LIKE '%" + esc + "%'");
                }
                dv.RowFilter = parts.Count > 0 ? string.Join(" OR ", parts.ToArray()) : "";
            }
            else
                dv.RowFilter = "";

            _grid.DataSource = dv;
            QcGridHeaderHelper.Apply(_grid, useDataArrays: true);
            HideExtraColumns();
            FigmaTableGrid.FitReportColumns(_grid);
            _lblCount.Text = FigmaWindowsTheme.ToPersianDigits(dv.Count) + " تست";
        }

        private void HideExtraColumns()
        {
            if (_grid == null) return;
            HashSet<string> keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Test_Code", "Test_ShortName", "Test_FullName", "Test_FullNameFA",
                "Test_Group", "TestGroup_Group", "Test_SampleType"
            };
            foreach (DataGridViewColumn col in _grid.Columns)
            {
                if (!keep.Contains(col.Name) && !keep.Contains(col.DataPropertyName))
                    col.Visible = false;
            }
        }

        /// <summary>
        /// Returns without closing in browse mode, or when there is no current row, the row is not
        /// a DataRowView, Test_Code is missing, or the code is blank.
        /// </summary>
        private void Pick()
        {
            if (_browseOnly) return;
            if (_grid.CurrentRow == null)
                return;
            DataRowView drv = _grid.CurrentRow.DataBoundItem as DataRowView;
            if (drv == null)
                return;
            DataRow row = drv.Row;
            if (!row.Table.Columns.Contains("Test_Code"))
                return;
            // SelectedTestCode is assigned before the blank check, so it can hold a blank value
            // even though the dialog stays open.
            SelectedTestCode = Convert.ToString(row["Test_Code"]) ?? "";
            if (string.IsNullOrWhiteSpace(SelectedTestCode))
                return;
            SelectedShortName = Col(row, "Test_ShortName");
            // The Persian full name wins when it is non-blank. For example, Test_FullNameFA "" and
            // Test_FullName "Glucose" give "Glucose". The group is resolved the same way, with
            // Test_Group preferred over TestGroup_Group.
            SelectedFullName = FirstNonEmpty(Col(row, "Test_FullNameFA"), Col(row, "Test_FullName"));
            SelectedGroup = FirstNonEmpty(Col(row, "Test_Group"), Col(row, "TestGroup_Group"));
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Returns "" for a null or detached row, a missing column or DBNull.
        /// </summary>
        private static string Col(DataRow row, string name)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(name))
                return "";
            return row[name] == DBNull.Value ? "" : (Convert.ToString(row[name]) ?? "");
        }

        /// <summary>
        /// Wraps [, ], * and % in brackets so that RowFilter's LIKE matches them literally; for
        /// example, "a[b" becomes "a[[]b".
        /// </summary>
        private static string EscapeLike(string s)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (c == '[' || c == ']' || c == '*' || c == '%')
                    sb.Append('[').Append(c).Append(']');
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// A whitespace-only a counts as empty, so b is returned, or "" when b is null.
        /// </summary>
        private static string FirstNonEmpty(string a, string b)
        {
            if (!string.IsNullOrWhiteSpace(a)) return a;
            return b ?? "";
        }
    }

    /// <summary>مشاهده کاتالوگ تست (فقط خواندنی).</summary>
    public class QcTestCatalogForm : QcTestPickerForm
    {
        /// <summary>
        /// Passing true puts the form in browse mode: no pick button, no double-click or Enter
        /// handlers, and Pick returns at once.
        /// </summary>
        public QcTestCatalogForm() : base(true)
        {
        }
    }
}
