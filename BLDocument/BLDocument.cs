/*
 * Manages rows of the LDocument table and their DocContent entries through the static
 * DLSQLC.DLSQLC helper, which takes either one SELECT string or an array of SqlCommand objects.
 * Each write method refills the shared command field in a fixed order. The data change comes
 * first, then an Event row with a label and the user, then an EventLog row with the table name, a
 * stored WHERE fragment and a one-letter operation code. The whole array goes to a single
 * ExecuteSql call. Read methods return the DataSet from sqlselect, and the private query helpers
 * feed GetNextCode, GetContentNextCode and IsDocument. The public methods turn exceptions into
 * false or null, except the two next-code methods, which have no try block.
 */
using DLSQLC;
using System;
using System.Data;
using System.Data.SqlClient;

namespace BLDocument
{
    public class BLDocument
    {
        /// <summary>
        /// Rebuilt at the start of each write from a fixed label plus the key, then copied into the
        /// Event insert. Because it is an instance field, concurrent calls on one object would
        /// overwrite each other's value.
        /// </summary>
        string eventname = "";
        /// <summary>
        /// Replaced by a new array in every write method, sized to hold exactly the commands that
        /// method builds before it calls ExecuteSql.
        /// </summary>
        SqlCommand[] command;

        /// <summary>
        /// Doubles each single quote so a value can sit inside an N'...' literal, e.g. O'Neil
        /// becomes O''Neil. Null stays null, which string concatenation then turns into an empty
        /// string.
        /// </summary>
        static string Escape(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Adds one LDocument row with every value as a Unicode string literal, then the Event row
        /// and an EventLog row keyed by the new Document_ID with code 'i'. A null ID throws at
        /// ID.ToString() and ends as false before anything runs, since all three commands are built
        /// before ExecuteSql is called.
        /// </summary>
        public bool insert(string OnlineUser, string ID, string Content, string CreateDate, string RepaetDate, string Mtozie, string Group, string SourceCode,string Type)
        {
            try
            {
                eventname = "ثبت سندی به کد " + ID.ToString();
                command = new SqlCommand[3];

                command[0] = new SqlCommand("INSERT INTO LDocument (Document_ID, Document_Content, Document_CreateDate, Document_RepaetDate, Document_Mtozie,Document_Group,Document_SourceCode, Document_Type) VALUES        (N'" + Escape(ID) + "', N'" + Escape(Content) + "', N'" + Escape(CreateDate) + "', N'" + Escape(RepaetDate) + "', N'" + Escape(Mtozie) + "', N'" + Escape(Group) + "', N'" + Escape(SourceCode) + "', N'" + Escape(Type) + "')");
                // Date and time come from the local clock as text in the current culture's short
                // formats, so the stored format follows the machine's regional settings.
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Escape(eventname) + "', N'" + Escape(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                // The key is escaped twice because it sits in a quoted WHERE fragment that is
                // itself stored as a string literal. ID a'b appears as a'''' b without the space
                // in the SQL text, and what gets stored is WHERE (Document_ID = N'a''b'), which is
                // again valid SQL.
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'LDocument','WHERE        (Document_ID = N''" + Escape(Escape(ID)) + "'')','i')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// ID2 is the current key used in the WHERE, and ID is the value written back, so one call
        /// can also rename a document. The EventLog row records the old key ID2 with code 'u'.
        /// </summary>
        public bool Update(string OnlineUser, string ID, string Content, string CreateDate, string RepaetDate, string Mtozie, string Group, string SourceCode,string Type, string ID2)
        {
            try
            {
                eventname = "ویرایش سندی به کد " + ID.ToString();
                command = new SqlCommand[3];

                command[0] = new SqlCommand("UPDATE       LDocument SET               Document_ID = N'" + Escape(ID) + "',  Document_Content = N'" + Escape(Content) + "', Document_CreateDate = N'" + Escape(CreateDate) + "', Document_RepaetDate = N'" + Escape(RepaetDate) + "', Document_Mtozie = N'" + Escape(Mtozie) + "', Document_Group = N'" + Escape(Group) + "', Document_SourceCode = N'" + Escape(SourceCode) + "', Document_Type = N'" + Escape(Type) + "' WHERE        (Document_ID = N'" + Escape(ID2) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Escape(eventname) + "', N'" + Escape(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'LDocument','WHERE        (Document_ID = N''" + Escape(Escape(ID2)) + "'')','u')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Keeps the row and only writes a fixed deletion note followed by the user's name into
        /// DeleteDescribtion. It is logged with code 'u' because the table change is an UPDATE.
        /// </summary>
        public bool DeleteLogical(string OnlineUser, string ID)
        {
            try
            {
                eventname = "حذف سندی به کد " + ID.ToString();
                command = new SqlCommand[3];

                command[0] = new SqlCommand("UPDATE LDocument SET DeleteDescribtion = N'حذف شده توسط " + Escape(OnlineUser) + "'  WHERE        (Document_ID = N'" + Escape(ID) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Escape(eventname) + "', N'" + Escape(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'LDocument','WHERE        (Document_ID = N''" + Escape(Escape(ID)) + "'')','u')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Removes the LDocument row outright. Its DocContent rows are not touched here;
        /// ContentDelete removes those by the same ID.
        /// </summary>
        public bool Delete(string OnlineUser, string ID)
        {
            try
            {
                eventname = "حذف سندی به کد " + ID.ToString();
                command = new SqlCommand[3];

                command[0] = new SqlCommand("DELETE FROM LDocument WHERE        (Document_ID = N'" + Escape(ID) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Escape(eventname) + "', N'" + Escape(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'LDocument','WHERE        (Document_ID = N''" + Escape(Escape(ID)) + "'')','d')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns every LDocument row, including rows marked through DeleteLogical, since no
        /// condition on DeleteDescribtion is applied.
        /// </summary>
        public DataSet GetAllList(string OnlineUser)
        {
            try
            {
                eventname = "گزارش گیری کل ازسند ها:";
                return DLSQLC.DLSQLC.sqlselect("SELECT    * FROM            LDocument  ");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Fetches only the row with the highest Document_ID in the column's own sort order, for
        /// GetNextCode.
        /// </summary>
        DataSet GetAllListNext()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT    top(1)* FROM            LDocument  order by Document_ID desc");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Option 1 returns the LDocument rows whose Document_ID equals value. Option 2 only sets
        /// eventname and returns null, and any other option also returns null. A null value throws
        /// at ToString for options 1 and 2, which is reported as null.
        /// </summary>
        public DataSet GetKhastList(string value, int option,string OnlineUser)
        {
            try
            {
                if (option == 1)
                {
                    eventname = "گزارش از سندی به کد:" + value.ToString();
                    return DLSQLC.DLSQLC.sqlselect("SELECT    * FROM            LDocument WHERE        (Document_ID = N'" + Escape(value) + "')  ");

                }
                else if (option == 2)
                {
                    eventname = "گزارش از سرویس های دستگاهی به کد:" + value.ToString();
                    return null;
                }
                else
                {
                    return null;
                }
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Exact match on both SourceCode and Group. A null Group throws at Group.ToString() and
        /// comes back as null.
        /// </summary>
        public DataSet GetKhastListBySourceCode(string SourceCode, string Group,string OnlineUser)
        {
            try
            {
                eventname = "گزارش از سندی به کد:" + Group.ToString();
                return DLSQLC.DLSQLC.sqlselect("SELECT    * FROM            LDocument WHERE        (Document_SourceCode = N'" + Escape(SourceCode) + "' and Document_Group=N'"+Escape(Group)+"'  )");

            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Query helper without event text, used by IsDocument with option 1. Option 1 reads
        /// LDocument by Document_ID, option 2 reads selected Repair columns for rows whose
        /// Repair_ICode equals value, and any other option returns null.
        /// </summary>
        DataSet GetKhastList(string value, int option)
        {
            try
            {
                if (option == 1)
                {
                    return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM            LDocument WHERE        (Document_ID = N'" + Escape(value) + "')  ");

                }
                else if (option == 2)
                {
                    return DLSQLC.DLSQLC.sqlselect("SELECT        Repair_Code,Repair_ICode, Repair_CallDate, Repair_RejectDate, Repair_SafeName, Repair_ServiceDate, Repair_ServiceMan, Repair_Describtion, Repair_ReturnDate, Repair_Ok FROM            Repair WHERE        (Repair_ICode = N'" + Escape(value) + "')  ");

                }
                else
                {
                    return null;
                }
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// DocID, Content and Mtozie are prefix matches, while type may appear anywhere in
        /// Document_Type. An empty argument becomes LIKE N'%', which accepts every non-null value.
        /// Escape leaves % and _ alone, so those characters in the input keep their LIKE meaning.
        /// </summary>
        public DataSet GetLikeKhastList(string DocID, string Content, string Mtozie,string type)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM            LDocument WHERE        (Document_ID like N'" + Escape(DocID) + "%' and Document_Content like N'" + Escape(Content) + "%' and Document_Mtozie like N'" + Escape(Mtozie) + "%' and Document_Type like N'%" + Escape(type)+"%')");

            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Takes the single highest-Document_ID row, parses its column 0 as a 64-bit integer and
        /// returns that plus one, e.g. 41 gives "42". An empty table leaves max at 0 and returns
        /// "0". Without a try block, a non-numeric value (FormatException) or a null DataSet
        /// reaches the caller as an exception.
        /// </summary>
        public string GetNextCode()
        {
            DataSet dt = GetAllListNext();
            Int64 max = 0;
            for (int i = 0; i < dt.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt64(dt.Tables[0].Rows[i][0].ToString()) >= max)
                {
                    max = Convert.ToInt64(dt.Tables[0].Rows[i][0].ToString()) + 1;
                }
            }
            return max.ToString();
        }
        /// <summary>
        /// True only when exactly one row has this Document_ID. Zero or duplicate rows give false,
        /// and a null DataSet from a failed query is caught and also gives false.
        /// </summary>
        public bool IsDocument(string ID)
        {
            try
            {

                if (GetKhastList(ID, 1).Tables[0].Rows.Count == 1)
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

        #region Content

        /// <summary>
        /// Replaces a document's whole content list in one batch: delete all its DocContent rows,
        /// log that delete, then for each item add an insert plus its Event and EventLog rows.
        /// title, body and id are read at indexes 0 to count-1, with id[i] stored as
        /// DContent_Position. Arrays that are too short throw while the batch is being built, so
        /// the method returns false before anything runs.
        /// </summary>
        public bool Contentinsert(string OnlineUser, string DocID, string[] title, string[] body, int count, string[] id)
        {
            try
            {
                eventname = "ثبت محتوات سندی به کد " + DocID.ToString();
                int counttemp = count;
                // Sizes the array at 3 per item plus the two leading commands. For count 2: 2*3=6,
                // then 7, then an array of 8, filled at indexes 0 to 7.
                count *= 3;
                count++;
                command = new SqlCommand[count + 1];

                command[0] = new SqlCommand("DELETE FROM DocContent WHERE        (DContent_DocId = N'" + Escape(DocID) + "')");
                command[1] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'DocContent','','d')");

                // Next free slot, starting after the delete and its log; it advances by exactly
                // three per item.
                int commane = 2;
                // With count 0 the loop does not run, leaving only the delete and its log, which
                // clears the document's content.
                for (int i = 0; 0 < count && i < counttemp; i++)
                {

                    command[commane++] = new SqlCommand("INSERT INTO DocContent  (DContent_DocId, DContent_Title, DContent_Body, DContent_Position) VALUES        (N'" + Escape(DocID) + "', N'" + Escape(title[i]) + "', N'" + Escape(body[i]) + "', '" + Escape(id[i]) + "')");
                    command[commane++] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Escape(eventname) + "', N'" + Escape(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                    command[commane++] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'DocContent','','i')");
                }
                return DLSQLC.DLSQLC.ExecuteSql(command);

            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rewrites existing DocContent rows by DContent_Id (ID[k]) instead of deleting and
        /// reinserting them. DContent_Position is renumbered to the item's index in array order,
        /// and DContent_DocId is overwritten with DocID as well. With count 0 an empty array goes
        /// to ExecuteSql.
        /// </summary>
        public bool ContentUpdate(string OnlineUser, string[] ID, string DocID, string[] title, string[] body, int count)
        {
            try
            {
                eventname = "ویرایش سندی به کد " + ID.ToString();
                count *= 3;
                command = new SqlCommand[count];

                int i = 0;

                while (i < count)
                {
                    // Three commands per item, so i/3 maps each slot to its item. For count 2 the
                    // slots run 0 to 5, where slots 0 to 2 use k=0 and slots 3 to 5 use k=1.
                    int k = i / 3;
                    command[i++] = new SqlCommand("UPDATE       DocContent SET                DContent_DocId = N'" + Escape(DocID) + "', DContent_Title = N'" + Escape(title[k]) + "', DContent_Body = N'" + Escape(body[k]) + "', DContent_Position = " + k.ToString() + " WHERE        (DContent_Id = N'" + Escape(ID[k]) + "')");
                    command[i++] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Escape(eventname) + "', N'" + Escape(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                    command[i++] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'DocContent','','u')");
                }


                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Same LIKE filter as GetLikeKhastList but read from DOCR, whose rows also carry DContent_
        /// columns, as ContentGetAllList's ordering by DContent_Position shows.
        /// </summary>
        public DataSet DocContentGetLikeKhastList(string DocID, string Content, string Mtozie, string type)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM            DOCR WHERE        (Document_ID like N'" + Escape(DocID) + "%' and Document_Content like N'" + Escape(Content) + "%' and Document_Mtozie like N'" + Escape(Mtozie) + "%' and Document_Type like N'%" + Escape(type) + "%')");

            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Deletes every DocContent row whose DContent_DocId equals ID and leaves the LDocument row
        /// in place. The EventLog row has an empty key and code 'd'.
        /// </summary>
        public bool ContentDelete(string OnlineUser, string ID)
        {
            try
            {
                eventname = "حذف محتویات سندی به کد " + ID.ToString();
                command = new SqlCommand[3];

                command[0] = new SqlCommand("DELETE FROM DocContent WHERE        (DContent_DocId = N'" + Escape(ID) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Escape(eventname) + "', N'" + Escape(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'DocContent','','d')");


                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Option 1 returns one document's rows from DOCR in DContent_Position order, option 2
        /// returns all DOCR rows, and option 3 returns the LDocument rows whose Document_Type
        /// equals one fixed literal. Any other option returns null.
        /// </summary>
        public DataSet ContentGetAllList(string OnlineUser,string DocId,int option)
        {
            try
            {
                if(option==1)
                {
                    eventname = "گزارش گیری کل ازسند ها:";
                    return DLSQLC.DLSQLC.sqlselect("SELECT   * FROM  DOCR  WHERE        (Document_ID = N'"+Escape(DocId)+"')         ORDER BY DContent_Position");

                }else if (option==2)
                {
                    eventname = "گزارش گیری کل ازسند ها:";
                    return DLSQLC.DLSQLC.sqlselect("SELECT    * FROM  DOCR ");

                }
                else if (option==3)
                {
                    eventname = "گزارش گیری کل ازسند ها:";
                    return DLSQLC.DLSQLC.sqlselect("SELECT * FROM  LDocument where Document_Type=N'متن'");


                }
                else
                {
                    return null;
                }
                
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Reads DocContent with DContent_DocId as column 0, which GetContentNextCode parses.
        /// </summary>
        DataSet ContentGetAllList()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT    DContent_DocId, DContent_Title, DContent_Body, DContent_Position FROM            DocContent");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Scans every content row and keeps one more than the largest DocId seen. Rows 3, 7, 5
        /// give max 4, then 8, and 5 is not &gt;= 8, so the result is "8". An empty table gives
        /// "0", and non-numeric ids throw to the caller.
        /// </summary>
        public string GetContentNextCode()
        {
            DataSet dt = ContentGetAllList();
            Int64 max = 0;
            for (int i = 0; i < dt.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt64(dt.Tables[0].Rows[i][0].ToString()) >= max)
                {
                    max = Convert.ToInt64(dt.Tables[0].Rows[i][0].ToString()) + 1;
                }
            }
            return max.ToString();
        }

        #endregion

    }
}
