/*
 * Records an ESR control run that compares manual readings with instrument readings, row by row.
 * The constructor reserves a code with a per-instance id and builds a grid whose bias and status
 * columns are computed. It then loads the next code, the date and the bias limit from settings,
 * and the id is handed back on close. Ending a cell edit recomputes that row. Save recomputes
 * every row again, then packs the non-empty rows into pipe-delimited strings for
 * QCESRReaderInsert.
 */
using System;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Theme;

namespace QcMain.Forms
{
    /// ثبت کنترل کیفی خوانش دستی و دستگاهی ESR
    public class QcEsrReaderForm : QcEntryFormBase
    {
        private readonly string _insCode;
        private readonly string _reserveId;
        /// <summary>
        /// Bias limit from the first settings row. A row is Ok only when its bias is strictly below
        /// this value.
        /// </summary>
        private double _biasLimit;
        /// <summary>
        /// Set when the settings fetch throws or the value does not parse. While set, statuses are
        /// left blank and Save refuses to run.
        /// </summary>
        private bool _biasLoadFailed;
        private FigmaPersianDateField _date;
        private DataGridView _grid;
        private string _code = "";

        public QcEsrReaderForm(string instrumentCode, string instrumentName)
            : base("ESR Reader", "مقایسه خوانش دستی و دستگاهی سرعت رسوب", instrumentName ?? "", new System.Drawing.Size(780, 560))
        {
            _insCode = instrumentCode;
            _reserveId = Guid.NewGuid().GetHashCode().ToString();
            BuildUi(instrumentName);
            LoadData();
            FormClosing += (s, e) =>
            {
                try { Facad.Facad.RezervCodeRefresh("QCESRReader", _reserveId); } catch { }
            };
        }

        private void BuildUi(string instrumentName)
        {
            _date = new FigmaPersianDateField { Height = 40 };
            _grid = MakeEntryGrid(true);
            _grid.Columns.Add(TextColumn("value1", "خوانش دستی", 26, false));
            _grid.Columns.Add(TextColumn("value2", "خوانش دستگاهی", 26, false));
            _grid.Columns.Add(TextColumn("bias", "Bias %", 24, true));
            _grid.Columns.Add(TextColumn("status", "وضعیت", 24, true));
            // Row index -1 is the header, and the new-row placeholder holds no data, so both are
            // skipped.
            _grid.CellEndEdit += (s, e) =>
            {
                if (e.RowIndex >= 0 && !_grid.Rows[e.RowIndex].IsNewRow)
                    Recalculate(_grid.Rows[e.RowIndex]);
            };

            var inst = MakeTextBox();
            inst.Text = instrumentName ?? _insCode;
            inst.ReadOnly = true;
            inst.BackColor = FigmaWindowsTheme.PageBg;

            Body.Controls.Add(_grid);
            Body.Controls.Add(Row(66, Field("تاریخ", _date, 40), Field("دستگاه", inst, 40)));
        }

        private void LoadData()
        {
            try { _code = Facad.Facad.QCESRReaderGetNextCode(_reserveId); } catch { _code = ""; }
            try { _date.DateValue = Facad.Facad.GetDateTimeNow(); } catch { }
            try
            {
                var ds = Facad.Facad.QCESRReaderSettingGetAllList();
                // If the table exists but has no rows, neither the limit nor the failure flag
                // changes.
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                    if (!double.TryParse(Convert.ToString(ds.Tables[0].Rows[0]["QCESRReaderSetting_Bias"]), out _biasLimit))
                        _biasLoadFailed = true;
            }
            catch
            {
                _biasLoadFailed = true;
            }
        }

        private void Recalculate(DataGridViewRow row)
        {
            double value1 = ParseCell(row, "value1");
            double value2 = ParseCell(row, "value2");
            // The instrument reading is the denominator, so a zero value clears bias and status
            // instead of dividing by zero.
            if (value2 == 0) { row.Cells["bias"].Value = ""; PaintStatusCell(row.Cells["status"], ""); return; }

            // Example: manual 20 and instrument 25 give |25-20|/25*100 = 20.00. With a limit of 10
            // that row is Reject, and a bias exactly equal to the limit is also Reject.
            double bias = Math.Abs(value2 - value1) / value2 * 100.0;
            row.Cells["bias"].Value = bias.ToString("N2");
            PaintStatusCell(row.Cells["status"], _biasLoadFailed ? "" : (bias < _biasLimit ? "Ok" : "Reject"));
        }

        protected override bool Save()
        {
            if (string.IsNullOrWhiteSpace(_insCode)) { Warn("دستگاه مشخص نیست."); return false; }
            if (_biasLoadFailed) { Warn("تنظیمات Bias بارگذاری نشد."); return false; }

            var list = new System.Collections.Generic.List<string>();
            int idx = 0;
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.IsNewRow) continue;
                // Each row is recomputed first, so the saved bias and status match the current
                // values even if no edit event fired.
                Recalculate(row);
                var value1 = Convert.ToString(row.Cells["value1"].Value) ?? "";
                var value2 = Convert.ToString(row.Cells["value2"].Value) ?? "";
                // Rows with both readings blank are dropped. idx advances only for kept rows, so
                // saved indices run 0, 1, 2 without gaps.
                if (string.IsNullOrWhiteSpace(value1) && string.IsNullOrWhiteSpace(value2)) continue;
                // Record layout is index|manual|instrument|bias|status, for example
                // "0|20|25|20.00|Reject", with status taken from the status cell's value.
                list.Add(idx + "|" + value1 + "|" + value2 + "|" + Convert.ToString(row.Cells["bias"].Value) +
                         "|" + Convert.ToString(row.Cells["status"].Value));
                idx++;
            }

            if (list.Count == 0) { Warn("حداقل یک ردیف مقدار وارد کنید."); return false; }
            if (!Facad.Facad.QCESRReaderInsert(_code, _date.DateValue, _insCode, list.ToArray()))
            {
                SaveFailed();
                return false;
            }
            return true;
        }
    }
}
