/*
 * Loads and saves each instrument's LIS receive settings, which are stored in a shared settings
 * table through Facad, and turns them into one-line summaries. Find reads the first settings row
 * into a QcLisProfile through FromRow, then ApplyCatalogPort fills in a missing TCP port from the
 * device catalog. Load falls back to a default profile when nothing is stored. Save writes enums
 * by name and FromRow parses them back case-insensitively with fixed fallbacks, so a stored name
 * that no longer parses loads as that fallback.
 */
using System;
using System.Data;
using QcMain.Models;

namespace QcMain.Services
{
    /// <summary>
    /// تنظیم هر دستگاه ویژه روی جدول تنظیمات مشترک دستگاه ثبت می\u200Cشود.
    /// </summary>
    public static class QcLisProfileStore
    {
        /// <summary>
        /// Returns null for a blank code, no stored row or any exception, so a read failure looks
        /// the same as an instrument with no settings.
        /// </summary>
        public static QcLisProfile Find(string instrumentCode)
        {
            if (string.IsNullOrWhiteSpace(instrumentCode))
                return null;
            try
            {
                DataSet ds = Facad.Facad.ILisSettingGetKhastList(instrumentCode);
                if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                    return null;
                var profile = FromRow(instrumentCode, ds.Tables[0].Rows[0]);
                return ApplyCatalogPort(profile);
            }
            catch
            {
                return null;
            }
        }

        public static QcLisProfile Load(string instrumentCode)
        {
            // The default profile also goes through ApplyCatalogPort, so a TCP device type shows
            // its catalog port before anything is saved.
            return Find(instrumentCode)
                   ?? ApplyCatalogPort(QcLisProfile.CreateDefault(instrumentCode));
        }

        public static bool Exists(string instrumentCode)
        {
            var profile = Find(instrumentCode);
            // A stored but inactive profile counts as not existing.
            return profile != null && profile.Active;
        }

        public static bool Save(QcLisProfile profile)
        {
            // Unlike the other methods here, a missing profile or instrument code throws instead
            // of returning false.
            if (profile == null || string.IsNullOrWhiteSpace(profile.InstrumentCode))
                throw new InvalidOperationException("کد دستگاه برای ذخیره تنظیم LIS لازم است.");

            return Facad.Facad.ILisSettingSave(
                profile.InstrumentCode,
                profile.Mode.ToString(),
                profile.DeviceProfileId ?? "",
                profile.ComPort ?? "",
                profile.TcpPort > 0 ? profile.TcpPort.ToString() : "",
                Clean(profile.JournalFolder),
                profile.JournalFormat ?? "",
                profile.PatientRule.ToString(),
                Clean(profile.PatientCode),
                profile.LotSource.ToString(),
                profile.Active ? "1" : "0",
                Clean(profile.JournalMachine));
        }

        public static bool Delete(string instrumentCode)
        {
            if (string.IsNullOrWhiteSpace(instrumentCode))
                return false;
            return Facad.Facad.ILisSettingDelete(instrumentCode);
        }

        public static string Summary(QcLisProfile profile)
        {
            if (profile == null)
                return "تنظیم دریافت هنوز ذخیره نشده است.";

            string patient = PatientSummary(profile);
            // Journal mode summarizes the format, journal machine, folder and patient rule. Any
            // other mode describes a direct device connection. The parts are joined with a middle
            // dot.
            if (profile.Mode == QcLisReceiveMode.LabJournal)
            {
                string folder = string.IsNullOrWhiteSpace(profile.JournalFolder)
                    ? "مسیر ژورنال تعیین نشده"
                    : profile.JournalFolder;
                var reader = Lis.QcLisJournalReaderRegistry.Find(profile.JournalFormat);
                string format = reader != null ? reader.DisplayName : "قالب ژورنال انتخاب نشده";
                string machine = string.IsNullOrWhiteSpace(profile.JournalMachine)
                    ? "دستگاه ژورنال تعیین نشده"
                    : "دستگاه " + profile.JournalMachine;
                return "ژورنال LIS آزمایشگاه  ·  " + format + "  ·  " + machine + "  ·  " + folder + "  ·  " + patient;
            }

            var device = QcLisDeviceCatalog.Find(profile.DeviceProfileId);
            string model = device != null ? device.DisplayName : "مدل دستگاه انتخاب نشده";
            string port;
            if (device != null && device.UsesTcp)
                port = "پورت " + (profile.TcpPort > 0 ? profile.TcpPort.ToString() : device.TcpListenPort.ToString());
            else
                port = string.IsNullOrWhiteSpace(profile.ComPort) ? "پورت سریال تعیین نشده" : profile.ComPort;
            return "دریافت مستقیم  ·  " + model + "  ·  " + port + "  ·  " + patient;
        }

        public static string LotSourceLabel(QcLisLotSource source)
        {
            switch (source)
            {
                case QcLisLotSource.SpecimenId: return "شناسه نمونه (Specimen ID)";
                case QcLisLotSource.PatientId: return "کد بیمار";
                case QcLisLotSource.Manual: return "انتخاب دستی در فرم تایید";
                // The default branch covers Auto and any unlisted value.
                default: return "خودکار (لات نامبر خروجی، در غیر این صورت شناسه نمونه)";
            }
        }

        private static string PatientSummary(QcLisProfile profile)
        {
            switch (profile.PatientRule)
            {
                case QcLisPatientRule.SavedCode:
                    return string.IsNullOrWhiteSpace(profile.PatientCode)
                        ? "کد بیمار ذخیره نشده"
                        : "کد بیمار " + profile.PatientCode;
                case QcLisPatientRule.FirstPatientOfDay:
                    return "اولین بیمار همان روز";
                default:
                    return "کد بیمار در هر دریافت پرسیده می\u200Cشود";
            }
        }

        private static QcLisProfile FromRow(string instrumentCode, DataRow row)
        {
            var profile = QcLisProfile.CreateDefault(instrumentCode);
            profile.Mode = ParseEnum(Col(row, "ILisSetting_Mode"), QcLisReceiveMode.DirectDevice);
            profile.DeviceProfileId = Col(row, "ILisSetting_DeviceProfile");
            // A blank stored device id is treated as the generic serial ASTM entry, so the summary
            // and the port lookup still find a catalog entry.
            if (string.IsNullOrWhiteSpace(profile.DeviceProfileId))
                profile.DeviceProfileId = "generic-astm";
            profile.ComPort = Col(row, "ILisSetting_ComPort");
            int port;
            if (int.TryParse(Col(row, "ILisSetting_TcpPort"), out port))
                profile.TcpPort = port;
            profile.JournalFolder = Col(row, "ILisSetting_JournalFolder");
            profile.JournalFormat = Col(row, "ILisSetting_JournalFormat");
            profile.JournalMachine = Col(row, "ILisSetting_JournalMachine");
            profile.PatientRule = ParseEnum(Col(row, "ILisSetting_PatientRule"), QcLisPatientRule.AskEachTime);
            profile.PatientCode = Col(row, "ILisSetting_PatientCode");
            profile.LotSource = ParseEnum(Col(row, "ILisSetting_LotSource"), QcLisLotSource.Auto);
            string active = Col(row, "ILisSetting_Active");
            // Anything other than exactly "0", including a missing column or an empty cell, loads
            // as active.
            profile.Active = active != "0";
            return profile;
        }

        private static QcLisProfile ApplyCatalogPort(QcLisProfile profile)
        {
            // A positive stored port is kept. Serial catalog entries have port 0, so they leave
            // the profile unchanged.
            if (profile.TcpPort > 0)
                return profile;
            var dev = QcLisDeviceCatalog.Find(profile.DeviceProfileId);
            if (dev != null && dev.TcpListenPort > 0)
                profile.TcpPort = dev.TcpListenPort;
            return profile;
        }

        private static string Clean(string value)
        {
            // Removes CR and LF anywhere in the text, not only at the ends, then trims; for
            // example "a b\r\n " becomes "a b".
            return (value ?? "").Replace("\r", "").Replace("\n", "").Trim();
        }

        private static T ParseEnum<T>(string value, T fallback) where T : struct
        {
            T parsed;
            // Blank values skip parsing and use the fallback. Parsing ignores case, so
            // "labjournal" reads as LabJournal.
            return !string.IsNullOrWhiteSpace(value) && Enum.TryParse(value, true, out parsed) ? parsed : fallback;
        }

        private static string Col(DataRow row, string name)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(name) || row[name] == DBNull.Value)
                return "";
            return Convert.ToString(row[name]) ?? "";
        }
    }
}
