/*
 * Displays one analysis result as a scrolling column of word-wrapped labels. BuildContent creates
 * the labels through Block and Section, keeps only non-empty ones in _blocks, and adds them to the
 * content panel in reverse order. LayoutBlocks then sets each label's height from its measured
 * text whenever the panel resizes. Sections with no text are skipped entirely, heading included,
 * so only fields with content take space.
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
    /// <summary>
    /// نتیجه تحلیل هوش مصنوعی واکاوه: وضعیت کلی، خلاصه، یافته‌ها، نظر بر سطوح، وستگارد، علل محتمل و اقدامات.
    /// </summary>
    public class VkAssistanteResultForm : Form
    {
        private readonly VkAssistanteAnalysis _analysis;
        private readonly Panel _content;
        /// <summary>
        /// Non-empty labels in display order; used both for adding them to the panel and for sizing
        /// them.
        /// </summary>
        private readonly List<Label> _blocks = new List<Label>();

        public VkAssistanteResultForm(VkAssistanteAnalysis analysis)
        {
            // A null analysis is replaced by an empty one so BuildContent never reads from a null
            // reference at the top level.
            _analysis = analysis ?? new VkAssistanteAnalysis();

            Text = "نتیجه تحلیل واکاوه";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(760, 640);
            MinimumSize = new Size(560, 420);
            Font = FigmaWindowsTheme.Font(9.5f);
            BackColor = FigmaWindowsTheme.Paper;

            var header = new FigmaModalHeader(
                string.IsNullOrWhiteSpace(_analysis.PrintTitle) ? "گزارش vkAssistante" : _analysis.PrintTitle,
                _analysis.PrintSubtitle);

            _content = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(24, 12, 24, 12),
                BackColor = FigmaWindowsTheme.Paper
            };
            // Label heights depend on the available width, so they are recomputed on every resize
            // of the content panel.
            _content.Resize += (s, e) => LayoutBlocks();

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 72, Padding = new Padding(24, 16, 24, 16) };
            footer.Paint += (s, e) =>
            {
                using (var pen = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };
            var btnClose = new FigmaRoundedButton { Text = "بستن", Width = 110, Height = 42, Dock = DockStyle.Left };
            FigmaWindowsTheme.ApplyPrimaryButton(btnClose);
            btnClose.Click += (s, e) => Close();
            footer.Controls.Add(btnClose);
            CancelButton = btnClose;
            // The close button is both Accept and Cancel, so Enter and Escape both close the
            // window.
            AcceptButton = btnClose;

            BuildContent();
            Controls.Add(_content);
            Controls.Add(footer);
            Controls.Add(header);
        }

        private void BuildContent()
        {
            var a = _analysis;
            Color fg, bg;
            // The colour pair comes from the untranslated status, while the shown text prefers the
            // Persian status when one is given.
            StatusColors(a.OverallStatus, out fg, out bg);
            string status = string.IsNullOrWhiteSpace(a.OverallStatusFa) ? a.OverallStatus : a.OverallStatusFa;
            // With no status text no pill is created.
            if (!string.IsNullOrWhiteSpace(status))
            {
                var pill = Block("وضعیت کلی: " + status, 10.5f, FontStyle.Bold, fg);
                pill.BackColor = bg;
                pill.Padding = new Padding(12, 6, 12, 6);
            }
            Block(a.Headline, 11f, FontStyle.Bold, FigmaWindowsTheme.TextTitle);
            Section("خلاصه", a.Summary);

            // Each finding becomes a bullet such as "• [هشدار] Title: Detail" for severity
            // "warning"; the bracket is left out without a severity and the colon without a
            // detail.
            Section("یافته‌ها", string.Join("\n", a.Findings.Select(f =>
                "• " + (string.IsNullOrWhiteSpace(f.Severity) ? "" : "[" + SeverityFa(f.Severity) + "] ")
                + f.Title + (string.IsNullOrWhiteSpace(f.Detail) ? "" : ": " + f.Detail))));
            Section("نظر بر سطوح", string.Join("\n", a.MetricsCommentary.Select(m => "• " + m.Level + ": " + m.Comment)));
            Section("قوانین وستگارد", a.WestgardCommentary);
            Section("علل محتمل", string.Join("\n", a.ProbableCauses.Select(c => "• " + c)));
            // Actions are sorted by priority before joining; the number shown is the priority
            // itself, not the position in the list.
            Section("اقدامات پیشنهادی", string.Join("\n", a.RecommendedActions.OrderBy(x => x.Priority)
                .Select(x => FigmaWindowsTheme.ToPersianDigits(x.Priority) + ". " + x.Action)));
            // The disclaimer gets extra top padding to set it apart from the last section.
            Block(a.Disclaimer, 8.5f, FontStyle.Italic, FigmaWindowsTheme.TextTertiary).Padding = new Padding(0, 16, 0, 0);

            // Dock=Top stacks the last one added on top: add them bottom first
            for (int i = _blocks.Count - 1; i >= 0; i--)
                _content.Controls.Add(_blocks[i]);
        }

        private void Section(string title, string text)
        {
            // A blank body removes the heading too.
            if (string.IsNullOrWhiteSpace(text)) return;
            Block(title, 10f, FontStyle.Bold, FigmaWindowsTheme.Primary).Padding = new Padding(0, 14, 0, 2);
            Block(text, 9.5f, FontStyle.Regular, FigmaWindowsTheme.TextPrimary);
        }

        /// <summary>
        /// Creates a top-docked label with trimmed text but records it in _blocks only when that
        /// text is non-empty, so a caller may set Padding on a label that is never shown.
        /// </summary>
        private Label Block(string text, float size, FontStyle style, Color color)
        {
            var label = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = false,
                Text = (text ?? "").Trim(),
                Font = FigmaWindowsTheme.Font(size, style),
                TextAlign = ContentAlignment.TopLeft
            };
            FigmaWindowsTheme.ApplyRtlLabel(label);
            label.ForeColor = color;
            if (label.Text.Length > 0) _blocks.Add(label);
            return label;
        }

        private void LayoutBlocks()
        {
            // The usable width subtracts the panel padding and a vertical scrollbar's width, with
            // 100 px as a floor. For example, a client width of 760, padding of 48 and a 17 px
            // scrollbar give 695, and a label with 24 px horizontal padding is measured at 671.
            int width = Math.Max(100, _content.ClientSize.Width - _content.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
            foreach (var label in _blocks)
            {
                Size size = TextRenderer.MeasureText(label.Text, label.Font, new Size(width - label.Padding.Horizontal, int.MaxValue),
                    TextFormatFlags.WordBreak | TextFormatFlags.RightToLeft);
                // Height is the wrapped text height plus the label's vertical padding plus 4 px.
                label.Height = size.Height + label.Padding.Vertical + 4;
            }
        }

        private static string SeverityFa(string severity)
        {
            // Matching ignores case and surrounding spaces; an unknown severity is shown as given.
            switch ((severity ?? "").Trim().ToLowerInvariant())
            {
                case "reject": return "رد";
                case "warning": return "هشدار";
                case "info": return "اطلاع";
                default: return severity;
            }
        }

        private static void StatusColors(string status, out Color fg, out Color bg)
        {
            // Anything other than accept, warning or reject gets the neutral colours.
            switch ((status ?? "").Trim().ToLowerInvariant())
            {
                case "accept": fg = FigmaWindowsTheme.Success; bg = FigmaWindowsTheme.SuccessBg; break;
                case "warning": fg = FigmaWindowsTheme.WarningText; bg = FigmaWindowsTheme.WarningBg; break;
                case "reject": fg = FigmaWindowsTheme.Error; bg = FigmaWindowsTheme.ErrorBg; break;
                default: fg = FigmaWindowsTheme.TextSecondary; bg = FigmaWindowsTheme.PillBg; break;
            }
        }
    }
}
