/*
 * Stores and reads the link between a laboratory and its biochemistry control serums, the tests
 * tracked for each serum, and the default serum per level, by building SQL text and passing it to
 * the DLSQLC.DLSQLC helper. Writes go through ExecuteSql with an array of commands. Insert,
 * Update, DeleteLogical and Delete wrap their work between BeginTransaction and EndTransaction and
 * call the test-level methods inside that span. Every write to SerumControlinlab or
 * SerumControlinlabTest queues an Event row and an EventLog row beside the data command, tagged i,
 * u or d. Text values pass through SqlN, numeric test limits through SqlNullableFloat, and the
 * active-serum filter comes from ValidEndDateSql, while reads fall back to null, "|", "|||", "" or
 * "0" when a call throws, including an empty result read through Rows[0].
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace BLQCBiochemistry
{
    /// <summary>
    /// Holds two instance fields, command and eventname, that each write method overwrites. Insert
    /// and Update call DeleteTest and InsertInLabTest after running their own commands, so when the
    /// outer method returns those fields hold the values of the last nested call.
    /// </summary>
    public class SerumControlInLab
    {

        #region Constructor and Data Members

        /// <summary>
        /// Command batch for the current write. Each write method allocates a new array sized to
        /// the statements it runs (one, two or three) and hands the whole array to ExecuteSql.
        /// </summary>
        System.Data.SqlClient.SqlCommand[] command;
        /// <summary>
        /// Label for the Event row, rebuilt at the start of each write from a Persian action word
        /// and the serial or serum code; GetAllList also sets it although it writes nothing.
        /// </summary>
        private string eventname = "";

        public SerumControlInLab()
        {
            eventname = "";
        }
        #endregion

        #region عضویت
        /// <summary>
        /// Returns the current local date in the Persian calendar as zero-padded yyyy/MM/dd with
        /// invariant digits. The fixed widths are what let DeriveStateFromEndDate and the SQL
        /// filter compare dates as plain strings.
        /// </summary>
        private static string TodayShamsi()
        {
            var pc = new System.Globalization.PersianCalendar();
            var now = DateTime.Now;
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0000}/{1:00}/{2:00}", pc.GetYear(now), pc.GetMonth(now), pc.GetDayOfMonth(now));
        }

        /// <summary>
        /// Builds a SQL predicate that keeps a serum link when its state is Active, or when its
        /// state is null and the end date is today or later, or is a placeholder (two slashes, a
        /// backslash, empty or null). A row whose state is Stopped passes neither branch. The date
        /// test is a string comparison, so it orders correctly only for end dates stored as
        /// zero-padded yyyy/MM/dd.
        /// </summary>
        private static string ValidEndDateSql()
        {
            // Today's string is quote-doubled before it is placed inside the N'...' literal, like
            // other values in this class.
            string today = TodayShamsi().Replace("'", "''");
            return "((SerumControlInLab_State=N'Active') or (SerumControlInLab_State is null and (" +
                   "SerumControlInLab_EndDate>=N'" + today + "' " +
                   "or SerumControlInLab_EndDate=N'//' or SerumControlInLab_EndDate=N'\\' " +
                   "or SerumControlInLab_EndDate is null or SerumControlInLab_EndDate=N'')))";
        }

        /// <summary>
        /// Computes the State column written by Insert and Update, so that the stored state follows
        /// the end date. Blank or placeholder end dates give Active, a date before today gives
        /// Stopped, and today or later gives Active.
        /// </summary>
        private static string DeriveStateFromEndDate(string endDate)
        {
            // Null becomes empty and dashes become slashes, so yyyy-MM-dd input compares in the
            // same form as the TodayShamsi output.
            string ed = (endDate ?? "").Trim().Replace('-', '/');
            if (string.IsNullOrEmpty(ed) || ed == "//" || ed == "\\")
            {
                return "Active";
            }
            // Only the first ten characters are compared, which drops any time part after the
            // date; shorter text is compared whole. Because the comparison is ordinal, an unpadded
            // month such as 5 sorts after 05 and after 12 at that position, so input must be
            // zero-padded to be judged correctly.
            string sqlDate = ed.Length >= 10 ? ed.Substring(0, 10) : ed;
            // With padded dates, an end date one day before today compares below TodayShamsi and
            // yields Stopped. An end date equal to today compares as 0, which is not below, so it
            // yields Active.
            return string.CompareOrdinal(sqlDate, TodayShamsi()) < 0 ? "Stopped" : "Active";
        }

        /// <summary>
        /// Creates a serum link for a lab, with its test rows, inside one transaction. First it
        /// writes the link row with its Event and EventLog rows, then clears any test rows already
        /// held under the same lab, serial and company, then adds one InsertInLabTest row per
        /// unique, active TestList entry. Each entry is a pipe-separated row mapped as 0 test code,
        /// 1 method, 2 unit, 3 target, 4 min, 5 max, 6 SD, 7 cv, 8 bias, 9 active flag, 10 order.
        /// </summary>
        public bool Insert(string OnlineUser, string Serial, string LabCode, string Company, string Level, string StartDate, string EndDate, string Defualt, string[] TestList, string Form, string Des)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + Serial.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    // State comes from the end date, not from a caller argument.
                    string serumState = DeriveStateFromEndDate(EndDate);
                    // Caller values are quote-doubled by SqlN. The state string is one of the two
                    // fixed words from DeriveStateFromEndDate, so it is inserted directly.
                    command[0] = new System.Data.SqlClient.SqlCommand("INSERT INTO SerumControlinlab "
                        + "(SerumControlInLab_Serial,SerumControlInLab_LabCode,SerumControlInLab_Company,"
                        + "SerumControlInLab_StartDate,SerumControlInLab_EndDate,SerumControlInLab_Defualt,"
                        + "SerumControlInLab_form,SerumControlInLab_State,SerumControlInLab_Description) "
                        + "VALUES (N'" + SqlN(Serial) + "','" + SqlN(LabCode) + "',N'" + SqlN(Company) + "',"
                        + "N'" + SqlN(StartDate) + "',N'" + SqlN(EndDate) + "',"
                        + "'" + SqlN(Defualt) + "',"
                        + "'" + SqlN(Form) + "',N'" + serumState + "',N'" + SqlN(Des) + "')");

                    // Event date and time come from ToShortDateString and ToShortTimeString, so
                    // their format depends on the current culture, unlike the fixed Persian format
                    // from TodayShamsi.
                    command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event "
                         + "  (EventName, EventUser, EventDate, EventTime) VALUES "
                         + "       (N'" + SqlN(eventname) + "', N'" + SqlN(OnlineUser) + "', N'"
                         + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");

                    // EventLog stores, as text, a WHERE clause that identifies the new row by
                    // serial, company and lab. The quotes around each value are doubled because
                    // the clause itself sits inside a string literal, and 'i' marks an insert.
                    command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog "
                            + "  (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES "
                            + "       (0,0,'SerumControlInLab',' Where (SerumControlInLab_Serial=''" + SqlN(Serial) + "'' and "
                            + "SerumControlInLab_Company=''" + SqlN(Company) + "'' and SerumControlInLab_LabCode=''" + SqlN(LabCode) + "'')','i')"
                            );

                    // The three commands go to ExecuteSql as one array, and a false result stops
                    // the method before any test rows are touched.
                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        return false;
                    }

                    // Clears test rows already stored under this lab, serial and company before
                    // the new list is added, so a repeated Insert for the same key does not double
                    // the tests. The arguments follow the four-argument DeleteTest overload: lab,
                    // serial, company.
                    if (!DeleteTest(OnlineUser, LabCode, Serial, Company))
                    {
                        return false;
                    }

                    // Entries repeating an earlier test code and method are dropped first, and the
                    // earlier one is kept.
                    foreach (string test in DeduplicateTestList(TestList))
                    {
                        // Example: the entry T1|M|mg/dL|100|90|110|5|2|1|True|3 splits into 11
                        // fields. InsertInLabTest then gets unit mg/dL, target 100, min 90, max
                        // 110, SD 5, cv 2, bias 1, active True and order 3.
                        string[] row = test.Split('|');
                        // همیشه فقط چک‌باکس فعال (IncludeInQC / 10th field parse) را ذخیره بر
                        // اساس استاندارد تصمیم کاربر می‌کنیم 
                        bool active = row.Length >= 11 && Convert.ToBoolean(row[9]); // toggle index
                        if (active)
                        {

                        // Field 9 is passed on as its original text, which InsertInLabTest turns
                        // into 1 or 0 for the Active column.
                        if (!InsertInLabTest(OnlineUser, Serial, Company, LabCode, row[0], row[1], row[10],
                            // Unit, Target, Min, Max, SD, cv, bias
                       row[2], row[3], row[4], row[5], row[6], row[7], row[8], row[9]
                            ))
                        {
                            return false;
                        }
                    }
                    }
                }
                // Commits the transaction opened above, and its result is the method's result.
                return DLSQLC.DLSQLC.EndTransaction();
            }
            catch
            {
                // Any exception, including a null Serial while the event label is built, returns
                // false.
                return false;
            }
        }

        /// <summary>
        /// Rewrites a serum link found by its old keys LabCode2, Serial2 and Company2 with new
        /// values, then rebuilds its tests. It clears the in-lab test rows under the old keys and
        /// the SerumControlTest rows under the old lab and serial. Then, for each unique TestList
        /// entry with at least 11 fields, it upserts SerumControlTest and inserts
        /// SerumControlinlabTest under the new keys. Unlike Insert, entries are stored whatever
        /// their active flag, and the flag goes into the Active columns.
        /// </summary>
        public bool Update(string OnlineUser, string Serial, string LabCode, string Company, string Level, string StartDate, string EndDate, string Defualt, string Form, string Des, string LabCode2, string Serial2, string Company2, string[] TestList)
        {
            try
            {
                eventname = "ویرایش  به کد:" + Serial.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    // State is recomputed from the new end date, so an edit can move a link
                    // between Active and Stopped.
                    string serumState = DeriveStateFromEndDate(EndDate);
                    // The WHERE clause uses the old keys, so this statement can also change the
                    // key columns themselves.
                    command[0] = new System.Data.SqlClient.SqlCommand("UPDATE SerumControlinlab "
                          + "SET SerumControlInLab_Serial=N'" + SqlN(Serial) + "',"
                         + "SerumControlInLab_LabCode=N'" + SqlN(LabCode) + "',"
                         + "SerumControlInLab_Company=N'" + SqlN(Company) + "',"
                         + "SerumControlInLab_StartDate=N'" + SqlN(StartDate) + "',"
                         + "SerumControlInLab_EndDate=N'" + SqlN(EndDate) + "',"
                         + "SerumControlInLab_Defualt=N'" + SqlN(Defualt) + "',"
                         + "SerumControlInLab_Form=N'" + SqlN(Form) + "',"
                         + "SerumControlInLab_Description=N'" + SqlN(Des) + "',"
                         + "SerumControlInLab_State=N'" + serumState + "' "
                            + " Where (SerumControlInLab_LabCode=N'" + SqlN(LabCode2) + "' and SerumControlInLab_Serial=N'" + SqlN(Serial2) + "' and SerumControlInLab_Company=N'" + SqlN(Company2) + "')");

                    command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event "
                            + "  (EventName, EventUser, EventDate, EventTime) VALUES "
                            + "       (N'" + SqlN(eventname) + "', N'" + SqlN(OnlineUser) + "', N'"
                            + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");

                    // The logged clause names the link by its old keys, with 'u'.
                    command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog "
                            + "  (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES "
                            + "       (0,0,'SerumControlInLab',' Where (SerumControlInLab_Serial=N''" + SqlN(Serial2) + "'' and "
                            + "SerumControlInLab_Company=N''" + SqlN(Company2) + "'' and SerumControlInLab_LabCode=N''" + SqlN(LabCode2) + "'')','u')"

                            );

                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        return false;
                    }

                    // Removes in-lab test rows held under the old lab, serial and company before
                    // the list is rebuilt under the new keys.
                    if (!DeleteTest(OnlineUser, LabCode2, Serial2, Company2))
                    {
                        return false;
                    }

                    // DeleteTest2 filters on lab and serial only, so it removes SerumControlTest
                    // rows for the old serial under every company.
                    if (!DeleteTest2(OnlineUser, LabCode2, Serial2, Company))
                    {
                        return false;
                    }

                foreach (string test in DeduplicateTestList(TestList))
                {
                    string[] row = test.Split('|');
                    if (row.Length >= 11)
                    {
                        // The 15-parameter InsertTest takes the fields in a different order from
                        // InsertInLabTest: Company follows the method here, and the order (field
                        // 10) comes between SD and cv.
                        if (!InsertTest(OnlineUser, Serial, LabCode, row[0], row[1], Company, row[2], row[3], row[4], row[5], row[6], row[10], row[7], row[8], row[9]))
                        {
                            return false;
                        }

                        // The in-lab row is then added with the same field values under the new
                        // keys.
                        if (!InsertInLabTest(OnlineUser, Serial, Company, LabCode, row[0], row[1], row[10],
                            row[2], row[3], row[4], row[5], row[6], row[7], row[8], row[9]))
                        {
                            return false;
                        }
                    }
                    }
                    // When the serial changed, Delete also runs on the old keys inside the same
                    // transaction. Its bool result does not affect the value this method returns.
                    if (Serial != Serial2)
                    {
                        Delete(OnlineUser, LabCode2, Serial2, Company2);
                    }
                }
                return DLSQLC.DLSQLC.EndTransaction();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Retires a serum link without deleting it. It sets State to Stopped, so ValidEndDateSql
        /// excludes the link from the active lists, while its test rows stay in place; the change
        /// is logged with 'u'.
        /// </summary>
        public bool DeleteLogical(string OnlineUser, string LabCode2, string Serial2, string Company)
        {
            try
            {
                eventname = "حذف  به کد:" + Serial2.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    // Description is replaced, not appended to, with a Persian note that names the
                    // online user.
                    command[0] = new System.Data.SqlClient.SqlCommand("UPDATE SerumControlinlab "
                            + "SET SerumControlInLab_State=N'Stopped', SerumControlInLab_Description = N'حذف شده توسط "
                            + SqlN(OnlineUser) + "' "
                            + " Where (SerumControlInLab_LabCode='" + SqlN(LabCode2) + "' and SerumControlInLab_Serial=N'" + SqlN(Serial2) + "'  and SerumControlInLab_Company='" + SqlN(Company) + "')");

                    command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event "
                            + "  (EventName, EventUser, EventDate, EventTime) VALUES "
                            + "       (N'" + SqlN(eventname) + "', N'" + SqlN(OnlineUser) + "', N'"
                            + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");

                    command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog "
                            + "  (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES "
                          + "       (0,0,'SerumControlInLab',' Where (SerumControlInLab_Serial=''" + SqlN(Serial2) + "'' and "
                            + "SerumControlInLab_Company=N''" + SqlN(Company) + "'' and SerumControlInLab_LabCode=''" + SqlN(LabCode2) + "'')','u')"

                            );

                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        return false;
                    }
                }

                return DLSQLC.DLSQLC.EndTransaction();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes the link row and logs it with 'd', then removes its in-lab test rows through
        /// DeleteTest in the same transaction. SerumControlTest rows are not touched here.
        /// </summary>
        public bool Delete(string OnlineUser, string LabCode2, string Serial2, string Company)
        {
            try
            {
                eventname = "حذف  به کد:" + Serial2.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    command[0] = new System.Data.SqlClient.SqlCommand("DELETE  FROM SerumControlinlab "
                            + " Where (SerumControlInLab_LabCode='" + SqlN(LabCode2) + "' and SerumControlInLab_Serial=N'" + SqlN(Serial2) + "'  and SerumControlInLab_Company='" + SqlN(Company) + "')");

                    command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event "
                            + "  (EventName, EventUser, EventDate, EventTime) VALUES "
                            + "       (N'" + SqlN(eventname) + "', N'" + SqlN(OnlineUser) + "', N'"
                            + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");

                    command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog "
                            + "  (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES "
                          + "       (0,0,'SerumControlInLab',' Where (SerumControlInLab_Serial=''" + SqlN(Serial2) + "'' and "
                            + "SerumControlInLab_Company=N''" + SqlN(Company) + "'' and SerumControlInLab_LabCode=''" + SqlN(LabCode2) + "'')','d')"

                            );

                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        return false;
                    }

                    if (!DeleteTest(OnlineUser, LabCode2, Serial2, Company))
                    {
                        return false;
                    }
                }

                return DLSQLC.DLSQLC.EndTransaction();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Overload without a program code. It forwards null, which selects the program-free
        /// branch.
        /// </summary>
        public bool UpdateDefualt(string OnlineUser, string Serial, string LabCode, string Company, string insCode, string Defualt, string Form, string Level)
        {
            return UpdateDefualt(OnlineUser, Serial, LabCode, Company, insCode, Defualt, Form, Level, null);
        }

        /// <summary>
        /// Replaces the default-serum row for one lab, form, level and insCode by deleting the
        /// matching row and inserting a new one; no transaction is opened and no Event row is
        /// written. With a blank ProgramCode, the delete matches rows whose program code is null or
        /// 0, and the insert leaves that column out. With a ProgramCode, both statements are tied
        /// to that code.
        /// </summary>
        public bool UpdateDefualt(string OnlineUser, string Serial, string LabCode, string Company, string insCode, string Defualt, string Form, string Level, string ProgramCode)
        {
            try
            {
                eventname = "ویرایش  به کد:" + Serial.ToString();
                command = new System.Data.SqlClient.SqlCommand[2];
                // Empty and whitespace-only codes take the same path as null.
                if (string.IsNullOrWhiteSpace(ProgramCode))
                {
                    command[0] = new System.Data.SqlClient.SqlCommand("Delete SerumControlDefualt "
                            + " Where (SerumControlDefualt_LabCode='" + SqlN(LabCode) + "' "
                              + "and SerumControlDefualt_Form=N'" + SqlN(Form) + "' "
                        + "and SerumControlDefualt_Level=N'" + SqlN(Level) + "' "
                            + "and SerumControlDefualt_InsCode=N'" + SqlN(insCode) + "' "
                            + "and (SerumControlDefualt_ProgramCode IS NULL OR SerumControlDefualt_ProgramCode=0))");
                    command[1] = new System.Data.SqlClient.SqlCommand("Insert  INTO SerumControlDefualt"
                            + "  (SerumControlDefualt_SCCode,SerumControlDefualt_LabCode,SerumControlDefualt_Company,SerumControlDefualt_Level,SerumControlDefualt_InsCode,SerumControlDefualt_Form,SerumControlDefualt_Defualt) VALUES "
                            + "       (N'" + SqlN(Serial) + "',N'" + SqlN(LabCode) + "',N'" + SqlN(Company) + "',N'" + SqlN(Level) + "',N'" + SqlN(insCode) + "',N'" + SqlN(Form) + "',N'" + SqlN(Defualt) + "')");
                }
                else
                {
                    command[0] = new System.Data.SqlClient.SqlCommand("Delete SerumControlDefualt "
                            + " Where (SerumControlDefualt_LabCode='" + SqlN(LabCode) + "' "
                              + "and SerumControlDefualt_Form=N'" + SqlN(Form) + "' "
                        + "and SerumControlDefualt_Level=N'" + SqlN(Level) + "' "
                            + "and SerumControlDefualt_InsCode=N'" + SqlN(insCode) + "' "
                            + "and SerumControlDefualt_ProgramCode=N'" + SqlN(ProgramCode) + "')");
                    command[1] = new System.Data.SqlClient.SqlCommand("Insert  INTO SerumControlDefualt"
                            + "  (SerumControlDefualt_SCCode,SerumControlDefualt_LabCode,SerumControlDefualt_Company,SerumControlDefualt_Level,SerumControlDefualt_InsCode,SerumControlDefualt_Form,SerumControlDefualt_Defualt,SerumControlDefualt_ProgramCode) VALUES "
                            + "       (N'" + SqlN(Serial) + "',N'" + SqlN(LabCode) + "',N'" + SqlN(Company) + "',N'" + SqlN(Level) + "',N'" + SqlN(insCode) + "',N'" + SqlN(Form) + "',N'" + SqlN(Defualt) + "',N'" + SqlN(ProgramCode) + "')");
                }

                // Both statements go to ExecuteSql together, delete first, so the new row replaces
                // the old one rather than sitting beside it.
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Short form that adds an in-lab test with no unit or limits. The blank limits become SQL
        /// NULL through SqlNullableFloat, the unit is stored as empty text, and Active is fixed to
        /// True, so the row gets Active 1.
        /// </summary>
        public bool InsertTest(string OnlineUser, string SCCode, string Company, string LabCode, string TestCode, string Metude, string order)
        {
            return InsertInLabTest(OnlineUser, SCCode, Company, LabCode, TestCode, Metude, order,
                string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, "True");
        }

        /// <summary>
        /// Inserts one test row for a serum in a lab, with Source fixed to Catalog, plus Event and
        /// EventLog rows marked 'i'. It opens no transaction of its own, and Insert and Update call
        /// it inside theirs.
        /// </summary>
        public bool InsertInLabTest(string OnlineUser, string SCCode, string Company, string LabCode, string TestCode, string Metude, string order,
             string Unit, string Target, string Min, string Max, string SD, string cv, string bias, string Active)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + SCCode.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                // Only the text True, in any letter case, gives 1; null, False, "1" or " True"
                // with a space all give 0.
                string activeI = Active != null && Active.Equals("True", StringComparison.OrdinalIgnoreCase) ? "1" : "0";
                // Target, Min, Max, SD, cv and bias are emitted unquoted, as numbers or NULL, by
                // SqlNullableFloat, and SD fills the 2SD column.
                command[0] = new System.Data.SqlClient.SqlCommand("INSERT INTO SerumControlinlabTest "
                        + "(SerumControlInLabTest_SCCode,SerumControlInLabTest_Company,SerumControlInLabTest_LabCode,"
                        + "SerumControlInLabTest_TestCode,SerumControlInLabTest_Metude,SerumControlInLabTest_Order,"
                        + "SerumControlInLabTest_Source,SerumControlInLabTest_Unit,SerumControlInLabTest_Target,"
                        + "SerumControlInLabTest_Min,SerumControlInLabTest_Max,SerumControlInLabTest_2SD,"
                        + "SerumControlInLabTest_CV,SerumControlInLabTest_Bias,SerumControlInLabTest_Active) VALUES "
                        + "(N'" + SqlN(SCCode) + "',N'" + SqlN(Company) + "','" + SqlN(LabCode) + "',"
                        + "N'" + SqlN(TestCode) + "',N'" + SqlN(Metude) + "',N'" + SqlN(order) + "',N'Catalog',"
                        + "N'" + SqlN(Unit) + "'," + SqlNullableFloat(Target) + "," + SqlNullableFloat(Min) + "," + SqlNullableFloat(Max) + ","
                        + SqlNullableFloat(SD) + "," + SqlNullableFloat(cv) + "," + SqlNullableFloat(bias) + "," + activeI + ")");

                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event "
                        + "  (EventName, EventUser, EventDate, EventTime) VALUES "
                        + "       (N'" + SqlN(eventname) + "', N'" + SqlN(OnlineUser) + "', N'"
                        + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");

                // The logged key includes test code and method so that one test row of the serum
                // can be told apart from the others.
                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog "
                        + "  (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES "
                   + "       (0,0,'SerumControlinlabTest',' Where (SerumControlInLabTest_SCCode=''" + SqlN(SCCode) + "'' and "
                        + "SerumControlInLabTest_Company=''" + SqlN(Company) + "'' and SerumControlInLabTest_LabCode=''" + SqlN(LabCode) + "'' and "
                        + "SerumControlInLabTest_TestCode=''" + SqlN(TestCode) + "'' and SerumControlInLabTest_Metude=''" + SqlN(Metude) + "'' )','i')"

                        );

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Turns user-entered text into a SQL numeric literal or NULL. Slash and comma are first
        /// mapped to a dot, then the invariant culture is tried and, failing that, the current
        /// culture. Examples: "12,5" gives 12.5, " 3/25 " gives 3.25, and blank or "abc" gives
        /// NULL. Text meant as a thousands group, such as "1,200", gives 1.2 because its comma
        /// becomes a dot.
        /// </summary>
        private static string SqlNullableFloat(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "NULL";
            }
            var normalized = value.Trim()
                .Replace("/", ".")
                .Replace(",", ".");
            double parsed;
            if (!double.TryParse(normalized, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out parsed) &&
                !double.TryParse(normalized, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.CurrentCulture, out parsed))
            {
                return "NULL";
            }
            // The invariant culture makes the decimal mark in the SQL a dot whatever the machine's
            // culture.
            return parsed.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns TestList entries in their original order with later repeats removed; two entries
        /// repeat when their trimmed test code and trimmed method match, ignoring case. Null or
        /// empty input gives an empty array, and blank entries or entries with a blank first field
        /// are dropped. Example: "A|M|..", "a |M|..", "A|N|.." keeps the first and the third.
        /// </summary>
        private static string[] DeduplicateTestList(string[] testList)
        {
            if (testList == null || testList.Length == 0)
            {
                return new string[0];
            }

            var uniqueSet = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new System.Collections.Generic.List<string>(testList.Length);
            for (int i = 0; i < testList.Length; i++)
            {
                var entry = testList[i];
                if (string.IsNullOrWhiteSpace(entry))
                {
                    continue;
                }
                var row = entry.Split('|');
                if (row.Length == 0 || string.IsNullOrWhiteSpace(row[0]))
                {
                    continue;
                }
                var testCode = row[0].Trim();
                var metude = row.Length > 1 ? (row[1] ?? "").Trim() : "";
                // A separator character joins the two parts, so code AB with method C and code A
                // with method BC give different keys.
                var key = testCode + "\x1f" + metude;
                if (uniqueSet.Add(key))
                {
                    // The original, untrimmed entry is kept, so callers split the same text they
                    // passed in.
                    result.Add(entry);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Makes a value fit inside a '...' or N'...' SQL literal: null becomes empty text and each
        /// single quote is doubled, so a'b becomes a''b.
        /// </summary>
        private static string SqlN(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Upserts a row in SerumControlTest keyed by SCCode, LabCode, test code (the TestName
        /// parameter) and method. A single IF EXISTS batch updates the other columns when the key
        /// exists and inserts otherwise. All values, limits and Active included, are stored as
        /// quoted text as given, unlike InsertInLabTest, which converts limits to numbers and
        /// Active to 1 or 0. No Event or EventLog row is written.
        /// </summary>
        public bool InsertTest(string OnlineUser, string SCCode, string LabCode, string TestName, string Metude, string Company,
            string Unit, string Target, string Min, string Max, string SD, string order, string cv, string bias, string Active)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + SCCode.ToString();
                command = new System.Data.SqlClient.SqlCommand[1];
                // Each argument is quote-doubled once up front because the key values appear three
                // times in the batch.
                string safeSCCode = SqlN(SCCode);
                string safeLabCode = SqlN(LabCode);
                string safeTestName = SqlN(TestName);
                string safeMetude = SqlN(Metude);
                string safeCompany = SqlN(Company);
                string safeUnit = SqlN(Unit);
                string safeTarget = SqlN(Target);
                string safeMin = SqlN(Min);
                string safeMax = SqlN(Max);
                string safeSD = SqlN(SD);
                string safeCv = SqlN(cv);
                string safeBias = SqlN(bias);
                string safeActive = SqlN(Active);
                command[0] = new System.Data.SqlClient.SqlCommand(
                    "IF EXISTS (SELECT 1 FROM SerumControlTest WHERE SerumControlTest_SCCode=N'" + safeSCCode +
                    "' AND SerumControlTest_LabCode=N'" + safeLabCode + "' AND SerumControlTest_TestCode=N'" + safeTestName +
                    "' AND SerumControlTest_Metude=N'" + safeMetude + "') " +
                    "UPDATE SerumControlTest SET SerumControlTest_Company=N'" + safeCompany + "',SerumControlTest_Unit=N'" + safeUnit +
                    "',SerumControlTest_Target=N'" + safeTarget + "',SerumControlTest_Min=N'" + safeMin + "',SerumControlTest_Max=N'" + safeMax +
                    "',SerumControlTest_2SD=N'" + safeSD + "',SerumControlTest_CV=N'" + safeCv + "',SerumControlTest_Bias=N'" + safeBias +
                    "',SerumControlTest_Active=N'" + safeActive + "' WHERE SerumControlTest_SCCode=N'" + safeSCCode +
                    "' AND SerumControlTest_LabCode=N'" + safeLabCode + "' AND SerumControlTest_TestCode=N'" + safeTestName +
                    "' AND SerumControlTest_Metude=N'" + safeMetude + "' ELSE INSERT INTO SerumControlTest " +
                    "(SerumControlTest_SCCode,SerumControlTest_LabCode,SerumControlTest_TestCode,SerumControlTest_Metude,SerumControlTest_Company," +
                    "SerumControlTest_Unit,SerumControlTest_Target,SerumControlTest_Min,SerumControlTest_Max,SerumControlTest_2SD,SerumControlTest_CV," +
                    "SerumControlTest_Bias,SerumControlTest_Active) VALUES (N'" + safeSCCode + "',N'" + safeLabCode + "',N'" + safeTestName + "',N'" +
                    safeMetude + "',N'" + safeCompany + "',N'" + safeUnit + "',N'" + safeTarget + "',N'" + safeMin + "',N'" + safeMax + "',N'" +
                    safeSD + "',N'" + safeCv + "',N'" + safeBias + "',N'" + safeActive + "')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Changes the key columns and the order of one in-lab test row, found by LabCode2,
        /// SCCode2, Company and TestName2, the last matched against a TestName column. The change
        /// is logged with 'u' under the new keys. Company is both set and matched with the same
        /// value, so this method keeps the row's company unchanged.
        /// </summary>
        public bool UpdateTest2(string OnlineUser, string SCCode, string Company, string LabCode, string TestCode, string Metude, string Order
            , string LabCode2, string SCCode2, string TestName2)
        {
            try
            {
                eventname = "ویرایش  به کد:" + SCCode.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                command[0] = new System.Data.SqlClient.SqlCommand("UPDATE SerumControlinlabTest "
                        + "SET SerumControlInLabTest_SCCode=N'" + SqlN(SCCode) + "',"
                        + "SerumControlInLabTest_Company=N'" + SqlN(Company) + "',"
                        + "SerumControlInLabTest_LabCode='" + SqlN(LabCode) + "',"
                        + "SerumControlInLabTest_TestCode=N'" + SqlN(TestCode) + "',"
                        + "SerumControlInLabTest_Metude=N'" + SqlN(Metude) + "',"
                        + "SerumControlInLabTest_Order='" + SqlN(Order) + "' "
                        + " Where (SerumControlInLabTest_LabCode='" + SqlN(LabCode2) + "' and SerumControlInLabTest_SCCode=N'" + SqlN(SCCode2) + "' and "
                        + "SerumControlInLabTest_Company=N'" + SqlN(Company) + "' and SerumControlInLabTest_TestName=N'" + SqlN(TestName2) + "')");

                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event "
                        + "  (EventName, EventUser, EventDate, EventTime) VALUES "
                        + "       (N'" + SqlN(eventname) + "', N'" + SqlN(OnlineUser) + "', N'"
                        + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");

                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog "
                        + "  (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES "
                    + "       (0,0,'SerumControlinlabTest',' Where (SerumControlInLabTest_SCCode=''" + SqlN(SCCode) + "'' and "
                        + "SerumControlInLabTest_LabCode=''" + SqlN(LabCode) + "'' and SerumControlInLabTest_TestCode=''" + SqlN(TestCode) + "'' and "
                        + "SerumControlInLabTest_Company=N''" + SqlN(Company) + "'' and SerumControlInLabTest_Metude=''" + SqlN(Metude) + "'' )','u')"

                        );

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes one test row of a serum in a lab, matched by lab, serial, test code, company and
        /// method, and logs it with 'd'. In this overload the company comes before the serial,
        /// while the four-argument overload takes the serial before the company.
        /// </summary>
        public bool DeleteTest(string OnlineUser, string LabCode2, string Company, string SCCode2, string TestCode2, string Metude)
        {
            try
            {
                eventname = "حذف  به کد:" + SCCode2.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                command[0] = new System.Data.SqlClient.SqlCommand("DELETE  FROM SerumControlinlabTest "
                        + " Where (SerumControlInLabTest_LabCode='" + SqlN(LabCode2) + "' and SerumControlInLabTest_SCCode=N'" + SqlN(SCCode2) + "' and "
                        + "SerumControlInLabTest_TestCode=N'" + SqlN(TestCode2) + "' and SerumControlInLabTest_Company=N'" + SqlN(Company) + "' and SerumControlInLabTest_Metude=N'" + SqlN(Metude) + "')");

                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event "
                        + "  (EventName, EventUser, EventDate, EventTime) VALUES "
                        + "       (N'" + SqlN(eventname) + "', N'" + SqlN(OnlineUser) + "', N'"
                        + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");

                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog "
                        + "  (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES "
                        + "       (0,0,'SerumControlinlabTest',' Where (SerumControlInLabTest_SCCode=''" + SqlN(SCCode2) + "'' and "
                        + "SerumControlInLabTest_LabCode=''" + SqlN(LabCode2) + "'' and SerumControlInLabTest_TestCode=''" + SqlN(TestCode2) + "'' and "
                        + "SerumControlInLabTest_Company=N''" + SqlN(Company) + "'' and SerumControlInLabTest_Metude=''" + SqlN(Metude) + "'' )','d')"

                        );

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes every in-lab test row of one serum for a lab and company. Insert and Update call
        /// it to clear a list before rebuilding it, and Delete calls it after removing the link.
        /// </summary>
        public bool DeleteTest(string OnlineUser, string LabCode2, string SCCode2, string Company)
        {
            try
            {
                eventname = "حذف  به کد:" + SCCode2.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                command[0] = new System.Data.SqlClient.SqlCommand("DELETE  FROM SerumControlinlabTest "
                        + " Where (SerumControlInLabTest_LabCode='" + SqlN(LabCode2) + "' and SerumControlInLabTest_SCCode=N'" + SqlN(SCCode2) + "' and SerumControlInLabTest_Company=N'" + SqlN(Company) + "')");

                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event "
                        + "  (EventName, EventUser, EventDate, EventTime) VALUES "
                        + "       (N'" + SqlN(eventname) + "', N'" + SqlN(OnlineUser) + "', N'"
                        + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");

                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog "
                        + "  (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES "
                        + "       (0,0,'SerumControlinlabTest',' Where (SerumControlInLabTest_SCCode=''" + SqlN(SCCode2) + "'' and "
                        + "SerumControlInLabTest_Company=''" + SqlN(Company) + "'' and SerumControlInLabTest_LabCode=''" + SqlN(LabCode2) + "'')','d')"

                        );

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes SerumControlTest rows matched by lab and serial only, with a single command and
        /// no Event or EventLog row.
        /// </summary>
        public bool DeleteTest2(string OnlineUser, string LabCode2, string SCCode2, string Company)
        {
            try
            {
                eventname = "حذف  به کد:" + SCCode2.ToString();
                command = new System.Data.SqlClient.SqlCommand[1];
                command[0] = new System.Data.SqlClient.SqlCommand("DELETE  FROM SerumControlTest "
                        + " Where (SerumControlTest_LabCode='" + SqlN(LabCode2) + "' and SerumControlTest_SCCode=N'" + SqlN(SCCode2) + "')");


                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Lists rows of the VSerumControlInlab view for one form, with a filter supplied by the
        /// caller as raw SQL. An empty Where means no extra filter; otherwise it must already start
        /// with the Where keyword, because only " and " is appended. Example: "Where
        /// Laboratory_Code='5'" becomes ...Where Laboratory_Code='5' and SerumControl_Form=N'...'.
        /// No state filter is added, so stopped links are listed too.
        /// </summary>
        public DataSet GetAllList(string OnlineUser, string Where, string Form)
        {
            try
            {
                eventname = "گزارش گیری کل از :";
                if (Where == "")
                {
                    Where = "Where ";
                }
                else
                {
                    Where += " and ";
                }
                return DLSQLC.DLSQLC.sqlselect("SELECT * "
                    + "FROM VSerumControlInlab  " + Where + " SerumControl_Form=N'" + SqlN(Form) + "' ");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the whole SerumControlinlab table with no filter, returning null on error.
        /// </summary>
        private DataSet GetAllList()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM SerumControlinlab");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns view rows for one lab, serial, company and form, limited to links that pass
        /// ValidEndDateSql, so a stopped or expired link gives an empty table rather than null.
        /// </summary>
        public DataSet GetKhastList(string OnlineUser, string LabCode2, string Serial2, string Company, string Form)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VSerumControlInlab  "
                     + " Where (" + ValidEndDateSql() + " and Laboratory_Code='" + SqlN(LabCode2) + "' and SerumControl_Serial=N'" + SqlN(Serial2) + "' and SerumControl_Company=N'" + SqlN(Company) + "' and SerumControl_Form=N'" + SqlN(Form) + "' )");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// سرم پیشفرض آزمایشگاه — فقط حکم جاری (دارای سطر در SerumControlInLab).
        /// </summary>
        public string GetDefualtSerumControl(string OnlineUser, string LabCode, string Level, string Form)
        {
            try
            {
                // Returns serial|company from the first matching row. With several matches the
                // chosen row depends on server order, since there is no ORDER BY. No row makes
                // Rows[0] throw, and the catch returns "|", which still splits into two empty
                // parts.
                DataTable dt = DLSQLC.DLSQLC.sqlselect("SELECT * FROM VSerumControlInlab  "
                     + " Where (" + ValidEndDateSql() + " and Laboratory_Code='" + SqlN(LabCode)
                     + "' and SerumControlInLab_Defualt=N'True' and SerumControl_Level=N'" + SqlN(Level) + "' and SerumControl_Form=N'" + SqlN(Form) + "' )").Tables[0];
                return dt.Rows[0]["SerumControl_Serial"].ToString() + "|"
                    + dt.Rows[0]["SerumControl_Company"].ToString();
            }
            catch
            {
                return "|";
            }
        }

        /// <summary>
        /// Forwards with a null ProgramCode.
        /// </summary>
        public string GetDefualtSerumControl(string OnlineUser, string LabCode, string Level, string InsCode, string Form)
        {
            return GetDefualtSerumControl(OnlineUser, LabCode, Level, InsCode, Form, null);
        }

        /// <summary>
        /// Finds the default serum in SerumControlDefualt for a lab, level, form and InsCode with
        /// Defualt True, and returns SCCode|Company. An empty InsCode takes the newest row for the
        /// lab, level and form across all InsCode values. A non-blank ProgramCode looks first for
        /// that code, then for rows whose code is null or 0. Without a ProgramCode any program code
        /// matches, and the first row returned is used.
        /// </summary>
        public string GetDefualtSerumControl(string OnlineUser, string LabCode, string Level, string InsCode, string Form, string ProgramCode)
        {
            try
            {
                DataTable dr;
                // Only the empty string takes this branch. A null InsCode goes on and, through
                // SqlN, is matched as an empty InsCode.
                if (InsCode == "")
                {
                    // همه شرکت‌ها یا عمومی (ProgramCode نامشخص)؛ اولویت آخرین ثبت
                    dr = DLSQLC.DLSQLC.sqlselect("SELECT top(1)* FROM SerumControlDefualt "
                   + " Where ( SerumControlDefualt_LabCode='" + SqlN(LabCode) + "' and SerumControlDefualt_Defualt=N'True' and "
                        + "SerumControlDefualt_Level=N'" + SqlN(Level) + "' and SerumControlDefualt_Form=N'" + SqlN(Form) + "' ) order by SerumControlDefualt_Id desc").Tables[0];
                    // This branch ignores both InsCode and ProgramCode.
                    return dr.Rows[0]["SerumControlDefualt_SCCode"].ToString() + "|" + dr.Rows[0]["SerumControlDefualt_Company"].ToString();
                }

                if (!string.IsNullOrWhiteSpace(ProgramCode))
                {
                    // انحصاری شرکتی برای همین پروگرام
                    dr = DLSQLC.DLSQLC.sqlselect("SELECT * FROM SerumControlDefualt "
                        + " Where ( SerumControlDefualt_LabCode='" + SqlN(LabCode) + "' and SerumControlDefualt_Defualt=N'True' and "
                        + "SerumControlDefualt_Level=N'" + SqlN(Level) + "' and SerumControlDefualt_InsCode=N'" + SqlN(InsCode) + "' "
                        + "and SerumControlDefualt_Form=N'" + SqlN(Form) + "' and SerumControlDefualt_ProgramCode=N'" + SqlN(ProgramCode) + "' )").Tables[0];
                    // Rows.Count is checked so that an empty result falls through to the general
                    // lookup instead of throwing.
                    if (dr.Rows.Count > 0)
                    {
                        return dr.Rows[0]["SerumControlDefualt_SCCode"].ToString() + "|" + dr.Rows[0]["SerumControlDefualt_Company"].ToString();
                    }
                    // Fallback کنترل عمومی
                    dr = DLSQLC.DLSQLC.sqlselect("SELECT * FROM SerumControlDefualt "
                        + " Where ( SerumControlDefualt_LabCode='" + SqlN(LabCode) + "' and SerumControlDefualt_Defualt=N'True' and "
                        + "SerumControlDefualt_Level=N'" + SqlN(Level) + "' and SerumControlDefualt_InsCode=N'" + SqlN(InsCode) + "' "
                        + "and SerumControlDefualt_Form=N'" + SqlN(Form) + "' and (SerumControlDefualt_ProgramCode IS NULL OR SerumControlDefualt_ProgramCode=0) )").Tables[0];
                    // If the fallback also finds nothing, Rows[0] throws and the catch returns
                    // "|".
                    return dr.Rows[0]["SerumControlDefualt_SCCode"].ToString() + "|" + dr.Rows[0]["SerumControlDefualt_Company"].ToString();
                }

                // not_specified: رفتار قبلی
                dr = DLSQLC.DLSQLC.sqlselect("SELECT * FROM SerumControlDefualt "
                    + " Where ( SerumControlDefualt_LabCode='" + SqlN(LabCode) + "' and SerumControlDefualt_Defualt=N'True' and "
                     + "SerumControlDefualt_Level=N'" + SqlN(Level) + "' and SerumControlDefualt_InsCode=N'" + SqlN(InsCode) + "' "
                        + "and SerumControlDefualt_Form=N'" + SqlN(Form) + "' )").Tables[0];
                return dr.Rows[0]["SerumControlDefualt_SCCode"].ToString() + "|" + dr.Rows[0]["SerumControlDefualt_Company"].ToString();
            }
            catch
            {
                return "|";
            }
        }

        /// <summary>
        /// Suggests the most recently used serum for a lab, level and form, and for InsSerial when
        /// InsCode is not empty, other than the serum given. The query keeps one row per serum,
        /// company and name combination, the one with the highest QCBio_Id, newest first. If the
        /// newest equals Serum, the second row is returned, otherwise the newest. The result is
        /// serum|company|serum name|company name, or "|||" when there is no other row or the query
        /// finds nothing.
        /// </summary>
        public string GetlastSerumControl(string OnlineUser, string LabCode, string Level, string InsCode, string Form, string Serum)
        {
            try
            {
                DataTable dr;
                if (InsCode == "")
                {
                    dr = DLSQLC.DLSQLC.sqlselect("SELECT QCBio_Serum, SerumControl_Company,company_name,serumControl_Name " +
                        "FROM( " +
                        "    SELECT QCBio_Serum, SerumControl_Company,company_name,serumControl_Name, QCBio_Id, " +
                        "           ROW_NUMBER() OVER(PARTITION BY QCBio_Serum, SerumControl_Company,company_name,serumControl_Name ORDER BY QCBio_Id DESC) AS rn " +
                        "    FROM VQCBio " +
                        "    WHERE Laboratory_Code = '" + SqlN(LabCode) + "' " +
                        "      AND SerumControl_Level = N'" + SqlN(Level) + "' " +
                        "      AND QCBio_Form = N'" + SqlN(Form) + "') t " +
                        "WHERE rn = 1 ORDER BY QCBio_Id DESC;").Tables[0];
                    // Example: for a newest-first list S2, S1, Serum S2 returns the S1 row, Serum
                    // S3 returns S2, and a list holding only S2 with Serum S2 gives "|||". The
                    // test is exact and case-sensitive. Because rows are per serum and company,
                    // the same serum can also fill second place when it was used with two
                    // companies.
                    if (Serum == dr.Rows[0]["QCBio_Serum"].ToString())
                    {
                        if (dr.Rows.Count > 1)
                        {
                            return dr.Rows[1]["QCBio_Serum"].ToString() + "|" + dr.Rows[1]["SerumControl_Company"].ToString() + "|" + 
                                dr.Rows[1]["serumControl_Name"].ToString()+ "|"+ dr.Rows[1]["company_name"].ToString();
                        }
                        else
                        {
                            return "|||";
                        }
                    }
                    else
                    {
                        return dr.Rows[0]["QCBio_Serum"].ToString() + "|" + dr.Rows[0]["SerumControl_Company"].ToString() + "|" + 
                            dr.Rows[0]["serumControl_Name"].ToString()+ "|"+ dr.Rows[0]["company_name"].ToString();
                    }
                }
                else
                {
                    // Same query and selection, narrowed to QCBio_InsSerial equal to InsCode.
                    dr = DLSQLC.DLSQLC.sqlselect("SELECT QCBio_Serum, SerumControl_Company,company_name,serumControl_Name " +
                        "FROM( " +
                        "    SELECT QCBio_Serum, SerumControl_Company,company_name,serumControl_Name, QCBio_Id, " +
                        "           ROW_NUMBER() OVER(PARTITION BY QCBio_Serum, SerumControl_Company,company_name,serumControl_Name ORDER BY QCBio_Id DESC) AS rn " +
                        "    FROM VQCBio " +
                        "    WHERE Laboratory_Code = '" + SqlN(LabCode) + "' " +
                        "      AND SerumControl_Level = N'" + SqlN(Level) + "' " +
                        "      AND QCBio_InsSerial = N'" + SqlN(InsCode) + "' " +
                        "      AND QCBio_Form = N'" + SqlN(Form) + "') t " +
                        "WHERE rn = 1 ORDER BY QCBio_Id DESC;").Tables[0];
                    if (Serum == dr.Rows[0]["QCBio_Serum"].ToString())
                    {
                        if (dr.Rows.Count > 1)
                        {
                            return dr.Rows[1]["QCBio_Serum"].ToString() + "|" + dr.Rows[1]["SerumControl_Company"].ToString() + "|" +
                                dr.Rows[1]["serumControl_Name"].ToString()+ "|"+ dr.Rows[1]["company_name"].ToString();
                        }
                        else
                        {
                            return "|||";
                        }
                    }
                    else
                    {
                        return dr.Rows[0]["QCBio_Serum"].ToString() + "|" + dr.Rows[0]["SerumControl_Company"].ToString()+ "|" + 
                            dr.Rows[0]["serumControl_Name"].ToString()+ "|"+ dr.Rows[0]["company_name"].ToString();
                    }
                }
            }
            catch
            {
                return "|||";
            }
        }

        /// <summary>
        /// Returns the company of the first view row for a lab, serial and form, without the state
        /// filter, or an empty string when there is no row.
        /// </summary>
        public string GetSerumControlCompany(string OnlineUser, string LabCode, string Serial, string Form)
        {
            try
            {

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VSerumControlInlab  "
                    + " Where (Laboratory_Code='" + SqlN(LabCode) + "' and SerumControl_Serial=N'" + SqlN(Serial) + "'  and SerumControl_Form=N'" + SqlN(Form) + "' )").Tables[0].Rows[0]["SerumControl_Company"].ToString();
             }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Lists serial, name, company code and company name of the active links for a lab, level
        /// and form, using ValidEndDateSql. It returns null only when the query throws.
        /// </summary>
        public DataSet GetSerumControlByLevel(string OnlineUser, string LabCode, string Level, string Form)
        {

            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT SerumControl_Serial,SerumControl_Name,SerumControl_Company,Company_Name FROM VSerumControlInlab  "
                     + " Where (" + ValidEndDateSql() + " and Laboratory_Code='" + SqlN(LabCode) + "' and SerumControl_Level=N'" + SqlN(Level) + "' and SerumControl_Form=N'" + SqlN(Form) + "' )");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the stored order of one test for a serum in a lab and form from the first matching
        /// row. It returns "0" when no row exists, which callers cannot tell apart from a stored
        /// order of 0.
        /// </summary>
        public string GetOrder(string LabCode2, string Serial2, string company, string Form,string TestCode)
        {
            try
            {

            return DLSQLC.DLSQLC.sqlselect("SELECT SerumControlInLabTest_Order FROM VSerumControlinlabTest "
                    + "Where (Laboratory_Code='" + SqlN(LabCode2) + "' and SerumControl_Serial=N'" + SqlN(Serial2) + "' "
                    + "and SerumControl_company=N'" + SqlN(company) + "' and SerumControl_Form=N'" + SqlN(Form) + "' and "
                     + "SerumControlTest_TestCode='"+ SqlN(TestCode)+ "' )").Tables[0].Rows[0][
                    "SerumControlInLabTest_Order"].ToString(); ;
            }
            catch
            {
                return "0";
            }
        }

        /// <summary>
        /// Returns VSerumControlinlabTest rows for one lab, form and test across up to three
        /// serums, ordered by stored order. A serial/company pair is included only when both parts
        /// are non-empty. At least one pair must be complete, since with none the final AND holds
        /// an empty group.
        /// </summary>
        public DataSet GetKhastListByTest(string OnlineUser, string LabCode2, string Serial1, string Company1,string Serial2, string Company2, string Serial3, string Company3, string Test, string Form)
        {
            try
            {
                List<string> conditions = new List<string>();

                if (!string.IsNullOrEmpty(Serial1) && !string.IsNullOrEmpty(Company1))
                {
                    conditions.Add($"(SerumControl_Serial = N'{SqlN(Serial1)}' AND SerumControl_Company = N'{SqlN(Company1)}')");
                }
                if (!string.IsNullOrEmpty(Serial2) && !string.IsNullOrEmpty(Company2))
                {
                    conditions.Add($"(SerumControl_Serial = N'{SqlN(Serial2)}' AND SerumControl_Company = N'{SqlN(Company2)}')");
                }
                if (!string.IsNullOrEmpty(Serial3) && !string.IsNullOrEmpty(Company3))
                {
                    conditions.Add($"(SerumControl_Serial = N'{SqlN(Serial3)}' AND SerumControl_Company = N'{SqlN(Company3)}')");
                }

                // Example: with pairs 1 and 3 complete, the filter is the pair-1 condition OR the
                // pair-3 condition, and pair 2 is left out.
                string serumFilter = string.Join(" OR ", conditions);

                // Values go in through interpolation after SqlN, the same quoting as in the
                // concatenated queries.
                string query = $@"
            SELECT * 
            FROM VSerumControlinlabTest
            WHERE Laboratory_Code = N'{SqlN(LabCode2)}'
              AND SerumControl_Form = N'{SqlN(Form)}'
              AND SerumControlTest_TestCode = N'{SqlN(Test)}'
              AND ({serumFilter})
            ORDER BY SerumControlInLabTest_Order
        ";

                return DLSQLC.DLSQLC.sqlselect(query);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// All tests of one serum in a lab and form, ordered by stored order, with no filter on the
        /// active flag.
        /// </summary>
        public DataSet GetKhastListByTest(string OnlineUser, string LabCode2, string Serial2, string Company, string Form)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VSerumControlinlabTest "
                    + "Where (Laboratory_Code='" + SqlN(LabCode2) + "' and SerumControl_Serial=N'" + SqlN(Serial2) + "' and SerumControl_Company=N'" + SqlN(Company) + "' and SerumControl_Form=N'" + SqlN(Form) + "' ) order by SerumControlInLabTest_Order");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps only tests whose SerumControlTest_Active text equals Active.ToString(), which is
        /// True or False. That is the text form that the 15-parameter InsertTest stores from the
        /// list's field 9.
        /// </summary>
        public DataSet GetKhastListByTest(string OnlineUser, string LabCode2, string Serial2, string Company, string Form, bool Active)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VSerumControlinlabTest "
                    + "Where (Laboratory_Code='" + SqlN(LabCode2) + "' and SerumControl_Serial=N'" + SqlN(Serial2) + "' "
                    + "and SerumControl_Form=N'" + SqlN(Form) + "' and SerumControl_Company=N'" + SqlN(Company) + "' and "
                    + "SerumControlTest_Active=N'" + Active.ToString() + "' ) order by SerumControlInLabTest_Order");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// One test of one serum in a lab and form. This overload differs from the bool one in
        /// having string parameters Test and Form in its last two places.
        /// </summary>
        public DataSet GetKhastListByTest(string OnlineUser, string LabCode2, string Serial2, string Company, string Test, string Form)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VSerumControlinlabTest "
                    + "Where (Laboratory_Code='" + SqlN(LabCode2) + "' and SerumControl_Serial=N'" + SqlN(Serial2)
                    + "' and SerumControlTest_TestCode=N'" + SqlN(Test) + "' and "
                    + "SerumControl_Company=N'" + SqlN(Company) + "' and SerumControl_Form=N'" + SqlN(Form) + "' ) order by SerumControlInLabTest_Order");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the SerumControlTest_Active text of the first matching test row and parses it with
        /// Convert.ToBoolean. No row, a null value, or text other than a boolean word gives false.
        /// </summary>
        public bool GetActiveTestinserumlab(string OnlineUser, string LabCode2, string Serial2, string Company, string Test, string Form)
        {
            try        
            {
                return Convert.ToBoolean(DLSQLC.DLSQLC.sqlselect("SELECT SerumControlTest_Active FROM VSerumControlinlabTest "
                    + "Where (Laboratory_Code='" + SqlN(LabCode2) + "' and SerumControl_Serial=N'" + SqlN(Serial2)
                    + "' and SerumControlTest_TestCode=N'" + SqlN(Test) + "' and "
                    + "SerumControl_Company=N'" + SqlN(Company) + "' and SerumControl_Form=N'" + SqlN(Form)
                    + "' ) order by SerumControlInLabTest_Order").Tables[0].Rows[0][
                    "SerumControlTest_Active"].ToString());
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads SerumControlinlab directly by lab, serial, company and form, without the state
        /// filter. IsSerumControl relies on it.
        /// </summary>
        private DataSet GetKhastList(string LabCode2, string Serial2, string company, string Form)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM SerumControlinlab  Where (SerumControlInLab_LabCode='" + SqlN(LabCode2) + "' and SerumControlInLab_Serial=N'" + SqlN(Serial2) + "' and "
                    + "SerumControlInLab_company=N'" + SqlN(company) + "' and SerumControlInLab_Form=N'" + SqlN(Form) + "' )");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the SerumControl row that sorts first by serial descending under the column's own
        /// ordering; GetNextCode builds on it.
        /// </summary>
        private DataSet GetAllListNext()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT    top(1)* "
                + "FROM            SerumControl order by SerumControl_Serial desc");
            }
            catch
            {
                return null;
            }

        }

        /// <summary>
        /// Returns one more than the serial read by GetAllListNext, or "0" when the table is empty;
        /// for example, a top serial of 125 gives "126". There is no try block here, so a null
        /// DataSet or a non-numeric serial raises an exception to the caller.
        /// </summary>
        public string GetNextCode()
        {
            DataSet ds = GetAllListNext();
            Int64 next = 0;
            // The loop keeps the largest value plus one, and with top(1) it sees at most one row.
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) >= next)
                {
                    next = Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) + 1;
                }
            }
            return next.ToString();
        }

        /// <summary>
        /// True only when exactly one SerumControlinlab row matches the lab, serial, company and
        /// form; no match, several matches or a failed query all give false.
        /// </summary>
        public bool IsSerumControl(string LabCode2, string Serial2, string company, string Form)
        {
            try
            {
                if (GetKhastList(LabCode2, Serial2, company, Form).Tables[0].Rows.Count == 1)
                {
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        #endregion عضویت
    }
}
