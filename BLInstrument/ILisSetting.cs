/*
 * Stores one receive setting per device and lab in ILisSetting, keyed by ILisSetting_ICode
 * together with ILisSetting_LabCode. Save first checks for an existing row through Exists and
 * GetKhastList, then builds either an UPDATE or an INSERT with one shared parameter set. Like
 * Delete, it sends that command to DLSQLC.ExecuteSql followed by an Event row and an EventLog row.
 * GetByJournalMachine looks up the device code for a machine name taken from a journal file, and
 * the public methods swallow exceptions and return false or null.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using DLSQLC;

namespace BLInstrument
{
    /// <summary>
    /// تنظیم حالت دریافت نتیجه از هر دستگاه (ILisSetting).
    /// </summary>
    public class ILisSetting
    {
        /// <summary>
        /// Doubles single quotes for values concatenated into the audit SQL, and turns null into an
        /// empty string.
        /// </summary>
        private static string Esc(string value)
        {
            return (value ?? "").Replace("'", "''");
        }
        /// <summary>
        /// درج یا ویرایش تنظیم دریافت یک دستگاه (کلید مرکب ICode+LabCode).
        /// </summary>
        public bool Save(string onlineUser, string iCode, string labCode, string mode,
            string deviceProfile, string comPort, string tcpPort, string journalFolder,
            string journalFormat, string patientRule, string patientCode, string lotSource,
            string active, string journalMachine)
        {
            try
            {
                // The existence check runs as its own query before the batch. If that query fails,
                // Exists returns false and Save attempts an INSERT.
                bool exists = Exists(iCode, labCode);

                SqlCommand[] cmd = new SqlCommand[3];
                if (exists)
                {
                    cmd[0] = new SqlCommand(
                        "UPDATE ILisSetting SET ILisSetting_Mode=@mode,ILisSetting_DeviceProfile=@dev,ILisSetting_ComPort=@com," +
                        "ILisSetting_TcpPort=@tcp,ILisSetting_JournalFolder=@jfolder,ILisSetting_JournalFormat=@jformat," +
                        "ILisSetting_PatientRule=@prule,ILisSetting_PatientCode=@pcode,ILisSetting_LotSource=@lot,ILisSetting_Active=@active,ILisSetting_JournalMachine=@jmachine " +
                        "WHERE (ILisSetting_ICode=@icode AND ILisSetting_LabCode=@lab)");
                }
                else
                {
                    cmd[0] = new SqlCommand(
                        "INSERT INTO ILisSetting (ILisSetting_ICode,ILisSetting_LabCode,ILisSetting_Mode,ILisSetting_DeviceProfile,ILisSetting_ComPort," +
                        "ILisSetting_TcpPort,ILisSetting_JournalFolder,ILisSetting_JournalFormat,ILisSetting_PatientRule,ILisSetting_PatientCode,ILisSetting_LotSource,ILisSetting_Active,ILisSetting_JournalMachine) " +
                        "VALUES (@icode,@lab,@mode,@dev,@com,@tcp,@jfolder,@jformat,@prule,@pcode,@lot,@active,@jmachine)");
                }

                // Both statements use the same parameters. The key codes fall back to an empty
                // string, and other nulls go in as SQL NULL.
                cmd[0].Parameters.AddWithValue("@icode", iCode ?? "");
                cmd[0].Parameters.AddWithValue("@lab", labCode ?? "");
                cmd[0].Parameters.AddWithValue("@mode", mode ?? (object)DBNull.Value);
                cmd[0].Parameters.AddWithValue("@dev", deviceProfile ?? (object)DBNull.Value);
                cmd[0].Parameters.AddWithValue("@com", comPort ?? (object)DBNull.Value);
                int tcp;
                // Port text that parses as an int is stored as a number, so "5000" gives 5000.
                // Null, empty or non-numeric text such as "COM1" stores NULL.
                cmd[0].Parameters.AddWithValue("@tcp", int.TryParse(tcpPort, out tcp) ? (object)tcp : DBNull.Value);
                cmd[0].Parameters.AddWithValue("@jfolder", journalFolder ?? (object)DBNull.Value);
                cmd[0].Parameters.AddWithValue("@jformat", journalFormat ?? (object)DBNull.Value);
                cmd[0].Parameters.AddWithValue("@prule", patientRule ?? (object)DBNull.Value);
                cmd[0].Parameters.AddWithValue("@pcode", patientCode ?? (object)DBNull.Value);
                cmd[0].Parameters.AddWithValue("@lot", lotSource ?? (object)DBNull.Value);
                cmd[0].Parameters.AddWithValue("@active", active ?? (object)DBNull.Value);
                // A null or whitespace-only machine name stores NULL, and any other name is
                // trimmed, so " M1 " becomes "M1", which matches the trimmed comparison in
                // GetByJournalMachine.
                cmd[0].Parameters.AddWithValue(
                    "@jmachine",
                    !string.IsNullOrWhiteSpace(journalMachine) ? (object)journalMachine.Trim() : DBNull.Value);

                string eventName = (exists ? "ویرایش" : "ثبت") + " تنظیم دریافت LIS دستگاه " + iCode;
                cmd[1] = ILisEvent(onlineUser, eventName);
                // The EventLog marker follows the same branch: "u" when a row already existed, "i"
                // otherwise.
                cmd[2] = ILisEventLog(iCode, labCode, exists ? "u" : "i");

                return DLSQLC.DLSQLC.ExecuteSql(cmd);
            }
            catch { return false; }
        }

        /// <summary>
        /// حذف تنظیم دریافت یک دستگاه.
        /// </summary>
        public bool Delete(string onlineUser, string iCode, string labCode)
        {
            try
            {
                const string sqlcommand = "DELETE FROM ILisSetting WHERE (ILisSetting_ICode=@icode AND ILisSetting_LabCode=@lab)";
                string eventName = "حذف تنظیم دریافت LIS دستگاه " + iCode;

                SqlCommand[] cmd = new SqlCommand[3];
                cmd[0] = new SqlCommand(sqlcommand);
                cmd[0].Parameters.AddWithValue("@icode", iCode ?? "");
                cmd[0].Parameters.AddWithValue("@lab", labCode ?? "");
                cmd[1] = ILisEvent(onlineUser, eventName);
                cmd[2] = ILisEventLog(iCode, labCode, "d");

                return DLSQLC.DLSQLC.ExecuteSql(cmd);
            }
            catch { return false; }
        }

        /// <summary>
        /// خواندن تنظیم یک دستگاه.
        /// </summary>
        public DataSet GetKhastList(string iCode, string labCode)
        {
            try
            {
                List<SqlParameter> param = new List<SqlParameter>
                {
                    new SqlParameter("@icode", iCode ?? ""),
                    new SqlParameter("@lab", labCode ?? "")
                };
                return DLSQLC.DLSQLC.sqlselect(
                    "SELECT * FROM ILisSetting WHERE (ILisSetting_ICode=@icode AND ILisSetting_LabCode=@lab)", param);
            }
            catch { return null; }
        }

        /// <summary>
        /// جستجوی تنظیم بر اساس نام داخلی دستگاه روی فایل ژورنال (ILisSetting_JournalMachine).
        /// </summary>
        public DataSet GetByJournalMachine(string journalMachine, string labCode)
        {
            try
            {
                // Both sides are trimmed before comparing, and only the device code and machine
                // name are returned. Several devices that share one machine name in a lab give
                // several rows.
                List<SqlParameter> param = new List<SqlParameter>
                {
                    new SqlParameter("@machine", (journalMachine ?? "").Trim()),
                    new SqlParameter("@lab", labCode ?? "")
                };
                return DLSQLC.DLSQLC.sqlselect(
                    "SELECT ILisSetting_ICode, ILisSetting_JournalMachine FROM ILisSetting " +
                    "WHERE (ILisSetting_LabCode=@lab AND LTRIM(RTRIM(ILisSetting_JournalMachine))=@machine)",
                    param);
            }
            catch { return null; }
        }

        /// <summary>
        /// وجود تنظیم قبلی برای یک دستگاه.
        /// </summary>
        public bool Exists(string iCode, string labCode)
        {
            DataSet ds = GetKhastList(iCode, labCode);
            // Any row count above zero counts as existing, and a failed lookup counts as absent.
            return ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0;
        }

        /// <summary>
        /// Builds the same audit row as in ILis: the local date and time, formatted with the
        /// current culture's short patterns.
        /// </summary>
        private static SqlCommand ILisEvent(string onlineUser, string eventName)
        {
            return new SqlCommand(
                "INSERT INTO Event (EventName, EventUser, EventDate, EventTime) VALUES (N'" +
                Esc(eventName) + "', N'" + Esc(onlineUser) + "', N'" +
                DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
        }

        private static SqlCommand ILisEventLog(string iCode, string labCode, string cmdIndex)
        {
            // Stores the row key as WHERE-clause text inside the EventLog insert; the doubled
            // quotes around each value become single quotes once the outer literal is parsed.
            string key = "WHERE        (ILisSetting_ICode = N''" + Esc(iCode) + "'' and ILisSetting_LabCode=N''" + Esc(labCode) + "'')";
            return new SqlCommand(
                "INSERT INTO EventLog (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES (0,0,'ILisSetting',N'" +
                key + "',N'" + cmdIndex + "')");
        }
    }
}
