/*
 * Keeps versioned document records in the doc table, keyed by Document_ID, Document_SubID and
 * Document_LabCode, and reads them back from doc and the VDOC view. Each write opens a DLSQLC
 * transaction, sends one command batch through ExecuteSql and returns the result of
 * EndTransaction. A batch is the change followed by Event and EventLog rows, except in
 * ChangeStatus. A failed batch returns false before EndTransaction is reached. Insert and Update
 * reset Document_SRCode to '0' and ChangeStatus sets it, and the upload and download lists filter
 * on that value. Escape doubles quotes in values put into SQL text, while IsLiteralList must
 * accept the one list inserted raw.
 */
using DLSQLC;
using System;
using System.Data;
using System.Data.SqlClient;

namespace BLDocument
{
    public class Doc
    {
        /// <summary>
        /// Shared by all calls on this instance; each write sets it just before building its Event
        /// insert.
        /// </summary>
        string eventname = "";
        SqlCommand[] command;
        public Doc()
        {
            eventname = "";
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted literal. Null stays null and
        /// concatenates as empty text.
        /// </summary>
        static string Escape(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Accepts only comma-separated SQL literals with optional whitespace around items. An item
        /// is either a quoted string, optionally prefixed N or n, where '' stands for one quote, or
        /// an optional sign followed by at least one digit or dot. N'a''b', 12, -3.5 passes, and so
        /// do dot-only forms like 1.2.3. Null, empty text, a trailing comma as in "1, ", an
        /// unterminated quote and "1;x" all return false.
        /// </summary>
        static bool IsLiteralList(string list)
        {
            if (list == null) return false;
            int i = 0, n = list.Length;
            while (true)
            {
                while (i < n && char.IsWhiteSpace(list[i])) i++;
                // The N prefix is consumed only when a quote follows it, so a bare N falls to the
                // number branch and fails there.
                if (i + 1 < n && (list[i] == 'N' || list[i] == 'n') && list[i + 1] == '\'') i++;
                if (i < n && list[i] == '\'')
                {
                    i++;
                    while (true)
                    {
                        if (i >= n) return false;
                        if (list[i] == '\'')
                        {
                            // A doubled quote is an escaped quote inside the string and does not
                            // end it.
                            if (i + 1 < n && list[i + 1] == '\'') { i += 2; continue; }
                            i++;
                            break;
                        }
                        i++;
                    }
                }
                else
                {
                    if (i < n && (list[i] == '-' || list[i] == '+')) i++;
                    int start = i;
                    while (i < n && ((list[i] >= '0' && list[i] <= '9') || list[i] == '.')) i++;
                    // Nothing consumed means the item is neither a string nor a number.
                    if (i == start) return false;
                }
                while (i < n && char.IsWhiteSpace(list[i])) i++;
                if (i == n) return true;
                if (list[i] != ',') return false;
                i++;
            }
        }

        //عملیات
        #region Operation

        public bool Insert(string OnlineUser,string ID, string SubID, string LabCode, string Group, string SubGroup, string SourceCode,string DesCribtion, string CreateDate, string RepaetDate, string Mtozie, string Permision, string UpdateActive,string FileType,string Updatedescribtion)
        {
            try
            {
                // When BeginTransaction returns false, the block is skipped and the method returns
                // whatever EndTransaction returns, without inserting anything.
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    
                    eventname = "اضافه شدن  به کد :" + ID.ToString();
                    command = new SqlCommand[3];
                    // FileType is stored in Document_Title, which docGetFile later returns.
                    // Document_SRCode starts at '0', so a new row appears in the upload and
                    // download lists. SubID, LabCode, UpdateActive and FileType are written
                    // without the N prefix.
                    command[0] = new SqlCommand("INSERT INTO doc (Document_ID,Document_SubID,Document_LabCode,Document_Group,Document_SubGroup,Document_SourceCode,Document_DesCribtion,Document_CreateDate,Document_RepaetDate,Document_Mtozie,Document_Permision,Document_UpdateActive,Document_Title,Document_SRCode,UpdateDescribtion) VALUES (N'" + Escape(ID) + "','" + Escape(SubID) + "','" + Escape(LabCode) + "',N'" + Escape(Group) + "',N'" + Escape(SubGroup) + "',N'" + Escape(SourceCode) + "',N'" + Escape(DesCribtion) + "',N'" + Escape(CreateDate) + "',N'" + Escape(RepaetDate) + "',N'" + Escape(Mtozie) + "',N'" + Escape(Permision) + "','" + Escape(UpdateActive) + "','" + Escape(FileType) + "','0',N'"+Escape(Updatedescribtion)+"')");
                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Escape(eventname) + "', N'" + Escape(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                    // The logged key is a WHERE clause over all three key columns, each value
                    // escaped twice because it sits in a literal inside a literal.
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'doc',' Where (Document_ID=N''" + Escape(Escape(ID)) + "'' and Document_SubID=N''" + Escape(Escape(SubID)) + "'' and Document_LabCode=''" + Escape(Escape(LabCode)) + "'')','i')");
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
        /// Finds the row by ID2, the unchanged SubID and LabCode2, then overwrites it with the new
        /// values, so this method never changes SubID. Document_SRCode goes back to '0'.
        /// </summary>
        public bool Update(string OnlineUser,string ID, string SubID, string LabCode, string Group, string SubGroup, string SourceCode, string DesCribtion, string CreateDate, string RepaetDate, string Mtozie, string Permision, string UpdateActive, string FileType, string Updatedescribtion, string ID2, string LabCode2)
        {
            try
            {
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    eventname = "ویرایش  به کد:" + ID.ToString();
                    command = new SqlCommand[3];
                    command[0] = new SqlCommand("UPDATE doc SET Document_ID=N'"+Escape(ID)+ "',Document_SubID=N'" + Escape(SubID) + "',Document_LabCode='" + Escape(LabCode) + "',Document_Group=N'" + Escape(Group) + "',Document_SubGroup=N'" + Escape(SubGroup) + "',Document_SourceCode=N'" + Escape(SourceCode) + "',Document_DesCribtion=N'" + Escape(DesCribtion) + "',Document_CreateDate=N'" + Escape(CreateDate) + "',Document_RepaetDate=N'" + Escape(RepaetDate) + "',Document_Mtozie=N'" + Escape(Mtozie) + "',Document_Permision=N'" + Escape(Permision) + "',Document_UpdateActive='" + Escape(UpdateActive) + "',Document_Title='" + Escape(FileType) + "',UpdateDescribtion=N'"+ Escape(Updatedescribtion) + "',Document_SRCode='0' Where (Document_ID=N'" + Escape(ID2) + "'and Document_SubID=N'" + Escape(SubID) + "' and Document_LabCode='" + Escape(LabCode2) + "')");
                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Escape(eventname) + "', N'" + Escape(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                    // The code is 'i' when the ID changes and 'u' when it stays the same; either
                    // way the row is logged under the new key.
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'doc',' Where (Document_ID=N''" + Escape(Escape(ID)) + "'' and Document_SubID=N''" + Escape(Escape(SubID)) + "'' and Document_LabCode=''" + Escape(Escape(LabCode)) + "'')','" + (ID != ID2 ? "i" : "u") + "')");
                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        return false;
                    }
                    // When the ID changes, a second batch deletes any row still keyed by (ID2,
                    // SubID, LabCode2) and logs 'd' under that old key. Example: ID 5 with ID2 4
                    // writes the row as 5 and logs 'i' for 5, then deletes rows keyed 4 and logs
                    // 'd' for 4.
                    if(ID!=ID2)
                    {
                        eventname = "حذف  به کد:" + ID2.ToString();
                        command = new SqlCommand[3];
                        command[0] = new SqlCommand("DELETE  FROM doc Where (Document_ID=N'" + Escape(ID2) + "' and Document_SubID=N'" + Escape(SubID) + "' and Document_LabCode='" + Escape(LabCode2) +"')");
                        command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Escape(eventname) + "', N'" + Escape(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                        command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'doc',' Where (Document_ID=N''" + Escape(Escape(ID2)) + "'' and Document_SubID=N''" + Escape(Escape(SubID)) + "'' and Document_LabCode=''" + Escape(Escape(LabCode2)) + "'')','d')");
                        if (!DLSQLC.DLSQLC.ExecuteSql(command))
                        {
                            return false;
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
        /// Only sets Document_SRCode for one row and writes no Event or EventLog rows. A value
        /// other than '0' takes the row out of getfileUploadNeed and the single-argument
        /// getfileDownlaodNeed.
        /// </summary>
        public bool ChangeStatus(string ID, string SubID, string LabCode, string SrCode)
        {
            try
            {
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    eventname = "ویرایش  به کد:" + ID.ToString();
                    command = new SqlCommand[1];
                    command[0] = new SqlCommand("UPDATE doc SET  Document_SRCode='" + Escape(SrCode) + "' Where (Document_ID=N'" + Escape(ID) + "' and Document_SubID=N'" + Escape(SubID) + "' and Document_LabCode='" + Escape(LabCode) + "')");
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
        /// Keeps the version row and writes a fixed note plus the user's name into
        /// DeleteDescribtion, logged with code 'u'.
        /// </summary>
        public bool DeleteLogical(string OnlineUser, string ID2, string SubID, string LabCode2)
        {
            try
            {
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    eventname = "حذف  به کد:" + ID2.ToString();
                    command = new SqlCommand[3];
                    command[0] = new SqlCommand("UPDATE doc SET DeleteDescribtion = N'حذف شده توسط " + Escape(OnlineUser) + "' Where (Document_ID=N'" + Escape(ID2) + "' and Document_SubID=N'" + Escape(SubID) + "' and Document_LabCode='" + Escape(LabCode2) + "')");
                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Escape(eventname) + "', N'" + Escape(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'doc',' Where (Document_ID=N''" + Escape(Escape(ID2)) + "'' and Document_SubID=N''" + Escape(Escape(SubID)) + "'' and Document_LabCode=''" + Escape(Escape(LabCode2)) + "'')','u')");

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
        /// Removes exactly one version, matched by all three key columns; other SubIDs of the same
        /// document remain.
        /// </summary>
        public bool Delete(string OnlineUser,string ID2,string SubID,string LabCode2)
        {
            try
            {
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    eventname = "حذف  به کد:" + ID2.ToString();
                    command = new SqlCommand[3];
                    command[0] = new SqlCommand("DELETE  FROM doc Where (Document_ID=N'" + Escape(ID2) + "' and Document_SubID=N'" + Escape(SubID) + "' and Document_LabCode='" + Escape(LabCode2) +"')");
                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Escape(eventname) + "', N'" + Escape(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'doc',' Where (Document_ID=N''" + Escape(Escape(ID2)) + "'' and Document_SubID=N''" + Escape(Escape(SubID)) + "'' and Document_LabCode=''" + Escape(Escape(LabCode2)) + "'')','d')");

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
        #endregion

        #region GetData
        /// <summary>
        /// Keeps only rows whose SubId equals the highest SubId for their Document_ID. A document
        /// with versions 1, 2, 3 returns just version 3, and rows sharing that maximum under
        /// different lab codes all come back.
        /// </summary>
        public DataSet GetAllList(string OnlineUser)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VDOC as D WHERE Document_SubId = (SELECT MAX(Document_SubId) FROM VDOC WHERE Document_ID = D.Document_ID)");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Exact match on Group and SourceCode in Vdoc, returning every version, not only the
        /// latest.
        /// </summary>
        public DataSet GetAllList(string OnlineUser, String Source,string Group)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM Vdoc Where (Document_Group=N'" + Escape(Group) + "' and Document_SourceCode='" + Escape(Source) + "'  )");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Prefix match on DocGroup_Name, limited to each document's latest version. An empty Group
        /// matches every non-null group name.
        /// </summary>
        public DataSet GetAllList(string OnlineUser, String Group)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VDOC as D WHERE (DocGroup_Name like N'" + Escape(Group) + "%'  ) And Document_SubId = (SELECT MAX(Document_SubId) FROM VDOC WHERE Document_ID = D.Document_ID)");
            }
            catch
            {
                return null;
            }
        }
        DataSet GetAllList()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM doc  ");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Highest-Document_ID row only, for GetNextCode.
        /// </summary>
        DataSet GetAllListNext()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT    top(1)* FROM  doc  order by Document_ID desc");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// All versions of one document for one lab code, any SubID.
        /// </summary>
        public DataSet GetAllVersionList(string ID2,string LabCode2)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM doc Where (Document_ID=N'" + Escape(ID2) + "' and Document_LabCode='" + Escape(LabCode2) + "'  )");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns only superseded versions. A document with SubIds 1, 2, 3 returns 1 and 2, while
        /// a document whose highest SubId is 1 returns nothing.
        /// </summary>
        public DataSet GetAllVersionList()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VDOC as D WHERE  (SELECT MAX(Document_SubId) FROM VDOC WHERE Document_ID = D.Document_ID)>1 and Document_SubId<>(SELECT MAX(Document_SubId) FROM VDOC WHERE Document_ID = D.Document_ID)");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads one exact version by the three-part key.
        /// </summary>
        public DataSet GetKhastList(string OnlineUser,string ID2,string SubID,string LabCode2)
        {
            try
            {
                
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM doc Where (Document_ID=N'" + Escape(ID2) + "' and Document_SubID=N'" + Escape(SubID) + "' and Document_LabCode='" + Escape(LabCode2) + "'  )");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns Document_Title, the value Insert stored from FileType. No matching row throws at
        /// Rows[0] and is reported as null.
        /// </summary>
        public string docGetFile(string ID,string SubID, string Labcode)
        {
            try
            {

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM doc Where (Document_ID=N'" + Escape(ID) + "' and Document_SubID=N'" + Escape(SubID) + "' and Document_LabCode='" + Escape(Labcode) + "'  )").Tables[0].Rows[0]["Document_Title"].ToString();
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// MAX over no matching rows still returns one row holding NULL, whose text is "".
        /// Exceptions also return "", so callers get "" in both cases.
        /// </summary>
        public string docGetSubCode(string ID, string Labcode)
        {
            try
            {

                return DLSQLC.DLSQLC.sqlselect("SELECT max(Document_SubID)as Document_SubID FROM doc Where (Document_ID=N'" + Escape(ID) + "' and Document_LabCode='" + Escape(Labcode) + "'  )").Tables[0].Rows[0]["Document_SubID"].ToString();
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Same three-part lookup without event parameters, used by the first Isdoc.
        /// </summary>
        DataSet GetKhastList(string ID2, string SubID, string LabCode2)
        {
            try
            {

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM doc Where (Document_ID=N'" + Escape(ID2) + "' and Document_SubID=N'" + Escape(SubID) + "' and Document_LabCode='" + Escape(LabCode2) + "'  )");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Matches lab code, group, subgroup and source together, for the second Isdoc.
        /// </summary>
        DataSet GetKhastListByGroup(string LabCode, string Group ,string SubGroup,string Source)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM doc Where (Document_LabCode=N'" + Escape(LabCode) + "' and Document_Group=N'" + Escape(Group) + "' and Document_SubGroup=N'" + Escape(SubGroup) + "' and Document_SourceCode='" + Escape(Source) + "'  )");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// unneed goes into the IN list unescaped, so it must first pass IsLiteralList, otherwise
        /// null comes back. Rows are selected only by Document_Id, across all lab codes.
        /// </summary>
        public DataSet getfileDownlaodNeed(string Labcode,string unneed)
        {
            try
            {
                if (!IsLiteralList(unneed))
                {
                    return null;
                }
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM doc Where (Document_Id not in(" + unneed + "))  ");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Rows still at SRCode '0' that belong to any other lab code.
        /// </summary>
        public DataSet getfileDownlaodNeed(string Labcode)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM doc Where (Document_SRCode=N'0' and Document_LabCode<>'"+Escape(Labcode)+"')");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Rows still at SRCode '0' that belong to this lab code, the counterpart of the download
        /// list.
        /// </summary>
        public DataSet getfileUploadNeed(string Labcode)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM doc Where (Document_SRCode=N'0' and Document_LabCode='"+Escape(Labcode)+"')");
            }
            catch
            {
                return null;
            }
        }
        #endregion
        /// <summary>
        /// One more than the numeric Document_ID of the top row, e.g. 41 gives "42". An empty table
        /// gives "0", and non-numeric values or a null DataSet throw to the caller.
        /// </summary>
        public string GetNextCode()
        {
            DataSet dt = GetAllListNext();
            Int64 max = 0;
            for(int i=0;i< dt.Tables[0].Rows.Count;i++)
            {
                if(Convert.ToInt64(dt.Tables[0].Rows[i][0].ToString())>=max )
                {
                    max = Convert.ToInt64(dt.Tables[0].Rows[i][0].ToString()) + 1;
                }
            }
            return max.ToString();
        }
        /// <summary>
        /// True only for exactly one row with this key. Zero rows, duplicates or a failed query
        /// give false.
        /// </summary>
        public bool Isdoc(string ID2, string SubID, string LabCode2)
        {
            try
            {

                if (GetKhastList(ID2, SubID, LabCode2).Tables[0].Rows.Count==1)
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
        /// True only when exactly one row matches all four fields. Zero rows, duplicates or a
        /// failed query give false.
        /// </summary>
        public bool Isdoc(string LabCode, string Group, string SubGroup, string Source)
        {
            try
            {

                if (GetKhastListByGroup( LabCode,  Group ,  SubGroup,  Source).Tables[0].Rows.Count==1)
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
