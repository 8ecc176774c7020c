/*
 * Builds quality-control dashboard data for one lab: seven department cards, a device list with
 * per-instrument status, and a short list of recent readings that need attention. The SQL reading
 * queries take their lab code from SafeLabCode and open their own SqlConnection from the stored
 * connection string. Readings from QCBiochemistry and QCBioTest are joined to SerumControlTest
 * ranges. They are then graded as stable, warning or out of control by ClassifyReading, or by the
 * matching inline check in GetActionItems. ComputeStatus counts those grades, either per test's
 * latest run or per day over a period, and ResolveBadge turns the counts into a health badge.
 * Instrument rows come from Facad.Facad and are keyed by instrument code, which is matched against
 * QCBio_InsSerial when labels and statuses are filled. Most database failures are caught and leave
 * partly filled results instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using Facad;
using QcMain.Models;

namespace QcMain.Services
{
    /// <summary>
    /// Holds no mutable state beyond the readonly connection string, and each public method runs
    /// its own queries, so one instance can serve repeated calls.
    /// </summary>
    public class QcDashboardService
    {
        /// <summary>
        /// Used to open a fresh connection for every query; the constructor stores it without
        /// checking it.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Share of counted days at which a Period-mode badge is raised: out-of-control days
        /// reaching it give Critical, and warning days reaching it give Warning.
        /// </summary>
        private const double PeriodCriticalRatio = 0.1;

        public QcDashboardService(string connectionString)
        {
            _connectionString = connectionString;
        }

        public List<QcModuleSummary> GetModuleSummaries()
        {
            // Defaults to Operational mode, where each test's latest run is graded.
            return GetModuleSummaries(QcStatusQueryOptions.Operational());
        }

        /// <summary>شش بخش پنل به همراه بخش عمومی (۷ کارت).</summary>
        public List<QcModuleSummary> GetModuleSummaries(QcStatusQueryOptions options)
        {
            // A null options object is treated the same as the parameterless overload.
            if (options == null)
                options = QcStatusQueryOptions.Operational();

            string lab = SafeLabCode();
            // Cards come back in form-code order 1 to 7, with form 5 built by BuildGeneralModule
            // so it also gets the distilled-water count.
            return new List<QcModuleSummary>
            {
                BuildFormModule(QcModuleKind.Biochemistry, "بیوشیمی", "1", "Bio", lab, "Biochemistry", options),
                BuildFormModule(QcModuleKind.Hematology, "هماتولوژی", "2", "Hemato", lab, "Hematology", options),
                BuildFormModule(QcModuleKind.Hormone, "هورمون شناسی", "3", "Hormon", lab, "Hormone", options),
                BuildFormModule(QcModuleKind.Microbiology, "میکروب شناسی", "4", "4", lab, "Microbiology", options),
                BuildGeneralModule(lab, options),
                BuildFormModule(QcModuleKind.UrineAnalysis, "آنالیز ادرار", "6", "6", lab, "Urine Analysis", options),
                BuildFormModule(QcModuleKind.Immuno, "ایمونولوژی", "7", "7", lab, "Immuno", options)
            };
        }

        /// <summary>
        /// Scans the newest QC readings across forms 1 to 7 and returns up to take alerts, newest
        /// first, graded with the same arithmetic as ClassifyReading.
        /// </summary>
        public List<QcActionItem> GetActionItems(int take = 8)
        {
            var items = new List<QcActionItem>();
            string lab = SafeLabCode();

            const string sql = @"
SELECT TOP (@take)
    b.QCBio_Form,
    b.QCBio_Date,
    b.QCBio_Serum,
    t.QCBio_Test,
    t.QCBio_Value,
    sc.SerumControlTest_Min,
    sc.SerumControlTest_Max,
    sc.SerumControlTest_Target,
    sc.SerumControlTest_2SD,
    qt.QCTest_ShortName
FROM QCBiochemistry b
INNER JOIN QCBioTest t ON t.QCBioTest_QCID = b.QCBio_Id AND t.QCBio_LabCode = b.QCBio_LabCode
LEFT JOIN SerumControlTest sc
    ON sc.SerumControlTest_SCCode = b.QCBio_Serum
   AND sc.SerumControlTest_Company = b.QCBio_SerumCompany
   AND sc.SerumControlTest_TestCode = t.QCBio_Test
LEFT JOIN QCTest qt ON qt.QCTest_Code = t.QCBio_Test
WHERE b.QCBio_LabCode = @lab
  AND b.QCBio_Form IN ('1','2','3','4','5','6','7')
ORDER BY b.QCBio_Date DESC, b.QCBio_Id DESC";

            try
            {
                using (var connection = new SqlConnection(_connectionString))
                using (var command = new SqlCommand(sql, connection))
                {
                    command.Parameters.AddWithValue("@lab", lab);
                    // Three times take rows are fetched because stable or ungradable rows are
                    // skipped; fewer than take items can still come back when most recent readings
                    // are in control.
                    command.Parameters.AddWithValue("@take", take * 3);
                    connection.Open();
                    using (var reader = command.ExecuteReader())
                    {
                        // Stops as soon as take items exist, leaving the remaining rows unread.
                        while (reader.Read() && items.Count < take)
                        {
                            double value;
                            // A reading needs both a numeric value and a range from TryGetRange;
                            // without either it cannot be graded and is skipped.
                            if (!TryDouble(reader["QCBio_Value"], out value) || !TryGetRange(reader, out double min, out double max))
                                continue;

                            double target;
                            // Without a stored target the range midpoint stands in, e.g. min 90
                            // and max 110 give 100.
                            if (!TryDouble(reader["SerumControlTest_Target"], out target))
                                target = (min + max) / 2.0;

                            // Holds the full Min–Max width, not one SD; the 0.0001 floor keeps the
                            // next division finite when min equals max.
                            double sd = Math.Max(0.0001, max - min);

                            // Min–Max spans ±3 SD: from 2 SD a reading nears its edge (warning), past it is out of control
                            double z = Math.Abs(value - target) / (sd / 6.0);
                            // Example: min 90, max 110 and target 100 give an SD unit of 20/6 ≈
                            // 3.33, so 107 has z ≈ 2.1 (warning) and 111 lies outside the range
                            // (critical); readings under z 2 add nothing.
                            if (value < min || value > max || z >= 3.0)
                            {
                                items.Add(MakeAction(QcActionSeverity.Critical, reader, value));
                            }
                            else if (z >= 2.0)
                            {
                                items.Add(MakeAction(QcActionSeverity.Warning, reader, value));
                            }
                        }
                    }
                }
            }
            catch { }

            // Items found before any database error are still returned, because the empty catch
            // above swallows the error.
            return items;
        }

        /// <summary>
        /// Builds one alert from the current reader row. The message holds the serum, the test
        /// short name (or the test code if there is none), the severity wording and the value.
        /// TimeLabel carries the reading's date as text, while OccurredAt is the time the item was
        /// built.
        /// </summary>
        private QcActionItem MakeAction(QcActionSeverity severity, IDataRecord r, double value)
        {
            string sev = severity == QcActionSeverity.Critical ? "خارج از محدوده" : "نزدیک مرز هشدار";
            return new QcActionItem
            {
                Severity = severity,
                ModuleTitle = FormTitle(r["QCBio_Form"]),
                Message = string.Format("کنترل {0} — {1} {2} ({3})",
                    NullStr(r["QCBio_Serum"]),
                    NullStr(r["QCTest_ShortName"], NullStr(r["QCBio_Test"])),
                    sev, value),
                TimeLabel = NullStr(r["QCBio_Date"]),
                QcFormCode = MapWizardType(r["QCBio_Form"]),
                OccurredAt = DateTime.Now
            };
        }

        /// <summary>
        /// Fills one department card. Device and test counts come from two COUNT DISTINCT queries
        /// on the form code, then status counts and the badge come from ComputeStatus across all
        /// instruments of that form.
        /// </summary>
        private QcModuleSummary BuildFormModule(QcModuleKind kind, string title, string formId, string wizardType, string lab, string eng, QcStatusQueryOptions options)
        {
            var summary = new QcModuleSummary
            {
                Kind = kind,
                Title = title,
                QcFormId = formId,
                WizardType = wizardType,
                StatusCaption = options.Caption()
            };

            try
            {
                // Counts distinct instrument serials that have recorded this form, not the
                // instruments in the catalog.
                int deviceCount = ScalarInt(@"
SELECT COUNT(DISTINCT QCBio_InsSerial)
FROM QCBiochemistry
WHERE QCBio_LabCode = @lab AND QCBio_Form = @form", lab, formId);

                int testCount = ScalarInt(@"
SELECT COUNT(DISTINCT t.QCBio_Test)
FROM QCBiochemistry b
INNER JOIN QCBioTest t ON t.QCBioTest_QCID = b.QCBio_Id AND t.QCBio_LabCode = b.QCBio_LabCode
WHERE b.QCBio_LabCode = @lab AND b.QCBio_Form = @form", lab, formId);

                summary.DeviceCount = deviceCount;
                summary.TestCount = testCount;
                summary.Subtitle = string.Format("{0} دستگاه  |  {1} تست", deviceCount, testCount);

                // Passing no instrument serial grades the latest run of every test of the form,
                // whichever instrument produced it.
                var st = ComputeStatus(lab, formId, null, options);
                ApplyStatusToModule(summary, st, options);
            }
            catch
            {
                // If a count query throws, the subtitle falls back to the English department name,
                // with zero stable and a Normal badge; counts not yet assigned keep their
                // defaults.
                summary.Subtitle = eng;
                summary.StableCount = 0;
                summary.HealthBadge = QcHealthBadge.Normal;
            }

            return summary;
        }

        /// <summary>
        /// Builds form 5's card like any other, then adjusts its subtitle for distilled-water
        /// records.
        /// </summary>
        private QcModuleSummary BuildGeneralModule(string lab, QcStatusQueryOptions options)
        {
            var summary = BuildFormModule(QcModuleKind.General,
                "عمومی", "5",
                "5", lab, "General", options);

            try
            {
                int distilled = 0;
                // Checking for the table first lets labs without QCDistilledWater keep the normal
                // subtitle instead of reaching the catch.
                if (TableExists("QCDistilledWater"))
                {
                    // Null is passed for the form because this SQL has no @form, so ScalarInt adds
                    // only @lab.
                    distilled = ScalarInt(@"
SELECT COUNT(*)
FROM QCDistilledWater
WHERE QCDistilledWater_LabCode = @lab", lab, null);
                }

                // A positive count is appended to the existing subtitle. With no devices, no tests
                // and no distilled-water rows, a fixed descriptive subtitle replaces it.
                if (distilled > 0)
                    summary.Subtitle = string.Format("{0}  |  آب مقطر: {1}", summary.Subtitle, distilled);
                else if (summary.DeviceCount == 0 && summary.TestCount == 0)
                    summary.Subtitle = "آب مقطر و کنترل‌های عمومی";
            }
            catch { }

            return summary;
        }

        public List<QcDeviceSummary> GetDeviceSummaries()
        {
            return GetDeviceSummaries(QcStatusQueryOptions.Operational());
        }

        /// <summary>
        /// Runs one status query per device after the lite list is built, so cost grows with the
        /// number of catalog instruments.
        /// </summary>
        public List<QcDeviceSummary> GetDeviceSummaries(QcStatusQueryOptions options)
        {
            var list = GetDeviceSummariesLite();
            foreach (var item in list)
                FillDeviceStatus(item, options);
            SortDevices(list);
            return list;
        }


        /// <summary>
        /// Returns devices without status counts: catalog rows from Facad with deleted instruments
        /// hidden, one entry per code, enriched with latest control labels and sorted by department
        /// and name.
        /// </summary>
        public List<QcDeviceSummary> GetDeviceSummariesLite()
        {
            // Case-insensitive keys merge codes that differ only in case; the first row for a code
            // wins because later duplicates are skipped.
            var byCode = new Dictionary<string, QcDeviceSummary>(StringComparer.OrdinalIgnoreCase);
            string lab = SafeLabCode();

            try
            {
                var ds = QcInstrumentVisibility.HideDeleted(Facad.Facad.InstrumentGetAllList(), "Instrument_Code");
                if (ds != null && ds.Tables.Count > 0)
                {
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        string code = NullStr(row["Instrument_Code"]);
                        if (string.IsNullOrWhiteSpace(code) || byCode.ContainsKey(code)) continue;

                        string name = NullStr(row["Instrument_Name"]);
                        // Optional columns are read only when present, so catalogs lacking them
                        // yield empty strings rather than an exception.
                        string type = NullStr(row.Table.Columns.Contains("InsType_NameFa") ? row["InsType_NameFa"] : null);
                        if (string.IsNullOrEmpty(type) && row.Table.Columns.Contains("Instrument_Type"))
                            type = NullStr(row["Instrument_Type"]);
                        string typeEn = NullStr(row.Table.Columns.Contains("InsType_NameEn") ? row["InsType_NameEn"] : null);
                        string wg = NullStr(row.Table.Columns.Contains("WG_Name") ? row["WG_Name"] : null);
                        string station = NullStr(row.Table.Columns.Contains("Instrument_Station") ? row["Instrument_Station"] : null);
                        string formId;
                        string dept;
                        // Department comes from the work-group name; a blank work group and blank
                        // station give an empty form id and the title other.
                        ResolveDepartmentFromStation(wg, station, out formId, out dept);

                        // Example: type X with name Y gives "X - Y"; with no type the name alone
                        // is used, and with neither the code.
                        string displayName = string.IsNullOrEmpty(type) ? (string.IsNullOrEmpty(name) ? code : name)
                            : type + " - " + name;

                        // Each device starts with no control, zero tests and a placeholder lot
                        // label that EnrichLatestControlLabels may replace.
                        byCode[code] = new QcDeviceSummary
                        {
                            InstrumentCode = code,
                            InstrumentName = displayName,
                            InstrumentType = string.IsNullOrEmpty(typeEn) ? type : typeEn,
                            QcFormId = formId,
                            WizardType = MapWizardType(formId),
                            DepartmentTitle = dept,
                            ControlName = "",
                            LotLabel = "بدون کنترل ثبت‌شده",
                            TestCount = 0
                        };
                    }
                }
            }
            catch { }

            // Runs even if catalog loading failed; the empty dictionary then makes it return at
            // once.
            EnrichLatestControlLabels(byCode, lab);

            var list = new List<QcDeviceSummary>(byCode.Values);
            SortDevices(list);
            return list;
        }

        /// <summary>دستگاه‌های کاتالوگ این فرم را که در فهرست نیستند اضافه می‌کند و نام دستگاه‌های موجود را به‌روز می‌کند.</summary>
        public void MergeInstrumentCatalog(List<QcDeviceSummary> list, string formId)
        {
            // Does nothing for a null list or an empty form id. Otherwise the catalog is filtered
            // by the form's English name from QcFormMetadata.
            if (list == null || string.IsNullOrEmpty(formId)) return;

            try
            {
                var ds = QcInstrumentVisibility.HideDeleted(Facad.Facad.InstrumentGetAllList(QcFormMetadata.ToEnglishName(formId)), "Instrument_Code");
                if (ds == null || ds.Tables.Count == 0) return;

                // Indexes the caller's list by code, case-insensitively, so catalog rows update
                // matching entries in place instead of duplicating them.
                var existing = new Dictionary<string, QcDeviceSummary>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in list)
                {
                    if (item != null && !string.IsNullOrWhiteSpace(item.InstrumentCode))
                        existing[item.InstrumentCode] = item;
                }

                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    string code = NullStr(row["Instrument_Code"]);
                    if (string.IsNullOrWhiteSpace(code)) continue;

                    string name = NullStr(row["Instrument_Name"]);
                    string type = NullStr(row.Table.Columns.Contains("InsType_NameFa") ? row["InsType_NameFa"] : null);
                    if (string.IsNullOrEmpty(type) && row.Table.Columns.Contains("Instrument_Type"))
                        type = NullStr(row["Instrument_Type"]);
                    string typeEn = NullStr(row.Table.Columns.Contains("InsType_NameEn") ? row["InsType_NameEn"] : null);
                    // Unlike GetDeviceSummariesLite, the English type here also falls back to
                    // Instrument_Type.
                    if (string.IsNullOrEmpty(typeEn) && row.Table.Columns.Contains("Instrument_Type"))
                        typeEn = NullStr(row["Instrument_Type"]);

                    string displayName = string.IsNullOrEmpty(type) ? (string.IsNullOrEmpty(name) ? code : name)
                        : type + " - " + name;

                    QcDeviceSummary item;
                    // Existing entries keep their form and control labels. Only the display name
                    // (when the catalog has a name) and a missing type are refreshed.
                    if (existing.TryGetValue(code, out item))
                    {
                        if (!string.IsNullOrEmpty(name))
                            item.InstrumentName = displayName;
                        if (string.IsNullOrEmpty(item.InstrumentType))
                            item.InstrumentType = string.IsNullOrEmpty(typeEn) ? type : typeEn;
                        continue;
                    }

                    string wg = NullStr(row.Table.Columns.Contains("WG_Name") ? row["WG_Name"] : null);
                    string station = NullStr(row.Table.Columns.Contains("Instrument_Station") ? row["Instrument_Station"] : null);
                    string resolvedFormId;
                    string dept;
                    ResolveDepartmentFromStation(wg, station, out resolvedFormId, out dept);
                    // When the work group maps to no form, the form being merged is used.
                    if (string.IsNullOrEmpty(resolvedFormId))
                        resolvedFormId = formId;

                    var added = new QcDeviceSummary
                    {
                        InstrumentCode = code,
                        InstrumentName = displayName,
                        InstrumentType = string.IsNullOrEmpty(typeEn) ? type : typeEn,
                        QcFormId = resolvedFormId,
                        WizardType = MapWizardType(resolvedFormId),
                        DepartmentTitle = dept,
                        ControlName = "",
                        LotLabel = "بدون کنترل ثبت‌شده",
                        TestCount = 0
                    };
                    // Registering the new entry means a later catalog row with the same code
                    // updates it instead of adding a second one.
                    existing[code] = added;
                    list.Add(added);
                }
            }
            catch { }
        }

        /// <summary>
        /// Maps only the work-group name through QcFormMetadata.TryMapStationToForm; the station
        /// code counts only in the blank check. Unmapped names give an empty form id and the title
        /// other.
        /// </summary>
        private static void ResolveDepartmentFromStation(string wgName, string stationCode, out string formId, out string departmentTitle)
        {
            if (string.IsNullOrWhiteSpace(stationCode) && string.IsNullOrWhiteSpace(wgName))
            {
                formId = "";
                departmentTitle = "other";
                return;
            }

            if (QcFormMetadata.TryMapStationToForm(wgName, out formId, out departmentTitle))
                return;

            formId = "";
            departmentTitle = "other";
        }

        /// <summary>
        /// Makes two independent passes. The first sets each device's control to the serum of its
        /// newest QC run and fills a missing form id. The second swaps in the SerumControl name
        /// where one matches. The second relies on ControlName from the first, so their order
        /// matters.
        /// </summary>
        private void EnrichLatestControlLabels(Dictionary<string, QcDeviceSummary> byCode, string lab)
        {
            if (byCode == null || byCode.Count == 0) return;

            // ROW_NUMBER restarts per instrument serial, ordered by date then id descending, so rn
            // = 1 is each instrument's newest run within forms 1 to 7.
            const string latestSql = @"
;WITH Ranked AS (
    SELECT
        CONVERT(nvarchar(50), b.QCBio_InsSerial) AS InsSerial,
        CONVERT(nvarchar(20), b.QCBio_Form) AS FormId,
        CONVERT(nvarchar(100), b.QCBio_Serum) AS Serum,
        ROW_NUMBER() OVER (
            PARTITION BY b.QCBio_InsSerial
            ORDER BY b.QCBio_Date DESC, b.QCBio_Id DESC) AS rn
    FROM QCBiochemistry b
    WHERE b.QCBio_LabCode = @lab
      AND b.QCBio_Form IN ('1','2','3','4','5','6','7')
      AND b.QCBio_InsSerial IS NOT NULL
)
SELECT r.InsSerial, r.FormId, r.Serum
FROM Ranked r
WHERE r.rn = 1";

            try
            {
                using (var connection = new SqlConnection(_connectionString))
                using (var command = new SqlCommand(latestSql, connection))
                {
                    command.Parameters.AddWithValue("@lab", lab);
                    connection.Open();
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string ins = NullStr(reader["InsSerial"]);
                            QcDeviceSummary item;
                            // Serials are matched to catalog instrument codes case-insensitively;
                            // runs from instruments not in the dictionary are ignored.
                            if (!string.IsNullOrWhiteSpace(ins) && byCode.TryGetValue(ins, out item))
                            {
                                string serial = NullStr(reader["Serum"]);
                                if (!string.IsNullOrEmpty(serial))
                                {
                                    item.ControlName = serial;
                                    item.LotLabel = serial;
                                }

                                // A form id already resolved from the work group is kept; the
                                // latest run's form only fills a gap.
                                if (string.IsNullOrEmpty(item.QcFormId))
                                {
                                    string form = NullStr(reader["FormId"]);
                                    if (!string.IsNullOrEmpty(form))
                                    {
                                        item.QcFormId = form;
                                        item.WizardType = MapWizardType(form);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            const string nameSql = @"
SELECT CONVERT(nvarchar(100), SerumControl_Serial) AS Serial, SerumControl_Name
FROM SerumControl
WHERE SerumControl_LabCode = @lab";

            try
            {
                using (var connection = new SqlConnection(_connectionString))
                using (var command = new SqlCommand(nameSql, connection))
                {
                    command.Parameters.AddWithValue("@lab", lab);
                    connection.Open();
                    // Maps serial to name; a repeated serial keeps the last name read.
                    var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string serial = NullStr(reader["Serial"]);
                            string name = NullStr(reader["SerumControl_Name"]);
                            if (!string.IsNullOrEmpty(serial) && !string.IsNullOrEmpty(name))
                                names[serial] = name;
                        }
                    }

                    foreach (var item in byCode.Values)
                    {
                        string friendly;
                        if (!string.IsNullOrEmpty(item.ControlName) && names.TryGetValue(item.ControlName, out friendly))
                        {
                            // The lot label keeps the serum serial and ControlName becomes the
                            // friendly name, e.g. serial S with name N ends as ControlName N and
                            // LotLabel S.
                            item.LotLabel = item.ControlName;
                            item.ControlName = friendly;
                        }
                    }
                }
            }
            catch { }
        }

        public void FillDeviceStatus(QcDeviceSummary item)
        {
            FillDeviceStatus(item, QcStatusQueryOptions.Operational());
        }

        /// <summary>
        /// Grades the device's form readings filtered to its instrument code as serial. A null item
        /// is ignored, and null options mean Operational.
        /// </summary>
        public void FillDeviceStatus(QcDeviceSummary item, QcStatusQueryOptions options)
        {
            if (item == null) return;
            if (options == null)
                options = QcStatusQueryOptions.Operational();

            string lab = SafeLabCode();
            var st = ComputeStatus(lab, item.QcFormId, item.InstrumentCode, options);
            ApplyStatusToDevice(item, st, options);
        }

        /// <summary>
        /// Orders by department title, then display name, both by ordinal comparison;
        /// string.Compare places null before any string.
        /// </summary>
        private static void SortDevices(List<QcDeviceSummary> list)
        {
            list.Sort(delegate(QcDeviceSummary a, QcDeviceSummary b)
            {
                int dept = string.Compare(a.DepartmentTitle, b.DepartmentTitle, StringComparison.Ordinal);
                if (dept != 0) return dept;
                return string.Compare(a.InstrumentName, b.InstrumentName, StringComparison.Ordinal);
            });
        }

        /// <summary>
        /// Period mode counts days over options.PeriodDays; any other mode, or null options, counts
        /// tests by their latest run.
        /// </summary>
        private StatusCounts ComputeStatus(string lab, string formId, string insSerial, QcStatusQueryOptions options)
        {
            if (options != null && options.Mode == QcDashboardStatusMode.Period)
                return ComputePeriodDayStatus(lab, formId, insSerial, options.PeriodDays);

            return ComputeOperationalStatus(lab, formId, insSerial);
        }

        /// <summary>آخرین ران هر تست.</summary>
        private StatusCounts ComputeOperationalStatus(string lab, string formId, string insSerial)
        {
            var result = new StatusCounts();
            // The instrument filter is spliced in as fixed text while its value goes through @ins,
            // so the parameter is added exactly when the clause is.
            string insClause = string.IsNullOrEmpty(insSerial) ? "" : " AND CONVERT(nvarchar(50), b.QCBio_InsSerial) = @ins ";

            // Latest is partitioned by test code only, so without an instrument filter one run per
            // test is taken across all instruments of the form, the newest by date then id.
            string sql = @"
;WITH Latest AS (
    SELECT t.QCBio_Test, t.QCBio_Value, b.QCBio_Serum, b.QCBio_SerumCompany,
           ROW_NUMBER() OVER (PARTITION BY t.QCBio_Test ORDER BY b.QCBio_Date DESC, b.QCBio_Id DESC) AS rn
    FROM QCBiochemistry b
    INNER JOIN QCBioTest t ON t.QCBioTest_QCID = b.QCBio_Id AND t.QCBio_LabCode = b.QCBio_LabCode
    WHERE b.QCBio_LabCode = @lab AND b.QCBio_Form = @form " + insClause + @"
)
SELECT l.QCBio_Value, sc.SerumControlTest_Min, sc.SerumControlTest_Max, sc.SerumControlTest_Target, sc.SerumControlTest_2SD
FROM Latest l
LEFT JOIN SerumControlTest sc
  ON sc.SerumControlTest_SCCode = l.QCBio_Serum
 AND sc.SerumControlTest_Company = l.QCBio_SerumCompany
 AND sc.SerumControlTest_TestCode = l.QCBio_Test
WHERE l.rn = 1";

            try
            {
                using (var connection = new SqlConnection(_connectionString))
                using (var command = new SqlCommand(sql, connection))
                {
                    command.Parameters.AddWithValue("@lab", lab);
                    command.Parameters.AddWithValue("@form", formId);
                    if (!string.IsNullOrEmpty(insSerial))
                        command.Parameters.AddWithValue("@ins", insSerial);
                    connection.Open();
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                            AccumulateReading(reader, ref result);
                    }
                }
            }
            catch { }

            // Each test counts once, and ungradable tests count as stable, so the total equals the
            // number of tests with a latest run unless a failure cuts the read short.
            return result;
        }

        /// <summary>در بازه، برای هر روز بدترین وضعیت: خارج کنترل > چند مورد هشدار > همه پایدار.</summary>
        private StatusCounts ComputePeriodDayStatus(string lab, string formId, string insSerial, int days)
        {
            // CountsAreDays tells the Apply methods to skip their test-count fallbacks.
            var result = new StatusCounts { CountsAreDays = true };
            // Example: days 7 covers today and the six days before; 0 or negative values are
            // treated as 1, meaning today only.
            string fromDate = PersianDateDaysAgo(Math.Max(1, days));
            string toDate = PersianDateToday();
            string insClause = string.IsNullOrEmpty(insSerial) ? "" : " AND CONVERT(nvarchar(50), b.QCBio_InsSerial) = @ins ";

            // QCBio_Date is compared as text against yyyy/MM/dd strings from ToPersianDate, so
            // ordering holds only for dates stored in that same padded form.
            string sql = @"
SELECT b.QCBio_Date, t.QCBio_Value, sc.SerumControlTest_Min, sc.SerumControlTest_Max,
       sc.SerumControlTest_Target, sc.SerumControlTest_2SD
FROM QCBiochemistry b
INNER JOIN QCBioTest t ON t.QCBioTest_QCID = b.QCBio_Id AND t.QCBio_LabCode = b.QCBio_LabCode
LEFT JOIN SerumControlTest sc
  ON sc.SerumControlTest_SCCode = b.QCBio_Serum
 AND sc.SerumControlTest_Company = b.QCBio_SerumCompany
 AND sc.SerumControlTest_TestCode = t.QCBio_Test
WHERE b.QCBio_LabCode = @lab AND b.QCBio_Form = @form
  AND b.QCBio_Date >= @from AND b.QCBio_Date <= @to " + insClause;

            // Holds the worst level per date string: 0 stable, 1 warning, 2 out of control.
            var worstByDay = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            try
            {
                using (var connection = new SqlConnection(_connectionString))
                using (var command = new SqlCommand(sql, connection))
                {
                    command.Parameters.AddWithValue("@lab", lab);
                    command.Parameters.AddWithValue("@form", formId);
                    command.Parameters.AddWithValue("@from", fromDate);
                    command.Parameters.AddWithValue("@to", toDate);
                    if (!string.IsNullOrEmpty(insSerial))
                        command.Parameters.AddWithValue("@ins", insSerial);
                    connection.Open();
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string day = NullStr(reader["QCBio_Date"]);
                            if (string.IsNullOrWhiteSpace(day))
                                continue;

                            int level = ClassifyReading(reader);
                            int existing;
                            if (!worstByDay.TryGetValue(day, out existing) || level > existing)
                                worstByDay[day] = level;
                        }
                    }
                }
            }
            catch { }

            // Only days with at least one reading are counted. For example, day levels 0, 1, 2 and
            // 0 give Stable 2, Warn 1 and Ooc 1.
            foreach (var pair in worstByDay)
            {
                if (pair.Value >= 2)
                    result.Ooc++;
                else if (pair.Value == 1)
                    result.Warn++;
                else
                    result.Stable++;
            }

            return result;
        }

        /// <summary>
        /// StatusCounts is a struct, so it is passed by ref for the increments to reach the
        /// caller's value.
        /// </summary>
        private static void AccumulateReading(IDataRecord r, ref StatusCounts result)
        {
            int level = ClassifyReading(r);
            if (level >= 2)
                result.Ooc++;
            else if (level == 1)
                result.Warn++;
            else
                result.Stable++;
        }

        /// <summary>
        /// Grades one row. It returns 0 when the value or range is missing or z is under 2, 1 when
        /// z is from 2 up to 3, and 2 when z is 3 or more or the value is outside Min–Max.
        /// </summary>
        private static int ClassifyReading(IDataRecord r)
        {
            double value;
            if (!TryDouble(r["QCBio_Value"], out value))
                return 0;

            if (!TryGetRange(r, out double min, out double max))
                return 0;

            double target;
            if (!TryDouble(r["SerumControlTest_Target"], out target))
                target = (min + max) / 2.0;

            double sd = Math.Max(0.0001, max - min);
            // Min–Max spans ±3 SD: from 2 SD a reading nears its edge (warning), past it is out of control
            double z = Math.Abs(value - target) / (sd / 6.0);

            // With an off-centre target, e.g. min 90, max 110, target 95, a value of 106 is inside
            // the range but z = 11/3.33 ≈ 3.3, so it is out of control.
            if (value < min || value > max || z >= 3.0)
                return 2;
            if (z >= 2.0)
                return 1;
            return 0;
        }

        /// <summary>
        /// Copies counts and caption onto the device. In Operational mode an empty result sets
        /// StableCount to TestCount, and a device with no TestCount takes the graded total instead.
        /// Period mode leaves both alone because its counts are days.
        /// </summary>
        private static void ApplyStatusToDevice(QcDeviceSummary item, StatusCounts st, QcStatusQueryOptions options)
        {
            item.StableCount = st.Stable;
            item.WarningCount = st.Warn;
            item.OutOfControlCount = st.Ooc;
            item.CountsAreDays = st.CountsAreDays;
            item.StatusCaption = options.Caption();

            if (item.TotalStatusCount == 0 && !st.CountsAreDays)
                item.StableCount = Math.Max(item.TestCount, 0);
            else if (item.TestCount == 0 && !st.CountsAreDays)
                item.TestCount = item.TotalStatusCount;

            item.HealthBadge = ResolveBadge(st, options.Mode);
        }

        /// <summary>
        /// Same as ApplyStatusToDevice, but TestCount is never changed because it already came from
        /// the distinct-test query.
        /// </summary>
        private static void ApplyStatusToModule(QcModuleSummary summary, StatusCounts st, QcStatusQueryOptions options)
        {
            summary.StableCount = st.Stable;
            summary.WarningCount = st.Warn;
            summary.OutOfControlCount = st.Ooc;
            summary.CountsAreDays = st.CountsAreDays;
            summary.StatusCaption = options.Caption();

            if (summary.TotalStatusCount == 0 && !st.CountsAreDays)
                summary.StableCount = Math.Max(summary.TestCount, 0);

            summary.HealthBadge = ResolveBadge(st, options.Mode);
        }

        /// <summary>
        /// Example for Period mode over 30 counted days: 2 out-of-control days give 0.067, so
        /// Warning; 3 give 0.1, so Critical. With no out-of-control days, 3 warning days give
        /// Warning and 2 give Normal.
        /// </summary>
        private static QcHealthBadge ResolveBadge(StatusCounts st, QcDashboardStatusMode mode)
        {
            int total = st.Stable + st.Warn + st.Ooc;
            if (mode == QcDashboardStatusMode.Period)
            {
                if (total <= 0)
                    return QcHealthBadge.Normal;
                if ((double)st.Ooc / total >= PeriodCriticalRatio)
                    return QcHealthBadge.Critical;
                if (st.Ooc > 0 || (double)st.Warn / total >= PeriodCriticalRatio)
                    return QcHealthBadge.Warning;
                return QcHealthBadge.Normal;
            }

            // In Operational mode a single out-of-control test makes the badge Critical, and a
            // single warning makes it Warning.
            if (st.Ooc > 0)
                return QcHealthBadge.Critical;
            if (st.Warn > 0)
                return QcHealthBadge.Warning;
            return QcHealthBadge.Normal;
        }

        /// <summary>
        /// Counts of stable, warning and out-of-control items; CountsAreDays marks them as days
        /// rather than tests.
        /// </summary>
        private struct StatusCounts
        {
            public int Stable;
            public int Warn;
            public int Ooc;
            public bool CountsAreDays;
        }

        private static string PersianDateToday()
        {
            return ToPersianDate(DateTime.Now);
        }

        private static string PersianDateDaysAgo(int days)
        {
            // days 1 gives today's date, so the range always includes today.
            return ToPersianDate(DateTime.Now.Date.AddDays(-(days - 1)));
        }

        private static string ToPersianDate(DateTime date)
        {
            // The year is padded to four digits and the month and day to two, so the strings sort
            // in date order as text.
            var pc = new PersianCalendar();
            return string.Format("{0:0000}/{1:00}/{2:00}",
                pc.GetYear(date),
                pc.GetMonth(date),
                pc.GetDayOfMonth(date));
        }

        private int ScalarInt(string sql, string lab, string form)
        {
            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                if (sql.IndexOf("@lab", StringComparison.OrdinalIgnoreCase) >= 0)
                    command.Parameters.AddWithValue("@lab", (object)lab ?? DBNull.Value);
                if (sql.IndexOf("@form", StringComparison.OrdinalIgnoreCase) >= 0)
                    command.Parameters.AddWithValue("@form", (object)form ?? DBNull.Value);
                connection.Open();
                object result = command.ExecuteScalar();
                if (result == null || result == DBNull.Value) return 0;
                return Convert.ToInt32(result);
            }
        }

        /// <summary>
        /// Matches the name in any schema; ExecuteScalar returns null when no row matches, which
        /// gives false.
        /// </summary>
        private bool TableExists(string tableName)
        {
            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand("SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @t", connection))
            {
                command.Parameters.AddWithValue("@t", tableName);
                connection.Open();
                return command.ExecuteScalar() != null;
            }
        }

        /// <summary>
        /// Uses the lab code from Facad when it is non-blank; an exception or a blank value falls
        /// back to a fixed code.
        /// </summary>
        private static string SafeLabCode()
        {
            try
            {
                string code = Facad.Facad.GetLabCode();
                if (!string.IsNullOrWhiteSpace(code))
                    return code;
            }
            catch { }
            return "1004";
        }

        /// <summary>
        /// Maps form codes 1 to 7 to the same titles the module cards use; any other value gets a
        /// generic caption.
        /// </summary>
        private static string FormTitle(object form)
        {
            string f = NullStr(form);
            switch (f)
            {
                case "1": return "بیوشیمی";
                case "2": return "هماتولوژی";
                case "3": return "هورمون شناسی";
                case "4": return "میکروب شناسی";
                case "5": return "عمومی";
                case "6": return "آنالیز ادرار";
                case "7": return "ایمونولوژی";
                default: return "کنترل کیفیت";
            }
        }

        /// <summary>
        /// Accepts either a numeric form code or a wizard name. 1 to 3 and their names give Bio,
        /// Hemato and Hormon, 4 to 7 stay as digits, and other text comes back unchanged (null as
        /// empty). Example: "2" and "Hemato" both give Hemato.
        /// </summary>
        public static string MapWizardType(object form)
        {
            switch (NullStr(form))
            {
                case "Bio":
                case "1": return "Bio";
                case "Hemato":
                case "2": return "Hemato";
                case "Hormon":
                case "3": return "Hormon";
                case "4": return "4";
                case "5": return "5";
                case "6": return "6";
                case "7": return "7";
                default: return NullStr(form);
            }
        }

        /// <summary>
        /// Prefers stored Min and Max; otherwise it uses target ± the 2SD column, e.g. target 100
        /// and 2SD 5 give 95 to 105. With neither, the reading cannot be graded.
        /// </summary>
        private static bool TryGetRange(IDataRecord r, out double min, out double max)
        {
            min = max = 0;
            bool hasMin = TryDouble(r["SerumControlTest_Min"], out min);
            bool hasMax = TryDouble(r["SerumControlTest_Max"], out max);
            if (hasMin && hasMax)
                return true;

            double target, sd;
            if (TryDouble(r["SerumControlTest_Target"], out target) &&
                TryDouble(r["SerumControlTest_2SD"], out sd))
            {
                min = target - sd;
                max = target + sd;
                return true;
            }
            return false;
        }

        private static bool TryDouble(object o, out double value)
        {
            value = 0;
            if (o == null || o == DBNull.Value)
                return false;
            // A slash is read as the decimal point, so "12/5" parses as 12.5. Invariant culture
            // keeps '.' as the separator, and commas are accepted as thousands separators.
            string s = Convert.ToString(o).Replace('/', '.');
            return double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);
        }

        private static string NullStr(object o, string fallback = "")
        {
            // Null, DBNull and whitespace-only text all give the fallback.
            if (o == null || o == DBNull.Value)
                return fallback;
            string s = Convert.ToString(o);
            return string.IsNullOrWhiteSpace(s) ? fallback : s;
        }
    }
}
