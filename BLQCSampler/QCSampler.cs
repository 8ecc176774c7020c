/*
 * Writes and reads QCSampler rows and keeps their QCSamplerValue rows in step. Each write builds
 * three statements in the shared command field and passes them to DLSQLC.ExecuteSql in one call:
 * the change itself, an Event row with eventname, the user and the current date and time, and an
 * EventLog row holding the row's key as WHERE text. Insert and Update run between
 * DLSQLC.BeginTransaction and EndTransaction. After their own statements, they delete the
 * sampler's value rows and insert new ones, parsed from pipe-separated strings, through
 * QCSamplerValue, which logs each of those calls too. Apart from GetNextCode and the constructor,
 * each method catches any exception and returns false, null or an empty string.
 */
using DLSQLC;
using System;
using System.Data;
using System.Data.SqlClient;

namespace BLQCSampler
{
    public class QCSampler
    {

        /// <summary>
        /// Rebuilt at the start of each write, so it holds only the last call's statements.
        /// </summary>
        private SqlCommand[] command;
        string eventname = "";
        public QCSampler()
        {
            eventname = "";
        }
        /// <summary>
        /// value holds one entry per value row as "valueId|Value1|Value2". For example,
        /// "4|12.5|13.1" becomes samplerValue.Insert(OnlineUser, "4", Id, LabCode, "12.5", "13.1"),
        /// with this sampler's Id passed as QCBId. "5|9.0|" is skipped for its empty third part,
        /// and an entry with fewer than three parts throws, which ends as false.
        /// </summary>
        public bool Insert(string OnlineUser, string Id, string LabCode, string Date,string InsCode,string QCForm,string Scale,string CV,string Bias,string CVStatus,string BiasStatus,string[] value)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + Id.ToString();
                command = new SqlCommand[3];
                QCSamplerValue samplerValue = new QCSamplerValue();

                // If BeginTransaction reports false, nothing below runs and the result is
                // EndTransaction's alone.
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    // Literals with the N prefix are Unicode, so non-Latin text keeps its
                    // characters; the others are sent as non-Unicode literals.
                    command[0] = new SqlCommand("INSERT INTO QCSampler (QCSampler_Id,QCSampler_LabCode,QCSampler_Date,QCSampler_InsCode,QCSampler_Form,QCSampler_Scale,QCSampler_CV,QCSampler_Bias,QCSampler_CVStatus,QCSampler_BiasStatus) VALUES " +
                   "('" + SqlText.Escape(Id) + "','" + SqlText.Escape(LabCode) + "',N'" + SqlText.Escape(Date) + "',N'" + SqlText.Escape(InsCode) + "',N'" + SqlText.Escape(QCForm) + "',N'" + SqlText.Escape(Scale) + "','" + SqlText.Escape(CV) + "','" + SqlText.Escape(Bias) + "',N'" + SqlText.Escape(CVStatus) + "',N'" + SqlText.Escape(BiasStatus) + "')");

                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES " +
              "        (N'" + SqlText.Escape(eventname) + "', N'" + SqlText.Escape(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                    // The key sits inside stored WHERE text that is itself a literal, hence the
                    // double escape. An Id of O'B becomes O''''B here and is stored as O''B, and
                    // that stored text again reads as the literal for O'B. 'i' marks an insert.
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES " +
                    "        (0,0,'QCSampler','Where (QCSampler_Id=''" + SqlText.EscapeTwice(Id) + "'' and QCSampler_LabCode=''" + SqlText.EscapeTwice(LabCode) + "'')','i')");
                    // On failure it returns before any value row is touched.
                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        return false;
                    }
                    // Clears value rows already filed under this LabCode and Id, so the new set
                    // replaces them rather than adding to them.
                    if (!samplerValue.Delete(OnlineUser,LabCode,Id))
                    {
                        return false;
                    }
                    for (int j = 0; j < value.Length; j++)
                    {
                        string[] row = value[j].Split('|');
                        if (row[2] != "")
                        {
                            if (!samplerValue.Insert(OnlineUser, row[0], Id, LabCode, row[1], row[2]))
                            {
                                return false;
                            }
                        }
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
        /// Finds the row by the old Id2 and LabCode2 and may give it a new Id and LabCode. Value
        /// rows are deleted under the old key and reinserted under the new one, so they follow the
        /// key change; entries in value are read as in Insert.
        /// </summary>
        public bool Update(string OnlineUser, string Id, string LabCode, string Date, string InsCode, string QCForm, string Scale, string CV, string Bias, string CVStatus, string BiasStatus, string[] value, string Id2, string LabCode2)
        {
            try
            {
                eventname = "ویرایش  به کد:" + Id.ToString();
                command = new SqlCommand[3];
                QCSamplerValue samplerValue = new QCSamplerValue();

                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    command[0] = new SqlCommand("UPDATE QCSampler SET QCSampler_Id='" + SqlText.Escape(Id) + "',QCSampler_LabCode='" + SqlText.Escape(LabCode) + "',QCSampler_Date=N'" + SqlText.Escape(Date) + "',QCSampler_InsCode=N'" + SqlText.Escape(InsCode) + "',QCSampler_Form=N'" + SqlText.Escape(QCForm) + "',QCSampler_Scale=N'" + SqlText.Escape(Scale) + "',QCSampler_CV='" + SqlText.Escape(CV) + "',QCSampler_Bias='" + SqlText.Escape(Bias) + "',QCSampler_CVStatus=N'" + SqlText.Escape(CVStatus) + "',QCSampler_BiasStatus=N'" + SqlText.Escape(BiasStatus) + "' Where (QCSampler_Id='" + SqlText.Escape(Id2) + "' and QCSampler_LabCode='" + SqlText.Escape(LabCode2) + "')");

                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES " +
              "        (N'" + SqlText.Escape(eventname) + "', N'" + SqlText.Escape(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                    // The log keeps the old key, not the new one, with 'u' for an update.
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES " +
                    "        (0,0,'QCSampler','Where (QCSampler_Id=''" + SqlText.EscapeTwice(Id2) + "'' and QCSampler_LabCode=''" + SqlText.EscapeTwice(LabCode2) + "'')','u')");
                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        return false;
                    }
                    if (!samplerValue.Delete(OnlineUser, LabCode2, Id2))
                    {
                        return false;
                    }
                    for (int j = 0; j < value.Length; j++)
                    {
                        string[] row = value[j].Split('|');
                        if (row[2] != "")
                        {
                            if (!samplerValue.Insert(OnlineUser, row[0], Id, LabCode, row[1], row[2]))
                            {
                                return false;
                            }
                        }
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
        /// Runs without BeginTransaction and deletes only the QCSampler row; value rows under the
        /// same key are not touched here.
        /// </summary>
        public bool Delete(string OnlineUser, string Id2, string LabCode2)
        {
            try
            {
                eventname = "حذف  به کد:" + Id2.ToString();

                command = new SqlCommand[3];
                command[0] = new SqlCommand("DELETE  FROM QCSampler Where (QCSampler_Id='" + SqlText.Escape(Id2) + "' and QCSampler_LabCode='" + SqlText.Escape(LabCode2) + "')");

                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES " +
          "        (N'" + SqlText.Escape(eventname) + "', N'" + SqlText.Escape(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES " +
                "        (0,0,'QCSampler','Where (QCSampler_Id=''" + SqlText.EscapeTwice(Id2) + "'' and QCSampler_LabCode=''" + SqlText.EscapeTwice(LabCode2) + "'')','d')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns QCSampler_InsCode of the top row by QCSampler_Id, descending, for this lab and
        /// form. With no match, Rows[0] throws and the catch gives an empty string.
        /// </summary>
        public string GetOldIns(string LabCode,string Form)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT top(1)QCSampler_InsCode FROM QCSampler Where (QCSampler_LabCode='" + SqlText.Escape(LabCode) + "' and QCSampler_Form='" + SqlText.Escape(Form) + "') order by QCSampler_Id desc").Tables[0].Rows[0]["QCSampler_InsCode"].ToString();
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Returns every sampler of one form across all labs, or null if the query throws.
        /// </summary>
        public DataSet GetAllList(string OnlineUser,string QcForm)
        {
            try
            {
                eventname = "گزارش گیری کل از :";
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCSampler where QCSampler_Form=N'" + SqlText.Escape(QcForm) + "'");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Unfiltered read whose only caller is GetNextCode.
        /// </summary>
        private DataSet GetAllList()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCSampler");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Can return several rows if the Id and LabCode pair is stored more than once.
        /// </summary>
        public DataSet GetKhastList(string OnlineUser, string Id2, string LabCode2)
        {
            try
            {
                eventname = "گزارش کارمندی به کد:" + Id2.ToString();
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCSampler Where (QCSampler_Id='" + SqlText.Escape(Id2) + "' and QCSampler_LabCode='" + SqlText.Escape(LabCode2) + "')");
            }
            catch
            {
                return null;
            }
        }
        private DataSet GetKhastList(string Id2, string LabCode2)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCSampler Where (QCSampler_Id='" + SqlText.Escape(Id2) + "' and QCSampler_LabCode='" + SqlText.Escape(LabCode2) + "')");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns one more than the largest first-column value over all QCSampler rows of every
        /// lab, or "0" for none. For 3, 7, 5, i moves from 0 to 4, then 8, and 5 leaves it at 8,
        /// giving "8". With no catch, a null DataSet or a value Convert.ToInt64 cannot parse throws
        /// to the caller.
        /// </summary>
        public string GetNextCode()
        {
            DataSet ds = GetAllList();
            long i = 0;
            for (int j = 0; j < ds.Tables[0].Rows.Count; j++)
            {
                if (Convert.ToInt64(ds.Tables[0].Rows[j][0].ToString()) >= i)
                {
                    i = Convert.ToInt64(ds.Tables[0].Rows[j][0].ToString()) + 1;
                }
            }
            return i.ToString();
        }
        /// <summary>
        /// True only for exactly one matching row; none, duplicates, or a null DataSet (which
        /// throws into the catch) all give false.
        /// </summary>
        public bool IsQCSampler(string Id2, string LabCode2)
        {
            try
            {
                if (GetKhastList(Id2, LabCode2).Tables[0].Rows.Count == 1)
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
	    
    }
}
