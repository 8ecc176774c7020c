/*
 * Opens the data-entry form for one control kind from a wizard type. The wizard type becomes a
 * form id, and the catalog decides whether an instrument must be chosen first. If it must, a
 * picker dialog supplies the instrument code and a name lookup runs before QcControlFormFactory
 * builds the form. Cancelling the picker or returning a blank code stops without opening anything.
 * A kind with no form only shows an information message.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Facad;
using QcMain.Forms;
using QcMain.Models;
using WSConnector;

namespace QcMain.Services
{
    public static class LegacyControlBridge
    {
        public static void Open(IWin32Window owner, string wizardType, QcControlKind kind)
        {
            var formId  = QcFormMetadata.ToFormId(wizardType);
            var instrumentCode = string.Empty;
            var instrumentName = string.Empty;

            if (RequiresInstrument(formId, kind))
            {
                using (var picker = new QcInstrumentPickerForm(wizardType, null))
                {
                    if (picker.ShowDialog(owner) != DialogResult.OK) return;
                    instrumentCode = picker.SelectedInstrumentCode;
                }
                if (string.IsNullOrWhiteSpace(instrumentCode)) return;
                instrumentName = ResolveInstrumentName(instrumentCode);
            }

            using (var form = QcControlFormFactory.Create(kind, instrumentCode, instrumentName, formId))
            {
                if (form == null)
                {
                    MessageBox.Show(owner, "فرم ثبت این کنترل هنوز در QcMain آماده نشده است.",
                        "کنترل کیفیت", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                form.ShowDialog(owner);
            }
        }

        static bool RequiresInstrument(string formId, QcControlKind kind)
        {
            // Find is given a null instrument type, so only the form-based kinds are listed. A
            // device kind such as Centrifuge finds no entry and is treated as needing an
            // instrument.
            var type = QcControlTypeCatalog.Find(formId, null, kind);
            return type == null || type.RequiresInstrument;
        }

        static string ResolveInstrumentName(string instrumentCode)
        {
            try
            {
                // The display name is read from column 3 of the first row. Any exception, null
                // result or empty table falls through to returning the code itself.
                var ds = Facad.Facad.InstrumentGetKhastListByCode(instrumentCode, Facad.Facad.GetLabCode());
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                    return Convert.ToString(ds.Tables[0].Rows[0][3]);
            }
            catch { }
            return instrumentCode;
        }
    }
}
