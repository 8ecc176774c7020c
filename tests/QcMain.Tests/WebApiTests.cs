/*
 * Exercises the program's web API client end to end: sign-up and sign-in, the laboratory
 * activation calls, an AI completion built from review chart statistics, and the listing, download
 * and staging of an update package. Tests seed the API by writing JSON tables or update files
 * under a shared temporary directory. Each test signs up a fresh random user, so repeated runs do
 * not collide with accounts made earlier.
 */
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using QcMain.Services;
using Xunit;

namespace QcMain.Tests
{
    // The program's web API clients, on the web API stand-in that .ci/run starts (stubs/LordetroApi).
    public class WebApiTests
    {
        /// <summary>
        /// This is the temp folder joined with the LordetroApiData app setting; the tests write
        /// tables and update folders here for the API to answer from.
        /// </summary>
        static readonly string Data = Path.Combine(Path.GetTempPath(), ConfigurationManager.AppSettings["LordetroApiData"]);

        /// <summary>
        /// Next excludes its upper bound, so this is a 9-digit number followed by "0", giving a
        /// 10-digit identifier such as 1234567890.
        /// </summary>
        static string NewMeli() => new Random().Next(100000000, 999999999) + "0";

        [Fact]
        public async Task SignUpThenSignIn()
        {
            string meli = NewMeli();
            using (var api = new LordetroWebApiClient())
            {
                Assert.True((await api.SignUpAsync("سارا", "احمدی", meli, "09120000000", "pass-1", "")).Ok);
                // a second sign-up of the same user: the answer that the login form offers «بررسی از وب» on
                var again = await api.SignUpAsync("سارا", "احمدی", meli, "09120000000", "pass-1", "");
                Assert.False(again.Ok);
                // The refusal is recognised by this text appearing in the message.
                Assert.Contains("Dublicate", again.Message);

                var wrong = await api.SignInDetailedAsync(meli, "pass-2");
                Assert.False(wrong.Ok);
                // A wrong password must be flagged as invalid credentials, not just reported as a
                // failed call.
                Assert.True(wrong.IsInvalidCredentials);
                Assert.True((await api.SignInDetailedAsync(meli, "pass-1")).Ok);
                Assert.Equal("سارا", (await api.GetProfileAsync(meli)).FirstName);
            }
        }

        [Fact]
        public async Task ActivationIsRefused()
        {
            string meli = NewMeli(), lab = "1241013788";
            // The maker's records: an approved, active laboratory, and this user among its staff.
            Directory.CreateDirectory(Path.Combine(Data, "tables"));
            // The role row ties the new user to the lab code, so the sign-in below can list the
            // lab among the user's organizations.
            File.WriteAllText(Path.Combine(Data, "tables", "Laboratory.json"),
                "[{\"Laboratory_Code\":\"" + lab + "\",\"Laboratory_Name\":\"آزمایشگاه مرکزی\",\"Laboratory_Status\":\"Approved\",\"Laboratory_Active\":true}]");
            File.WriteAllText(Path.Combine(Data, "tables", "UserRole.json"),
                "[{\"UserRole_UserName\":\"" + meli + "\",\"UserRole_RoleId\":\"1\",\"UserRole_LabCode\":\"" + lab + "\"}]");

            // The calls of LoginQCFigma.ActivateAsync.
            using (var api = new LordetroWebApiClient())
            {
                Assert.True((await api.SignUpAsync("مدیر", "آزمایشگاه", meli, "09120000000", "pass-1", "")).Ok);
                var auth = await api.SignInDetailedAsync(meli, "pass-1");
                Assert.Contains(auth.OrgList, o => o.LaboratoryCode == lab);
                // Claims the lab for the signed-in user before the queries that follow, which must
                // report no organization manager and a lab that is not approved and active.
                Assert.True((await api.UpdateClaimAsync(lab)).Ok);
                Assert.False(await api.HasOrganizationManagerAsync(meli, lab));
                var laboratory = await api.GetMyLaboratoryAsync();
                Assert.Equal(lab, laboratory.Code);
                Assert.False(laboratory.IsApprovedAndActive);
            }
        }

        [Fact]
        public async Task ReviewChartDataGoesToTheAiAndItsAnalysisIsRead()
        {
            // the review chart's level: four runs on a serum with target 100, fixed data mean 100 and SD 10
            var level = new QcMain.Models.QcReviewLevelSeries(1) { SerumSerial = "L-1", SerumName = "Lyphochek", Target = 100 };
            // The fixed data gives a mean of 500/5 = 100; the deviations are ±10 four times and 0
            // once, so the sample SD is sqrt(400/4) = 10.
            level.FixedValues.AddRange(new double[] { 90, 110, 90, 110, 100 });
            // The four run values average 436/4 = 109, the mean the commentary must quote, and 135
            // lies (135-100)/10 = 3.5 SD above the fixed mean.
            double[] values = { 101, 98, 135, 102 };
            for (int i = 0; i < values.Length; i++)
                level.Points.Add(new QcMain.Models.QcReviewPoint { Level = 1, Date = "1405/01/0" + (i + 1), SortDate = new DateTime(2026, 3, 21 + i), Run = "1", Value = values[i] });
            // Statistics are computed on the level with the fixed-data basis before the Westgard
            // evaluation reads that level.
            QcReviewStatistics.Compute(level, QcMain.Models.QcReviewBasis.FixedData);
            var westgard = QcWestgardEvaluator.Evaluate(new[] { level });

            // QcReviewChartForm.RunVkAssistanteAsync: the prompt, AI/Complete, the parsed analysis for VkAssistanteResultForm
            string prompt = VkAssistanteQcPrompt.BuildUserPrompt("1000", "بیوشیمی", "14041101", "BS-200", "1001", "Glucose", "1405/01/01", "1405/01/04",
                "FixedData", "داده‌های تثبیت‌شده", new[] { level }, westgard);
            using (var api = new LordetroWebApiClient())
            {
                string meli = NewMeli();
                Assert.True((await api.SignUpAsync("نرگس", "رضایی", meli, "09120000000", "pass-1", "")).Ok);
                Assert.True((await api.SignInDetailedAsync(meli, "pass-1")).Ok);
                // The request uses a low temperature and a JSON response format; Parse turns the
                // reply into an analysis with an overall status and here a single commentary
                // entry, tagged L1, for the single level.
                var result = await api.CompleteAiAsync(new QcMain.Models.AiCompleteRequest
                {
                    SystemPrompt = VkAssistanteQcPrompt.SystemPrompt,
                    Prompt = prompt,
                    Options = new QcMain.Models.AiCompleteOptions { Temperature = 0.2, MaxTokens = VkAssistanteQcPrompt.MaxTokens, Language = "fa", ResponseFormat = "json" }
                });
                // The call's Message becomes the failure text if the completion does not succeed.
                Assert.True(result.Ok, result.Message);
                var analysis = VkAssistanteQcPrompt.Parse(result);
                Assert.Equal("Reject", analysis.OverallStatus);
                var metric = Assert.Single(analysis.MetricsCommentary);
                Assert.Equal("L1", metric.Level);
                Assert.Contains("میانگین=109", metric.Comment);
            }
        }

        [Fact]
        public async Task UpdatePackageIsListedAndDownloaded()
        {
            string version = "99.0.0.1", dir = Path.Combine(Data, "updates", version);
            Directory.CreateDirectory(Path.Combine(dir, "Install"));
            File.WriteAllText(Path.Combine(dir, "Install", "99.0.sql"), "select 1");
            File.WriteAllText(Path.Combine(dir, "QcMain.exe"), "new program");
            using (var api = new LordetroWebApiClient())
                Assert.True((await api.SignUpAsync("رضا", "کریمی", NewMeli(), "09120000000", "pass-1", "")).Ok);

            var package = Facad.Facad.WSGetUpdatePackage();
            // The listing must report Result "1", the version folder written above and both of its
            // files.
            Assert.Equal("1", package.Result);
            Assert.Equal(version, package.Version);
            Assert.Equal(2, package.Files.Count);
            foreach (var file in package.Files)
            {
                // Each file is downloaded by version and name, then checked byte for byte against
                // the seeded file, against its Size, and against a lowercase hex SHA-256 with
                // BitConverter's dashes removed.
                byte[] content = Facad.Facad.WSDownloadUpdateFile(file.Version, file.FileName);
                Assert.Equal(File.ReadAllBytes(Path.Combine(dir, file.FileName)), content);
                Assert.Equal(file.Size, content.Length);
                using (var sha = SHA256.Create())
                    Assert.Equal(file.Hash, BitConverter.ToString(sha.ComputeHash(content)).Replace("-", "").ToLowerInvariant());
            }
            // A file name that is not in the package yields null rather than an exception.
            Assert.Null(Facad.Facad.WSDownloadUpdateFile(version, "missing.dll"));

            // QcAppUpdateForm's download: the package's files staged beside the program for the updater
            var stage = typeof(QcMainFormFigma).Assembly.GetType("QcMain.Services.QcAppUpdater").GetMethod("Stage");
            Assert.Equal(2, stage.Invoke(null, new object[] { package, new Action<int, int, string>((done, total, name) => { }) }));
            // The staged copies sit under Update/staging/<version> beside the executable and must
            // match the seeded files byte for byte.
            string staged = Path.Combine(System.Windows.Forms.Application.StartupPath, "Update", "staging", version);
            foreach (var file in package.Files)
                Assert.Equal(File.ReadAllBytes(Path.Combine(dir, file.FileName)), File.ReadAllBytes(Path.Combine(staged, file.FileName)));
            // the package leaves the hub, so a main form that the other tests open finds no update at its start
            Directory.Delete(dir, true);
        }
    }
}
