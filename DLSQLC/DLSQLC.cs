/*
 * Provides static helpers for SQL Server: queries, transactional writes, and database maintenance
 * such as backup, restore, create, attach, detach and drop. Most members share one static
 * connection, `con`, which `init` replaces; the per-call query overloads build their own
 * connections from `Conection` or from a string the caller passes. Failures are mostly caught
 * rather than thrown; the message goes into `Error`, which `ErrorHandle` returns. Writes either
 * run at once inside one database transaction, or are queued between `BeginTransaction` and the
 * outermost `EndTransaction` and then run together by `RunCommands`. Command text and errors are
 * appended to `DBevent.renvarel` and `errorlog.txt` in the process's current directory.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Collections.Generic;

namespace DLSQLC
{
    /// <summary>
    /// All state below is static, except `suppressEventLog`, which is per thread. Every caller in
    /// the process therefore shares one connection, one queue, one nesting counter and one error
    /// text.
    /// </summary>
    public class DLSQLC
    {
        /// <summary>
        /// Normalized connection string stored by `init`. Until `init` succeeds it is empty, so the
        /// overloads that build a connection from it fail, and that failure is caught into `Error`.
        /// </summary>
        private static string Conection    = string.Empty;
        private static string Command      = string.Empty;
        /// <summary>
        /// Separator for `ExecuteSql(string)`. Every pipe character splits the text, including a
        /// pipe inside a quoted SQL literal.
        /// </summary>
        private static char   spliter      = Convert.ToChar("|");
        /// <summary>
        /// Shared connection used by `Run`, `RunLines`, `RunCommands`, `RunScript`,
        /// `sqlselect(SqlCommand)`, the scalar helpers, `InsertDataTable` and `runstoreproc`.
        /// `init` replaces this object without closing the old one.
        /// </summary>
        private static SqlConnection con  = new SqlConnection("Data Source=sqlserver.example;Initial Catalog=LabWebService;User Id=YOUR_USER;Password=YOUR_PASSWORD;");
        /// <summary>
        /// Server name used to build the integrated-security connection strings for maintenance.
        /// "." means the local default instance. `init` copies it from the connection string's Data
        /// Source.
        /// </summary>
        private static string server       = ".";
        /// <summary>
        /// Fallback database name for `GetDatabaseName`. `init`, `CreateDataBase` and
        /// `DeleteDataBase` each overwrite it.
        /// </summary>
        private static string DataBaseName = "";

        /// <summary>
        /// Command object reused by `Run`, which takes its text from the `Command` field.
        /// </summary>
        private static SqlCommand   com       = new SqlCommand();
        /// <summary>
        /// Queue of commands collected while `BeginTran` is true. `SetTCom` appends to it, and the
        /// outermost `EndTransaction` hands it to `RunCommands`.
        /// </summary>
        private static SqlCommand[] TCom      = new SqlCommand[0];
        /// <summary>
        /// Array that `RunCommands` executes. The caller sets it just before each call.
        /// </summary>
        private static SqlCommand[] sqlcommand;
        /// <summary>
        /// Statements produced by splitting the text given to `ExecuteSql(string)`; `RunLines` runs
        /// them in order.
        /// </summary>
        private static string[]     CLine;
        private static SqlTransaction transaction;

        /// <summary>
        /// `BeginTran` is true while calls are being queued. `tranopen` counts how deeply
        /// `BeginTransaction` calls are nested.
        /// </summary>
        private static bool   BeginTran = false;
        private static int    tranopen  = 0;
        /// <summary>
        /// Last error text. Some members overwrite it and others append with +=. A successful call
        /// never clears it.
        /// </summary>
        private static string Error     = "";

        private string connectionstring = "Data Source=sqlserver.example;Initial Catalog=LabWebService;User Id=YOUR_USER;Password=YOUR_PASSWORD;";

        // ------------------------------------------------------------------
        // Thread-scoped flag to suppress EventLog insert commands
        // ------------------------------------------------------------------
        [System.ThreadStatic]
        private static bool suppressEventLog = false;

        /// <summary>
        /// The flag is thread-static, so it only affects `RunCommands` running on the thread that
        /// set it. Queued commands run on whichever thread calls the outermost `EndTransaction`, so
        /// the flag must be set on that thread.
        /// </summary>
        public static void SetSuppressEventLog(bool value)
        {
            suppressEventLog = value;
        }

        /// <summary>
        /// Leading whitespace is trimmed and case is ignored. "  insert into eventlog(...)"
        /// matches. "INSERT INTO [EventLog]" does not, and neither does "INSERT EventLog", which
        /// has no INTO.
        /// </summary>
        private static bool IsEventLogInsert(string commandText)
        {
            return commandText != null &&
                   commandText.TrimStart().StartsWith("INSERT INTO EventLog",
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Wraps the name in brackets and doubles any closing bracket, so a]b becomes [a]]b] and
        /// null becomes []. The result is used wherever a database name is put into DDL text.
        /// </summary>
        private static string QuoteName(string name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Doubles single quotes but adds no surrounding quotes, so callers supply them: O'Neil
        /// becomes O''Neil inside N'...'.
        /// </summary>
        private static string QuoteString(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Appends one line: the long time, a colon, the millisecond count without zero padding,
        /// five spaces, then the text. At 5 ms past the second the line shows ":5". Any I/O failure
        /// is ignored, so logging never interrupts the caller.
        /// </summary>
        public static void addEvent(string Event)
        {
            try
            {
                if (!File.Exists("DBevent.renvarel"))
                {
                    File.Create("DBevent.renvarel").Dispose();
                }
                string[] T = { DateTime.Now.ToLongTimeString() + ":" + DateTime.Now.Millisecond.ToString() + "     " + Event };
                File.AppendAllLines("DBevent.renvarel", T);
            }
            catch
            {
            }
        }

        /// <summary>
        /// اجرای دستور و بازگشت نتایج بصورت جداول داده
        /// </summary>
        /// <param name="connection">رشته اتصال</param>
        /// <param name="command">دستور اجرا با ساختار سلکت</param>
        /// <returns></returns>
        public static DataSet sqlselect(string connection, string command)
        {
            // Uses its own connection built from the given string rather than the shared one. The
            // DataSet is always returned; after a failure it holds whatever `Fill` loaded before
            // the error, often nothing.
            DataSet Grid = null;
            Grid = new DataSet();
            try
            {
                addEvent(command);
                // This local `con` hides the static field, so the shared connection is not touched
                // here.
                System.Data.SqlClient.SqlConnection con = new System.Data.SqlClient.SqlConnection(connection);
                if (con.State != ConnectionState.Open)
                {
                    con.Open();
                }
                System.Data.SqlClient.SqlCommand com = new System.Data.SqlClient.SqlCommand();
                com.Connection = con;
                com.CommandText = command;
                System.Data.SqlClient.SqlDataAdapter adp = new System.Data.SqlClient.SqlDataAdapter();
                adp.SelectCommand = com;
                com.CommandText = command;
                adp.Fill(Grid);

                con.Close();
                con.Dispose();
            }
            catch (Exception e)
            {
                addEvent(e.Message);
                Error = e.Message;
                // The command and the message are appended with no newline between them or after
                // them.
                File.AppendAllText("errorlog.txt", command);
                File.AppendAllText("errorlog.txt", Error);
            }
            return Grid;
        }


        /// <summary>
        /// Parameterized select on a new connection built from `Conection`. Each dictionary key is
        /// used as the parameter name, and a null value is sent as DBNull. On failure an empty
        /// table is returned and only `Error` is set; nothing is written to the log files.
        /// </summary>
        public static DataTable SqlSelect(string query, Dictionary<string, object> parameters = null)
        {
            DataTable dataTable = new DataTable();

            try
            {
                using (SqlConnection connection = new SqlConnection(Conection))
                {
                    using (SqlCommand command = new SqlCommand(query, connection))
                    {
                        if (parameters != null)
                        {
                            foreach (var param in parameters)
                            {
                                command.Parameters.AddWithValue(param.Key, param.Value ?? DBNull.Value);
                            }
                        }

                        using (SqlDataAdapter adapter = new SqlDataAdapter(command))
                        {
                            connection.Open();
                            adapter.Fill(dataTable);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Error = ex.Message;
            }

            return dataTable;
        }


        /// <summary>
        /// `sqlselect("...")` with one string binds here rather than to the `params` or
        /// optional-list overloads, because C# prefers a candidate that needs neither expanded
        /// params nor default arguments. This version logs the command before it runs and logs both
        /// command and message to `errorlog.txt` on failure.
        /// </summary>
        public static DataSet sqlselect(string command)
        {
            DataSet result = new DataSet();  // Initialize result properly

            try
            {
                addEvent(command);

                using (SqlConnection connection = new SqlConnection(Conection))
                {
                    using (SqlCommand cmd = new SqlCommand(command, connection))
                    {
                        using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
                        {
                            connection.Open();
                            adapter.Fill(result);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                addEvent(ex.Message);
                File.AppendAllText("errorlog.txt", command + Environment.NewLine);
                File.AppendAllText("errorlog.txt", ex.Message + Environment.NewLine);
                Error = ex.Message;
            }

            return result;  // Return the DataSet, even if it's empty
        }



        /// <summary>
        /// A call with just two strings binds to the two-string overload above, not here. A
        /// `SqlParameter` stays owned by this command's collection, so passing the same parameter
        /// objects to a second command later raises an exception, which that call catches into
        /// `Error`.
        /// </summary>
        public static DataSet sqlselect(string connection, string command, params SqlParameter[] parameters)
        {
            DataSet result = new DataSet();  // Initialize result properly

            try
            {
                using (SqlConnection conn = new SqlConnection(connection))
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand(command, conn))
                    {
                        if (parameters != null && parameters.Length > 0)
                        {
                            cmd.Parameters.AddRange(parameters.ToArray());
                        }

                        new SqlDataAdapter(cmd).Fill(result);
                    }
                }
            }
            catch (Exception ex)
            {
                Error = ex.Message;
            }

            return result;  // Return the DataSet, even if it's empty
        }

        /// <summary>
        /// Same as the array version, but the parameters come in a list. The same rule on reusing
        /// parameter objects applies.
        /// </summary>
        public static DataSet sqlselect(string connection, string command, List<SqlParameter> parameters = null)
        {
            DataSet result = new DataSet();  // Initialize result properly

            try
            {
                using (SqlConnection conn = new SqlConnection(connection))
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand(command, conn))
                    {
                        if (parameters != null && parameters.Count > 0)
                        {
                            cmd.Parameters.AddRange(parameters.ToArray());
                        }

                        new SqlDataAdapter(cmd).Fill(result);
                    }
                }
            }
            catch (Exception ex)
            {
                Error = ex.Message;
            }

            return result;
        }

        // SQL Select with SqlParameters
        public static DataTable sqlselect(string command, params SqlParameter[] parameters)
        {
            DataTable Grid = new DataTable();

            try
            {
                using (SqlConnection con = new SqlConnection(Conection))
                {
                    using (SqlCommand cmd = new SqlCommand(command, con))
                    {
                        if (parameters != null && parameters.Length > 0)
                        {
                            cmd.Parameters.AddRange(parameters.ToArray());
                        }

                        using (SqlDataAdapter adp = new SqlDataAdapter(cmd))
                        {
                            con.Open();
                            adp.Fill(Grid);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Error = e.Message;
            }

            return Grid;
        }

        // Select a table based on parameters and command
        public static DataSet sqlselect(string command, List<SqlParameter> parameters = null)
        {
            DataSet Grid = new DataSet();
            try
            {
                using (SqlConnection con = new SqlConnection(Conection))
                {
                    using (SqlCommand cmd = new SqlCommand(command, con))
                    {
                        // Add parameters if provided
                        if (parameters != null && parameters.Count > 0)
                        {
                            cmd.Parameters.AddRange(parameters.ToArray());
                        }

                        using (SqlDataAdapter adp = new SqlDataAdapter(cmd))
                        {
                            adp.Fill(Grid);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Error = e.Message;
            }

            return Grid;
        }

        /// <summary>
        /// اجرای دستور و بازگشت نتایج بصورت جداول داده
        /// </summary>
        /// <param name="command">دستور اجرا با ساختار سلکت</param>
        /// <returns></returns>
        public static DataSet sqlselect(SqlCommand command)
        {
            DataSet Grid = null;
            Grid = new DataSet();
            try
            {
                if (con.State != ConnectionState.Open)
                {
                    con.Open();
                }
                command.Connection = con;
                System.Data.SqlClient.SqlDataAdapter adp = new System.Data.SqlClient.SqlDataAdapter(command);
                adp.Fill(Grid);
                con.Close();
            }
            catch (Exception e)
            {
                con.Close();
                Error = e.Message;
            }
            return Grid;
        }

        /// <summary>
        /// اجرا جرای پرس و جو
        /// </summary>
        /// <returns></returns>
        public object ExecuteScalarQuery(string command, List<SqlParameter> parameters = null)
        {
            try
            {
                // Open connection if it's not open
                if (con.State != ConnectionState.Open)
                {
                    con.Open();
                }

                // Create the SqlCommand object
                using (SqlCommand cmd = new SqlCommand(command, con))
                {
                    // Add parameters if provided
                    if (parameters != null && parameters.Count > 0)
                    {
                        cmd.Parameters.AddRange(parameters.ToArray());
                    }

                    // Execute the command and return the result
                    return cmd.ExecuteScalar();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                return null;
            }
        }

        // Select data based on query and parameters, using SqlCommand
        public object ExecuteScalarQuery(SqlCommand command, List<SqlParameter> parameters = null)
        {
            try
            {
                // Open connection if it's not open
                if (con.State != ConnectionState.Open)
                {
                    con.Open();
                }

                command.Connection = con;

                // Add parameters if provided
                if (parameters != null && parameters.Count > 0)
                {
                    command.Parameters.AddRange(parameters.ToArray());
                }

                // Execute the command and return the result
                return command.ExecuteScalar();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                return null;
            }
        }


        /// <summary>
        /// آغاز دیتا بیس
        /// </summary>
        /// <param name="conection">رشته اتصال</param>
        /// <returns></returns>
        public static bool init(string conection)
        {
            try
            {
                SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder(conection);
                // Any occurrence of "Timeout", in any case, keeps the caller's value. "Connect
                // Timeout=30" stays 30; a string with no timeout gets 8 seconds.
                if (conection.IndexOf("Timeout", StringComparison.OrdinalIgnoreCase) < 0)
                    csb.ConnectTimeout = 8;
                Conection = csb.ConnectionString;
                con = new SqlConnection(Conection);
                // An empty Data Source falls back to ".", so later maintenance connections target
                // the local default instance.
                server = string.IsNullOrEmpty(csb.DataSource) ? "." : csb.DataSource;
                DataBaseName = csb.InitialCatalog ?? "";
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// `con.Database` gives the Initial Catalog while the connection is closed and the current
        /// database while it is open. The `DataBaseName` field is only used when that value is
        /// empty.
        /// </summary>
        private static string GetDatabaseName()
        {
            if (con.Database != "")
            {
                return con.Database;
            }
            else
            {
                return DataBaseName ?? "";
            }
        }

        /// <summary>
        /// سرور دیتابیس فعلی از رشته اتصال
        /// </summary>
        private static string GetDatabaseServer()
        {
            try
            {
                if (con != null && !string.IsNullOrEmpty(con.DataSource))
                    return con.DataSource;
            }
            catch { }
            return server ?? ".";
        }

        /// <summary>
        /// بستن ارتباط با دیتا بیس
        /// </summary>
        public static void closeConection()
        {
            con.Close();
            con.Dispose();
        }

        /// <summary>
        /// ارسال ارتباط مورد نظر
        /// </summary>
        /// <returns></returns>
        public static SqlConnection GetConection()
        {
            return con;
        }

        /// <summary>
        /// دریافت رشته اتصال
        /// </summary>
        /// <returns></returns>
        public static string GetConectionString()
        {
            return con.ConnectionString;
        }

        /// <summary>
        /// اجرا
        /// </summary>
        /// <returns></returns>
        private static bool Run()
        {
            bool result = false;

            if (con.State!=ConnectionState.Open)
            {
                con.Open();
            }
            com.Connection = con;
            try
            {
                com.CommandText = Command;
                

                addEvent(com.CommandText);
                com.ExecuteNonQuery();
                result = true;
            }
            catch (Exception e)
            {
                Error = e.Message;
                addEvent(e.Message);
                File.AppendAllText("errorlog.txt", Error);
            }
            con.Close();
            return result;
        }

        /// <summary>
        /// اجرا
        /// </summary>
        /// <returns></returns>
        private static bool RunLines()
        {
            bool result = false;

            if (con.State != ConnectionState.Open)
            {
                con.Open();
            }
            SqlCommand command = new SqlCommand();
            SqlTransaction transaction;
            transaction = con.BeginTransaction("sqlTransaction");
            command.Connection = con;
            command.Transaction = transaction;

            int i = 0;

            try
            {
                for (i = 0; i < CLine.Length; i++)
                {
                    command.CommandText = CLine[i];
                    addEvent(command.CommandText);
                    command.ExecuteNonQuery();
                }
                transaction.Commit();

                result = true;
            }
            catch (Exception e)
            {
                Error = e.Message;
                try
                {
                    transaction.Rollback();
                }
                catch (Exception rbExc)
                {
                    Error += rbExc.Message;
                    addEvent(e.Message);
                    Console.WriteLine("Rollback Exception Type: {0}", rbExc.GetType());
                    Console.WriteLine("  Message: {0}", rbExc.Message);
                    con.Close();
                }
                // `i` is the index of the statement that threw, so the logged text is the one that
                // failed.
                File.AppendAllText("errorlog.txt", CLine[i]);
                File.AppendAllText("errorlog.txt", Error);
                con.Close();
            }
            con.Close();
            File.AppendAllText("errorlog.txt", Error);
            return result;
        }

        /// <summary>
        /// Runs `sqlcommand` inside one transaction. Each command is attached to `con` and that
        /// transaction, and stays attached after the call. An error while opening or starting the
        /// transaction falls to the outer catch and returns false. Example: [A, INSERT INTO
        /// EventLog…, B] with suppression on commits A and B together, and the log insert is never
        /// sent.
        /// </summary>
        private static bool RunCommands()
        {
            bool result = false;
            try
            {
                if (con.State != ConnectionState.Open)
                {
                    con.Open();
                }
                SqlCommand command = new SqlCommand();
                SqlTransaction transaction;
                transaction = con.BeginTransaction("sqlTransaction");
                command.Connection = con;
                command.Transaction = transaction;
                
                int i = 0;

                try
                {
                    for (i = 0; i < sqlcommand.Length; i++)
                    {
                        // Every command is logged here, including the ones the checks below skip.
                        addEvent(sqlcommand[i].CommandText);

                        // When connected to the demo database, commands touching the event tables are not run
                        if (GetDatabaseName() == "LordetroLabDemo" && (sqlcommand[i].CommandText.Contains("Event") || sqlcommand[i].CommandText.Contains("EventLog")))
                        {
                            // Skip this command on the demo database
                        }
                        else if (suppressEventLog && IsEventLogInsert(sqlcommand[i].CommandText))
                        {
                            // EventLog inserts are suppressed on this thread – skip it here
                        }
                        else
                        {
                            if (con.State != ConnectionState.Open)
                            {
                                con.Open();
                            }
                            sqlcommand[i].Connection = con;
                            sqlcommand[i].Transaction = transaction;
                            sqlcommand[i].ExecuteNonQuery();
                        }
                    }
                    // The commit happens only after every command has run or been skipped. One
                    // failure rolls back every command executed earlier in this call.
                    transaction.Commit();
                    result = true;
                }
                catch (Exception e)
                {
                    Error = e.Message;
                    // Logs the text of the command at index `i`, which is the one that threw.
                    File.AppendAllText("errorlog.txt", sqlcommand[i].CommandText);

                    addEvent(e.Message);
                    try
                    {
                       
                        transaction.Rollback();
                    }
                    catch (Exception rbExc)
                    {
                        addEvent(rbExc.Message);
                        Error += rbExc.Message;
                        Console.WriteLine("Rollback Exception Type: {0}", rbExc.GetType());
                        Console.WriteLine("  Message: {0}", rbExc.Message);
                        con.Close();
                    }

                    con.Close();
                }
                con.Close();
            }
            catch (Exception e)
            {
                Error = e.Message;
            }

            con.Close();
            File.AppendAllText("errorlog.txt", Error);
            return result;
        }

        /// <summary>
        /// Executes each statement in a .sql script file within a single transaction.
        /// GO separators are handled as individual batch boundaries (statements are split at GO).
        /// Empty or whitespace-only batches are silently skipped.
        /// Each batch is executed with its own SqlCommand but shares one transaction — every
        /// schema change is part of the same atomic unit (all succeed together or all roll back).
        /// </summary>
        /// <param name="ScriptFile">Path to the .sql script file.</param>
        /// <returns>True when the transaction committed successfully; false on any error.</returns>
        public static bool RunScript(string ScriptFile)
        {
            bool result  = false;
            string currentBatch = "";
            SqlTransaction transaction = null;

            try
            {
                // Read the entire script (a leading BOM is handled by the reader)
                string scriptContent = File.ReadAllText(ScriptFile);

                // Remove any stray BOM mid-file
                if (scriptContent.IndexOf('\uFEFF') >= 0)
                    scriptContent = scriptContent.Replace("\uFEFF", "");

                // Split on GO lines — GO is on its own line preceded/followed by whitespace/newlines
                // Regex: a line that contains only optional whitespace + "GO" + optional whitespace
                string[] batches = System.Text.RegularExpressions.Regex.Split(
                    scriptContent,
                    @"^\s*GO\s*$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                    System.Text.RegularExpressions.RegexOptions.Multiline);

                // The transaction is started only after the file has been read and split. A
                // missing file or a bad read therefore fails before anything is sent to the
                // server.
                if (con.State != ConnectionState.Open)
                    con.Open();

                transaction = con.BeginTransaction("sqlTransaction");

                foreach (string batch in batches)
                {
                    // Skip empty or whitespace-only batches
                    if (batch.Trim() == "")
                        continue;

                    using (var cmd = new SqlCommand(batch, con))
                    {
                        // Holds the text of the batch being executed, so the catch can append the
                        // failing batch after ">>>" in `Error`.
                        currentBatch = cmd.CommandText;
                        cmd.Transaction = transaction;
                        cmd.ExecuteNonQuery();
                    }
                }

                transaction.Commit();
                // Clearing the reference after the commit stops the catch block from trying to
                // roll back a transaction that has already committed, for example if `Close`
                // throws.
                transaction = null;
                con.Close();
                result = true;
            }
            catch (Exception ex)
            {
                Error = ex.Message + ">>>" + currentBatch;
                if (transaction != null)
                {
                    try
                    {
                        transaction.Rollback();
                    }
                    catch (Exception rb)
                    {
                        Error += " | Rollback: " + rb.Message;
                    }
                    transaction = null;
                }
                try
                {
                    if (con.State != ConnectionState.Closed)
                        con.Close();
                }
                catch { }
            }
            try
            {
                if (con.State != ConnectionState.Closed)
                    con.Close();
            }
            catch { }
            // Runs on success as well, so whatever `Error` holds, possibly from an earlier call,
            // is appended to the log.
            File.AppendAllText("errorlog.txt", Error);
            return result;
        }

        /// <summary>
        /// لحظه شروع تراکنش
        /// </summary>
        /// <returns></returns>
        public static bool BeginTransaction()
        {
            tranopen++;
            if (!BeginTran)
            {
                TCom = new SqlCommand[0];
            }
            BeginTran = true;
            return true;
        }

        /// <summary>
        /// وضعیت آغاز تراکنش
        /// </summary>
        /// <returns></returns>
        public static bool TransactionISBegin()
        {
            return BeginTran;
        }

        /// <summary>
        /// بستن تراکنش
        /// </summary>
        /// <returns></returns>
        public static bool EndTransaction(bool result)
        {
            tranopen--;
            if (tranopen == 0)
            {
                if (result)
                {
                    sqlcommand = TCom;
                    TCom = new SqlCommand[0];
                    BeginTran = false;
                    bool r = RunCommands();
                    if (!r)
                    {
                        // `TCom` was emptied just before, so after a failure `sqlcommand` holds an
                        // empty array and the failed commands are not kept for another attempt.
                        sqlcommand = TCom;
                    }
                    return r;
                }
                else
                {
                    sqlcommand = null;
                    TCom = new SqlCommand[0];
                    BeginTran = false;
                    return true;
                }
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// بستن تراکنش
        /// </summary>
        /// <returns></returns>
        public static bool EndTransaction()
        {
            tranopen--;
            if (tranopen == 0)
            {
                sqlcommand = TCom;
                TCom       = new SqlCommand[0];
                BeginTran  = false;

                bool r = RunCommands();
                if (!r)
                {
                    sqlcommand = TCom;
                }
                return r;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// بستن تمام تراکنشها تا پایان
        /// </summary>
        /// <returns></returns>
        public static bool EndTransactionAll()
        {
            tranopen = 0;
            if (BeginTran)
            {
                // discard what an unfinished (failed) operation queued; never commit it
                sqlcommand = null;
                TCom = new SqlCommand[0];
                BeginTran = false;
            }
            return true;
        }

        /// <summary>
        /// پشتیبان گیری از دیتا بیس فعلی
        /// </summary>
        /// <param name="filename">مسیر و نام فایل</param>
        /// <returns></returns>
        public static bool CreateBackup(string filename)
        {
            bool result = false;
            string backupFileName = Path.GetFileName(filename);
            string backupdirectory = "";

            try
            {
                RegistryKey rkey = Registry.LocalMachine.OpenSubKey("SOFTWARE").OpenSubKey("Microsoft").OpenSubKey("Microsoft SQL Server").OpenSubKey("MSSQL.1").OpenSubKey("MSSQLServer");
                string[] s = rkey.GetValueNames();
                backupdirectory = rkey.GetValue("BackupDirectory").ToString();
            }
            catch (Exception er)
            {
                Error = er.Message;
            }

            var dbName = GetDatabaseName();
            try
            {
                IDbConnection conection;
                IDbCommand com;
                try
                {
                    conection = new System.Data.SqlClient.SqlConnection(string.Format("Server={1};initial catalog={0};Integrated Security=SSPI", dbName, server));
                    conection.Open();
                    com = conection.CreateCommand();
                    com.CommandText = "BACKUP DATABASE " + QuoteName(dbName) + " TO DISK=N'" + QuoteString(backupFileName) + "' WITH FORMAT";
                    com.ExecuteNonQuery();
                }
                catch
                {
                    conection = new System.Data.SqlClient.SqlConnection(string.Format("Server={1};initial catalog={0};Integrated Security=SSPI", dbName, ".\\sqlexpress"));
                    conection.Open();
                    com = conection.CreateCommand();
                    com.CommandText = "BACKUP DATABASE " + QuoteName(dbName) + " TO DISK=N'" + QuoteString(backupFileName) + "' WITH FORMAT";
                    try
                    {
                        com.ExecuteNonQuery();
                    }
                    catch
                    {
                        return false;
                    }
                }


                if (File.Exists(backupdirectory + "\\" + backupFileName))
                {
                    File.Copy(backupdirectory + "\\" + backupFileName, filename, true);
                    File.Delete(backupdirectory + "\\" + backupFileName);
                }
                else
                {
                    string sqlServerFolder = "Microsoft SQL Server";
                    // Cuts the backup directory back to its "Microsoft SQL Server" folder. For
                    // example, C:\Program Files\Microsoft SQL Server\MSSQL\Backup becomes
                    // C:\Program Files\Microsoft SQL Server, and every .bak file below it is
                    // searched.
                    sqlServerFolder = backupdirectory.Substring(0, backupdirectory.IndexOf(sqlServerFolder) + sqlServerFolder.Length);

                    string[] files = Directory.GetFiles(sqlServerFolder, "*.bak", SearchOption.AllDirectories);

                    for (int i = 0; i < files.Length; i++)
                    {
                        // Matches the name anywhere after position 0 of a full path. The first
                        // match is moved and the search stops.
                        if (files[i].IndexOf(backupFileName) > 0)
                        {
                            File.Copy(files[i], filename, true);
                            File.Delete(files[i]);
                            break;
                        }
                    }
                }
                conection.Close();
                result = true;
            }
            catch (Exception er)
            {
                Error += er.Message;
                result = false;
            }
            return result;
        }

        /// <summary>
        /// بازگرداندن پایگاه داده بر اساس فایل پشتیبان
        /// </summary>
        /// <param name="filename">مسیر و نام فایل</param>
        /// <param name="Database_Name">نام بانک اطلاعاتی مقصد</param>
        /// <returns></returns>
        public static bool RestoreBackup(string filename, string Database_Name)
        {
            bool result = false;
            string backupFileName = Path.GetFileName(filename);


            string backupdirectory = "";
            try
            {
                backupdirectory = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE").OpenSubKey("Microsoft").OpenSubKey("Microsoft SQL Server").OpenSubKey("MSSQL.1").OpenSubKey("MSSQLServer").GetValue("BackupDirectory").ToString();
            }
            catch (Exception er)
            {
                Error = er.Message;
            }


            var dbname = string.IsNullOrEmpty(Database_Name) ? GetDatabaseName() : Database_Name;
            IDbConnection conection = new System.Data.SqlClient.SqlConnection(string.Format("Server={1};initial catalog={0};Integrated Security=SSPI", dbname, server));

            try
            {
                conection.Open();
            }
            catch
            {
            }
            IDbCommand com = conection.CreateCommand();

            // On a closed connection `Database` returns the Initial Catalog, so this equals
            // `dbname` whether or not the open succeeded.
            string currentdatabasename = conection.Database;
            string restorefilename = backupdirectory + "\\" + backupFileName;

            try
            {
                System.Data.SqlClient.SqlCommand sqlcom = new SqlCommand();
                //بستن دیتا بیس فعلی برای بازگرداندن دیتا بیس جدید
                string sqlstring = "ALTER DATABASE " + QuoteName(dbname) + " SET SINGLE_USER with ROLLBACK IMMEDIATE";
                com.CommandText = sqlstring;
                com.ExecuteNonQuery();
                File.Copy(filename, restorefilename, true);
                // RESTORE needs exclusive access to the database, so this connection must stop
                // using it first.
                conection.ChangeDatabase("master");
                com.CommandText = "RESTORE DATABASE " + QuoteName(currentdatabasename) + " FROM DISK=N'" + QuoteString(restorefilename) + "' WITH REPLACE";
                com.ExecuteNonQuery();

                //--باز گشایی مجدد دیتا بیس فعلی
                conection.ChangeDatabase(currentdatabasename);
                File.Delete(restorefilename);

                //باز گشایی دیتا بیس برای کاربران
                sqlstring = "ALTER DATABASE " + QuoteName(dbname) + " SET MULTI_USER";
                com.CommandText = sqlstring;
                com.ExecuteNonQuery();
                //so far good
                result = true;
            }
            catch (Exception er)
            {
                Error = er.Message;
                try
                {
                    com.CommandText = "ALTER DATABASE " + QuoteName(dbname) + " SET MULTI_USER";
                    com.ExecuteNonQuery();
                }
                catch { }
                result = false;
            }
            conection.Close();
            return result;
        }

        /// <summary>
        /// Reads the database name by opening a copy of the shared connection string. It then
        /// clears every pool so pooled connections release the database, and runs single-user,
        /// restore and multi-user as one batch over a separate .\sqlexpress user-instance
        /// connection. `filename` must be a path the server itself can read. Any failure returns
        /// false without setting `Error`.
        /// </summary>
        public static bool RestoreBackup(string filename)
        {
            try
            {

                string ConnectionString = @"Data Source=.\sqlexpress;Integrated Security=True;Connect Timeout=30;User Instance=True";
                SqlCommand cm = new SqlCommand();
                cm.Connection = new SqlConnection(con.ConnectionString);
                cm.Connection.Open();
                string databasename = cm.Connection.Database;
                SqlConnection.ClearAllPools();
                cm.Connection.Close();
                var sqlstring = "ALTER DATABASE " + QuoteName(databasename) + " SET SINGLE_USER " +
                     "WITH ROLLBACK IMMEDIATE" + " ;" +
                     "RESTORE DATABASE " + QuoteName(databasename) + " " +
                     "FROM DISK = '" + QuoteString(filename) + "';" +
                     "ALTER DATABASE " + QuoteName(databasename) + " SET MULTI_USER" + " ;";
                cm.Connection = new SqlConnection(ConnectionString);


                cm.Connection.Open();
                cm.CommandText = sqlstring;
                cm.ExecuteNonQuery();
                cm.Connection.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// تغییر دیتا بیس فعلی به وضعیت یک کاربره
        /// </summary>
        /// <returns></returns>
        private static bool ChangeToSingleUser()
        {
            bool result = false;
            string dbName = GetDatabaseName();
            try
            {
                System.Data.SqlClient.SqlConnection connectionaction = new System.Data.SqlClient.SqlConnection(string.Format("Server={0};initial catalog=master;Integrated Security=SSPI;", server));
                connectionaction.Open();
                System.Data.SqlClient.SqlCommand commandaction = new System.Data.SqlClient.SqlCommand();
                commandaction.CommandText = "ALTER DATABASE " + QuoteName(dbName) + " SET SINGLE_USER with ROLLBACK IMMEDIATE";
                commandaction.Connection = connectionaction;
                commandaction.ExecuteNonQuery();
                connectionaction.Close();
                result = true;
            }
            catch (Exception er)
            {
                Error = er.Message;
                result = false;
            }
            return result;
        }

        /// <summary>
        /// تغییر دیتا بیس فعلی به وضعیت چند کاربره
        /// </summary>
        /// <returns></returns>
        private static bool ChangeToMultiUser()
        {
            bool result = false;
            string dbName = DataBaseName;
            try
            {
                System.Data.SqlClient.SqlConnection connectionaction = new System.Data.SqlClient.SqlConnection(string.Format("Server={0};initial catalog=master;Integrated Security=SSPI;", server));
                connectionaction.Open();
                System.Data.SqlClient.SqlCommand commandaction = new System.Data.SqlClient.SqlCommand();
                commandaction.CommandText = "ALTER DATABASE " + QuoteName(dbName) + " SET MULTI_USER";
                commandaction.Connection = connectionaction;
                commandaction.ExecuteNonQuery();
                connectionaction.Close();
                result = true;
            }
            catch (Exception er)
            {
                Error = er.Message;
                result = false;
            }
            return result;
        }

        /// <summary>
        /// ایجاد پایگاه داده جدید
        /// </summary>
        /// <param name="Database_Name">نام بانک اطلاعاتی مورد نظر</param>
        /// <returns></returns>
        public static bool CreateDataBase(string Database_Name)
        {
            bool result = false;
            try
            {
                System.Data.SqlClient.SqlConnection con = new System.Data.SqlClient.SqlConnection(string.Format("Server={0};initial catalog=master;Integrated Security=SSPI;", server));
                con.Open();
                System.Data.SqlClient.SqlCommand command = con.CreateCommand();
                command.CommandText = "CREATE DATABASE " + QuoteName(Database_Name);
                command.ExecuteNonQuery();
                DataBaseName = Database_Name;
                result = true;
            }
            catch (Exception r)
            {
                Error = r.Message;
                result = false;
            }
            return result;
        }

        /// <summary>
        /// متصل کردن بانک اطلاعاتی پشتیبان گیری شده
        /// </summary>
        /// <param name="Database_Name">نام بانک اطلاعاتی مورد نظر</param>
        /// <param name="DataBase_Src1">مسیر و نام فایل پشتیبان داده</param>
        /// <param name="DataBase_Src2">مسیر و نام فایل پشتیبان لگ</param>
        /// <returns></returns>
        public static bool AtachDataBase(string Database_Name, string DataBase_Src1, string DataBase_Src2)
        {
            bool result = false;
            string dataFileName = Path.GetFileName(DataBase_Src1);
            string logFileName = Path.GetFileName(DataBase_Src2);

            string DataBaseFile = "";
            try
            {
                // The directory of master's primary data file is used as the destination folder.
                // If the lookup fails, it stays empty.
                DataBaseFile = GetDBFilePath(string.Format("Server={0};initial catalog={1};Integrated Security=SSPI;", server, "master"));
                DataBaseFile = Path.GetDirectoryName(DataBaseFile);
            }
            catch (Exception)
            {

            }

            try
            {
                if (!DataBaseExist(Database_Name))
                {
                    if (Path.GetDirectoryName(DataBase_Src1) != DataBaseFile)
                    {
                        File.Copy(DataBase_Src1, DataBaseFile + "\\" + dataFileName, true);
                        File.Copy(DataBase_Src2, DataBaseFile + "\\" + logFileName, true);
                    }

                    System.Data.SqlClient.SqlConnection con = new System.Data.SqlClient.SqlConnection(string.Format("Server={0};initial catalog={1};Integrated Security=SSPI;", server, "master"));
                    con.Open();
                    System.Data.SqlClient.SqlCommand command = con.CreateCommand();
                    command.CommandText = "EXEC sp_attach_db @dbname=@dbname,@filename1=@filename1,@filename2=@filename2";
                    command.Parameters.AddWithValue("@dbname", (object)Database_Name ?? DBNull.Value);
                    command.Parameters.AddWithValue("@filename1", DataBaseFile + "\\" + dataFileName);
                    command.Parameters.AddWithValue("@filename2", DataBaseFile + "\\" + logFileName);
                    command.ExecuteNonQuery();
                    result = true;
                }
            }
            catch (Exception r)
            {
                Error = r.Message;
                result = false;
            }
            return result;
        }

        /// <summary>
        /// جدا کردن پایگاه داده مقصد
        /// </summary>
        /// <param name="Database_Name">نام بانک اطلاعاتی مورد نظر</param>
        /// <returns></returns>
        public static bool DetachDataBase(string Database_Name)
        {
            bool result = false;
            if (string.Equals(Database_Name, GetDatabaseName(), StringComparison.OrdinalIgnoreCase))
                ChangeToSingleUser();

            try
            {
                closeConection();
                System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(string.Format("Server={0};initial catalog={1};Integrated Security=SSPI;", server, "master"));
                SqlCommand command = new SqlCommand("", connection);
                command.CommandText = "ALTER DATABASE " + QuoteName(Database_Name) + " SET SINGLE_USER with ROLLBACK IMMEDIATE; EXEC sys.sp_detach_db @dbname";
                command.Parameters.AddWithValue("@dbname", (object)Database_Name ?? DBNull.Value);
                connection.Open();
                command.ExecuteNonQuery();
                result = true;
            }
            catch (Exception r)
            {
                Error = r.Message;
                result = false;
            }
            return result;
        }

        /// <summary>
        /// حذف کامل پایگاه داده مقصد
        /// </summary>
        /// <param name="Database_Name">نام بانک اطلاعاتی مورد نظر</param>
        /// <returns></returns>
        public static bool DeleteDataBase(string Database_Name)
        {
            bool result = false;
            try
            {
                System.Data.SqlClient.SqlConnection connectionaction = new System.Data.SqlClient.SqlConnection(string.Format("Server={0};initial catalog=master;Integrated Security=SSPI;", server));
                DataBaseName = Database_Name;
                connectionaction.Open();
                System.Data.SqlClient.SqlCommand commandaction = connectionaction.CreateCommand();

                string sqlstring = "ALTER DATABASE " + QuoteName(DataBaseName) + " SET SINGLE_USER with ROLLBACK IMMEDIATE";
                commandaction.CommandText = sqlstring;
                commandaction.ExecuteNonQuery();

                commandaction.CommandText = "DROP DATABASE " + QuoteName(DataBaseName);
                commandaction.ExecuteNonQuery();
                result = true;
            }
            catch (Exception exinfo)
            {
                Error = exinfo.Message;
                result = false;
            }
            return result;
        }

        /// <summary>
        /// بررسی وجود پایگاه داده
        /// </summary>
        /// <param name="DataBaseName">نام پایگاه داده مورد بررسی</param>
        /// <returns></returns>
        public static bool DataBaseExist(string DataBaseName)
        {
            bool res = false;
            try
            {
                SqlConnection con = new SqlConnection(string.Format("Data Source={0};Initial Catalog={1};Integrated Security=True", server, DataBaseName));
                if (con.State != ConnectionState.Open)
                {
                    con.Open();
                }
                res = true;
                con.Close();
            }
            catch (Exception er)
            {
                Error = er.Message;
                res = false;
            }
            return res;
        }

        /// <summary>
        /// بازگشت خطا
        /// </summary>
        /// <returns></returns>
        public static string ErrorHandle()
        {
            return Error;
        }

        /// <summary>
        /// اجرای دستور
        /// </summary>
        /// <param name="command">دستور واجرا</param>
        /// <returns></returns>
        public static bool ExecuteSql(string command)
        {
            Command = command;
            CLine = Command.Split(spliter);
            return RunLines();
        }

        /// <summary>
        /// Builds a new array with the old queue first, then the new commands. Example: 2 queued
        /// plus 3 new gives 5 in that order. A null argument throws inside the try and returns
        /// false.
        /// </summary>
        private static bool SetTCom(SqlCommand[] command)
        {
            try
            {
                SqlCommand[] comm = new SqlCommand[TCom.Length + command.Length];
                for (int i = 0; i < comm.Length; i++)
                {
                    if (i < TCom.Length)
                    {
                        comm[i] = TCom[i];
                    }
                    else
                    {
                        comm[i] = command[i - TCom.Length];
                    }
                }
                TCom = comm;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// اجرای دستور
        /// </summary>
        /// <param name="command">دستور واجرا</param>
        /// <returns></returns>
        public static bool ExecuteSql(SqlCommand[] command)
        {
            if (!BeginTran)
            {
                sqlcommand = command;
                return RunCommands();
            }
            else
            {
                if (SetTCom(command))
                {
                    return true;
                }
                else
                {
                    TCom = new SqlCommand[0];
                    return false;
                }
            }
        }

        /// <summary>
        /// بررسی وضعیت ارتباط
        /// </summary>
        /// <returns></returns>
        public static bool CheckConection()
        {
            try
            {
                if (con.State != ConnectionState.Open)
                {
                    con.Open();
                }
                con.Close();
                return true;
            }
            catch
            {
                con.Close();
                return false;
            }
        }

        /// <summary>
        /// بازگرداندن مسیر و نام فایل فیزیکی دیتابیس
        /// </summary>
        /// <param name="ConnectionString">رشته اتصال</param>
        /// <returns>مسیر و نام فایل فیزیکی دیتابیس</returns>
        public static string GetDBFilePath(string ConnectionString)
        {
            string result = "";
            SqlConnection cn = new SqlConnection(ConnectionString);
            SqlCommand cm = new SqlCommand();
            cm.Connection = cn;
            cm.CommandText = "select physical_name from sys.database_files where type = 0";
            try
            {
                cn.Open();
                result = (string)cm.ExecuteScalar();
                cn.Close();
            }
            catch (Exception)
            {
                cn.Dispose();
            }
            return result;
        }

        /// <summary>
        /// بازگرداندن مسیر و نام فایل فیزیکی لاگ دیتابیس
        /// </summary>
        /// <param name="ConnectionString">رشته اتصال</param>
        /// <returns>مسیر و نام فایل فیزیکی لاگ دیتابیس</returns>
        public static string GetDBLogFilePath(string ConnectionString)
        {
            string result = "";
            SqlConnection cn = new SqlConnection(ConnectionString);
            SqlCommand cm = new SqlCommand();
            cm.Connection = cn;
            cm.CommandText = "select physical_name from sys.database_files where type = 1";
            try
            {
                cn.Open();
                result = (string)cm.ExecuteScalar();
                cn.Close();
            }
            catch (Exception)
            {
                cn.Dispose();
            }
            return result;
        }

        /// <summary>
        ///  تخلیه کامل کلیه ی ارتباطات کلاینت با سرور
        /// </summary>
        /// <returns></returns>
        public static bool ClearPool()
        {
            try
            {
                con.Close();
                System.Data.SqlClient.SqlConnection.ClearPool(con);
                System.Data.SqlClient.SqlConnection.ClearAllPools();
                con.Dispose();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// متد: وارد کردن دیتاتیبل به دیتابیس به صورت همزمان
        /// </summary>
        /// <param name="dt">نام و نوع جدول مورد نظر</param>
        /// <returns>بازگرداندن نتیجه عملیات</returns>
        public static bool InsertDataTable(DataTable dt)
        {
            try
            {
                if (con.State != ConnectionState.Open)
                {
                    con.Open();
                }
                using (SqlBulkCopy sqlBulkCopy = new SqlBulkCopy(con))
                {
                    // Mapping by name means every DataTable column must exist in the destination
                    // table; column order does not matter.
                    foreach (DataColumn col in dt.Columns) sqlBulkCopy.ColumnMappings.Add(col.ColumnName, col.ColumnName);
                    sqlBulkCopy.DestinationTableName = dt.TableName;
                    try
                    {
                        sqlBulkCopy.WriteToServer(dt);
                        con.Close();
                        return true;
                    }
                    catch (Exception er)
                    {
                        Error += er.Message;
                        con.Close();
                        return false;
                    }
                }
            }
            catch (Exception er)
            {
                Error += er.Message;
                con.Close();
                return false;
            }
        }

        /// <summary>
        /// اجرای دستور و بازگشت نتایج بصورت جداول داده
        /// </summary>
        /// <param name="sp">دستور اجرا با ساختار سلکت</param>
        /// <param name="pn">arrey of parameters name</param>
        /// <param name="pv">arrey of parameters value</param>
        /// <returns></returns>
        public static DataSet runstoreproc(string sp, string[] pn, string[] pv)
        {
            DataSet Grid = null;
            Grid = new DataSet();
            try
            {
                SqlCommand sqlCommand = new SqlCommand(sp, con);
                sqlCommand.CommandType = CommandType.StoredProcedure;
                for (int i = 0; i < pv.Length; i++)
                {
                    SqlParameter parameter = new SqlParameter(pn[i], SqlDbType.NVarChar);
                    parameter.Value = pv[i].Trim();
                    sqlCommand.Parameters.Add(parameter);
                }
                if (con.State != ConnectionState.Open)
                {
                    con.Open();
                }

                SqlDataAdapter sqlDA = new SqlDataAdapter();
                sqlDA.SelectCommand = sqlCommand;
                sqlDA.Fill(Grid);
                con.Close();
            }
            catch (Exception e)
            {
                con.Close();
                Error = e.Message;
            }
            return Grid;
        }
    }
}
