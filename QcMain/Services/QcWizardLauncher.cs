/*
 * Opens the quality-control dialogs modally over a given owner window. The register-control and
 * review-results paths reset the facade transaction before showing a form and again in finally.
 * The reset therefore happens after a cancel, a normal close or an error alike. Any exception from
 * creating or showing a form is shown as a warning message and does not reach the caller.
 */
using System;
using System.Windows.Forms;
using QcMain.Forms;
using QcMain.Models;

namespace QcMain.Services
{
    public static class QcWizardLauncher
    {
        /// <summary>The shared "control definition" picker (analyte vs QC sample).</summary>
        public static void OpenRegisterControl(IWin32Window owner, string wizardType)
        {
            Facad.Facad.ResetTransaction();
            try
            {
                QcControlKind kind;
                // The picker is disposed before the chosen form opens; only its SelectedKind is
                // kept.
                using (var picker = new QcControlTypePickerForm(wizardType))
                {
                    // A cancelled picker opens nothing, and the finally block still resets the
                    // transaction.
                    if (picker.ShowDialog(owner) != DialogResult.OK)
                        return;

                    kind = picker.SelectedKind;
                }

                // Analyte kinds open the daily control form; every other kind goes to
                // LegacyControlBridge with the same wizard type.
                if (QcControlKindParser.IsAnalyte(kind))
                {
                    using (var launchForm = new QcDailyControlLaunchForm(wizardType))
                        launchForm.ShowDialog(owner);
                    return;
                }

                LegacyControlBridge.Open(owner, wizardType, kind);
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "خطا در باز کردن ثبت کنترل: " + ex.Message, "کنترل کیفیت",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                Facad.Facad.ResetTransaction();
            }
        }

        /// <summary>Backward-compatible alias: the shared "control definition" picker.</summary>
        public static void OpenDailyControl(IWin32Window owner, string wizardType)
        {
            // Behaves exactly like OpenRegisterControl, including both transaction resets.
            OpenRegisterControl(owner, wizardType);
        }

        public static void OpenReviewResults(IWin32Window owner, string wizardType)
        {
            // Passes a null device to the review form.
            OpenReviewResults(owner, wizardType, null);
        }

        public static void OpenReviewResults(IWin32Window owner, string wizardType, QcDeviceSummary device)
        {
            Facad.Facad.ResetTransaction();
            try
            {
                using (var frm = new QcReviewResultsForm(wizardType, device))
                    frm.ShowDialog(owner);
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "خطا در باز کردن بررسی نتایج: " + ex.Message, "کنترل کیفیت",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                Facad.Facad.ResetTransaction();
            }
        }

        /// <summary>
        /// Unlike the other launchers, this one does not reset the facade transaction around the
        /// dialog.
        /// </summary>
        public static void OpenCilaTest(IWin32Window owner)
        {
            try
            {
                using (var frm = new QcCilaTestForm(true, false))
                    frm.ShowDialog(owner);
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "خطا در باز کردن جدول TEa: " + ex.Message, "کنترل کیفیت",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
