/*
 * Reads and writes laboratory staff through string-built SQL statements that are passed to DLSQLC,
 * which runs them and returns a bool or a DataSet. Each insert builds four commands in a fixed
 * order and hands them to one ExecuteSql call: the Person row, the Personel row, an Event row with
 * the user and local date and time, and an EventLog row. The EventLog row stores the new row's key
 * as a ready WHERE clause. Queries read the Personel_R view, and the Active helper can add a
 * filter that keeps only staff without an employment end date. Every public method catches all
 * exceptions and returns false, null or "".
 */
using System;
using DLSQLC;
using System.Data;
using System.Data.SqlClient;
namespace BLPersonel
{
    // Person: the person's own record by national code; Personel: the person in one laboratory.
    // Personel_R joins both with the laboratory (Laboratory_Code, University_Code, County_Code).
    public class BLPersonel
    {
        /// <summary>
        /// Holds the text of the most recent operation; only the Insert methods write it into the
        /// Event row.
        /// </summary>
        string eventname = "";
        /// <summary>
        /// Replaced on each insert with a new four-element array that is passed whole to
        /// ExecuteSql.
        /// </summary>
        SqlCommand[] command;
        /// <summary>
        /// Doubles single quotes so a value can sit inside an N'...' literal, so O'Neil becomes
        /// O''Neil. A null input stays null, and concatenation then turns it into an empty literal
        /// N''.
        /// </summary>
        static string Esc(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        //insert
        public bool Insert(string OnlineUser, string LabCode, string FName, string LName, string NameL, string LNameL, string RecognitionCode, string MeliCode, string FatherName, string Birthday, string BirthLocation, string sex, string IssuanceLocation, string Nation, string Ismarried, string ostan, string shahrestan, string Mantaghe, string Address, string Tel, string Mobail, string Mobailtype, string Madrak, string MadrakYear, string Reshte, string University, string Sarbazi, string Wage, string BloodGroup, string DrugSensitivity, string FamilyCount, string Nesbat, string job, string jobAdress, string EmployType, string EmployCode, string EmploySDate, string EmployEDate, string PosteSazemani, string PoolDate, string PoolResult, string AndroidPass, Byte[] Image, bool Win, bool Mob, bool web, string[] Role, string UpdateDescribtion, string DeleteDescribtion)
        {
            try
            {
                eventname = "ثبت پرسنل به کد ملی " + MeliCode;
                // The order is Person, Personel, Event, EventLog.
                command = new SqlCommand[4];
                // The Person row is written only when no row with this national code exists, so an
                // existing person's details are left unchanged.
                command[0] = new SqlCommand("IF NOT EXISTS (SELECT Person_MeliCode FROM Person WHERE Person_MeliCode=N'" + Esc(MeliCode) + "') INSERT INTO Person (Person_MeliCode,Person_Name,Person_LName,Person_NameL,Person_LNameL,Person_RecognitionCode,Person_FatherName,Person_Birthday,Person_BirthLocation,Person_Sex,Person_IssuanceLocation,Person_Nation,Person_Ismarried,Person_Ostan,Person_Shahrestan,Person_Mantaghe,Person_Address,Person_Tel,Person_Mobail,Person_Mobailtype,Person_Madrak,Person_MadrakYear,Person_Reshte,Person_University,Person_Sarbazi,Person_BloodGroup,Person_DrugSensitivity,Person_FamilyCount,Person_Pass) VALUES (N'" + Esc(MeliCode) + "',N'" + Esc(FName) + "',N'" + Esc(LName) + "',N'" + Esc(NameL) + "',N'" + Esc(LNameL) + "',N'" + Esc(RecognitionCode) + "',N'" + Esc(FatherName) + "',N'" + Esc(Birthday) + "',N'" + Esc(BirthLocation) + "',N'" + Esc(sex) + "',N'" + Esc(IssuanceLocation) + "',N'" + Esc(Nation) + "',N'" + Esc(Ismarried) + "',N'" + Esc(ostan) + "',N'" + Esc(shahrestan) + "',N'" + Esc(Mantaghe) + "',N'" + Esc(Address) + "',N'" + Esc(Tel) + "',N'" + Esc(Mobail) + "',N'" + Esc(Mobailtype) + "',N'" + Esc(Madrak) + "',N'" + Esc(MadrakYear) + "',N'" + Esc(Reshte) + "',N'" + Esc(University) + "',N'" + Esc(Sarbazi) + "',N'" + Esc(BloodGroup) + "',N'" + Esc(DrugSensitivity) + "',N'" + Esc(FamilyCount) + "',N'" + Esc(AndroidPass) + "')");
                // The Win, Mob and web flags become 1 or 0, and Role is joined with commas, with
                // null becoming an empty string. Unlike the short form, this Personel insert has
                // no existence check.
                command[1] = new SqlCommand("INSERT INTO Personel (Personel_MeliCode,Personel_LabCode,Personel_Wage,Personel_Nesbat,Personel_Job,Personel_JobAdress,Personel_EmployType,Personel_EmployCode,Personel_EmploySDate,Personel_EmployEDate,Personel_PosteSazemani,Personel_PoolDate,Personel_PoolResult,Personel_AndroidPass,Personel_Image,Personel_Win,Personel_Mob,Personel_Web,Personel_Role,UpdateDescribtion,DeleteDescribtion) VALUES (N'" + Esc(MeliCode) + "',N'" + Esc(LabCode) + "',N'" + Esc(Wage) + "',N'" + Esc(Nesbat) + "',N'" + Esc(job) + "',N'" + Esc(jobAdress) + "',N'" + Esc(EmployType) + "',N'" + Esc(EmployCode) + "',N'" + Esc(EmploySDate) + "',N'" + Esc(EmployEDate) + "',N'" + Esc(PosteSazemani) + "',N'" + Esc(PoolDate) + "',N'" + Esc(PoolResult) + "',N'" + Esc(AndroidPass) + "',@Image," + (Win ? 1 : 0) + "," + (Mob ? 1 : 0) + "," + (web ? 1 : 0) + ",N'" + Esc(string.Join(",", Role ?? new string[0])) + "',N'" + Esc(UpdateDescribtion) + "',N'" + Esc(DeleteDescribtion) + "')");
                // The image goes in as a VarBinary parameter rather than as text; a null array is
                // stored as DBNull.
                command[1].Parameters.Add("@Image", SqlDbType.VarBinary).Value = (object)Image ?? DBNull.Value;
                // ToShortDateString and ToShortTimeString follow the current culture, so the
                // stored format depends on the machine's settings.
                command[2] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                // The key is stored inside a string literal that itself holds a literal, so quotes
                // are doubled twice. A code of a'b is sent as a''''b and stored as a''b, which is
                // valid inside the saved WHERE clause.
                command[3] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Personel','WHERE        (Personel_MeliCode = N''" + Esc(Esc(MeliCode)) + "'' and Personel_LabCode=N''" + Esc(Esc(LabCode)) + "'')','i')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        //insert (short form: the person and the laboratory link, each once)
        public bool Insert(string OnlineUser, string LabCode, string FName, string LName, string MeliCode, string Mobile, string pass)
        {
            try
            {
                eventname = "ثبت پرسنل به کد ملی " + MeliCode;
                command = new SqlCommand[4];
                // Short form: only name, mobile and password go into Person, and only when the
                // national code is new.
                command[0] = new SqlCommand("IF NOT EXISTS (SELECT Person_MeliCode FROM Person WHERE Person_MeliCode=N'" + Esc(MeliCode) + "') INSERT INTO Person (Person_MeliCode,Person_Name,Person_LName,Person_Mobail,Person_Pass) VALUES (N'" + Esc(MeliCode) + "',N'" + Esc(FName) + "',N'" + Esc(LName) + "',N'" + Esc(Mobile) + "',N'" + Esc(pass) + "')");
                // Guarded by national code plus laboratory code, so the same person can be linked
                // to several laboratories, each only once.
                command[1] = new SqlCommand("IF NOT EXISTS (SELECT Personel_MeliCode FROM Personel WHERE Personel_MeliCode=N'" + Esc(MeliCode) + "' and Personel_LabCode=N'" + Esc(LabCode) + "') INSERT INTO Personel (Personel_MeliCode,Personel_LabCode,Personel_AndroidPass) VALUES (N'" + Esc(MeliCode) + "',N'" + Esc(LabCode) + "',N'" + Esc(pass) + "')");
                command[2] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                command[3] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Personel','WHERE        (Personel_MeliCode = N''" + Esc(Esc(MeliCode)) + "'' and Personel_LabCode=N''" + Esc(Esc(LabCode)) + "'')','i')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        //GetAllList
        public DataSet GetAllList(string OnlineUser, string where)
        {
            try
            {
                eventname = "گزارش گیری کل از پرسنل";
                // The where text is appended as it is, so the caller must include the WHERE
                // keyword. A failure returns null, not an empty DataSet.
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM Personel_R " + where);
            }
            catch
            {
                return null;
            }
        }
        public DataSet GetAllList(string OnlineUser, string where, bool active)
        {
            // With active set, for example, "WHERE Personel_LabCode=N'1000'" becomes that text
            // followed by " and (Personel_EmployEDate in(...) OR ... IS NULL)".
            return GetAllList(OnlineUser, where + Active(where, active));
        }
        public DataSet GetShortAllList(string OnlineUser, string where, bool active)
        {
            try
            {
                // Returns only the columns needed for lists and pickers, using the same filter
                // rule as GetAllList.
                return DLSQLC.DLSQLC.sqlselect("SELECT Personel_MeliCode, PersonelName, Personel_LabCode, Laboratory_Code FROM Personel_R " + where + Active(where, active));
            }
            catch
            {
                return null;
            }
        }
        // active: still employed, no end date
        static string Active(string where, bool active)
        {
            // Returns an empty string when active is false, so the caller's where text goes
            // through unchanged.
            if (!active)
                return "";
            // A blank where starts the clause with " where ", and any other text gets " and ". The
            // three listed strings and NULL count as no end date.
            return (string.IsNullOrWhiteSpace(where) ? " where " : " and ") + "(Personel_EmployEDate in('//','    /  /','') OR (Personel_EmployEDate IS NULL))";
        }
        //GetKhastList
        public DataSet GetKhastList(string OnlineUser, string PCode, string LabCode)
        {
            try
            {
                eventname = "گزارش پرسنل به کد ملی " + PCode;
                // Matches one person in one laboratory by both codes.
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM Personel_R WHERE (Personel_MeliCode=N'" + Esc(PCode) + "' and Personel_LabCode=N'" + Esc(LabCode) + "')");
            }
            catch
            {
                return null;
            }
        }
        public string GetFullName(string PCode, string LabCode)
        {
            try
            {
                // Takes PersonelName from the first row. A null DataSet or a missing row throws
                // and yields "".
                return GetKhastList("", PCode, LabCode).Tables[0].Rows[0]["PersonelName"].ToString();
            }
            catch
            {
                return "";
            }
        }
    }
}
