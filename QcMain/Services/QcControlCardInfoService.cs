/*
 * Builds the summary shown on a QC control card for one control row and one instrument. Resolve
 * first fills every text field with a dash placeholder and then takes one of two paths.
 * Serum-level kinds get a level label plus the lot and control-material name, looked up through
 * the Facad data layer from the instrument, level and form. Every other kind gets the latest
 * record date, found by loading that kind's record table and scanning it for the newest date
 * belonging to the instrument. GetLastRecordDate is public and is also called by QcControlSchedule
 * when it works out due status.
 */
using System;
using System.Data;
using QcMain.Models;

namespace QcMain.Services
{
    public static class QcControlCardInfoService
    {
        /// <summary>
        /// Display values for one card. The fields a path does not touch keep the dash placeholder
        /// set in Resolve, so callers can show them without null checks.
        /// </summary>
        public sealed class CardDetails
        {
            public bool UsesSerum { get; set; }
            public string ControlMaterialName { get; set; }
            public string Lot { get; set; }
            public string Level { get; set; }
            public string LastRecordDate { get; set; }
            public string LastRecordLabel { get; set; }
        }

        /// <summary>
        /// Never returns null. A null row gives the all-placeholder result. A null device is passed
        /// on to both paths, which handle it themselves.
        /// </summary>
        public static CardDetails Resolve(QcIControlRow row, QcDeviceSummary device)
        {
            // These placeholders are the fallback for every lookup below that fails or finds
            // nothing, because the helpers only overwrite a field when they get a non-blank value.
            var result = new CardDetails
            {
                ControlMaterialName = "—",
                Lot = "—",
                Level = "—",
                LastRecordDate = "—",
                LastRecordLabel = "تاریخ آخرین ثبت"
            };

            if (row == null)
                return result;

            // Serum-level kinds leave LastRecordDate as the dash. Other kinds leave Lot, Level and
            // material name as the dash, so the card shows only the fields that apply to its kind.
            if (QcControlTypeCatalog.UsesSerumLevel(row.Kind))
            {
                result.UsesSerum = true;
                result.Level = FormatLevel(row);
                FillDefaultSerum(result, row, device);
            }
            else
            {
                result.UsesSerum = false;
                // A null from GetLastRecordDate, meaning no table, no matching rows or an error,
                // becomes the "not recorded" text. QcControlSchedule.GetDueStatus treats that text
                // and the dash as having no last record.
                result.LastRecordDate = GetLastRecordDate(row.Kind, device) ?? "ثبت نشده";
            }

            return result;
        }

        /// <summary>
        /// Prefers the row's own LevelText. When that is blank or equals the catalog's all-levels
        /// title, it falls back to the formatted raw Level. If that is also blank, it returns a
        /// fixed Persian-digit one.
        /// </summary>
        static string FormatLevel(QcIControlRow row)
        {
            if (row == null)
                return "—";
            var levelText = row.LevelText;
            if (string.IsNullOrWhiteSpace(levelText) || levelText == QcControlTypeCatalog.AllLevelsTitle)
            {
                if (!string.IsNullOrWhiteSpace(row.Level))
                    return QcLevelDisplay.Format(row.Level);
                return "۱";
            }
            return levelText;
        }

        /// <summary>
        /// Fills Lot and ControlMaterialName, or returns early with the placeholders untouched when
        /// there is no device or instrument code. The outer catch swallows any failure, so a Lot
        /// already assigned before the failure stays set.
        /// </summary>
        static void FillDefaultSerum(CardDetails info, QcIControlRow row, QcDeviceSummary device)
        {
            if (device == null || string.IsNullOrWhiteSpace(device.InstrumentCode))
                return;
            try
            {
                // CanonicalLevel reduces the level to "1", "2", "3" or "" (for example "Level 2"
                // becomes "2"). A blank result is sent as "1", so the lookup always has a level.
                var level = QcIControlStore.CanonicalLevel(row.Kind, row.Level);
                if (string.IsNullOrWhiteSpace(level))
                    level = "1";

                // An explicit form id on the device wins. Otherwise the form id is derived from
                // the device's wizard type.
                var formId = device.QcFormId ?? QcFormMetadata.ToFormId(device.WizardType);
                // Program rows with a code use the overload that also takes that code. Other rows
                // use the overload without it.
                var def = row.IsProgram && !string.IsNullOrWhiteSpace(row.Code)
                    ? Facad.Facad.SerumControlInLabGetDefualtSerumControl(level, device.InstrumentCode, formId, row.Code)
                    : Facad.Facad.SerumControlInLabGetDefualtSerumControl(level, device.InstrumentCode, formId);
                // The default is expected as "lot|company". A result without a '|' is ignored
                // entirely.
                if (string.IsNullOrWhiteSpace(def) || def.IndexOf('|') < 0)
                    return;

                // parts[0] is the lot and parts[1] the company. For example, "A12 | Acme" gives
                // lot "A12" and company "Acme". Extra segments after the second are ignored.
                var parts = def.Split('|');
                var lot = (parts[0] ?? "").Trim();
                var company = parts.Length > 1 ? (parts[1] ?? "").Trim() : "";
                info.Lot = string.IsNullOrWhiteSpace(lot) ? "—" : lot;

                var materialName = "";
                // This separate try keeps a failed material lookup from undoing the Lot already
                // written above. In that case the name simply stays as the dash.
                try
                {
                    var list = Facad.Facad.SerumControlInLabGetKhastList(
                        Facad.Facad.GetLabCode(), lot, company, formId);
                    // Only the first row of the first table is read. Its SerumControl_Name column
                    // supplies the material name.
                    if (list != null && list.Tables.Count > 0 && list.Tables[0].Rows.Count > 0)
                        materialName = Convert.ToString(list.Tables[0].Rows[0]["SerumControl_Name"] ?? "").Trim();
                }
                catch { }

                info.ControlMaterialName = string.IsNullOrWhiteSpace(materialName) ? "—" : materialName;
            }
            catch { }
        }

        /// <summary>
        /// Returns the newest date string among the rows for the device's instrument, or null when
        /// there is nothing to show. Any exception also yields null rather than reaching the
        /// caller.
        /// </summary>
        public static string GetLastRecordDate(QcControlKind kind, QcDeviceSummary device)
        {
            try
            {
                var ds = LoadSource(kind, device);
                if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                    return null;

                var table = ds.Tables[0];
                var insCol = FindInstrumentColumn(table);
                // Without a date column there is nothing to compare, so null is returned even if
                // rows exist.
                var dateCol = FindDateColumn(table);
                if (dateCol == null)
                    return null;

                string bestRaw = null;
                string bestNorm = null;
                foreach (DataRow row in table.Rows)
                {
                    // The instrument filter applies only when both an instrument column and a
                    // device code exist. Otherwise every row in the table is considered.
                    if (insCol != null && device != null && !string.IsNullOrWhiteSpace(device.InstrumentCode))
                    {
                        var ins = Convert.ToString(row[insCol] ?? "").Trim();
                        if (!string.Equals(ins, device.InstrumentCode, StringComparison.OrdinalIgnoreCase))
                            continue;
                    }

                    var raw = Convert.ToString(row[dateCol] ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(raw))
                        continue;

                    // Each date is normalized through QcControlSchedule so that Persian digits and
                    // different layouts compare alike.
                    var norm = QcControlSchedule.NormalizePersianDate(raw);
                    // Dates are compared as strings with an ordinal comparison. The later-sorting
                    // normalized value wins, which matches the newest date while normalized values
                    // share one fixed-width layout. Ties keep the first row seen.
                    if (bestNorm == null || string.CompareOrdinal(norm, bestNorm) > 0)
                    {
                        bestNorm = norm;
                        bestRaw = string.IsNullOrEmpty(norm) ? raw : norm;
                    }
                }
                return bestRaw;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps a control kind to the list query holding its records. Several kinds share one query
        /// and differ only by a filter argument. Kinds not listed return null, which
        /// GetLastRecordDate turns into "no date".
        /// </summary>
        static DataSet LoadSource(QcControlKind kind, QcDeviceSummary device)
        {
            switch (kind)
            {
                case QcControlKind.AnalyteControl:
                    // The form id falls back in this order: the device's QcFormId, then the form
                    // derived from its wizard type, then "1" when there is no device.
                    var bioForm = "1";
                    if (device != null)
                    {
                        if (!string.IsNullOrWhiteSpace(device.QcFormId))
                            bioForm = device.QcFormId;
                        else if (!string.IsNullOrWhiteSpace(device.WizardType))
                            bioForm = QcFormMetadata.ToFormId(device.WizardType);
                    }
                    return Facad.Facad.QCBiochemistryGetAllList(bioForm);
                case QcControlKind.TTest:
                    return Facad.Facad.tbrittinGetAllList("");
                case QcControlKind.CheckTest:
                    return Facad.Facad.tbrittinGetAllList("checktest");
                case QcControlKind.Duplicate:
                    return Facad.Facad.tbrittinGetAllList("duplicate");
                case QcControlKind.Precision:
                    return Facad.Facad.PercisionGetAllList();
                case QcControlKind.EsrReader:
                    return Facad.Facad.QCESRReaderGetAllList();
                case QcControlKind.Bilirubinometer:
                    return Facad.Facad.QCBilirubinometerGetAllList();
                case QcControlKind.Centrifuge:
                    // With a device present its QcFormId is passed as-is, without the wizard-type
                    // fallback used for analyte controls.
                    return Facad.Facad.QCCentrifiugGetAllList(device != null ? device.QcFormId : "1");
                case QcControlKind.DistilledWater:
                    return Facad.Facad.QCDistilledWaterGetAllList();
                case QcControlKind.UrineStrip:
                    return Facad.Facad.QCSSAQualGetAllList("Urin");
                case QcControlKind.SsaQual:
                    return Facad.Facad.QCSSAQualGetAllList("SSAQual");
                case QcControlKind.H2O2:
                    return Facad.Facad.QCSSAQualGetAllList("H2O2");
                case QcControlKind.Banzedin:
                    return Facad.Facad.QCSSAQualGetAllList("Banzedin");
                case QcControlKind.OdOs:
                    return Facad.Facad.QCSSAQualGetAllList("ODOS");
                default:
                    return null;
            }
        }

        /// <summary>
        /// Tries the known instrument-column names in priority order, matching case-insensitively,
        /// and returns the table's own spelling of the name.
        /// </summary>
        static string FindInstrumentColumn(DataTable table)
        {
            foreach (var name in new[] { "TBrittin_insCode", "TBrittin_InsCode", "QCBilirubinometer_InsCode",
                "QCESRReader_InsCode", "QCCentrifiug_InsCode", "QCDistilledWater_InsCode", "InsCode",
                "Instrument_Code", "QCBio_InsSerial" })
            {
                foreach (DataColumn c in table.Columns)
                    if (string.Equals(c.ColumnName, name, StringComparison.OrdinalIgnoreCase))
                        return c.ColumnName;
            }
            // Fallback: the first column whose name contains "Ins" anywhere, case-insensitively.
            // If none does, null is returned and the caller skips instrument filtering.
            foreach (DataColumn c in table.Columns)
                if (c.ColumnName.IndexOf("Ins", StringComparison.OrdinalIgnoreCase) >= 0)
                    return c.ColumnName;
            return null;
        }

        /// <summary>
        /// Same two-stage search as FindInstrumentColumn, applied to date columns. The last stage
        /// takes the first column whose name contains "Date".
        /// </summary>
        static string FindDateColumn(DataTable table)
        {
            foreach (var name in new[] { "TBrittin_Date", "Percision_Date", "QCBilirubinometer_Date",
                "QCESRReader_Date", "QCCentrifiug_Date", "QCDistilledWater_Date", "QCSSAQual_Date",
                "QCBio_Date", "Date" })
            {
                foreach (DataColumn c in table.Columns)
                    if (string.Equals(c.ColumnName, name, StringComparison.OrdinalIgnoreCase))
                        return c.ColumnName;
            }
            foreach (DataColumn c in table.Columns)
                if (c.ColumnName.IndexOf("Date", StringComparison.OrdinalIgnoreCase) >= 0)
                    return c.ColumnName;
            return null;
        }
    }
}
