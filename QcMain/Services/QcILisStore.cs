/*
 * Reads and writes the per-instrument code-mapping rows (instrument, test code and name, LIS code,
 * unit, active flag, note) through Facad. GetForInstrument turns each row of the first returned
 * table into a QcILisRow through FromRow. Save inserts or updates depending on whether an old code
 * was supplied, so a caller editing a row must pass that row's code as it was loaded.
 */
using System;
using System.Collections.Generic;
using System.Data;
using QcMain.Models;

namespace QcMain.Services
{
    /// <summary>
    /// جدول تطبیق کدها (ILis) هر دستگاه.
    /// </summary>
    public static class QcILisStore
    {
        /// <summary>
        /// Returns an empty list, never null, for a blank code, an empty result or any exception,
        /// so callers cannot tell "no rows" from a failed read.
        /// </summary>
        public static IList<QcILisRow> GetForInstrument(string instrumentCode)
        {
            var list = new List<QcILisRow>();
            if (string.IsNullOrWhiteSpace(instrumentCode))
                return list;
            try
            {
                DataSet ds = Facad.Facad.ILisGetInsList(instrumentCode);
                if (ds == null || ds.Tables.Count == 0)
                    return list;
                foreach (DataRow r in ds.Tables[0].Rows)
                    list.Add(FromRow(r));
            }
            catch
            {
            }
            return list;
        }

        public static bool Save(QcILisRow row, string oldCode)
        {
            if (row == null)
                return false;
            string act = row.Active ? "1" : "0";
            // No previous code means a new row, which is inserted. Otherwise the row is updated,
            // with oldCode identifying the stored row, so Code itself may change.
            if (string.IsNullOrWhiteSpace(oldCode))
            {
                if (string.IsNullOrWhiteSpace(row.Code))
                    row.Code = Facad.Facad.ILisGetNextCode(Guid.NewGuid().GetHashCode().ToString());
                return Facad.Facad.ILisinsert(
                    row.Code,
                    row.InstrumentCode,
                    row.TestCode,
                    row.TestName,
                    row.LisCode,
                    row.Unit,
                    act,
                    row.Note);
            }
            return Facad.Facad.ILisUpdate(
                row.Code,
                row.InstrumentCode,
                row.TestCode,
                row.TestName,
                row.LisCode,
                row.Unit,
                act,
                row.Note,
                oldCode);
        }

        public static bool Delete(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return false;
            return Facad.Facad.ILisDelete(code);
        }

        public static QcILisRow FromRow(DataRow row)
        {
            string act = Col(row, "ILis_Active");
            return new QcILisRow
            {
                Code = Col(row, "ILis_Code"),
                InstrumentCode = Col(row, "ILis_ICode"),
                TestCode = Col(row, "ILis_TestCode"),
                TestName = Col(row, "ILis_TestName"),
                LisCode = Col(row, "ILis_LisCode"),
                Unit = Col(row, "ILis_Unit"),
                Active = act == "1" || string.Equals(act, "فعال", StringComparison.OrdinalIgnoreCase),
                Note = Col(row, "ILis_Note")
            };
        }

        private static string Col(DataRow row, string name)
        {
            // A missing column or DBNull yields "" rather than null, so every mapped property is a
            // non-null string; values are not trimmed.
            if (row == null || row.Table == null || !row.Table.Columns.Contains(name) || row[name] == DBNull.Value)
                return "";
            return Convert.ToString(row[name]) ?? "";
        }
    }
}
