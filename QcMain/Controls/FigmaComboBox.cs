/*
 * A drop-down control drawn by hand. It keeps its own item list and selected index, and opens a
 * ListBox inside a Panel that is added to the parent form while open. Opening fills and positions
 * the list, registers a message filter and moves focus to the list. A pick, Escape, loss of list
 * focus, or a click elsewhere goes through CloseList, which removes the filter and detaches the
 * panel. The index then changes through SelectedIndex, which raises SelectedIndexChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using QcMain.Theme;

namespace QcMain.Controls
{
    /// <summary>
    /// Figma drop-down list: a rounded field showing the selected item's text and a chevron; a click (or
    /// F4, Alt+Down, Space) opens the list below it, Up/Down step through the items. Items are any
    /// objects, shown by ToString(). FilterChrome gives the toolbar look (funnel glyph, larger radius).
    /// </summary>
    public class FigmaComboBox : Control, IMessageFilter
    {
        /// <summary>
        /// Height of one popup row; the popup shows at most 8 rows, 8 × 34 + 2 = 274 px.
        /// </summary>
        private const int RowHeight = 34;
        /// <summary>
        /// Items exposes this list read-only, so changes go through Add and Clear, which repaint.
        /// </summary>
        private readonly List<object> _items = new List<object>();
        /// <summary>
        /// -1 means no selection.
        /// </summary>
        private int _index = -1;
        private bool _hover;
        private bool _filterChrome;
        private Color _accent = FigmaWindowsTheme.Primary;
        /// <summary>
        /// Created on first open, reused afterwards, taken off the form on close and disposed in
        /// Dispose.
        /// </summary>
        private Panel _popup;
        private ListBox _list;
        /// <summary>
        /// Also records whether the message filter is registered.
        /// </summary>
        private bool _open;

        public event EventHandler SelectedIndexChanged;

        public FigmaComboBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Size = new Size(160, 40);
            BackColor = FigmaWindowsTheme.Paper;
            ForeColor = FigmaWindowsTheme.TextPrimary;
            Font = FigmaWindowsTheme.Font(9.5f);
            RightToLeft = RightToLeft.Yes;
            Cursor = Cursors.Hand;
            TabStop = true;
        }

        public IList<object> Items { get { return _items.AsReadOnly(); } }

        public int Count { get { return _items.Count; } }

        public Color AccentColor
        {
            get { return _accent; }
            set { _accent = value; Invalidate(); }
        }

        public bool FilterChrome
        {
            get { return _filterChrome; }
            set { _filterChrome = value; Invalidate(); }
        }

        public object SelectedItem
        {
            get { return _index >= 0 && _index < _items.Count ? _items[_index] : null; }
        }

        public int SelectedIndex
        {
            get { return _index; }
            set
            {
                // Accepts -1 to clear. Setting the current value again raises no event.
                if (value < -1 || value >= _items.Count) throw new ArgumentOutOfRangeException("value");
                if (value == _index) return;
                _index = value;
                Invalidate();
                var handler = SelectedIndexChanged;
                if (handler != null)
                    handler(this, EventArgs.Empty);
            }
        }

        /// <summary>Selects without raising SelectedIndexChanged (an index out of range clears the selection).</summary>
        public void SetSelectedIndexSilent(int index)
        {
            // Unlike the setter, any out-of-range index, such as 5 on three items, quietly becomes
            // -1.
            _index = index >= 0 && index < _items.Count ? index : -1;
            Invalidate();
        }

        public int Add(object item)
        {
            // Adding never changes the selection.
            _items.Add(item);
            Invalidate();
            return _items.Count - 1;
        }

        public void Clear()
        {
            _items.Clear();
            // Clears the selection without raising SelectedIndexChanged.
            _index = -1;
            Invalidate();
        }

        private void ShowList()
        {
            Form form = FindForm();
            // Does not open when there is no form, no items, or the control is disabled.
            if (form == null || _items.Count == 0 || !Enabled) return;
            if (_popup == null) BuildList();
            _list.Font = Font;
            _list.RightToLeft = RightToLeft;
            _list.Items.Clear();
            // The list is refilled on every open, so items added while closed show up.
            _list.Items.AddRange(_items.ToArray());
            // below the field, or above it when there is more room there
            Point at = form.PointToClient(PointToScreen(new Point(0, Height + 2)));
            // Three items give 3 × 34 + 2 = 104 px; twenty items are capped at 274 px.
            int h = Math.Min(8, _items.Count) * RowHeight + 2;
            int below = form.ClientSize.Height - at.Y - 4, above = at.Y - Height - 8;
            // Opens upward only when the list does not fit below and there is more room above.
            // With h 274, below 150 and above 400, it goes up and its top moves by Height + 4 +
            // 274.
            if (h > below && above > below)
            {
                h = Math.Min(h, above);
                at.Y -= Height + 4 + h;
            }
            else
                h = Math.Min(h, Math.Max(RowHeight + 2, below));
            _popup.Bounds = new Rectangle(at.X, at.Y, Math.Max(Width, 120), h);
            // Placing the popup on the form lets it extend past the control's bounds, and
            // BringToFront draws it over the other controls.
            form.Controls.Add(_popup);
            _popup.BringToFront();
            _list.SelectedIndex = _index;
            _open = true;
            // The filter is active only while the list is open.
            Application.AddMessageFilter(this);
            // The list takes focus so that its LostFocus closes the popup.
            _list.Focus();
            Invalidate();
        }

        private void BuildList()
        {
            _list = new ListBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                IntegralHeight = false,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = RowHeight,
                BackColor = FigmaWindowsTheme.Paper
            };
            // The 1 px padding shows the panel's muted colour as a border around the list.
            _popup = new Panel { Padding = new Padding(1), BackColor = FigmaWindowsTheme.BorderMuted };
            _popup.Controls.Add(_list);
            _list.DrawItem += (s, e) =>
            {
                if (e.Index < 0) return;
                bool sel = (e.State & DrawItemState.Selected) != 0;
                using (var b = new SolidBrush(sel ? FigmaWindowsTheme.Tint(_accent, 0.12f) : FigmaWindowsTheme.Paper))
                    e.Graphics.FillRectangle(b, e.Bounds);
                TextRenderer.DrawText(e.Graphics, Convert.ToString(_list.Items[e.Index]), Font, Rectangle.Inflate(e.Bounds, -10, 0),
                    sel ? _accent : FigmaWindowsTheme.TextPrimary, TextFlags());
            };
            // Hovering moves the highlight, so Enter picks the row under the pointer.
            _list.MouseMove += (s, e) =>
            {
                int i = _list.IndexFromPoint(e.Location);
                if (i >= 0 && i != _list.SelectedIndex) _list.SelectedIndex = i;
            };
            _list.MouseClick += (s, e) => PickFromList(_list.IndexFromPoint(e.Location));
            // Marks Enter and Escape as input keys so the list's KeyDown gets them, rather than
            // the form's own handling of those keys.
            _list.PreviewKeyDown += (s, e) => e.IsInputKey |= e.KeyCode == Keys.Enter || e.KeyCode == Keys.Escape;
            _list.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter) PickFromList(_list.SelectedIndex);
                else if (e.KeyCode == Keys.Escape) PickFromList(-1);
                else return;
                e.Handled = true;
            };
            _list.LostFocus += (s, e) => CloseList();
        }

        private void CloseList()
        {
            // Guards against repeated closing: returning focus below fires the list's LostFocus,
            // which calls back into this method.
            if (!_open) return;
            _open = false;
            Application.RemoveMessageFilter(this);
            // Focus goes back to the field only when the list had it; clearing _open first makes
            // that nested call return at once.
            if (_list.Focused) Focus();
            if (_popup.Parent != null) _popup.Parent.Controls.Remove(_popup);
            Invalidate();
        }

        private void PickFromList(int index)
        {
            // The list is closed before the index changes, so SelectedIndexChanged handlers see a
            // closed drop-down.
            CloseList();
            if (index >= 0) SelectedIndex = index;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _popup != null)
            {
                // Removes the filter if the control is disposed while open; otherwise the
                // application would keep calling this instance.
                if (_open) Application.RemoveMessageFilter(this);
                _open = false;
                _popup.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>While the list is open, a click anywhere else closes it.</summary>
        bool IMessageFilter.PreFilterMessage(ref Message m)
        {
            const int WM_LBUTTONDOWN = 0x201, WM_RBUTTONDOWN = 0x204, WM_NCLBUTTONDOWN = 0xA1;
            if (_open && (m.Msg == WM_LBUTTONDOWN || m.Msg == WM_RBUTTONDOWN || m.Msg == WM_NCLBUTTONDOWN))
            {
                // FromHandle gives null for a window that is not a .NET control, and such a click
                // also closes the list.
                Control c = Control.FromHandle(m.HWnd);
                // Clicks on the field itself are left to OnMouseDown, which toggles the list.
                // Returning false lets every click reach its target.
                if (c != this && c != _popup && !_popup.Contains(c)) CloseList();
            }
            return false;
        }

        private TextFormatFlags TextFlags()
        {
            return TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                   | (RightToLeft == RightToLeft.Yes ? TextFormatFlags.Right | TextFormatFlags.RightToLeft : TextFormatFlags.Left);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Captured before Focus, because taking focus from the list closes it. Without this, a
            // click on an open field would reopen it at once.
            bool wasOpen = _open;
            Focus();
            // A right click only focuses the field.
            if (e.Button != MouseButtons.Left) return;
            if (wasOpen) CloseList();
            else ShowList();
        }

        protected override bool IsInputKey(Keys keyData)
        {
            Keys k = keyData & Keys.KeyCode;
            // Makes Up and Down reach OnKeyDown instead of moving focus to another control.
            return k == Keys.Up || k == Keys.Down || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Alt+Down opens the list before the plain Down case is checked. Down from -1 selects
            // item 0; Up stops at 0 and does nothing at -1.
            if (e.KeyCode == Keys.F4 || (e.Alt && e.KeyCode == Keys.Down) || e.KeyCode == Keys.Space)
                ShowList();
            else if (e.KeyCode == Keys.Down && _index < _items.Count - 1)
                SelectedIndex = _index + 1;
            else if (e.KeyCode == Keys.Up && _index > 0)
                SelectedIndex = _index - 1;
            else
                return;
            e.Handled = true;
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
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
            // The border is the accent colour when focused or open, a 45% tint on hover, and muted
            // otherwise.
            Color border = Focused || _open ? _accent : (_hover ? FigmaWindowsTheme.Tint(_accent, 0.45f) : FigmaWindowsTheme.BorderMuted);
            FigmaWindowsTheme.PaintRoundedFill(g, ClientRectangle, Enabled ? BackColor : FigmaWindowsTheme.PageBg,
                _filterChrome ? 12 : 10, border, Focused || _open ? 1.5f : 1f);

            bool rtl = RightToLeft == RightToLeft.Yes;
            int lead = 12;
            if (_filterChrome)
            {
                // The 16 px funnel sits on the leading side, which is the right side in RTL, and
                // lead reserves 36 px for it.
                var funnel = new Rectangle(rtl ? Width - 12 - 16 : 12, (Height - 16) / 2, 16, 16);
                FigmaFilterButton.DrawFunnel(g, funnel, FigmaWindowsTheme.TextTertiary);
                lead = 36;
            }
            // chevron on the trailing side
            float cx = rtl ? 18 : Width - 18, cy = Height / 2f;
            using (var pen = new Pen(Enabled ? _accent : FigmaWindowsTheme.TextDisabled, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLines(pen, new[] { new PointF(cx - 4, cy - 2), new PointF(cx, cy + 2), new PointF(cx + 4, cy - 2) });

            // For a 160 px RTL field, the text box starts at x 32 with width 116, or 92 with the
            // funnel.
            var text = new Rectangle(rtl ? 32 : lead, 0, Math.Max(0, Width - 32 - lead), Height);
            TextRenderer.DrawText(g, Convert.ToString(SelectedItem), Font, text,
                Enabled ? ForeColor : FigmaWindowsTheme.TextDisabled, TextFlags());
        }
    }
}
