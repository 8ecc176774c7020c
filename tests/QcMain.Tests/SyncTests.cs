using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DBUpdate;
using Newtonsoft.Json.Linq;
using QcMain.Services;
using Xunit;

namespace QcMain.Tests
{
    /// <summary>The side menu's «همگام‌سازی» (QcMainFormFigma.SyncWithHub) on the web API stand-in, in a database of its own:
    /// the hub's catalogs replace the lab's instruments and work groups, which the other tests keep.</summary>
    [Collection("SqlServer")]
    [Trait("Needs", "SqlServer")]
    public class SyncTests
    {
        static readonly string Data = Path.Combine(Path.GetTempPath(), ConfigurationManager.AppSettings["LordetroApiData"]);
        readonly InstalledDatabase _db;

        public SyncTests(InstalledDatabase db)
        {
            _db = db;
        }

        [Fact]
        public async Task SyncPushesDailyResultsAndPullsTheLabsSerumControls()
        {
            var own = new SqlConnectionStringBuilder(_db.Connection) { InitialCatalog = "QcSync" + Guid.NewGuid().ToString("N").Substring(0, 8) };
            string version, detail;
            Assert.True(DbInstaller.Create(own.ConnectionString, out version, out detail), detail);
            try
            {
                string lab = Facad.Facad.GetLabCode(), meli = new Random().Next(100000000, 999999999) + "0";
                // a daily run saved here (its tests are deleted and written again, as every save does)
                string run = Facad.Facad.QCBiochemistryGetNextCode("1");
                Assert.True(Facad.Facad.QCBiochemistryInsert(run, "14046001", Facad.Facad.GetDateTimeNow(), new[] { "101|1001|1||", "198|1002|1||" }, "L-6001", "7", "", "1", "1"));
                // the hub: this user in this lab, and a serum control that the lab keeps
                Table("UserRole", new JObject { ["UserRole_UserName"] = meli, ["UserRole_RoleId"] = "1", ["UserRole_LabCode"] = lab });
                Table("SerumControl", new JObject { ["SerumControl_Serial"] = "L-6002", ["SerumControl_Company"] = "7", ["SerumControl_Name"] = "Liquichek", ["SerumControl_Level"] = "2" });
                Table("SerumControlInLab", new JObject { ["SerumControlInLab_Serial"] = "L-6002", ["SerumControlInLab_Company"] = "7", ["SerumControlInLab_LabCode"] = lab, ["SerumControlInLab_Form"] = "1", ["SerumControlInLab_StartDate"] = "1405/01/01", ["SerumControlInLab_EndDate"] = "1499/12/29" });
                Table("SerumControlInLabTest", new JObject { ["SerumControlInLabTest_SCCode"] = "L-6002", ["SerumControlInLabTest_Company"] = "7", ["SerumControlInLabTest_LabCode"] = lab, ["SerumControlInLabTest_TestCode"] = "1001", ["SerumControlInLabTest_Metude"] = "1", ["SerumControlInLabTest_Target"] = "250", ["SerumControlInLabTest_2SD"] = "20", ["SerumControlInLabTest_Active"] = "True" });

                using (var api = new LordetroWebApiClient())
                {
                    Assert.True((await api.SignUpAsync("رضا", "کریمی", meli, "09120000000", "pass-1", "")).Ok);
                    Assert.True((await api.SignInDetailedAsync(meli, "pass-1")).Ok);
                    Assert.True((await api.UpdateClaimAsync(lab)).Ok);
                    var report = await new QcSyncService(api).SyncMasterDataAsync(m => { });
                    Assert.True(report.Completed, report.FatalError);
                }

                var sent = JArray.Parse(File.ReadAllText(Path.Combine(Data, "tables", "QCBioTest.json")))
                    .Where(r => (string)r["QCBioTest_QCID"] == run && (string)r["QCBio_LabCode"] == lab).Select(r => (string)r["QCBio_Value"]);
                Assert.Equal(new[] { "101", "198" }, sent.OrderBy(v => v));
                Assert.True(Facad.Facad.IsSerumControlInLab(lab, "L-6002", "7", "1"));
                DataRow test = Facad.Facad.SerumControlInLabGetKhastListByTest(lab, "L-6002", "7", "1").Tables[0].Rows.Cast<DataRow>().Single();
                Assert.Equal("1001", test["SerumControlTest_TestCode"].ToString());
                Assert.Equal("250", test["SerumControlTest_Target"].ToString());
            }
            finally
            {
                DLSQLC.DLSQLC.init(_db.Connection);
            }
        }

        static void Table(string name, JObject row)
        {
            Directory.CreateDirectory(Path.Combine(Data, "tables"));
            File.WriteAllText(Path.Combine(Data, "tables", name + ".json"), new JArray(row).ToString());
        }
    }
}
