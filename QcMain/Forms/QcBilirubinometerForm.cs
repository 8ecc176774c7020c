/*
 * Collects bilirubinometer QC readings. Each grid row pairs an automatic reading with the device
 * reading, and the form works out a percentage bias and an Ok/Reject status against a limit loaded
 * from the settings list. The constructor builds the layout, then LoadData reserves a record code
 * under a random reserve id, sets the date and reads the bias limit; the same reserve id goes to
 * RezervCodeRefresh when the form closes. Editing a cell recalculates its row. Save recalculates
 * every row again, packs the non-empty ones into pipe-separated strings and sends them in one
 * insert call with the code, date and instrument code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Facad;
using QcMain.Controls;
using QcMain.Theme;

namespace QcMain.Forms
{
    /// <summary>
    /// QC بیلی‌روبینومتر — جدول مستقیم Bias.
    /// </summary>
    public class QcBilirubinometerForm : Form
    {
        private readonly string _insCode;
        private readonly string _insName;
        /// <summary>
        /// Random per-form id passed both to QCBilirubinometerGetNextCode and to RezervCodeRefresh
        /// on close, which ties the reserved code to this form instance.
        /// </summary>
        private readonly string _reserveId;
        /// <summary>
        /// Record code obtained in LoadData; it is set to empty when that call throws, and Save
        /// still sends it in that case.
        /// </summary>
        private string _code = "";
        /// <summary>
        /// Percentage limit for an Ok status: a row is Ok only when its bias is strictly below it.
        /// It stays 0 if the settings list has no rows, and since bias is never negative, every
        /// computed bias is then Reject.
        /// </summary>
        private double _biasLimit = 0;
        /// <summary>
        /// Set when reading or parsing the limit fails; Recalc then leaves status blank and Save
        /// refuses to insert.
        /// </summary>
        private bool _biasLoadFailed;
        private FigmaPersianDateField _date;
        private DataGridView _grid;
        private Label _lblIns;

        public QcBilirubinometerForm(string instrumentCode, string instrumentName)
        {
            _insCode = instrumentCode;
            _insName = instrumentName;
            _reserveId = Guid.NewGuid().GetHashCode().ToString();

            Text = "بیلی‌روبینومتر";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.Sizable;
            ClientSize = new Size(720, 520);
            MinimumSize = new Size(640, 420);
            Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Regular);
            BackColor = FigmaWindowsTheme.Paper;

            BuildUi();
            LoadData();

            // Runs on every close, including after a successful save, and swallows any error so
            // closing is never blocked by it.
            FormClosing += delegate
            {
                try { Facad.Facad.RezervCodeRefresh("QCBilirubinometer", _reserveId); } catch { }
            };
        }

        private void BuildUi()
        {
            FigmaModalHeader header = new FigmaModalHeader(
                "بیلی‌روبینومتر",
                "ثبت خوانش اتومات و بیلی‌روبین دستگاه",
                _insName ?? "");

            Panel footer = BuildFooter();

            Panel body = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24, 16, 24, 12),
                RightToLeft = RightToLeft.No
            };

            // Falls back to the instrument code when no name was given.
            _lblIns = new Label
            {
                Dock = DockStyle.Top,
                Height = 28,
                Text = "دستگاه: " + (_insName ?? _insCode),
                Font = FigmaWindowsTheme.Font(10f, FontStyle.Bold),
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(_lblIns);

            Panel datePanel = new Panel { Dock = DockStyle.Top, Height = 72, RightToLeft = RightToLeft.No };
            Label lblDate = new Label
            {
                Dock = DockStyle.Top, Height = 22, Text = "تاریخ",
                Font = FigmaWindowsTheme.Font(9f, FontStyle.Regular),
                ForeColor = FigmaWindowsTheme.TextTertiary,
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(lblDate);
            _date = new FigmaPersianDateField { Dock = DockStyle.Top, Height = 40 };
            // Among top-docked siblings the one added last is placed topmost, so the caption sits
            // above the date field. Likewise in body the instrument label ends up above the date
            // panel, and the Fill grid, added first, takes the remaining space.
            datePanel.Controls.Add(_date);
            datePanel.Controls.Add(lblDate);

            _grid = MakeGrid();
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "value1", HeaderText = "خوانش اتومات", FillWeight = 25f });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "value2", HeaderText = "خوانش بیلی", FillWeight = 25f });
            // Bias and status are read-only because Recalc writes them.
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "bias", HeaderText = "Bias", ReadOnly = true, FillWeight = 20f });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "status", HeaderText = "وضعیت", ReadOnly = true, FillWeight = 20f });
            // Recalculation happens only when an edit is committed; Save recalculates again to
            // cover values that never raised this event.
            _grid.CellEndEdit += Grid_CellEndEdit;

            body.Controls.Add(_grid);
            body.Controls.Add(datePanel);
            body.Controls.Add(_lblIns);

            // bottom-to-top: header, footer, body
            Controls.Add(body);
            Controls.Add(footer);
            Controls.Add(header);
        }

        private static DataGridView MakeGrid()
        {
            // AllowUserToAddRows keeps a trailing placeholder row that Save skips through
            // IsNewRow; rows the user deletes simply drop out of the save.
            return new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                AllowUserToAddRows = true,
                AllowUserToDeleteRows = true,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RightToLeft = RightToLeft.Yes,
                Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Regular),
                EnableHeadersVisualStyles = false,
                ColumnHeadersDefaultCellStyle = { BackColor = FigmaWindowsTheme.NavActiveBg },
                ColumnHeadersHeight = 36,
                RowTemplate = { Height = 32 }
            };
        }

        private Panel BuildFooter()
        {
            Panel footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 72,
                Padding = new Padding(24, 16, 24, 16)
            };
            footer.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(p, 0, 0, footer.Width, 0);
            };

            FigmaRoundedButton cancel = new FigmaRoundedButton { Text = "انصراف", Width = 88, Height = 42, Dock = DockStyle.Left };
            FigmaWindowsTheme.ApplyGhostButton(cancel);
            cancel.Click += delegate { Close(); };

            FigmaRoundedButton save = new FigmaRoundedButton { Text = "ثبت کنترل", Width = 140, Height = 42, Dock = DockStyle.Right };
            FigmaWindowsTheme.ApplyPrimaryButton(save);
            save.Click += delegate { Save(); };

            footer.Controls.Add(save);
            footer.Controls.Add(cancel);
            return footer;
        }

        private void LoadData()
        {
            // Each load step fails on its own: a failed code call leaves _code empty, and a failed
            // date call keeps the field's default date.
            try { _code = Facad.Facad.QCBilirubinometerGetNextCode(_reserveId); } catch { _code = ""; }
            try { _date.DateValue = Facad.Facad.GetDateTimeNow(); } catch { }
            try
            {
                DataSet ds = Facad.Facad.QCBilirubinometerSettingGetAllList();
                // Only the first row's bias column is used. If the table is missing or empty,
                // neither _biasLimit nor _biasLoadFailed changes.
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                    if (!double.TryParse(Convert.ToString(ds.Tables[0].Rows[0]["QCBilirubinometerSetting_Bias"]), out _biasLimit))
                        _biasLoadFailed = true;
            }
            catch { _biasLoadFailed = true; }
            // Adds a blank data row when the grid holds no rows, so there is a line to type into.
            if (_grid.Rows.Count == 0)
                _grid.Rows.Add(new object[] { "", "", "", "" });
        }

        private void Grid_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            // A negative index means the event did not come from a data row, so there is nothing
            // to recalculate.
            if (e.RowIndex < 0)
                return;
            DataGridViewRow row = _grid.Rows[e.RowIndex];
            Recalc(row);
        }

        /// <summary>
        /// Clears bias and status first so a row with missing or invalid input never keeps stale
        /// results. Bias is |value2 - value1| / value2 * 100, with value2 as the reference: value1
        /// 9.5 and value2 10 give 0.5 / 10 * 100 = 5, shown with two decimals, and with a limit of
        /// 10 the status is Ok. It returns early with blank cells when either value fails to parse
        /// in the current culture, or when value2 is zero, which would divide by zero.
        /// </summary>
        private void Recalc(DataGridViewRow row)
        {
            try
            {
                row.Cells["bias"].Value = "";
                row.Cells["status"].Value = "";
                row.Cells["status"].Style.BackColor = Color.Empty;
                row.Cells["status"].Style.ForeColor = Color.Empty;
                double v1;
                if (!double.TryParse(Convert.ToString(row.Cells["value1"].Value), out v1)) return;
                double v2;
                if (!double.TryParse(Convert.ToString(row.Cells["value2"].Value), out v2) || v2 == 0)
                    return;
                double bias = Math.Abs(v2 - v1) / v2 * 100;
                row.Cells["bias"].Value = bias.ToString("N2");
                // Bias is still shown when the limit is unavailable, but no status is judged.
                if (_biasLoadFailed) return;
                bool ok = bias < _biasLimit;
                row.Cells["status"].Value = ok ? "Ok" : "Reject";
                row.Cells["status"].Style.BackColor = ok ? FigmaWindowsTheme.Success : FigmaWindowsTheme.Error;
                row.Cells["status"].Style.ForeColor = Color.White;
            }
            catch { }
        }

        /// <summary>
        /// Checks the instrument and the limit first, then recalculates every row so the stored
        /// bias and status match the current values.
        /// </summary>
        private void Save()
        {
            if (string.IsNullOrWhiteSpace(_insCode))
            {
                MessageBox.Show(this, "دستگاه مشخص نیست.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_biasLoadFailed)
            {
                MessageBox.Show(this, "تنظیمات Bias بارگذاری نشد.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            List<string> rows = new List<string>();
            int idx = 0;
            foreach (DataGridViewRow row in _grid.Rows)
            {
                // Skips the placeholder row. Rows with both values blank are skipped too and don't
                // use up an index, so indexes run 0, 1, 2 over saved rows only. A row with just
                // one value is saved with blank bias and status.
                if (row.IsNewRow) continue;
                Recalc(row);
                string v1 = Convert.ToString(row.Cells["value1"].Value) ?? "";
                string v2 = Convert.ToString(row.Cells["value2"].Value) ?? "";
                if (string.IsNullOrWhiteSpace(v1) && string.IsNullOrWhiteSpace(v2))
                    continue;
                string bias = Convert.ToString(row.Cells["bias"].Value) ?? "";
                string status = Convert.ToString(row.Cells["status"].Value) ?? "";
                // Each entry reads index|value1|value2|bias|status, e.g. "0|9.5|10|5.00|Ok" for
                // the example in Recalc.
                rows.Add(idx.ToString() + "|" + v1 + "|" + v2 + "|" + bias + "|" + status);
                idx++;
            }
            if (rows.Count == 0)
            {
                MessageBox.Show(this, "حداقل یک ردیف مقدار وارد کنید.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                // ResetTransaction runs before the insert and again in finally, so it runs whether
                // the insert succeeds, returns false or throws.
                Facad.Facad.ResetTransaction();
                bool ok = Facad.Facad.QCBilirubinometerInsert(_code, _date.DateValue, _insCode, rows.ToArray());
                if (ok)
                {
                    Facad.Facad.ShowAlert("داده ها ثبت گردید", 0, this);
                    // Setting DialogResult lets the caller detect a successful save; closing still
                    // triggers the RezervCodeRefresh handler.
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                    MessageBox.Show(this, "ثبت انجام نشد. مقادیر را بررسی کنید.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "خطا در ثبت: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Facad.Facad.ResetTransaction();
            }
        }
    }
}
