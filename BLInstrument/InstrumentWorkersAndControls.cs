/*
 * Three classes store and read lab records. IWorker links personnel to instruments, IControl holds
 * instrument controls, and IControlProgram holds control programs and their levels; every record
 * is keyed by a code plus a lab code. Each write builds an array of SqlCommand objects and passes
 * the whole array to DLSQLC.DLSQLC.ExecuteSql, returning its bool. The array holds the data
 * change, an Event row with a description, the user and the current date and time, and an EventLog
 * row with the table name, a WHERE text for the key and an 'i', 'u' or 'd' index. Reads send
 * parameterized SELECTs through DLSQLC.DLSQLC.sqlselect and return the DataSet, or null when an
 * exception is caught; writes return false in that case. Each GetNextCode adds one to the top
 * existing code of a lab, and IControlProgram's version draws from both IControl and
 * IControlProgram codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BLInstrument
{
    /// <summary>
    /// Writes go to the IWorker table, one row per personnel code and instrument code in a lab,
    /// with a master flag and start and end dates. Most reads query IWorkerR, which also carries
    /// columns such as PersonelName, Laboratory_Code and Instrument_* that the writes here never
    /// set.
    /// </summary>
    public class IWorker
    {
        /// <summary>
        /// Rebuilt from scratch by each write method before being handed to ExecuteSql, so no
        /// command from an earlier call is resent.
        /// </summary>
        private System.Data.SqlClient.SqlCommand[] command;
        /// <summary>
        /// Each write assigns this before building its Event command, so the Event row carries the
        /// description of the current call.
        /// </summary>
        private string eventname = "";

        /// <summary>
        /// Doubles every single quote so that a key placed inside the EventLog WHERE text stays a
        /// valid SQL string literal; for example O'Neil becomes O''Neil, and null becomes an empty
        /// string.
        /// </summary>
        private static string Esc(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Queues three commands in a fixed order: the IWorker row, the Event row, then the
        /// EventLog row with index 'i'. Null arguments other than PersonelCode and ICode are stored
        /// as empty strings.
        /// </summary>
        public bool insert(string OnlineUser, string Code, string Labcode, string ICode, string PersonelCode, string ISMaster, string StartDate, string EndDate)

        {

            try
            {
                // PersonelCode.ToString() and ICode.ToString() throw on null, so a null in either
                // returns false from the catch before any SQL is sent.
                this.eventname = "ثبت کاربر آموزش دیده به کد " + PersonelCode.ToString() + " برای دستگاهی به کد:" + ICode.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                command[0] = new System.Data.SqlClient.SqlCommand("INSERT INTO IWorker (IWorker_Code,IWorker_LabCode, IWorker_ICode, IWorker_PersonelCode, IWorker_ISMaster, IWorker_StartDate, IWorker_EndDate) VALUES        (@Code, @Labcode, @ICode, @PersonelCode, @ISMaster, @StartDate, @EndDate)");
                command[0].Parameters.AddWithValue("@Code", Code ?? "");
                command[0].Parameters.AddWithValue("@Labcode", Labcode ?? "");
                command[0].Parameters.AddWithValue("@ICode", ICode ?? "");
                command[0].Parameters.AddWithValue("@PersonelCode", PersonelCode ?? "");
                command[0].Parameters.AddWithValue("@ISMaster", ISMaster ?? "");
                command[0].Parameters.AddWithValue("@StartDate", StartDate ?? "");
                command[0].Parameters.AddWithValue("@EndDate", EndDate ?? "");
                // The name and user go in as parameters, while the date and time are inlined as
                // text in the current culture's short date and short time formats.
                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@EventName, @EventUser, N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                command[1].Parameters.AddWithValue("@EventName", this.eventname);
                command[1].Parameters.AddWithValue("@EventUser", OnlineUser ?? "");
                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'IWorker',@EventColumnKey,'i')");
                // The key is stored as SQL text rather than a value. With Code "7" and Labcode
                // "L1", the stored text is WHERE (IWorker_Code = N'7' and IWorker_LabCode=N'L1'),
                // with the spacing of the literal above.
                command[2].Parameters.AddWithValue("@EventColumnKey", "WHERE        (IWorker_Code = N'" + Esc(Code) + "' and IWorker_LabCode=N'" + Esc(Labcode) + "')");
                // The result is whatever ExecuteSql reports; an exception thrown while building or
                // running the commands ends in the catch and returns false.
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Code2 is the existing code that locates the row and Code is its new value. Labcode
        /// appears only in the WHERE clause, so the lab of a row cannot be changed here. The work
        /// sits between BeginTransaction and EndTransaction.
        /// </summary>
        public bool Update(string OnlineUser, string Code, string ICode, string PersonelCode, string ISMaster, string StartDate, string EndDate, string Code2, string Labcode)
        {
            try
            {
                // When BeginTransaction returns false, nothing is built or run, and the method
                // returns whatever EndTransaction reports.
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    this.eventname = "ویرایش کاربر آموزش دیده به کد " + PersonelCode.ToString() + " برای دستگاهی به کد:" + ICode.ToString();
                    command = new System.Data.SqlClient.SqlCommand[3];
                    // IWorker_Code is set from @Code while the row is found by @Code2, which lets
                    // one statement rename a row's code.
                    command[0] = new System.Data.SqlClient.SqlCommand("UPDATE       IWorker SET                IWorker_Code = @Code ,IWorker_ICode = @ICode, IWorker_PersonelCode = @PersonelCode, IWorker_ISMaster = @ISMaster, IWorker_StartDate = @StartDate, IWorker_EndDate = @EndDate WHERE        (IWorker_Code = @Code2 and IWorker_LabCode=@Labcode)");
                    command[0].Parameters.AddWithValue("@Code", Code ?? "");
                    command[0].Parameters.AddWithValue("@ICode", ICode ?? "");
                    command[0].Parameters.AddWithValue("@PersonelCode", PersonelCode ?? "");
                    command[0].Parameters.AddWithValue("@ISMaster", ISMaster ?? "");
                    command[0].Parameters.AddWithValue("@StartDate", StartDate ?? "");
                    command[0].Parameters.AddWithValue("@EndDate", EndDate ?? "");
                    command[0].Parameters.AddWithValue("@Code2", Code2 ?? "");
                    command[0].Parameters.AddWithValue("@Labcode", Labcode ?? "");
                    command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@EventName, @EventUser, N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                    command[1].Parameters.AddWithValue("@EventName", this.eventname);
                    command[1].Parameters.AddWithValue("@EventUser", OnlineUser ?? "");
                    command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'IWorker',@EventColumnKey,'u')");
                    // The log key uses Code2, the code the row had before this update.
                    command[2].Parameters.AddWithValue("@EventColumnKey", "WHERE        (IWorker_Code = N'" + Esc(Code2) + "' and IWorker_LabCode=N'" + Esc(Labcode) + "')");
                    // A failed batch returns false at once, without reaching the Delete call or
                    // EndTransaction.
                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        return false;
                    }
                    // When the code was renamed, Delete is called for Code2 and Labcode before the
                    // transaction ends. Delete queues its own Event and EventLog rows with index
                    // 'd', and its bool result is not checked.
                    if (Code != Code2)
                    {
                        this.Delete(OnlineUser, Code2, Labcode);
                    }
                }
                // The method's result is EndTransaction's result, not the result of the update
                // batch.
                return DLSQLC.DLSQLC.EndTransaction();
            }
            catch
            {
                return false;
            }

        }
        /// <summary>
        /// Marks a row instead of removing it: DeleteDescribtion gets a fixed prefix followed by
        /// OnlineUser, and the IWorker row stays in the table. A null OnlineUser leaves only the
        /// prefix, while a null Code throws in ToString and returns false.
        /// </summary>
        public bool DeleteLogical(string OnlineUser, string Code, string Labcode)

        {

            try
            {
                this.eventname = "حذف دستگاهی به کد:" + Code.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                command[0] = new System.Data.SqlClient.SqlCommand("UPDATE IWorker SET DeleteDescribtion = @DeleteDescribtion WHERE        (IWorker_Code = @Code and IWorker_LabCode=@Labcode)");
                command[0].Parameters.AddWithValue("@DeleteDescribtion", "حذف شده توسط " + OnlineUser);
                command[0].Parameters.AddWithValue("@Code", Code ?? "");
                command[0].Parameters.AddWithValue("@Labcode", Labcode ?? "");
                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@EventName, @EventUser, N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                command[1].Parameters.AddWithValue("@EventName", this.eventname);
                command[1].Parameters.AddWithValue("@EventUser", OnlineUser ?? "");
                // The index is 'u' rather than 'd' because the row is updated, not removed.
                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'IWorker',@EventColumnKey,'u')");
                command[2].Parameters.AddWithValue("@EventColumnKey", "WHERE        (IWorker_Code = N'" + Esc(Code) + "' and IWorker_LabCode=N'" + Esc(Labcode) + "')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Removes the single row matching both code and lab, then logs it with index 'd'. Update
        /// also calls this method for the old code after a rename.
        /// </summary>
        public bool Delete(string OnlineUser, string Code, string Labcode)

        {

            try
            {
                // A null Code throws here, so the method returns false before any SQL is built.
                this.eventname = "حذف از کاربر آموزش دیده به کد " + Code.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                command[0] = new System.Data.SqlClient.SqlCommand("DELETE FROM IWorker WHERE        (IWorker_Code = @Code and IWorker_LabCode=@Labcode)");
                command[0].Parameters.AddWithValue("@Code", Code ?? "");
                command[0].Parameters.AddWithValue("@Labcode", Labcode ?? "");
                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@EventName, @EventUser, N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                command[1].Parameters.AddWithValue("@EventName", this.eventname);
                command[1].Parameters.AddWithValue("@EventUser", OnlineUser ?? "");
                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'IWorker',@EventColumnKey,'d')");
                command[2].Parameters.AddWithValue("@EventColumnKey", "WHERE        (IWorker_Code = N'" + Esc(Code) + "' and IWorker_LabCode=N'" + Esc(Labcode) + "')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// The where argument is appended verbatim after the source name. Pass "" for every row, or
        /// text that starts with a space and the WHERE keyword, for example " WHERE IWorker_ICode =
        /// N'5'".
        /// </summary>
        public System.Data.DataSet GetAllList(string OnlineUser, string where)
        {
            try
            {
                this.eventname = "گزارش گیری کل از کاربران آموزش دیده:";
                return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM IWorkerR" + where + "  ");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns at most one row: the one with the highest IWorker_Code among rows whose
        /// Laboratory_Code starts with Labcode. Within this class only GetNextCode calls it.
        /// </summary>
        private System.Data.DataSet GetAllListNext(string Labcode)
        {
            try
            {
                var parameters = new System.Collections.Generic.List<System.Data.SqlClient.SqlParameter>
                {
                    new System.Data.SqlClient.SqlParameter("@Labcode", Labcode ?? "")
                };
                return DLSQLC.DLSQLC.sqlselect("SELECT        top(1)* FROM            IWorkerR where  (Laboratory_Code like @Labcode + N'%' ) order by IWorker_Code desc", parameters);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// The code must match exactly, while the lab is a prefix match: Labcode "12" matches lab
        /// codes "12" and "123", and an empty Labcode matches every non-null lab code.
        /// </summary>
        public System.Data.DataSet GetKhastList(string Code,string Labcode)
        {
            try
            {
                var parameters = new System.Collections.Generic.List<System.Data.SqlClient.SqlParameter>
                {
                    new System.Data.SqlClient.SqlParameter("@Code", Code ?? ""),
                    new System.Data.SqlClient.SqlParameter("@Labcode", Labcode ?? "")
                };
                return DLSQLC.DLSQLC.sqlselect("SELECT   * FROM            IWorkerR WHERE        (IWorker_Code = @Code and Laboratory_Code Like @Labcode + N'%' )", parameters);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Lists every IWorkerR row for one instrument code, with the same prefix rule on the lab
        /// code as GetKhastList.
        /// </summary>
        public System.Data.DataSet GetInsWorkerList(string ICode, string Labcode)
        {
            try
            {
                var parameters = new System.Collections.Generic.List<System.Data.SqlClient.SqlParameter>
                {
                    new System.Data.SqlClient.SqlParameter("@ICode", ICode ?? ""),
                    new System.Data.SqlClient.SqlParameter("@Labcode", Labcode ?? "")
                };
                return DLSQLC.DLSQLC.sqlselect("SELECT   * FROM            IWorkerR WHERE        (IWorker_ICode = @ICode and Laboratory_Code like @Labcode + N'%' )", parameters);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// UserType is a prefix filter on IWorker_ISMaster; an empty UserType keeps every non-null
        /// value, so the result equals the two-argument overload apart from null ISMaster rows.
        /// </summary>
        public System.Data.DataSet GetInsWorkerList(string ICode, string Labcode, string UserType)
        {
            try
            {
                var parameters = new System.Collections.Generic.List<System.Data.SqlClient.SqlParameter>
                {
                    new System.Data.SqlClient.SqlParameter("@ICode", ICode ?? ""),
                    new System.Data.SqlClient.SqlParameter("@Labcode", Labcode ?? ""),
                    new System.Data.SqlClient.SqlParameter("@UserType", UserType ?? "")
                };
                return DLSQLC.DLSQLC.sqlselect("SELECT   * FROM            IWorkerR WHERE        (IWorker_ICode = @ICode and Laboratory_Code like @Labcode + N'%' and IWorker_ISMaster like @UserType + N'%')", parameters);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the same filters as the three-argument GetInsWorkerList but returns only six
        /// columns: personnel code and name, master flag, both dates and the IWorker code.
        /// </summary>
        public System.Data.DataSet GetInsWorkerShortList(string ICode, string Labcode, string UserType)
        {
            try
            {
                var parameters = new System.Collections.Generic.List<System.Data.SqlClient.SqlParameter>
                {
                    new System.Data.SqlClient.SqlParameter("@ICode", ICode ?? ""),
                    new System.Data.SqlClient.SqlParameter("@Labcode", Labcode ?? ""),
                    new System.Data.SqlClient.SqlParameter("@UserType", UserType ?? "")
                };
                return DLSQLC.DLSQLC.sqlselect("SELECT   IWorker_PersonelCode, PersonelName, IWorker_ISMaster, IWorker_StartDate, IWorker_EndDate,IWorker_Code FROM            IWorkerR WHERE        (IWorker_ICode = @ICode and Laboratory_Code like @Labcode + N'%' and IWorker_ISMaster like @UserType + N'%')", parameters);
            }
            catch
            {
                return null;
            }
        }

        private System.Data.DataSet GetKhastList(string Code,string Labcode, int option)
        {
            try
            {
                var parameters = new System.Collections.Generic.List<System.Data.SqlClient.SqlParameter>
                {
                    new System.Data.SqlClient.SqlParameter("@Code", Code ?? ""),
                    new System.Data.SqlClient.SqlParameter("@Labcode", Labcode ?? "")
                };
                if (option == 1)
                {//code
                    return DLSQLC.DLSQLC.sqlselect("SELECT * FROM            IWorker WHERE        (IWorker_Code = @Code and IWorker_LabCode like @Labcode + N'%' )", parameters);
                }
                else
                    if (option == 2)
                {//ICode
                    return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM            IWorker WHERE        (IWorker_ICode = @Code and IWorker_LabCode like @Labcode + N'%' )", parameters);
                }

                return null;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Code, labcode and serial are prefix matches, while type, Pcode, PName and IName match
        /// anywhere in the column. Any empty argument leaves its column unfiltered apart from
        /// excluding nulls. The lab filter applies to Instrument_LabCode, not Laboratory_Code.
        /// </summary>
        public System.Data.DataSet GetLikeKhastList(string Code,string labcode ,string serial, string IName, string PName, string Pcode, string type)
        {
            try
            {
                var parameters = new System.Collections.Generic.List<System.Data.SqlClient.SqlParameter>
                {
                    new System.Data.SqlClient.SqlParameter("@Code", Code ?? ""),
                    new System.Data.SqlClient.SqlParameter("@labcode", labcode ?? ""),
                    new System.Data.SqlClient.SqlParameter("@serial", serial ?? ""),
                    new System.Data.SqlClient.SqlParameter("@type", type ?? ""),
                    new System.Data.SqlClient.SqlParameter("@Pcode", Pcode ?? ""),
                    new System.Data.SqlClient.SqlParameter("@PName", PName ?? ""),
                    new System.Data.SqlClient.SqlParameter("@IName", IName ?? "")
                };
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM            IWorkerR WHERE        (IWorker_Code like @Code + N'%' and Instrument_LabCode like @labcode + N'%' and Instrument_SerialNo like @serial + N'%' and Instrument_Type like N'%' + @type + N'%' and IWorker_PersonelCode like N'%' + @Pcode + N'%' and Personel_Name like N'%' + @PName + N'%' and Instrument_Name like N'%' + @IName + N'%')", parameters);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Unlike most reads here, the lab code must match exactly, and only the code column is
        /// returned from the IWorker table.
        /// </summary>
        public System.Data.DataSet GetCodesByLab(string Labcode)
        {
            try
            {
                var parameters = new System.Collections.Generic.List<System.Data.SqlClient.SqlParameter>
                {
                    new System.Data.SqlClient.SqlParameter("@LabCode", Labcode ?? "")
                };
                return DLSQLC.DLSQLC.sqlselect("SELECT IWorker_Code FROM IWorker WHERE IWorker_LabCode = @LabCode", parameters);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Takes the single top row from GetAllListNext and returns the value in its first column
        /// plus one, as text.
        /// </summary>
        public string GetNextCode(string Labcode)
        {
            System.Data.DataSet lastRow = this.GetAllListNext(Labcode);
            long next = 0;
            // TOP(1) gives the loop at most one pass. If that row's first column is "41", next
            // becomes 42 and the result is "42"; with no rows, next stays 0 and the result is "0".
            for (int i = 0; i < lastRow.Tables[0].Rows.Count; i++)
            {
                if (System.Convert.ToInt64(lastRow.Tables[0].Rows[i][0].ToString()) >= next)
                    next = System.Convert.ToInt64(lastRow.Tables[0].Rows[i][0].ToString()) + 1;
            }

            return next.ToString();
        }

        /// <summary>
        /// Reports true only when exactly one row matches. Zero rows, several rows, or a null
        /// DataSet (whose Tables access throws and is caught) all give false.
        /// </summary>
        public bool IsIWorker(string Code, string Labcode)
        {
            try
            {
                // Option 1 matches the lab by prefix, so the same code in two labs sharing that
                // prefix yields two rows and returns false.
                if (this.GetKhastList(Code, Labcode, 1).Tables[0].Rows.Count == 1)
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
    }

    /// <summary>
    /// Controls attached to an instrument in a lab. Every write shares the AddParams, EventCmd and
    /// EventLogCmd helpers, and each write sends three commands: data change, Event, then EventLog.
    /// </summary>
    public class IControl
    {
        /// <summary>
        /// Used by EventCmd and EventLogCmd, which place values directly inside SQL string literals
        /// instead of passing parameters.
        /// </summary>
        private static string Esc(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

        /// <summary>
        /// No ToString is called on any argument, so nulls do not throw here; null iCode or
        /// controlKind simply add nothing to the event text.
        /// </summary>
        public bool insert(string onlineUser, string code, string labCode, string iCode,
            string controlKind, string level, string interval, string executor, string active, string note, string order)
        {
            try
            {
                string eventName = "ثبت کنترل دستگاه " + iCode + " نوع " + controlKind;
                var command = new System.Data.SqlClient.SqlCommand[3];
                command[0] = new System.Data.SqlClient.SqlCommand(
                    "INSERT INTO IControl (IControl_Code,IControl_LabCode,IControl_ICode,IControl_ControlKind,IControl_Level,IControl_Interval,IControl_Executor,IControl_Active,IControl_Note,IControl_Order) " +
                    "VALUES (@code,@lab,@icode,@kind,@level,@interval,@executor,@active,@note,@ord)");
                // AddParams supplies exactly the parameter names used in the VALUES list,
                // including @lab and @ord.
                AddParams(command[0], code, labCode, iCode, controlKind, level, interval, executor, active, note, order);
                command[1] = EventCmd(onlineUser, eventName);
                command[2] = EventLogCmd(code, labCode, "i");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        public bool Update(string onlineUser, string code, string labCode, string iCode,
            string controlKind, string level, string interval, string executor, string active, string note, string order, string oldCode)
        {
            try
            {
                string eventName = "ویرایش کنترل دستگاه " + iCode + " نوع " + controlKind;
                var command = new System.Data.SqlClient.SqlCommand[3];
                command[0] = new System.Data.SqlClient.SqlCommand(
                    "UPDATE IControl SET IControl_Code=@code,IControl_ICode=@icode,IControl_ControlKind=@kind,IControl_Level=@level,IControl_Interval=@interval,IControl_Executor=@executor,IControl_Active=@active,IControl_Note=@note,IControl_Order=@ord " +
                    "WHERE (IControl_Code=@old AND IControl_LabCode=@lab)");
                AddParams(command[0], code, labCode, iCode, controlKind, level, interval, executor, active, note, order);
                // @old is added after AddParams because only the UPDATE statement refers to it.
                command[0].Parameters.AddWithValue("@old", oldCode ?? "");
                command[1] = EventCmd(onlineUser, eventName);
                // The log key uses oldCode, the code the row had before the update.
                command[2] = EventLogCmd(oldCode, labCode, "u");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes the control matching code and lab exactly, then logs it with index 'd'.
        /// </summary>
        public bool Delete(string onlineUser, string code, string labCode)
        {
            try
            {
                string eventName = "حذف کنترل دستگاه کد " + code;
                var command = new System.Data.SqlClient.SqlCommand[3];
                command[0] = new System.Data.SqlClient.SqlCommand("DELETE FROM IControl WHERE (IControl_Code=@code AND IControl_LabCode=@lab)");
                command[0].Parameters.AddWithValue("@code", code ?? "");
                command[0].Parameters.AddWithValue("@lab", labCode ?? "");
                command[1] = EventCmd(onlineUser, eventName);
                command[2] = EventLogCmd(code, labCode, "d");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lists the controls of one instrument, sorted by IControl_Order and then by code; the lab
        /// must match exactly.
        /// </summary>
        public System.Data.DataSet GetInsList(string iCode, string labCode)
        {
            try
            {
                var parameters = new System.Collections.Generic.List<System.Data.SqlClient.SqlParameter>
                {
                    new System.Data.SqlClient.SqlParameter("@icode", iCode ?? ""),
                    new System.Data.SqlClient.SqlParameter("@lab", labCode ?? "")
                };
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM IControl WHERE (IControl_ICode=@icode AND IControl_LabCode=@lab) ORDER BY IControl_Order, IControl_Code", parameters);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the rows matching code and lab exactly; IsIControl counts them.
        /// </summary>
        public System.Data.DataSet GetKhastList(string code, string labCode)
        {
            try
            {
                var parameters = new System.Collections.Generic.List<System.Data.SqlClient.SqlParameter>
                {
                    new System.Data.SqlClient.SqlParameter("@code", code ?? ""),
                    new System.Data.SqlClient.SqlParameter("@lab", labCode ?? "")
                };
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM IControl WHERE (IControl_Code=@code AND IControl_LabCode=@lab)", parameters);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the top IControl_Code for the lab plus one; this considers only IControl codes,
        /// whereas IControlProgram.GetNextCode also includes program codes.
        /// </summary>
        public string GetNextCode(string labCode)
        {
            try
            {
                var parameters = new System.Collections.Generic.List<System.Data.SqlClient.SqlParameter>
                {
                    new System.Data.SqlClient.SqlParameter("@lab", labCode ?? "")
                };
                System.Data.DataSet ds = DLSQLC.DLSQLC.sqlselect("SELECT TOP(1) IControl_Code FROM IControl WHERE IControl_LabCode=@lab ORDER BY IControl_Code DESC", parameters);
                decimal max = 0m;
                // The checks short-circuit, so a null DataSet, a missing table or an empty table
                // skip the parse and fall through to "0".
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 &&
                    decimal.TryParse(Convert.ToString(ds.Tables[0].Rows[0][0]), out max))
                {
                    // The "0" format prints no decimals, so a top code of "17" yields "18".
                    return (max + 1m).ToString("0");
                }
            }
            catch
            {
            }
            // Reached on no rows, a value that does not parse as a decimal, or a caught exception;
            // each of these gives "0".
            return "0";
        }

        /// <summary>
        /// Has no try block; GetKhastList already returns null on failure, and the null check turns
        /// that into false. True requires exactly one row.
        /// </summary>
        public bool IsIControl(string code, string labCode)
        {
            System.Data.DataSet ds = this.GetKhastList(code, labCode);
            return ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count == 1;
        }

        /// <summary>
        /// Key fields default to "" while the other text fields become DBNull, so a null argument
        /// stores SQL NULL in those columns.
        /// </summary>
        private static void AddParams(System.Data.SqlClient.SqlCommand cmd, string code, string lab,
            string iCode, string kind, string level, string interval, string executor, string active, string note, string order)
        {
            cmd.Parameters.AddWithValue("@code", code ?? "");
            cmd.Parameters.AddWithValue("@lab", lab ?? "");
            cmd.Parameters.AddWithValue("@icode", iCode ?? (object)System.DBNull.Value);
            cmd.Parameters.AddWithValue("@kind", kind ?? (object)System.DBNull.Value);
            cmd.Parameters.AddWithValue("@level", level ?? (object)System.DBNull.Value);
            cmd.Parameters.AddWithValue("@interval", interval ?? (object)System.DBNull.Value);
            cmd.Parameters.AddWithValue("@executor", executor ?? (object)System.DBNull.Value);
            cmd.Parameters.AddWithValue("@active", active ?? (object)System.DBNull.Value);
            cmd.Parameters.AddWithValue("@note", note ?? (object)System.DBNull.Value);
            int ord;
            // Order must parse as an int: "3" gives 3, while null, "" or "abc" give 0.
            if (!int.TryParse(order, out ord)) ord = 0;
            cmd.Parameters.AddWithValue("@ord", ord);
        }

        /// <summary>
        /// The event name and user are escaped with Esc and inlined as N'' literals instead of
        /// parameters; a null user is stored as an empty string.
        /// </summary>
        private static System.Data.SqlClient.SqlCommand EventCmd(string onlineUser, string eventName)
        {
            return new System.Data.SqlClient.SqlCommand(
                "INSERT INTO Event (EventName, EventUser, EventDate, EventTime) VALUES (N'" + Esc(eventName) + "', N'" + Esc(onlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
        }

        /// <summary>
        /// The WHERE text is itself inside an SQL literal, so its inner quotes are doubled in C#.
        /// With code "12" and lab "L1", the stored text reads WHERE (IControl_Code = N'12' and
        /// IControl_LabCode=N'L1').
        /// </summary>
        private static System.Data.SqlClient.SqlCommand EventLogCmd(string code, string labCode, string cmdIndex)
        {
            string where = "WHERE        (IControl_Code = N''" + Esc(code) + "'' and IControl_LabCode=N''" + Esc(labCode) + "'')";
            return new System.Data.SqlClient.SqlCommand(
                "INSERT INTO EventLog (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES (0,0,'IControl',N'" + where + "',N'" + cmdIndex + "')");
        }
    }

    /// <summary>
    /// Control programs for an instrument, plus the level rows in IControlProgramLevel that belong
    /// to each program. The update and delete methods also change those level rows so they stay
    /// tied to their program code.
    /// </summary>
    public class IControlProgram
    {
        private static string Esc(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Queues the program row, the Event row and the EventLog row with index 'i'; no level rows
        /// are written here, because ReplaceLevels handles them.
        /// </summary>
        public bool Insert(string onlineUser, string code, string labCode, string iCode,
            string name, string controlKind, string interval, string executor, string active, string note, string order)
        {
            try
            {
                string eventName = "ثبت برنامه کنترل دستگاه " + iCode + " نام " + name;
                var command = new System.Data.SqlClient.SqlCommand[3];
                command[0] = new System.Data.SqlClient.SqlCommand(
                    "INSERT INTO IControlProgram (IControlProgram_Code,IControlProgram_LabCode,IControlProgram_ICode,IControlProgram_Name,IControlProgram_ControlKind,IControlProgram_Interval,IControlProgram_Executor,IControlProgram_Active,IControlProgram_Note,IControlProgram_Order) " +
                    "VALUES (@code,@lab,@icode,@name,@kind,@interval,@executor,@active,@note,@ord)");
                // name is passed on to AddParams, which stores a null name as "" rather than NULL.
                AddParams(command[0], code, labCode, iCode, name, controlKind, interval, executor, active, note, order);
                command[1] = EventCmd(onlineUser, eventName);
                command[2] = EventLogCmd(code, labCode, "i");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Besides renaming the program from oldCode to code, this sends a fourth command that
        /// moves the program's level rows to the new code.
        /// </summary>
        public bool Update(string onlineUser, string code, string labCode, string iCode,
            string name, string controlKind, string interval, string executor, string active, string note, string order, string oldCode)
        {
            try
            {
                string eventName = "ویرایش برنامه کنترل دستگاه " + iCode + " نام " + name;
                var command = new System.Data.SqlClient.SqlCommand[4];
                command[0] = new System.Data.SqlClient.SqlCommand(
                    "UPDATE IControlProgram SET IControlProgram_Code=@code,IControlProgram_ICode=@icode,IControlProgram_Name=@name,IControlProgram_ControlKind=@kind,IControlProgram_Interval=@interval,IControlProgram_Executor=@executor,IControlProgram_Active=@active,IControlProgram_Note=@note,IControlProgram_Order=@ord " +
                    "WHERE (IControlProgram_Code=@old AND IControlProgram_LabCode=@lab)");
                AddParams(command[0], code, labCode, iCode, name, controlKind, interval, executor, active, note, order);
                command[0].Parameters.AddWithValue("@old", oldCode ?? "");
                command[1] = EventCmd(onlineUser, eventName);
                command[2] = EventLogCmd(oldCode, labCode, "u");
                // Runs after the program update in the same array, so levels keep pointing at the
                // program when its code changes; when code equals oldCode, it rewrites the same
                // value.
                command[3] = new System.Data.SqlClient.SqlCommand("UPDATE IControlProgramLevel SET IControlProgramLevel_ProgramCode=@code WHERE (IControlProgramLevel_ProgramCode=@old AND IControlProgramLevel_LabCode=@lab)");
                command[3].Parameters.AddWithValue("@code", code ?? "");
                command[3].Parameters.AddWithValue("@old", oldCode ?? "");
                command[3].Parameters.AddWithValue("@lab", labCode ?? "");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Level rows are deleted first and the program row second, so no level is left referring
        /// to a program code that no longer exists.
        /// </summary>
        public bool Delete(string onlineUser, string code, string labCode)
        {
            try
            {
                string eventName = "حذف برنامه کنترل کد " + code;
                var command = new System.Data.SqlClient.SqlCommand[4];
                command[0] = new System.Data.SqlClient.SqlCommand("DELETE FROM IControlProgramLevel WHERE (IControlProgramLevel_ProgramCode=@code AND IControlProgramLevel_LabCode=@lab)");
                command[0].Parameters.AddWithValue("@code", code ?? "");
                command[0].Parameters.AddWithValue("@lab", labCode ?? "");
                command[1] = new System.Data.SqlClient.SqlCommand("DELETE FROM IControlProgram WHERE (IControlProgram_Code=@code AND IControlProgram_LabCode=@lab)");
                command[1].Parameters.AddWithValue("@code", code ?? "");
                command[1].Parameters.AddWithValue("@lab", labCode ?? "");
                command[2] = EventCmd(onlineUser, eventName);
                command[3] = EventLogCmd(code, labCode, "d");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lists an instrument's programs ordered by IControlProgram_Order and then by code, with
        /// the lab matched exactly.
        /// </summary>
        public System.Data.DataSet GetInsList(string iCode, string labCode)
        {
            try
            {
                var parameters = new System.Collections.Generic.List<System.Data.SqlClient.SqlParameter>
                {
                    new System.Data.SqlClient.SqlParameter("@icode", iCode ?? ""),
                    new System.Data.SqlClient.SqlParameter("@lab", labCode ?? "")
                };
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM IControlProgram WHERE (IControlProgram_ICode=@icode AND IControlProgram_LabCode=@lab) ORDER BY IControlProgram_Order, IControlProgram_Code", parameters);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Exact match on code and lab; IsIControlProgram relies on this result.
        /// </summary>
        public System.Data.DataSet GetKhastList(string code, string labCode)
        {
            try
            {
                var parameters = new System.Collections.Generic.List<System.Data.SqlClient.SqlParameter>
                {
                    new System.Data.SqlClient.SqlParameter("@code", code ?? ""),
                    new System.Data.SqlClient.SqlParameter("@lab", labCode ?? "")
                };
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM IControlProgram WHERE (IControlProgram_Code=@code AND IControlProgram_LabCode=@lab)", parameters);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True only when exactly one program row matches; a null DataSet gives false.
        /// </summary>
        public bool IsIControlProgram(string code, string labCode)
        {
            System.Data.DataSet ds = this.GetKhastList(code, labCode);
            return ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count == 1;
        }

        /// <summary>
        /// Program codes and control codes share one numbering per lab, because the union takes the
        /// top code from both tables.
        /// </summary>
        public string GetNextCode(string labCode)
        {
            try
            {
                var parameters = new System.Collections.Generic.List<System.Data.SqlClient.SqlParameter>
                {
                    new System.Data.SqlClient.SqlParameter("@lab", labCode ?? "")
                };
                // If the top code across both tables in the lab is 9, whichever table it came
                // from, the result is "10".
                System.Data.DataSet ds = DLSQLC.DLSQLC.sqlselect("SELECT TOP(1) Code FROM ( SELECT IControlProgram_Code AS Code FROM IControlProgram WHERE IControlProgram_LabCode=@lab UNION ALL SELECT IControl_Code FROM IControl WHERE IControl_LabCode=@lab) t ORDER BY Code DESC", parameters);
                decimal max = 0m;
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 &&
                    decimal.TryParse(Convert.ToString(ds.Tables[0].Rows[0][0]), out max))
                {
                    // The "0" format drops decimals, so the result is a whole number as text.
                    return (max + 1m).ToString("0");
                }
            }
            catch
            {
            }
            // Reached when there are no rows, the value does not parse as a decimal, or an
            // exception is caught.
            return "0";
        }

        /// <summary>
        /// Replaces every level of a program in a single batch: one delete, one insert per
        /// non-blank entry, then the Event and EventLog rows. A null or empty list therefore just
        /// clears all levels of the program.
        /// </summary>
        public bool ReplaceLevels(string onlineUser, string programCode, string labCode,
            System.Collections.Generic.IList<string> levels, string active)
        {
            try
            {
                string eventName = "سطوح برنامه کنترل " + programCode;
                System.Collections.Generic.List<System.Data.SqlClient.SqlCommand> commands = new System.Collections.Generic.List<System.Data.SqlClient.SqlCommand>();
                // Deleting first means that levels missing from the new list disappear and no
                // level from the old set is left duplicated.
                System.Data.SqlClient.SqlCommand del = new System.Data.SqlClient.SqlCommand("DELETE FROM IControlProgramLevel WHERE IControlProgramLevel_ProgramCode=@code AND IControlProgramLevel_LabCode=@lab");
                del.Parameters.AddWithValue("@code", programCode ?? "");
                del.Parameters.AddWithValue("@lab", labCode ?? "");
                commands.Add(del);
                if (levels != null)
                {
                    foreach (string lvl in levels)
                    {
                        // Null, empty or whitespace entries are skipped, so they add no level row.
                        if (string.IsNullOrWhiteSpace(lvl)) continue;
                        System.Data.SqlClient.SqlCommand ins = new System.Data.SqlClient.SqlCommand(
                            "INSERT INTO IControlProgramLevel (IControlProgramLevel_ProgramCode,IControlProgramLevel_LabCode,IControlProgramLevel_Level,IControlProgramLevel_Active) VALUES (@code,@lab,@level,@active)");
                        ins.Parameters.AddWithValue("@code", programCode ?? "");
                        ins.Parameters.AddWithValue("@lab", labCode ?? "");
                        string[] levelActive = lvl.Split('|'); // "level" or "level|active", a level's own active flag
                        // Only the level part is trimmed; for "2 | 0" the level is "2" and the
                        // active flag is " 0".
                        ins.Parameters.AddWithValue("@level", levelActive[0].Trim());
                        // Because ?? binds tighter than ?:, "3|0" stores active "0", while "3"
                        // falls back to the active argument, or "1" when that is null. For
                        // "3|1|x", only "1" is read.
                        ins.Parameters.AddWithValue("@active", levelActive.Length > 1 ? levelActive[1] : active ?? "1");
                        commands.Add(ins);
                    }
                }
                commands.Add(EventCmd(onlineUser, eventName));
                // The log row names IControlProgramLevel with index 'u', even when the batch only
                // deleted levels.
                commands.Add(EventLogLevelCmd(programCode, labCode, "u"));
                return DLSQLC.DLSQLC.ExecuteSql(commands.ToArray());
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the program's level rows sorted by IControlProgramLevel_Level, with code and lab
        /// matched exactly.
        /// </summary>
        public System.Data.DataSet GetLevels(string programCode, string labCode)
        {
            try
            {
                var parameters = new System.Collections.Generic.List<System.Data.SqlClient.SqlParameter>
                {
                    new System.Data.SqlClient.SqlParameter("@code", programCode ?? ""),
                    new System.Data.SqlClient.SqlParameter("@lab", labCode ?? "")
                };
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM IControlProgramLevel WHERE (IControlProgramLevel_ProgramCode=@code AND IControlProgramLevel_LabCode=@lab) ORDER BY IControlProgramLevel_Level", parameters);
            }
            catch
            {
                return null;
            }
        }

        private static void AddParams(System.Data.SqlClient.SqlCommand cmd, string code, string lab,
            string iCode, string name, string kind, string interval, string executor, string active, string note, string order)
        {
            cmd.Parameters.AddWithValue("@code", code ?? "");
            cmd.Parameters.AddWithValue("@lab", lab ?? "");
            cmd.Parameters.AddWithValue("@icode", iCode ?? (object)System.DBNull.Value);
            cmd.Parameters.AddWithValue("@name", name ?? "");
            cmd.Parameters.AddWithValue("@kind", kind ?? (object)System.DBNull.Value);
            cmd.Parameters.AddWithValue("@interval", interval ?? (object)System.DBNull.Value);
            cmd.Parameters.AddWithValue("@executor", executor ?? (object)System.DBNull.Value);
            cmd.Parameters.AddWithValue("@active", active ?? (object)System.DBNull.Value);
            cmd.Parameters.AddWithValue("@note", note ?? (object)System.DBNull.Value);
            int ord;
            if (!int.TryParse(order, out ord)) ord = 0;
            cmd.Parameters.AddWithValue("@ord", ord);
        }

        /// <summary>
        /// Built the same way as IControl.EventCmd: escaped, inlined literals with the culture's
        /// short date and time.
        /// </summary>
        private static System.Data.SqlClient.SqlCommand EventCmd(string onlineUser, string eventName)
        {
            return new System.Data.SqlClient.SqlCommand(
                "INSERT INTO Event (EventName, EventUser, EventDate, EventTime) VALUES (N'" + Esc(eventName) + "', N'" + Esc(onlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
        }

        /// <summary>
        /// The quotes are doubled as in IControl.EventLogCmd. With code "5" and lab "L1", the
        /// stored text is WHERE (IControlProgram_Code = N'5' and IControlProgram_LabCode=N'L1').
        /// </summary>
        private static System.Data.SqlClient.SqlCommand EventLogCmd(string code, string labCode, string cmdIndex)
        {
            string where = "WHERE        (IControlProgram_Code = N''" + Esc(code) + "'' and IControlProgram_LabCode=N''" + Esc(labCode) + "'')";
            return new System.Data.SqlClient.SqlCommand(
                "INSERT INTO EventLog (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES (0,0,'IControlProgram',N'" + where + "',N'" + cmdIndex + "')");
        }

        /// <summary>
        /// Keys the log on the levels' program code and lab, so one row covers every level that
        /// ReplaceLevels deleted or inserted.
        /// </summary>
        private static System.Data.SqlClient.SqlCommand EventLogLevelCmd(string code, string labCode, string cmdIndex)
        {
            string where = "WHERE        (IControlProgramLevel_ProgramCode = N''" + Esc(code) + "'' and IControlProgramLevel_LabCode=N''" + Esc(labCode) + "'')";
            return new System.Data.SqlClient.SqlCommand(
                "INSERT INTO EventLog (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES (0,0,'IControlProgramLevel',N'" + where + "',N'" + cmdIndex + "')");
        }
    }
}
