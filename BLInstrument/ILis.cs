/*
 * Maintains rows of the ILis table, keyed by ILis_Code together with ILis_LabCode, and reads them
 * back either by device code or by that key. Each write method builds the data command plus two
 * audit commands, an Event row with a readable description and the user, and an EventLog row
 * holding the row's WHERE clause and an i, u or d marker. All three go to DLSQLC.ExecuteSql in
 * that order. Reads go through DLSQLC.sqlselect with parameters, and every public method catches
 * exceptions and returns false, null or "0" instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using DLSQLC;

namespace BLInstrument
{
    /// <summary>
    /// نگاشت کد آزمایش سیستم روی کد آزمایش دستگاه (ILis).
    /// </summary>
    public class ILis
    {
        /// <summary>
        /// Doubles each single quote so the value can sit inside a T-SQL string literal, and turns
        /// null into an empty string; it is used only for the audit commands, which are built by
        /// concatenation.
        /// </summary>
        private static string Esc(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

        /// <summary>
        /// درج رکورد جدید.
        /// </summary>
        public bool insert(string onlineUser, string code, string labCode, string iCode,
            string testCode, string testName, string lisCode, string unit, string active, string note)
        {
            try
            {
                const string sqlcommand = "INSERT INTO ILis (ILis_Code,ILis_LabCode,ILis_ICode,ILis_TestCode,ILis_TestName,ILis_LisCode,ILis_Unit,ILis_Active,ILis_Note) " +
                                          "VALUES (@code,@lab,@icode,@tcode,@tname,@lis,@unit,@active,@note)";

                string iLisEventName = "ثبت تنظیمات LIS دستگاه " + iCode + " تست " + testCode;

                // Slot 0 holds the data change, slot 1 the Event row and slot 2 the EventLog row,
                // and ExecuteSql receives them in this order.
                SqlCommand[] cmd = new SqlCommand[3];
                cmd[0] = new SqlCommand(sqlcommand);
                AddParams(cmd[0], code, labCode, iCode, testCode, testName, lisCode, unit, active, note);
                cmd[1] = ILisEvent(onlineUser, iLisEventName);
                cmd[2] = ILisEventLog(code, labCode, "i");
                return DLSQLC.DLSQLC.ExecuteSql(cmd);
            }
            catch { return false; }
        }

        /// <summary>
        /// به روز رسانی رکورد.
        /// </summary>
        public bool Update(string onlineUser, string code, string labCode, string iCode,
            string testCode, string testName, string lisCode, string unit, string active,
            string note, string oldCode)
        {
            try
            {
                // ILis_LabCode is not in SET, so a row stays in its lab and @lab only narrows the
                // WHERE. ILis_Code can change: the row is found by @old and rewritten to @code, so
                // oldCode "7" with code "9" turns row 7 into row 9.
                const string sqlcommand = "UPDATE ILis SET ILis_Code=@code,ILis_ICode=@icode,ILis_TestCode=@tcode,ILis_TestName=@tname," +
                                          "ILis_LisCode=@lis,ILis_Unit=@unit,ILis_Active=@active,ILis_Note=@note " +
                                          "WHERE (ILis_Code=@old AND ILis_LabCode=@lab)";

                string iLisEventName = "ویرایش تنظیمات LIS دستگاه " + iCode + " تست " + testCode;

                SqlCommand[] cmd = new SqlCommand[3];
                cmd[0] = new SqlCommand(sqlcommand);
                AddParams(cmd[0], code, labCode, iCode, testCode, testName, lisCode, unit, active, note);
                cmd[0].Parameters.AddWithValue("@old", oldCode ?? "");
                cmd[1] = ILisEvent(onlineUser, iLisEventName);
                // The log keys on oldCode, the key the row had before this update, not on the new
                // code.
                cmd[2] = ILisEventLog(oldCode, labCode, "u");
                return DLSQLC.DLSQLC.ExecuteSql(cmd);
            }
            catch { return false; }
        }

        /// <summary>
        /// حذف رکورد.
        /// </summary>
        public bool Delete(string onlineUser, string code, string labCode)
        {
            try
            {
                const string sqlcommand = "DELETE FROM ILis WHERE (ILis_Code=@code AND ILis_LabCode=@lab)";
                string iLisEventName = "حذف تنظیمات LIS کد " + code;

                SqlCommand[] cmd = new SqlCommand[3];
                cmd[0] = new SqlCommand(sqlcommand);
                cmd[0].Parameters.AddWithValue("@code", code ?? "");
                cmd[0].Parameters.AddWithValue("@lab", labCode ?? "");
                cmd[1] = ILisEvent(onlineUser, iLisEventName);
                cmd[2] = ILisEventLog(code, labCode, "d");
                return DLSQLC.DLSQLC.ExecuteSql(cmd);
            }
            catch { return false; }
        }

        /// <summary>
        /// لیست نگاشت های یک دستگاه.
        /// </summary>
        public DataSet GetInsList(string iCode, string labCode)
        {
            // Null inputs become empty strings, which match only rows stored with empty codes; a
            // failed query yields null rather than an empty DataSet.
            try
            {
                List<SqlParameter> param = new List<SqlParameter>
                {
                    new SqlParameter("@icode", iCode ?? ""),
                    new SqlParameter("@lab", labCode ?? "")
                };
                return DLSQLC.DLSQLC.sqlselect(
                    "SELECT * FROM ILis WHERE (ILis_ICode=@icode AND ILis_LabCode=@lab) ORDER BY ILis_Code", param);
            }
            catch { return null; }
        }

        /// <summary>
        /// یک رکورد با کلید مرکب.
        /// </summary>
        public DataSet GetKhastList(string code, string labCode)
        {
            try
            {
                List<SqlParameter> param = new List<SqlParameter>
                {
                    new SqlParameter("@code", code ?? ""),
                    new SqlParameter("@lab", labCode ?? "")
                };
                return DLSQLC.DLSQLC.sqlselect(
                    "SELECT * FROM ILis WHERE (ILis_Code=@code AND ILis_LabCode=@lab)", param);
            }
            catch { return null; }
        }

        /// <summary>
        /// شماره بعدی کلید ILis_Code برای آزمایشگاه.
        /// </summary>
        public string GetNextCode(string labCode)
        {
            try
            {
                List<SqlParameter> param = new List<SqlParameter>
                {
                    new SqlParameter("@lab", labCode ?? "")
                };
                // Takes the highest ILis_Code in the lab, in the database's ordering of that
                // column, and parses it as a decimal.
                DataSet ds = DLSQLC.DLSQLC.sqlselect(
                    "SELECT TOP(1) ILis_Code FROM ILis WHERE ILis_LabCode=@lab ORDER BY ILis_Code DESC", param);

                decimal n;
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 &&
                    decimal.TryParse(Convert.ToString(ds.Tables[0].Rows[0][0]), out n))
                {
                    // Example: a top code of "41" gives "42", and the format "0" prints no decimal
                    // places.
                    return (n + 1).ToString("0");
                }
            }
            catch { }
            // Reached when the lab has no rows, when the top code is not numeric, or when the
            // query throws, so callers get "0" in each of those cases.
            return "0";
        }

        /// <summary>
        /// وجود دقیقاً یک رکورد با کلید مرکب.
        /// </summary>
        public bool IsILis(string code, string labCode)
        {
            DataSet ds = GetKhastList(code, labCode);
            // Zero rows, more than one row, or a failed lookup (null DataSet) all give false.
            return ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count == 1;
        }

        private static void AddParams(SqlCommand cmd, string code, string lab, string iCode,
            string testCode, string testName, string lisCode, string unit, string active, string note)
        {
            cmd.Parameters.AddWithValue("@code",   code ?? "");
            cmd.Parameters.AddWithValue("@lab",    lab ?? "");
            cmd.Parameters.AddWithValue("@icode",  iCode  ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@tcode",  testCode ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@tname",  testName ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@lis",    lisCode  ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@unit",   unit     ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@active", active   ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@note",   note     ?? (object)DBNull.Value);
        }

        /// <summary>
        /// Builds the audit row by concatenation. The date and time are the current local time
        /// formatted with the thread culture's short patterns, so the stored text depends on that
        /// culture.
        /// </summary>
        private static SqlCommand ILisEvent(string onlineUser, string eventName)
        {
            return new SqlCommand(
                "INSERT INTO Event (EventName, EventUser, EventDate, EventTime) VALUES (N'" +
                Esc(eventName) + "', N'" + Esc(onlineUser) + "', N'" +
                DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
        }

        private static SqlCommand ILisEventLog(string code, string labCode, string cmdIndex)
        {
            // The key is a WHERE clause stored as text inside an outer N'...' literal, so values
            // are escaped twice. For example, code a'b becomes a''''b in the command text, is
            // stored as a''b, and reads back as a'b when the saved clause is run.
            string key = "WHERE        (ILis_Code = N''" + Esc(Esc(code)) + "'' and ILis_LabCode=N''" + Esc(Esc(labCode)) + "'')";
            return new SqlCommand(
                "INSERT INTO EventLog (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES (0,0,'ILis',N'" +
                key + "',N'" + cmdIndex + "')");
        }
    }
}
