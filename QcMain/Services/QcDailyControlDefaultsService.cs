/*
 * Builds the starting state of a daily control entry for one form, instrument and control level.
 * It normalizes the inputs, resolves the instrument caption and the optional control program name,
 * and reads the default serum serial and company for the level. It then lists the runs already
 * recorded on that date for the same instrument and the level's serums, and decides the run number
 * and whether it is new. `Cell` and `FirstRow` read the returned DataSets and tolerate missing
 * tables, rows, columns and DBNull.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using QcMain.Models;

namespace QcMain.Services
{
    /// <summary>پیش‌فرض‌های شروع کنترل آنالیت: دستگاه، سرم پیش‌فرض سطح، تاریخ و ران.</summary>
    public static class QcDailyControlDefaultsService
    {
        /// <param name="levelIndex">۰ تا ۲ برای Level 1 تا Level 3</param>
        /// <param name="newRun">true = ران جدید، false = همان ران داده‌شده، null = ران داده‌شده یا در نبود آن ران جدید</param>
        public static QcDailyControlSession Resolve(string wizardType, string instrumentCode, int levelIndex,
            string date, string run, bool? newRun, string programCode = null)
        {
            // An unknown wizardType gives formId "", and the session is still built with an empty
            // English name and the generic Persian title.
            string formId = QcFormMetadata.ToFormId(wizardType);
            var session = new QcDailyControlSession
            {
                FormId = formId,
                QcFormName = QcFormMetadata.ToEnglishName(formId),
                TitleFa = QcFormMetadata.ToPersianName(formId),
                InstrumentCode = (instrumentCode ?? "").Trim(),
                Date = string.IsNullOrWhiteSpace(date) ? Facad.Facad.GetDateTimeNow() : date.Trim(),
                LevelIndex = Math.Max(0, Math.Min(2, levelIndex)),
                ProgramCode = programCode,
                ExistingRuns = new List<string>()
            };
            string level = (session.LevelIndex + 1).ToString();
            string lab = Facad.Facad.GetLabCode();

            // دستگاه انتخاب‌شده، یا آخرین دستگاهی که در این بخش کنترل ثبت کرده است
            if (session.InstrumentCode.Length == 0)
                session.InstrumentCode = Facad.Facad.QCBiochemistryGetOldIns(formId) ?? "";
            DataRow ins = session.InstrumentCode.Length == 0 ? null
                : FirstRow(Facad.Facad.InstrumentGetKhastListByCode(session.InstrumentCode, lab));
            if (ins != null)
            {
                // Trimming spaces and dashes drops the separator when one part is empty, for
                // example "" + " - " + "X" gives "X".
                session.InstrumentCaption = (Cell(ins, "InsType_NameFa") + " - " + Cell(ins, "Instrument_Name")).Trim(' ', '-');
                session.HasInstrument = true;
            }

            // The program lookup runs only for a resolved instrument and matches the trimmed code;
            // a match also replaces `TitleFa` with the program name.
            if (!string.IsNullOrWhiteSpace(programCode) && session.HasInstrument)
            {
                DataSet programs = Facad.Facad.IControlProgramGetInsList(session.InstrumentCode);
                DataRow program = programs == null || programs.Tables.Count == 0 ? null
                    : programs.Tables[0].Rows.Cast<DataRow>().FirstOrDefault(r => Cell(r, "IControlProgram_Code") == programCode.Trim());
                if (program != null)
                    session.ProgramName = session.TitleFa = Cell(program, "IControlProgram_Name");
            }

            // سرم پیش‌فرض این سطح برای دستگاه (و برنامه کنترل)
            string def = string.IsNullOrWhiteSpace(programCode)
                ? Facad.Facad.SerumControlInLabGetDefualtSerumControl(level, session.InstrumentCode, formId)
                : Facad.Facad.SerumControlInLabGetDefualtSerumControl(level, session.InstrumentCode, formId, programCode);
            // The default is read as "serial|company", so "S1|Acme" gives serial "S1" and company
            // "Acme"; a null or empty result gives serial "", and HasSerum is false.
            string[] parts = (def ?? "").Split('|');
            session.SerumSerial = parts[0].Trim();
            session.Company = parts.Length > 1 ? parts[1].Trim() : "";
            session.HasSerum = session.SerumSerial.Length > 0;

            // Every serial of the level goes into a case-insensitive set that filters the runs
            // below; the caption comes from the first row whose serial equals the default exactly.
            DataSet levelSerums = GetSerumListByLevel(formId, session.LevelIndex);
            var serials = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (levelSerums != null && levelSerums.Tables.Count > 0)
            {
                foreach (DataRow r in levelSerums.Tables[0].Rows)
                {
                    serials.Add(Cell(r, "SerumControl_Serial"));
                    if (session.HasSerum && Cell(r, "SerumControl_Serial") == session.SerumSerial && session.SerumCaption == null)
                        session.SerumCaption = session.SerumSerial + " · " + Cell(r, "SerumControl_Name");
                }
            }
            if (session.HasSerum && session.SerumCaption == null)
                session.SerumCaption = session.SerumSerial;

            // ران‌های ثبت‌شده همین روز، دستگاه و سطح
            DataSet runs = Facad.Facad.QCBiochemistryGetRunListInDate(session.Date, session.Date, formId);
            if (runs != null && runs.Tables.Count > 0)
            {
                // Keeps runs on this instrument with a serum of this level, drops empty run
                // values, removes duplicates and sorts numerically, with non-numeric runs last.
                session.ExistingRuns = runs.Tables[0].Rows.Cast<DataRow>()
                    .Where(r => Cell(r, "QCBio_InsSerial") == session.InstrumentCode && serials.Contains(Cell(r, "QCBio_Serum")))
                    .Select(r => Cell(r, "QCBio_Run")).Where(r => r.Length > 0).Distinct()
                    .OrderBy(QcWestgardEvaluator.RunOrder).ToList();
            }

            bool given = !string.IsNullOrWhiteSpace(run);
            // An explicit `newRun` wins; otherwise the run is new when none is given or the given
            // one is not among the existing runs, so "2" with existing ["1","2"] gives false.
            session.IsNewRun = newRun ?? (!given || !session.ExistingRuns.Contains(run.Trim()));
            // A given run is kept unless a new run is forced; with newRun null and run "5" not
            // existing, IsNewRun is true and Run stays "5".
            session.Run = given && newRun != true ? run.Trim() : NextRun(session.ExistingRuns);
            return session;
        }

        /// <summary>دستگاه‌های گروه کاری این بخش (Instrument_Code، InsType_NameFa، Instrument_Name).</summary>
        public static DataSet GetInstruments(string qcFormName)
        {
            return Facad.Facad.InstrumentGetAllList(qcFormName);
        }

        /// <summary>سرم‌های کنترل معتبر آزمایشگاه در این سطح (SerumControl_Serial، SerumControl_Name، SerumControl_Company).</summary>
        public static DataSet GetSerumListByLevel(string formId, int levelIndex)
        {
            return Facad.Facad.SerumControlInLabGetSerumControlByLevel((levelIndex + 1).ToString(), formId);
        }

        /// <summary>
        /// Returns the highest numeric run plus one and ignores non-numeric values, so
        /// ["1","3","x"] gives "4" and an empty list gives "1".
        /// </summary>
        private static string NextRun(IList<string> runs)
        {
            int last = 0;
            foreach (string r in runs)
            {
                int n;
                if (int.TryParse(r, out n) && n > last)
                    last = n;
            }
            return (last + 1).ToString();
        }

        /// <summary>
        /// Returns null when the DataSet is null, has no table or has no rows.
        /// </summary>
        private static DataRow FirstRow(DataSet ds)
        {
            return ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
        }

        private static string Cell(DataRow row, string column)
        {
            // Gives "" for a missing column or DBNull and a trimmed string otherwise, so callers
            // never compare against null.
            return row.Table.Columns.Contains(column) && row[column] != DBNull.Value ? Convert.ToString(row[column]).Trim() : "";
        }
    }
}
