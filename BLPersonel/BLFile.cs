/*
 * Builds SQL text for a PersonelDoc table of document rows, each with an id, a personnel code, a
 * lab code, a name, a description and an image, and runs it through the DLSQLC data layer. Each
 * write method fills the shared command field with three commands: the change itself, an Event row
 * naming the action and user, and an EventLog row. It then hands the whole array to ExecuteSql and
 * returns that result. Read methods return a DataSet from sqlselect, and private lookups feed
 * GetNextCode and IsPersonelDoc. All public methods except GetNextCode turn any exception into
 * false or null.
 */
using System;
using DLSQLC;
using System.Data;
using System.Data.SqlClient;
namespace BLPersonel
{
    public class BLPersonelDoc
    {
        /// <summary>
        /// Label for the Event row; each method overwrites it before building commands, so its
        /// value belongs only to the current call.
        /// </summary>
        string eventname = "";
        /// <summary>
        /// Replaced with a new three-command array on each write call; ExecuteSql receives the
        /// whole array in index order.
        /// </summary>
        SqlCommand[] command;
        /// <summary>
        /// Doubles single quotes so a value can sit inside the N'...' literals built below; null
        /// stays null, which concatenates as an empty string. Example: O'Neil becomes O''Neil.
        /// </summary>
        static string Esc(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        //Constructor
        public BLPersonelDoc()
        {
            eventname = "";
        }
        //insert
        public bool Insert(string OnlineUser, string Id, string PCode, string LabCode, string Name, string Des, byte[] Image)
        {
            try
            {
                // Id.ToString() throws on a null Id, which the catch turns into false before any
                // command runs.
                eventname = "اضافه شدن  به کد :" + Id.ToString();
                command = new SqlCommand[3];
                // The image goes in as the @Image parameter rather than as text, since a byte
                // array cannot be spliced into the string.
                command[0] = new SqlCommand("INSERT INTO PersonelDoc (PersonelDoc_Id,PersonelDoc_PCode,PersonelDoc_LabCode,PersonelDoc_Name,PersonelDoc_Des,PersonelDoc_Image) VALUES (N'" + Esc(Id) + "',N'" + Esc(PCode) + "',N'" + Esc(LabCode) + "',N'" + Esc(Name) + "',N'" + Esc(Des) + "',@Image)");
                command[0].Parameters.AddWithValue("Image",Image);
                // Date and time are written with the current culture's short formats, so the
                // stored text depends on the machine's settings.
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                // 'i' is the command-index code written here; DeleteLogical writes 'u' instead.
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'','','i')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                // Any failure, whether in building commands or in ExecuteSql, is reported only as
                // false.
                return false;
            }
        }
        //update
        public bool Update(string OnlineUser, string PCode, string LabCode, string Name, string Des, byte[] Image, string LabCode2, string Name2, string Des2)
        {
            try
            {
                eventname = "ویرایش  به کد:" + PCode.ToString();
                command = new SqlCommand[3];
                // The row is found by PCode plus the old lab code, name and description (LabCode2,
                // Name2, Des2), and the new values are written. PCode is set to the same value it
                // is matched on, so it cannot change here.
                command[0] = new SqlCommand("UPDATE PersonelDoc SET PersonelDoc_PCode=N'" + Esc(PCode) + "',PersonelDoc_LabCode=N'" + Esc(LabCode) + "',PersonelDoc_Name=N'" + Esc(Name) + "',PersonelDoc_Des=N'" + Esc(Des) + "',PersonelDoc_Image=@Image Where (PersonelDoc_PCode=N'" + Esc(PCode) + "'And PersonelDoc_LabCode=N'" + Esc(LabCode2) + "' And PersonelDoc_Name=N'" + Esc(Name2) + "' And PersonelDoc_Des=N'" + Esc(Des2) + "')");
                command[0].Parameters.AddWithValue("Image", Image);
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'','','i')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        //DeleteLogical
        public bool DeleteLogical(string OnlineUser, string PCode, string DocName, string DocLabCode)
        {
            try
            {

                eventname = "حذف  به کد:" + PCode.ToString();
                command = new SqlCommand[3];
                // Marks the row instead of removing it: DeleteDescribtion gets a fixed label
                // followed by the user. DocName is matched against PersonelDoc_Des, not
                // PersonelDoc_Name.
                command[0] = new SqlCommand("UPDATE PersonelDoc SET DeleteDescribtion = N'" + "حذف شده توسط " + Esc(OnlineUser) + "' Where (PersonelDoc_PCode=N'" + Esc(PCode) + "'And PersonelDoc_LabCode=N'" + Esc(DocLabCode) + "'And PersonelDoc_Des=N'" + Esc(DocName) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'','','u')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        //delete
        public bool Delete(string OnlineUser, string PCode, string DocName, string DocLabCode)
        {
            try
            {
                eventname = "حذف  به کد:" + PCode.ToString();
                command = new SqlCommand[3];
                // Uses the same match as DeleteLogical, but the row is physically removed, and
                // every row sharing those three values goes with it.
                command[0] = new SqlCommand("DELETE  FROM PersonelDoc Where (PersonelDoc_PCode=N'" + Esc(PCode) + "'And PersonelDoc_LabCode=N'" + Esc(DocLabCode) + "'And PersonelDoc_Des=N'" + Esc(DocName) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'','','i')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }

        }

        //GetAllList
        public DataSet GetAllList(string OnlineUser)
        {
            try
            {
                eventname = "گزارش گیری کل از :";
                // Returns every column, including the image; the overload below leaves the image
                // out.
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM PersonelDoc");
            }
            catch
            {
                return null;
            }
        }
        //GetAllList
        public DataSet GetAllList(string OnlineUser,string Pcode)
        {
            try
            {
                eventname = "گزارش گیری کل از :";
                return DLSQLC.DLSQLC.sqlselect("SELECT     PersonelDoc_Id, PersonelDoc_PCode, PersonelDoc_LabCode, PersonelDoc_Name, PersonelDoc_Des FROM         PersonelDoc WHERE     (PersonelDoc_PCode = N'"+Esc(Pcode)+"')");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Private; supplies at most one row, the one that sorts first by PersonelDoc_Id
        /// descending, for GetNextCode.
        /// </summary>
        DataSet GetAllListNext()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT top(1)* FROM PersonelDoc order by PersonelDoc_Id desc");
            }
            catch
            {
                return null;
            }
        }

        //GetKhastList
        public DataSet GetKhastList(string OnlineUser,string Id2)
        {
            try
            {
                eventname = "گزارش کارمندی به کد:" + Id2.ToString();
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM PersonelDoc Where (PersonelDoc_Id=N'" + Esc(Id2) + "')");
            }
            catch
            {
                return null;
            }

        }
        //GetKhastList
        public DataSet GetKhastList(string PCode,string DocName,string DocLabCode,string DocDes)
        {
            try
            {
                
                // Matches on all four values; IsPersonelDoc treats a result of exactly one row as
                // an existing document.
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM PersonelDoc Where (PersonelDoc_PCode=N'" + Esc(PCode) + "' And PersonelDoc_LabCode=N'" + Esc(DocLabCode) + "' And PersonelDoc_Name=N'" + Esc(DocName) + "' And PersonelDoc_Des=N'" + Esc(DocDes) + "')");
            }
            catch
            {
                return null;
            }

        }
        DataSet GetKhastList(string Id2)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM PersonelDoc Where (PersonelDoc_Id=N'" + Esc(Id2) + "')");
            }
            catch
            {
                return null;
            }

        }
        /// <summary>
        /// Takes the first column of the top row and adds one: a top Id of 41 gives "42", and an
        /// empty table gives "0". There is no try/catch here, so a null DataSet from a failed
        /// query, or an Id that is not a number, throws to the caller.
        /// </summary>
        public string GetNextCode()
        {
            DataSet DS = GetAllListNext();
            long max = 0;
            for (int j = 0; j < DS.Tables[0].Rows.Count; j++)
            {
                if (Convert.ToInt64(DS.Tables[0].Rows[j][0].ToString()) >= max)
                {
                    max = Convert.ToInt64(DS.Tables[0].Rows[j][0].ToString()) + 1;
                }
            }
            return (max.ToString());
        }
        public bool IsPersonelDoc(string Id2)
        {
            try
            {
                // Exactly one row means true. Zero or several rows give false, and a null DataSet
                // throws into the catch, which also gives false.
                if (GetKhastList(Id2).Tables[0].Rows.Count == 1)
                    return true;
                else
                    return false;
            }
            catch
            {
                return false;
            }
        }
        public bool IsPersonelDoc(string DocPcode, string DocName, string LabCode, string docdes)
        {
            try
            {
                // Same rule as the id overload, using the four-value lookup.
                if (GetKhastList(DocPcode, DocName, LabCode, docdes).Tables[0].Rows.Count == 1)
                    return true;
                else
                    return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
