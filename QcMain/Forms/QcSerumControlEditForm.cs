/*
 * Edits one serum-control catalog item in a fixed-size dialog. The constructor builds the header,
 * the field row, the test grid and the footer, then LoadExisting fills them from the item and from
 * three Facad queries. The grid is filled in two passes, the lab's rows first and catalog-only
 * rows after, and a shared key set keeps each test code and method pair to one row. The Save
 * button commits the cell being edited, then Save turns every grid row into a pipe-joined string
 * and sends the same list to two updates, bracketed by transaction resets. A false result keeps
 * the dialog open with a warning.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Models;
using QcMain.Services;
using QcMain.Theme;

namespace QcMain.Forms
{
    /// <summary>
    /// ویرایش سرم کنترل آزمایشگاه: مشخصات، سطح، تاریخ‌ها و تست‌ها (واحد، هدف، حدود، 2SD، CV و Bias).
    /// </summary>
    public class QcSerumControlEditForm : Form
    {
        /// <summary>
        /// The item being edited; its serial, company and form id identify the record in every
        /// query and in both updates.
        /// </summary>
        private readonly QcSerumControlCatalog.Item _item;
        private readonly string _labCode;
        /// <summary>
        /// _type and _sd are not editable here. Both are replaced by the definition row whose
        /// company equals the item's company and are written back as read; _sd stays empty when no
        /// such row is found.
        /// </summary>
        private string _type;
        private string _sd = "";

        private FigmaTextBox _txtName;
        private FigmaComboBox _cboLevel;
        private FigmaPersianDateField _dateStart;
        private FigmaPersianDateField _dateEnd;
        private FigmaTextBox _txtDescription;
        private DataGridView _grid;

        public QcSerumControlEditForm(QcSerumControlCatalog.Item item)
        {
            _item = item ?? throw new ArgumentNullException("item");
            // Read once here and used by the two lab-scoped queries in LoadExisting.
            _labCode = Facad.Facad.GetLabCode();
            _type = item.Type ?? "";

            Text = "ویرایش سرم کنترل";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(960, 680);
            Font = FigmaWindowsTheme.Font(9.5f);
            BackColor = FigmaWindowsTheme.Paper;

            BuildUi();
            LoadExisting();
        }

        private void BuildUi()
        {
            // Falls back to the company code when no display name is set.
            string company = string.IsNullOrWhiteSpace(_item.CompanyName) ? _item.Company : _item.CompanyName;
            var header = new FigmaModalHeader(Text,
                "سریال " + _item.Serial + "  ·  " + company + "  ·  " + _item.FormTitle, _item.FormTitle);
            var footer = BuildFooter();

            var body = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24, 12, 24, 12),
                RightToLeft = RightToLeft.No,
                BackColor = FigmaWindowsTheme.Paper
            };

            _txtName = new FigmaTextBox();
            _cboLevel = new FigmaComboBox();
            // Only levels 1 to 3 are listed, at indexes 0 to 2; LoadExisting and Save both rely on
            // index = level − 1.
            for (int i = 1; i <= 3; i++)
                _cboLevel.Add(QcLevelDisplay.Format(i));
            _dateStart = new FigmaPersianDateField();
            _dateEnd = new FigmaPersianDateField();
            _txtDescription = new FigmaTextBox();

            // EditOnEnter with single-cell selection lets a value be typed as soon as a cell is
            // reached.
            _grid = new DataGridView { AutoGenerateColumns = false, EditMode = DataGridViewEditMode.EditOnEnter };
            var gridCard = FigmaTableGrid.Wrap(_grid);
            _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            // Columns must stay in this order: AddTests fills rows by position with Rows.Add,
            // while Save reads cells by these names, so moving or renaming one breaks either
            // loading or saving. The first three identify the test and are read-only.
            AddColumn("TestCode", "کد", 8, true);
            AddColumn("TestName", "تست", 16, true);
            AddColumn("Metude", "روش", 12, true);
            AddColumn("Unit", "واحد", 9, false);
            AddColumn("Target", "هدف", 9, false);
            AddColumn("Min", "حداقل", 9, false);
            AddColumn("Max", "حداکثر", 9, false);
            AddColumn("SD", "2SD", 8, false);
            AddColumn("CV", "CV %", 8, false);
            AddColumn("Bias", "Bias %", 8, false);
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Active", HeaderText = "فعال", Width = 56 });
            // Hidden column that carries each row's order into the saved string.
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Order", Visible = false });

            var testsTitle = FigmaWindowsTheme.MakeFieldLabel("تست‌های سرم — ردیف تست را انتخاب و مقادیر را تکمیل کنید");
            testsTitle.Height = 34;
            testsTitle.TextAlign = ContentAlignment.BottomLeft;

            // Top-docked controls stack with the last one added at the top: the field row ends
            // highest, then the description, then the grid title, and the grid fills what is left.
            body.Controls.Add(gridCard);
            body.Controls.Add(testsTitle);
            body.Controls.Add(Row(new FigmaLabeledField("توضیحات", _txtDescription).Host));
            body.Controls.Add(Row(
                new FigmaLabeledField("نام سرم", _txtName).Host,
                new FigmaLabeledField("سطح", _cboLevel).Host,
                new FigmaLabeledField("تاریخ شروع", _dateStart).Host,
                new FigmaLabeledField("تاریخ پایان", _dateEnd).Host));

            // The header is added last so it docks above the body; the footer takes the bottom
            // strip.
            Controls.Add(body);
            Controls.Add(footer);
            Controls.Add(header);
        }

        private void AddColumn(string name, string header, float weight, bool readOnly)
        {
            var col = FigmaTableGrid.Column(name, header, weight);
            col.ReadOnly = readOnly;
            // Not sortable, so a header click cannot reorder the rows between loading and saving.
            col.SortMode = DataGridViewColumnSortMode.NotSortable;
            if (readOnly) col.DefaultCellStyle.ForeColor = FigmaWindowsTheme.TextSecondary;
            _grid.Columns.Add(col);
        }

        /// <summary>
        /// Lays the cells out in one row of equal-percentage columns; with four cells each gets
        /// 25%.
        /// </summary>
        private static Control Row(params Control[] cells)
        {
            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 72,
                ColumnCount = cells.Length,
                RowCount = 1,
                RightToLeft = RightToLeft.Yes,
                BackColor = Color.Transparent
            };
            for (int i = 0; i < cells.Length; i++)
            {
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / cells.Length));
                // Only the gaps between neighbours get an 8-pixel margin on each side, so the
                // outer edges of the first and last cell stay flush with the row.
                cells[i].Margin = new Padding(i == 0 ? 0 : 8, 0, i == cells.Length - 1 ? 0 : 8, 0);
                table.Controls.Add(cells[i], i, 0);
            }
            return table;
        }

        private Panel BuildFooter()
        {
            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 72,
                RightToLeft = RightToLeft.No,
                Padding = new Padding(24, 16, 24, 16)
            };
            // Draws a one-pixel divider along the footer's top edge.
            footer.Paint += (s, e) =>
            {
                using (var pen = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };

            var btnCancel = new FigmaRoundedButton { Text = "انصراف", Width = 88, Height = 42, Dock = DockStyle.Left };
            FigmaWindowsTheme.ApplyGhostButton(btnCancel);
            btnCancel.Click += (s, e) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            var btnSave = new FigmaRoundedButton { Text = "ذخیره", Width = 128, Height = 42, Dock = DockStyle.Right };
            FigmaWindowsTheme.ApplyPrimaryButton(btnSave);
            btnSave.Click += (s, e) =>
            {
                // EndEdit commits the value still in an editing cell; without it the last typed
                // value would not be in the grid when Save reads it.
                _grid.EndEdit();
                if (!Save())
                {
                    MessageBox.Show(this, "ذخیره سرم کنترل انجام نشد. مقادیر را بررسی کنید.", Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                DialogResult = DialogResult.OK;
                Close();
            };

            footer.Controls.Add(btnSave);
            footer.Controls.Add(btnCancel);
            // Escape triggers the cancel button.
            CancelButton = btnCancel;
            return footer;
        }

        private void LoadExisting()
        {
            _txtName.Text = _item.Name ?? "";
            _txtDescription.Text = _item.Description ?? "";
            _dateStart.SetDate(_item.StartDate, false);
            // An end date of "//" is not handed to the date field, which then keeps whatever it
            // shows by default.
            if (_item.EndDate != "//") _dateEnd.SetDate(_item.EndDate, false);
            int level;
            // The level is parsed after converting digits to Latin: "۲" becomes "2" and selects
            // index 1. Any other value, such as an empty string or "4", is appended as a fourth
            // entry and selected, so Save sees an index of 3 or more and writes the item's stored
            // level back.
            if (int.TryParse(FigmaWindowsTheme.ToLatinDigits(_item.Level ?? ""), out level) && level >= 1 && level <= 3)
                _cboLevel.SelectedIndex = level - 1;
            else
                _cboLevel.SelectedIndex = _cboLevel.Add(_item.Level ?? "");

            // type and SD of the shared serum definition are kept as they are
            DataTable master = Table(Facad.Facad.SerumControlGetKhastListByLabcode(_item.Serial, _labCode, _item.FormId));
            // Only the row for this item's company counts; if several match, the last one read
            // wins.
            if (master != null)
                foreach (DataRow r in master.Rows)
                    if (QcSerumControlCatalog.Cell(r, "SerumControl_Company") == _item.Company)
                    {
                        _type = QcSerumControlCatalog.Cell(r, "SerumControl_Type");
                        _sd = QcSerumControlCatalog.Cell(r, "SerumControl_SD");
                    }

            // the lab's tests of the serum, then the serum's own tests that the lab has not taken (inactive ones)
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddTests(Table(Facad.Facad.SerumControlInLabGetKhastListByTest(_labCode, _item.Serial, _item.Company, _item.FormId)), seen);
            // Number of rows from the lab's own list, not counting the placeholder new row when
            // the grid shows one; rows past this index come from the catalog list only.
            int taken = _grid.Rows.Count - (_grid.AllowUserToAddRows ? 1 : 0);
            AddTests(Table(Facad.Facad.SerumControlGetKhastListByTest(_item.Serial, _item.Company)), seen);
            for (int i = taken; i < _grid.Rows.Count; i++)
                if (!_grid.Rows[i].IsNewRow) _grid.Rows[i].Cells["Active"].Value = false;
        }

        /// <summary>
        /// Appends one grid row per source row, skipping rows with no test code and any
        /// code-and-method pair already in seen, so the first list to supply a pair wins.
        /// </summary>
        private void AddTests(DataTable tests, HashSet<string> seen)
        {
            if (tests == null) return;
            foreach (DataRow r in tests.Rows)
            {
                string code = QcSerumControlCatalog.Cell(r, "SerumControlTest_TestCode");
                string metude = QcSerumControlCatalog.Cell(r, "SerumControlTest_Metude");
                // The key joins code and method with a unit-separator character, so code "AB" with
                // method "C" and code "A" with method "BC" give different keys; comparison ignores
                // case.
                if (code.Length == 0 || !seen.Add(code + "\u001F" + metude)) continue;
                string name = Facad.Facad.TestGetShortTestNameByCode(code);
                // The lab's own order takes precedence over the catalog order; when both are blank
                // the current row count is used so the row still gets a value.
                string order = QcSerumControlCatalog.Cell(r, "SerumControlInLabTest_Order");
                if (order.Length == 0) order = QcSerumControlCatalog.Cell(r, "SerumControlTest_Order");
                _grid.Rows.Add(code, name, metude,
                    QcSerumControlCatalog.Cell(r, "SerumControlTest_Unit"),
                    QcSerumControlCatalog.Cell(r, "SerumControlTest_Target"),
                    QcSerumControlCatalog.Cell(r, "SerumControlTest_Min"),
                    QcSerumControlCatalog.Cell(r, "SerumControlTest_Max"),
                    QcSerumControlCatalog.Cell(r, "SerumControlTest_2SD"),
                    QcSerumControlCatalog.Cell(r, "SerumControlTest_CV"),
                    QcSerumControlCatalog.Cell(r, "SerumControlTest_Bias"),
                    QcSerumControlCatalog.ParseBool(QcSerumControlCatalog.Cell(r, "SerumControlTest_Active")),
                    order.Length > 0 ? order : _grid.Rows.Count.ToString());
            }
        }

        /// <summary>
        /// Returns the first table of the set, or null when the set is null or has no tables; every
        /// caller checks for null.
        /// </summary>
        private static DataTable Table(DataSet ds)
        {
            return ds != null && ds.Tables.Count > 0 ? ds.Tables[0] : null;
        }

        /// <summary>Writes the serum (its definition and the lab's copy) with its tests; false when the database refused.</summary>
        public bool Save()
        {
            // Each row becomes eleven pipe-separated fields in column order, e.g.
            // "C1|M|mg/dl|95.5|90|101|5|2.6|1.2|True|3". Numeric fields go through Number and text
            // fields through Cell; Active becomes "True" only when the cell holds boolean true, so
            // unchecked or null gives "False".
            var tests = new List<string>();
            foreach (DataGridViewRow r in _grid.Rows)
                tests.Add(string.Join("|",
                    Cell(r, "TestCode"), Cell(r, "Metude"), Cell(r, "Unit"),
                    Number(r, "Target"), Number(r, "Min"), Number(r, "Max"), Number(r, "SD"), Number(r, "CV"), Number(r, "Bias"),
                    Equals(r.Cells["Active"].Value, true) ? "True" : "False",
                    Cell(r, "Order")));
            string[] testList = tests.ToArray();

            // Index 0 to 2 maps to "1" to "3"; no selection, or the extra entry added for a
            // non-standard level, keeps the item's stored level.
            string level = _cboLevel.SelectedIndex >= 0 && _cboLevel.SelectedIndex < 3
                ? (_cboLevel.SelectedIndex + 1).ToString()
                : (_item.Level ?? "");
            string start = _dateStart.DateValue;
            string end = _dateEnd.DateValue;
            string isDefault = _item.IsDefault ? "True" : "False";
            string name = _txtName.Text.Trim();
            string des = _txtDescription.Text.Trim();

            try
            {
                // The transaction state is reset before the writes and again in finally, so it is
                // reset whether an update returns false or throws; an exception still reaches the
                // caller. Because of &&, the lab-copy update runs only when the definition update
                // returned true.
                Facad.Facad.ResetTransaction();
                return Facad.Facad.SerumControlUpdate(_item.Serial, level, name, _item.Company, _type, start, end, _sd,
                           isDefault, _item.FormId, des, _item.Serial, testList)
                       && Facad.Facad.SerumControlInLabUpdate(_item.Serial, _item.Company, level, start, end, isDefault,
                           _item.FormId, des, _item.Serial, _item.Company, testList);
            }
            finally
            {
                Facad.Facad.ResetTransaction();
            }
        }

        private static string Cell(DataGridViewRow row, string column)
        {
            // Null cell values become an empty string; every value is trimmed.
            return (Convert.ToString(row.Cells[column].Value) ?? "").Trim();
        }

        private static string Number(DataGridViewRow row, string column)
        {
            // Converts digits to Latin and slashes to dots, so "۹۵/۵" becomes "95.5"; an empty
            // cell stays empty.
            return FigmaWindowsTheme.ToLatinDigits(Cell(row, column)).Replace("/", ".");
        }
    }
}
