/*
 * Lets the user pick a test and a control serum for one instrument, then loads that serum's
 * target, SD and limits and lists recent QC values from a start date in a checkbox grid. The
 * values are also plotted as z-scores on a Levey-Jennings chart, with summary statistics shown
 * underneath. The checked rows can be saved as the fixed data set, either as a new record or as an
 * update. The constructor fills the combo boxes while _loading blocks their change handlers, and
 * the first load waits for Shown. OnSelectionChanged then pre-fills any saved start date and calls
 * Search, which needs LoadSerumLimits to succeed before LoadValues runs. Save reads the checked
 * IDs, checks the database for an existing record, and inserts or updates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Facad;
using QcMain.Controls;
using QcMain.Models;
using QcMain.Theme;

namespace QcMain.Forms
{
    /// <summary>
    /// فرم «داده‌های تثبیت‌شده».
    /// </summary>
    public class QcFixDataForm : Form
    {
        /// <summary>
        /// These column names are used when the grid is built and again in SelectedIdList to read
        /// each row's checkbox and ID.
        /// </summary>
        private const string ColActive = "Active";
        private const string ColId = "Id";

        /// <summary>
        /// This is the instrument code from instrument[0], or an empty string when the array is
        /// null or empty, and every data call receives it.
        /// </summary>
        private readonly string _insCode;
        private readonly string _insCaption;
        private readonly string _qcForm;

        /// <summary>
        /// The lab code is read once, when the form is constructed, and passed to the serum-limit
        /// and QC-value queries.
        /// </summary>
        private readonly string _labCode = Facad.Facad.GetLabCode();

        private FigmaComboBox _cboTest, _cboSerum;
        private FigmaPersianDateField _txtDate;
        private NumericUpDown _numCount;
        private FigmaRoundedButton _btnSave;
        private DataGridView _grid;
        private FigmaLeveyJenningsChart _chart;
        private Label _lblStats;

        /// <summary>
        /// LoadSerumLimits fills these before LoadValues reads them. _target and _sd drive bias and
        /// z-scores, _min and _max only appear in the stats text, and _tea feeds the SM figure.
        /// </summary>
        private double _target, _sd, _min, _max, _tea;
        /// <summary>
        /// This is true only while the constructor fills the combo boxes, so setting SelectedIndex
        /// there does not start a query before the form is shown.
        /// </summary>
        private bool _loading;

        public QcFixDataForm(string[] instrument, string[] serums, string[] tests, string qcForm)
        {
            // The instrument array is read by position: index 0 is the code and index 1 is the
            // caption, and the caption falls back to the code.
            _insCode = instrument != null && instrument.Length > 0 ? instrument[0] : "";
            _insCaption = instrument != null && instrument.Length > 1 ? instrument[1] : _insCode;
            _qcForm = qcForm;

            Text = "داده‌های تثبیت‌شده";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            Size = new Size(1180, 720);
            MinimumSize = new Size(960, 600);
            Font = FigmaWindowsTheme.Font(9.5f);
            BackColor = FigmaWindowsTheme.PageBg;
            DoubleBuffered = true;

            BuildUi();

            _loading = true;
            // A null tests or serums array adds no items, and a combo box with no items leaves its
            // selection null, which every action checks.
            foreach (string t in tests ?? new string[0]) _cboTest.Add(ToItem(t));
            foreach (string s in serums ?? new string[0]) _cboSerum.Add(ToItem(s));
            if (_cboTest.Count > 0) _cboTest.SelectedIndex = 0;
            if (_cboSerum.Count > 0) _cboSerum.SelectedIndex = 0;
            _loading = false;

            // The first load waits for Shown, so its queries and any warning boxes run only once
            // the form is visible.
            Shown += (s, e) => OnSelectionChanged();
        }

        private static QcNamedItem ToItem(string pair)
        {
            // Items arrive as "id|title", so "12|Glucose" gives Id "12" and Title "Glucose". A
            // string without '|' uses the whole text for both, and null gives empty values.
            string[] p = (pair ?? "").Split('|');
            return new QcNamedItem(p[0], p.Length > 1 ? p[1] : p[0]);
        }

        private void BuildUi()
        {
            FigmaModalHeader header = new FigmaModalHeader(
                "داده‌های تثبیت‌شده",
                "داده‌هایی را که مبنای محاسبه قرار می‌گیرند انتخاب و ثبت کنید.",
                _insCaption);

            // ---------------------------------------------------------
            // ردیف فیلترها
            // ---------------------------------------------------------
            TableLayoutPanel filterRow = new TableLayoutPanel
            {
                Dock = DockStyle.Top, Height = 92, ColumnCount = 5, RowCount = 1,
                BackColor = FigmaWindowsTheme.Paper, Padding = new Padding(18, 8, 18, 8),
                RightToLeft = RightToLeft.Yes
            };
            // The two percentage columns share whatever width is left after the three fixed
            // columns, which take 440 pixels together.
            filterRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
            filterRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
            filterRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            filterRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            filterRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));

            _cboTest = new FigmaComboBox();
            // Changing either combo box resets the date and reloads through OnSelectionChanged.
            _cboTest.SelectedIndexChanged += (s, e) => { if (!_loading) OnSelectionChanged(); };
            _cboSerum = new FigmaComboBox();
            _cboSerum.SelectedIndexChanged += (s, e) => { if (!_loading) OnSelectionChanged(); };
            _txtDate = new FigmaPersianDateField();
            _numCount = new NumericUpDown
            {
                Minimum = 1, Maximum = 1000, Value = 20,
                Font = FigmaWindowsTheme.Font(10f),
                TextAlign = HorizontalAlignment.Center
            };
            FigmaRoundedButton btnSearch = new FigmaRoundedButton { Text = "جستجو" };
            FigmaWindowsTheme.ApplyGhostButton(btnSearch);
            // Search reloads with the current date and count, and unlike a selection change it
            // does not reset the date.
            btnSearch.Click += (s, e) => Search();

            filterRow.Controls.Add(Wrap("تست", _cboTest), 0, 0);
            filterRow.Controls.Add(Wrap("سرم کنترل", _cboSerum), 1, 0);
            filterRow.Controls.Add(Wrap("تاریخ از", _txtDate), 2, 0);
            filterRow.Controls.Add(Wrap("تعداد داده جهت نمایش", _numCount), 3, 0);
            filterRow.Controls.Add(Wrap(" ", btnSearch), 4, 0);

            // ---------------------------------------------------------
            // جدول مقادیر و نمودار
            // ---------------------------------------------------------
            TableLayoutPanel body = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1,
                Padding = new Padding(18, 12, 18, 8),
                RightToLeft = RightToLeft.Yes
            };
            // The grid column is fixed at 360 pixels and the chart takes the rest of the width.
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 360));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            _grid = BuildGrid();
            Panel gridCard = Card(_grid);
            body.Controls.Add(gridCard, 0, 0);

            Panel chartHost = new Panel
            {
                Dock = DockStyle.Fill, BackColor = FigmaWindowsTheme.Paper,
                Padding = new Padding(8)
            };
            _chart = new FigmaLeveyJenningsChart { Dock = DockStyle.Fill };
            _lblStats = new Label
            {
                Dock = DockStyle.Bottom, Height = 56, Font = FigmaWindowsTheme.Font(9f),
                ForeColor = FigmaWindowsTheme.TextSecondary,
                RightToLeft = RightToLeft.No,
                TextAlign = ContentAlignment.MiddleLeft
            };
            chartHost.Controls.Add(_chart);
            // The Fill-docked chart takes the space left above the 56-pixel stats label docked at
            // the bottom.
            chartHost.Controls.Add(_lblStats);
            Panel chartCard = Card(chartHost);
            body.Controls.Add(chartCard, 1, 0);

            // ---------------------------------------------------------
            // فوتر: نوار دکمه‌های پایین
            // ---------------------------------------------------------
            Panel footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 72,
                BackColor = FigmaWindowsTheme.Paper,
                RightToLeft = RightToLeft.No,
                Padding = new Padding(24, 14, 24, 14)
            };
            // Draws a one-pixel border line along the top edge of the footer.
            footer.Paint += (s, e) =>
            {
                using (Pen p = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(p, 0, 0, footer.Width, 0);
            };

            _btnSave = new FigmaRoundedButton
            {
                Text = "ثبت داده‌های تثبیت‌شده",
                Width = 210,
                Height = 44,
                Dock = DockStyle.Right
            };
            FigmaWindowsTheme.ApplyPrimaryButton(_btnSave);
            _btnSave.Click += (s, e) => Save();

            FigmaRoundedButton btnClose = new FigmaRoundedButton { Text = "بستن", Width = 100, Height = 44, Dock = DockStyle.Left };
            FigmaWindowsTheme.ApplyGhostButton(btnClose);
            btnClose.Click += (s, e) => Close();

            footer.Controls.Add(_btnSave);
            footer.Controls.Add(btnClose);
            // Setting CancelButton lets Escape close the form through the same button.
            CancelButton = btnClose;

            // ---------------------------------------------------------
            // ترتیب قرارگیری لایه‌ها
            // ---------------------------------------------------------
            Controls.Add(body);
            Controls.Add(filterRow);
            Controls.Add(footer);
            Controls.Add(header);
        }

        private DataGridView BuildGrid()
        {
            // Only the checkbox column can be edited: the other columns are read-only and rows
            // cannot be added or deleted.
            DataGridView grid = new DataGridView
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
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RightToLeft = RightToLeft.Yes,
                Font = FigmaWindowsTheme.Font(9f),
                RowTemplate = { Height = 32 },
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = FigmaWindowsTheme.TableHeaderBg,
                    ForeColor = FigmaWindowsTheme.TextSecondary,
                    Font = FigmaWindowsTheme.Font(8.5f, FontStyle.Bold),
                    Alignment = DataGridViewContentAlignment.MiddleCenter,
                    SelectionBackColor = FigmaWindowsTheme.TableHeaderBg,
                    SelectionForeColor = FigmaWindowsTheme.TextSecondary
                },
                ColumnHeadersHeight = 36,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Font = FigmaWindowsTheme.Font(9f),
                    BackColor = FigmaWindowsTheme.Paper,
                    ForeColor = FigmaWindowsTheme.TextPrimary,
                    SelectionBackColor = FigmaWindowsTheme.PrimarySoft,
                    SelectionForeColor = FigmaWindowsTheme.TextPrimary,
                    Alignment = DataGridViewContentAlignment.MiddleCenter
                },
                GridColor = FigmaWindowsTheme.Border,
                Columns =
                {
                    new DataGridViewCheckBoxColumn { Name = ColActive, HeaderText = "", FillWeight = 30 },
                    new DataGridViewTextBoxColumn { Name = ColId, HeaderText = "ID", ReadOnly = true, FillWeight = 60 },
                    new DataGridViewTextBoxColumn { Name = "Date", HeaderText = "تاریخ", ReadOnly = true, FillWeight = 80 },
                    new DataGridViewTextBoxColumn { Name = "Run", HeaderText = "Run", ReadOnly = true, FillWeight = 40 },
                    new DataGridViewTextBoxColumn { Name = "Value", HeaderText = "مقدار", ReadOnly = true, FillWeight = 60 }
                }
            };
            return grid;
        }

        /// <summary>
        /// The card pads its content by one pixel and has the theme paint a rounded card with
        /// radius 12 behind it.
        /// </summary>
        private static Panel Card(Control content)
        {
            Panel card = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = FigmaWindowsTheme.Paper,
                Padding = new Padding(1),
                Margin = new Padding(6)
            };
            card.Paint += (s, e) =>
            {
                FigmaWindowsTheme.PaintCard(e.Graphics, card.ClientRectangle, 12);
            };
            // This overrides any Dock the content already had, so the content always fills the
            // card.
            content.Dock = DockStyle.Fill;
            card.Controls.Add(content);
            return card;
        }

        /// <summary>
        /// Both the caption and the field dock to the top, and because the label is added last it
        /// is placed above the field.
        /// </summary>
        private static Panel Wrap(string caption, Control field)
        {
            Panel p = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6, 2, 6, 2), RightToLeft = RightToLeft.No };
            Label lbl = new Label
            {
                Dock = DockStyle.Top, Height = 22,
                Text = caption,
                Font = FigmaWindowsTheme.Font(9f, FontStyle.Bold),
                ForeColor = FigmaWindowsTheme.TextTertiary,
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(lbl);
            field.Dock = DockStyle.Top; field.Height = 40;
            p.Controls.Add(field); p.Controls.Add(lbl);
            return p;
        }

        /// <summary>
        /// These return null when nothing is selected or the item is not a QcNamedItem, which is
        /// why each action checks both before querying.
        /// </summary>
        private QcNamedItem SelectedTest { get { return _cboTest.SelectedItem as QcNamedItem; } }
        private QcNamedItem SelectedSerum { get { return _cboSerum.SelectedItem as QcNamedItem; } }

        // ------------------------------------------------------------------
        // منطق کاربردی
        // ------------------------------------------------------------------
        private void OnSelectionChanged()
        {
            if (SelectedTest == null || SelectedSerum == null) return;
            // The date and button caption are reset first. If no saved record is found, or the
            // lookup throws, the form stays in new-record state and LoadSerumLimits can then fill
            // in the serum's own start date.
            _txtDate.DateValue = "";
            _btnSave.Text = "ثبت داده‌های تثبیت‌شده";
            try
            {
                // When a fixed-data record already exists, its start date is pre-filled and the
                // button switches to edit wording. Any exception here is ignored and Search still
                // runs.
                DataSet ds = Facad.Facad.QCSerumFixDataGetKhastList(SelectedSerum.Id, _insCode, SelectedTest.Id, _qcForm);
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    _txtDate.DateValue = Convert.ToString(ds.Tables[0].Rows[0]["SerumFixData_StartDate"]);
                    _btnSave.Text = "ویرایش داده‌های تثبیت‌شده";
                }
            }
            catch { }
            Search();
        }

        private void Search()
        {
            // The grid, chart and stats are cleared before the selection is checked, so no stale
            // data stays on screen after a load that fails or returns nothing.
            _grid.Rows.Clear();
            _chart.Clear(null);
            _lblStats.Text = "";
            if (SelectedTest == null || SelectedSerum == null) return;
            try
            {
                // The values query is skipped when no serum limits exist, leaving the chart's
                // explanatory message in place.
                if (!LoadSerumLimits()) return;
                LoadValues();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private bool LoadSerumLimits()
        {
            string id = SelectedSerum.Id;
            // The serum's company is looked up first because the limits query is keyed by lab,
            // serum, company and test.
            string company = Facad.Facad.SerumControlInLabGetSerumControlCompany(id, _qcForm);
            DataSet ds = Facad.Facad.SerumControlInLabGetKhastListByTest(_labCode, id, company, SelectedTest.Id, _qcForm);
            if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
            {
                _chart.Clear("اطلاعات سرم کنترل برای این تست ثبت نشده است.");
                return false;
            }
            DataRow row = ds.Tables[0].Rows[0];
            // The serum start date is used only when the date is still empty, so a saved record's
            // date wins.
            if (string.IsNullOrWhiteSpace(_txtDate.DateValue))
                _txtDate.DateValue = Convert.ToString(row["SerumControlInLab_StartDate"]);

            _target = Convert.ToDouble(Convert.ToString(row["SerumControlTest_Target"]));
            _tea = Convert.ToDouble(Convert.ToString(row["QCTest_TE"]));
            double twoSd = Convert.ToDouble(Convert.ToString(row["SerumControlTest_2SD"]));
            string form = Convert.ToString(row["SerumControl_SD"]);
            // The divisor depends on SerumControl_SD: "3" divides the stored 2SD value by 3, "1"
            // keeps it as is, and any other value divides by 2. For example, a stored 6 gives an
            // SD of 2 for "3" and 3 for "2".
            _sd = form == "3" ? twoSd / 3d : (form == "1" ? twoSd : twoSd / 2d);

            // A missing or non-numeric min or max falls back to the target minus or plus the
            // stored value. With target 100 and stored value 10, this gives min 90 and max 110.
            try { _min = Convert.ToDouble(Convert.ToString(row["SerumControlTest_Min"])); } catch { _min = _target - twoSd; }
            try { _max = Convert.ToDouble(Convert.ToString(row["SerumControlTest_Max"])); } catch { _max = _target + twoSd; }
            return true;
        }

        private void LoadValues()
        {
            // The analyte is the text after the first '#' up to the first '_', so "Glucose# GLU_1"
            // gives "GLU". A title without '#' sends an empty analyte.
            string analyte = "";
            string[] cap = SelectedTest.Title.Split('#');
            if (cap.Length > 1) analyte = cap[1].TrimStart().Split('_')[0];

            // The count is sent as an invariant integer string. The serum ID is passed already
            // wrapped as an N'...' literal with single quotes doubled, so O'B becomes N'O''B'.
            DataSet ds = Facad.Facad.QCBiochemistryGetQcbiotestListForFix(
                _labCode, _txtDate.DateValue, Convert.ToInt32(_numCount.Value).ToString(CultureInfo.InvariantCulture),
                SelectedTest.Id, "N'" + (SelectedSerum.Id ?? "").Replace("'", "''") + "'", analyte, _insCode, _qcForm);
            if (ds == null || ds.Tables.Count == 0) return;

            List<double> vals = new List<double>();
            List<FigmaChartPoint> pts = new List<FigmaChartPoint>();
            double biasSum = 0;

            // Every returned row goes into the grid checked by default, while only non-zero values
            // are plotted and counted.
            foreach (DataRow r in ds.Tables[0].Rows)
            {
                string id = Convert.ToString(r["QCBio_Id"]);
                string date = Convert.ToString(r["QCBio_Date"]);
                string run = Convert.ToString(r["QCBio_Run"]);
                double value = Convert.ToDouble(Convert.ToString(r["QCBio_Value"]));
                // A point is marked changed only when the QCBio_Changed column exists and its text
                // is exactly "True".
                bool changed = r.Table.Columns.Contains("QCBio_Changed") && Convert.ToString(r["QCBio_Changed"]) == "True";

                _grid.Rows.Add(true, id, date, run, value.ToString(CultureInfo.InvariantCulture));

                // Zero values stay in the grid but are left out of the chart and the statistics.
                if (value != 0)
                {
                    vals.Add(value);
                    // With a target of 100, a value of 104 and an SD of 2, the bias is 4% and z is
                    // 2.00. A zero target or zero SD gives 0 instead of dividing by zero.
                    double bias = _target != 0 ? (value - _target) / _target * 100d : 0;
                    biasSum += Math.Abs(bias);
                    double z = _sd != 0 ? Math.Round((value - _target) / _sd, 2) : 0;
                    pts.Add(new FigmaChartPoint
                    {
                        Label = date.Length >= 10 ? date.Substring(0, 10) : date,
                        Y = z,
                        Changed = changed,
                        Tooltip = "OrginalValue = " + value + "\nBias= " + Math.Round(bias, 2) +
                            " %\nDate: " + date + "\nRun: " + run + "\nChanged: " + (changed ? 1 : 0) + "\nID: " + id
                    });
                }
            }
            // The chart receives the target and SD together with the points, and it is updated
            // even when the point list is empty.
            _chart.SetData(pts, _target, _sd);

            // With no non-zero values, the stats label stays empty.
            if (vals.Count == 0) return;
            double mean = Math.Round(Facad.Facad.Average(vals), 2);
            double sd = Math.Round(Facad.Facad.StandardDeviation(vals), 2);
            // CV uses the rounded mean and SD of the plotted values, TAE is meanBias plus twice
            // CV, and SM is (TEa minus meanBias) divided by CV. With mean 100, SD 2, meanBias 1.5
            // and TEa 10, this gives CV 2, TAE 5.5 and SM 4.25.
            double cv = mean != 0 ? Math.Round(sd / mean * 100d, 2) : 0;
            double meanBias = Math.Round(biasSum / vals.Count, 2);
            double tae = Math.Round(meanBias + 2d * cv, 2);
            double sm = cv != 0 ? Math.Round((_tea - meanBias) / cv, 2) : 0;

            StringBuilder sb = new StringBuilder();
            // Appending doubles formats them in the current culture, unlike the grid values, which
            // use the invariant culture.
            sb.Append("Target: ").Append(_target).Append("    Max: ").Append(_max)
              .Append("    Min: ").Append(_min).Append("    SD: ").Append(Math.Round(_sd, 4))
              .Append("    CV=").Append(cv).Append("    Bias=").Append(meanBias).AppendLine();
            sb.Append("TAE=").Append(tae).Append("    TEa=").Append(_tea).Append("    SM=").Append(sm);
            _lblStats.Text = sb.ToString();
        }

        /// <summary>
        /// Builds a comma-separated list of the checked IDs, each wrapped in two single quotes on
        /// each side with any embedded quote written four times. For example, IDs 15 and 16 give
        /// ''15'',''16''.
        /// </summary>
        private string SelectedIdList()
        {
            List<string> ids = new List<string>();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                object b = row.Cells[ColActive].Value;
                if (b is bool && (bool)b) ids.Add("''" + Convert.ToString(row.Cells[ColId].Value).Replace("'", "''''") + "''");
            }
            return string.Join(",", ids.ToArray());
        }

        private void Save()
        {
            if (SelectedTest == null || SelectedSerum == null) return;
            // EndEdit commits a checkbox toggle still in progress, so SelectedIdList reads the
            // cell's new value.
            _grid.EndEdit();
            if (MessageBox.Show(this, "با ثبت داده‌ها موافقید؟", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            try
            {
                string serum = SelectedSerum.Id;
                string test = SelectedTest.Id;
                string ids = SelectedIdList();
                // Whether a record exists is checked again at save time instead of relying on the
                // button text. A failed lookup counts as no record, which leads to an insert.
                string existedId = "";
                try
                {
                    DataSet ds = Facad.Facad.QCSerumFixDataGetKhastList(serum, _insCode, test, _qcForm);
                    if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                        existedId = Convert.ToString(ds.Tables[0].Rows[0]["SerumFixData_Id"]);
                }
                catch { existedId = ""; }

                // The transaction state is reset before the write and again in finally, whatever
                // the outcome.
                Facad.Facad.ResetTransaction();
                // A new record takes its code from QCSerumFixDataGetNextCode("1"). An update
                // passes existedId both as the record ID and as the last argument.
                bool ok = existedId == ""
                    ? Facad.Facad.QCSerumFixDataInsert(Facad.Facad.QCSerumFixDataGetNextCode("1"), serum, _insCode, test, ids, _txtDate.DateValue, _qcForm)
                    : Facad.Facad.QCSerumFixDataUpdate(existedId, serum, _insCode, test, ids, _txtDate.DateValue, _qcForm, existedId);
                if (!ok)
                {
                    MessageBox.Show(this, "ثبت انجام نشد. مقادیر را بررسی کنید.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // After a successful save a record exists, so the button switches to edit wording.
                _btnSave.Text = "ویرایش داده‌های تثبیت‌شده";
                MessageBox.Show(this, existedId == "" ? "داده‌ها ثبت گردید." : "داده‌ها ویرایش گردید.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "خطا: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Facad.Facad.ResetTransaction();
            }
        }
    }
}
