/*
 * Collects a fixed number of repeated measurements for one test and computes their mean, SD and
 * CV. It charts each value's deviation from the mean (Levey-Jennings) and the running sum of those
 * deviations (CUSUM), then applies Westgard-style rules to label the run. The constructor reserves
 * a code, builds the layout, loads the test list and row count from settings, creates the rows and
 * computes once; the id is handed back on close. Every cell edit reruns Recalculate, which stores
 * the rule code and description in fields that Save later sends. Save reruns Recalculate and reads
 * the status back from the status label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Models;
using QcMain.Theme;

namespace QcMain.Forms
{
    /// ثبت کلی دقت‌سنجی بر پایه اندازه‌گیری‌های تکراری
    public class QcPrecisionForm : QcEntryFormBase
    {
        /// <summary>
        /// Status texts shown in the label and compared in Recalculate. Save recovers the status
        /// from the label, so these exact strings are what gets stored.
        /// </summary>
        private const string NoError = "بدون خطا";
        private const string Warning = "هشدار";
        private const string Reject = "رد نتایج";

        private readonly string _reserveId;
        private FigmaPersianDateField _date;
        private FigmaComboBox _test;
        private DataGridView _values;
        private Label _avg;
        private Label _sd;
        private Label _cv;
        private Label _status;
        private Label _ruleText;
        private FigmaDeviationChart _chartLj;
        private FigmaDeviationChart _chartCusum;

        private string _code = "";
        private string[] _tests = new string[0];
        /// <summary>
        /// Default row count. The setting replaces it, and the check after loading restores 20 when
        /// the result is not positive.
        /// </summary>
        private int _rowCount = 20;
        private double _avgValue;
        private double _sdValue;
        /// <summary>
        /// Written by SetRule, or cleared when data is incomplete. Read by Save and by the
        /// rule-description label.
        /// </summary>
        private string _ruleCode = NoError;
        private string _ruleDescription = "";

        public QcPrecisionForm() : base("Precision", "دقت‌سنجی بر پایه اندازه‌گیری‌های تکراری", "دقت‌سنجی", new Size(940, 680))
        {
            _reserveId = Guid.NewGuid().GetHashCode().ToString();
            BuildUi();
            LoadSettings();
            BuildRows();
            Recalculate();
            FormClosing += (s, e) =>
            {
                try { Facad.Facad.RezervCodeRefresh("Percision", _reserveId); } catch { }
            };
        }

        private void BuildUi()
        {
            _date = new FigmaPersianDateField { Height = 40 };
            _test = new FigmaComboBox();
            _values = MakeEntryGrid(false);
            _values.Columns.Add(TextColumn("order", "ردیف", 22, true));
            _values.Columns.Add(TextColumn("value", "مقدار", 78, false));
            // Every edit recomputes the whole set, because the mean and SD, and so every
            // deviation, depend on all the values.
            _values.CellEndEdit += (s, e) => Recalculate();

            _avg = StatLabel();
            _sd = StatLabel();
            _cv = StatLabel();
            _chartLj = new FigmaDeviationChart { Dock = DockStyle.Fill, Caption = "Levey-Jennings" };
            _chartCusum = new FigmaDeviationChart { Dock = DockStyle.Fill, Caption = "Cusum" };
            _status = new Label
            {
                Dock = DockStyle.Top,
                Height = 28,
                Text = "وضعیت: —",
                Font = FigmaWindowsTheme.Font(10.5f, FontStyle.Bold),
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(_status);

            _ruleText = new Label
            {
                Dock = DockStyle.Fill,
                Text = "",
                Font = FigmaWindowsTheme.Font(8.5f, FontStyle.Regular),
                ForeColor = FigmaWindowsTheme.TextSecondary,
                RightToLeft = RightToLeft.Yes,
            };
            FigmaWindowsTheme.ApplyRtlLabel(_ruleText);
            _ruleText.TextAlign = ContentAlignment.TopLeft;

            // کارت وضعیت/قانون را پایین چارت‌ها می‌چسپانیم تا هم جای کافی
            // برای متن بلند داشته باشد و هم همیشه روی چارت کلید نخورد،
            // حتی وقتی پنجره کمتر از حداقل ۶۸۰ پیکسل بلند تر نصب شده باشد.
            var statusCard = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 92,
                Padding = new Padding(12, 8, 12, 8),
                BackColor = FigmaWindowsTheme.Paper
            };
            statusCard.Paint += (s, e) => FigmaWindowsTheme.PaintCard(e.Graphics, statusCard.ClientRectangle, 12);
            // _ruleText (Fill) is added before _status (Top), so WinForms docks the status line at
            // the top and the description fills the rest of the card.
            statusCard.Controls.Add(_ruleText);
            statusCard.Controls.Add(_status);

            var charts = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                // نمودارها از کنار جدول مقادیر شروع می‌شوند
                RightToLeft = RightToLeft.No,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = Color.Transparent,
            };
            charts.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            charts.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            charts.Controls.Add(_chartLj, 0, 0);
            charts.Controls.Add(_chartCusum, 0, 1);

            var chartHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 0, 0), BackColor = Color.Transparent };
            chartHost.Controls.Add(charts);
            // statusCard is docked Bottom and added after the Fill table, so it is docked first
            // and the charts take the remaining height.
            chartHost.Controls.Add(statusCard);

            var leftPanel = new Panel
            {
                Dock = DockStyle.Left,
                Width = 260,
                Padding = new Padding(0, 0, 8, 0),
                BackColor = Color.Transparent,
            };
            leftPanel.Controls.Add(_values);
            leftPanel.Controls.Add(Row(52, StatBlock("میانگین", _avg), StatBlock("SD", _sd), StatBlock("CV%", _cv)));

            var centerHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            centerHost.Controls.Add(chartHost);
            // Same ordering rule: leftPanel docks left first, and chartHost fills what is left.
            centerHost.Controls.Add(leftPanel);

            Body.Controls.Add(centerHost);
            Body.Controls.Add(Row(66, Field("تاریخ", _date, 40), Field("تست", _test, 40)));
        }

        private static Label StatLabel()
        {
            return new Label
            {
                Dock = DockStyle.Fill,
                Text = "0",
                Font = FigmaWindowsTheme.Font(11f, FontStyle.Bold),
                RightToLeft = RightToLeft.Yes,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = FigmaWindowsTheme.TextPrimary,
            };
        }

        private static Panel StatBlock(string caption, Label value)
        {
            var host = new Panel { BackColor = Color.Transparent, RightToLeft = RightToLeft.No };
            var lbl = new Label
            {
                Dock = DockStyle.Top,
                Height = 18,
                Text = caption,
                Font = FigmaWindowsTheme.Font(8f, FontStyle.Regular),
                ForeColor = FigmaWindowsTheme.TextTertiary,
                TextAlign = ContentAlignment.MiddleCenter,
            };
            // The value (Fill) is added before the caption (Top), so the caption sits above the
            // number.
            host.Controls.Add(value);
            host.Controls.Add(lbl);
            return host;
        }

        private void LoadSettings()
        {
            try { _code = Facad.Facad.PercisionGetNextCode(_reserveId); } catch { _code = ""; }
            try { _date.DateValue = Facad.Facad.GetDateTimeNow(); } catch { }

            try
            {
                var ds = Facad.Facad.PercisionSettingGetAllList();
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    var row = ds.Tables[0].Rows[0];
                    // Tests are stored as one dash-separated string. Empty or whitespace pieces
                    // are skipped when the combo is filled below.
                    _tests = Convert.ToString(row["PercisionSetting_Test"]).Split('-');
                    // TryParse writes 0 when parsing fails; the positive check after the try block
                    // turns that, a missing row or a non-positive setting back into 20.
                    int.TryParse(Convert.ToString(row["PercisionSetting_RowCount"]), out _rowCount);
                }
            }
            catch
            {
            }

            if (_rowCount <= 0) _rowCount = 20;

            foreach (var t in _tests)
            {
                var name = (t ?? "").Trim();
                if (name.Length > 0) _test.Add(name);
            }

            // Preselects the first test without raising selection events. With no tests nothing is
            // selected, and Save then asks the user to pick one.
            if (_test.Count > 0) _test.SetSelectedIndexSilent(0);
        }

        private void BuildRows()
        {
            for (int i = 0; i < _rowCount; i++)
            {
                // Each row gets its 1-based position in Persian digits and an empty value cell.
                _values.Rows.Add(new object[] { FigmaWindowsTheme.ToPersianDigits(i + 1), "" });
            }
        }

        private List<double> ReadValues()
        {
            var values = new List<double>();
            // One value per data row, in grid order. The new-row placeholder is excluded, so the
            // count matches the rows BuildRows created.
            foreach (DataGridViewRow row in _values.Rows)
            {
                if (row.IsNewRow) continue;
                values.Add(ParseCell(row, "value"));
            }
            return values;
        }

        private void Recalculate()
        {
            var values = ReadValues();
            // With no rows, the labels, charts and status keep their previous contents.
            if (values.Count == 0) return;

            // Mean and SD are rounded to five places first, so the deviations, the CUSUM and every
            // rule check work from the rounded figures.
            _avgValue = Math.Round(Facad.Facad.Average(values), 5);
            _sdValue = Math.Round(Facad.Facad.StandardDeviation(values), 5);
            // A zero mean gives a CV of 0 instead of dividing by zero. Example: mean 11 and SD 1
            // give 9.09 %.
            double cv = _avgValue == 0 ? 0 : Math.Round((_sdValue / _avgValue) * 100, 5);

            _avg.Text = _avgValue.ToString("N3");
            _sd.Text = _sdValue.ToString("N3");
            _cv.Text = cv.ToString("N2") + " %";

            var leveyValues = new List<double>();
            var cusumValues = new List<double>();
            double cusum = 0;
            // Example: values 10, 12, 11 have mean 11, deviations -1, 1, 0 and CUSUM -1, 0, 0.
            for (int i = 0; i < values.Count; i++)
            {
                double dev = Math.Round(values[i] - _avgValue, 5);
                cusum = Math.Round(i == 0 ? dev : cusum + dev, 5);
                leveyValues.Add(dev);
                cusumValues.Add(cusum);
            }

            // Both charts receive the SD as their scale, the same SD the rule checks measure
            // against.
            _chartLj.SetData(leveyValues, _sdValue);
            _chartCusum.SetData(cusumValues, _sdValue);

            // Any value equal to zero marks the set incomplete. The rules are then skipped and the
            // rule code and description cleared, so a partly filled grid is never graded.
            bool complete = true;
            foreach (var v in values)
            {
                if (v == 0) { complete = false; break; }
            }

            string status = complete ? CheckWestgard(leveyValues, _avgValue, _sdValue) : "اطلاعات ناقص";
            if (!complete)
            {
                _ruleCode = "";
                _ruleDescription = "";
            }

            _status.Text = "وضعیت: " + status;
            // Success colour for no error and error colour for a rejection. Both the 1:2S warning
            // and incomplete data get the warning colour.
            _status.ForeColor = status == NoError ? FigmaWindowsTheme.Success : (status == Reject ? FigmaWindowsTheme.Error : FigmaWindowsTheme.WarningText);
            _ruleText.Text = _ruleDescription;
        }

        /// <summary>
        /// Rules are tried in a fixed order, and the first match sets the code, description and
        /// status. A deviation beyond 3SD is therefore reported by 1:3S as Reject before 1:2S could
        /// call it only a warning. The levey list holds deviations from the mean, so every
        /// threshold is a multiple of SD around zero.
        /// </summary>
        private string CheckWestgard(List<double> levey, double avg, double sd)
        {
            if (Check10X(levey, avg)) return SetRule("10X", Reject, "۱۰ کنترل متوالی در یک سمت میانگین (بالا یا پایین میانگین و بدون توجه به اندازه انحراف معیار) که باعث رد نتایج می گردد.");
            // 4:1S gets 1SD as its threshold, while the later checks get 2SD or 3SD.
            if (Check41S(levey, sd)) return SetRule("4:1S", Reject, "چهار کنترل متوالی خارج از محدوده +1SD یا -1SD قرار دارد و به خطای سیستماتیک حساس است، باعث رد نتایج می گردد." + Environment.NewLine + "البته با داشتن این ۲ شرط:" + Environment.NewLine + "۱- چهار کنترل همسو باشند." + Environment.NewLine + "۲- حداقل یکی از ۴ کنترل خارج از محدوده ±2SD باشد.");
            if (CheckR4S(levey, sd * 2)) return SetRule("R:4S", Reject, "یک کنترل خارج از محدوده -2S و کنترل دیگر خارج از محدوده +2S بصورت متوالی قرار دارد که بیانگر خطای راندوم و باعث رد نتایج می گردد.");
            if (Check22S(levey, sd * 2)) return SetRule("2:2S", Reject, "دو کنترل متوالی، هم جهت و خارج از محدوده ±2SD می باشند که باعث رد نتایج و حساس به خطای سیستماتیک می باشد." + Environment.NewLine + "از عوامل ایجاد خطای سیستماتیک می توان به خراب شدن محلول و یا عدم کالیبراسیون تجهیز اشاره کرد.");
            if (Check13S(levey, sd * 3)) return SetRule("1:3S", Reject, "یک کنترل خارج از محدوده ±3SD می باشد و باعث رد نتایج شده و می تواند نشان دهنده یک خطای راندوم یا شروع یک خطای سیستماتیک باشد." + Environment.NewLine + "جهت بررسی اینکه آیا خطا راندوم بوده یا شروع یک خطای سیستماتیک است، نمونه کنترل را مجدداً تکرار کرده؛ اگر در محدوده مجاز قرار گرفت خطا راندوم و در غیر اینصورت شروع یک خطای سیستماتیک مطرح می گردد.");
            if (Check12S(levey, sd * 2)) return SetRule("1:2S", Warning, "یک کنترل خارج از محدوده ±2SD می باشد. به معنی هشدار بوده و لزوم بررسی سایر قوانین مانند 2:2S مطرح می گردد.");
            return SetRule(NoError, NoError, "هیچ گونه خطایی وجود ندارد و دقت لازم در عملکرد دستگاه وجود دارد.");
        }

        /// <summary>
        /// Stores the code and description for Save and the rule label, and returns the status text
        /// for the status label.
        /// </summary>
        private string SetRule(string code, string status, string description)
        {
            _ruleCode = code;
            _ruleDescription = description;
            return status;
        }

        /// <summary>
        /// True when any deviation lies strictly beyond ±threshold. A value exactly on the limit
        /// does not count.
        /// </summary>
        private static bool Check12S(List<double> value, double sd)
        {
            foreach (var item in value)
                if (item > sd || item < -sd) return true;
            return false;
        }

        /// <summary>
        /// Same single-value test; CheckWestgard passes 3SD here instead of 2SD.
        /// </summary>
        private static bool Check13S(List<double> value, double sd)
        {
            return Check12S(value, sd);
        }

        private static bool Check22S(List<double> value, double sd)
        {
            return CheckConsecutive(value, sd, 2);
        }

        private static bool Check41S(List<double> value, double sd)
        {
            return CheckConsecutive(value, sd, 4);
        }

        /// <summary>
        /// Looks for `run` consecutive deviations beyond the threshold on the same side. A value on
        /// the other side restarts the count from that value, and a value inside the band resets
        /// both counts. Example with threshold 2 and run 2: deviations 2.5, -2.1, -2.4 give +1,
        /// then -1, then -2, and it returns true at the third value.
        /// </summary>
        private static bool CheckConsecutive(List<double> value, double sd, int run)
        {
            int countPositive = 0;
            int countNegative = 0;
            for (int i = 0; i < value.Count; i++)
            {
                if (value[i] > sd)
                {
                    countPositive++;
                    countNegative = 0;
                    if (countPositive == run) return true;
                }
                else if (value[i] < -sd)
                {
                    countNegative++;
                    countPositive = 0;
                    if (countNegative == run) return true;
                }
                else
                {
                    countPositive = countNegative = 0;
                }
            }
            return countPositive == run || countNegative == run;
        }

        /// <summary>
        /// Remembers the last index beyond +threshold and the last index beyond -threshold. A hit
        /// on one side right after a hit on the other returns true. Both start at -2 so that index
        /// 0 can never equal i - 1. Example with threshold 2: deviations 0.5, 2.3, -2.2 set the
        /// positive index to 1, and at i = 2 the negative hit finds 1 == i - 1.
        /// </summary>
        private static bool CheckR4S(List<double> value, double sd)
        {
            int r4sNegative = -2;
            int r4sPositive = -2;
            for (int i = 0; i < value.Count; i++)
            {
                if (value[i] > sd)
                {
                    r4sPositive = i;
                    if (r4sNegative == i - 1) return true;
                }
                else if (value[i] < -sd)
                {
                    r4sNegative = i;
                    if (r4sPositive == i - 1) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Counts consecutive deviations with the same sign, whatever their size. A deviation of
        /// exactly zero breaks the run, and ten in a row on either side returns true.
        /// </summary>
        private static bool Check10X(List<double> value, double avg)
        {
            int countPositive = 0;
            int countNegative = 0;
            foreach (var item in value)
            {
                if (item > 0)
                {
                    countPositive++;
                    countNegative = 0;
                    if (countPositive == 10) return true;
                }
                else if (item < 0)
                {
                    countNegative++;
                    countPositive = 0;
                    if (countNegative == 10) return true;
                }
                else
                {
                    countPositive = countNegative = 0;
                }
            }
            return countPositive == 10 || countNegative == 10;
        }

        protected override bool Save()
        {
            // A test must be selected. The grid is recomputed so the status label and rule code
            // match the current values before they are read.
            if (_test.SelectedItem == null) { Warn("تست را انتخاب کنید."); return false; }
            Recalculate();

            var values = new List<string>();
            foreach (DataGridViewRow row in _values.Rows)
            {
                if (row.IsNewRow) continue;
                var raw = Convert.ToString(row.Cells["value"].Value);
                // Blank cells are sent as "0", the same value Recalculate treats as missing data.
                values.Add(string.IsNullOrWhiteSpace(raw) ? "0" : raw.Trim());
            }

            if (values.Count == 0) { Warn("حداقل یک مقدار وارد کنید."); return false; }

            // Status is read back from the label by removing its prefix. After Recalculate it is
            // one of the status constants or the incomplete-data text.
            string status = _status.Text.Replace("وضعیت: ", "").Trim();
            string user = "";
            // If the user lookup fails, the record is saved with an empty user name rather than
            // being stopped.
            try { user = Facad.Facad.UserGetOnlineUserFullName(); } catch { }

            if (!Facad.Facad.PercisionInsert(_code, _date.DateValue, user, status,
                Convert.ToString(_test.SelectedItem), _ruleCode, values.ToArray()))
            {
                SaveFailed();
                return false;
            }
            return true;
        }
    }
}
