/*
 * Maintains the Instrument table and reads the insR and VInstrument sources, with instruments
 * keyed by instrument code plus lab code. Single-row writes send DLSQLC.ExecuteSql the data
 * statement, an Event row and an EventLog row. That log row stores a WHERE clause text naming the
 * row and a letter 'i', 'u' or 'd'. Deletion has two forms: DeleteLogical and Restore set or clear
 * DeleteDescribtion and keep the row, while Delete removes it. The full Update wraps its work in
 * BeginTransaction and EndTransaction and may call Delete. The two short Update overloads rewrite
 * a type or station across many rows without event rows. GetNextCode and the IsInstrument checks
 * build on private queries that match lab codes by prefix.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO.Ports;
using DLSQLC;
using System.Data.OleDb;

namespace BLInstrument
{
    public class BLInstrument
    {

        /// <summary>
        /// Each write method replaces this with a fresh array before use. The full Update calls
        /// Delete after its own batch has run, and Delete overwrites this field.
        /// </summary>
        private SqlCommand[] command;
        /// <summary>
        /// Event text for the current call. Only the Event row insert reads it, and each write sets
        /// it before building that row.
        /// </summary>
        private string eventname = "";
        public BLInstrument()
        {
        }

        #region *** manipulate ***

        //ثبت یک کلید جدید
        public bool insert(
            string OnlineUser,
            string Code,
            string Labcode,
            string SerialNo,
            string Type,
            string Name,
            string AliasName,
            string Model,
            string Recognition,
            string Company,
            string Country,
            string Price,
            string TreatyCompany,
            string TC_Tel,
            string SuportCompany,
            string SC_Tel,
            string Warranty,
            string WPeriod,
            string Support,
            string SPeriod,
            string Calibration,
            string Voltage,
            string Ampere,
            string Volume,
            string Scale,
            string BranchCount,
            string BranchRadius,
            string InstrumentCorrelate,
            string Station,
            string DocumentID,
            string BuyDate,
            string EnterDate,
            string Condition,
            string Installer,
            string InstallerTel,
            string InstallDate,
            string WorkedDate,
            string Special,
            string Describtion, string LabCode)
        {
            // Builds and runs the insert batch and returns ExecuteSql's result, or false if any
            // step throws. The stored lab code and the logged key both come from the Labcode
            // argument.
            try
            {
                // Code.ToString() throws for a null code, so that case returns false through the
                // catch before any SQL exists.
                eventname = "ثبت دستگاه جدیدی به کد:" + Code.ToString();

                command = new SqlCommand[3];

                // Every column gets its value through a named parameter. Each null argument is
                // stored as an empty string. The argument InstrumentCorrelate fills the column
                // Instrument_InstrumentRelated.
                command[0] = new SqlCommand("INSERT INTO Instrument (Instrument_Code,Instrument_LabCode, Instrument_SerialNo, Instrument_Type, Instrument_Name,Instrument_AliasName, Instrument_Model, Instrument_Recognition, Instrument_Company, Instrument_Country,Instrument_Price,  Instrument_TreatyCompany, Instrument_TC_Tel, Instrument_SuportCompany, Instrument_SC_Tel, Instrument_Warranty, Instrument_WPeriod,Instrument_Support, Instrument_SPeriod,  Instrument_Calibration, Instrument_Voltage, Instrument_Ampere,Instrument_Volume,Instrument_Scale,Instrument_BranchCount,Instrument_BranchRadius, Instrument_InstrumentRelated, Instrument_Station, Instrument_DocumentID, Instrument_BuyDate,  Instrument_EnterDate, Instrument_Condition, Instrument_Installer, Instrument_InstallerTel, Instrument_InstallDate, Instrument_WorkedDate, Instrument_Special,  Instrument_Describtion) VALUES        (@Code, @LabCode, @SerialNo, @Type, @Name, @AliasName, @Model, @Recognition, @Company, @Country, @Price, @TreatyCompany, @TC_Tel, @SuportCompany, @SC_Tel, @Warranty, @WPeriod, @Support, @SPeriod, @Calibration, @Voltage, @Ampere, @Volume, @Scale, @BranchCount, @BranchRadius, @InstrumentCorrelate, @Station, @DocumentID, @BuyDate, @EnterDate, @Condition, @Installer, @InstallerTel, @InstallDate, @WorkedDate, @Special, @Describtion)");
                command[0].Parameters.AddWithValue("@Code", Code ?? "");
                command[0].Parameters.AddWithValue("@LabCode", Labcode ?? "");
                command[0].Parameters.AddWithValue("@SerialNo", SerialNo ?? "");
                command[0].Parameters.AddWithValue("@Type", Type ?? "");
                command[0].Parameters.AddWithValue("@Name", Name ?? "");
                command[0].Parameters.AddWithValue("@AliasName", AliasName ?? "");
                command[0].Parameters.AddWithValue("@Model", Model ?? "");
                command[0].Parameters.AddWithValue("@Recognition", Recognition ?? "");
                command[0].Parameters.AddWithValue("@Company", Company ?? "");
                command[0].Parameters.AddWithValue("@Country", Country ?? "");
                command[0].Parameters.AddWithValue("@Price", Price ?? "");
                command[0].Parameters.AddWithValue("@TreatyCompany", TreatyCompany ?? "");
                command[0].Parameters.AddWithValue("@TC_Tel", TC_Tel ?? "");
                command[0].Parameters.AddWithValue("@SuportCompany", SuportCompany ?? "");
                command[0].Parameters.AddWithValue("@SC_Tel", SC_Tel ?? "");
                command[0].Parameters.AddWithValue("@Warranty", Warranty ?? "");
                command[0].Parameters.AddWithValue("@WPeriod", WPeriod ?? "");
                command[0].Parameters.AddWithValue("@Support", Support ?? "");
                command[0].Parameters.AddWithValue("@SPeriod", SPeriod ?? "");
                command[0].Parameters.AddWithValue("@Calibration", Calibration ?? "");
                command[0].Parameters.AddWithValue("@Voltage", Voltage ?? "");
                command[0].Parameters.AddWithValue("@Ampere", Ampere ?? "");
                command[0].Parameters.AddWithValue("@Volume", Volume ?? "");
                command[0].Parameters.AddWithValue("@Scale", Scale ?? "");
                command[0].Parameters.AddWithValue("@BranchCount", BranchCount ?? "");
                command[0].Parameters.AddWithValue("@BranchRadius", BranchRadius ?? "");
                command[0].Parameters.AddWithValue("@InstrumentCorrelate", InstrumentCorrelate ?? "");
                command[0].Parameters.AddWithValue("@Station", Station ?? "");
                command[0].Parameters.AddWithValue("@DocumentID", DocumentID ?? "");
                command[0].Parameters.AddWithValue("@BuyDate", BuyDate ?? "");
                command[0].Parameters.AddWithValue("@EnterDate", EnterDate ?? "");
                command[0].Parameters.AddWithValue("@Condition", Condition ?? "");
                command[0].Parameters.AddWithValue("@Installer", Installer ?? "");
                command[0].Parameters.AddWithValue("@InstallerTel", InstallerTel ?? "");
                command[0].Parameters.AddWithValue("@InstallDate", InstallDate ?? "");
                command[0].Parameters.AddWithValue("@WorkedDate", WorkedDate ?? "");
                command[0].Parameters.AddWithValue("@Special", Special ?? "");
                command[0].Parameters.AddWithValue("@Describtion", Describtion ?? "");

                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@Name, @User, @Date, @Time)");
                command[1].Parameters.AddWithValue("@Name", eventname);
                command[1].Parameters.AddWithValue("@User", OnlineUser ?? "");
                // Date and time go in as strings in the current culture's short formats.
                command[1].Parameters.AddWithValue("@Date", DateTime.Now.ToShortDateString());
                command[1].Parameters.AddWithValue("@Time", DateTime.Now.ToShortTimeString());
                // This log row stores no SQL text. EventColumnKey holds a WHERE clause that
                // selects the new row by code and lab, and EventCommandIndex 'i' marks an insert;
                // the update and delete methods use 'u' and 'd'.
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Instrument',@Key,'i')");
                // Quotes are doubled inside the N'...' literals. For example, code 5 in lab A'1
                // yields Instrument_Code = N'5' and Instrument_LabCode=N'A''1'.
                command[2].Parameters.AddWithValue("@Key", "WHERE        (Instrument_Code = N'" + (Code ?? "").Replace("'", "''") + "' and Instrument_LabCode=N'" + (Labcode ?? "").Replace("'", "''") + "')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        //ویرایش یک کلید
        public bool Update(
            string OnlineUser,
            string Code,
            string SerialNo,
            string Type,
            string Name,
            string AliasName,
            string Model,
            string Recognition,
            string Company,
            string Country,
            string Price,
            string TreatyCompany,
            string TC_Tel,
            string SuportCompany,
            string SC_Tel,
            string Warranty,
            string WPeriod,
            string Support,
            string SPeriod,
            string Calibration,
            string Voltage,
            string Ampere,
            string Volume,
            string Scale,
            string BranchCount,
            string BranchRadius,
            string InstrumentCorrelate,
            string Station,
            string DocumentID,
            string BuyDate,
            string EnterDate,
            string Condition,
            string Installer,
            string InstallerTel,
            string InstallDate,
            string WorkedDate,
            string Special,
            string Describtion, string Code2, string Labcode)
        {
            // Rewrites the instrument found by its old code Code2 in lab Labcode; the lab code is
            // only a filter and is not written. The batch runs once BeginTransaction reports true,
            // and EndTransaction's result becomes the return value. A failed ExecuteSql or Delete
            // returns false at that point.
            try
            {
                // Uses Code2, so a null old code throws here and the catch returns false.
                eventname = "ویرایش دستگاهی به کد:" + Code2.ToString();
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    command = new SqlCommand[3];
                    // @Code is the new code and @Code2 the current one. When they are equal, the
                    // code column is rewritten with its own value.
                    command[0] = new SqlCommand("UPDATE       Instrument SET              Instrument_Code = @Code,  Instrument_SerialNo = @SerialNo, Instrument_Type = @Type, Instrument_Name = @Name, Instrument_AliasName = @AliasName, Instrument_Model = @Model, Instrument_Recognition = @Recognition, Instrument_Company = @Company, Instrument_Price = @Price,  Instrument_Country = @Country, Instrument_TreatyCompany = @TreatyCompany, Instrument_TC_Tel = @TC_Tel, Instrument_SuportCompany = @SuportCompany, Instrument_SC_Tel = @SC_Tel,  Instrument_Warranty = @Warranty, Instrument_WPeriod = @WPeriod, Instrument_Support = @Support, Instrument_SPeriod = @SPeriod, Instrument_Calibration = @Calibration, Instrument_Voltage = @Voltage, Instrument_Ampere = @Ampere, Instrument_Volume = @Volume, Instrument_Scale = @Scale, Instrument_BranchCount = @BranchCount, Instrument_BranchRadius = @BranchRadius,  Instrument_InstrumentRelated = @InstrumentCorrelate, Instrument_Station = @Station, Instrument_DocumentID = @DocumentID, Instrument_BuyDate = @BuyDate, Instrument_EnterDate = @EnterDate, Instrument_Condition = @Condition, Instrument_Installer = @Installer, Instrument_InstallerTel = @InstallerTel, Instrument_InstallDate = @InstallDate, Instrument_WorkedDate = @WorkedDate,  Instrument_Special = @Special, Instrument_Describtion = @Describtion WHERE        (Instrument_Code = @Code2 and Instrument_LabCode=@LabCode)");
                    command[0].Parameters.AddWithValue("@Code", Code ?? "");
                    command[0].Parameters.AddWithValue("@SerialNo", SerialNo ?? "");
                    command[0].Parameters.AddWithValue("@Type", Type ?? "");
                    command[0].Parameters.AddWithValue("@Name", Name ?? "");
                    command[0].Parameters.AddWithValue("@AliasName", AliasName ?? "");
                    command[0].Parameters.AddWithValue("@Model", Model ?? "");
                    command[0].Parameters.AddWithValue("@Recognition", Recognition ?? "");
                    command[0].Parameters.AddWithValue("@Company", Company ?? "");
                    command[0].Parameters.AddWithValue("@Price", Price ?? "");
                    command[0].Parameters.AddWithValue("@Country", Country ?? "");
                    command[0].Parameters.AddWithValue("@TreatyCompany", TreatyCompany ?? "");
                    command[0].Parameters.AddWithValue("@TC_Tel", TC_Tel ?? "");
                    command[0].Parameters.AddWithValue("@SuportCompany", SuportCompany ?? "");
                    command[0].Parameters.AddWithValue("@SC_Tel", SC_Tel ?? "");
                    command[0].Parameters.AddWithValue("@Warranty", Warranty ?? "");
                    command[0].Parameters.AddWithValue("@WPeriod", WPeriod ?? "");
                    command[0].Parameters.AddWithValue("@Support", Support ?? "");
                    command[0].Parameters.AddWithValue("@SPeriod", SPeriod ?? "");
                    command[0].Parameters.AddWithValue("@Calibration", Calibration ?? "");
                    command[0].Parameters.AddWithValue("@Voltage", Voltage ?? "");
                    command[0].Parameters.AddWithValue("@Ampere", Ampere ?? "");
                    command[0].Parameters.AddWithValue("@Volume", Volume ?? "");
                    command[0].Parameters.AddWithValue("@Scale", Scale ?? "");
                    command[0].Parameters.AddWithValue("@BranchCount", BranchCount ?? "");
                    command[0].Parameters.AddWithValue("@BranchRadius", BranchRadius ?? "");
                    command[0].Parameters.AddWithValue("@InstrumentCorrelate", InstrumentCorrelate ?? "");
                    command[0].Parameters.AddWithValue("@Station", Station ?? "");
                    command[0].Parameters.AddWithValue("@DocumentID", DocumentID ?? "");
                    command[0].Parameters.AddWithValue("@BuyDate", BuyDate ?? "");
                    command[0].Parameters.AddWithValue("@EnterDate", EnterDate ?? "");
                    command[0].Parameters.AddWithValue("@Condition", Condition ?? "");
                    command[0].Parameters.AddWithValue("@Installer", Installer ?? "");
                    command[0].Parameters.AddWithValue("@InstallerTel", InstallerTel ?? "");
                    command[0].Parameters.AddWithValue("@InstallDate", InstallDate ?? "");
                    command[0].Parameters.AddWithValue("@WorkedDate", WorkedDate ?? "");
                    command[0].Parameters.AddWithValue("@Special", Special ?? "");
                    command[0].Parameters.AddWithValue("@Describtion", Describtion ?? "");
                    command[0].Parameters.AddWithValue("@Code2", Code2 ?? "");
                    command[0].Parameters.AddWithValue("@LabCode", Labcode ?? "");

                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@Name, @User, @Date, @Time)");
                    command[1].Parameters.AddWithValue("@Name", eventname);
                    command[1].Parameters.AddWithValue("@User", OnlineUser ?? "");
                    command[1].Parameters.AddWithValue("@Date", DateTime.Now.ToShortDateString());
                    command[1].Parameters.AddWithValue("@Time", DateTime.Now.ToShortTimeString());
                    // The letter is 'i' when the code changes and 'u' otherwise. With a new code,
                    // the log records the row under its new key as an insert, and the Delete call
                    // below adds a 'd' entry for the old key.
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Instrument',@Key,'" + (Code != Code2 ? "i" : "u") + "')");
                    // The key names the new code, which is where the row lives after the UPDATE.
                    // This key starts with a space, unlike the keys built by the other methods.
                    command[2].Parameters.AddWithValue("@Key", " WHERE        (Instrument_Code = N'" + (Code ?? "").Replace("'", "''") + "' and Instrument_LabCode=N'" + (Labcode ?? "").Replace("'", "''") + "')");

                    // On failure this returns before EndTransaction is called.
                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                        return false;

                    // Runs only after the batch succeeded. Delete sends its own three commands: a
                    // DELETE for Code2 in Labcode, an Event row and a 'd' EventLog row. By this
                    // point the DELETE finds none of the rows the UPDATE just renamed.
                    if (Code != Code2)
                        if (!Delete(OnlineUser, Code2, Labcode))
                            return false;
                }

                return DLSQLC.DLSQLC.EndTransaction();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gives every Instrument row whose type equals Type the new value formcode, in all labs at
        /// once, with no Event or EventLog row. A call with two string arguments binds here; a call
        /// with three binds to the station overload below.
        /// </summary>
        public bool Update(
    string Type,string formcode)
        {
            try
            {
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    command = new SqlCommand[1];
                    command[0] = new SqlCommand("UPDATE       Instrument SET                Instrument_Type = @FormCode WHERE        (Instrument_Type = @Type)");
                    command[0].Parameters.AddWithValue("@FormCode", formcode ?? "");
                    command[0].Parameters.AddWithValue("@Type", Type ?? "");

                    // A failed update returns false here without reaching EndTransaction.
                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                        return false;
                }

                return DLSQLC.DLSQLC.EndTransaction();
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Moves every instrument of lab LabCode from station Station to wgcode. It uses the same
        /// transaction pattern as the type overload and writes no event rows.
        /// </summary>
        public bool Update(
    string Station,string wgcode,string LabCode)
        {
            try
            {
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    command = new SqlCommand[1];
                    command[0] = new SqlCommand("UPDATE       Instrument SET                Instrument_Station = @WGCode WHERE        (Instrument_Station = @Station  and Instrument_LabCode = @LabCode)");
                    command[0].Parameters.AddWithValue("@WGCode", wgcode ?? "");
                    command[0].Parameters.AddWithValue("@Station", Station ?? "");
                    command[0].Parameters.AddWithValue("@LabCode", LabCode ?? "");

                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                        return false;
                }

                return DLSQLC.DLSQLC.EndTransaction();
            }
            catch
            {
                return false;
            }
        }

        //جذف منطقی یک کلید
        public bool DeleteLogical(
            string OnlineUser,
            string Code,
            string Labcode)
        {
            // Marks an instrument as deleted while keeping the row. DeleteDescribtion receives a
            // fixed text followed by the user name, and Restore sets that column back to NULL.
            try
            {
                eventname = "حذف دستگاهی به کد:" + Code.ToString();

                command = new SqlCommand[3];
                // The fixed text and @User are joined inside SQL. A null OnlineUser becomes an
                // empty string, which leaves just the fixed text.
                command[0] = new SqlCommand("UPDATE       Instrument SET                DeleteDescribtion = N'حذف شده توسط ' + @User WHERE        (Instrument_Code = @Code and Instrument_LabCode=@LabCode)");
                command[0].Parameters.AddWithValue("@User", OnlineUser ?? "");
                command[0].Parameters.AddWithValue("@Code", Code ?? "");
                command[0].Parameters.AddWithValue("@LabCode", Labcode ?? "");

                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@Name, @User, @Date, @Time)");
                command[1].Parameters.AddWithValue("@Name", eventname);
                command[1].Parameters.AddWithValue("@User", OnlineUser ?? "");
                command[1].Parameters.AddWithValue("@Date", DateTime.Now.ToShortDateString());
                command[1].Parameters.AddWithValue("@Time", DateTime.Now.ToShortTimeString());
                // Logged as 'u' because the row still exists and only one column changed.
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Instrument',@Key,'u')");
                command[2].Parameters.AddWithValue("@Key", "WHERE        (Instrument_Code = N'" + (Code ?? "").Replace("'", "''") + "' and Instrument_LabCode=N'" + (Labcode ?? "").Replace("'", "''") + "')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// بازگردانی حذف منطقی
        /// </summary>
        public bool Restore(
            string OnlineUser,
            string Code,
            string Labcode)
        {
            // Clears DeleteDescribtion for one instrument in one lab and logs the change as an
            // update. Code is concatenated here without ToString, so a null code does not throw.
            // The event text then ends after its prefix, and the statements use empty strings.
            try
            {
                eventname = "بازگردانی دستگاهی به کد:" + Code;

                command = new SqlCommand[3];
                command[0] = new SqlCommand("UPDATE Instrument SET DeleteDescribtion = NULL WHERE (Instrument_Code = @Code and Instrument_LabCode = @LabCode)");
                command[0].Parameters.AddWithValue("@Code", Code ?? "");
                command[0].Parameters.AddWithValue("@LabCode", Labcode ?? "");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES (@Name, @User, @Date, @Time)");
                command[1].Parameters.AddWithValue("@Name", eventname);
                command[1].Parameters.AddWithValue("@User", OnlineUser ?? "");
                command[1].Parameters.AddWithValue("@Date", DateTime.Now.ToShortDateString());
                command[1].Parameters.AddWithValue("@Time", DateTime.Now.ToShortTimeString());
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Instrument',@Key,'u')");
                command[2].Parameters.AddWithValue("@Key", "WHERE        (Instrument_Code = N'" + (Code ?? "").Replace("'", "''") + "' and Instrument_LabCode=N'" + (Labcode ?? "").Replace("'", "''") + "')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns each instrument code of the lab as nvarchar(50) together with its
        /// DeleteDescribtion. A non-null value marks a row set by DeleteLogical; NULL marks a live
        /// or restored row. Returns null on failure.
        /// </summary>
        public DataSet GetSyncStateByLab(string Labcode)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect(
                    @"SELECT CONVERT(nvarchar(50), Instrument_Code) AS Instrument_Code, DeleteDescribtion FROM Instrument WHERE Instrument_LabCode = @LabCode",
                    new List<SqlParameter> { new SqlParameter("@LabCode", Labcode ?? "") });
            }
            catch
            {
                return null;
            }
        }

        //حذف یک کلید
        public bool Delete(
            string OnlineUser,
            string Code,
            string Labcode)
        {
            // Removes the row outright and logs a 'd' entry whose key names the removed code and
            // lab. Update also calls this to retire an old code after renaming.
            try
            {
                eventname = "حذف دستگاهی به کد:" + Code.ToString();

                command = new SqlCommand[3];
                command[0] = new SqlCommand("DELETE FROM Instrument WHERE        (Instrument_Code = @Code and Instrument_LabCode=@LabCode)");
                command[0].Parameters.AddWithValue("@Code", Code ?? "");
                command[0].Parameters.AddWithValue("@LabCode", Labcode ?? "");

                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@Name, @User, @Date, @Time)");
                command[1].Parameters.AddWithValue("@Name", eventname);
                command[1].Parameters.AddWithValue("@User", OnlineUser ?? "");
                command[1].Parameters.AddWithValue("@Date", DateTime.Now.ToShortDateString());
                command[1].Parameters.AddWithValue("@Time", DateTime.Now.ToShortTimeString());
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Instrument',@Key,'d')");
                command[2].Parameters.AddWithValue("@Key", "WHERE        (Instrument_Code = N'" + (Code ?? "").Replace("'", "''") + "' and Instrument_LabCode=N'" + (Labcode ?? "").Replace("'", "''") + "')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region *** get ***
        /// <summary>
        /// Returns the first matching insR row's Instrument_Name, or its Instrument_Type when the
        /// name is empty. A DBNull name becomes "" through ToString and also falls back. With no
        /// matching row, Rows[0] throws and the catch returns an empty string.
        /// </summary>
        public string GetFullName(String insCode, String labcode)
        {
            try
            {
                DataSet ds=DLSQLC.DLSQLC.sqlselect("select * from insR where Instrument_Code=@Code and Laboratory_Code=@LabCode",
                    new List<SqlParameter> { new SqlParameter("@Code", insCode ?? ""), new SqlParameter("@LabCode", labcode ?? "") });
                String name= ds.Tables[0].Rows[0]["Instrument_Name"].ToString() ;
                if (name.Equals(""))
                    name= ds.Tables[0].Rows[0]["Instrument_Type"].ToString();
                return name;
            }
            catch
            {
                return "";
            }
        }

        public DataSet GetAllListFullName(string labCode)
        {
            try
            {
                // Type name and alias are joined by one space. Under SQL Server's default
                // concatenation setting, a NULL in either part makes the combined Instrument_Name
                // NULL.
                return DLSQLC.DLSQLC.sqlselect("SELECT  Instrument_Code,(InsType_NameFa+' '+Instrument_AliasName) as Instrument_Name  FROM            insR where  Laboratory_Code=@LabCode  ",
                    new List<SqlParameter> { new SqlParameter("@LabCode", labCode ?? "") });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// where is pasted after insR unchanged, so it must be a complete clause starting with
        /// WHERE, or empty to return every row. OnlineUser does not reach the query.
        /// </summary>
        public DataSet GetAllList(string OnlineUser
            ,string where)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM            insR "+where+"  ");
            }
            catch
            {
                return null;
            }
        }
        public DataSet GetAllList(string OnlineUser
            ,string qcf,string where)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM            insR " + where + " and WG_Name=@WG",
                    new List<SqlParameter> { new SqlParameter("@WG", qcf ?? "") });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// InsType goes inside IN (...) unchanged, so it must already be a comma-separated list of
        /// SQL literals, such as N'A',N'B'. The work group stays a parameter.
        /// </summary>
        public DataSet GetAllList(string OnlineUser
            , string qcf, string where,string InsType)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM            insR " + where + " and WG_Name=@WG and InsType_NameFa in ("+InsType+")",
                    new List<SqlParameter> { new SqlParameter("@WG", qcf ?? "") });
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Returns at most one Instrument row: the one with the highest Instrument_Code among labs
        /// whose code starts with Labcode. Labcode 1 therefore also covers labs 12 and 13.
        /// </summary>
        private DataSet GetAllListNext(string Labcode)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT top(1)* FROM            Instrument WHERE        (Instrument_LabCode like @LabCode + N'%') order by Instrument_Code desc",
                    new List<SqlParameter> { new SqlParameter("@LabCode", Labcode ?? "") });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the VInstrument view; the private overload of the same name reads the Instrument
        /// table. Both match the lab code by prefix.
        /// </summary>
        public DataSet GetKhastListByCode(string Code, string Labcode, string OnlineUser)
        {
            try
            {
                eventname = "گزارش دستگاهی به کد:" + Code.ToString();

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM            VInstrument   WHERE        (Instrument_Code = @Code and Instrument_LabCode like @LabCode + N'%' )",
                    new List<SqlParameter> { new SqlParameter("@Code", Code ?? ""), new SqlParameter("@LabCode", Labcode ?? "") });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Feeds the two-argument IsInstrument; returns null if the query throws.
        /// </summary>
        private DataSet GetKhastListByCode(string Code, string Labcode)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM            Instrument  WHERE        (Instrument_Code = @Code and Instrument_LabCode like @LabCode + N'%' )",
                    new List<SqlParameter> { new SqlParameter("@Code", Code ?? ""), new SqlParameter("@LabCode", Labcode ?? "") });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Matches code, lab-code prefix and work group in insR; the three-argument IsInstrument
        /// reads it.
        /// </summary>
        private DataSet GetKhastListByCodeinWG(string Code, string Labcode,String wg)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM            insR  WHERE        (Instrument_Code = @Code and Laboratory_Code like @LabCode + N'%' and WG_Name=@WG )",
                    new List<SqlParameter> { new SqlParameter("@Code", Code ?? ""), new SqlParameter("@LabCode", Labcode ?? ""), new SqlParameter("@WG", wg ?? "") });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Code, lab code and serial number match as prefixes; type and name match as substrings.
        /// An empty argument matches every non-null value. A NULL column never matches LIKE, so
        /// rows with a NULL serial number drop out even when serialNo is empty.
        /// </summary>
        public DataSet GetLikeKhastList(string Code, string labcode, string serialNo,string Name,string type)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM InsR WHERE        (Instrument_Code like @Code + N'%' and Instrument_LabCode like @LabCode + N'%' and Instrument_SerialNo like @SerialNo + N'%' and Instrument_Type like N'%' + @Type + N'%' and Instrument_Name like N'%' + @Name + N'%')",
                    new List<SqlParameter>
                    {
                        new SqlParameter("@Code", Code ?? ""),
                        new SqlParameter("@LabCode", labcode ?? ""),
                        new SqlParameter("@SerialNo", serialNo ?? ""),
                        new SqlParameter("@Type", type ?? ""),
                        new SqlParameter("@Name", Name ?? "")
                    });
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Takes the single row from GetAllListNext and returns its first column plus one, or "0"
        /// when nothing matched, so the loop runs at most once. For example, a top value of 41
        /// gives "42". A null dataset or a non-integer value throws to the caller.
        /// </summary>
        public string GetNextCode(string Labcode)
        {

            DataSet DS = GetAllListNext(Labcode);
            Int64 code = 0;
            for (int i = 0; i < DS.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt64(DS.Tables[0].Rows[i][0].ToString()) >=
                    code)
                    code = Convert.ToInt64(DS.Tables[0].Rows[i][0].ToString()) + 1;
            }


            return code.ToString();
        }

        /// <summary>
        /// True only when exactly one insR row matches the code, the lab prefix and the work group.
        /// Because of the prefix match, the same code in labs 1 and 12 gives two rows, and so
        /// false, when Labcode is 1.
        /// </summary>
        public bool IsInstrument(string Code, string Labcode,string WG)
        {
            try
            {
                if (GetKhastListByCodeinWG(Code, Labcode, WG).Tables[0].Rows.Count == 1)
                {
                    return true;
                }
                else
                    return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same exactly-one test against the Instrument table, without the work group. A failed
        /// query yields a null dataset, whose dereference is caught and returns false.
        /// </summary>
        public bool IsInstrument(string Code,string Labcode)
        {
            try
            {
                if (GetKhastListByCode(Code,Labcode).Tables[0].Rows.Count == 1)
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
        #endregion

    }
}
