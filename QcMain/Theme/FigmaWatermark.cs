using System;
using System.Drawing;
using System.Windows.Forms;

namespace QcMain.Theme
{
    /// <summary>Grey placeholder text shown inside an empty, unfocused text box.</summary>
    public static class FigmaWatermark
    {
        public static void Attach(TextBox box, string text)
        {
            var cue = new Label
            {
                Text = text ?? "",
                Dock = DockStyle.Fill,
                AutoSize = false,
                UseMnemonic = false,
                Cursor = Cursors.IBeam,
                ForeColor = FigmaWindowsTheme.TextDisabled,
                RightToLeft = RightToLeft.No,
                TextAlign = box.RightToLeft == RightToLeft.Yes ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft
            };
            EventHandler sync = (s, e) =>
            {
                cue.Visible = box.TextLength == 0 && !box.Focused;
                cue.Font = box.Font;
                cue.BackColor = box.BackColor;
            };
            cue.Click += (s, e) => box.Focus();
            box.TextChanged += sync;
            box.FontChanged += sync;
            box.GotFocus += sync;
            box.LostFocus += sync;
            box.Controls.Add(cue);
            sync(box, EventArgs.Empty);
        }
    }
}
