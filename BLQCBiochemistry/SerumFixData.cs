/*
 * Keeps SerumFixData rows and their audit trail together: each insert, update or delete builds
 * four SQL statements (the row change, a SerumFixDataLog entry, an Event entry and an EventLog
 * entry) and passes them as one array to DLSQLC.DLSQLC.ExecuteSql. Lookups find rows by id and lab
 * code or by serum, instrument, test, form and lab code. A match's stored comma-separated form
 * list becomes an IN filter over the VQBioTest view. Text goes into the SQL strings with single
 * quotes doubled by SqlText, and new ids come from scanning a whole table for its highest numeric
 * first column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

namespace BLQCBiochemistry
{
    public class SerumFixData
    {
        /// <summary>
        /// Rebuilt as a new four-element batch on every Insert, Update and Delete call, so no value
        /// from one call is read by a later one.
        /// </summary>
        private System.Data.SqlClient.SqlCommand[] command = null;
        /// <summary>
        /// Set at the start of each write method and read only by that same method's Event insert.
        /// </summary>
        private string eventname = "";
        public SerumFixData()
        {
            eventname = "";
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a '...' literal, for example a'b
        /// becomes a''b; null stays null.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Splits on commas, trims spaces and then surrounding quotes, drops empty items and wraps
        /// each as N'...'; for example "12, '13',," gives N'12',N'13'. A null list throws from
        /// Split, and a list of only commas gives an empty string.
        /// </summary>
        private static string SqlInList(string list)
        {
            var items = list.Split(',')
                .Select(s => s.Trim().Trim('\''))
                .Where(s => s.Length > 0)
                .Select(s => "N'" + SqlText(s) + "'");
            return string.Join(",", items);
        }

        /// <summary>
        /// A null TestCode throws at ToString before any command is built, and the catch turns that
        /// into false, as it does for any failure in the batch.
        /// </summary>
        public bool Insert(string OnlineUser, string Id, string LabCode, string SerumId, string Inscode, string TestCode, string FormList, string StartDate, string QcForm, string SabtDate, string OnlineUserName)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + TestCode.ToString();
                command = new System.Data.SqlClient.SqlCommand[4];
                command[0] = new System.Data.SqlClient.SqlCommand("INSERT INTO SerumFixData (SerumFixData_Id ,SerumFixData_LabCode ,SerumFixData_SerumId ,SerumFixData_inscode ,SerumFixData_TestCode ,SerumFixData_FormList,SerumFixData_StartDate,SerumFixData_QcForm) VALUES ('" + SqlText(Id) + "',N'" + SqlText(LabCode) + "',N'" + SqlText(SerumId) + "',N'" + SqlText(Inscode) + "',N'" + SqlText(TestCode) + "',N'" + SqlText(FormList) + "',N'" + SqlText(StartDate) + "',N'" + SqlText(QcForm) + "')");
                // The log id comes from LogGetNextCode, which reads the whole log table while the
                // batch is being built. If that throws, nothing has been sent and Insert returns
                // false.
                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO SerumFixDataLog (SerumFixDataLog_Id ,SerumFixDataLog_LabCode ,SerumFixDataLog_FixId ,SerumFixDataLog_User ,SerumFixDataLog_Test ,SerumFixDataLog_Date,SerumFixDataLog_LogText) VALUES ('" + LogGetNextCode() + "',N'" + SqlText(LabCode) + "',N'" + SqlText(Id) + "',N'" + SqlText(OnlineUserName) + "',N'" + SqlText(TestCode) + "',N'" + SqlText(SabtDate) + "',N'ثبت داده جدید')");
                // Date and time are written as text in the current culture's short date and short
                // time formats.
                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                // The key is escaped twice because the WHERE fragment is itself stored inside a
                // string literal. With Id a'b, the first pass gives a''b and the second gives
                // a''''b; the outer literal turns that back into a''b, so the stored fragment is
                // valid when used later. The '' around each value likewise stores a single quote.
                // This row is written with 'u'.
                command[3] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'SerumFixData',' Where (SerumFixData_Id=''" + SqlText(SqlText(Id)) + "'' and SerumFixData_LabCode=''" + SqlText(SqlText(LabCode)) + "'')','u')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Id2 is the key the row has now and Id is the key it gets, so a row's id can be changed
        /// while LabCode selects the same lab.
        /// </summary>
        public bool Update(string OnlineUser, string Id, string LabCode, string SerumId, string Inscode, string TestCode, string FormList, string StartDate, string QcForm, string SabtDate, string Id2, string OnlineUserName)
        {
            try
            {
                eventname = "ویرایش  به کد:" + TestCode.ToString();
                command = new System.Data.SqlClient.SqlCommand[4];
                // Unlike Insert, the new values are written as plain '...' literals without the N
                // prefix.
                command[0] = new System.Data.SqlClient.SqlCommand("UPDATE SerumFixData SET SerumFixData_Id='" + SqlText(Id) + "',SerumFixData_LabCode='" + SqlText(LabCode) + "',SerumFixData_SerumId='" + SqlText(SerumId) + "',SerumFixData_inscode='" + SqlText(Inscode) + "',SerumFixData_TestCode='" + SqlText(TestCode) + "',SerumFixData_FormList='" + SqlText(FormList) + "',SerumFixData_StartDate='" + SqlText(StartDate) + "',SerumFixData_QcForm='" + SqlText(QcForm) + "' Where (SerumFixData_Id='" + SqlText(Id2) + "' And SerumFixData_LabCode='" + SqlText(LabCode) + "')");
                // The log entry records the new Id as its FixId.
                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO SerumFixDataLog (SerumFixDataLog_Id ,SerumFixDataLog_LabCode ,SerumFixDataLog_FixId ,SerumFixDataLog_User ,SerumFixDataLog_Test ,SerumFixDataLog_Date,SerumFixDataLog_LogText) VALUES ('" + LogGetNextCode() + "',N'" + SqlText(LabCode) + "',N'" + SqlText(Id) + "',N'" + SqlText(OnlineUserName) + "',N'" + SqlText(TestCode) + "',N'" + SqlText(SabtDate) + "',N'ویرایش اطلاعات')");
                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                // The EventLog key uses Id2, the key before the update, whereas the log entry
                // above uses the new Id.
                command[3] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'SerumFixData',' Where (SerumFixData_Id=''" + SqlText(SqlText(Id2)) + "'' and SerumFixData_LabCode=''" + SqlText(SqlText(LabCode)) + "'')','u')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// The event text is built from Id, and TestCode is used only in the log entry. The
        /// EventLog row is written with 'd'.
        /// </summary>
        public bool Delete(string OnlineUser, string Id, string LabCode,string TestCode, string SabtDate, string OnlineUserName)
        {
            try
            {
                eventname = "حذف  به کد:" + Id.ToString();
                command = new System.Data.SqlClient.SqlCommand[4];
                command[0] = new System.Data.SqlClient.SqlCommand("DELETE  FROM SerumFixData Where (SerumFixData_Id='" + SqlText(Id) + "' And SerumFixData_LabCode='" + SqlText(LabCode) + "')");
                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO  SerumFixDataLog (SerumFixDataLog_Id ,SerumFixDataLog_LabCode ,SerumFixDataLog_FixId ,SerumFixDataLog_User ,SerumFixDataLog_Test ,SerumFixDataLog_Date,SerumFixDataLog_LogText) VALUES ('" + LogGetNextCode() + "',N'" + SqlText(LabCode) + "',N'" + SqlText(Id) + "',N'" + SqlText(OnlineUserName) + "',N'" + SqlText(TestCode) + "',N'" + SqlText(SabtDate) + "',N'حذف اطلاعات')");
                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                command[3] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'SerumFixData',' Where (SerumFixData_Id=''" + SqlText(SqlText(Id)) + "'' and SerumFixData_LabCode=''" + SqlText(SqlText(LabCode)) + "'')','d')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns every SerumFixData row, without filtering by OnlineUser, or null when the query
        /// throws.
        /// </summary>
        public DataSet GetAllList(string OnlineUser)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM SerumFixData");
            }
            catch
            {
                return null;
            }
        }
        public DataSet LogGetAllList(string OnlineUser)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM SerumFixDataLog");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Parameterless form used by LogGetNextCode to scan every log id.
        /// </summary>
        private DataSet LogGetAllList()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM SerumFixDataLog");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Parameterless form used by GetNextCode to scan every id.
        /// </summary>
        private DataSet GetAllList()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM SerumFixData");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Finds rows by id and lab code. IsSerumFixData(Id, LabCode) relies on this query for its
        /// row count.
        /// </summary>
        public DataSet GetKhastList(string Id, string LabCode)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM SerumFixData Where (SerumFixData_Id='" + SqlText(Id) + "' And SerumFixData_LabCode='" + SqlText(LabCode) + "')");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns every log entry written for one fix id within one lab.
        /// </summary>
        public DataSet LogGetKhastList(string FixId, string LabCode)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM SerumFixDataLog Where (SerumFixDataLog_FixId='" + SqlText(FixId) + "' And SerumFixDataLog_LabCode='" + SqlText(LabCode) + "')");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Finds rows matching all five fields. IsSerumFixData uses the count of this result.
        /// </summary>
        public DataSet GetKhastList(string SerumId, string Inscode, string TestCode, string QcForm, string LabCode)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM SerumFixData Where (SerumFixData_SerumId='" + SqlText(SerumId) + "' and SerumFixData_inscode='" + SqlText(Inscode) + "' and SerumFixData_TestCode='" + SqlText(TestCode) + "' and SerumFixData_QcForm='" + SqlText(QcForm) + "' And SerumFixData_LabCode='" + SqlText(LabCode) + "')");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Reads FormList from the first matching row. When no row matches, Rows[0] throws and the
        /// catch returns "", so an empty string means either no match or a failed query.
        /// </summary>
        public string GetFormList(string SerumId, string Inscode, string TestCode, string QcForm, string LabCode)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT SerumFixData_FormList FROM SerumFixData Where (SerumFixData_SerumId='" + SqlText(SerumId) + "' and SerumFixData_inscode='" + SqlText(Inscode) + "' and SerumFixData_TestCode='" + SqlText(TestCode) + "' and SerumFixData_QcForm='" + SqlText(QcForm) + "' And SerumFixData_LabCode='" + SqlText(LabCode) + "')").Tables[0].Rows[0]["SerumFixData_FormList"].ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// LabCode narrows only the form-list lookup; the VQBioTest query filters by the listed
        /// ids, instrument, test, serum and form. Returns null when no form list is found.
        /// </summary>
        public DataSet GetFixDataList(string SerumId, string Inscode, string TestCode, string QcForm, string LabCode)
        {
            try
            {
                string formlist= GetFormList(SerumId, Inscode, TestCode, QcForm, LabCode);
                if (formlist != "")
                {
                    return DLSQLC.DLSQLC.sqlselect("select * from VQBioTest where QCBio_Id in(" + SqlInList(formlist) + ") and QCBio_InsSerial=N'" + SqlText(Inscode) + "' and QCBio_Test=N'" + SqlText(TestCode) + "' and QCBio_Serum=N'" + SqlText(SerumId) + "' and QCBio_Form=N'" + SqlText(QcForm) + "'");
                }
                return null;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Builds one condition per serum that has a form list and joins them with OR. For example,
        /// with "S1, S2", where S1 has list "5,6" and S2 has none, the filter is (QCBio_Id
        /// in(N'5',N'6') and QCBio_Serum=N'S1'). Unlike GetFixDataList, this query also filters the
        /// view by Laboratory_Code.
        /// </summary>
        public DataSet GetFullFixDataList(string SerumIdsCsv, string Inscode, string TestCode, string QcForm, string LabCode)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(SerumIdsCsv))
                    return null;

                // آرایه سرم‌ها
                var serumArr = SerumIdsCsv.Split(',');

                // لیست شرط‌های سرم
                var serumConditions = new System.Collections.Generic.List<string>();

                foreach (var sId in serumArr)
                {
                    // Each id is trimmed before the lookup, so spaces after commas do not break
                    // the match.
                    string formlist = GetFormList(sId.Trim(), Inscode, TestCode, QcForm, LabCode);
                    if (!string.IsNullOrEmpty(formlist))
                    {
                        serumConditions.Add($"(QCBio_Id in({SqlInList(formlist)}) and QCBio_Serum=N'{SqlText(sId.Trim())}')");
                    }
                }

                // Returns null when none of the serums has a form list, so the view is never
                // queried with an empty filter.
                if (serumConditions.Count == 0)
                    return null;

                // ترکیب با OR
                string serumFilter = string.Join(" or ", serumConditions);

                // کوئری نهایی
                string sql = $@"
            select * from VQBioTest
            where ({serumFilter})
              and QCBio_InsSerial=N'{SqlText(Inscode)}'
              and QCBio_Test=N'{SqlText(TestCode)}'
              and QCBio_Form=N'{SqlText(QcForm)}'
              and Laboratory_Code=N'{SqlText(LabCode)}'
        ";

                return DLSQLC.DLSQLC.sqlselect(sql);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns one more than the largest first-column value, or "0" for an empty table. For
        /// example, rows 3, 7, 5 give 4, then 8, then 8 is kept, so the result is 8. There is no
        /// try block: a null DataSet or a non-numeric id throws to the caller.
        /// </summary>
        public string GetNextCode()
        {
            DataSet ds = GetAllList();
            Int64 MaxId = 0;
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                // Comparing with >= against a value already one past the maximum still catches any
                // row equal to it. Negative ids never pass, because MaxId starts at 0.
                if (Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) >= MaxId)
                {
                    MaxId = Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) + 1;
                }
            }
            return MaxId.ToString();
        }
        /// <summary>
        /// Works like GetNextCode over SerumFixDataLog. Because it runs while a write method builds
        /// its batch, any exception here makes that method return false.
        /// </summary>
        public string LogGetNextCode()
        {
            DataSet ds = LogGetAllList();
            Int64 MaxId = 0;
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) >= MaxId)
                {
                    MaxId = Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) + 1;
                }
            }
            return MaxId.ToString();
        }
        /// <summary>
        /// True only when exactly one row matches. Zero rows, several rows, or a null result (which
        /// throws and is caught) all give false.
        /// </summary>
        public bool IsSerumFixData(string SerumId, string Inscode, string TestCode, string QcForm, string LabCode)
        {
            try
            {
                if (GetKhastList(SerumId, Inscode, TestCode,  QcForm, LabCode).Tables[0].Rows.Count == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Same exactly-one rule, applied to the lookup by id and lab code.
        /// </summary>
        public bool IsSerumFixData(string Id, string LabCode)
        {
            try
            {
                if (GetKhastList(Id, LabCode).Tables[0].Rows.Count == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
