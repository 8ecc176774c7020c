/*
 * Maps a control kind to a new modal entry form, passing the instrument code and name only to the
 * forms whose constructors take them; the caller owns and disposes the returned form.
 */
using System.Windows.Forms;
using QcMain.Forms;
using QcMain.Models;

namespace QcMain.Services
{
    public static class QcControlFormFactory
    {
        public static Form Create(QcControlKind kind, string instrumentCode, string instrumentName, string formId)
        {
            switch (kind)
            {
                case QcControlKind.Bilirubinometer:
                    return new QcBilirubinometerForm(instrumentCode, instrumentName);

                case QcControlKind.Centrifuge:
                    return new QcCentrifugeForm(instrumentCode, instrumentName, formId);

                case QcControlKind.TTest:
                case QcControlKind.CheckTest:
                case QcControlKind.Duplicate:
                    // These three kinds share one paired-test form, which receives the kind so it
                    // can tell them apart.
                    return new QcPairedTestForm(kind, instrumentCode, instrumentName);

                case QcControlKind.EsrReader:
                    return new QcEsrReaderForm(instrumentCode, instrumentName);

                case QcControlKind.DistilledWater:
                    return new QcDistilledWaterForm(instrumentCode, instrumentName);

                case QcControlKind.Precision:
                    // Precision gets no instrument, matching its catalog entry, which does not
                    // require one.
                    return new QcPrecisionForm();

                case QcControlKind.UrineStrip:
                case QcControlKind.SsaQual:
                case QcControlKind.H2O2:
                case QcControlKind.Banzedin:
                case QcControlKind.OdOs:
                    return new QcQualitativeUrineForm(kind);

                default:
                    // AnalyteControl and any kind not listed here land in this branch. Callers
                    // must handle the null, as LegacyControlBridge does with its message.
                    return null;
            }
        }
    }
}
