/*
 * Offers to make the session's control serum the stored default for its instrument, form and
 * level. It reads the current default through a program-specific overload when the session has a
 * ProgramCode, and compares it with the session's serial and company. Only when they differ does
 * it ask through FigmaConfirmForm. The update uses the same program choice as the read. A failed
 * lookup is swallowed and leaves the default empty, which leads to the prompt.
 */
using System;
using System.Windows.Forms;
using Facad;
using QcMain.Forms;
using QcMain.Models;

namespace QcMain.Services
{
    /// <summary>پیش‌فرض کردن سرم کنترل فعلی را پیشنهاد می‌دهد، وقتی با سرم پیش‌فرض دستگاه فرق دارد.</summary>
    public static class QcDefaultSerumPrompt
    {
        public static void OfferIfNeeded(IWin32Window owner, QcDailyControlSession session)
        {
            // Nothing is offered without a serum, a serum serial and an instrument code.
            if (session == null || !session.HasSerum
                || string.IsNullOrWhiteSpace(session.SerumSerial)
                || string.IsNullOrWhiteSpace(session.InstrumentCode))
                return;

            var formId = session.FormId ?? "";
            // The stored level is one-based: LevelIndex 0 becomes "1".
            var dataKind = (session.LevelIndex + 1).ToString();
            string defaultSerial = "";
            string defaultCompany = "";

            try
            {
                string def = string.IsNullOrWhiteSpace(session.ProgramCode)
                    ? Facad.Facad.SerumControlInLabGetDefualtSerumControl(dataKind, session.InstrumentCode, formId)
                    : Facad.Facad.SerumControlInLabGetDefualtSerumControl(
                        dataKind, session.InstrumentCode, formId, session.ProgramCode);

                // The default is expected as "serial|company". A value with no pipe is ignored and
                // leaves both defaults empty.
                if (!string.IsNullOrWhiteSpace(def) && def.IndexOf('|') >= 0)
                {
                    var parts = def.Split('|');
                    defaultSerial = (parts[0] ?? "").Trim();
                    defaultCompany = parts.Length > 1 ? (parts[1] ?? "").Trim() : "";
                }
            }
            catch { }

            var curSerial = (session.SerumSerial ?? "").Trim();
            var curCompany = (session.Company ?? "").Trim();

            // The prompt is skipped only when a default serial exists and equals the current
            // serial, ignoring case, and the default company is blank or also matches. For
            // example, default "AB12|X" with a current serial "ab12" and company "Y" still
            // prompts. With no stored default, the prompt always appears.
            if (string.Equals(defaultSerial, curSerial, StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrEmpty(defaultSerial) || string.IsNullOrEmpty(defaultCompany)
                    || string.Equals(defaultCompany, curCompany, StringComparison.OrdinalIgnoreCase))
                && !string.IsNullOrEmpty(defaultSerial))
                return;

            // The caption falls back to the serial. The bullet separator appears only when both
            // the program name and the level text are present.
            var caption = !string.IsNullOrWhiteSpace(session.SerumCaption) ? session.SerumCaption : curSerial;
            var detail = "سرم فعلی: " + caption;
            if (!string.IsNullOrWhiteSpace(session.ProgramName) || !string.IsNullOrWhiteSpace(session.LevelText))
            {
                detail += Environment.NewLine
                    + (string.IsNullOrWhiteSpace(session.ProgramName) ? "" : session.ProgramName)
                    + (string.IsNullOrWhiteSpace(session.ProgramName) || string.IsNullOrWhiteSpace(session.LevelText)
                        ? "" : "  •  ")
                    + session.LevelText;
            }

            // If the user declines, the method returns without saving.
            if (!FigmaConfirmForm.Ask(owner,
                "سرم کنترل پیش‌فرض",
                "این سرم کنترل با سرم کنترل پیش‌فرض فرق دارد. آیا می‌خواهید این را پیش‌فرض کنید؟",
                detail,
                "بله، پیش‌فرض شود",
                "پیش‌فرض", false))
                return;
            try
            {
                bool ok;
                // This branch chooses the same overload as the lookup above, so the default is
                // written under the same program key it was read from.
                if (!string.IsNullOrWhiteSpace(session.ProgramCode))
                {
                    ok = Facad.Facad.SerumControlInLabUpdateDefualt(
                        Facad.Facad.UserGetOnlineUser(),
                        curSerial,
                        Facad.Facad.GetLabCode(),
                        curCompany,
                        session.InstrumentCode,
                        "True",
                        formId,
                        dataKind,
                        session.ProgramCode);
                }
                else
                {
                    ok = Facad.Facad.SerumControlInLabUpdateDefualt(
                        Facad.Facad.UserGetOnlineUser(),
                        curSerial,
                        Facad.Facad.GetLabCode(),
                        curCompany,
                        session.InstrumentCode,
                        "True",
                        formId,
                        dataKind);
                }
                if (ok)
                {
                    // If the alert call throws, a message box shows the success text instead.
                    try { Facad.Facad.ShowAlert("سرم پیش‌فرض ذخیره شد", 0, owner as Form); }
                    catch { MessageBox.Show(owner, "سرم پیش‌فرض ذخیره شد", "سرم کنترل پیش‌فرض", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                }
                else
                {
                    MessageBox.Show(owner, "ذخیره سرم پیش‌فرض انجام نشد.", "سرم کنترل پیش‌فرض", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "خطا در ذخیره سرم پیش‌فرض: " + ex.Message, "سرم کنترل پیش‌فرض", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
