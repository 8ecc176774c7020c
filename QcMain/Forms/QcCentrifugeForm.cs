/*
 * Records a centrifuge QC check over three fixed rows for speed, time and temperature. Each row
 * compares two values and judges the percentage bias against its own limit from the settings list.
 * The constructor builds the layout, and LoadData reserves a code under a random reserve id, sets
 * the date, reads the three limits and adds the fixed rows; RezervCodeRefresh receives the same id
 * when the form closes. Editing a cell recalculates that row. Save recalculates all rows and sends
 * exactly three pipe-separated strings, plus the form id, in one insert call.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Facad;
using QcMain.Controls;
using QcMain.Theme;

namespace QcMain.Forms
{
    /// <summary>
    /// QC سانتریفیوژ — کنترل دور/زمان/دما (بدون تنظیمات اولیه).
    /// </summary>
    public class QcCentrifugeForm : Form
    {
        private readonly string _insCode;
        private readonly string _insName;
        /// <summary>
        /// Form id sent with the insert; a null or blank constructor argument becomes "1".
        /// </summary>
        private readonly string _qcForm;
        /// <summary>
        /// Random per-form id shared by QCCentrifiugGetNextCode and the RezervCodeRefresh call on
        /// close.
        /// </summary>
        private readonly string _reserveId;
        private string _code = "";
        /// <summary>
        /// Percentage limits for the speed, time and temperature rows. A limit that fails to parse
        /// becomes NaN, as do all three when loading throws, and NaN makes Recalc skip the status.
        /// With no settings rows they stay 0, so every computed bias is Reject.
        /// </summary>
        private double _dorBias = 0, _timeBias = 0, _tempBias = 0;
        private FigmaPersianDateField _date;
        private DataGridView _grid;

        public QcCentrifugeForm(string instrumentCode, string instrumentName, string formId)
        {
            _insCode = instrumentCode;
            _insName = instrumentName;
            _qcForm = string.IsNullOrWhiteSpace(formId) ? "1" : formId;
            _reserveId = Guid.NewGuid().GetHashCode().ToString();

            Text = "سانتریفیوژ";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.Sizable;
            ClientSize = new Size(760, 480);
            MinimumSize = new Size(640, 400);
            Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Regular);
            BackColor = FigmaWindowsTheme.Paper;

            BuildUi();
            LoadData();

            FormClosing += delegate
            {
                try { Facad.Facad.RezervCodeRefresh("QCCentrifiug", _reserveId); } catch { }
            };
        }

        private void BuildUi()
        {
            FigmaModalHeader header = new FigmaModalHeader(
                "سانتریفیوژ",
                "کنترل دور، زمان و دما — بدون تنظیم اولیه روزانه",
                _insName ?? "");

            Panel footer = BuildFooter();

            Panel body = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24, 16, 24, 12),
                RightToLeft = RightToLeft.No
            };

            Label lblIns = new Label
            {
                Dock = DockStyle.Top, Height = 28,
                Text = "دستگاه: " + (_insName ?? _insCode),
                Font = FigmaWindowsTheme.Font(10f, FontStyle.Bold),
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(lblIns);

            Panel datePanel = new Panel { Dock = DockStyle.Top, Height = 72 };
            Label lblDate = new Label
            {
                Dock = DockStyle.Top, Height = 22, Text = "تاریخ",
                Font = FigmaWindowsTheme.Font(9f, FontStyle.Regular),
                ForeColor = FigmaWindowsTheme.TextTertiary,
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(lblDate);
            _date = new FigmaPersianDateField { Dock = DockStyle.Top, Height = 40 };
            datePanel.Controls.Add(_date);
            datePanel.Controls.Add(lblDate);

            // Rows can't be added or deleted, so the grid keeps exactly the three rows added in
            // LoadData, which Save relies on.
            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = Color.White,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RightToLeft = RightToLeft.Yes,
                Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Regular)
            };
            _grid.EnableHeadersVisualStyles = false;
            _grid.ColumnHeadersDefaultCellStyle.BackColor = FigmaWindowsTheme.NavActiveBg;
            _grid.ColumnHeadersHeight = 36;
            _grid.RowTemplate.Height = 36;
            // VType is read-only because Recalc reads its text to choose which limit applies.
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "VType", HeaderText = "نوع", ReadOnly = true, FillWeight = 22f });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "value1", HeaderText = "مقدار ۱", FillWeight = 20f });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "value2", HeaderText = "مقدار ۲", FillWeight = 20f });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "bias", HeaderText = "Bias", ReadOnly = true, FillWeight = 18f });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "status", HeaderText = "وضعیت", ReadOnly = true, FillWeight = 20f });
            // Header edits carry a negative row index and are ignored.
            _grid.CellEndEdit += delegate(object s, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex >= 0)
                    Recalc(_grid.Rows[e.RowIndex]);
            };

            body.Controls.Add(_grid);
            body.Controls.Add(datePanel);
            body.Controls.Add(lblIns);

            Controls.Add(body);
            Controls.Add(footer);
            Controls.Add(header);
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
            // A failed code call leaves _code empty; the date keeps the field's default if its
            // call fails.
            try { _code = Facad.Facad.QCCentrifiugGetNextCode(_reserveId); } catch { }
            try { _date.DateValue = Facad.Facad.GetDateTimeNow(); } catch { }
            try
            {
                DataSet ds = Facad.Facad.QCCentrifiugSettingGetAllList();
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    DataRow r = ds.Tables[0].Rows[0];
                    // Each limit is parsed separately, so one bad value only disables the status
                    // for its own row.
                    if (!double.TryParse(Convert.ToString(r["QCCentrifiugSetting_DorBias"]), out _dorBias)) _dorBias = double.NaN;
                    if (!double.TryParse(Convert.ToString(r["QCCentrifiugSetting_TimeBias"]), out _timeBias)) _timeBias = double.NaN;
                    if (!double.TryParse(Convert.ToString(r["QCCentrifiugSetting_TempBias"]), out _tempBias)) _tempBias = double.NaN;
                }
            }
            catch { _dorBias = _timeBias = _tempBias = double.NaN; }
            // The label text decides which limit a row uses; row order only affects the numbering
            // in Save.
            _grid.Rows.Add(new object[] { "کنترل دور", "", "", "", "" });
            _grid.Rows.Add(new object[] { "کنترل زمان", "", "", "", "" });
            _grid.Rows.Add(new object[] { "کنترل دما", "", "", "", "" });
        }

        /// <summary>
        /// Clears previous results, then computes bias as |value2 - value1| / value2 * 100. For
        /// example, 2950 and 3000 give 50 / 3000 * 100 ≈ 1.67, shown as two decimals, which is Ok
        /// against a speed limit of 2. It returns with blank cells when either value fails to parse
        /// or value2 is zero.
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
                // The limit defaults to speed. A label containing the word for time picks the time
                // limit; otherwise one containing the word for temperature picks the temperature
                // limit. Changing the row labels in LoadData changes which limit applies.
                string vType = Convert.ToString(row.Cells["VType"].Value) ?? "";
                double limit = _dorBias;
                if (vType.IndexOf("زمان", StringComparison.Ordinal) >= 0) limit = _timeBias;
                else if (vType.IndexOf("دما", StringComparison.Ordinal) >= 0) limit = _tempBias;
                // A NaN limit leaves the bias shown but the status blank.
                if (double.IsNaN(limit)) return;
                bool ok = bias < limit;
                row.Cells["status"].Value = ok ? "Ok" : "Reject";
                row.Cells["status"].Style.BackColor = ok ? FigmaWindowsTheme.Success : FigmaWindowsTheme.Error;
                row.Cells["status"].Style.ForeColor = Color.White;
            }
            catch { }
        }

        /// <summary>
        /// Runs no instrument, limit or empty-value checks. All three rows are recalculated and
        /// sent, blank values included.
        /// </summary>
        private void Save()
        {
            foreach (DataGridViewRow row in _grid.Rows)
                Recalc(row);
            string[] rows = new string[3];
            for (int i = 0; i < 3 && i < _grid.Rows.Count; i++)
            {
                DataGridViewRow row = _grid.Rows[i];
                // Entries are numbered from 1 and carry the row label, in the form
                // number|label|value1|value2|bias|status.
                rows[i] = (i + 1).ToString() + "|" +
                          (Convert.ToString(row.Cells["VType"].Value) ?? "") + "|" +
                          (Convert.ToString(row.Cells["value1"].Value) ?? "") + "|" +
                          (Convert.ToString(row.Cells["value2"].Value) ?? "") + "|" +
                          (Convert.ToString(row.Cells["bias"].Value) ?? "") + "|" +
                          (Convert.ToString(row.Cells["status"].Value) ?? "");
            }
            try
            {
                // ResetTransaction runs before the insert and again in finally, so it runs on
                // success, on a false result and on an exception.
                Facad.Facad.ResetTransaction();
                bool ok = Facad.Facad.QCCentrifiugInsert(_code, _date.DateValue, _insCode, _qcForm, rows);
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
