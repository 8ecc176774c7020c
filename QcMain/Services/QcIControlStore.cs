/*
 * Reads and writes an instrument's QC control definitions, which come from two stores. Analyte
 * controls are programs with a separate level list, and all other kinds are single legacy rows.
 * GetForInstrument merges both sources into one list sorted by order and code. Analyte rows found
 * in the legacy store are skipped, so analytes come only from programs. Save routes a row to the
 * program or legacy path, and each path first runs its own duplicate check against the merged
 * list. Validation problems are thrown as InvalidOperationException with a Persian message, while
 * failed data-layer calls return false. CanonicalLevel reduces level text to "1", "2" or "3" and
 * is shared by both paths and by the card service.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using QcMain.Models;

namespace QcMain.Services
{
    /// <summary>
    /// Single storage flow for instrument QC controls.
    /// Analyte controls use IControlProgram + IControlProgramLevel.
    /// Other control kinds use legacy IControl rows.
    /// </summary>
    public static class QcIControlStore
    {
        /// <summary>
        /// Each source has its own try block, so an error in one still returns the rows from the
        /// other. A blank instrument code returns an empty list without querying. FromProgramRow
        /// queries the level table once per program row.
        /// </summary>
        public static IList<QcIControlRow> GetForInstrument(string instrumentCode)
        {
            var rows = new List<QcIControlRow>();
            if (string.IsNullOrWhiteSpace(instrumentCode))
                return rows;

            try
            {
                var programs = Facad.Facad.IControlProgramGetInsList(instrumentCode);
                if (programs != null && programs.Tables.Count > 0)
                {
                    foreach (DataRow row in programs.Tables[0].Rows)
                        rows.Add(FromProgramRow(row));
                }
            }
            catch { }

            try
            {
                var legacy = Facad.Facad.IControlGetInsList(instrumentCode);
                if (legacy != null && legacy.Tables.Count > 0)
                {
                    foreach (DataRow row in legacy.Tables[0].Rows)
                    {
                        var item = FromLegacyRow(row);
                        if (!QcControlKindParser.IsAnalyte(item.Kind))
                            rows.Add(item);
                    }
                }
            }
            catch { }

            // Ties on Order are broken by Code, compared case-insensitively, so the order is
            // stable across both sources.
            rows.Sort(CompareRows);
            return rows;
        }

        /// <summary>Flatten analyte programs to one display row per level (legacy grid / control list).</summary>
        public static IList<QcIControlRow> GetActiveForInstrument(string instrumentCode)
        {
            // Inactive rows are dropped. A program with levels 1 and 3 becomes two rows, each with
            // a single level. A program with no levels is shown as level "1".
            var display = new List<QcIControlRow>();
            foreach (var row in GetForInstrument(instrumentCode))
            {
                if (!row.Active)
                    continue;
                if (row.IsProgram)
                {
                    if (row.LevelIds == null || row.LevelIds.Count == 0)
                    {
                        display.Add(CloneWithLevel(row, "1"));
                        continue;
                    }
                    foreach (var level in row.LevelIds)
                        display.Add(CloneWithLevel(row, level));
                }
                else
                {
                    display.Add(row);
                }
            }
            return display;
        }

        public static bool HasActive(string instrumentCode)
        {
            if (string.IsNullOrWhiteSpace(instrumentCode))
                return false;
            foreach (var row in GetForInstrument(instrumentCode))
            {
                if (row != null && row.Active)
                    return true;
            }
            return false;
        }

        public static bool Save(QcIControlRow row, string oldCode)
        {
            if (row == null) return false;

            // A row goes to the program path if either its kind is analyte or it is already
            // flagged as a program.
            if (QcControlKindParser.IsAnalyte(row.Kind) || row.IsProgram)
                return SaveProgram(row, oldCode);

            return SaveLegacy(row, oldCode);
        }

        /// <summary>
        /// The single-argument overload always targets the legacy table. Program rows must be
        /// deleted with isProgram set to true.
        /// </summary>
        public static bool Delete(string code)
        {
            return Delete(code, false);
        }

        public static bool Delete(string code, bool isProgram)
        {
            if (string.IsNullOrWhiteSpace(code)) return false;
            if (isProgram)
                return Facad.Facad.IControlProgramDelete(code);
            return Facad.Facad.IControlDelete(code);
        }

        /// <summary>
        /// Only program rows are compared, with names trimmed and lower-cased invariantly. The row
        /// whose code matches exceptCode is skipped so that a record being edited does not clash
        /// with itself.
        /// </summary>
        public static bool HasSameName(string instrumentCode, string name, string exceptCode)
        {
            var target = NormalizeName(name);
            if (target.Length == 0)
                return false;

            foreach (var row in GetForInstrument(instrumentCode))
            {
                if (!row.IsProgram)
                    continue;
                if (!string.IsNullOrWhiteSpace(exceptCode) &&
                    string.Equals(row.Code, exceptCode, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (NormalizeName(row.Name) == target)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Checks legacy rows only, and always returns false for analyte kinds. Kinds that do not
        /// use serum levels have a canonical level of "", so any existing row of the same kind
        /// counts as a duplicate. Serum kinds are duplicates only when their canonical levels are
        /// equal.
        /// </summary>
        public static bool HasSame(string instrumentCode, QcControlKind kind, string level, string exceptCode)
        {
            if (QcControlKindParser.IsAnalyte(kind))
                return false;

            var canonical = CanonicalLevel(kind, level);
            foreach (var row in GetForInstrument(instrumentCode))
            {
                if (row.IsProgram)
                    continue;
                if (!string.IsNullOrWhiteSpace(exceptCode) &&
                    string.Equals(row.Code, exceptCode, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (row.Kind != kind)
                    continue;
                if (CanonicalLevel(row.Kind, row.Level) != canonical)
                    continue;
                return true;
            }
            return false;
        }

        public static string DuplicateMessage(QcControlKind kind, string level)
        {
            var title = QcControlTypeCatalog.TitleOf(kind);
            if (QcControlTypeCatalog.UsesSerumLevel(kind) && !string.IsNullOrWhiteSpace(level))
            {
                return "برای این دستگاه قبلاً «" + title + "» با سطح " +
                       QcLevelDisplay.Format(level) + " تعریف شده است.";
            }
            return "برای این دستگاه قبلاً «" + title + "» تعریف شده است.";
        }

        public static string DuplicateNameMessage(string name)
        {
            return "برای این دستگاه قبلاً کنترل آنالیت با نام «" + (name ?? "").Trim() + "» تعریف شده است.";
        }

        /// <summary>
        /// Digits are checked from 3 down to 1, so text containing several digits maps to the
        /// highest one. For example, "1,3" gives "3" and "Level 2" gives "2". Kinds without serum
        /// levels always give "".
        /// </summary>
        public static string CanonicalLevel(QcControlKind kind, string level)
        {
            if (!QcControlTypeCatalog.UsesSerumLevel(kind))
                return "";
            if (string.IsNullOrWhiteSpace(level))
                return "";
            if (level.IndexOf("3", StringComparison.Ordinal) >= 0) return "3";
            if (level.IndexOf("2", StringComparison.Ordinal) >= 0) return "2";
            if (level.IndexOf("1", StringComparison.Ordinal) >= 0) return "1";
            return "";
        }

        /// <summary>
        /// Missing columns and DBNull values read as "". An unparseable order becomes 0. Active is
        /// true for "1" or the Persian word for active. Legacy rows carry no name and no level
        /// list.
        /// </summary>
        public static QcIControlRow FromLegacyRow(DataRow row)
        {
            var kind = QcControlKindParser.Parse(Col(row, "IControl_ControlKind"));
            var activeText = Col(row, "IControl_Active");
            var order = 0;
            int.TryParse(Col(row, "IControl_Order"), out order);
            return new QcIControlRow
            {
                Code = Col(row, "IControl_Code"),
                InstrumentCode = Col(row, "IControl_ICode"),
                Kind = kind,
                KindTitle = QcControlTypeCatalog.TitleOf(kind),
                Name = "",
                Level = Col(row, "IControl_Level"),
                Interval = Col(row, "IControl_Interval"),
                Executor = Col(row, "IControl_Executor"),
                Active = activeText == "1" || string.Equals(activeText, "فعال", StringComparison.OrdinalIgnoreCase),
                Note = Col(row, "IControl_Note"),
                Order = order,
                IsProgram = false,
                LevelIds = null
            };
        }

        /// <summary>
        /// The kind is forced to AnalyteControl whenever the stored kind is not analyte. Level is
        /// filled only when the program has exactly one level, and stays "" for several or none.
        /// </summary>
        public static QcIControlRow FromProgramRow(DataRow row)
        {
            var kind = QcControlKindParser.Parse(Col(row, "IControlProgram_ControlKind"));
            if (!QcControlKindParser.IsAnalyte(kind))
                kind = QcControlKind.AnalyteControl;
            var activeText = Col(row, "IControlProgram_Active");
            var order = 0;
            int.TryParse(Col(row, "IControlProgram_Order"), out order);
            var code = Col(row, "IControlProgram_Code");
            var levels = LoadLevelIds(code);
            return new QcIControlRow
            {
                Code = code,
                InstrumentCode = Col(row, "IControlProgram_ICode"),
                Kind = kind,
                KindTitle = QcControlTypeCatalog.TitleOf(kind),
                Name = Col(row, "IControlProgram_Name"),
                Level = levels.Count == 1 ? levels[0] : "",
                Interval = Col(row, "IControlProgram_Interval"),
                Executor = Col(row, "IControlProgram_Executor"),
                Active = activeText == "1" || string.Equals(activeText, "فعال", StringComparison.OrdinalIgnoreCase),
                Note = Col(row, "IControlProgram_Note"),
                Order = order,
                IsProgram = true,
                LevelIds = levels
            };
        }

        /// <summary>
        /// Validation runs before any write. The name must be non-blank and unique among the
        /// instrument's programs, and at least one level must be valid after normalization. An
        /// empty oldCode means insert, and anything else means update of the record identified by
        /// oldCode.
        /// </summary>
        static bool SaveProgram(QcIControlRow row, string oldCode)
        {
            var name = (row.Name ?? "").Trim();
            if (name.Length == 0)
                throw new InvalidOperationException("نام کنترل آنالیت الزامی است.");
            if (HasSameName(row.InstrumentCode, name, oldCode ?? row.Code))
                throw new InvalidOperationException(DuplicateNameMessage(name));

            var levels = NormalizeLevels(row.LevelIds);
            if (levels.Count == 0)
                throw new InvalidOperationException("حداقل یک سطح را انتخاب کنید.");

            var active = row.Active ? "1" : "0";
            var kindStorage = QcControlKindParser.ToStorage(QcControlKind.AnalyteControl);
            var orderText = row.Order.ToString();

            if (string.IsNullOrWhiteSpace(oldCode))
            {
                if (string.IsNullOrWhiteSpace(row.Code))
                    row.Code = Facad.Facad.IControlProgramGetNextCode(Guid.NewGuid().GetHashCode().ToString());
                if (!Facad.Facad.IControlProgramInsert(row.Code, row.InstrumentCode, name, kindStorage,
                    row.Interval, row.Executor, active, row.Note, orderText))
                    return false;
            }
            else
            {
                if (!Facad.Facad.IControlProgramUpdate(row.Code, row.InstrumentCode, name, kindStorage,
                    row.Interval, row.Executor, active, row.Note, orderText, oldCode))
                    return false;
            }

            // The row is updated to its saved shape before the level replacement runs. It
            // therefore reflects the new values even if that final call returns false, while the
            // header insert or update has already been written.
            row.IsProgram = true;
            row.Kind = QcControlKind.AnalyteControl;
            row.Name = name;
            row.LevelIds = levels;
            row.KindTitle = QcControlTypeCatalog.TitleOf(row.Kind);
            return Facad.Facad.IControlProgramReplaceLevels(row.Code, levels, "1");
        }

        /// <summary>
        /// Duplicate detection excludes oldCode, or the row's own code when oldCode is null. Insert
        /// or update is then chosen by whether oldCode is blank, as in SaveProgram.
        /// </summary>
        static bool SaveLegacy(QcIControlRow row, string oldCode)
        {
            if (HasSame(row.InstrumentCode, row.Kind, row.Level, oldCode ?? row.Code))
                throw new InvalidOperationException(DuplicateMessage(row.Kind, row.Level));

            var active = row.Active ? "1" : "0";
            var kindStorage = QcControlKindParser.ToStorage(row.Kind);
            var orderText = row.Order.ToString();

            if (string.IsNullOrWhiteSpace(oldCode))
            {
                if (string.IsNullOrWhiteSpace(row.Code))
                    row.Code = Facad.Facad.IControlGetNextCode(Guid.NewGuid().GetHashCode().ToString());
                return Facad.Facad.IControlinsert(row.Code, row.InstrumentCode, kindStorage, row.Level,
                    row.Interval, row.Executor, active, row.Note, orderText);
            }
            return Facad.Facad.IControlUpdate(row.Code, row.InstrumentCode, kindStorage, row.Level,
                row.Interval, row.Executor, active, row.Note, orderText, oldCode);
        }

        /// <summary>
        /// Levels are canonicalized, deduplicated and sorted, and unrecognized values are dropped.
        /// If the query throws part way, the levels gathered so far are returned.
        /// </summary>
        static List<string> LoadLevelIds(string programCode)
        {
            var ids = new List<string>();
            try
            {
                var ds = Facad.Facad.IControlProgramGetLevels(programCode);
                if (ds == null || ds.Tables.Count == 0)
                    return ids;
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    var level = CanonicalLevel(QcControlKind.AnalyteControl, Col(row, "IControlProgramLevel_Level"));
                    if (level.Length > 0 && !ids.Contains(level))
                        ids.Add(level);
                }
                ids.Sort();
            }
            catch { }
            return ids;
        }

        /// <summary>
        /// Same canonical, deduplicated and sorted form as LoadLevelIds. For example, ["2", "Level
        /// 1", "2"] gives ["1", "2"].
        /// </summary>
        static List<string> NormalizeLevels(IList<string> raw)
        {
            var list = new List<string>();
            if (raw == null)
                return list;
            foreach (var item in raw)
            {
                var level = CanonicalLevel(QcControlKind.AnalyteControl, item);
                if (level.Length > 0 && !list.Contains(level))
                    list.Add(level);
            }
            list.Sort();
            return list;
        }

        /// <summary>
        /// Produces a new single-level row and leaves the program unchanged. KindTitle takes the
        /// program's DisplayTitle rather than the catalog title.
        /// </summary>
        static QcIControlRow CloneWithLevel(QcIControlRow program, string level)
        {
            return new QcIControlRow
            {
                Code = program.Code,
                InstrumentCode = program.InstrumentCode,
                Kind = QcControlKind.AnalyteControl,
                KindTitle = program.DisplayTitle,
                Name = program.Name,
                Level = level,
                Interval = program.Interval,
                Executor = program.Executor,
                Active = program.Active,
                Note = program.Note,
                Order = program.Order,
                IsProgram = true,
                LevelIds = new List<string> { level }
            };
        }

        static int CompareRows(QcIControlRow a, QcIControlRow b)
        {
            var c = a.Order.CompareTo(b.Order);
            if (c != 0)
                return c;
            return string.Compare(a.Code, b.Code, StringComparison.OrdinalIgnoreCase);
        }

        static string NormalizeName(string name)
        {
            return (name ?? "").Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Returns "" for a null row, a detached row, a missing column or DBNull, so callers never
        /// see null.
        /// </summary>
        static string Col(DataRow row, string name)
        {
            return row == null || row.Table == null || !row.Table.Columns.Contains(name) || row[name] == DBNull.Value
                ? ""
                : Convert.ToString(row[name]) ?? "";
        }
    }
}
