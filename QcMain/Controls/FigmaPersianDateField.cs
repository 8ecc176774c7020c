/*
 * Wraps a borderless TextBox in a painted rounded frame. The box shows the date in Persian digits,
 * while DateValue re-parses the box text on every read and returns Latin yyyy/MM/dd, or "" when
 * the text is not a valid date. TryParse and FormatLatin convert between that text and DateTime
 * through PersianCalendar. DateChanged fires only for a valid value that differs from the last one
 * recorded in _raised, so typing, SetDate and the normalising on focus loss do not repeat it.
 * Errors appear only on leaving the box or after an invalid SetDate, and clear as soon as the text
 * parses.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using QcMain.Theme;

namespace QcMain.Controls
{
    /// <summary>
    /// Persian (Solar Hijri) date box: rounded field, calendar glyph, the date typed as 1405/09/19
    /// in Persian or Latin digits and shown in Persian digits; DateValue is the Latin yyyy/MM/dd text.
    /// </summary>
    public class FigmaPersianDateField : UserControl
    {
        static readonly PersianCalendar Calendar = new PersianCalendar();

        /// <summary>
        /// MaxLength 10 fits a four-digit year, two-digit month and day, and two separators.
        /// </summary>
        readonly TextBox _box;
        bool _hasError;
        /// <summary>
        /// Last value raised with DateChanged, or preset silently by SetDate; RaiseIfChanged
        /// compares against it.
        /// </summary>
        string _raised = "";
        Color _accent = FigmaWindowsTheme.Primary;

        public event EventHandler DateChanged;

        public FigmaPersianDateField()
        {
            _box = new TextBox
            {
                BorderStyle = BorderStyle.None,
                Font = FigmaWindowsTheme.Font(10f),
                ForeColor = FigmaWindowsTheme.TextPrimary,
                BackColor = FigmaWindowsTheme.Paper,
                TextAlign = HorizontalAlignment.Center,
                RightToLeft = RightToLeft.No,
                MaxLength = 10
            };
            FigmaWatermark.Attach(_box, FigmaWindowsTheme.ToPersianDigits("1400/01/01"));
            _box.TextChanged += delegate
            {
                // Typing never sets an error; it only clears one once the text parses.
                if (_hasError && DateValue.Length > 0) HasError = false;
                RaiseIfChanged();
            };
            _box.GotFocus += delegate { Invalidate(); };
            _box.LostFocus += delegate
            {
                // On leaving the box, a valid entry is rewritten padded in Persian digits, so
                // 1405/9/5 becomes 1405/09/05. Non-empty text that does not parse sets HasError,
                // and empty text clears it.
                string value = DateValue;
                if (value.Length > 0) SetText(value);
                HasError = value.Length == 0 && _box.Text.Trim().Length > 0;
                Invalidate();
            };
            DoubleBuffered = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = FigmaWindowsTheme.Paper;
            RightToLeft = RightToLeft.No;
            Controls.Add(_box);
            Size = new Size(160, 40);
            // Clicks on the frame outside the text box move focus into the box.
            Click += delegate { _box.Focus(); };
        }

        /// <summary>The date as Latin yyyy/MM/dd; "" when the box is empty or its text is not a valid date.</summary>
        public string DateValue
        {
            get
            {
                DateTime d;
                return TryParse(_box.Text, out d) ? FormatLatin(d) : "";
            }
            // Setting DateValue raises DateChanged when the date changes.
            set { SetDate(value, true); }
        }

        /// <summary>Shows a date (any digits, e.g. 1405/9/5); an invalid one stays in the box and sets HasError.</summary>
        public void SetDate(string value, bool raiseEvent)
        {
            string text = (value ?? "").Trim();
            DateTime d, current;
            bool valid = TryParse(text, out d);
            // With raiseEvent false, the valid date is recorded as already raised, so the
            // RaiseIfChanged call below stays quiet.
            if (valid && !raiseEvent) _raised = FormatLatin(d);
            // Valid text that already parses to the same date is left as typed; otherwise the box
            // gets the normalised date, or the invalid text unchanged.
            if (!valid || !TryParse(_box.Text, out current) || current != d)
                SetText(valid ? FormatLatin(d) : text);
            // Null or blank input is not an error and clears the box.
            HasError = !valid && text.Length > 0;
            RaiseIfChanged();
        }

        public bool HasError
        {
            get { return _hasError; }
            // The TextBox paints its own background, so its colour is updated along with the
            // frame.
            set { _hasError = value; _box.BackColor = Fill; Invalidate(); }
        }

        public Color AccentColor
        {
            get { return _accent; }
            set { _accent = value; Invalidate(); }
        }

        /// <summary>Reads a Solar Hijri date yyyy/M/d (Persian, Arabic or Latin digits; '/', '-' or '.').</summary>
        public static bool TryParse(string text, out DateTime date)
        {
            date = DateTime.MinValue;
            // Separators may be mixed, so "1405-9.5" splits into 1405, 9 and 5. The year must be
            // exactly four digits and month and day one or two, and NumberStyles.None rejects
            // signs and spaces.
            string[] p = FigmaWindowsTheme.ToLatinDigits((text ?? "").Trim()).Split('/', '-', '.');
            int y, m, d;
            if (p.Length != 3 || p[0].Length != 4 || p[1].Length == 0 || p[1].Length > 2 || p[2].Length == 0 || p[2].Length > 2
                || !int.TryParse(p[0], NumberStyles.None, CultureInfo.InvariantCulture, out y)
                || !int.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out m)
                || !int.TryParse(p[2], NumberStyles.None, CultureInfo.InvariantCulture, out d))
                return false;
            // PersianCalendar throws ArgumentOutOfRangeException for an impossible month or day,
            // such as month 13; that becomes a false result.
            try { date = Calendar.ToDateTime(y, m, d, 0, 0, 0, 0); }
            catch (ArgumentOutOfRangeException) { return false; }
            return true;
        }

        /// <summary>The Solar Hijri date of a DateTime as Latin yyyy/MM/dd.</summary>
        public static string FormatLatin(DateTime date)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:0000}/{1:00}/{2:00}",
                Calendar.GetYear(date), Calendar.GetMonth(date), Calendar.GetDayOfMonth(date));
        }

        Color Fill
        {
            // The disabled look outranks the error look.
            get { return !Enabled ? FigmaWindowsTheme.PillBg : _hasError ? FigmaWindowsTheme.ErrorBg : FigmaWindowsTheme.Paper; }
        }

        void SetText(string text)
        {
            text = FigmaWindowsTheme.ToPersianDigits(text);
            // Skips the assignment, and the TextChanged handling it would trigger, when the text
            // is already equal.
            if (_box.Text != text) _box.Text = text;
        }

        void RaiseIfChanged()
        {
            string value = DateValue;
            // An empty or invalid value is never raised, so clearing the box sends no event.
            if (value.Length == 0 || value == _raised) return;
            _raised = value;
            var handler = DateChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Reserves Height - 8 on the right for the glyph. At 160×40 the box gets x 10 and
            // width 108, centred vertically.
            int glyph = Height - 8;
            _box.SetBounds(10, Math.Max(0, (Height - _box.Height) / 2), Math.Max(10, Width - 20 - glyph), _box.Height);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            _box.BackColor = Fill;
            _box.ForeColor = Enabled ? FigmaWindowsTheme.TextPrimary : FigmaWindowsTheme.TextDisabled;
            Invalidate();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            FigmaWindowsTheme.FillParent(e.Graphics, this);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            FigmaWindowsTheme.EnablePaintSmoothing(g);
            // The error border outranks focus, and both are drawn 1.5 px wide.
            Color border = _hasError ? FigmaWindowsTheme.Error : _box.Focused ? _accent : FigmaWindowsTheme.Border;
            FigmaWindowsTheme.PaintRoundedFill(g, ClientRectangle, Fill, 10, border, _box.Focused || _hasError ? 1.5f : 1f);

            // calendar glyph on the right
            int s = Math.Min(18, Height - 16);
            var r = new Rectangle(Width - 12 - s, (Height - s) / 2, s, s);
            Color ink = _hasError ? FigmaWindowsTheme.Error : Enabled ? _accent : FigmaWindowsTheme.TextDisabled;
            using (var pen = new Pen(ink, 1.5f))
            using (var body = FigmaWindowsTheme.RoundedRect(new Rectangle(r.X, r.Y + 2, r.Width, r.Height - 2), 3))
            {
                g.DrawPath(pen, body);
                g.DrawLine(pen, r.X, r.Y + 7, r.Right, r.Y + 7);
                g.DrawLine(pen, r.X + s / 3, r.Y, r.X + s / 3, r.Y + 4);
                g.DrawLine(pen, r.Right - s / 3, r.Y, r.Right - s / 3, r.Y + 4);
            }
        }
    }
}
