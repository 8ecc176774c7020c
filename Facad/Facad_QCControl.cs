/*
 * Sends quality-control records to business-layer objects, each built on first access. The records
 * cover serum control (biochemistry runs, QC test definitions, lab test pairs, fixed data,
 * control-serum definitions and their per-lab copies) and the bilirubinometer, ESR reader,
 * centrifuge, sampler, distilled-water and antimicrobial-susceptibility checks. Most calls add the
 * session user and the current lab code from the loaded profile. List calls also add the
 * rate-based scope from getWhere. Each document type gets its next code the same way: take a
 * candidate from the business object, reserve it in the Rezerv table for the open form, and step
 * upward until a reservation succeeds.
 */
using System;
using AlertClass;

namespace Facad
{
    public static partial class Facad
    {
        #region SerumControl

        #region QCBiochemistry

        /// <summary>
        /// Built on first use of qcbio. Lazy's default mode runs the factory only once even when
        /// threads race, so every caller shares one instance.
        /// </summary>
        static readonly System.Lazy<BLQCBiochemistry.QCBio> _qcbio = new System.Lazy<BLQCBiochemistry.QCBio>(() => new BLQCBiochemistry.QCBio());
        static BLQCBiochemistry.QCBio qcbio => _qcbio.Value;

        /// <summary>
        /// Backs the QC test definition calls: insert, update, delete, the two list queries,
        /// lookup, existence and next code.
        /// </summary>
        static readonly System.Lazy<BLQCBiochemistry.QCTest> _qcT = new System.Lazy<BLQCBiochemistry.QCTest>(() => new BLQCBiochemistry.QCTest());
        static BLQCBiochemistry.QCTest qcT => _qcT.Value;

        /// <summary>
        /// Backs the QCCILATestInLab calls. All of them pass the current lab code from the profile,
        /// never one supplied by the caller.
        /// </summary>
        static readonly System.Lazy<BLQCBiochemistry.QCCILATestInLab> _qcTeaInLab = new System.Lazy<BLQCBiochemistry.QCCILATestInLab>(() => new BLQCBiochemistry.QCCILATestInLab());
        static BLQCBiochemistry.QCCILATestInLab qcTeaInLab => _qcTeaInLab.Value;

        /// <summary>
        /// Backs the fixed-data calls, which look records up by serum, instrument, test and QC
        /// form.
        /// </summary>
        static readonly System.Lazy<BLQCBiochemistry.SerumFixData> _sfd = new System.Lazy<BLQCBiochemistry.SerumFixData>(() => new BLQCBiochemistry.SerumFixData());
        static BLQCBiochemistry.SerumFixData sfd => _sfd.Value;

        /// <summary>
        /// Control-serum definitions. Their delete is keyed by serial, level and company within the
        /// current lab.
        /// </summary>
        static readonly System.Lazy<BLQCBiochemistry.SerumControl> _serumcontrol = new System.Lazy<BLQCBiochemistry.SerumControl>(() => new BLQCBiochemistry.SerumControl());
        static BLQCBiochemistry.SerumControl serumcontrol => _serumcontrol.Value;

        /// <summary>
        /// Per-lab copies of control serums. These carry the default flag that the
        /// GetDefualtSerumControl lookups read.
        /// </summary>
        static readonly System.Lazy<BLQCBiochemistry.SerumControlInLab> _serumcontrolinlab = new System.Lazy<BLQCBiochemistry.SerumControlInLab>(() => new BLQCBiochemistry.SerumControlInLab());
        static BLQCBiochemistry.SerumControlInLab serumcontrolinlab => _serumcontrolinlab.Value;

        /// <summary>
        /// افزودن سند کنترل سرم جدید
        /// </summary>
        /// <param name="Id"></param>
        /// <param name="InsSerial"></param>
        /// <param name="Date"></param>
        /// <param name="Test"></param>
        /// <param name="Serum"></param>
        /// <param name="KitCode"></param>
        /// <param name="Run"></param>
        /// <returns></returns>
        public static bool QCBiochemistryInsert(string Id, string InsSerial, string Date, string[] Test, string Serum, string serumCompany, string KitCode, string Run, string Form)
        {
            // Sends both the session user name and that user's full name, plus the current lab
            // code after Id. The Test array and the other values go through unchanged; nothing is
            // validated here.
            return qcbio.Insert(UserGetOnlineUser(), UserGetOnlineUserFullName(), Id, GetLabCode(), InsSerial, Date, Test, Serum, serumCompany, KitCode, Run, Form);
        }
        /// <summary>
        /// بروزرسانی سند کنترل سرم
        /// </summary>
        /// <param name="Id"></param>
        /// <param name="InsSerial"></param>
        /// <param name="Date"></param>
        /// <param name="Test"></param>
        /// <param name="Serum"></param>
        /// <param name="KitCode"></param>
        /// <param name="Run"></param>
        /// <param name="Id2"></param>
        /// <returns></returns>
        public static bool QCBiochemistryUpdate(string Id, string InsSerial, string Date, string[] Test, string Serum, string serumCompany, string KitCode, string Run, string Form, string Id2)
        {
            // The edit time is built here from the Persian date and the local clock, giving for
            // example "1403/05/12 14:30:05". The current lab code is passed twice: once as the
            // record's lab and once, after Id2, as the lab part of the key of the row being
            // changed.
            return qcbio.Update(UserGetOnlineUser(), UserGetOnlineUserFullName(), Id, GetLabCode(), InsSerial, Date, GetDateTimeNow() + " " + System.DateTime.Now.ToString("HH:mm:ss"), Test, Serum, serumCompany, KitCode, Run, Form, Id2, GetLabCode());
        }
        /// <summary>
        /// حذف سند کنترل سرم
        /// </summary>
        /// <param name="Id2"></param>
        /// <returns></returns>
        public static bool QCBiochemistryDelete(string Id2)
        {
            // Deletion is limited to the current lab, because the lab code comes from the profile
            // and not from the caller.
            return qcbio.Delete(UserGetOnlineUser(), Id2, GetLabCode());
        }
        /// <summary>
        /// دریافت لیست کنترل های سرمی
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet QCBiochemistryGetAllList(string Form)
        {
            // getWhere chooses the scope from the rate. "2" filters by university, "3" by county,
            // "1" adds no scope filter, and any other value filters to the current lab. Unless the
            // current lab is itself the one fixed excluded lab code, that code is also left out.
            return qcbio.GetAllList(UserGetOnlineUser(), getWhere(), Form);
        }
        public static string QCBiochemistryGetOldIns(string Form)
        {
            // Returns, as text, the instrument last used for this QC form in the current lab, as
            // the business layer reports it.
            return qcbio.GetOldIns(UserGetOnlineUser(), GetLabCode(), Form);
        }
        /// <summary>
        /// دریافت لیست سند های کنترل سرمی هر لول
        /// </summary>
        /// <param name="level">سطح کنترلی</param>
        /// <returns></returns>
        public static System.Data.DataSet QCBiochemistryGetAllList(int level, string Form)
        {
            // Same scope as the form-only overload, narrowed by a control level given as an int.
            return qcbio.GetAllList(UserGetOnlineUser(), getWhere(), level, Form);
        }
        /// <summary>
        /// دریافت اطلاعات سند کنترل سرمی
        /// </summary>
        /// <param name="Id2">شماره سند</param>
        /// <returns></returns>
        public static System.Data.DataSet QCBiochemistryGetKhastList(string Id2, string LabCode2, string Level, string Form, string Company)
        {
            // The lab code comes from the caller here, so a user whose scope covers several labs
            // can open another lab's document. The overloads differ only in which of Level, Form
            // and Company narrow the lookup.
            return qcbio.GetKhastList(UserGetOnlineUser(), Id2, LabCode2, Level, Form, Company);
        }

        public static System.Data.DataSet QCBiochemistryGetKhastList(string Id2, string LabCode2, string Form, string Company)
        {
            // The same lookup without a level, for forms whose documents are not split by level.
            return qcbio.GetKhastList(UserGetOnlineUser(), Id2, LabCode2, Form, Company);
        }
        /// <summary>
        /// دریافت اطلاعات سند کنترل سرمی
        /// </summary>
        /// <param name="Id2">شماره سند</param>
        /// <returns></returns>
        public static System.Data.DataSet QCBiochemistryGetKhastList(string Id2, string LabCode2, string serum, string ins, string test, string Metude, string Form)
        {
            // Adds serum, instrument, test and method to the document id, so a single test row of
            // a run can be picked out.
            return qcbio.GetKhastList(UserGetOnlineUser(), Id2, LabCode2, serum, ins, test, Metude, Form);
        }
        public static System.Data.DataSet QCBiochemistryGetKhastListByDate(string LabCode2, string Date1, string run,string level, string serum, string ins, string Form)
        {
            // The only lookup in this group that sends no user. The date, run and level text go
            // through unparsed.
            return qcbio.GetKhastListbyDate(LabCode2, Date1,run, level, serum, ins, Form);
        }
        /// <summary>
        /// دریافت لیست سند های کنترل سرمی
        /// </summary>
        /// <param name="InsCode">کد دستگاه</param>
        /// <param name="SerumControlcode">کد سند کنترل سرمی</param>
        /// <param name="Metude">متد آزمایشی</param>
        /// <returns></returns>
        public static System.Data.DataSet QCBiochemistryGetKhastList(string LabCode2, string TestCode, string InsCode, string SerumControlcode, string Metude, string Form)
        {
            // Selects by lab, test, instrument, control-serum code and method without any document
            // id, which gives a test's history across documents.
            return qcbio.GetKhastList(UserGetOnlineUser(), LabCode2, TestCode, InsCode, SerumControlcode, Metude, Form);
        }
        public static System.Data.DataSet QCBiochemistryGetSerumControlListInDate(string LabCode2, string Date1, string Date2, string Form)
        {
            // Dates are passed as text with no parsing or range check here. Both bounds go to the
            // business layer in the order given.
            return qcbio.GetSerumControlListInDate(UserGetOnlineUser(), LabCode2, Date1, Date2, Form);
        }
        public static System.Data.DataSet QCBiochemistryGetTestListInDate(string LabCode2, string Date1, string Date2, string Ins, string Form)
        {
            // Narrows the date-range test list to one instrument as well as the lab and form.
            return qcbio.GetTestListInDate(UserGetOnlineUser(), LabCode2, Date1, Date2, Ins, Form);
        }
        public static System.Data.DataTable QCBiochemistryGetListInDateForChart(string LabCode2, string Date1, string Date2, string Form)
        {
            // Returns a DataTable rather than a DataSet, for the chart that covers the date range.
            return qcbio.GetListInDateForChart(UserGetOnlineUser(), LabCode2, Date1, Date2, Form);
        }
        public static System.Data.DataTable QCBiochemistryGetListInDateForChartLevel4(string LabCode2, string Date1, string Date2, string Form)
        {
            // A separate chart query for level 4. It takes the same lab, range and form arguments
            // as the general chart query.
            return qcbio.GetListInDateForChartLevel4(UserGetOnlineUser(), LabCode2, Date1, Date2, Form);
        }
        public static System.Data.DataSet QCBiochemistryGetInsListInDate(string LabCode2, string Date1, string Date2, string Form)
        {
            // Lists the instruments that have QC documents in the range, for the given lab and
            // form.
            return qcbio.GetInsListInDate(UserGetOnlineUser(), LabCode2, Date1, Date2, Form);
        }
        public static System.Data.DataTable QCBiochemistryGetQcbiotestListInDate(string LabCode2, string Date1, string Date2, string TestCode, string Serum, string Metude, string Ins, string Form)
        {
            // Per-test values for one test, serum, method and instrument across a date range,
            // returned as a DataTable.
            return qcbio.GetQcbiotestListInDate(UserGetOnlineUser(), LabCode2, Date1, Date2, TestCode, Serum, Metude, Ins, Form);
        }
        public static System.Data.DataTable QCBiochemistryGetQcbiotestListInDate(string LabCode2, string Date1, string Serum, string Metude, string Ins, string Form)
        {
            // The single-date form of the query above, with no test code, so it returns every test
            // for that serum, method and instrument on one day.
            return qcbio.GetQcbiotestListInDate(UserGetOnlineUser(), LabCode2, Date1, Serum, Metude, Ins, Form);
        }
        public static System.Data.DataSet QCBiochemistryGetQcbiotestListForFix(string LabCode2, string Date1,string recCount, string TestCode, string Serum, string Metude, string Ins, string Form)
        {
            // recCount is passed as text together with the start date. The business layer decides
            // how many rows to take for the fixed-data calculation.
            return qcbio.GetQcbiotestListForFix(UserGetOnlineUser(), LabCode2, Date1,recCount, TestCode, Serum, Metude, Ins, Form);
        }
        public static System.Data.DataSet QCBiochemistryGetTestListInDate(string LabCode2, string Date1, string Date2, string TestCode, string Serum, string Metude, string Form)
        {
            // The range test list filtered by test, serum and method, without an instrument
            // filter.
            return qcbio.GetTestListInDate(UserGetOnlineUser(), LabCode2, Date1, Date2, TestCode, Serum, Metude, Form);
        }
        public static System.Data.DataSet QCBiochemistryGetSerumControlListInDate(string LabCode2, string Date1, string Date2, string Level, string Form)
        {
            // Control serums used in the range, narrowed to one level.
            return qcbio.GetSerumControlListInDate(UserGetOnlineUser(), LabCode2, Date1, Date2, Level, Form);
        }
        public static System.Data.DataSet QCBiochemistryGetSerumControlListInDate(string LabCode2, string Date1, string Date2, string Level, string Test, string Ins, string Form)
        {
            // The most specific serum-control range query: level, test and instrument in addition
            // to lab, dates and form.
            return qcbio.GetSerumControlListInDate(UserGetOnlineUser(), LabCode2, Date1, Date2, Level, Test, Ins, Form);
        }
        /// <summary>
        /// دریافت لیست ران ها در بازه تاریخ
        /// </summary>
        /// <param name="Date1">تاریخ شروع</param>
        /// <param name="Date2">تاریخ پایان</param>
        /// <returns></returns>
        public static System.Data.DataSet QCBiochemistryGetRunListInDate(string Date1, string Date2, string Form)
        {
            // Unlike the other range queries, the lab here comes from the profile and not from the
            // caller.
            return qcbio.GetRunListInDate(UserGetOnlineUser(), GetLabCode(), Date1, Date2, Form);
        }

        /// <summary>
        /// دریافت کد سند بعدی
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        public static string QCBiochemistryGetNextCode(string Id)
        {
            // The business object proposes a candidate. It is not reserved yet and may already be
            // held by another open form.
            string Code = qcbio.GetNextCode();

            // RezervCode first deletes the session user's reservations for this table and form id.
            // It then inserts a reservation only if no row exists for this table and code. False
            // means the code is held by another user or form, or a query failed.
            if (RezervCode(Code, "QCBiochemistry", Id))
            {
                // CheckCodey rejects "0", any code shorter than eight characters, and any code
                // whose first four digits are lower than the current Persian year. A non-numeric
                // prefix throws inside it, and the catch returns true.
                if (CheckCodey(Code))
                {
                    return Code;
                }
                else
                {
                    // Built as year + "37" + lab code + "000001". With year 1403 and lab 1234 this
                    // gives "1403371234000001". This value is returned without being reserved.
                    Code = GetYear(GetDateTimeNow()) + "37" + GetLabCode() + "000001";
                    return Code;
                }
            }
            else
            {
                // Steps upward until a reservation succeeds. For example, if 1403371234000005 is
                // held, 1403371234000006 is tried next, and so on.
                while (true)
                {
                    try
                    {
                        // Convert.ToInt64 throws on non-numeric text or on a value above
                        // long.MaxValue. The catch below then ends the loop.
                        Code = (System.Convert.ToInt64(Code) + 1).ToString();
                        // A code from an earlier year fails the year rule and is replaced by this
                        // year's starting code, which the next step tries to reserve. If that is
                        // held, the following pass increments it to ...000002.
                        if (!CheckCodey(Code))
                        {
                            Code = GetYear(GetDateTimeNow()) + "37" + GetLabCode() + "000001"; ;
                        }
                    }
                    catch
                    {
                        // Reached only when the code cannot be parsed as a long. The text is
                        // checked once more and returned without a reservation.
                        if (!CheckCodey(Code))
                        {
                            Code = GetYear(GetDateTimeNow()) + "37" + GetLabCode() + "000001"; ;
                        }
                        return Code;
                    }
                    if (RezervCode(Code, "QCBiochemistry", Id))
                    {
                        break;
                    }
                }
            }
            // Repeats the year rule on the reserved code. If the code is replaced here, the
            // returned value differs from the one held in Rezerv.
            if (!CheckCodey(Code))
            {
                Code = GetYear(GetDateTimeNow()) + "37" + GetLabCode() + "000001";
            }
            return Code;
        }
        public static bool IsQCBiochemistry(string Id2, string LabCode2, string Level, string Form)
        {
            // Existence check that takes the lab code from the caller, with level and form
            // narrowing the match.
            return qcbio.IsQCBiochemistry(Id2, LabCode2, Level, Form);
        }
        public static bool IsQCBiochemistry(string Id2, string LabCode2, string Form)
        {
            // The same check without a level.
            return qcbio.IsQCBiochemistry(Id2, LabCode2, Form);
        }

        #region QCCILATestInLab (جدول جفت QCTest در دسترس آزمایشگاه – اطلاعات MaxLOG)
        /// <summary>
        /// ثبت جفت آزمون در دسترس آزمایشگاه از روی یک ردیف QCTest موجود.
        /// </summary>
        /// <param name="qcTestId">شماره سند QCTest انتخاب‌شده از QCCILATest</param>
        /// <param name="startDate">تاریخ شروع تاریخچه (yyyy/MM/dd با تاریخ شمسی)</param>
        public static bool QCCILATestInLabActivate(string qcTestId, string startDate)
        {
            // Pairs an existing QCTest row with the current lab from the given start date. The
            // session user is recorded with the pairing.
            return qcTeaInLab.Activate(UserGetOnlineUser(), GetLabCode(), qcTestId, startDate);
        }

        /// <summary>
        /// دریافت همه جفت‌های آزمون در دسترس آزمایشگاه.
        /// </summary>
        public static System.Data.DataSet QCCILATestInLabGetAllForLab()
        {
            // Returns every pairing row for the current lab, whatever its start date.
            return qcTeaInLab.GetAllForLab(GetLabCode());
        }

        /// <summary>
        /// فقط رکوردهای فعال جفت آزمون در دسترس آزمایشگاه.
        /// </summary>
        public static System.Data.DataSet QCCILATestInLabGetCurrentForLab()
        {
            // Returns only the pairings the business layer treats as current for the lab.
            return qcTeaInLab.GetCurrentForLab(GetLabCode());
        }

        /// <summary>
        /// جفت فعال جفت آزمون برای آزمایشگاه در یک تاریخ مشخص.
        /// </summary>
        /// <param name="testCode">کد آزمون</param>
        /// <param name="asOfDate">تاریخ مرجع yyyy/MM/dd (شمسی)</param>
        public static System.Data.DataSet QCCILATestGetForLabAsOf(string testCode, string asOfDate)
        {
            // Returns the pairing in force on asOfDate for one test code, so earlier documents can
            // be read against the pairing valid at their date.
            return qcTeaInLab.GetForLabAsOf(GetLabCode(), testCode, asOfDate);
        }
        #endregion

        /// <summary>
        /// افزودن تست کنترل کیفی بیوشیمی جدید
        /// </summary>
        /// <param name="Id"></param>
        /// <param name="TestCode"></param>
        /// <param name="Standard"></param>
        /// <param name="Analytetype"></param>
        /// <param name="Analyte"></param>
        /// <param name="ShortName"></param>
        /// <param name="TestMetudeBias"></param>
        /// <param name="TestMetudeCV"></param>
        /// <param name="CVI"></param>
        /// <param name="CVg"></param>
        /// <param name="I"></param>
        /// <param name="B"></param>
        /// <param name="TE"></param>
        /// <returns></returns>
        public static bool QCTestInsert(string Id, string TestCode, string Standard, string Analytetype, string Analyte, string ShortName, string VITest, string TestMetudeBias, string TestMetudeCV, string CVI, string CVg, string I, string B, string TE)
        {
            // No lab code is passed, unlike the serum documents. The definition fields such as
            // bias, CV and the others go through as text.
            return qcT.Insert(UserGetOnlineUser(), Id, TestCode, Standard, Analytetype, Analyte, ShortName, VITest, TestMetudeBias, TestMetudeCV, CVI, CVg, I, B, TE);
        }
        /// <summary>
        /// بروزرسانی تست کنترل کیفی بیوشیمی
        /// </summary>
        /// <param name="Id"></param>
        /// <param name="TestCode"></param>
        /// <param name="Standard"></param>
        /// <param name="Analytetype"></param>
        /// <param name="Analyte"></param>
        /// <param name="ShortName"></param>
        /// <param name="TestMetudeBias"></param>
        /// <param name="TestMetudeCV"></param>
        /// <param name="CVI"></param>
        /// <param name="CVg"></param>
        /// <param name="I"></param>
        /// <param name="B"></param>
        /// <param name="TE"></param>
        /// <param name="Id2"></param>
        /// <returns></returns>
        public static bool QCTestUpdate(string Id, string TestCode, string Standard, string Analytetype, string Analyte, string ShortName, string VITest, string TestMetudeBias, string TestMetudeCV, string CVI, string CVg, string I, string B, string TE, string Id2)
        {
            // Id2 identifies the row being changed, so Id may carry a new value for it.
            return qcT.Update(UserGetOnlineUser(), Id, TestCode, Standard, Analytetype, Analyte, ShortName, VITest, TestMetudeBias, TestMetudeCV, CVI, CVg, I, B, TE, Id2);
        }
        /// <summary>
        /// حذف تست کنترل کیفی بیوشیمی
        /// </summary>
        /// <param name="ID2"></param>
        /// <returns></returns>
        public static bool QCTestDelete(string ID2)
        {
            // Removes a QC test definition by key. The only other value sent is the session user.
            return qcT.Delete(UserGetOnlineUser(), ID2);
        }
        /// <summary>
        /// دریافت لیست تست های کنترل کیفی بیوشیمی همراه با متد آزمایشی
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet QCCILATestGetAllList()
        {
            // Lists the QC test definitions together with their methods, with no lab or scope
            // filter.
            return qcT.QCCILATestGetAllList(UserGetOnlineUser());
        }
        /// <summary>
        /// دریافت لیست تست های کنترل کیفی بیوشیمی مشخص شده به متد آزمایشی
        /// </summary>
        /// <param name="QCID"></param>
        /// <param name="Test"></param>
        /// <param name="Metude"></param>
        /// <returns></returns>
        public static System.Data.DataSet QCLogTestGetAllList(string QCID, string Test, string Metude)
        {
            // Narrows the definition list by QC id, test and method.
            return qcT.QCLogTestGetAllList(UserGetOnlineUser(), QCID, Test, Metude);
        }
        /// <summary>
        /// دریافت اطلاعات تست کنترل کیفی بیوشیمی
        /// </summary>
        /// <param name="ID2"></param>
        /// <returns></returns>
        public static System.Data.DataSet QCTestGetKhastList(string TestCode2)
        {
            // Looks a definition up by test code and not by document id.
            return qcT.GetKhastList(UserGetOnlineUser(), TestCode2);
        }
        /// <summary>
        /// دریافت کد بعدی تست کنترل کیفی بیوشیمی
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        public static string QCTestGetNextCode(string Id)
        {
            // Unlike the serum documents, this next-code path has no validity check and no
            // built-in starting code. Whatever the business object proposes is used.
            string Code = qcT.GetNextCode();

            if (RezervCode(Code, "QCTest", Id))
            {
                // Returned as soon as the first candidate is reserved, even if it is "0" or empty.
                return Code;
            }
            else
            {
                while (true)
                {
                    try
                    {
                        Code = (System.Convert.ToInt64(Code) + 1).ToString();
                    }
                    catch
                    {
                        // A non-numeric or overflowing candidate is returned unreserved, as it
                        // stands.
                        return Code;
                    }
                    if (RezervCode(Code, "QCTest", Id))
                    {
                        break;
                    }
                }
            }
            return Code;
        }

        public static bool IsQCTest(string TestCode2)
        {
            // Existence is checked by test code alone, with no lab code.
            return qcT.IsQCTest(TestCode2);
        }

        #region SerumFixData
        /// <summary>
        /// افزودن داده ثابت کنترل سرمی جدید
        /// </summary>
        public static bool QCSerumFixDataInsert(string Id, string SerumId, string Inscode, string TestCode, string FormList, string StartDate, string QcForm)
        {
            // Adds the current lab, today's Persian date from GetDateTimeNow in yyyy/MM/dd form,
            // and the user's full name to the caller's values.
            return sfd.Insert(UserGetOnlineUser(), Id, GetLabCode(), SerumId, Inscode, TestCode, FormList, StartDate, QcForm, GetDateTimeNow(), UserGetOnlineUserFullName());
        }
        /// <summary>
        /// بروزرسانی داده ثابت کنترل سرمی
        /// </summary>
        public static bool QCSerumFixDataUpdate(string Id, string SerumId, string Inscode, string TestCode, string FormList, string StartDate, string QcForm, string Id2)
        {
            // Same as the insert, with Id2 as the key of the row being changed. The lab code is
            // sent once, so the row is matched within the current lab.
            return sfd.Update(UserGetOnlineUser(), Id, GetLabCode(), SerumId, Inscode, TestCode, FormList, StartDate, QcForm, GetDateTimeNow(), Id2, UserGetOnlineUserFullName());
        }
        public static System.Data.DataSet QCSerumFixDataGetKhastList(string SerumId, string Inscode, string TestCode, string QcForm)
        {
            // A single fixed-data lookup by serum, instrument, test and form in the current lab.
            return sfd.GetKhastList(SerumId, Inscode, TestCode, QcForm, GetLabCode());
        }
        public static System.Data.DataSet QCSerumFixDataGetFixDataList(string SerumId, string Inscode, string TestCode, string QcForm)
        {
            // The full fixed-data history for the same keys in the current lab, rather than a
            // single record.
            return sfd.GetFullFixDataList(SerumId, Inscode, TestCode, QcForm, GetLabCode());
        }
        public static System.Data.DataSet QCSerumFixFullDataGetFixDataList(string SerumId, string Inscode, string TestCode, string QcForm, string labcode)
        {
            // The full history for a lab named by the caller instead of the profile.
            return sfd.GetFullFixDataList(SerumId, Inscode, TestCode, QcForm, labcode);
        }
        public static System.Data.DataSet QCSerumFixDataGetKhastList(string ID2)
        {
            // Looks fixed data up by its own id within the current lab.
            return sfd.GetKhastList(ID2, GetLabCode());
        }
        /// <summary>
        /// دریافت کد بعدی داده ثابت کنترل سرمی
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        public static string QCSerumFixDataGetNextCode(string Id)
        {
            // Follows the QC test path: no validity check and no built-in starting code, so the
            // proposed candidate and its increments are used as they are.
            string Code = sfd.GetNextCode();

            if (RezervCode(Code, "SerumFixData", Id))
            {
                return Code;
            }
            else
            {
                while (true)
                {
                    try
                    {
                        Code = (System.Convert.ToInt64(Code) + 1).ToString();
                    }
                    catch
                    {
                        return Code;
                    }
                    if (RezervCode(Code, "SerumFixData", Id))
                    {
                        break;
                    }
                }
            }
            // Reached after a successful reservation in the loop. The returned code is the one
            // held in Rezerv.
            return Code;
        }
        #endregion

        #region SerumControlDefine
        /// <summary>
        /// افزودن سرم کنترل جدید
        /// </summary>
        public static bool SerumControlInsert(string Serial, string Level, string Name, string Company, string Type, string StartDate, string EndDate, string sd, string Defualt, string[] TestList, string Form, string Des)
        {
            // The current lab is inserted after Serial. TestList carries the tests attached to the
            // new control serum.
            return serumcontrol.Insert(UserGetOnlineUser(), Serial, GetLabCode(), Level, Name, Company, Type, StartDate, EndDate, sd, Defualt, TestList, Form, Des);
        }
        /// <summary>
        /// بروزرسانی سرم کنترل
        /// </summary>
        public static bool SerumControlUpdate(string Serial, string Level, string Name, string Company, string Type, string StartDate, string EndDate, string sd, string Defualt, string Form, string Des, string Serial2, string[] TestList)
        {
            // The current lab is passed twice, as the new lab and as the key lab next to Serial2.
            // TestList comes last in the business call, after the key.
            return serumcontrol.Update(UserGetOnlineUser(), Serial, GetLabCode(), Level, Name, Company, Type, StartDate, EndDate, sd, Defualt, Form, Des, GetLabCode(), Serial2, TestList);
        }
        /// <summary>
        /// حذف سرم کنترل
        /// </summary>
        public static bool SerumControlDelete(string Serial2, string Level, string Company)
        {
            // Deletes by serial, level and company within the current lab.
            return serumcontrol.Delete(UserGetOnlineUser(), GetLabCode(), Serial2, Level, Company);
        }
        public static System.Data.DataSet SerumControlGetAllList(string Form)
        {
            // Lists definitions within the rate scope that getWhere builds for the current
            // profile.
            return serumcontrol.GetAllList(UserGetOnlineUser(), getWhere(), Form);
        }
        public static System.Data.DataSet SerumControlGetKhastListByLabcode(string Serial2, string LabCode2, string Form)
        {
            // Looks up by serial and lab for one form. No user is sent.
            return serumcontrol.GetKhastListByLabcode(Serial2, LabCode2, Form);
        }
        public static System.Data.DataSet SerumControlGetKhastListByTest(string Serial2, string Company)
        {
            // Looks up by serial and company only, with no lab or form.
            return serumcontrol.GetKhastListByTest(UserGetOnlineUser(), Serial2, Company);
        }
        public static System.Data.DataSet SerumControlGetKhastListByTest(string LabCode2, string Serial2, string Form, bool Active)
        {
            // Filters by lab, serial and form, and by the Active flag of the attached tests.
            return serumcontrol.GetKhastListByTest(UserGetOnlineUser(), LabCode2, Serial2, Form, Active);
        }
        public static System.Data.DataSet SerumControlGetKhastListByTest(string LabCode2, string Serial2, string Test, string Form)
        {
            // Narrows to a single test within a serial's definition for one lab and form.
            return serumcontrol.GetKhastListByTest(UserGetOnlineUser(), LabCode2, Serial2, Test, Form);
        }
        public static bool IsSerumControlByCompany(string Serial, string Company, string Form)
        {
            // Existence is judged by serial, company and form, across all labs.
            return serumcontrol.IsSerumControlByCompany(Serial, Company, Form);
        }
        public static bool IsSerumControlByLabCode(string Serial, string labcode, string Form)
        {
            // Existence is judged by serial, lab and form, ignoring company.
            return serumcontrol.IsSerumControlByLabCode(Serial, labcode, Form);
        }
        #endregion

        #region SerumControlInLab
        /// <summary>
        /// افزودن سرم کنترل به آزمایشگاه
        /// </summary>
        public static bool SerumControlInLabInsert(string Serial, string Company, string Level, string StartDate, string EndDate, string Defualt, string[] TestList, string Form, string Des)
        {
            // Adds a control serum to the current lab with a level, a validity range, the default
            // flag and its test list.
            return serumcontrolinlab.Insert(UserGetOnlineUser(), Serial, GetLabCode(), Company, Level, StartDate, EndDate, Defualt, TestList, Form, Des);
        }
        /// <summary>
        /// بروزرسانی سرم کنترل آزمایشگاه
        /// </summary>
        public static bool SerumControlInLabUpdate(string Serial, string Company, string Level, string StartDate, string EndDate, string Defualt, string Form, string Des, string Serial2, string Company2, string[] TestList)
        {
            // Serial2 and Company2 identify the row being changed. The current lab is passed both
            // as the new lab and as the key lab.
            return serumcontrolinlab.Update(UserGetOnlineUser(), Serial, GetLabCode(), Company, Level, StartDate, EndDate, Defualt, Form, Des, GetLabCode(), Serial2, Company2, TestList);
        }
        /// <summary>
        /// حذف سرم کنترل آزمایشگاه
        /// </summary>
        public static bool SerumControlInLabDelete(string Serial2, string Level)
        {
            // Removes the lab copy by serial and level within the current lab.
            return serumcontrolinlab.Delete(UserGetOnlineUser(), GetLabCode(), Serial2, Level);
        }
        public static bool SerumControlInLabUpdateDefualt(string OnlineUser, string Serial, string LabCode, string Company, string insCode, string Defualt, string Form, string Level)
        {
            // The OnlineUser argument is not used; the session user is sent instead. LabCode comes
            // from the caller, and insCode selects which instrument's default is set.
            return serumcontrolinlab.UpdateDefualt(UserGetOnlineUser(), Serial, LabCode, Company, insCode, Defualt, Form, Level);
        }
        public static bool SerumControlInLabUpdateDefualt(string OnlineUser, string Serial, string LabCode, string Company, string insCode, string Defualt, string Form, string Level, string ProgramCode)
        {
            // Same as the overload above, with ProgramCode also sent to the business layer.
            return serumcontrolinlab.UpdateDefualt(UserGetOnlineUser(), Serial, LabCode, Company, insCode, Defualt, Form, Level, ProgramCode);
        }
        public static System.Data.DataSet SerumControlInLabGetAllList(string Form)
        {
            // Lists lab copies within the getWhere scope for one form.
            return serumcontrolinlab.GetAllList(UserGetOnlineUser(), getWhere(), Form);
        }
        public static System.Data.DataSet SerumControlInLabGetKhastList(string LabCode2, string Serial2, string Company, string Form)
        {
            // Looks up one lab copy by lab, serial, company and form.
            return serumcontrolinlab.GetKhastList(UserGetOnlineUser(), LabCode2, Serial2, Company, Form);
        }
        public static string SerumControlInLabGetDefualtSerumControl(string Level, string InsCode, string Form)
        {
            // Returns, as text, the serial of the default control serum for this level, instrument
            // and form in the current lab.
            return serumcontrolinlab.GetDefualtSerumControl(UserGetOnlineUser(), GetLabCode(), Level, InsCode, Form);
        }
        public static string SerumControlInLabGetDefualtSerumControl(string Level, string InsCode, string Form, string ProgramCode)
        {
            // Same default lookup, with ProgramCode also sent to the business layer.
            return serumcontrolinlab.GetDefualtSerumControl(UserGetOnlineUser(), GetLabCode(), Level, InsCode, Form, ProgramCode);
        }
        public static string SerumControlInLabGetlastSerumControl(string Level, string InsCode, string Form, string serum)
        {
            // Returns, as text, the last control serum for the level, instrument and form, with
            // the serum value also sent to the business layer.
            return serumcontrolinlab.GetlastSerumControl(UserGetOnlineUser(), GetLabCode(), Level, InsCode, Form, serum);
        }
        public static string SerumControlInLabGetSerumControlCompany(string Serial, string Form)
        {
            // Returns the company recorded for a serial in the current lab, as text.
            return serumcontrolinlab.GetSerumControlCompany(UserGetOnlineUser(), GetLabCode(), Serial, Form);
        }
        public static System.Data.DataSet SerumControlInLabGetSerumControlByLevel(string Level, string Form)
        {
            // Lists the current lab's control serums for one level and form.
            return serumcontrolinlab.GetSerumControlByLevel(UserGetOnlineUser(), GetLabCode(), Level, Form);
        }
        public static System.Data.DataSet SerumControlInLabGetKhastListByTest(string LabCode2, string Serial2, string Company, string Form)
        {
            // The tests attached to a lab copy, by lab, serial, company and form.
            return serumcontrolinlab.GetKhastListByTest(UserGetOnlineUser(), LabCode2, Serial2, Company, Form);
        }
        public static System.Data.DataSet SerumControlInLabGetKhastListByTest(string LabCode2, string Serial2, string Company, string Form, bool Active)
        {
            // The same, filtered by the Active flag of each attached test.
            return serumcontrolinlab.GetKhastListByTest(UserGetOnlineUser(), LabCode2, Serial2, Company, Form, Active);
        }
        public static string SerumControlInLabGetOrder(string LabCode2, string Serial2, string company, string Form, string TestCode)
        {
            // Returns, as text, the order of a test within a lab copy. No user is sent.
            return serumcontrolinlab.GetOrder(LabCode2, Serial2, company, Form, TestCode);
        }
        public static bool SerumControlInLabGetActiveTestinserumlab(string LabCode2, string Serial2, string Company, string Test, string Form)
        {
            // True when the test is active in that lab copy, as judged by the business layer.
            return serumcontrolinlab.GetActiveTestinserumlab(UserGetOnlineUser(), LabCode2, Serial2, Company, Test, Form);
        }
        public static System.Data.DataSet SerumControlInLabGetKhastListByTest(string LabCode2, string Serial2, string Company, string Test, string Form)
        {
            // Narrows the attached-test lookup to one test.
            return serumcontrolinlab.GetKhastListByTest(UserGetOnlineUser(), LabCode2, Serial2, Company, Test, Form);
        }
        public static System.Data.DataSet SerumControlInLabGetKhastListByTest(string LabCode2, string Serial1, string Company1, string Serial2, string Company2, string Serial3, string Company3, string Test, string Form)
        {
            // Takes three serial and company pairs at once, for one test and form, in a single
            // call.
            return serumcontrolinlab.GetKhastListByTest(UserGetOnlineUser(), LabCode2, Serial1, Company1, Serial2, Company2, Serial3, Company3, Test, Form);
        }
        public static bool IsSerumControlInLab(string LabCode2, string Serial2, string company, string Form)
        {
            // Existence check on a lab copy by lab, serial, company and form.
            return serumcontrolinlab.IsSerumControl(LabCode2, Serial2, company, Form);
        }
        #endregion
        #endregion

        #region QCBilirubinometer

        /// <summary>
        /// Bilirubinometer documents. The setting and value objects below work alongside it.
        /// </summary>
        static readonly System.Lazy<BLQCBilirubinometer.QCBilirubinometer> _bili = new System.Lazy<BLQCBilirubinometer.QCBilirubinometer>(() => new BLQCBilirubinometer.QCBilirubinometer());
        static BLQCBilirubinometer.QCBilirubinometer bili => _bili.Value;

        /// <summary>
        /// Holds the lab's single bias setting, which the setting update and list calls read and
        /// write.
        /// </summary>
        static readonly System.Lazy<BLQCBilirubinometer.QCBilirubinometerSetting> _biliS = new System.Lazy<BLQCBilirubinometer.QCBilirubinometerSetting>(() => new BLQCBilirubinometer.QCBilirubinometerSetting());
        static BLQCBilirubinometer.QCBilirubinometerSetting biliS => _biliS.Value;

        /// <summary>
        /// Reads the repeated values that belong to one bilirubinometer document.
        /// </summary>
        static readonly System.Lazy<BLQCBilirubinometer.QCBilirubinometerValue> _biliV = new System.Lazy<BLQCBilirubinometer.QCBilirubinometerValue>(() => new BLQCBilirubinometer.QCBilirubinometerValue());
        static BLQCBilirubinometer.QCBilirubinometerValue biliV => _biliV.Value;

        /// <summary>
        /// افزودن سند کنترل بیلی رابین متر جدید
        /// </summary>
        /// <param name="Id"></param>
        /// <param name="Date"></param>
        /// <param name="InsCode"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool QCBilirubinometerInsert(string Id, string Date, string InsCode, string[] value)
        {
            // Adds the current lab after Id. The value array carries the repeated readings.
            return bili.Insert(UserGetOnlineUser(), Id, GetLabCode(), Date, InsCode, value);
        }
        /// <summary>
        /// بروزرسانی سند کنترل بیلی رابین متر
        /// </summary>
        /// <param name="Id"></param>
        /// <param name="Date"></param>
        /// <param name="InsCode"></param>
        /// <param name="value"></param>
        /// <param name="Id2"></param>
        /// <returns></returns>
        public static bool QCBilirubinometerUpdate(string Id, string Date, string InsCode, string[] value, string Id2)
        {
            // The current lab is passed as the new lab and again, after Id2, as the key lab.
            return bili.Update(UserGetOnlineUser(), Id, GetLabCode(), Date, InsCode, value, Id2, GetLabCode());
        }
        /// <summary>
        /// حذف سند کنترل بیلی رابین متر
        /// </summary>
        /// <param name="Id2"></param>
        /// <returns></returns>
        public static bool QCBilirubinometerDelete(string Id2)
        {
            // Deletes by id within the current lab.
            return bili.Delete(UserGetOnlineUser(), Id2, GetLabCode());
        }
        /// <summary>
        /// دریافت لیست کنترل های بیلی رابین متر
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet QCBilirubinometerGetAllList()
        {
            // Sends only the session user, with no getWhere scope and no lab code.
            return bili.GetAllList(UserGetOnlineUser());
        }
        /// <summary>
        /// دریافت اطلاعات سند کنترل بیلی رابین متر
        /// </summary>
        /// <param name="Id2"></param>
        /// <returns></returns>
        public static System.Data.DataSet QCBilirubinometerGetKhastList(string Id2)
        {
            // Looks a document up by id within the current lab.
            return bili.GetKhastList(UserGetOnlineUser(), Id2, GetLabCode());
        }
        /// <summary>
        /// دریافت لیست سند های کنترل بیلی رابین متر(تکرار شده)
        /// </summary>
        /// <param name="QCBiliId"></param>
        /// <returns></returns>
        public static System.Data.DataSet QCBilirubinometerValueGetList(string QCBiliId)
        {
            // The repeated values of one document in the current lab.
            return biliV.GetKhastList(QCBiliId, GetLabCode());
        }
        /// <summary>
        /// دریافت آخرین دستگاه ثبت شده 
        /// </summary>
        /// <returns></returns>
        public static string QCBilirubinometerGetOldIns()
        {
            // Returns, as text, the instrument last recorded for the current lab.
            return bili.GetOldIns(GetLabCode());
        }
        /// <summary>
        /// دریافت کد سند بعدی
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        public static string QCBilirubinometerGetNextCode(string Id)
        {
            // Candidate from the business object. This family uses CheckCode, which has no year
            // rule.
            string Code = bili.GetNextCode();

            // On a successful reservation the code is still checked. CheckCode rejects only "0"
            // and any code shorter than eight characters.
            if (RezervCode(Code, "QCBilirubinometer", Id))
            {
                if (CheckCode(Code))
                {
                    return Code;
                }
                else
                {
                    // Built as "49" + lab code + "0001". For lab 1234 this gives "4912340001", ten
                    // characters, which passes CheckCode. It is returned unreserved.
                    Code = "49" + GetLabCode() + "0001";
                    return Code;
                }
            }
            else
            {
                while (true)
                {
                    try
                    {
                        Code = (System.Convert.ToInt64(Code) + 1).ToString();
                        // An incremented code that fails CheckCode is replaced by the starting
                        // code, and the next step tries to reserve that.
                        if (!CheckCode(Code))
                        {
                            Code = "49" + GetLabCode() + "0001"; ;
                        }
                    }
                    catch
                    {
                        if (!CheckCode(Code))
                        {
                            Code = "49" + GetLabCode() + "0001"; ;
                        }
                        // Parse failures return the current text without a reservation.
                        return Code;
                    }
                    if (RezervCode(Code, "QCBilirubinometer", Id))
                    {
                        break;
                    }
                }
            }
            // The final length and "0" check runs on the reserved code and can replace it with the
            // starting code.
            if (!CheckCode(Code))
            {
                Code = "49" + GetLabCode() + "0001";
            }
            return Code;
        }
        /// <summary>
        /// پیدا کردن یک سند کنترل بیلی رابین متر
        /// </summary>
        /// <param name="Id2"></param>
        /// <returns></returns>
        public static bool IsQCBilirubinometer(string Id2)
        {
            // Existence is checked only within the current lab.
            return bili.IsQCBilirubinometer(Id2, GetLabCode());
        }
        /// <summary>
        /// بروزرسانی تنظیمات بیلی رابین متر
        /// </summary>
        /// <param name="Bias"></param>
        /// <returns></returns>
        public static bool QCBilirubinometerSettingUpdate(string Bias)
        {
            // Stores the bias for the current lab.
            return biliS.Update(UserGetOnlineUser(), GetLabCode(), Bias);
        }
        /// <summary>
        /// دریافت تنظیمات بیلی رابین متر
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet QCBilirubinometerSettingGetAllList()
        {
            // Reads the current lab's bilirubinometer settings.
            return biliS.GetAllList(UserGetOnlineUser(), GetLabCode());
        }
        #endregion

        #region QCESRReader

        /// <summary>
        /// ESR reader documents. This follows the bilirubinometer layout of document, setting and
        /// value objects.
        /// </summary>
        static readonly System.Lazy<BLQCESRReader.QCESRReader> _ESRR = new System.Lazy<BLQCESRReader.QCESRReader>(() => new BLQCESRReader.QCESRReader());
        static BLQCESRReader.QCESRReader ESRR => _ESRR.Value;

        static readonly System.Lazy<BLQCESRReader.QCESRReaderSetting> _ESRRS = new System.Lazy<BLQCESRReader.QCESRReaderSetting>(() => new BLQCESRReader.QCESRReaderSetting());
        static BLQCESRReader.QCESRReaderSetting ESRRS => _ESRRS.Value;

        static readonly System.Lazy<BLQCESRReader.QCESRReaderValue> _ESRRV = new System.Lazy<BLQCESRReader.QCESRReaderValue>(() => new BLQCESRReader.QCESRReaderValue());
        static BLQCESRReader.QCESRReaderValue ESRRV => _ESRRV.Value;

        /// <summary>
        /// افزودن سند کنترل ESRReader جدید
        /// </summary>
        /// <param name="Id"></param>
        /// <param name="Date"></param>
        /// <param name="InsCode"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool QCESRReaderInsert(string Id, string Date, string InsCode, string[] value)
        {
            // Adds the current lab after Id. The value array carries the repeated readings.
            return ESRR.Insert(UserGetOnlineUser(), Id, GetLabCode(), Date, InsCode, value);
        }
        /// <summary>
        /// بروزرسانی سند کنترل ESRReader
        /// </summary>
        /// <param name="Id"></param>
        /// <param name="Date"></param>
        /// <param name="InsCode"></param>
        /// <param name="value"></param>
        /// <param name="Id2"></param>
        /// <returns></returns>
        public static bool QCESRReaderUpdate(string Id, string Date, string InsCode, string[] value, string Id2)
        {
            // The lab is passed as new value and as key, the same way as the other value-array
            // documents.
            return ESRR.Update(UserGetOnlineUser(), Id, GetLabCode(), Date, InsCode, value, Id2, GetLabCode());
        }
        /// <summary>
        /// حذف سند کنترل ESRReader
        /// </summary>
        /// <param name="Id2"></param>
        /// <returns></returns>
        public static bool QCESRReaderDelete(string Id2)
        {
            return ESRR.Delete(UserGetOnlineUser(), Id2, GetLabCode());
        }
        /// <summary>
        /// دریافت لیست کنترل های ESRReader
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet QCESRReaderGetAllList()
        {
            // Sends only the user, with no lab or scope filter.
            return ESRR.GetAllList(UserGetOnlineUser());
        }
        /// <summary>
        /// دریافت اطلاعات سند کنترل ESRReader
        /// </summary>
        /// <param name="Id2"></param>
        /// <returns></returns>
        public static System.Data.DataSet QCESRReaderGetKhastList(string Id2)
        {
            return ESRR.GetKhastList(UserGetOnlineUser(), Id2, GetLabCode());
        }
        /// <summary>
        /// دریافت آخرین دستگاه ثبت شده 
        /// </summary>
        /// <returns></returns>
        public static string QCESRReaderGetOldIns()
        {
            // Returns, as text, the instrument last recorded for the current lab.
            return ESRR.GetOldIns(GetLabCode());
        }
        /// <summary>
        /// دریافت لیست سند های کنترل ESRReader(تکرار شده)
        /// </summary>
        /// <param name="QCESRRId"></param>
        /// <returns></returns>
        public static System.Data.DataSet QCESRReaderValueGetList(string QCESRRId)
        {
            return ESRRV.GetKhastList(QCESRRId, GetLabCode());
        }
        /// <summary>
        /// دریافت کد سند بعدی
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        public static string QCESRReaderGetNextCode(string Id)
        {
            // Follows the same reservation steps as the bilirubinometer next code, with its own
            // table name in Rezerv.
            string Code = ESRR.GetNextCode();

            if (RezervCode(Code, "QCESRReader", Id))
            {
                if (CheckCode(Code))
                {
                    return Code;
                }
                else
                {
                    // Built as "50" + lab code + "0001", for example "5012340001" for lab 1234. It
                    // is returned unreserved.
                    Code = "50" + GetLabCode() + "0001";
                    return Code;
                }
            }
            else
            {
                while (true)
                {
                    try
                    {
                        Code = (System.Convert.ToInt64(Code) + 1).ToString();
                        if (!CheckCode(Code))
                        {
                            Code = "50" + GetLabCode() + "0001"; ;
                        }
                    }
                    catch
                    {
                        if (!CheckCode(Code))
                        {
                            Code = "50" + GetLabCode() + "0001"; ;
                        }
                        return Code;
                    }
                    if (RezervCode(Code, "QCESRReader", Id))
                    {
                        break;
                    }
                }
            }
            // The final CheckCode step can replace the reserved code with the starting code.
            if (!CheckCode(Code))
            {
                Code = "50" + GetLabCode() + "0001";
            }
            return Code;
        }
        /// <summary>
        /// پیدا کردن یک سند کنترل ESRReader
        /// </summary>
        /// <param name="Id2"></param>
        /// <returns></returns>
        public static bool IsQCESRReader(string Id2)
        {
            return ESRR.IsQCESRReader(Id2, GetLabCode());
        }
        /// <summary>
        /// بروزرسانی تنظیمات ESRReader
        /// </summary>
        /// <param name="Bias"></param>
        /// <returns></returns>
        public static bool QCESRReaderSettingUpdate(string Bias)
        {
            // Stores the bias for the current lab.
            return ESRRS.Update(UserGetOnlineUser(), GetLabCode(), Bias);
        }
        /// <summary>
        /// دریافت تنظیمات ESRReader
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet QCESRReaderSettingGetAllList()
        {
            return ESRRS.GetAllList(UserGetOnlineUser(), GetLabCode());
        }
        #endregion

        #region QCCentrifiug

        /// <summary>
        /// Centrifuge documents. These also carry a QC form value.
        /// </summary>
        static readonly System.Lazy<BLQCCentrifiug.QCCentrifiug> _centrifiug = new System.Lazy<BLQCCentrifiug.QCCentrifiug>(() => new BLQCCentrifiug.QCCentrifiug());
        static BLQCCentrifiug.QCCentrifiug centrifiug => _centrifiug.Value;

        static readonly System.Lazy<BLQCCentrifiug.QCCentrifiugSetting> _centrifiugS = new System.Lazy<BLQCCentrifiug.QCCentrifiugSetting>(() => new BLQCCentrifiug.QCCentrifiugSetting());
        static BLQCCentrifiug.QCCentrifiugSetting centrifiugS => _centrifiugS.Value;

        static readonly System.Lazy<BLQCCentrifiug.QCCentrifiugValue> _centrifiugV = new System.Lazy<BLQCCentrifiug.QCCentrifiugValue>(() => new BLQCCentrifiug.QCCentrifiugValue());
        static BLQCCentrifiug.QCCentrifiugValue centrifiugV => _centrifiugV.Value;

        /// <summary>
        /// افزودن سند کنترل Centrifiug جدید
        /// </summary>
        /// <param name="Id"></param>
        /// <param name="Date"></param>
        /// <param name="InsCode"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool QCCentrifiugInsert(string Id, string Date, string InsCode, string QCForm, string[] value)
        {
            // QCForm goes between the instrument and the value array.
            return centrifiug.Insert(UserGetOnlineUser(), Id, GetLabCode(), Date, InsCode, QCForm, value);
        }
        /// <summary>
        /// بروزرسانی سند کنترل Centrifiug
        /// </summary>
        /// <param name="Id"></param>
        /// <param name="Date"></param>
        /// <param name="InsCode"></param>
        /// <param name="value"></param>
        /// <param name="Id2"></param>
        /// <returns></returns>
        public static bool QCCentrifiugUpdate(string Id, string Date, string InsCode, string QCForm, string[] value, string Id2)
        {
            // The lab is passed as the new value and as the key, with QCForm kept in place.
            return centrifiug.Update(UserGetOnlineUser(), Id, GetLabCode(), Date, InsCode, QCForm, value, Id2, GetLabCode());
        }
        /// <summary>
        /// حذف سند کنترل Centrifiug
        /// </summary>
        /// <param name="Id2"></param>
        /// <returns></returns>
        public static bool QCCentrifiugDelete(string Id2)
        {
            return centrifiug.Delete(UserGetOnlineUser(), Id2, GetLabCode());
        }
        /// <summary>
        /// دریافت لیست کنترل های Centrifiug
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet QCCentrifiugGetAllList(string QcForm)
        {
            // Lists documents for one QC form, sending only the user and form.
            return centrifiug.GetAllList(UserGetOnlineUser(), QcForm);
        }
        /// <summary>
        /// دریافت آخرین دستگاه ثبت شده 
        /// </summary>
        /// <returns></returns>
        public static string QCCentrifiugGetOldIns(string Form)
        {
            // The instrument last used for this form in the current lab.
            return centrifiug.GetOldIns(GetLabCode(), Form);
        }
        /// <summary>
        /// دریافت اطلاعات سند کنترل Centrifiug
        /// </summary>
        /// <param name="Id2"></param>
        /// <returns></returns>
        public static System.Data.DataSet QCCentrifiugGetKhastList(string Id2)
        {
            return centrifiug.GetKhastList(UserGetOnlineUser(), Id2, GetLabCode());
        }
        /// <summary>
        /// دریافت لیست سند های کنترل Centrifiug(تکرار شده)
        /// </summary>
        /// <param name="QCCentrifiugId"></param>
        /// <returns></returns>
        public static System.Data.DataSet QCCentrifiugValueGetList(string QCCentrifiugId)
        {
            return centrifiugV.GetKhastList(QCCentrifiugId, GetLabCode());
        }
        /// <summary>
        /// دریافت کد سند بعدی
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        public static string QCCentrifiugGetNextCode(string Id)
        {
            // Same reservation steps, reserved under the centrifuge table name.
            string Code = centrifiug.GetNextCode();

            if (RezervCode(Code, "QCCentrifiug", Id))
            {
                if (CheckCode(Code))
                {
                    return Code;
                }
                else
                {
                    // Built as "51" + lab code + "0001", for example "5112340001" for lab 1234. It
                    // is returned unreserved.
                    Code = "51" + GetLabCode() + "0001";
                    return Code;
                }
            }
            else
            {
                while (true)
                {
                    try
                    {
                        Code = (System.Convert.ToInt64(Code) + 1).ToString();
                        if (!CheckCode(Code))
                        {
                            Code = "51" + GetLabCode() + "0001"; ;
                        }
                    }
                    catch
                    {
                        if (!CheckCode(Code))
                        {
                            Code = "51" + GetLabCode() + "0001"; ;
                        }
                        return Code;
                    }
                    if (RezervCode(Code, "QCCentrifiug", Id))
                    {
                        break;
                    }
                }
            }
            if (!CheckCode(Code))
            {
                Code = "51" + GetLabCode() + "0001";
            }
            return Code;
        }
        /// <summary>
        /// پیدا کردن یک سند کنترل Centrifiug
        /// </summary>
        /// <param name="Id2"></param>
        /// <returns></returns>
        public static bool IsQCCentrifiug(string Id2)
        {
            return centrifiug.IsQCCentrifiug(Id2, GetLabCode());
        }
        /// <summary>
        /// بروزرسانی تنظیمات Centrifiug
        /// </summary>
        /// <returns></returns>
        public static bool QCCentrifiugSettingUpdate(string DorBias, string TimeBias, string TempBias)
        {
            // Three separate bias values are stored for the current lab in one call.
            return centrifiugS.Update(UserGetOnlineUser(), GetLabCode(), DorBias, TimeBias, TempBias);
        }
        /// <summary>
        /// دریافت تنظیمات Centrifiug
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet QCCentrifiugSettingGetAllList()
        {
            return centrifiugS.GetAllList(UserGetOnlineUser(), GetLabCode());
        }
        #endregion

        #region QCSampler

        /// <summary>
        /// Sampler documents. These carry scale, CV, bias and status values along with the
        /// readings.
        /// </summary>
        static readonly System.Lazy<BLQCSampler.QCSampler> _sampler = new System.Lazy<BLQCSampler.QCSampler>(() => new BLQCSampler.QCSampler());
        static BLQCSampler.QCSampler sampler => _sampler.Value;

        static readonly System.Lazy<BLQCSampler.QCSamplerSetting> _samplerS = new System.Lazy<BLQCSampler.QCSamplerSetting>(() => new BLQCSampler.QCSamplerSetting());
        static BLQCSampler.QCSamplerSetting samplerS => _samplerS.Value;

        static readonly System.Lazy<BLQCSampler.QCSamplerValue> _samplerV = new System.Lazy<BLQCSampler.QCSamplerValue>(() => new BLQCSampler.QCSamplerValue());
        static BLQCSampler.QCSamplerValue samplerV => _samplerV.Value;

        /// <summary>
        /// افزودن سند کنترل Sampler جدید
        /// </summary>
        /// <param name="Id"></param>
        /// <param name="Date"></param>
        /// <param name="InsCode"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool QCSamplerInsert(string Id, string Date, string InsCode, string QCForm, string Scale, string CV, string Bias, string CVStatus, string BiasStatus, string[] value)
        {
            // Scale, CV, bias and their two status texts go through unchanged together with the
            // readings.
            return sampler.Insert(UserGetOnlineUser(), Id, GetLabCode(), Date, InsCode, QCForm, Scale, CV, Bias, CVStatus, BiasStatus, value);
        }
        /// <summary>
        /// بروزرسانی سند کنترل Sampler
        /// </summary>
        /// <param name="Id"></param>
        /// <param name="Date"></param>
        /// <param name="InsCode"></param>
        /// <param name="value"></param>
        /// <param name="Id2"></param>
        /// <returns></returns>
        public static bool QCSamplerUpdate(string Id, string Date, string InsCode, string QCForm, string Scale, string CV, string Bias, string CVStatus, string BiasStatus, string[] value, string Id2)
        {
            // The lab is passed as the new value and as the key, with Id2 naming the row being
            // changed.
            return sampler.Update(UserGetOnlineUser(), Id, GetLabCode(), Date, InsCode, QCForm, Scale, CV, Bias, CVStatus, BiasStatus, value, Id2, GetLabCode());
        }
        /// <summary>
        /// حذف سند کنترل Sampler
        /// </summary>
        /// <param name="Id2"></param>
        /// <returns></returns>
        public static bool QCSamplerDelete(string Id2)
        {
            return sampler.Delete(UserGetOnlineUser(), Id2, GetLabCode());
        }
        /// <summary>
        /// دریافت لیست کنترل های Sampler
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet QCSamplerGetAllList(string QCForm)
        {
            // Lists documents for one QC form, without a lab scope.
            return sampler.GetAllList(UserGetOnlineUser(), QCForm);
        }
        /// <summary>
        /// دریافت اطلاعات سند کنترل Sampler
        /// </summary>
        /// <param name="Id2"></param>
        /// <returns></returns>
        public static System.Data.DataSet QCSamplerGetKhastList(string Id2)
        {
            return sampler.GetKhastList(UserGetOnlineUser(), Id2, GetLabCode());
        }
        /// <summary>
        /// دریافت آخرین دستگاه ثبت شده 
        /// </summary>
        /// <returns></returns>
        public static string QCSamplerGetOldIns(string QCForm)
        {
            // The instrument last used for this form in the current lab.
            return sampler.GetOldIns(GetLabCode(), QCForm);
        }
        /// <summary>
        /// دریافت لیست سند های کنترل Sampler(تکرار شده)
        /// </summary>
        /// <param name="QCsamplerId"></param>
        /// <returns></returns>
        public static System.Data.DataSet QCSamplerValueGetList(string QCsamplerId)
        {
            return samplerV.GetKhastList(QCsamplerId, GetLabCode());
        }
        /// <summary>
        /// دریافت کد سند بعدی
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        public static string QCSamplerGetNextCode(string Id)
        {
            // Same reservation steps, reserved under the sampler table name.
            string Code = sampler.GetNextCode();

            if (RezervCode(Code, "QCSampler", Id))
            {
                if (CheckCode(Code))
                {
                    return Code;
                }
                else
                {
                    // Uses the same "50" prefix as the ESR reader, so lab 1234 gives "5012340001"
                    // for both. Reservations are separated by table name.
                    Code = "50" + GetLabCode() + "0001";
                    return Code;
                }
            }
            else
            {
                while (true)
                {
                    try
                    {
                        Code = (System.Convert.ToInt64(Code) + 1).ToString();
                        if (!CheckCode(Code))
                        {
                            Code = "50" + GetLabCode() + "0001"; ;
                        }
                    }
                    catch
                    {
                        if (!CheckCode(Code))
                        {
                            Code = "50" + GetLabCode() + "0001"; ;
                        }
                        return Code;
                    }
                    if (RezervCode(Code, "QCSampler", Id))
                    {
                        break;
                    }
                }
            }
            if (!CheckCode(Code))
            {
                Code = "50" + GetLabCode() + "0001";
            }
            return Code;
        }
        /// <summary>
        /// پیدا کردن یک سند کنترل Sampler
        /// </summary>
        /// <param name="Id2"></param>
        /// <returns></returns>
        public static bool IsQCSampler(string Id2)
        {
            return sampler.IsQCSampler(Id2, GetLabCode());
        }
        /// <summary>
        /// بروزرسانی تنظیمات Sampler
        /// </summary>
        /// <param name="Bias"></param>
        /// <returns></returns>
        public static bool QCSamplerSettingUpdate(string CV, string Bias)
        {
            // Stores CV and bias limits for the current lab.
            return samplerS.Update(UserGetOnlineUser(), GetLabCode(), CV, Bias);
        }
        /// <summary>
        /// دریافت تنظیمات Sampler
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet QCSamplerSettingGetAllList()
        {
            return samplerS.GetAllList(UserGetOnlineUser(), GetLabCode());
        }
        #endregion

        #region QCDistilledWater
        /// <summary>
        /// Distilled-water documents, which carry TDS, conductivity and silver nitrate readings
        /// with their units.
        /// </summary>
        static readonly System.Lazy<BLQCDistilledWater.QCDistilledWater> _DistilledWater= new System.Lazy<BLQCDistilledWater.QCDistilledWater>(() => new BLQCDistilledWater.QCDistilledWater());
        static BLQCDistilledWater.QCDistilledWater DistilledWater => _DistilledWater.Value;

        /// <summary>
        /// افزودن سند کنترل آب مقطر جدید
        /// </summary>
        /// <param name="Id"></param>
        /// <param name="InsCode"></param>
        /// <param name="Date"></param>
        /// <param name="TDS"></param>
        /// <param name="TdsUnit"></param>
        /// <param name="Conductivity"></param>
        /// <param name="ConductivityUnit"></param>
        /// <param name="SilverNitrate"></param>
        /// <returns></returns>
        public static bool QCDistilledWaterInsert(string Id, string InsCode, string Date, string TDS, string TdsUnit, string Conductivity, string ConductivityUnit, string SilverNitrate)
        {
            // The current lab goes after Id. Readings and units are sent as text without
            // conversion.
            return DistilledWater.Insert(UserGetOnlineUser(), Id, GetLabCode(), InsCode, Date, TDS, TdsUnit, Conductivity, ConductivityUnit, SilverNitrate);
        }
        /// <summary>
        /// بروزرسانی سند کنترل آب مقطر
        /// </summary>
        /// <param name="Id"></param>
        /// <param name="InsCode"></param>
        /// <param name="Date"></param>
        /// <param name="TDS"></param>
        /// <param name="TdsUnit"></param>
        /// <param name="Conductivity"></param>
        /// <param name="ConductivityUnit"></param>
        /// <param name="SilverNitrate"></param>
        /// <param name="Id2"></param>
        /// <returns></returns>
        public static bool QCDistilledWaterUpdate(string Id, string InsCode, string Date, string TDS, string TdsUnit, string Conductivity, string ConductivityUnit, string SilverNitrate, string Id2)
        {
            // The lab is passed as the new value and as the key.
            return DistilledWater.Update(UserGetOnlineUser(), Id, GetLabCode(), InsCode, Date, TDS, TdsUnit, Conductivity, ConductivityUnit, SilverNitrate, Id2, GetLabCode());
        }
        /// <summary>
        /// حذف سند کنترل آب مقطر
        /// </summary>
        /// <param name="Id2"></param>
        /// <returns></returns>
        public static bool QCDistilledWaterDelete(string Id2)
        {
            return DistilledWater.Delete(UserGetOnlineUser(), Id2, GetLabCode());
        }
        /// <summary>
        /// دریافت لیست کنترل های آب مقطر
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet QCDistilledWaterGetAllList()
        {
            return DistilledWater.GetAllList(UserGetOnlineUser());
        }
        /// <summary>
        /// دریافت اطلاعات سند کنترل آب مقطر
        /// </summary>
        /// <param name="Id2"></param>
        /// <returns></returns>
        public static System.Data.DataSet QCDistilledWaterGetKhastList(string Id2)
        {
            return DistilledWater.GetKhastList(UserGetOnlineUser(), Id2, GetLabCode());
        }
        /// <summary>
        /// دریافت کد سند بعدی
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        public static string QCDistilledWaterGetNextCode(string Id)
        {
            // Same reservation steps, reserved under the distilled-water table name.
            string Code = DistilledWater.GetNextCode();

            if (RezervCode(Code, "QCDistilledWater", Id))
            {
                if (CheckCode(Code))
                {
                    return Code;
                }
                else
                {
                    // Built as "45" + lab code + "001", which is nine characters for a
                    // four-character lab code and so passes CheckCode.
                    Code = "45" + GetLabCode() + "001";
                    return Code;
                }
            }
            else
            {
                while (true)
                {
                    try
                    {
                        Code = (System.Convert.ToInt64(Code) + 1).ToString();
                        if (!CheckCode(Code))
                        {
                            Code = "45" + GetLabCode() + "001"; ;
                        }
                    }
                    catch
                    {
                        if (!CheckCode(Code))
                        {
                            Code = "45" + GetLabCode() + "001"; ;
                        }
                        return Code;
                    }
                    if (RezervCode(Code, "QCDistilledWater", Id))
                    {
                        break;
                    }
                }
            }
            if (!CheckCode(Code))
            {
                Code = "45" + GetLabCode() + "001";
            }
            return Code;
        }
        /// <summary>
        /// پیدا کردن یک سند کنترل آب مقطر
        /// </summary>
        /// <param name="Id2"></param>
        /// <returns></returns>
        public static bool IsQCDistilledWater(string Id2)
        {
            return DistilledWater.IsQCDistilledWater(Id2, GetLabCode());
        }
        #endregion

        #region QCSSAQual
        /// <summary>
        /// Antimicrobial-susceptibility QC documents, separated by form type.
        /// </summary>
        static readonly System.Lazy<BLQCSSAQual.QCSSAQual> _SSAQual = new System.Lazy<BLQCSSAQual.QCSSAQual>(() => new BLQCSSAQual.QCSSAQual());
        static BLQCSSAQual.QCSSAQual SSAQual => _SSAQual.Value;

        /// <summary>
        /// افزودن سند کنترل کیفی تست حساسیت ضد میکروبی جدید
        /// </summary>
        /// <param name="Id"></param>
        /// <param name="Date"></param>
        /// <param name="SSA"></param>
        /// <param name="FormType"></param>
        /// <returns></returns>
        public static bool QCSSAQualInsert(string Id, string Date, string SSA, string FormType)
        {
            // The current lab goes after Id. The SSA value and form type go through as text.
            return SSAQual.Insert(UserGetOnlineUser(), Id, GetLabCode(), Date, SSA, FormType);
        }
        /// <summary>
        /// بروزرسانی سند کنترل کیفی تست حساسیت ضد میکروبی
        /// </summary>
        /// <param name="Id"></param>
        /// <param name="Date"></param>
        /// <param name="SSA"></param>
        /// <param name="FormType"></param>
        /// <param name="Id2"></param>
        /// <param name="LabCode2"></param>
        /// <returns></returns>
        public static bool QCSSAQualUpdate(string Id, string Date, string SSA, string FormType, string Id2, string LabCode2)
        {
            // Unlike most updates here, the key lab is LabCode2 from the caller, while the current
            // lab is written as the new lab.
            return SSAQual.Update(UserGetOnlineUser(), Id, GetLabCode(), Date, SSA, FormType, Id2, LabCode2);
        }
        /// <summary>
        /// حذف سند کنترل کیفی تست حساسیت ضد میکروبی
        /// </summary>
        /// <param name="Id2"></param>
        /// <returns></returns>
        public static bool QCSSAQualDelete(string Id2)
        {
            return SSAQual.Delete(UserGetOnlineUser(), Id2, GetLabCode());
        }
        /// <summary>
        /// دریافت لیست کنترل های کیفی تست حساسیت ضد میکروبی
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet QCSSAQualGetAllList(string FormType)
        {
            // Lists documents for one form type, sending only the user.
            return SSAQual.GetAllList(UserGetOnlineUser(), FormType);
        }
        /// <summary>
        /// دریافت اطلاعات سند کنترل کیفی تست حساسیت ضد میکروبی
        /// </summary>
        /// <param name="Id2"></param>
        /// <returns></returns>
        public static System.Data.DataSet QCSSAQualGetKhastList(string Id2)
        {
            return SSAQual.GetKhastList(UserGetOnlineUser(), Id2, GetLabCode());
        }
        /// <summary>
        /// دریافت کد سند بعدی
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        public static string QCSSAQualGetNextCode(string Id)
        {
            // Same reservation steps, reserved under its own table name.
            string Code = SSAQual.GetNextCode();

            if (RezervCode(Code, "QCSSAQual", Id))
            {
                if (CheckCode(Code))
                {
                    return Code;
                }
                else
                {
                    // Built as "46" + lab code + "001", which is nine characters for a
                    // four-character lab code.
                    Code = "46" + GetLabCode() + "001";
                    return Code;
                }
            }
            else
            {
                while (true)
                {
                    try
                    {
                        Code = (System.Convert.ToInt64(Code) + 1).ToString();
                        if (!CheckCode(Code))
                        {
                            Code = "46" + GetLabCode() + "001"; ;
                        }
                    }
                    catch
                    {
                        if (!CheckCode(Code))
                        {
                            Code = "46" + GetLabCode() + "001"; ;
                        }
                        return Code;
                    }
                    if (RezervCode(Code, "QCSSAQual", Id))
                    {
                        break;
                    }
                }
            }
            if (!CheckCode(Code))
            {
                Code = "46" + GetLabCode() + "001";
            }
            return Code;
        }
        /// <summary>
        /// پیدا کردن یک سند کنترل کیفی تست حساسیت ضد میکروبی
        /// </summary>
        /// <param name="Id2"></param>
        /// <returns></returns>
        public static bool IsQCSSAQual(string Id2, string LabCode2)
        {
            // Existence is checked against the lab supplied by the caller, not the profile.
            return SSAQual.IsQCSSAQual(Id2, LabCode2);
        }
        #endregion

        #endregion
    }
}
