/*
 * Builds and shows a modal, right-to-left report of one sync run from a QcSyncReport, with a
 * header, a scrolling stack of cards and a footer holding one close button. Callers go through the
 * static ShowReport, which passes the report to the private constructor. The constructor reads the
 * report's mode flags (HubExchange, InstrumentsOnly, IncludeHubSection) to pick the title, the
 * subtitle and which row sections to add. Each builder returns a Dock=Top wrapper panel with its
 * own fixed height, so the constructor can total those heights to size the dialog. The cards are
 * owner-painted, and count pills are made by Count and drawn by BuildSectionRow.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Models;
using QcMain.Theme;

namespace QcMain.Forms
{
    /// <summary>
    /// نمایش گزارش یکدست همگام‌سازی.
    /// </summary>
    public class QcSyncReportForm : Form
    {
        /// <summary>
        /// Private so that ShowReport, which rejects a null report, is the only way in. Every
        /// builder runs here once, so the layout is fixed when the dialog opens.
        /// </summary>
        private QcSyncReportForm(QcSyncReport report)
        {
            // A full sync is a web run that also includes the hub section. A hub-only exchange or
            // an instruments-only run is never a full sync, even when IncludeHubSection is set.
            bool fullSync = report.IncludeHubSection
                && !report.HubExchange
                && !report.InstrumentsOnly;
            // Checked in order: HubExchange wins over InstrumentsOnly, which wins over fullSync. A
            // run with none of them set gets the plain sync title.
            Text = report.HubExchange
                ? "گزارش ارسال و دریافت مرکز"
                : report.InstrumentsOnly
                    ? "گزارش دریافت تجهیزات"
                    : fullSync
                        ? "گزارش همگام‌سازی کامل"
                        : "گزارش همگام‌سازی";
            // Text direction is right-to-left but the layout is not mirrored, so the painting code
            // below places right-aligned text from the card's right edge itself.
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            Font = FigmaWindowsTheme.Font(9.5f);
            BackColor = FigmaWindowsTheme.Paper;

            // Only the hour and minute of FinishedAt are shown, for example 14:05, run through
            // ToPersianDigits.
            string timeText = FigmaWindowsTheme.ToPersianDigits(report.FinishedAt.ToString("HH:mm"));
            // InstrumentsOnly has no branch of its own: fullSync is false for it, so it falls
            // through to the web-comparison subtitle.
            string subtitle = report.HubExchange
                ? "نتیجه تبادل EventLog با مرکز · ساعت " + timeText
                : fullSync
                    ? "ارسال/دریافت وب و مرکز · ساعت " + timeText
                    : "مقایسه اطلاعات این سیستم با سامانه وب · ساعت " + timeText;
            // The third argument is a short scope tag that follows the same precedence as the
            // title.
            FigmaModalHeader header = new FigmaModalHeader(Text, subtitle,
                report.HubExchange ? "مرکز" : report.InstrumentsOnly ? "تجهیزات" : fullSync ? "وب + مرکز" : "سامانه وب");
            Panel footer = BuildFooter();

            Panel content = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(24, 16, 24, 8),
                BackColor = FigmaWindowsTheme.Paper
            };

            // Blocks are collected in top-to-bottom display order. The same list is later reversed
            // for docking and summed for the dialog height.
            List<Control> blocks = new List<Control>();

            blocks.Add(BuildStatusBanner(report));

            // Row sections are shown for a completed run, or for a failed run that still includes
            // the hub section. A failed plain web or instruments run shows only the banner plus
            // any warnings and notes.
            if (report.Completed || report.IncludeHubSection)
            {
                // A hub exchange shows only the hub rows. The web send and receive sections are
                // skipped.
                if (report.HubExchange)
                {
                    blocks.Add(BuildSectionTitle("نتیجه تبادل با مرکز"));
                    foreach (Control row in BuildHubSectionRows(report))
                        blocks.Add(row);
                }
                else
                {
                    // An instruments-only run skips the send section and relabels the receive
                    // section, which BuildSectionRows then cuts to three rows.
                    if (!report.InstrumentsOnly)
                    {
                        blocks.Add(BuildSectionTitle("ارسال تغییرات محلی به سامانه وب"));
                        foreach (Control row in BuildSendSectionRows(report))
                            blocks.Add(row);
                    }

                    blocks.Add(BuildSectionTitle(report.InstrumentsOnly ? "نتیجه به تفکیک بخش" : "دریافت از سامانه وب"));
                    foreach (Control row in BuildSectionRows(report))
                        blocks.Add(row);

                    // A full sync shows the hub rows after the web rows in the same report.
                    if (report.IncludeHubSection)
                    {
                        blocks.Add(BuildSectionTitle("ارسال و دریافت با مرکز"));
                        foreach (Control row in BuildHubSectionRows(report))
                            blocks.Add(row);
                    }
                }
            }

            // Warnings and notes are added whatever the outcome, so a failed run can still list
            // them.
            if (report.Warnings.Count > 0)
            {
                blocks.Add(BuildSectionTitle("موارد نیازمند بررسی"));
                foreach (string warning in report.Warnings)
                    blocks.Add(BuildMessageCard(warning,
                        FigmaWindowsTheme.WarningBg,
                        FigmaWindowsTheme.WarningBorder,
                        FigmaWindowsTheme.TextPrimary));
            }

            if (report.Notes.Count > 0)
            {
                blocks.Add(BuildSectionTitle("توضیحات"));
                foreach (string note in report.Notes)
                    blocks.Add(BuildMessageCard(note,
                        FigmaWindowsTheme.PageBg,
                        FigmaWindowsTheme.Border,
                        FigmaWindowsTheme.TextSecondary));
            }

            // With Dock=Top, WinForms docks the control added last at the top. Adding in reverse
            // therefore puts blocks[0], the status banner, at the top.
            for (int i = blocks.Count - 1; i >= 0; i--)
                content.Controls.Add(blocks[i]);

            // The add order matters: header is added last so it docks first at the top, footer
            // docks at the bottom, and the Fill panel added first takes the space left between
            // them.
            Controls.Add(content);
            Controls.Add(footer);
            Controls.Add(header);

            // Relies on each block's Height already being final, which holds because every builder
            // sets a fixed height when it creates the control.
            int contentHeight = 0;
            foreach (Control c in blocks)
                contentHeight += c.Height;
            int contentWanted = contentHeight + content.Padding.Vertical;
            // The content area is clamped to 200–460 px; anything taller scrolls through
            // AutoScroll. For example, a banner wrap of 96, one title of 34 and three rows of 72
            // give 346, plus 24 padding = 370, which is used as is.
            int dialogHeight = Math.Min(460, Math.Max(200, contentWanted));
            // The client width is fixed at 600; the header and footer heights are added on top of
            // the clamped content height.
            ClientSize = new Size(600, header.Height + footer.Height + dialogHeight);
        }

        private const int ContentWidth = 532;

        /// <summary>
        /// A null report shows nothing. The dialog is modal to owner and is disposed by the using
        /// block once it closes.
        /// </summary>
        public static void ShowReport(IWin32Window owner, QcSyncReport report)
        {
            if (report == null)
                return;
            using (QcSyncReportForm dlg = new QcSyncReportForm(report))
                dlg.ShowDialog(owner);
        }

        /// <summary>
        /// The footer is 72 px high with a one-pixel top rule. The close button is both
        /// AcceptButton and CancelButton, so Enter and Esc close the dialog as well as a click.
        /// </summary>
        private Panel BuildFooter()
        {
            Panel footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 72,
                Padding = new Padding(24, 16, 24, 16),
                BackColor = FigmaWindowsTheme.Paper
            };
            // The rule is painted on every repaint at y=0 across the current width, so it follows
            // resizes.
            footer.Paint += (s, e) =>
            {
                using (Pen pen = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };

            FigmaRoundedButton close = new FigmaRoundedButton { Text = "متوجه شدم", Width = 128, Height = 42 };
            FigmaWindowsTheme.ApplyPrimaryButton(close);
            close.Click += (s, e) => Close();
            footer.Controls.Add(close);

            // The button is kept at the left padding edge and y=15. Layout runs on footer resize
            // and again on Shown, once the final sizes are known.
            Action layout = () =>
            {
                close.Location = new Point(footer.Padding.Left, 15);
            };
            footer.Resize += (s, e) => layout();
            Shown += (s, e) => layout();
            AcceptButton = close;
            CancelButton = close;
            return footer;
        }

        /// <summary>
        /// Picks the banner's text by priority: SystemNotActivated, then !Completed, then
        /// HasProblems, then success. Tone then selects the colour triple and the badge glyph.
        /// </summary>
        private static Control BuildStatusBanner(QcSyncReport report)
        {
            Color back, border, fore;
            Tone tone;
            string title, desc;

            if (report.SystemNotActivated)
            {
                tone = Tone.Warning;
                title = "این سیستم در سامانه وب فعال نشده است";
                desc = "هیچ داده‌ای دریافت نشد. پس از فعال‌سازی این رایانه در سامانه وب، دوباره همگام‌سازی کنید.";
            }
            else if (!report.Completed)
            {
                // For a failure, a non-blank FatalError replaces the generic connection message,
                // whose wording depends on HubExchange.
                tone = Tone.Error;
                title = report.HubExchange ? "ارسال/دریافت مرکز انجام نشد"
                    : report.InstrumentsOnly ? "دریافت تجهیزات انجام نشد" : "همگام‌سازی انجام نشد";
                desc = string.IsNullOrWhiteSpace(report.FatalError)
                    ? (report.HubExchange
                        ? "ارتباط با مرکز برقرار نشد. اتصال اینترنت را بررسی و دوباره تلاش کنید."
                        : "ارتباط با سامانه وب برقرار نشد. اتصال اینترنت را بررسی و دوباره تلاش کنید.")
                    : report.FatalError;
            }
            else if (report.HasProblems)
            {
                tone = Tone.Warning;
                title = report.HubExchange
                    ? "تبادل با مرکز با هشدار تمام شد" : "همگام‌سازی با هشدار انجام شد";
                desc = "بیشتر اطلاعات به‌روز شد، اما چند مورد نیاز به بررسی دارد. جزئیات در پایین آمده است.";
            }
            else
            {
                // The success title varies by mode, while the success description has just three
                // variants: hub, web plus hub, or web only.
                tone = Tone.Success;
                title = report.HubExchange
                    ? "ارسال و دریافت با مرکز انجام شد"
                    : report.InstrumentsOnly
                        ? "تجهیزات با سامانه وب یکسان شد"
                        : report.IncludeHubSection ? "همگام‌سازی وب و مرکز با موفقیت انجام شد" : "همگام‌سازی با موفقیت انجام شد";
                desc = report.HubExchange
                    ? "وضعیت ارسال و دریافت EventLog با مرکز در بخش‌های زیر آمده است."
                    : report.IncludeHubSection
                        ? "نتیجه ارسال/دریافت سامانه وب و تبادل با مرکز در یک گزارش آمده است."
                        : "اطلاعات این سیستم اکنون دقیقاً مطابق سامانه وب است.";
            }

            // Any tone other than Warning or Error, which here is only Success, takes the default
            // branch.
            switch (tone)
            {
                case Tone.Warning:
                    back = FigmaWindowsTheme.WarningBg;
                    border = FigmaWindowsTheme.WarningBorder;
                    fore = FigmaWindowsTheme.WarningText;
                    break;
                case Tone.Error:
                    back = FigmaWindowsTheme.ErrorBg;
                    border = FigmaWindowsTheme.ErrorSurface;
                    fore = FigmaWindowsTheme.Error;
                    break;
                default:
                    back = FigmaWindowsTheme.SuccessBg;
                    border = FigmaWindowsTheme.SuccessBorder;
                    fore = FigmaWindowsTheme.Success;
                    break;
            }

            Font titleFont = FigmaWindowsTheme.Font(11.5f, FontStyle.Bold);
            Font descFont = FigmaWindowsTheme.Font(9.5f);
            // The description height is measured once at a fixed width of 444 px, so the card
            // height is set at build time and is not remeasured on resize.
            int descHeight = MeasureHeight(desc, descFont, 444);
            // The card height is made of the space above the description, the measured
            // description, and a bottom margin. For example, a one-line description measured at
            // the 20 px minimum gives 42 + 20 + 18 = 80.
            int cardHeight = 42 + descHeight + 18;

            // The wrapper is 16 px taller than the card it docks at the top, which leaves a
            // Paper-coloured gap below the banner.
            Panel wrap = new Panel
            {
                Dock = DockStyle.Top,
                Height = cardHeight + 16,
                BackColor = FigmaWindowsTheme.Paper
            };

            Panel card = new Panel
            {
                Dock = DockStyle.Top,
                Height = cardHeight,
                BackColor = FigmaWindowsTheme.Paper
            };
            FigmaWindowsTheme.EnableDoubleBuffer(card);
            // The paint handler captures the locals chosen above (tone, colours, title, desc,
            // fonts), so they must all be assigned before this point, which every branch does.
            card.Paint += (s, e) =>
            {
                Graphics g = e.Graphics;
                FigmaWindowsTheme.PaintRoundedFill(g, card.ClientRectangle, back, 12, border);

                // The round badge is 32×32, placed 16 px in from the card's right edge and 16 px
                // from the top.
                Rectangle badge = new Rectangle(card.Width - 16 - 32, 16, 32, 32);
                FigmaWindowsTheme.PaintRoundedFill(g, badge, FigmaWindowsTheme.Paper, 16, border);
                string glyph = tone == Tone.Success ? "✓" : "!";
                TextRenderer.DrawText(g, glyph, FigmaWindowsTheme.Font(12f, FontStyle.Bold), badge, fore,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

                // The text occupies the space from x=16 up to 12 px left of the badge. The title
                // ends in an ellipsis if it is too long, while the description wraps.
                int textRightMax = badge.Left - 12;
                Rectangle titleRect = new Rectangle(16, 14, textRightMax - 16, 26);
                TextRenderer.DrawText(g, title, titleFont, titleRect, fore,
                    TextFormatFlags.Right | TextFormatFlags.RightToLeft | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

                Rectangle descRect = new Rectangle(16, 40, textRightMax - 16, descHeight + 4);
                TextRenderer.DrawText(g, desc, descFont, descRect, FigmaWindowsTheme.TextSecondary,
                    TextFormatFlags.Right | TextFormatFlags.RightToLeft | TextFormatFlags.WordBreak);
            };

            wrap.Controls.Add(card);
            return wrap;
        }

        /// <summary>
        /// Section titles are fixed 34 px labels, right-aligned, with 6 px of top padding.
        /// </summary>
        private static Control BuildSectionTitle(string text)
        {
            Label lbl = new Label
            {
                Dock = DockStyle.Top,
                Height = 34,
                Text = text,
                Font = FigmaWindowsTheme.Font(10.5f, FontStyle.Bold),
                ForeColor = FigmaWindowsTheme.TextTitle,
                TextAlign = ContentAlignment.MiddleRight,
                Padding = new Padding(0, 6, 0, 0)
            };
            FigmaWindowsTheme.ApplyRtlLabel(lbl);
            // The colour is set again after ApplyRtlLabel, so TextTitle is the final fore colour
            // whatever that helper assigns.
            lbl.ForeColor = FigmaWindowsTheme.TextTitle;
            return lbl;
        }

        /// <summary>
        /// A lazy iterator: the rows are built only when the constructor's foreach enumerates it.
        /// It always yields three rows, for serum, device control and control results.
        /// </summary>
        private static IEnumerable<Control> BuildSendSectionRows(QcSyncReport report)
        {
            // Each row's total is sent plus skipped. For example, 5 sent and 2 skipped shows 7.
            int serumTotal = report.SerumPushSent + report.SerumPushSkipped;
            // The generic "sent" pill appears only when items were sent but every per-type count
            // is zero. For example, SerumPushSent 5 with both InLab counts 0 shows a "5 sent"
            // pill, but InLab 3 turns that pill into null so the total is not shown twice.
            yield return BuildSectionRow("سرم‌های کنترل (InLab)", serumTotal, "ارسال به سرور",
                Count(report.SerumInLabPushSent, "سرم InLab", PillKind.Added),
                Count(report.SerumInLabTestPushSent, "تست InLab", PillKind.Updated),
                Count(report.SerumPushSent > 0 && report.SerumInLabPushSent == 0 && report.SerumInLabTestPushSent == 0
                    ? report.SerumPushSent : 0, "ارسال شد", PillKind.Added),
                Count(report.SerumPushSkipped, "رد شد", PillKind.Neutral));

            int iControlTotal = report.IControlPushSent + report.IControlPushSkipped;
            yield return BuildSectionRow("کنترل دستگاه", iControlTotal, "ارسال به سرور",
                Count(report.IControlHeaderPushSent, "کنترل", PillKind.Added),
                Count(report.IControlProgramPushSent, "برنامه", PillKind.Updated),
                Count(report.IControlProgramLevelPushSent, "سطح", PillKind.Removed),
                Count(report.IControlPushSent > 0 && report.IControlHeaderPushSent == 0
                    && report.IControlProgramPushSent == 0 && report.IControlProgramLevelPushSent == 0
                    ? report.IControlPushSent : 0, "ارسال شد", PillKind.Added),
                Count(report.IControlPushSkipped, "رد شد", PillKind.Neutral));

            int resultTotal = report.ControlResultPushSent + report.ControlResultPushSkipped;
            yield return BuildSectionRow("نتایج کنترل", resultTotal, "ارسال به سرور",
                Count(report.ControlResultDailyPushSent, "روزانه", PillKind.Added),
                Count(report.ControlResultPrecisionPushSent, "Precision", PillKind.Updated),
                Count(report.ControlResultTTestPushSent, "T-Test", PillKind.Updated),
                Count(report.ControlResultSpecialPushSent, "سایر", PillKind.Added),
                Count(report.ControlResultPushSent > 0 && report.ControlResultDailyPushSent == 0
                    && report.ControlResultPrecisionPushSent == 0 && report.ControlResultTTestPushSent == 0
                    && report.ControlResultSpecialPushSent == 0 ? report.ControlResultPushSent : 0,
                    "ارسال شد", PillKind.Added),
                Count(report.ControlResultPushSkipped, "رد شد", PillKind.Neutral));
        }

        /// <summary>
        /// Yields one row with the number of queued hub items as its total, and pills for those
        /// applied and those that failed.
        /// </summary>
        private static IEnumerable<Control> BuildHubSectionRows(QcSyncReport report)
        {
            yield return BuildSectionRow("دریافت از مرکز", report.HubReceivedQueued, "بسته از مرکز",
                Count(report.HubReceivedOk, "اعمال شد", PillKind.Added),
                Count(report.HubReceivedFailed, "اعمال نشد", PillKind.Failed));
        }

        /// <summary>
        /// Yields the receive rows in a fixed order. An instruments-only run stops after the third
        /// row.
        /// </summary>
        private static IEnumerable<Control> BuildSectionRows(QcSyncReport report)
        {
            // A null Counts is replaced by a fresh SyncPersistResult, so the rows still render,
            // using that type's default counts.
            SyncPersistResult c = report.Counts ?? new SyncPersistResult();
            yield return BuildSectionRow("بخش‌ها", report.WorkGroupsFromServer,
                Count(c.WorkGroupsInserted, "جدید", PillKind.Added),
                Count(c.WorkGroupsUpdated, "به‌روز شد", PillKind.Updated),
                Count(c.WorkGroupsDeleted, "حذف منطقی", PillKind.Removed),
                Count(c.WorkGroupsSkipped, "رد شد", PillKind.Neutral),
                Count(c.WorkGroupsFailed, "خطا", PillKind.Failed));

            yield return BuildSectionRow("پرسنل بخش‌ها", report.WorkGroupPersonelFromServer,
                Count(c.WorkGroupPersonelInserted, "جدید", PillKind.Added),
                Count(c.WorkGroupPersonelUpdated, "به‌روز شد", PillKind.Updated),
                Count(c.WorkGroupPersonelDeleted, "حذف شد", PillKind.Removed),
                Count(c.WorkGroupPersonelSkipped, "رد شد", PillKind.Neutral),
                Count(c.WorkGroupPersonelFailed, "خطا", PillKind.Failed));

            yield return BuildSectionRow("تجهیزات", report.InstrumentsFromServer,
                Count(c.InstrumentsInserted, "جدید", PillKind.Added),
                Count(c.InstrumentsUpdated, "به‌روز شد", PillKind.Updated),
                Count(c.InstrumentsDeleted, "حذف شد", PillKind.Removed),
                Count(c.InstrumentsFailed, "خطا", PillKind.Failed));

            // yield break ends the enumeration here, so the workers, serum, control, role and user
            // rows are never built.
            if (report.InstrumentsOnly)
                yield break;

            yield return BuildSectionRow("کاربران آموزش‌دیده دستگاه‌ها", report.WorkersFromServer,
                Count(c.WorkersInserted, "جدید", PillKind.Added),
                Count(c.WorkersUpdated, "به‌روز شد", PillKind.Updated),
                Count(c.WorkersDeleted, "حذف شد", PillKind.Removed),
                Count(c.WorkersSkipped, "اطلاعات ناقص", PillKind.Neutral),
                Count(c.WorkersFailed, "خطا", PillKind.Failed));

            yield return BuildSectionRow("سرم‌های کنترل", report.SerumFromServer,
                Count(c.SerumInserted, "جدید", PillKind.Added),
                Count(c.SerumUpdated, "به‌روز شد", PillKind.Updated),
                Count(c.SerumSkipped, "از قبل موجود", PillKind.Neutral),
                Count(c.SerumFailed, "خطا", PillKind.Failed));

            yield return BuildSectionRow("کنترل دستگاه", report.IControlsFromServer,
                Count(c.IControlsInserted, "جدید", PillKind.Added),
                Count(c.IControlsUpdated, "به‌روز شد", PillKind.Updated),
                Count(c.IControlsDeleted, "حذف شد", PillKind.Removed),
                Count(c.IControlsSkipped, "رد شد", PillKind.Neutral),
                Count(c.IControlsFailed, "خطا", PillKind.Failed));

            yield return BuildSectionRow("نقش‌ها و دسترسی‌ها", report.RolesFromServer,
                Count(c.RolesInserted, "جدید", PillKind.Added),
                Count(c.RolesUpdated, "به‌روز شد", PillKind.Updated),
                Count(c.RolesFailed, "خطا", PillKind.Failed));

            yield return BuildSectionRow("کاربران و رمز ورود", report.UsersFromServer,
                Count(c.UsersInserted, "جدید", PillKind.Added),
                Count(c.UsersUpdated, "به‌روز شد", PillKind.Updated),
                Count(c.UsersSkipped, "بدون رمز", PillKind.Neutral),
                Count(c.UsersFailed, "خطا", PillKind.Failed));
        }

        /// <summary>
        /// Returns null for zero or negative values, and BuildSectionRow drops nulls, so empty
        /// categories take no room. A positive value becomes its ToPersianDigits text, a space and
        /// the label, in the colours of its kind.
        /// </summary>
        private static Pill? Count(int value, string label, PillKind kind)
        {
            if (value <= 0)
                return null;
            Color back, fore;
            switch (kind)
            {
                case PillKind.Added: back = FigmaWindowsTheme.SuccessBg; fore = FigmaWindowsTheme.Success; break;
                case PillKind.Updated: back = FigmaWindowsTheme.Level1Bg; fore = FigmaWindowsTheme.Level1Fg; break;
                case PillKind.Removed: back = FigmaWindowsTheme.WarningBg; fore = FigmaWindowsTheme.WarningText; break;
                case PillKind.Failed: back = FigmaWindowsTheme.ErrorBg; fore = FigmaWindowsTheme.Error; break;
                default: back = FigmaWindowsTheme.PillBg; fore = FigmaWindowsTheme.TextSecondary; break;
            }
            return new Pill { Text = FigmaWindowsTheme.ToPersianDigits(value) + " " + label, Back = back, Fore = fore };
        }

        /// <summary>
        /// The receive-side overload supplies the default total label, so only send and hub rows
        /// pass their own.
        /// </summary>
        private static Control BuildSectionRow(string title, int fromServer, params Pill?[] counts)
        {
            return BuildSectionRow(title, fromServer, "دریافت از سرور", counts);
        }

        /// <summary>
        /// Drops the null pills and, when none are left, shows one neutral "no change" pill, so
        /// every row has at least one. A blank totalLabel also falls back to the default label.
        /// </summary>
        private static Control BuildSectionRow(string title, int total, string totalLabel, params Pill?[] counts)
        {
            List<Pill> pills = new List<Pill>();
            foreach (Pill? pill in counts)
            {
                if (pill.HasValue)
                    pills.Add(pill.Value);
            }
            if (pills.Count == 0)
            {
                pills.Add(new Pill
                {
                    Text = "بدون تغییر",
                    Back = FigmaWindowsTheme.PillBg,
                    Fore = FigmaWindowsTheme.TextSecondary
                });
            }

            string subtitle = (string.IsNullOrWhiteSpace(totalLabel) ? "دریافت از سرور" : totalLabel)
                + ": " + FigmaWindowsTheme.ToPersianDigits(total) + " مورد";
            Font titleFont = FigmaWindowsTheme.Font(10f, FontStyle.Bold);
            Font subFont = FigmaWindowsTheme.Font(8.5f);
            Font pillFont = FigmaWindowsTheme.Font(8.5f, FontStyle.Bold);

            // The wrapper is 72 px and the card 64 px, which leaves an 8 px gap below each row.
            Panel wrap = new Panel
            {
                Dock = DockStyle.Top,
                Height = 72,
                BackColor = FigmaWindowsTheme.Paper
            };

            Panel card = new Panel
            {
                Dock = DockStyle.Top,
                Height = 64,
                BackColor = FigmaWindowsTheme.Paper
            };
            FigmaWindowsTheme.EnableDoubleBuffer(card);
            card.Paint += (s, e) =>
            {
                Graphics g = e.Graphics;
                FigmaWindowsTheme.PaintCard(g, card.ClientRectangle, 12);

                // The title and subtitle take a 200 px column ending 16 px from the right edge.
                // Pills must end 8 px short of that column.
                int textRightMax = card.Width - 16 - 200;
                Rectangle titleRect = new Rectangle(card.Width - 16 - 200, 11, 200, 22);
                TextRenderer.DrawText(g, title, titleFont, titleRect, FigmaWindowsTheme.TextPrimary,
                    TextFormatFlags.Right | TextFormatFlags.RightToLeft | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

                Rectangle subRect = new Rectangle(card.Width - 16 - 200, 33, 200, 20);
                TextRenderer.DrawText(g, subtitle, subFont, subRect, FigmaWindowsTheme.TextTertiary,
                    TextFormatFlags.Right | TextFormatFlags.RightToLeft | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

                int pillX = 16;
                int pillLeftBound = textRightMax - 8;
                // Pills are placed from x=16 rightward, starting with the last one, so the first
                // pill sits nearest the title in right-to-left reading order. Once a pill would
                // cross pillLeftBound the loop stops, and the lower-index pills not yet placed are
                // left undrawn.
                for (int i = pills.Count - 1; i >= 0; i--)
                {
                    Pill pill = pills[i];
                    // Each pill's width is its measured text plus 20 px of padding. The next pill
                    // starts 6 px after the previous one ends.
                    int width = TextRenderer.MeasureText(pill.Text, pillFont).Width + 20;
                    if (pillX + width > pillLeftBound)
                        break;
                    // Pills are 28 px high and centred vertically: (64 − 28) / 2 = 18.
                    Rectangle pillRect = new Rectangle(pillX, (card.Height - 28) / 2, width, 28);
                    FigmaWindowsTheme.PaintRoundedFill(g, pillRect, pill.Back, 14, null);
                    TextRenderer.DrawText(g, pill.Text, pillFont, pillRect, pill.Fore,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.RightToLeft);
                    pillX += width + 6;
                }
            };

            wrap.Controls.Add(card);
            return wrap;
        }

        /// <summary>
        /// Used for warning and note cards. The text is measured at a fixed width of 500, with 12
        /// px of padding above and below, and the wrapper adds an 8 px gap below the card.
        /// </summary>
        private static Control BuildMessageCard(string text, Color back, Color border, Color fore)
        {
            Font font = FigmaWindowsTheme.Font(9.5f);
            int textHeight = MeasureHeight(text, font, 500);
            int cardHeight = textHeight + 24;
            Panel wrap = new Panel
            {
                Dock = DockStyle.Top,
                Height = cardHeight + 8,
                BackColor = FigmaWindowsTheme.Paper
            };
            Panel card = new Panel
            {
                Dock = DockStyle.Top,
                Height = cardHeight,
                BackColor = FigmaWindowsTheme.Paper
            };
            FigmaWindowsTheme.EnableDoubleBuffer(card);
            card.Paint += (s, e) =>
            {
                FigmaWindowsTheme.PaintRoundedFill(e.Graphics, card.ClientRectangle, back, 8, border);
                // The text box is inset 16 px at both sides and 12 px from the top. It is 2 px
                // taller than the measured height, which keeps the last wrapped line from being
                // clipped.
                Rectangle textRect = new Rectangle(16, 12, card.Width - 32, textHeight + 2);
                TextRenderer.DrawText(e.Graphics, text, font, textRect, fore,
                    TextFormatFlags.Right | TextFormatFlags.RightToLeft | TextFormatFlags.WordBreak);
            };
            wrap.Controls.Add(card);
            return wrap;
        }

        /// <summary>
        /// Measures wrapped text at a fixed width with unbounded height. Null is measured as empty,
        /// and the result is never less than 20 px.
        /// </summary>
        private static int MeasureHeight(string text, Font font, int width)
        {
            Size size = TextRenderer.MeasureText(text ?? "", font, new Size(width, int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.RightToLeft);
            return Math.Max(20, size.Height);
        }

        /// <summary>
        /// A paint-ready count badge. Count returns it as nullable so that "nothing to show" can be
        /// filtered out before layout.
        /// </summary>
        private struct Pill
        {
            public string Text;
            public Color Back;
            public Color Fore;
        }

        /// <summary>
        /// Selects a pill's colour pair in Count. Neutral also matches the default branch there.
        /// </summary>
        private enum PillKind
        {
            Added,
            Updated,
            Removed,
            Neutral,
            Failed
        }

        /// <summary>
        /// Selects the banner's background, border and text colours. Success alone shows a check
        /// glyph; the other tones show "!".
        /// </summary>
        private enum Tone
        {
            Success,
            Warning,
            Error
        }
    }
}
