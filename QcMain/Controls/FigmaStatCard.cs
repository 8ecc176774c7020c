/*
 * Draws a rounded card with an icon tile on the right, a title, a coloured value, a subtitle and a
 * full-width outline button, and re-raises the button's click as ActionClick. The constructor
 * builds the children once, and Bind fills them and derives the border colour from the accent.
 * LayoutChildren places everything by absolute bounds on each resize and after each Bind. Painting
 * fills from the parent first, so the area outside the rounded card matches the surface behind it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using QcMain.Theme;

namespace QcMain.Controls
{
    /// <summary>
    /// Stat card: white card, 16px radius, 1px border, header row (title right, icon box left),
    /// bold value, muted subtitle, full-width outline button.
    /// </summary>
    public class FigmaStatCard : UserControl
    {
        readonly Label _title;
        readonly Label _value;
        readonly Label _subtitle;
        readonly FigmaRoundedButton _action;
        readonly Panel _iconBox;
        readonly PictureBox _icon;

        public event EventHandler ActionClick;

        /// <summary>
        /// Read by the icon tile's paint handler, and white until Bind supplies a colour.
        /// </summary>
        Color _iconBg = Color.White;
        /// <summary>
        /// OnPaint draws the card outline in this colour, which Bind replaces with a lightened
        /// accent.
        /// </summary>
        Color _border = FigmaWindowsTheme.Border;

        public FigmaStatCard()
        {
            DoubleBuffered = true;
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);
            MinimumSize = new Size(200, 168);
            Height = 180;
            Padding = new Padding(16);
            BackColor = FigmaWindowsTheme.Paper;
            RightToLeft = RightToLeft.Yes;
            Margin = new Padding(0);

            _iconBox = new Panel { Size = new Size(38, 38), BackColor = Color.Transparent };
            _iconBox.Paint += delegate(object s, PaintEventArgs e)
            {
                FigmaWindowsTheme.PaintRoundedFill(e.Graphics, _iconBox.ClientRectangle, _iconBg, 10);
            };
            _icon = new PictureBox
            {
                Size = new Size(18, 18),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                Location = new Point(10, 10)
            };
            _iconBox.Controls.Add(_icon);

            _title = new Label
            {
                AutoSize = false,
                Height = 22,
                ForeColor = FigmaWindowsTheme.TextDisabled,
                Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Regular)
            };
            FigmaWindowsTheme.ApplyRtlLabel(_title);
            _value = new Label
            {
                AutoSize = false,
                Height = 32,
                Font = FigmaWindowsTheme.Font(16, FontStyle.Bold)
            };
            FigmaWindowsTheme.ApplyRtlLabel(_value);
            _subtitle = new Label
            {
                AutoSize = false,
                Height = 18,
                ForeColor = FigmaWindowsTheme.TextDisabled,
                Font = FigmaWindowsTheme.Font(8, FontStyle.Regular)
            };
            FigmaWindowsTheme.ApplyRtlLabel(_subtitle);
            _action = new FigmaRoundedButton { Text = "" };
            _action.Click += delegate(object s, EventArgs e)
            {
                // The handler is copied to a local before the null check, so an unsubscribe
                // between check and call cannot make it null; listeners receive the card as
                // sender, not the button.
                var handler = ActionClick;
                if (handler != null)
                    handler(this, EventArgs.Empty);
            };

            // LayoutChildren sets every position, so the order in which children are added only
            // decides stacking.
            Controls.Add(_action);
            Controls.Add(_subtitle);
            Controls.Add(_value);
            Controls.Add(_title);
            Controls.Add(_iconBox);

            Resize += delegate { LayoutChildren(); };
        }

        public void Bind(
            string title,
            string value,
            string subtitle,
            string actionText,
            Image icon,
            Color accent,
            Color iconBg)
        {
            _title.Text = title;
            _value.Text = value;
            _value.ForeColor = accent;
            _subtitle.Text = subtitle;
            _action.Text = actionText;
            _icon.Image = icon;
            _iconBg = iconBg;
            // Each channel moves two thirds of the way toward 255 using integer division; for
            // example, accent (0, 120, 255) gives border (170, 210, 255).
            _border = Color.FromArgb(
                Math.Min(255, accent.R + (255 - accent.R) * 2 / 3),
                Math.Min(255, accent.G + (255 - accent.G) * 2 / 3),
                Math.Min(255, accent.B + (255 - accent.B) * 2 / 3));
            _iconBox.Invalidate();
            FigmaWindowsTheme.ApplyTintedOutlineButton(_action, accent);
            Invalidate();
            // The constructor sets the size before hooking Resize, so without this call a card
            // bound before any later resize would keep its children at their default positions.
            LayoutChildren();
        }

        void LayoutChildren()
        {
            int inset = 16;
            _iconBox.Location = new Point(Width - inset - 38, inset);
            // The title leaves 46 pixels on the right for the 38-pixel tile plus an 8-pixel gap,
            // and is never narrower than 40; at width 200 the tile sits at x = 146 and the title
            // is 122 wide.
            int titleW = Math.Max(40, Width - inset * 2 - 46);
            _title.SetBounds(inset, inset, titleW, 22);
            _value.SetBounds(inset, inset + 42, Width - inset * 2, 32);
            _subtitle.SetBounds(inset, inset + 74, Width - inset * 2, 18);
            // The button is anchored to the bottom: at the default height of 180 it spans y = 128
            // to 164.
            _action.SetBounds(inset, Height - inset - 36, Width - inset * 2, 36);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Filling from the parent instead of BackColor lets the corners outside the rounded
            // card show the parent's surface.
            FigmaWindowsTheme.FillParent(e.Graphics, this);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            FigmaWindowsTheme.FillParent(e.Graphics, this);
            FigmaWindowsTheme.PaintCard(e.Graphics, ClientRectangle, 16, _border, false);
        }
    }
}
