/*
 * Opens the results review for a device. Analyte kinds go to QcReviewResultsForm, keyed by the
 * device's wizard type, and every other kind goes to QcSpecialControlReportForm. The Facad
 * transaction state is reset before the dialog and again in finally, so the reset also runs when
 * the form throws; the error is shown as a warning.
 */
using System;
using System.Windows.Forms;
using Facad;
using QcMain.Forms;
using QcMain.Models;

namespace QcMain.Services
{
    /// <summary>باز کردن بررسی نتایج (هم آنالیت و هم کنترل\u200Cهای ثبت\u200Cشده مثل T-Test).</summary>
    public static class QcControlReportLauncher
    {
        public static void Open(IWin32Window owner, QcDeviceSummary device, QcControlKind kind)
        {
            // A null device returns before any transaction reset.
            if (device == null) return;
            Facad.Facad.ResetTransaction();
            try
            {
                if (QcControlKindParser.IsAnalyte(kind))
                {
                    using (var review = new QcReviewResultsForm(device.WizardType, device))
                        review.ShowDialog(owner);
                    return;
                }

                using (var review = new QcSpecialControlReportForm(kind, device))
                    review.ShowDialog(owner);
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "خطا در باز کردن بررسی نتایج: " + ex.Message,
                    "کنترل کیفیت", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                Facad.Facad.ResetTransaction();
            }
        }
    }
}
