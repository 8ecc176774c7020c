/*
 * Exercises the static DLSQLC layer on a SQL Server. Each test instance connects to master,
 * creates a database with a random name, repoints the shared static connection to it and creates
 * an empty Sample table. As a result every test starts with no rows and the identity at 1. The
 * tests cover transactions that hold commands until they end, dropping all pending transactions,
 * typed selects with and without parameters, and a backup and restore. The collection runs its
 * tests one at a time because each constructor repoints the same static connection.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using Xunit;
using Data = DLSQLC.DLSQLC;

namespace QcMain.Tests
{
    /// <summary>DLSQLC holds one static connection: its tests run one at a time.</summary>
    [CollectionDefinition("DLSQLC", DisableParallelization = true)]
    public class DlsqlcCollection { }

    /// <summary>The data layer as the program calls it, on the SQL Server stand-in, each test in a new database.</summary>
    [Collection("DLSQLC")]
    public class DlsqlcTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own eight-hex-character
        /// database suffix.
        /// </summary>
        private readonly string _db = "QcTest" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public DlsqlcTests()
        {
            string server = ConfigurationManager.AppSettings["SqlServer"];
            // When init or the connection check fails, ErrorHandle supplies the layer's last error
            // as the failure message.
            Assert.True(Data.init(server + ";Initial Catalog=master") && Data.CheckConection(), Data.ErrorHandle());
            Assert.True(Data.CreateDataBase(_db), Data.ErrorHandle());
            // From here on, every DLSQLC call goes to the new database, including the one in
            // Count.
            Assert.True(Data.init(server + ";Initial Catalog=" + _db) && Data.CheckConection(), Data.ErrorHandle());
            Assert.True(Data.ExecuteSql("CREATE TABLE [dbo].[Sample] ([Id] [int] IDENTITY(1,1) NOT NULL, [Name] [nvarchar](50) NOT NULL, " +
                "[Amount] [decimal](18, 2) NULL, [Active] [bit] NULL, [At] [datetime] NULL, [Note] [nvarchar](max) NULL, " +
                "CONSTRAINT [PK_Sample] PRIMARY KEY CLUSTERED ([Id] ASC)) ON [PRIMARY]"), Data.ErrorHandle());
        }

        /// <summary>
        /// Builds an unattached command for ExecuteSql. A null name is sent as DBNull, which the
        /// NOT NULL Name column rejects.
        /// </summary>
        private static SqlCommand Insert(string name)
        {
            var cmd = new SqlCommand("INSERT INTO Sample (Name, Amount, Active, At, Note) VALUES (@Name, @Amount, @Active, @At, @Note)");
            cmd.Parameters.AddWithValue("@Name", (object)name ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Amount", 12.34m);
            cmd.Parameters.AddWithValue("@Active", true);
            cmd.Parameters.AddWithValue("@At", new DateTime(2024, 3, 20, 10, 30, 0));
            cmd.Parameters.AddWithValue("@Note", DBNull.Value);
            return cmd;
        }

        private static int Count() => Convert.ToInt32(Data.sqlselect("SELECT COUNT(*) FROM Sample").Tables[0].Rows[0][0]);

        [Fact]
        public void TransactionCommitsItsCommandsOrRollsThemAllBack()
        {
            // Two separate ExecuteSql calls inside one transaction are committed together by
            // EndTransaction, giving two rows.
            Data.BeginTransaction();
            Data.ExecuteSql(new[] { Insert("یک") });
            Data.ExecuteSql(new[] { Insert("دو") });
            Assert.True(Data.EndTransaction(), Data.ErrorHandle());
            Assert.Equal(2, Count());

            Data.BeginTransaction();
            // The second command breaks NOT NULL, so EndTransaction returns false. The first
            // command's row is rolled back too, and the count stays at two.
            Data.ExecuteSql(new[] { Insert("سه"), Insert(null) });
            Assert.False(Data.EndTransaction());
            Assert.Equal(2, Count());
        }

        /// <summary>Facad.ResetTransaction after a failed save: what that save queued is dropped, and the next save runs at once.</summary>
        [Fact]
        public void EndingAllTransactionsDropsWhatTheyQueued()
        {
            Data.BeginTransaction();
            Data.ExecuteSql(new[] { Insert("نیمه‌کاره") });
            // EndTransactionAll reports success while discarding the pending insert, so no row
            // reaches the table.
            Assert.True(Data.EndTransactionAll());
            Assert.Equal(0, Count());

            // With no transaction open, ExecuteSql writes at once, so the row counts without any
            // EndTransaction.
            Assert.True(Data.ExecuteSql(new[] { Insert("بعدی") }), Data.ErrorHandle());
            Assert.Equal(1, Count());
        }

        [Fact]
        public void SelectsReturnTypedColumns()
        {
            Assert.True(Data.ExecuteSql(new[] { Insert("آزمایشگاه") }), Data.ErrorHandle());

            // The N prefix keeps the Persian pattern as Unicode for the nvarchar comparison.
            DataTable t = Data.sqlselect("SELECT top(1)* FROM Sample where Name like N'آزما%' order by Id desc").Tables[0];
            DataRow row = t.Rows[0];
            Assert.Equal(1, (int)row["Id"]);
            Assert.Equal("آزمایشگاه", row["Name"]);
            Assert.Equal(12.34m, row["Amount"]);
            Assert.True((bool)row["Active"]);
            Assert.Equal(new DateTime(2024, 3, 20, 10, 30, 0), row["At"]);
            Assert.Equal(DBNull.Value, row["Note"]);

            // SqlSelect binds named parameters from the dictionary and returns a DataTable. The
            // single row qualifies because Active is true and its Amount of 12.34 exceeds 10.5.
            DataTable p = Data.SqlSelect("SELECT Id, Name + N' - ' + CONVERT(nvarchar(20), Id) AS Title FROM Sample WHERE Active = @Active AND Amount > @Min",
                new Dictionary<string, object> { { "@Active", true }, { "@Min", 10.5m } });
            Assert.Equal("آزمایشگاه - 1", p.Rows[0]["Title"]);
        }

        [Fact]
        public void BackupThenRestoreBringsBackTheEarlierRows()
        {
            Assert.True(Data.ExecuteSql(new[] { Insert("پشتیبان") }), Data.ErrorHandle());
            string file = Path.Combine(Path.GetTempPath(), _db + ".bak");
            Assert.True(Data.CreateBackup(file), Data.ErrorHandle());

            Assert.True(Data.ExecuteSql("DELETE FROM Sample"), Data.ErrorHandle());
            Assert.Equal(0, Count());

            // The restore undoes the DELETE, bringing back the one row that existed when the
            // backup was taken.
            Assert.True(Data.RestoreBackup(file, _db), Data.ErrorHandle());
            Assert.Equal(1, Count());
            File.Delete(file);
        }
    }
}
