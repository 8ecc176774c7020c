/*
 * Records qualitative urine control results and distilled-water checks, each in its own entry form
 * on the shared entry-form base. Each constructor builds a per-instance reservation id, builds the
 * layout, then fetches the next record code and the current date. The same id is passed back to
 * RezervCodeRefresh when the form closes. Save checks the inputs and calls the matching Facad
 * insert. It returns false to keep the form open when a check or the insert fails.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Models;
using QcMain.Theme;

namespace QcMain.Forms
{
    /// ثبت کنترل کیفی آزمایش‌های کیفی ادرار
    public class QcQualitativeUrineForm : QcEntryFormBase
    {
        /// <summary>
        /// Form-type key derived from the kind. It decides which result control is built and is
        /// stored with each record. Every kind shares the QCSSAQual code series and insert call, so
        /// this key is what tells the records apart.
        /// </summary>
        private readonly string _formType;
        /// <summary>
        /// Reservation id made from a GUID's hash code as text, so it may start with a minus sign.
        /// It is used for GetNextCode and again for RezervCodeRefresh on close.
        /// </summary>
        private readonly string _reserveId;
        private FigmaPersianDateField _date;
        private FigmaComboBox _grade;
        private TextBox _freeText;
        /// <summary>
        /// Next record code from LoadData. It stays empty if that fetch throws, and Save sends it
        /// as is.
        /// </summary>
        private string _code = "";

        public QcQualitativeUrineForm(QcControlKind kind)
            : base(TitleOf(kind), SubtitleOf(kind), "آنالیز ادرار", new Size(720, 440))
        {
            // Must be set before BuildUi, because UsesFreeText reads it to choose between the text
            // box and the grade combo.
            _formType = FormTypeOf(kind);
            _reserveId = Guid.NewGuid().GetHashCode().ToString();
            BuildUi(kind);
            LoadData();
            // On every close, saved or not, the id is handed back under the QCSSAQual key. Any
            // exception is swallowed so it cannot interrupt closing.
            FormClosing += (s, e) =>
            {
                try { Facad.Facad.RezervCodeRefresh("QCSSAQual", _reserveId); } catch { }
            };
        }

        /// <summary>
        /// Any kind not listed, including SSA, falls to the default branch here, as it does in
        /// TitleOf and SubtitleOf.
        /// </summary>
        private static string FormTypeOf(QcControlKind kind)
        {
            switch (kind)
            {
                case QcControlKind.UrineStrip: return "Urin";
                case QcControlKind.H2O2: return "H2O2";
                case QcControlKind.Banzedin: return "Banzedin";
                case QcControlKind.OdOs: return "ODOS";
                default: return "SSAQual";
            }
        }

        private static string TitleOf(QcControlKind kind)
        {
            switch (kind)
            {
                case QcControlKind.UrineStrip: return "Urine Strip";
                case QcControlKind.H2O2: return "H2O2";
                case QcControlKind.Banzedin: return "Benzedin";
                case QcControlKind.OdOs: return "OD OS Mac";
                default: return "SSA Qual";
            }
        }

        private static string SubtitleOf(QcControlKind kind)
        {
            switch (kind)
            {
                case QcControlKind.UrineStrip: return "ثبت کنترل کیفی نوار ادرار";
                case QcControlKind.H2O2: return "ثبت کنترل کیفی پراکسید هیدروژن";
                case QcControlKind.Banzedin: return "ثبت کنترل کیفی بنزیدین";
                case QcControlKind.OdOs: return "ثبت کنترل OD/OS";
                default: return "ثبت کنترل کیفی سولفوسالیسیلیک اسید";
            }
        }

        /// <summary>
        /// Choices for the graded kinds (H2O2, Benzedin, SSA). The selected text itself is what
        /// gets saved.
        /// </summary>
        private static readonly string[] Grades = { "Positive 1+", "Positive 2+", "Positive 3+", "Positive 4+", "Trace" };

        /// <summary>
        /// True only for ODOS and Urin, which take free text. Exactly one of _freeText and _grade
        /// is created, and this decides which one SelectedValue reads.
        /// </summary>
        private bool UsesFreeText
        {
            get { return _formType == "ODOS" || _formType == "Urin"; }
        }

        private void BuildUi(QcControlKind kind)
        {
            _date = new FigmaPersianDateField { Height = 40 };

            Control resultControl;
            if (UsesFreeText)
            {
                _freeText = MakeTextBox();
                resultControl = _freeText;
            }
            else
            {
                _grade = MakeCombo(Grades);
                resultControl = _grade;
            }

            var spacer = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            Body.Controls.Add(spacer);
            Body.Controls.Add(Row(66, Field("نتیجه کنترل", resultControl, 40)));
            Body.Controls.Add(Row(66, Field("تاریخ", _date, 40)));
        }

        private void LoadData()
        {
            // Code and date are fetched separately, so one failing does not stop the other. A
            // failed date fetch leaves the field at its initial value.
            try { _code = Facad.Facad.QCSSAQualGetNextCode(_reserveId); } catch { _code = ""; }
            try { _date.DateValue = Facad.Facad.GetDateTimeNow(); } catch { }
        }

        private string SelectedValue()
        {
            // With no grade chosen, SelectedItem is null and Convert.ToString gives an empty
            // string, which Save rejects.
            if (!UsesFreeText)
                return Convert.ToString(_grade.SelectedItem);
            return (_freeText.Text ?? "").Trim();
        }

        protected override bool Save()
        {
            var value = SelectedValue();
            if (string.IsNullOrWhiteSpace(value))
            {
                Warn("نتیجه کنترل را وارد کنید.");
                return false;
            }

            // Returns true only after the insert reports success.
            if (!Facad.Facad.QCSSAQualInsert(_code, _date.DateValue, value, _formType))
            {
                SaveFailed();
                return false;
            }

            return true;
        }
    }

    /// ثبت کنترل کیفی آب مقطر
    public class QcDistilledWaterForm : QcEntryFormBase
    {
        private readonly string _insCode;
        private readonly string _reserveId;
        private FigmaPersianDateField _date;
        private TextBox _tds;
        private FigmaComboBox _tdsUnit;
        private TextBox _conductivity;
        private FigmaComboBox _conductivityUnit;
        private FigmaComboBox _silverNitrate;
        private string _code = "";

        public QcDistilledWaterForm(string instrumentCode, string instrumentName)
            : base("آب مقطر", "کنترل TDS، هدایت الکتریکی و نیترات نقره", instrumentName ?? "", new Size(760, 520))
        {
            _insCode = instrumentCode;
            // Same reservation scheme as the urine form, but under the QCDistilledWater key.
            _reserveId = Guid.NewGuid().GetHashCode().ToString();
            BuildUi(instrumentName);
            LoadData();
            FormClosing += (s, e) =>
            {
                try { Facad.Facad.RezervCodeRefresh("QCDistilledWater", _reserveId); } catch { }
            };
        }

        private void BuildUi(string instrumentName)
        {
            _date = new FigmaPersianDateField { Height = 40 };
            _tds = MakeTextBox();
            _tdsUnit = MakeCombo("ppm", "mg/L");
            _conductivity = MakeTextBox();
            _conductivityUnit = MakeCombo("S/m", "micro S/cm");
            _silverNitrate = MakeCombo("Positive", "Negetive");

            var inst = MakeTextBox();
            // Shows the instrument name, or the code when no name was given. It is read-only
            // because the instrument comes from the caller.
            inst.Text = instrumentName ?? _insCode;
            inst.ReadOnly = true;
            inst.BackColor = FigmaWindowsTheme.PageBg;

            var spacer = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            Body.Controls.Add(spacer);
            Body.Controls.Add(Row(66, Field("نیترات نقره", _silverNitrate, 40)));
            Body.Controls.Add(Row(66, Field("هدایت الکتریکی", _conductivity, 40), Field("واحد هدایت", _conductivityUnit, 40)));
            Body.Controls.Add(Row(66, Field("TDS", _tds, 40), Field("واحد TDS", _tdsUnit, 40)));
            Body.Controls.Add(Row(66, Field("تاریخ", _date, 40), Field("دستگاه", inst, 40)));
        }

        private void LoadData()
        {
            try { _code = Facad.Facad.QCDistilledWaterGetNextCode(_reserveId); } catch { _code = ""; }
            try { _date.DateValue = Facad.Facad.GetDateTimeNow(); } catch { }
        }

        protected override bool Save()
        {
            // An instrument code is required, and at least one of TDS or conductivity must be
            // filled. Silver nitrate and the unit combos are optional; when nothing is selected
            // they are sent as empty strings.
            if (string.IsNullOrWhiteSpace(_insCode)) { Warn("دستگاه مشخص نیست."); return false; }
            if (string.IsNullOrWhiteSpace(_tds.Text) && string.IsNullOrWhiteSpace(_conductivity.Text))
            {
                Warn("حداقل یکی از مقادیر TDS یا هدایت الکتریکی را وارد کنید.");
                return false;
            }

            // Values go as trimmed text, not parsed numbers. Each unit is sent even when its value
            // is blank, for example TDS "" with unit "ppm".
            if (!Facad.Facad.QCDistilledWaterInsert(
                _code, _insCode, _date.DateValue,
                _tds.Text.Trim(), Convert.ToString(_tdsUnit.SelectedItem),
                _conductivity.Text.Trim(), Convert.ToString(_conductivityUnit.SelectedItem),
                Convert.ToString(_silverNitrate.SelectedItem)))
            {
                SaveFailed();
                return false;
            }

            return true;
        }
    }
}
