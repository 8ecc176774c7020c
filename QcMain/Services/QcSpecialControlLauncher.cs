/*
 * Opens the entry dialog for a chosen QC control on a device, resetting the Facad transaction
 * before and after. Analyte kinds go to the daily launch form with a zero-based level. Other kinds
 * go to the form QcControlFormFactory builds. Errors are shown in a message box and do not
 * propagate.
 */
using System;
using System.Windows.Forms;
using QcMain.Forms;
using QcMain.Models;

namespace QcMain.Services
{
    /// <summary>
    /// پنجره ویژه ثبت کنترل.
    /// </summary>
    public static class QcSpecialControlLauncher
    {
        public static void Open(IWin32Window owner, QcDeviceSummary device, QcControlKind kind, string level)
        {
            // Same as the full overload with no program code.
            Open(owner, device, kind, level, null);
        }

        public static void Open(
            IWin32Window owner, QcDeviceSummary device, QcControlKind kind, string level, string programCode)
        {
            // A null device opens nothing and leaves the transaction untouched.
            if (device == null)
                return;
            // The reset runs before opening and again in finally, so the dialog starts and ends
            // with no transaction left over, even when opening throws.
            Facad.Facad.ResetTransaction();
            try
            {
                if (QcControlKindParser.IsAnalyte(kind))
                {
                    int? levelOrder = ParseLevel(level);
                    using (var form = new QcDailyControlLaunchForm(
                               device.WizardType, device.InstrumentCode, levelOrder, programCode))
                    {
                        form.ShowDialog(owner);
                    }
                    return;
                }

                using (var form = QcControlFormFactory.Create(
                           kind, device.InstrumentCode, device.InstrumentName, device.QcFormId))
                {
                    // The factory returns null for kinds with no form; the user then gets an
                    // information message.
                    if (form == null)
                    {
                        MessageBox.Show(owner,
                            "فرم ثبت این کنترل هنوز در QcMain آماده نشده است.",
                            "کنترل کیفیت", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    form.ShowDialog(owner);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner,
                    "خطا در باز کردن ثبت کنترل: " + ex.Message,
                    "کنترل کیفیت", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                Facad.Facad.ResetTransaction();
            }
        }

        /// <summary>
        /// Maps a level label to a zero-based order by checking for the digits 3, 2 and 1 in that
        /// order. "Level 2" gives 1, "L3" gives 2, and text with none of these digits gives null.
        /// Because 3 is checked first, "13" also gives 2.
        /// </summary>
        private static int? ParseLevel(string level)
        {
            if (string.IsNullOrWhiteSpace(level))
                return null;
            if (level.IndexOf("3") >= 0)
                return 2;
            if (level.IndexOf("2") >= 0)
                return 1;
            if (level.IndexOf("1") >= 0)
                return 0;
            return null;
        }
    }
}
