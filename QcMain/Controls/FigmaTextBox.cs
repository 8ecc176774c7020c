/*
 * Wraps a borderless WinForms TextBox in a custom-painted control that draws a rounded, filled
 * frame around it. The outer control paints the parent background, then the rounded fill and
 * border, while the inner box does all the text editing. The inner box's TextChanged is raised
 * again as the outer control's, and its focus changes trigger a repaint so the border colour and
 * width follow focus. Layout puts the inner box inside a 12-pixel padding, leaves room on the
 * leading side for subclasses that override LeadingInset, and centres the box vertically when it
 * is single-line.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using QcMain.Theme;

namespace QcMain.Controls
{
    /// <summary>
    /// Figma text field: a borderless TextBox inside a rounded white frame whose border turns to the
    /// primary colour while the box has focus. Single-line text is centred vertically.
    /// </summary>
    public class FigmaTextBox : Control
    {
        private readonly TextBox _box = new TextBox { BorderStyle = BorderStyle.None };
        private int _radius = 10;

        public FigmaTextBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // The frame itself never takes focus, so tabbing lands on the inner box; OnClick sends
            // clicks there too.
            SetStyle(ControlStyles.Selectable, false);
            Size = new Size(200, 40);
            BackColor = FigmaWindowsTheme.Paper;
            ForeColor = FigmaWindowsTheme.TextPrimary;
            Font = FigmaWindowsTheme.Font(9.5f);   // Mono clips a cue label (FigmaWatermark) from 10pt up in a borderless box
            RightToLeft = RightToLeft.Yes;
            Cursor = Cursors.IBeam;

            // Raise the inner box's text changes as this control's own TextChanged, so listeners
            // can subscribe to the outer control.
            _box.TextChanged += (s, e) => OnTextChanged(e);
            // Repaint on every focus change, because OnPaint reads _box.Focused to pick the border
            // colour and width.
            _box.GotFocus += (s, e) => Invalidate();
            _box.LostFocus += (s, e) => Invalidate();
            Controls.Add(_box);
        }

        /// <summary>The inner text box (for the cue of FigmaSearchField).</summary>
        protected TextBox Box { get { return _box; } }

        /// <summary>Room kept on the leading side of the text for an icon.</summary>
        protected virtual int LeadingInset { get { return 0; } }

        public int CornerRadius
        {
            get { return _radius; }
            // Negative radii are clamped to 0.
            set { _radius = Math.Max(0, value); Invalidate(); }
        }

        public bool Multiline
        {
            get { return _box.Multiline; }
            set
            {
                _box.Multiline = value;
                _box.AcceptsReturn = value;
                _box.ScrollBars = value ? ScrollBars.Vertical : ScrollBars.None;
                // Lay out again, because OnLayout fills the padded area for multiline but uses the
                // preferred height, centred, for single-line.
                PerformLayout();
            }
        }

        public override string Text
        {
            get { return _box.Text; }
            // Null is stored as an empty string.
            set { _box.Text = value ?? ""; }
        }

        protected override void OnClick(EventArgs e)
        {
            _box.Focus();
            base.OnClick(e);
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            const int pad = 12;
            int lead = LeadingInset;
            bool rtl = RightToLeft == RightToLeft.Yes;
            // In right-to-left mode the leading side is on the right, so the inset only narrows
            // the box; left-to-right it also shifts X. For example, Width 200 with inset 0 gives X
            // 12 and width 176, and Height 40 gives 24; both sizes are floored at 10.
            var r = new Rectangle(pad + (rtl ? 0 : lead), 8, Math.Max(10, Width - pad * 2 - lead), Math.Max(10, Height - 16));
            if (!_box.Multiline)
            {
                int h = _box.PreferredHeight;
                // For example, Height 40 with a preferred height of 20 gives Y = 10; Y is never
                // less than 1.
                r = new Rectangle(r.X, Math.Max(1, (Height - h) / 2), r.Width, h);
            }
            _box.Bounds = r;
        }

        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            FigmaWindowsTheme.FillParent(pevent.Graphics, this);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            FigmaWindowsTheme.EnablePaintSmoothing(g);
            FigmaWindowsTheme.FillParent(g, this);
            bool focus = _box.Focused;
            // A disabled control fills with the page background instead of BackColor. Focus
            // switches the border to the primary colour at width 1.5.
            FigmaWindowsTheme.PaintRoundedFill(g, ClientRectangle, Enabled ? BackColor : FigmaWindowsTheme.PageBg, _radius,
                focus ? FigmaWindowsTheme.Primary : FigmaWindowsTheme.BorderMuted, focus ? 1.5f : 1f);
        }
    }
}
