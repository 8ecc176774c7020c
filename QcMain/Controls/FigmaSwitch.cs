/*
 * On/off switch drawn as a pill track with a white knob and a caption beside it. Checked is plain
 * state: setting it repaints, and clicking or pressing Space flips it only while the control is
 * enabled. Focus changes repaint so the tinted outline that marks focus appears and disappears.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using QcMain.Theme;

namespace QcMain.Controls
{
    /// <summary>On/off switch: a pill track with a round knob, and its caption beside it. Click or Space toggles.</summary>
    public class FigmaSwitch : Control
    {
        private bool _checked;
        private string _caption = "";

        public FigmaSwitch()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Size = new Size(88, 28);
            Font = FigmaWindowsTheme.Font(9.5f);
            ForeColor = FigmaWindowsTheme.TextPrimary;
            RightToLeft = RightToLeft.Yes;
            Cursor = Cursors.Hand;
            TabStop = true;
        }

        public bool Checked
        {
            get { return _checked; }
            set { _checked = value; Invalidate(); }
        }

        public string Caption
        {
            get { return _caption; }
            set { _caption = value ?? ""; Invalidate(); }
        }

        protected override void OnClick(EventArgs e)
        {
            // Clicking takes focus first, so the focus outline shows and Space works afterwards.
            Focus();
            if (Enabled) Checked = !Checked;
            base.OnClick(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Space toggles only when enabled, and is marked handled.
            if (e.KeyCode == Keys.Space && Enabled)
            {
                Checked = !Checked;
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            FigmaWindowsTheme.FillParent(pevent.Graphics, this);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            FigmaWindowsTheme.EnablePaintSmoothing(g);
            FigmaWindowsTheme.FillParent(g, this);
            // The track is at most 24 px tall and 11/6 as wide. Height 28 gives h = 24, w = 44 and
            // a track at (1, 2, 44, 24), always at the left edge.
            int h = Math.Min(24, Height - 2), w = h * 11 / 6;
            var track = new Rectangle(1, (Height - h) / 2, w, h);
            Color on = Enabled ? FigmaWindowsTheme.Primary : FigmaWindowsTheme.Tint(FigmaWindowsTheme.Primary, 0.4f);
            // A radius of h/2 turns the track into a pill; the outline is drawn only while
            // focused.
            FigmaWindowsTheme.PaintRoundedFill(g, track, _checked ? on : FigmaWindowsTheme.BorderMuted, h / 2,
                Focused ? FigmaWindowsTheme.Tint(FigmaWindowsTheme.Primary, 0.6f) : (Color?)null);
            // The knob is inset 3 px and drawn k - 1 across. With h = 24, k = 18, so a 17 px knob
            // sits at x = 4 when off and x = 24 when on.
            int k = h - 6;
            int kx = _checked ? track.Right - 3 - k : track.X + 3;
            using (var knob = new SolidBrush(Color.White))
                g.FillEllipse(knob, kx, track.Y + 3, k - 1, k - 1);

            // The caption fills the space right of the track, right-aligned; width 88 gives a text
            // box from x = 51 that is 37 px wide.
            var text = new Rectangle(track.Right + 6, 0, Math.Max(0, Width - track.Right - 6), Height);
            TextRenderer.DrawText(g, _caption, Font, text, Enabled ? ForeColor : FigmaWindowsTheme.TextDisabled,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis
                | (RightToLeft == RightToLeft.Yes ? TextFormatFlags.RightToLeft : TextFormatFlags.Default));
        }
    }
}
