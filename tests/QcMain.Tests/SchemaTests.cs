/*
 * Supplies the shared SQL Server database for the SqlServer test collection and checks its schema
 * with a round trip per table group through Facad and the business-layer classes.
 * InstalledDatabase installs a uniquely named catalog on the configured server and binds Facad to
 * it. The collection definition makes the test classes share that one instance and run one at a
 * time. Each SchemaTests fact writes rows under its own codes and reads them back with T and Cell,
 * then updates and deletes where the part allows. The last fact runs DbScriptUpdater on a
 * temporary script folder and restores its backup.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using DBUpdate;
using Xunit;

namespace QcMain.Tests
{
    /// <summary>A fresh database made from the Install scripts by DbInstaller, with Facad joined to it.</summary>
    public class InstalledDatabase
    {
        /// <summary>
        /// Connection string to this instance's own catalog; tests also pass it to services and to
        /// the updater.
        /// </summary>
        public readonly string Connection;
        /// <summary>
        /// Created, Version and Detail hold DbInstaller.Create's outcome; test constructors assert
        /// Created with Detail as the message.
        /// </summary>
        public readonly bool Created;
        public readonly string Version;
        public readonly string Detail;

        public InstalledDatabase()
        {
            // Server and credentials come from the SqlServer app setting; only the catalog name is
            // replaced.
            SqlConnectionStringBuilder b = new SqlConnectionStringBuilder(ConfigurationManager.AppSettings["SqlServer"]);
            // 'QcTest' plus the first 12 hex digits of a new GUID, so each run installs into a
            // catalog of its own.
            b.InitialCatalog = "QcTest" + Guid.NewGuid().ToString("N").Substring(0, 12);
            Connection = b.ConnectionString;
            string version, detail;
            Created = DbInstaller.Create(Connection, out version, out detail);
            Version = version;
            Detail = detail;
            // InitDb alone: Initapp and InitDb each save Facad's settings file on a background task, and two saves at once leave it empty
            Facad.Facad.InitDb(Connection);
        }
    }

    /// <summary>Runs alone: DLSQLC holds one static connection, and Facad saves the settings file that the web API tests also save.</summary>
    [CollectionDefinition("SqlServer", DisableParallelization = true)]
    public class SqlServerCollection : ICollectionFixture<InstalledDatabase>
    {
    }

    /// <summary>
    /// One round trip through Facad for each part, on the SQL Server stand-in (appSetting SqlServer):
    /// a table or column missing from the Install scripts fails its part.
    /// </summary>
    [Collection("SqlServer")]
    [Trait("Needs", "SqlServer")]
    public class SchemaTests
    {
        const string Lab = "1000";
        const string Date = "1404/02/10";
        readonly InstalledDatabase _db;

        public SchemaTests(InstalledDatabase db)
        {
            _db = db;
            Assert.True(db.Created, db.Detail);
        }

        /// <summary>
        /// Asserts that the dataset exists and holds exactly one table, then returns it. Zero rows
        /// is allowed, as the delete checks need.
        /// </summary>
        static DataTable T(DataSet ds)
        {
            Assert.NotNull(ds);
            Assert.Single(ds.Tables);
            return ds.Tables[0];
        }

        /// <summary>
        /// Returns one cell, as text, from a result that must have exactly one row; ToString turns
        /// DBNull into an empty string.
        /// </summary>
        static string Cell(DataSet ds, string column)
        {
            DataTable t = T(ds);
            Assert.Equal(1, t.Rows.Count);
            return t.Rows[0][column].ToString();
        }

        [Fact]
        public void InstallerMakesTheDatabaseOfTheCurrentVersion()
        {
            // The installer's result and LabInfo must agree on the version.
            Assert.Equal("2.0.1.2", _db.Version);
            Assert.Equal("2.0.1.2", Facad.Facad.getDbVer());
            string server, database, detail;
            // A random catalog name that does not exist on the server.
            SqlConnectionStringBuilder missing = new SqlConnectionStringBuilder(_db.Connection) { InitialCatalog = "QcMissing" + Guid.NewGuid().ToString("N").Substring(0, 8) };
            Assert.Equal(DatabaseProbeResult.DatabaseMissing, DbInstaller.Probe(missing.ConnectionString, out server, out database, out detail));
            // Probe leaves DLSQLC on the connection it was given: the installed database last, for the tests after this one
            Assert.Equal(DatabaseProbeResult.Connected, DbInstaller.Probe(_db.Connection, out server, out database, out detail));
        }

        [Fact]
        public void Bilirubinometer()
        {
            // Insert, list, update, delete of one header. The update keys on the old code in its
            // last argument while moving the instrument code to 14040002, and the list still finds
            // the row by its code.
            Assert.True(Facad.Facad.QCBilirubinometerInsert("14040001", Date, "14040001", new[] { "1|10.1|10.3|0.2|OK" }));
            Assert.Equal("14040001", Cell(Facad.Facad.QCBilirubinometerGetKhastList("14040001"), "QCBilirubinometer_InsCode"));
            Assert.True(Facad.Facad.QCBilirubinometerUpdate("14040001", Date, "14040002", new[] { "1|10.1|10.4|0.3|OK" }, "14040001"));
            Assert.Equal("14040002", Cell(Facad.Facad.QCBilirubinometerGetKhastList("14040001"), "QCBilirubinometer_InsCode"));
            Assert.True(Facad.Facad.QCBilirubinometerDelete("14040001"));
            Assert.Equal(0, T(Facad.Facad.QCBilirubinometerGetKhastList("14040001")).Rows.Count);

            // a laboratory without a setting row gets its default, and another laboratory keeps its bias
            var setting = new BLQCBilirubinometer.QCBilirubinometerSetting();
            Assert.True(setting.Update("admin", "14040003", "7"));
            Assert.Single(T(setting.GetAllList("admin", "14040004")).Rows);
            Assert.Equal("7", Cell(setting.GetAllList("admin", "14040003"), "QCBilirubinometerSetting_Bias"));
        }

        [Fact]
        public void Company()
        {
            // The name round-trips through the list after insert and through getcompanyName after
            // update.
            Assert.True(Facad.Facad.companyInsert("14040101", "پارس آزما", "تهران", "021", "شرکت"));
            Assert.Equal("پارس آزما", Cell(Facad.Facad.companyGetKhastList("14040101"), "Laboratory_Name"));
            Assert.True(Facad.Facad.companyUpdate("14040101", "پارس آزمون", "تهران", "021", "شرکت", "14040101"));
            Assert.Equal("پارس آزمون", Facad.Facad.getcompanyName("14040101"));
            Assert.True(Facad.Facad.companyDelete("14040101"));
            Assert.Equal(0, T(Facad.Facad.companyGetKhastList("14040101")).Rows.Count);
        }

        [Fact]
        public void Document()
        {
            // The document is listed by code, a second key and the lab; the delete takes the code
            // and that second key.
            Assert.True(Facad.Facad.docInsert("14040201", "1", "1", "1", "1", "شرح", Date, Date, "کیفیت", "1", "1", "pdf", ""));
            Assert.Equal("شرح", Cell(Facad.Facad.docGetKhastList("14040201", "1", Lab), "Document_DesCribtion"));
            Assert.True(Facad.Facad.docUpdate("14040201", "1", Lab, "1", "1", "1", "شرح تازه", Date, Date, "کیفیت", "1", "1", "pdf", "", "14040201"));
            Assert.Equal("شرح تازه", Cell(Facad.Facad.docGetKhastList("14040201", "1", Lab), "Document_DesCribtion"));
            Assert.True(Facad.Facad.docDelete("14040201", "1"));
            Assert.Equal(0, T(Facad.Facad.docGetKhastList("14040201", "1", Lab)).Rows.Count);
        }

        /// <summary>
        /// Fills all 37 Instrumentinsert arguments from one array, mostly empty, with Date in the
        /// date positions. The update passes the same values plus the code of the row to change.
        /// </summary>
        static bool Instrument(string code, string name, bool update)
        {
            string[] v = { code, "SN-1", "1", name, "BS", "200", "", "Mindray", "China", "0", "", "", "", "", "", "", "", "", "", "220", "", "", "", "", "", "", "1", "", Date, Date, "", "", "", Date, Date, "", "" };
            return update
                ? Facad.Facad.InstrumentUpdate(v[0], v[1], v[2], v[3], v[4], v[5], v[6], v[7], v[8], v[9], v[10], v[11], v[12], v[13], v[14], v[15], v[16], v[17], v[18], v[19], v[20], v[21], v[22], v[23], v[24], v[25], v[26], v[27], v[28], v[29], v[30], v[31], v[32], v[33], v[34], v[35], v[36], code)
                : Facad.Facad.Instrumentinsert(v[0], v[1], v[2], v[3], v[4], v[5], v[6], v[7], v[8], v[9], v[10], v[11], v[12], v[13], v[14], v[15], v[16], v[17], v[18], v[19], v[20], v[21], v[22], v[23], v[24], v[25], v[26], v[27], v[28], v[29], v[30], v[31], v[32], v[33], v[34], v[35], v[36]);
        }

        [Fact]
        public void InstrumentAndItsControls()
        {
            // The instrument is inserted as Biochemistry and renamed Chemistry. Then a control
            // hung on it is listed by its interval 'daily' and deleted, and finally the instrument
            // itself is deleted.
            Assert.True(Instrument("14040301", "Biochemistry", false));
            Assert.Equal("Biochemistry", Cell(Facad.Facad.InstrumentGetKhastListByCode("14040301", Lab), "Instrument_Name"));
            Assert.True(Instrument("14040301", "Chemistry", true));
            Assert.Equal("Chemistry", Cell(Facad.Facad.InstrumentGetKhastListByCode("14040301", Lab), "Instrument_Name"));
            Assert.True(Facad.Facad.IControlinsert("14040302", "14040301", "Incontrol", "1", "daily", "", "1", "", "1"));
            Assert.Equal("daily", Cell(Facad.Facad.IControlGetInsList("14040301"), "IControl_Interval"));
            Assert.True(Facad.Facad.IControlDelete("14040302"));
            // IsIControl must report the deleted control as gone.
            Assert.False(Facad.Facad.IsIControl("14040302"));
            Assert.True(Facad.Facad.InstrumentDelete("14040301"));
            Assert.Equal(0, T(Facad.Facad.InstrumentGetKhastListByCode("14040301", Lab)).Rows.Count);
        }

        /// <summary>A save that fails once it has begun its transaction ends it: the next save reaches the database.</summary>
        [Fact]
        public void AFailedSaveEndsItsTransaction()
        {
            // a service line or a group's test without its '|' separator
            Assert.False(Facad.Facad.IRepairinsert("14041601", "14040301", Date, "", "", Date, "", "", "", "", "", "", new[] { "قطعه" }));
            Assert.True(Facad.Facad.WorkGroupInsert("14041601", Lab, "سرولوژی"));
            Assert.False(new BLTest.TestGroup().Insert("", "14041602", Lab, "Lipids", new[] { "1005" }));
            Assert.True(Facad.Facad.WorkGroupInsert("14041602", Lab, "لیپید"));
            Assert.False(new BLTest.TestGroup().Update("", "14041603", Lab, "Lipids", new[] { "1005" }, "14041603", Lab));
            Assert.True(Facad.Facad.WorkGroupInsert("14041603", Lab, "ایمنی"));
            // All three work groups, each written right after a failed save, must be in the list.
            Assert.Equal(3, T(Facad.Facad.workgroupGetAllList(Lab)).Select("WG_Code IN ('14041601', '14041602', '14041603')").Length);
        }

        [Fact]
        public void Laboratory()
        {
            // Inserted as active. The update takes no active argument, and the row is still active
            // afterwards.
            Assert.True(Facad.Facad.LaboratoryInsert("14040401", "1", "1", "1", "آزمایشگاه مرکزی", "4", "", "", "", "", "", "021", "تهران", true, "آزمایشگاه"));
            Assert.Equal("آزمایشگاه مرکزی", Facad.Facad.GetOfficeName("14040401"));
            Assert.True(Facad.Facad.LaboratoryUpdate("14040401", "1", "1", "1", "آزمایشگاه شهر", "4", "", "", "", "", "", "021", "تهران", "آزمایشگاه", "14040401"));
            Assert.Equal("True", Cell(Facad.Facad.GetOfficeKhasList("14040401"), "Laboratory_Active"));
            Assert.Equal("آزمایشگاه شهر", Facad.Facad.GetOfficeName("14040401"));
        }

        [Fact]
        public void Percision()
        {
            // A precision header with an empty value list: inserted, its test changed from GLU to
            // CHOL by the update, then deleted.
            Assert.True(Facad.Facad.PercisionInsert("14040501", Date, "admin", "OK", "GLU", "0", new string[0]));
            Assert.Equal("GLU", Cell(Facad.Facad.PercisionGetKhastList("14040501", Lab), "Percision_Test"));
            Assert.True(Facad.Facad.PercisionUpdate("14040501", Date, "admin", "OK", "CHOL", "0", new string[0], "14040501"));
            Assert.Equal("CHOL", Cell(Facad.Facad.PercisionGetKhastList("14040501", Lab), "Percision_Test"));
            Assert.True(Facad.Facad.PercisionDelete("14040501"));
            Assert.Equal(0, T(Facad.Facad.PercisionGetKhastList("14040501", Lab)).Rows.Count);
        }

        [Fact]
        public void Personel()
        {
            // PersonelName is read back as the first and last names joined by a space.
            Assert.True(Facad.Facad.personelInsert("مریم", "احمدی", "0012345678", "09120000000", "secret1"));
            Assert.Equal("مریم احمدی", Cell(Facad.Facad.PersonelGetKhastList("0012345678", Lab), "PersonelName"));
            // The damage list's result must carry a PersonelName column.
            Assert.True(T(Facad.Facad.DamageGetAllList()).Columns.Contains("PersonelName"));
        }

        [Fact]
        public void DailyAnalyteQc()
        {
            // The list filter repeats the run, serum, instrument and test codes used in the
            // insert.
            Assert.True(Facad.Facad.QCBiochemistryInsert("14040601", "14040600", Date, new[] { "12.5|1001|1" }, "S1", "C1", "K1", "1", "1"));
            Assert.Equal("12.5", Cell(Facad.Facad.QCBiochemistryGetKhastList("14040601", Lab, "S1", "14040600", "1001", "1", "1"), "QCBio_Value"));
            Assert.True(Facad.Facad.QCBiochemistryDelete("14040601"));
            Assert.Equal(0, T(Facad.Facad.QCBiochemistryGetKhastList("14040601", Lab, "S1", "14040600", "1001", "1", "1")).Rows.Count);
            // the sync sends the delete to the hub
            Assert.Equal("d", Cell(DLSQLC.DLSQLC.sqlselect("SELECT TOP 1 EventCommandIndex FROM EventLog WHERE EventTableName='QCBiochemistry' ORDER BY EventlogId DESC"), "EventCommandIndex"));
        }

        [Fact]
        public void Centrifuge()
        {
            // Same round trip as the bilirubinometer: the update moves the instrument code from
            // 14040700 to 14040702 and is keyed by the run code.
            Assert.True(Facad.Facad.QCCentrifiugInsert("14040701", Date, "14040700", "8", new[] { "1|دور|3000|3010|0.3|OK" }));
            Assert.Equal("14040700", Cell(Facad.Facad.QCCentrifiugGetKhastList("14040701"), "QCCentrifiug_InsCode"));
            Assert.True(Facad.Facad.QCCentrifiugUpdate("14040701", Date, "14040702", "8", new[] { "1|دور|3000|3020|0.6|OK" }, "14040701"));
            Assert.Equal("14040702", Cell(Facad.Facad.QCCentrifiugGetKhastList("14040701"), "QCCentrifiug_InsCode"));
            Assert.True(Facad.Facad.QCCentrifiugDelete("14040701"));
            Assert.Equal(0, T(Facad.Facad.QCCentrifiugGetKhastList("14040701")).Rows.Count);
        }

        [Fact]
        public void DistilledWater()
        {
            // The update changes TDS from 2 to 3 and is keyed by its last argument.
            Assert.True(Facad.Facad.QCDistilledWaterInsert("14040801", "14040800", Date, "2", "ppm", "1.5", "µS/cm", "منفی"));
            Assert.Equal("2", Cell(Facad.Facad.QCDistilledWaterGetKhastList("14040801"), "QCDistilledWater_TDS"));
            Assert.True(Facad.Facad.QCDistilledWaterUpdate("14040801", "14040800", Date, "3", "ppm", "1.5", "µS/cm", "منفی", "14040801"));
            Assert.Equal("3", Cell(Facad.Facad.QCDistilledWaterGetKhastList("14040801"), "QCDistilledWater_TDS"));
            Assert.True(Facad.Facad.QCDistilledWaterDelete("14040801"));
            Assert.Equal(0, T(Facad.Facad.QCDistilledWaterGetKhastList("14040801")).Rows.Count);
        }

        [Fact]
        public void EsrReader()
        {
            // The update changes the instrument code, and the list still finds the run by its own
            // code.
            Assert.True(Facad.Facad.QCESRReaderInsert("14040901", Date, "14040900", new[] { "1|12|13|1|OK" }));
            Assert.Equal("14040900", Cell(Facad.Facad.QCESRReaderGetKhastList("14040901"), "QCESRReader_InsCode"));
            Assert.True(Facad.Facad.QCESRReaderUpdate("14040901", Date, "14040902", new[] { "1|12|14|2|OK" }, "14040901"));
            Assert.Equal("14040902", Cell(Facad.Facad.QCESRReaderGetKhastList("14040901"), "QCESRReader_InsCode"));
            Assert.True(Facad.Facad.QCESRReaderDelete("14040901"));
            Assert.Equal(0, T(Facad.Facad.QCESRReaderGetKhastList("14040901")).Rows.Count);
        }

        [Fact]
        public void Sampler()
        {
            // CV reads back 1.2 after insert and 1.4 after update.
            Assert.True(Facad.Facad.QCSamplerInsert("14041001", Date, "14041000", "9", "100", "1.2", "0.5", "OK", "OK", new[] { "1|100|101" }));
            Assert.Equal("1.2", Cell(Facad.Facad.QCSamplerGetKhastList("14041001"), "QCSampler_CV"));
            Assert.True(Facad.Facad.QCSamplerUpdate("14041001", Date, "14041000", "9", "100", "1.4", "0.5", "OK", "OK", new[] { "1|100|102" }, "14041001"));
            Assert.Equal("1.4", Cell(Facad.Facad.QCSamplerGetKhastList("14041001"), "QCSampler_CV"));
            Assert.True(Facad.Facad.QCSamplerDelete("14041001"));
            Assert.Equal(0, T(Facad.Facad.QCSamplerGetKhastList("14041001")).Rows.Count);
        }

        [Fact]
        public void QualitativeUrine()
        {
            Assert.True(Facad.Facad.QCSSAQualInsert("14041101", Date, "منفی", "SSA"));
            Assert.Equal("منفی", Cell(Facad.Facad.QCSSAQualGetKhastList("14041101"), "QCSSAQual_SSA"));
            // The SSA update keys on both the code and the lab.
            Assert.True(Facad.Facad.QCSSAQualUpdate("14041101", Date, "مثبت", "SSA", "14041101", Lab));
            Assert.Equal("مثبت", Cell(Facad.Facad.QCSSAQualGetKhastList("14041101"), "QCSSAQual_SSA"));
            Assert.True(Facad.Facad.QCSSAQualDelete("14041101"));
            Assert.Equal(0, T(Facad.Facad.QCSSAQualGetKhastList("14041101")).Rows.Count);
        }

        [Fact]
        public void ReminderAppointments()
        {
            // The row is written in plain SQL. CustomField2 is the source id the first lookup
            // uses, and the UniqueId it returns keys the second lookup.
            Assert.True(DLSQLC.DLSQLC.ExecuteSql("INSERT INTO Appointments (ReminderInfo, CustomField1, CustomField2) VALUES (N'یادآوری', N'admin', N'14041601')"));
            string id = Cell(Facad.Facad.ReminderGetAppointmentbySourceId("14041601"), "UniqueId");
            Assert.Equal("یادآوری", Cell(Facad.Facad.ReminderGetAppointmentbyId(id), "ReminderInfo"));
        }

        [Fact]
        public void RoleAndTheSeededSecurityCode()
        {
            // Role 10001 comes with the install under the seeded name, and its security code names
            // include QC.
            Assert.Equal("10001", Cell(Facad.Facad.RoleGetKhasListByName("مدیر سیستم"), "Role_id"));
            Assert.Contains("QC", Facad.Facad.UserGetSecurityCodeName("10001"));
            Assert.True(Facad.Facad.RoleInsert("14041201", "پذیرش", "1"));
            Assert.True(Facad.Facad.IsRole("14041201"));
            // After the rename, the role is found by its new name with the same id.
            Assert.True(Facad.Facad.RoleUpdate("14041201", "پذیرش و نمونه‌گیری", "1"));
            Assert.Equal("14041201", Cell(Facad.Facad.RoleGetKhasListByName("پذیرش و نمونه‌گیری"), "Role_id"));
        }

        [Fact]
        public void TBrittin()
        {
            // The update moves the status from OK to NOK; the empty arrays save no values.
            Assert.True(Facad.Facad.tbrittinInsert("14041301", "14041300", Date, "1", "OK", new string[0], new string[0]));
            Assert.Equal("OK", Cell(Facad.Facad.tbrittinGetKhastList("14041301", Lab, "1"), "TBrittin_Status"));
            Assert.True(Facad.Facad.tbrittinUpdate("14041301", "14041300", Date, "1", "NOK", new string[0], new string[0], "14041301"));
            Assert.Equal("NOK", Cell(Facad.Facad.tbrittinGetKhastList("14041301", Lab, "1"), "TBrittin_Status"));
            Assert.True(Facad.Facad.tbrittinDelete("14041301"));
            Assert.Equal(0, T(Facad.Facad.tbrittinGetKhastList("14041301", Lab, "1")).Rows.Count);
        }

        [Fact]
        public void TestCatalog()
        {
            // The TSend list must be empty here.
            Assert.Equal(0, T(Facad.Facad.TSendGetAllList()).Rows.Count);
            Assert.True(Facad.Facad.QCTestInsert("14041401", "1001", "CLIA", "Chemistry", "Glucose", "GLU", "", "1", "2", "3", "4", "5", "6", "7"));
            Assert.Equal("Glucose", Cell(Facad.Facad.QCTestGetKhastList("14041401"), "QCTest_Analyte"));
            Assert.True(Facad.Facad.QCTestDelete("14041401"));
            Assert.Equal(0, T(Facad.Facad.QCTestGetKhastList("14041401")).Rows.Count);
        }

        [Fact]
        public void UserSignsIn()
        {
            // The user signs in with the first password, then again with the changed one.
            Assert.True(Facad.Facad.UserInsert("u1", "0098765432", Lab, "pass1234", "true", "false", "false", new[] { "10001" }));
            Assert.True(Facad.Facad.UserLogin("0098765432", "pass1234"));
            Assert.Equal("10001", Cell(Facad.Facad.RoleGetUserRoleList("0098765432"), "Role_id"));
            Assert.True(Facad.Facad.UserUpdate("u1", "0098765432", Lab, "pass5678", "true", "false", "false", new[] { "10001" }, Lab, "0098765432"));
            Assert.True(Facad.Facad.UserLogin("0098765432", "pass5678"));
            // After the update the role list still holds one row, so roles are replaced, not
            // added.
            Assert.Equal("10001", ((DataRow)Assert.Single(T(Facad.Facad.RoleGetUserRoleList("0098765432")).Rows))["Role_id"]);
            Assert.True(Facad.Facad.RoleInsert("14041202", "کاربر آزمایشگاه", "1"));
            Assert.True(Facad.Facad.UserUpdate("u1", "0098765432", Lab, "pass5678", "true", "false", "false", new[] { "14041202" }, Lab, "0098765432"));
            // Switching the role array to 14041202 leaves only that role.
            Assert.Equal("14041202", ((DataRow)Assert.Single(T(Facad.Facad.RoleGetUserRoleList("0098765432")).Rows))["Role_id"]);
        }

        [Fact]
        public void WorkGroup()
        {
            // The group is renamed, given a member with a post, emptied of members, then deleted
            // logically. It stays in the list with a DeleteDescribtion that begins with the
            // deletion marker.
            Assert.True(Facad.Facad.WorkGroupInsert("14041501", Lab, "بیوشیمی"));
            Assert.True(Facad.Facad.WorkGroupUpdate("14041501", Lab, "هماتولوژی", "14041501"));
            Assert.True(Facad.Facad.WorkGroupPersonelInsert("14041501", "0011111111", Lab, "مسئول بخش"));
            Assert.Equal("مسئول بخش", Cell(Facad.Facad.WorkGroupGetPersonelList("14041501", Lab), "WGPersonel_Semat"));
            DataTable groups = T(Facad.Facad.workgroupGetAllList(Lab));
            Assert.Equal("هماتولوژی", groups.Select("WG_Code = '14041501'")[0]["WG_Name"].ToString());
            Assert.True(Facad.Facad.WorkGroupPersonelDeleteAll("14041501", Lab));
            Assert.Equal(0, T(Facad.Facad.WorkGroupGetPersonelCodes("14041501", Lab)).Rows.Count);
            Assert.True(Facad.Facad.WorkGroupDeleteLogical("14041501", Lab));
            Assert.StartsWith("حذف شده", T(Facad.Facad.workgroupGetAllList(Lab)).Select("WG_Code = '14041501'")[0]["DeleteDescribtion"].ToString());
        }

        [Fact]
        public void ScriptUpdateRunsANewerScriptAndRestoresItsBackup()
        {
            string dir = Path.Combine(Path.GetTempPath(), "qcdbupdate" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            string script = Path.Combine(dir, "2.0.1.3.sql");
            File.WriteAllText(script, "CREATE TABLE QcUpdateProbe (Probe_Id int NULL)\nGO\nUPDATE LabInfo SET LabInfo_Dbver = N'2.0.1.3'\nGO\n");
            File.WriteAllText(Path.Combine(dir, "2.0.1.1.sql"), "DROP TABLE LabInfo\nGO\n");

            DbScriptUpdater updater = new DbScriptUpdater("2.0.1.2", Directory.GetFiles(dir, "*.sql"), _db.Connection);
            Assert.Equal(new[] { script }, updater.ScriptFiles);
            string error = null;
            // The backup is taken before any script runs; Restore below returns the database to
            // it.
            Assert.True(updater.Backup(true, out error), error);
            int done = -1;
            // The callback gets each script's index and success; done ends at 0, the index of the
            // only script.
            Assert.True(updater.RunScripts(delegate (int i, bool ok) { if (ok) done = i; }, ref error), error);
            Assert.Equal(0, done);
            Assert.Equal("2.0.1.3", updater.NewVersion);
            Assert.Single(T(DLSQLC.DLSQLC.sqlselect("SELECT * FROM QcUpdateProbe")).Columns);

            // Restoring the backup undoes the script: the probe table is gone, so the select
            // yields no table, and LabInfo is back at 2.0.1.2.
            Assert.True(updater.Restore(out error), error);
            Assert.Equal("2.0.1.2", updater.NewVersion);
            Assert.Empty(DLSQLC.DLSQLC.sqlselect("SELECT * FROM QcUpdateProbe").Tables);
            Assert.Equal("2.0.1.2", Cell(DLSQLC.DLSQLC.sqlselect("SELECT LabInfo_Dbver FROM LabInfo"), "LabInfo_Dbver"));
        }
    }
}
