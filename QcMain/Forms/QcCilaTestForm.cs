/*
 * Shows the rows returned by Facad.Facad.QCCILATestGetAllList in a read-only grid, filters them
 * from a search box, and opens QcCilaTestEditForm to create or edit an entry. The constructor only
 * builds the controls. Data is first loaded when the form is shown: Reload fills _source, then
 * ApplyFilter filters its DefaultView, rebinds the grid and updates the count label. In child
 * mode, activating a row copies its id, short name, test code and row into the public properties
 * and closes with OK. Otherwise activation opens the edit form, and the list is reloaded only when
 * that form returns OK.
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
    public class QcCilaTestForm : Form
    {
        /// <summary>
        /// Set once in the constructor; when true, a double-clicked row is handed back to the
        /// caller and the form closes, instead of opening the edit form.
        /// </summary>
        private readonly bool _isChild;
        /// <summary>
        /// Private copy of the first table from the last Reload, shared with ApplyFilter; null
        /// until the first Reload, and an empty table after a failed or empty load.
        /// </summary>
        private DataTable _source;
        private DataGridView _grid;
        private FigmaSearchField _txtSearch;
        private Label _lblCount;
        private FigmaRoundedButton _btnNew;
        private FigmaRoundedButton _btnEdit;
        private FigmaRoundedButton _btnClose;

        /// <summary>
        /// These four are filled only by OnRowActivate in child mode, from QCTest_Id,
        /// QCTest_ShortName and QCTest_TestCode ("" when a column is missing or DBNull); otherwise
        /// they keep their defaults.
        /// </summary>
        public string ActiveCode { get; private set; }
        public string Activename { get; set; }
        public string ActiveTestCode { get; set; }
        public DataRow ActiveSelectedRow { get; set; }

        /// <param name="isParent">پنجره تمام\u200Cصفحه (ویرایش جدول)</param>
        public QcCilaTestForm(bool isParent, bool isChild)
        {
            _isChild = isChild;
            Text = "جدول TEa — تست‌های پرکاربرد";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            // isParent and isChild are independent: isParent only picks maximized versus a fixed
            // 960x640 window kept off the taskbar, while isChild decides what row activation does.
            if (isParent)
                WindowState = FormWindowState.Maximized;
            else
            {
                Size = new Size(960, 640);
                ShowInTaskbar = false;
            }
            MinimumSize = new Size(800, 520);
            Font = FigmaWindowsTheme.Font(9.5F, FontStyle.Regular);
            BackColor = FigmaWindowsTheme.PageBg;
            DoubleBuffered = true;
            // BuildUi must run before Reload, because ApplyFilter writes to _grid and _lblCount;
            // loading is deferred to the Shown event, so nothing is fetched while the form is only
            // constructed.
            BuildUi();
            Shown += (ev, e) => Reload();
        }

        private void BuildUi()
        {
            FigmaModalHeader header = new FigmaModalHeader("جدول TEa",
                "لیست تست‌های پرکاربرد کنترل کیفیت (QCCILATest).", "TEa");
            Panel toolbar = BuildToolbar();
            Panel footer = BuildFooter();
            Panel body = BuildBody();
            // WinForms docks the last-added control first, so the header takes the top edge, the
            // footer the bottom, the toolbar the top below the header, and the body fills what
            // remains.
            Controls.Add(body);
            Controls.Add(toolbar);
            Controls.Add(footer);
            Controls.Add(header);
        }

        private Panel BuildToolbar()
        {
            Panel bar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 80,
                BackColor = FigmaWindowsTheme.Paper,
                Padding = new Padding(24, 12, 24, 12),
                RightToLeft = RightToLeft.No
            };
            // Draws a one-pixel separator on the toolbar's bottom edge (y = Height - 1).
            bar.Paint += (s, e) =>
            {
                using (Pen pen = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(pen, 0, bar.Height - 1, bar.Width, bar.Height - 1);
            };

            // The toolbar has RightToLeft off, so DockStyle.Right is the physical right; because
            // later-added controls dock first, the order is _btnNew at the far right, then a
            // spacer, _btnEdit, a spacer, and the search host filling the rest.
            _btnNew = MakeAction("تعریف تست پرکاربرد", true, () => OpenNewTest());
            _btnNew.Width = 180;
            _btnNew.Dock = DockStyle.Right;

            _btnEdit = MakeAction("ویرایش و حذف", false, () => OpenEditTest());
            _btnEdit.Width = 128;
            _btnEdit.Dock = DockStyle.Right;

            Panel searchHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 0, 16, 0), BackColor = Color.Transparent };
            _txtSearch = new FigmaSearchField
            {
                Width = 320,
                Height = 52,
                Dock = DockStyle.Right,
                Cue = "جستجو..."
            };
            // Every text change reruns the whole filter, rebuilding the RowFilter and rebinding
            // the grid.
            _txtSearch.TextChanged += (s, e) => ApplyFilter();
            searchHost.Controls.Add(_txtSearch);

            bar.Controls.Add(searchHost);
            bar.Controls.Add(Spacer(8));
            bar.Controls.Add(_btnEdit);
            bar.Controls.Add(Spacer(8));
            bar.Controls.Add(_btnNew);
            return bar;
        }

        private static Panel Spacer(int w)
        {
            return new Panel { Dock = DockStyle.Right, Width = w, BackColor = Color.Transparent };
        }

        /// <summary>
        /// The theme helper is applied first, and then the outline, font and 44-pixel height are
        /// set, so these values hold whatever the helper assigned; the click is forwarded to the
        /// given action.
        /// </summary>
        private FigmaRoundedButton MakeAction(string text, bool primary, Action onClick)
        {
            FigmaRoundedButton b = new FigmaRoundedButton
            {
                Text = text,
                Height = 44,
                CornerRadius = 12
            };
            if (primary)
                FigmaWindowsTheme.ApplyPrimaryButton(b);
            else
                FigmaWindowsTheme.ApplyGhostButton(b);
            b.OutlineColor = FigmaWindowsTheme.BorderMuted;
            b.Font = FigmaWindowsTheme.Font(10F, primary ? FontStyle.Bold : FontStyle.Regular);
            b.Height = 44;
            b.Click += (s, e) => onClick();
            return b;
        }

        private Panel BuildBody()
        {
            Panel gridHost = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24, 16, 24, 8),
                BackColor = FigmaWindowsTheme.PageBg
            };

            // The card's 1-pixel padding keeps the docked grid inside the rounded border that
            // PaintCard draws around the client rectangle.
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
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells,
                ReadOnly = true,
                RightToLeft = RightToLeft.Yes,
                Font = FigmaWindowsTheme.Font(9F, FontStyle.Regular),
                AutoGenerateColumns = true,
                RowTemplate = { Height = 36 }
            };
            _grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(247, 248, 250),
                ForeColor = FigmaWindowsTheme.TextSecondary,
                Font = FigmaWindowsTheme.Font(8.5F, FontStyle.Bold),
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
            // Double-clicks on the group band are ignored; the screen cursor position is converted
            // to grid client coordinates before the hit test.
            _grid.DoubleClick += (s, e) =>
            {
                if (FigmaTableGrid.IsOnGroupBand(_grid, _grid.PointToClient(Cursor.Position)))
                    return;
                OnRowActivate();
            };
            FigmaTableGrid.ApplyReport(_grid);

            card.Controls.Add(_grid);
            // The group panel receives a callback that refetches all data through Reload, not just
            // a refilter.
            QcMain.Controls.FigmaReportGroupPanel.AttachAbove(_grid, () => Reload());
            gridHost.Controls.Add(card);
            return gridHost;
        }

        /// <summary>
        /// Builds one LIKE clause per column, joined with OR. Example: the text " a'b[1]* " is
        /// trimmed, quotes and brackets are removed to give "ab1*", and "*" becomes "[*]", so each
        /// column gets Convert([Col], 'System.String') LIKE '%ab1[*]%'. If every column is skipped,
        /// the filter stays empty and all rows show.
        /// </summary>
        private void ApplyFilter()
        {
            // _source is null only before the first Reload has finished.
            if (_source == null)
            {
                _grid.DataSource = null;
                return;
            }
            // The filter is set on the table's shared DefaultView, so it stays in effect until the
            // next ApplyFilter or Reload replaces _source.
            DataView dv = _source.DefaultView;
            string raw = (_txtSearch != null ? _txtSearch.Text : "").Trim();
            string esc = raw.Replace("'", "").Replace("[", "").Replace("]", "").Replace("*", "[*]").Replace("%", "[%]");
            if (!string.IsNullOrEmpty(esc))
            {
                List<string> parts = new List<string>();
                foreach (DataColumn col in _source.Columns)
                {
                    // DataView.RowFilter نمی\u200Cتواند از Convert() روی ستون‌های باینری استفاده کند.
                    if (col.DataType == typeof(byte[]) || col.DataType == typeof(Guid))
                        continue;

                    parts.Add("Convert([" + col.ColumnName + "], 'System.String') LIKE '%" + esc + "%'");
                }
                dv.RowFilter = parts.Count > 0 ? string.Join(" OR ", parts.ToArray()) : "";
            }
            else
                dv.RowFilter = "";

            // Rebinding regenerates the columns, so the header labels, the hiding of catalog
            // columns and the width fitting are applied again on every call; the count shows
            // dv.Count after filtering.
            _grid.DataSource = dv;
            QcGridHeaderHelper.Apply(_grid, useDataArrays: true);
            QcGridHeaderHelper.HideTeaCatalogColumns(_grid);
            FigmaTableGrid.FitReportColumns(_grid);
            _lblCount.Text = FigmaWindowsTheme.ToPersianDigits(dv.Count)
                + " تست  ·  عملیات روی ردیف انتخابی انجام می‌شود.";
        }

        /// <summary>
        /// Returns the DataRow behind the grid's current row, or null when there is no current row
        /// or it is not bound to a DataRowView.
        /// </summary>
        private DataRow SelectedRow()
        {
            if (_grid.CurrentRow == null)
                return null;
            DataRowView drv = _grid.CurrentRow.DataBoundItem as DataRowView;
            return drv == null ? null : drv.Row;
        }

        /// <summary>
        /// Reads a column as text and returns "" for a null row, a detached row, a missing column
        /// or DBNull.
        /// </summary>
        private static string Cell(DataRow row, string col)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(col))
                return "";
            return row[col] == DBNull.Value ? "" : (Convert.ToString(row[col]) ?? "");
        }

        private void OnRowActivate()
        {
            DataRow row = SelectedRow();
            if (row == null)
                return;
            if (_isChild)
            {
                ActiveCode = Cell(row, "QCTest_Id");
                Activename = Cell(row, "QCTest_ShortName");
                ActiveTestCode = Cell(row, "QCTest_TestCode");
                ActiveSelectedRow = row;
                // Setting DialogResult to OK before Close lets a caller using ShowDialog read the
                // Active properties.
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            OpenEditTest();
        }

        private void OpenNewTest()
        {
            // An empty id is what QcCilaTestEditForm receives for a new entry; OpenEditTest also
            // passes "" when the row has no QCTest_Id value.
            OpenQcTest("");
        }

        private void OpenEditTest()
        {
            DataRow row = SelectedRow();
            if (row == null)
            {
                MessageBox.Show(this, "یک ردیف را انتخاب کنید.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            OpenQcTest(Cell(row, "QCTest_Id"));
        }

        /// <summary>
        /// Opens the edit form modally and reloads only when it returns OK. Exceptions from
        /// creating or showing it are shown as a warning, and the list is left as it was.
        /// </summary>
        private void OpenQcTest(string id)
        {
            try
            {
                using (QcCilaTestEditForm f = new QcCilaTestEditForm(id ?? ""))
                {
                    if (f.ShowDialog(this) == DialogResult.OK)
                        Reload();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Copies the first table so that _source does not depend on the returned DataSet. A null
        /// result, a result with no tables or an exception all lead to an empty table, and
        /// ApplyFilter runs in every case.
        /// </summary>
        private void Reload()
        {
            try
            {
                DataSet ds = Facad.Facad.QCCILATestGetAllList();
                _source = ds != null && ds.Tables.Count > 0 ? ds.Tables[0].Copy() : new DataTable();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "خطا در خواندن جدول TEa: " + ex.Message, Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _source = new DataTable();
            }
            ApplyFilter();
        }

        private Panel BuildFooter()
        {
            Panel footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 72,
                BackColor = FigmaWindowsTheme.Paper,
                RightToLeft = RightToLeft.No,
                Padding = new Padding(24, 14, 24, 14)
            };
            // Draws a one-pixel separator along the footer's top edge.
            footer.Paint += (s, e) =>
            {
                using (Pen pen = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };

            _btnClose = new FigmaRoundedButton { Text = "بستن", Width = 100, Height = 44, Dock = DockStyle.Left, CornerRadius = 12 };
            FigmaWindowsTheme.ApplyGhostButton(_btnClose);
            _btnClose.Height = 44;
            _btnClose.Click += (s, e) => Close();

            _lblCount = new Label
            {
                Dock = DockStyle.Fill,
                Text = "",
                Font = FigmaWindowsTheme.Font(9F, FontStyle.Regular),
                ForeColor = FigmaWindowsTheme.TextSecondary,
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(_lblCount);
            // Because the label is added first, the close button docks first at the left and the
            // label fills the remaining width.
            footer.Controls.Add(_lblCount);

            footer.Controls.Add(_btnClose);
            return footer;
        }
    }
}
