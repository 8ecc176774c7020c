/*
 * Builds two reusable right-to-left form pieces: a white header strip with a bold title over a
 * grey subtitle and a one-pixel bottom rule, and a holder that puts a caption above a 40-pixel
 * input. Both rely on WinForms docking order. The control added last to a parent claims its edge
 * first, so each one adds the lower control before the upper one.
 */
using System.Drawing;
using System.Windows.Forms;
using QcMain.Theme;

namespace QcMain.Controls
{
    /// <summary>
    /// Header panel that docks to the top of its form and takes its height from the shared sub-page
    /// header size.
    /// </summary>
    public sealed class FigmaModalHeader : Panel
    {
        public FigmaModalHeader(string title, string subtitle, string formBadge = "")
        {
            Dock = DockStyle.Top;
            Height = QcTheme.SubPageHeaderH;
            BackColor = Color.White;
            RightToLeft = RightToLeft.Yes;
            Padding = new Padding(24, 16, 24, 16);

            var titleLabel = new Label
            {
                Text = title,
                Font = FigmaWindowsTheme.Font(14, FontStyle.Bold),
                ForeColor = FigmaWindowsTheme.TextPrimary,
                Dock = DockStyle.Top,
                Height = 26,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.Yes
            };
            // ForeColor and Padding are set again after ApplyRtlLabel, so the values chosen here
            // are the ones that stand once the helper has run.
            FigmaWindowsTheme.ApplyRtlLabel(titleLabel);
            titleLabel.ForeColor = FigmaWindowsTheme.TextPrimary;
            titleLabel.Padding = new Padding(0);

            var sub = new Label
            {
                Text = subtitle ?? "",
                Font = FigmaWindowsTheme.Font(10, FontStyle.Regular),
                ForeColor = FigmaWindowsTheme.TextSecondary,
                Dock = DockStyle.Top,
                Height = 20,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.Yes,
                Margin = new Padding(0, 4, 0, 0)
            };
            FigmaWindowsTheme.ApplyRtlLabel(sub);
            sub.ForeColor = FigmaWindowsTheme.TextSecondary;
            sub.Padding = new Padding(0);

            // The subtitle is added before the title. The title is docked to the top first, and
            // the subtitle sits directly beneath it.
            Controls.Add(sub);
            Controls.Add(titleLabel);

            Paint += (s, e) =>
            {
                // Draws the bottom rule at Height - 1, the last visible pixel row, across the full
                // width.
                FigmaWindowsTheme.EnablePaintSmoothing(e.Graphics);
                using (var ln = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(ln, 0, Height - 1, Width, Height - 1);
            };
        }
    }

    /// <summary>
    /// Pairs a caption with an input inside a fill-docked Host panel. Control keeps the input so
    /// callers can reach it after layout.
    /// </summary>
    public sealed class FigmaLabeledField
    {
        public Panel Host { get; }
        public Control Control { get; }

        public FigmaLabeledField(string labelText, Control field)
        {
            Host = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 0),
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.Yes
            };
            var lbl = FigmaWindowsTheme.MakeFieldLabel(labelText);
            // The input is forced to dock top at 40 pixels, replacing any Dock or Height the
            // caller set.
            field.Dock = DockStyle.Top;
            field.Height = 40;
            Control = field;
            // The label is added after the field, so it claims its docking edge before the field
            // does.
            Host.Controls.Add(field);
            Host.Controls.Add(lbl);
        }
    }
}
