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
        static readonly string Data = Path.Combine(Path.GetTempPath(), ConfigurationManager.AppSettings["LordetroApiData"]);

        static string NewMeli() => new Random().Next(100000000, 999999999) + "0";

        [Fact]
        public async Task SignUpThenSignIn()
        {
            string meli = NewMeli();
            using (var api = new LordetroWebApiClient())
            {
                Assert.True((await api.SignUpAsync("سارا", "احمدی", meli, "09120000000", "pass-1", "")).Ok);

                var wrong = await api.SignInDetailedAsync(meli, "pass-2");
                Assert.False(wrong.Ok);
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
                Assert.True((await api.UpdateClaimAsync(lab)).Ok);
                Assert.False(await api.HasOrganizationManagerAsync(meli, lab));
                var laboratory = await api.GetMyLaboratoryAsync();
                Assert.Equal(lab, laboratory.Code);
                Assert.False(laboratory.IsApprovedAndActive);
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
            Assert.Equal("1", package.Result);
            Assert.Equal(version, package.Version);
            Assert.Equal(2, package.Files.Count);
            foreach (var file in package.Files)
            {
                byte[] content = Facad.Facad.WSDownloadUpdateFile(file.Version, file.FileName);
                Assert.Equal(File.ReadAllBytes(Path.Combine(dir, file.FileName)), content);
                Assert.Equal(file.Size, content.Length);
                using (var sha = SHA256.Create())
                    Assert.Equal(file.Hash, BitConverter.ToString(sha.ComputeHash(content)).Replace("-", "").ToLowerInvariant());
            }
            Assert.Null(Facad.Facad.WSDownloadUpdateFile(version, "missing.dll"));

            // QcAppUpdateForm's download: the package's files staged beside the program for the updater
            var stage = typeof(QcMainFormFigma).Assembly.GetType("QcMain.Services.QcAppUpdater").GetMethod("Stage");
            Assert.Equal(2, stage.Invoke(null, new object[] { package, new Action<int, int, string>((done, total, name) => { }) }));
            string staged = Path.Combine(System.Windows.Forms.Application.StartupPath, "Update", "staging", version);
            foreach (var file in package.Files)
                Assert.Equal(File.ReadAllBytes(Path.Combine(dir, file.FileName)), File.ReadAllBytes(Path.Combine(staged, file.FileName)));
        }
    }
}
