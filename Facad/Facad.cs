using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Windows.Forms;
using AlertClass;

namespace Facad
{
    public static partial class Facad
    {
        #region InstrumentControl

        /// <summary>
        /// Each business object below is built on first use through Lazy&lt;T&gt;. Its default mode
        /// runs the factory once even when the first accesses are concurrent.
        /// </summary>
        static readonly System.Lazy<BLInstrument.IWorker> _iw = new System.Lazy<BLInstrument.IWorker>(() => new BLInstrument.IWorker());
        static BLInstrument.IWorker iw => _iw.Value;

        static readonly System.Lazy<BLInstrument.IControl> _icontrol = new System.Lazy<BLInstrument.IControl>(() => new BLInstrument.IControl());
        static BLInstrument.IControl icontrol => _icontrol.Value;

        static readonly System.Lazy<BLInstrument.IControlProgram> _icontrolProgram = new System.Lazy<BLInstrument.IControlProgram>(() => new BLInstrument.IControlProgram());
        static BLInstrument.IControlProgram icontrolProgram => _icontrolProgram.Value;

        static readonly System.Lazy<BLInstrument.ILis> _ilis = new System.Lazy<BLInstrument.ILis>(() => new BLInstrument.ILis());
        static BLInstrument.ILis ilis => _ilis.Value;

        static readonly System.Lazy<BLInstrument.ILisSetting> _ilisSetting = new System.Lazy<BLInstrument.ILisSetting>(() => new BLInstrument.ILisSetting());
        static BLInstrument.ILisSetting ilisSetting => _ilisSetting.Value;

        static readonly System.Lazy<BLPersonel.BLDamage> _damage = new System.Lazy<BLPersonel.BLDamage>(() => new BLPersonel.BLDamage());
        static BLPersonel.BLDamage damage => _damage.Value;

        static readonly System.Lazy<BLPersonel.BLVaccine> _vaccine = new System.Lazy<BLPersonel.BLVaccine>(() => new BLPersonel.BLVaccine());
        static BLPersonel.BLVaccine vaccine => _vaccine.Value;

        static readonly System.Lazy<BLPersonel.BLEducation> _education = new System.Lazy<BLPersonel.BLEducation>(() => new BLPersonel.BLEducation());
        static BLPersonel.BLEducation education => _education.Value;

        static readonly System.Lazy<BLLaboratory.BLLaboratory> _laboratory = new System.Lazy<BLLaboratory.BLLaboratory>(() => new BLLaboratory.BLLaboratory());
        static BLLaboratory.BLLaboratory laboratory => _laboratory.Value;

        static readonly System.Lazy<AlertClass.AlertShow> _alert = new System.Lazy<AlertClass.AlertShow>(() => new AlertClass.AlertShow());
        static AlertClass.AlertShow alert => _alert.Value;

        /// <summary>
        /// نمایش نوتیفیکیشن به کاربر
        /// </summary>
        /// <param name="text"></param>
        public static void ShowAlert(string text, int sleepMode, Form Formname)
        {
            // sleepMode is in seconds. 0 or less shows the notice for three seconds.
            alert.ShowAlert(text, sleepMode, Formname);
        }
        public static void ShowAlert(string text, int sleepMode, string Code, string type, Form Formname)
        {
            // A type of "error" or "1" shows red, "warning" or "2" amber, anything else green. A
            // non-empty Code is prefixed to the text.
            alert.ShowAlert(text, sleepMode, Code, type, Formname);
        }
        public static void ShowAlert(string text, int sleepMode, Form Formname, Form FormShow)
        {
            // FormShow is shown when the user clicks the notice.
            alert.ShowAlert(text, sleepMode, Formname, FormShow);
        }
        /// <summary>
        /// بررسی دسترسی اینترنت
        /// </summary>
        /// <returns></returns>
        public static bool CheckForInternetConnection()
        {
            // Checked first, so a machine with no network interface returns at once instead of
            // waiting on the request timeout.
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()) return false;

            try
            {
                // A HEAD request fetches no body. Both timeouts are 3000 ms, so an unreachable
                // host costs about three seconds on the calling thread.
                var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("https://connectivity-check.example");
                req.Method = "HEAD";
                req.Timeout = 3000;
                req.ReadWriteTimeout = 3000;
                // GetResponse throws on error status codes as well as on network failures, so only
                // a successful response reaches the true result.
                using ((System.Net.HttpWebResponse)req.GetResponse()) { }
                return true;
            }
            catch
            {
                // Every failure, including a timeout, reads as no connection.
                return false;
            }
        }
        /// <summary>
        /// دریافت آی پی خارجی سامانه
        /// </summary>
        /// <returns></returns>
        public static string GetExternalIp()
        {
            // Returns a fixed address without any lookup. WSClear passes this value on to
            // WSConnector.
            return "203.0.113.10";
        }
        /// <summary>
        /// دریافت خطای پایگاه داده
        /// </summary>
        /// <returns></returns>
        public static string getSqlError()
        {
            return DLSQLC.DLSQLC.ErrorHandle();
        }

        /// <summary>
        /// Key feeds Coder and both WSConnector constructions. Encrypt_CLS derives the AES key from
        /// this string, so text encrypted under one value cannot be read back under another.
        /// </summary>
        internal static string Key = "ENCRYPTION_KEY_PLACEHOLDER";
        /// <summary>
        /// Starts empty and is returned as is by GetToken.
        /// </summary>
        static string token = "";

        private static string Coder(string ComCoder)
        {
            // Because of the random IV, encrypting the same ComCoder twice yields different
            // strings, so results cannot be compared for equality.
            ComCoder = EnDy.Encrypt_CLS.Encrypt_Text(ComCoder, Key);
            return ComCoder;
        }
        /// <summary>
        /// دریافت اطلاعات سخت افزاری سرور
        /// </summary>
        /// <returns></returns>
        public static string GetSystemInfo()
        {
            try
            {
                // Joins four parts with '#'. If any part throws, the whole result is "" rather
                // than a partial string.
                return HardwareInfo.GetProcessorId() + "#" + HardwareInfo.GetMACAddress() + "#" + HardwareInfo.GetBoardProductId() +
                    "#" + HardwareInfo.GetBIOSmaker();
            }
            catch 
            {
                return "";    
            }
        }

        /// <summary>
        /// Serializes appends from threads of this process only. Another process writing the same
        /// file is not covered.
        /// </summary>
        static readonly object _eventLock = new object();

        /// <summary>
        /// ثبت یک پیام رخداد؛ زمان = زمان فعلی.
        /// فرمت: "2025-01-04 12:13:45 | message..."
        /// تمام استثناها داخلی نادیده گرفته می‌شوند.
        /// </summary>
        public static void addEvent(string message)
        {
            try
            {
                lock (_eventLock)
                {
                    // The path is relative, so the file goes to the current working directory,
                    // which is not always the BaseDirectory that SetDbVer uses. Timestamps are
                    // local time.
                    System.IO.File.AppendAllText(
                        "event.dmc",
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {message}{Environment.NewLine}",
                        System.Text.Encoding.UTF8
                    );
                }
            }
            catch (Exception)
            {
                // در صورت خرابی نوشتن، بی‌سروصدا رد می‌شویم
            }
        }
        /// <summary>
        /// دریافت توکن بالاترین سطح دسترسی
        /// </summary>
        /// <returns></returns>
        public static string GetToken()
        {
            return token;
        }
        /// <summary>
        /// بررسی فعال بودن کد آزمایشگاه
        /// </summary>
        /// <param name="ActiveLab"></param>
        /// <returns></returns>
        public static bool checkActiveLabCode(string ActiveLab)
        {
            // An empty or null ActiveLab means no restriction and returns true. Otherwise it must
            // equal the current lab code exactly, case included.
            if (!String.IsNullOrEmpty(ActiveLab))
            {
                if (ActiveLab == Facad.GetLabCode())
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return true;
            }
        }
        /// <summary>
        /// بررسی کد ورودی
        /// </summary>
        /// <param name="Code"></param>
        /// <returns></returns>
        static bool CheckCode(string Code)
        {
            // Rejects "0" and anything shorter than 8 characters. A null Code throws at Length.
            if (Code == "0")
            {
                return false;
            }
            else if (Code.Length < 8)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// بررسی کد ورودی
        /// </summary>
        /// <param name="Code"></param>
        /// <returns></returns>
        static bool CheckCodey(string Code)
        {
            try
            {


                // The current Persian year as a four-digit string, used to reject codes from
                // earlier years so numbering restarts each year.
                string Year = GetYear(GetDateTimeNow());
                string code1 = "0";
                // A code shorter than 4 characters leaves code1 at "0", but the length test below
                // returns false before that value is converted.
                try
                { code1 = Code.Substring(0, 4); }
                catch { }
                if (Code == "0")
                {
                    return false;
                }
                else if (Code.Length < 8)
                {
                    return false;
                }
                else if (System.Convert.ToInt32(code1) < System.Convert.ToInt32(Year))
                {
                    return false;
                }
                return true;
            }
            catch { return true; }
    
        }
        /// <summary>
        /// آماده سازی مقدار متنی برای قرار گرفتن در دستور SQL
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        static string SqlQuote(string value)
        {
            // Doubles single quotes so the value stays inside a quoted literal: a'b becomes a''b.
            // Null becomes "".
            return (value ?? "").Replace("'", "''");
        }
        /// <summary>
        /// دریافت کد آزمایشگاه
        /// </summary>
        /// <returns></returns>
        public static string GetLabCode()
        {
            // Datadl slots used in this file: 0 county, 1 lab code, 2 university, 3 province, 4
            // rate, 5 UPID, 6 register flag, 7 registration info. The version is at 18 when the
            // array has 20 items, else at 8.
            return Datadl[1];
        }
        /// <summary>
        /// تنظیم کد آزمایشگاه
        /// </summary>
        /// <param name="LabCode"></param>
        static void SetLabCode(string LabCode)
        {
            // An empty string is ignored, so these setters cannot clear a slot. Each accepted
            // change calls initializeSetData at once.
            if (LabCode != "")
            {
                Datadl[1] = LabCode;
                initializeSetData();
            }
        }
        /// <summary>
        /// دریافت نام آزمایشگاه جاری
        /// </summary>
        /// <returns></returns>
        public static string GetLabName()
        {
            return GetOfficeName(GetLabCode());
        }
        /// <summary>
        /// دریافت نام آزمایشگاه
        /// </summary>
        /// <param name="LabCode"></param>
        /// <returns></returns>
        public static string GetLabName(string LabCode)
        {
            return GetOfficeName(LabCode);
        }
        /// <summary>
        /// دریافت نام آزمایشگاه
        /// </summary>
        /// <param name="Code"></param>
        /// <returns></returns>
        public static string GetOfficeName(string Code)
        {
            try
            {
                // Returns "" when no lab matches, because Rows[0] throws, and also on any database
                // error.
                return DLSQLC.DLSQLC.sqlselect("Select * from Laboratory where Laboratory_Code=N'" + SqlQuote(Code) + "'").Tables[0].Rows[0]["Laboratory_Name"].ToString();
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// دریافت جزییات آزمایشگاه
        /// </summary>
        /// <param name="Code"></param>
        /// <returns></returns>
        public static System.Data.DataSet GetOfficeKhasList(string Code)
        {
            // Unlike GetOfficeName, errors here propagate to the caller.
            return DLSQLC.DLSQLC.sqlselect("select * from Laboratory where Laboratory_Code='" + SqlQuote(Code) + "'");
        }
        /// <summary>
        /// دریافت لیست کشور موجود
        /// </summary>
        /// <returns></returns>
        public static DataSet GetCountryList()
        {
            return DLSQLC.DLSQLC.sqlselect("select * from Country");
        }

        /// <summary>
        /// دریافت نام شرکت
        /// </summary>
        /// <param name="CompanyId"></param>
        /// <returns></returns>
        public static string getcompanyName(string CompanyId)
        {
            try
            {
                // Returns "" when the company is missing or the query fails.
                return DLSQLC.DLSQLC.sqlselect("select Company_Name from Company where Company_ID=N'" + SqlQuote(CompanyId) + "'").Tables[0].Rows[0]["Company_Name"].ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// رزرو کد بعدی
        /// </summary>
        /// <param name="Code"></param>
        /// <param name="Table"></param>
        /// <param name="Id"> شماره ای دی فرم باز شده </param>
        /// <returns></returns>
        static bool RezervCode(string Code, string Table, string Id)
        {
            try
            {
                // Clearing this user's earlier reservation for the same table and form Id first
                // means a form keeps at most one reserved code per table.
                RezervCodeRefresh(Table, Id.ToString());
                // A code is reserved only if no user already holds it in this table.
                if (DLSQLC.DLSQLC.sqlselect("select * from Rezerv where Rezerv_Table='" + SqlQuote(Table) + "' and Rezerv_Code='" + SqlQuote(Code) + "'").Tables[0].Rows.Count == 0)
                {
                    // The insert names no columns, so the values must follow Rezerv's column
                    // order: code, table, user, form Id.
                    return DLSQLC.DLSQLC.ExecuteSql("insert into Rezerv values('" + SqlQuote(Code) + "','" + SqlQuote(Table) + "','" + SqlQuote(UserGetOnlineUser()) + "',N'" + SqlQuote(Id) + "')");
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                // Any exception, including a null Id at ToString, returns false, the same result
                // as a code that is already taken.
                return false;
            }
        }
        public static bool RezervCodeRefresh()
        {
            // Drops every reservation of the current user across all tables.
            return DLSQLC.DLSQLC.ExecuteSql("DELETE  FROM Rezerv Where (Rezerv_User=N'" + SqlQuote(UserGetOnlineUser()) + "')");
        }

        public static bool RezervCodeRefresh(string Table, string Id)
        {
            // Removes only the current user's reservation for this table and form Id.
            return DLSQLC.DLSQLC.ExecuteSql("DELETE  FROM Rezerv Where (Rezerv_User=N'" + SqlQuote(UserGetOnlineUser()) + "' and Rezerv_Table='" + SqlQuote(Table) + "' and Rezerv_Id=N'" + SqlQuote(Id) + "')");
        }

        /// <summary>
        /// دریافت اطلاعات ورژن سیستم
        /// </summary>
        /// <returns></returns>
        public static String GetUpVer()
        {
            // The array length picks the slot: with 20 items the version is at 18, with any other
            // length at 8. SetUPVer uses the same rule, so the two must change together.
            if (Datadl.Length == 20)
            {
                return Datadl[18];
            }
            return Datadl[8];
        }
        /// <summary>
        /// دریافت سطح دسترسی
        /// </summary>
        /// <returns></returns>
        public static String GetLabRate()
        {
            return Datadl[4];
        }
        /// <summary>
        /// تنظیم سطح دسترسی
        /// </summary>
        /// <param name="Labrate"></param>
        public static void SetLabRate(string Labrate)
        {
            if (Labrate != "")
            {
                Datadl[4] = Labrate;
                initializeSetData();
            }
        }
        /// <summary>
        /// دریافت کد شهرستان آزمایشگاه
        /// </summary>
        /// <returns></returns>
        public static String GetLabCountyCode()
        {
            return Datadl[0];
        }
        /// <summary>
        /// تنظیم کد شهرستان آزمایشگاه
        /// </summary>
        /// <param name="LabCountyCode"></param>
        static void SetLabCountyCode(string LabCountyCode)
        {
            if (LabCountyCode != "")
            {
                Datadl[0] = LabCountyCode;
                initializeSetData();
            }
        }
        /// <summary>
        /// تنظیم کد دانشگاه آزمایشگاه
        /// </summary>
        /// <param name="LabUniversityCode"></param>
        public static void SetLabUniversityCode(string LabUniversityCode)
        {
            if (LabUniversityCode != "")
            {
                Datadl[2] = LabUniversityCode;
                initializeSetData();
            }
        }
        /// <summary>
        /// دریافت کد دانشگاه آزمایشگاه
        /// </summary>
        /// <returns></returns>
        public static String GetLabUniversityCode()
        {
            return Datadl[2];
        }

        /// <summary>
        /// دریافت کد استان
        /// </summary>
        /// <returns></returns>
        public static String GetLabProvinceCode()
        {
            return Datadl[3];
        }
        /// <summary>
        /// تنظیم کد استان
        /// </summary>
        /// <param name="LabProvinceCode"></param>
        static void SetLabProvinceCode(string LabProvinceCode)
        {
            if (LabProvinceCode != "")
            {
                Datadl[3] = LabProvinceCode;
                initializeSetData();
            }
        }

        public static void SetDbVer(string DBVer)
        {
            // Resolved against BaseDirectory, not the working directory.
            string dbVerFile = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "dbver.dmc");
            if (!System.IO.File.Exists(dbVerFile))
            {
                // WriteAllText creates a missing file anyway, so both branches leave the file
                // holding exactly DBVer.
                System.IO.File.Create(dbVerFile).Dispose();
                System.IO.File.WriteAllText(dbVerFile, DBVer);
            }
            else
            {
                System.IO.File.WriteAllText(dbVerFile, DBVer);
            }
            // The update has no WHERE, so every LabInfo row gets the new version.
            DLSQLC.DLSQLC.ExecuteSql("update LabInfo set LabInfo_Dbver=N'" + SqlQuote(DBVer) + "'");
        }
        public static void SetUPVer(string Ver)
        {
            // Blank input is ignored. Anything else is stored trimmed, in the same slot GetUpVer
            // reads.
            if (string.IsNullOrWhiteSpace(Ver))
                return;

            if (Datadl.Length == 20)
            {
                Datadl[18] = Ver.Trim();
            }
            else
            {
                Datadl[8] = Ver.Trim();
            }

            initializeSetData();
        }
        static string LabInfo_Dbver = "";
        static string LabOtherInfo = "";
        static string AutoBackUpDrive = "";
        public static string getDbVer()
        {
            try
            {
                // The three LabInfo fields are loaded together from the first row and cached. An
                // empty stored version leaves the cache empty, so the query runs again on the next
                // call.
                if (string.IsNullOrEmpty(LabInfo_Dbver))
                {
                    DataTable labInfo = DLSQLC.DLSQLC.sqlselect("select * from LabInfo").Tables[0];
                    LabInfo_Dbver = labInfo.Rows[0]["LabInfo_Dbver"].ToString();
                    LabOtherInfo = labInfo.Rows[0]["LabOtherInfo"].ToString();
                    AutoBackUpDrive = labInfo.Rows[0]["AutoBackUpDrive"].ToString();
                }
                return LabInfo_Dbver;
            }
            catch (Exception)
            {

                // On any error, including an empty LabInfo table, a fixed version string is
                // returned and nothing is cached.
                return "2.0.1.2";
            }
        }









        static String getWhere()
        {
            // Lab 1006 is left out of other labs' lists. No exclusion is added only when the
            // current lab is 1006.
            string labExclusion = "";
            if (GetLabCode() != "1006")
            {
                // The prefix must match the branch below. Rate "1" has no other filter, so the
                // exclusion opens the clause with "where"; the other rates append it with "and".
                if (GetLabRate() == "1")
                {
                    labExclusion = " where Laboratory_Code<>'1006'";
                }
                else
                {
                    labExclusion = " and Laboratory_Code<>'1006'";
                }
            }
            // The rate picks the scope: 2 university, 3 county, 1 everything, any other value the
            // current lab only. Rate "3", county "12" and lab "2001" give " where County_Code =
            // N'12' and Laboratory_Code<>'1006'".
            if (GetLabRate() == "2")
            {
                return " where University_Code = N'" + GetLabUniversityCode() + "'" + labExclusion;
            }
            else if (GetLabRate() == "3")
            {
                return " where County_Code = N'" + GetLabCountyCode() + "'" + labExclusion;
            }
            else if (GetLabRate() == "1")
            {
                // For lab 1006 at rate 1 this is "", meaning no filter at all.
                return labExclusion;
            }
            else
            {
                return " where Laboratory_Code = N'" + GetLabCode() + "'" + labExclusion;
            }
        }

        /// <summary>
        /// Same scoping as getWhere() but with an explicit value and without the 1006 exclusion.
        /// Rate "1" returns "".
        /// </summary>
        public static string getWhere(string rate, string value)
        {
            if (rate == "2")
            {
                return " where University_Code = N'" + SqlQuote(value) + "'";
            }
            else if (rate == "3")
            {
                return " where County_Code = N'" + SqlQuote(value) + "'";
            }
            else if (rate == "1")
            {
                return "";
            }
            else
            {
                return " where Laboratory_Code = N'" + SqlQuote(value) + "'";
            }
        }
        /// <summary>
        /// تنظیم اطلاعات ثبت نام محصول
        /// </summary>
        /// <param name="RegInfo"></param>           
        static void SetRegInfo(string RegInfo)
        {
            if (RegInfo != "")
            {
                Datadl[7] = RegInfo;
                initializeSetData();
            }
        }
        /// <summary>
        /// دریافت وضعیت ثبت نام محصول
        /// </summary>
        /// <returns></returns>
        public static bool GetRegister()
        {
            // Convert.ToBoolean accepts "True" or "False" in any case and throws FormatException
            // on anything else. SetRegister writes Reg.ToString(), which round-trips.
            return Convert.ToBoolean(Datadl[6]);
        }
        /// <summary>
        /// تنظیم وضعیت ثبت نام محصول
        /// </summary>
        /// <param name="Reg"></param>
        public static void SetRegister(bool Reg)
        {
            Datadl[6] = Reg.ToString();
            initializeSetData();
        }
        /// <summary>
        /// تنظیم وضعیت ثبت نام محصول
        /// </summary>
        /// <param name="Reg"></param>
        public static void SetRegister(bool Reg, string Reginfo, String Location)
        {
            // The flag is stored before Location is parsed, so a malformed Location still leaves
            // it changed.
            SetRegister(Reg);
            // Location is "lab|province|university|county", e.g. "2001|10|11|12". With fewer than
            // four parts, Loc[3] throws IndexOutOfRangeException before any location setter runs.
            string[] Loc = Location.Split('|');
            // Each setter persists on its own through initializeSetData, and empty parts are
            // skipped.
            SetLabCountyCode(Loc[3]);
            SetLabCode(Loc[0]);
            SetLabProvinceCode(Loc[1]);
            SetRegInfo(Reginfo);
            SetLabUniversityCode(Loc[2]);

            // A final save after all the setters.
            initializeSetData();
        }

        /// <summary>
        /// بروزرسانی کد بروزرسانی
        /// </summary>
        public static void setUPID()
        {
            // Fetched from the web service through ws. An exception there leaves slot 5 unchanged.
            Datadl[5] = ws.GetUPID();
            initializeSetData();
        }
        /// <summary>
        /// دریافت کد بروزرسانی
        /// </summary>
        /// <returns></returns>
        public static string GetUPID()
        {
            return Datadl[5];
        }

        /// <summary>
        /// رویداد انتخاب تاریخ فرم ، مقدار تاریخ فرم
        /// </summary>
        static string formDoubleClick = "";
        /// <summary>
        /// دست رسی به مقدار تاریخ
        /// </summary>
        public static string FormDoubleClick
        {
            get
            {
                // Reading consumes the value: the first get returns it and resets it to "", so a
                // second read returns "".
                string current = formDoubleClick;
                formDoubleClick = "";
                return current;
            }
            set
            {
                formDoubleClick = value;
            }
        }
        /// <summary>
        /// دریافت تاریخ جاری
        /// </summary>
        /// <returns></returns>
        public static String GetDateTimeNow()
        {
            // A Persian calendar date: four-digit year, then two-digit month and day, separated by
            // '/'. GetYear and CheckCodey rely on the year being the first part.
            System.Globalization.PersianCalendar pc = new System.Globalization.PersianCalendar();
            System.DateTime date = DateTime.Now;
            return String.Format("{0:0000}/{1:00}/{2:00}",
            pc.GetYear(date), pc.GetMonth(date), pc.GetDayOfMonth(date));
        }
        /// <summary>
        /// تبدیل تاریخ میلادی به شمسی
        /// </summary>
        /// <param name="date">تاریخ میلادی</param>
        /// <returns></returns>
        public static String GetDateTimeNowFA(System.DateTime date)
        {
            // Same format as GetDateTimeNow, for any given date.
            System.Globalization.PersianCalendar pc = new System.Globalization.PersianCalendar();

            return String.Format("{0:0000}/{1:00}/{2:00}",
            pc.GetYear(date), pc.GetMonth(date), pc.GetDayOfMonth(date));
        }
        public static DateTime GetDateTimeNowEN(string persianDate)
        {
            // Null or whitespace input throws ArgumentException before any parsing.
            if (string.IsNullOrWhiteSpace(persianDate))
                throw new ArgumentException("تاریخ وارد نشده است.", nameof(persianDate));

            // حذف بخش زمان اگر وجود داشته باشد
            persianDate = persianDate.Split(' ')[0].Trim();

            // تقسیم تاریخ
            var dateParts = persianDate.Split('/');
            // Exactly three parts are required. "1/2" or "1/2/3/4" throws FormatException.
            if (dateParts.Length != 3)
                throw new FormatException("فرمت تاریخ باید به صورت yyyy/MM/dd باشد.");

            if (!int.TryParse(dateParts[0], out int year) ||
                !int.TryParse(dateParts[1], out int month) ||
                !int.TryParse(dateParts[2], out int day))
                throw new FormatException("تاریخ شامل اعداد معتبر نیست.");

            var pc = new System.Globalization.PersianCalendar();
            // A month or day outside the Persian calendar's range throws
            // ArgumentOutOfRangeException. The result is midnight of that day.
            return pc.ToDateTime(year, month, day, 0, 0, 0, 0);
        }


        /// <summary>
        /// دریافت تاریخ جاری
        /// </summary>
        /// <returns></returns>
        public static String GetDateTimeNow(DateTime dt, int day)
        {
            System.Globalization.PersianCalendar pc = new System.Globalization.PersianCalendar();
            // A negative day moves back in time. The format matches GetDateTimeNow.
            System.DateTime date = dt.AddDays(day);
            return String.Format("{0:0000}/{1:00}/{2:00}",
            pc.GetYear(date), pc.GetMonth(date), pc.GetDayOfMonth(date));
        }
        /// <summary>
        /// دریافت سال
        /// </summary>
        /// <param name="Date"></param>
        /// <returns></returns>
        static string GetYear(string Date)
        {
            // Text without '/' comes back unchanged, and CheckCodey then converts it as a year.
            return Date.Split('/')[0];
        }
        /// <summary>
        /// دریافت ماه
        /// </summary>
        /// <param name="Date"></param>
        /// <returns></returns>
        static string GetMonth(string Date)
        {
            // Throws IndexOutOfRangeException when the text holds no '/'.
            return Date.Split('/')[1];
        }
        /// <summary>
        /// یک کد در دیتابیس دیگر استفاده نشده باشد در این تابع ، کد در سطح سیستم محاسبه می شود
        /// </summary>
        /// <param name="Code"></param>
        /// <param name="Type"></param>
        public static bool IsCodeIndb(string Code, string Type)
        {
            try
            {
                // Matches on both table name and value. A query failure returns false, the same as
                // not found.
                if (DLSQLC.DLSQLC.sqlselect("select * from CodeInDb where TbName = N'" + SqlQuote(Type) + "' and TbValue = N'" + SqlQuote(Code) + "'").Tables[0].Rows.Count > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// تابع محاسبه انحراف استاندارد
        /// </summary>
        /// <param name="valueList"></param>
        /// <returns></returns>
        public static double StandardDeviation(List<double> valueList)
        {
            try
            {
                // Fewer than two values returns 0. A null list throws inside the try and also
                // returns 0.
                if (valueList.Count < 2)
                {
                    return 0;
                }
                double standardDeviation = 0;
                double avg = valueList.Average();
                foreach (double value in valueList)
                    standardDeviation += Math.Pow(value - avg, 2);
                // Sample deviation with an n - 1 divisor. For {2, 4} the mean is 3, the squares
                // sum to 2, and the result is sqrt(2 / 1) ≈ 1.414.
                return Math.Sqrt(standardDeviation / (valueList.Count - 1));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// تابع محاسبه میانگین مقادیر
        /// </summary>
        /// <param name="valueList"></param>
        /// <returns></returns>
        public static double Average(List<double> valueList)
        {
            try
            {
                // A single value also returns 0, not the value itself: {5} gives 0 and {2, 4}
                // gives 3.
                if (valueList.Count < 2)
                {
                    return 0;
                }

                return valueList.Average();


            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// تغییر اندازه تصویر
        /// </summary>
        /// <param name="imgToResize"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public static System.Drawing.Image resizeImage(System.Drawing.Image imgToResize, System.Drawing.Size size)
        {
            int sourceWidth = imgToResize.Width;
            int sourceHeight = imgToResize.Height;

            float nPercent = 0;
            float nPercentW = 0;
            float nPercentH = 0;

            nPercentW = ((float)size.Width / (float)sourceWidth);
            nPercentH = ((float)size.Height / (float)sourceHeight);

            // The smaller ratio wins, so the whole image fits inside size with its aspect ratio
            // kept. 800×600 into 400×400 uses 0.5 and gives 400×300.
            if (nPercentH < nPercentW)
            {
                nPercent = nPercentH;
            }
            else
            {
                nPercent = nPercentW;
            }

            // Truncated to int. A small enough ratio gives a 0 dimension, which the Bitmap
            // constructor rejects with ArgumentException.
            int destWidth = (int)(sourceWidth * nPercent);
            int destHeight = (int)(sourceHeight * nPercent);

            System.Drawing.Rectangle destRect = new System.Drawing.Rectangle(0, 0, destWidth, destHeight);
            System.Drawing.Bitmap b = new System.Drawing.Bitmap(destWidth, destHeight);
            // Copies the source DPI so the result keeps the same resolution metadata.
            b.SetResolution(imgToResize.HorizontalResolution, imgToResize.VerticalResolution);
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(b);
            // SourceCopy writes pixels, alpha included, without blending them over the empty
            // bitmap.
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

            using (System.Drawing.Imaging.ImageAttributes attributes = new System.Drawing.Imaging.ImageAttributes())
            {
                // TileFlipXY mirrors the edge pixels for bicubic sampling, avoiding a faint border
                // around the result.
                attributes.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                g.DrawImage(imgToResize, destRect, 0, 0, sourceWidth, sourceHeight, System.Drawing.GraphicsUnit.Pixel, attributes);
            }

            // Only the Graphics is released here. The returned Bitmap belongs to the caller, who
            // must dispose it.
            g.Dispose();
            return b;
        }

        #region User

        static readonly System.Lazy<BLUser.BLUser> _user = new System.Lazy<BLUser.BLUser>(() => new BLUser.BLUser());
        static BLUser.BLUser user => _user.Value;

        /// <summary>
        /// افزودن کاربر جدید
        /// </summary>
        /// <param name="UserId"></param>
        /// <param name="Username"></param>
        /// <param name="LabCode"></param>
        /// <param name="Password"></param>
        /// <param name="WinPermision"></param>
        /// <param name="WebPermision"></param>
        /// <param name="MobPermision"></param>
        /// <param name="role"></param>
        /// <returns></returns>
        public static bool UserInsert(string UserId, string Username, string LabCode, string Password, string WinPermision, string WebPermision, string MobPermision, string[] role)
        {
            // The acting user goes first. LabCode here is the caller's value, not the current lab.
            return user.Insert(UserGetOnlineUser(), UserId, Username, LabCode, Password, WinPermision, WebPermision, MobPermision, role);
        }
        /// <summary>
        /// بروزرسانی کاربر
        /// </summary>
        /// <param name="UserId"></param>
        /// <param name="Username"></param>
        /// <param name="LabCode"></param>
        /// <param name="Password"></param>
        /// <param name="WinPermision"></param>
        /// <param name="WebPermision"></param>
        /// <param name="MobPermision"></param>
        /// <param name="role"></param>
        /// <param name="LabCode2"></param>
        /// <param name="Username2"></param>
        /// <returns></returns>
        public static bool UserUpdate(string UserId, string Username, string LabCode, string Password, string WinPermision, string WebPermision, string MobPermision, string[] role, string LabCode2, string Username2)
        {
            return user.Update(UserGetOnlineUser(), UserId, Username, LabCode, Password, WinPermision, WebPermision, MobPermision, role, LabCode2, Username2);
        }
        /// <summary>
        /// انتخاب کاربر به عنوان پرسنل جاری
        /// </summary>
        /// <param name="Username"></param>
        /// <param name="LabCode"></param>
        /// <returns></returns>
        public static bool UserUpdate(string Username, string LabCode)
        {
            // This overload passes no acting user.
            return user.Update(Username, LabCode);
        }
        /// <summary>
        /// دریافت لیست نام کاربری های موجود
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet UserGetAllList()
        {
            // Limited to the current lab.
            return user.GetAllList(GetLabCode());
        }


        /// <summary>
        /// دریافت لیست نام کاربری های موجود
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet UserGetAllList(string UserList)
        {
            return user.GetAllList(GetLabCode(), UserList);
        }
        /// <summary>
        /// دریافت اطلاعات کاربر
        /// </summary>
        /// <param name="username"></param>
        /// <returns></returns>
        public static System.Data.DataSet UserGetKhasList(string username)
        {
            // Sends the acting user and the current lab along with the requested username.
            return user.GetKhastList(UserGetOnlineUser(), GetLabCode(), username);
        }
        /// <summary>
        /// ورود به سیستم
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static bool UserLogin(string username, string password)
        {
            return user.Login(username, password);
        }
        /// <summary>
        /// دریافت تنظیمات عمومی سیستم
        /// </summary>
        /// <returns></returns>
        public static string[] UserGetSetting()
        {
            return user.GetSetting();
        }
        /// <summary>
        /// دریافت فعال ترین آزمایشگاه و فردی که بیشترین تماس را با سامانه داشته است
        /// </summary>
        /// <param name="RoleId"></param>
        /// <returns></returns>
        public static string[] UserGetSecurityCodeName(string RoleId)
        {
            return user.GetSecurityCodeName(GetLabCode(), RoleId);
        }
        /// <summary>
        /// دریافت نام کاربری مربوط به نشست جاری
        /// </summary>
        /// <returns></returns>
        public static string UserGetOnlineUser()
        {
            // Static read from BLUser. The same value is sent as the acting user in the write
            // calls of this class.
            return BLUser.BLUser.GetOnlineUser();
        }
        /// <summary>
        /// دریافت نام و نام خانوادگی کاربر
        /// </summary>
        /// <returns></returns>
        public static string UserGetOnlineUserFullName()
        {
            return BLUser.BLUser.GetOnlineUserFullName(GetLabCode());
        }
        #endregion

        #region Role

        static readonly System.Lazy<BLRole.BLRole> _role = new System.Lazy<BLRole.BLRole>(() => new BLRole.BLRole());
        static BLRole.BLRole role => _role.Value;

        /// <summary>
        /// افزودن نقش کاربری جدید
        /// </summary>
        /// <param name="RoleCode"></param>
        /// <param name="Rolename"></param>
        /// <param name="RoleSecurity"></param>
        /// <returns></returns>
        public static bool RoleInsert(string RoleCode, string Rolename, string RoleSecurity)
        {
            // The role is stored under the current lab.
            return role.Insert(UserGetOnlineUser(), RoleCode, GetLabCode(), Rolename, RoleSecurity);
        }
        /// <summary>
        /// بروزرسانی نقش کاربری موجود
        /// </summary>
        /// <param name="RoleCode"></param>
        /// <param name="Rolename"></param>
        /// <param name="RoleSecurity"></param>
        /// <returns></returns>
        public static bool RoleUpdate(string RoleCode, string Rolename, string RoleSecurity)
        {
            return role.Update(UserGetOnlineUser(), RoleCode, GetLabCode(), Rolename, RoleSecurity);
        }
        /// <summary>
        /// بروزرسانی پسورد مدیر سیستم بر اساس کدآزمایشگاه
        /// </summary>
        /// <param name="Labcode"></param>
        /// <returns></returns>
        public static bool RoleUpdate(string Labcode)
        {
            return role.Update(UserGetOnlineUser(), Labcode);
        }
        /// <summary>
        /// دریافت اطلاعات نقش کاربری موجود
        /// </summary>
        /// <param name="RoleName"></param>
        /// <returns></returns>
        public static System.Data.DataSet RoleGetKhasListByName(string RoleName)
        {
            return role.GetKhasListByName(RoleName, GetLabCode());
        }
        /// <summary>
        /// دریافت لیست نقش های موجود برای یک کاربر
        /// </summary>
        /// <param name="UserName"></param>
        /// <returns></returns>
        public static System.Data.DataSet RoleGetUserRoleList(string UserName)
        {
            return role.GetUserRoleList(UserName, GetLabCode());
        }
        /// <summary>
        /// دریافت کد قابل استفاده برای نقش بعدی
        /// </summary>
        /// <returns></returns>
        public static string RoleGetNextCode(string Id)
        {
            // The candidate comes from the current lab's numbering. It is then reserved under
            // table "Role" for this form Id.
            string Code = role.GetNextCode(GetLabCode());
            if (RezervCode(Code, "Role", Id))
            {
                // Role codes shorter than 8 characters fail CheckCode and fall back to "10001".
                if (!CheckCode(Code))
                {
                    Code = "10001";
                }
                return Code;
            }
            else
            {
                // Steps up by one until a reservation succeeds. Each failed RezervCode means
                // another user or form already holds that code.
                while (true)
                {

                    try
                    {
                        Code = (Convert.ToInt64(Code) + 1).ToString();
                        // A code that fails CheckCode and is below 10001 jumps to 10001. "9999" +
                        // 1 = "10000" becomes "10001", while "10004" stays because it is not below
                        // 10001.
                        if (!CheckCode(Code) && Convert.ToInt64(Code) < 10001)
                        {
                            Code = "10001";
                        }
                    }
                    catch
                    {

                        // A non-numeric code ends the search here and is returned without another
                        // reservation attempt.
                        if (!CheckCode(Code))
                        {
                            Code = "10001";
                        }
                        return Code;
                    }
                    if (RezervCode(Code, "Role", Id))
                    {
                        break;
                    }
                }
            }
            // The same floor check, applied to the code whose reservation succeeded.
            if (!CheckCode(Code) && Convert.ToInt64(Code) < 10001)
            {
                Code = "10001";
            }
            return Code;
        }
        /// <summary>
        /// بررسی وجود یک نقش کاربری
        /// </summary>
        /// <param name="Role"></param>
        /// <returns></returns>
        public static bool IsRole(string Role)
        {
            // Checked within the current lab only.
            return role.IsRole(Role, GetLabCode());
        }
        #endregion

        #region Personel

        static readonly System.Lazy<BLPersonel.BLPersonel> _per = new System.Lazy<BLPersonel.BLPersonel>(() => new BLPersonel.BLPersonel());
        static BLPersonel.BLPersonel per => _per.Value;

        /// <summary>
        /// افزودن پرسنل جدید
        /// </summary>
        /// <param name="FName"></param>
        /// <param name="LName"></param>
        /// <param name="NameL"></param>
        /// <param name="LNameL"></param>
        /// <param name="RecognitionCode"></param>
        /// <param name="MeliCode"></param>
        /// <param name="FatherName"></param>
        /// <param name="Birthday"></param>
        /// <param name="BirthLocation"></param>
        /// <param name="sex"></param>
        /// <param name="IssuanceLocation"></param>
        /// <param name="Nation"></param>
        /// <param name="Ismarried"></param>
        /// <param name="ostan"></param>
        /// <param name="shahrestan"></param>
        /// <param name="Mantaghe"></param>
        /// <param name="Address"></param>
        /// <param name="Tel"></param>
        /// <param name="Mobail"></param>
        /// <param name="Mobailtype"></param>
        /// <param name="Madrak"></param>
        /// <param name="MadrakYear"></param>
        /// <param name="Reshte"></param>
        /// <param name="University"></param>
        /// <param name="Sarbazi"></param>
        /// <param name="Wage"></param>
        /// <param name="BloodGroup"></param>
        /// <param name="DrugSensitivity"></param>
        /// <param name="FamilyCount"></param>
        /// <param name="Nesbat"></param>
        /// <param name="job"></param>
        /// <param name="jobAdress"></param>
        /// <param name="EmployType"></param>
        /// <param name="EmployCode"></param>
        /// <param name="EmploySDate"></param>
        /// <param name="EmployEDate"></param>
        /// <param name="PosteSazemani"></param>
        /// <param name="PoolDate"></param>
        /// <param name="PoolResult"></param>
        /// <param name="AndroidPass"></param>
        /// <param name="Image"></param>
        /// <param name="Win"></param>
        /// <param name="Mob"></param>
        /// <param name="web"></param>
        /// <param name="Role"></param>
        /// <param name="UpdateDescribtion"></param>
        /// <param name="DeleteDescribtion"></param>
        /// <returns></returns>
        public static bool personelInsert(string FName, string LName, string NameL, string LNameL, string RecognitionCode, string MeliCode, string FatherName, string Birthday, string BirthLocation, string sex, string IssuanceLocation, string Nation, string Ismarried, string ostan, string shahrestan, string Mantaghe, string Address, string Tel, string Mobail, string Mobailtype, string Madrak, string MadrakYear, string Reshte, string University, string Sarbazi, string Wage, string BloodGroup, string DrugSensitivity, string FamilyCount, string Nesbat, string job, string jobAdress, string EmployType, string EmployCode, string EmploySDate, string EmployEDate, string PosteSazemani, string PoolDate, string PoolResult, string AndroidPass, Byte[] Image, bool Win, bool Mob, bool web, string[] Role, string UpdateDescribtion, string DeleteDescribtion)
        {
            return per.Insert(UserGetOnlineUser(), GetLabCode(), FName, LName, NameL, LNameL, RecognitionCode, MeliCode, FatherName, Birthday, BirthLocation, sex, IssuanceLocation, Nation, Ismarried, ostan, shahrestan, Mantaghe, Address, Tel, Mobail, Mobailtype, Madrak, MadrakYear, Reshte, University, Sarbazi, Wage, BloodGroup, DrugSensitivity, FamilyCount, Nesbat, job, jobAdress, EmployType, EmployCode, EmploySDate, EmployEDate, PosteSazemani, PoolDate, PoolResult, AndroidPass, Image, Win, Mob, web, Role, UpdateDescribtion, DeleteDescribtion);
        }

        public static void ResetTransaction()
        {
            DLSQLC.DLSQLC.EndTransactionAll();
        }

        public static void SetSyncWriteMode(bool enabled)
        {
            DLSQLC.DLSQLC.SetSuppressEventLog(enabled);
        }
        
        /// <summary>
        /// افزودن پرسنل جدید
        /// </summary>
        /// <param name="FName"></param>
        /// <param name="LName"></param>
        /// <param name="MeliCode"></param>
        /// <param name="Mobile"></param>
        /// <returns></returns>
        public static bool personelInsert(string FName, string LName, string MeliCode, string Mobile, string pass)
        {
            return per.Insert(UserGetOnlineUser(), GetLabCode(), FName, LName, MeliCode, Mobile, pass);
        }

        /// <summary>
        /// افزودن پرسنل جدید با امکان ذخیره کردن در لابراتوار دیگر
        /// </summary>
        /// <param name="FName"></param>
        /// <param name="LName"></param>
        /// <param name="MeliCode"></param>
        /// <param name="LabCode"></param>
        /// <param name="Mobile"></param>
        /// <param name="pass"></param>
        /// <returns></returns>
        public static bool personelInsert(string FName, string LName, string MeliCode, string LabCode, string Mobile, string pass)
        {
            return per.Insert(UserGetOnlineUser(), LabCode, FName, LName, MeliCode, Mobile, pass);
        }
        /// <summary>
        /// دریافت لیست پرسنل آزمایشگاه
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet PersonelGetAllList(bool active)
        {
            // Limited by the rate-based getWhere() scope.
            return per.GetAllList(UserGetOnlineUser(), getWhere(), active);
        }
        public static System.Data.DataSet PersonelGetShortAllList(bool active)
        {
            return per.GetShortAllList(UserGetOnlineUser(), getWhere(), active);
        }
        /// <summary>
        /// دریافت لیست پرسنل آزمایشگاه
        /// </summary>
        /// <param name="LabCode"></param>
        /// <returns></returns>
        public static System.Data.DataSet PersonelGetShortAllList(string LabCode, bool active)
        {
            // Filters on the given lab only, whatever the current rate scope is.
            return per.GetShortAllList(UserGetOnlineUser(), " where Laboratory_Code = N'" + SqlQuote(LabCode) + "'", active);
        }
        /// <summary>
        /// دریافت لیست پرسنل آزمایشگاه
        /// </summary>
        /// <param name="LabCode"></param>
        /// <returns></returns>
        public static System.Data.DataSet PersonelGetAllList(string LabCode)
        {
            return per.GetAllList(UserGetOnlineUser(), " where Laboratory_Code = N'" + SqlQuote(LabCode) + "'");
        }
        /// <summary>
        /// دریافت اطلاعات یک پرسنل
        /// </summary>
        /// <param name="PCode"></param>
        /// <param name="LabCode"></param>
        /// <returns></returns>
        public static System.Data.DataSet PersonelGetKhastList(string PCode, string LabCode)
        {
            string labcode = LabCode;

            // A rate "4" user, or an empty LabCode, always reads the current lab, whatever LabCode
            // was passed.
            if (GetLabRate() == "4" || LabCode == "")
            {
                labcode = GetLabCode();
            }

            return per.GetKhastList(UserGetOnlineUser(), PCode, labcode);
        }
        /// <summary>
        /// دریافت نام و نام خانوادگی پرسنل
        /// </summary>
        /// <param name="Pcode"></param>
        /// <param name="labcode"></param>
        /// <returns></returns>
        public static String PersonelGetFullName(string Pcode, string labcode)
        {
            return per.GetFullName(Pcode, labcode);
        }
        #endregion

        #region Test

        static readonly System.Lazy<BLTest.BLTest> _test = new System.Lazy<BLTest.BLTest>(() => new BLTest.BLTest());
        static BLTest.BLTest test => _test.Value;

        static readonly System.Lazy<BLTest.TestSend> _tsend = new System.Lazy<BLTest.TestSend>(() => new BLTest.TestSend());
        static BLTest.TestSend tsend => _tsend.Value;

        /// <summary>
        /// دریافت لیست آزمون ها
        /// </summary>
        /// <param name="group"></param>
        /// <returns></returns>
        public static System.Data.DataSet TestGetAllList(string group)
        {
            // "All" is passed on as an empty group.
            if (group == "All")
            {
                group = "";
            }
            return test.GetAllList(UserGetOnlineUser(), group);
        }

        /// <summary>
        /// دریافت نام خلاصه آزمون
        /// </summary>
        /// <param name="Code"></param>
        /// <returns></returns>
        public static string TestGetShortTestNameByCode(string Code)
        {
            return test.GetShortTestNameByCode(Code);
        }
        /// <summary>
        /// دریافت لیست آزمون
        /// </summary>
        /// <param name="Value"></param>
        /// <param name="option"></param>
        /// <returns></returns>
        public static System.Data.DataSet GetKhastListByCode(string Value, int option)
        {
            return test.GetKhastListByCode(Value, option);
        }
        /// <summary>
        /// دریافت لیست آزمون 
        /// </summary>
        /// <param name="Code"></param>
        /// <param name="Group"></param>
        /// <param name="ShortName"></param>
        /// <param name="FullName"></param>
        /// <param name="LocalCode"></param>
        /// <param name="LabCode"></param>
        /// <returns></returns>
        public static System.Data.DataSet TActiveGetTestActiveLiketList(String Code, string Group, string ShortName, string FullName, string LocalCode, string LabCode)
        {
            return test.GetTestActiveLiketList(Code, Group, ShortName, FullName, LocalCode, LabCode);
        }
        /// <summary>
        /// دریافت لیست آزمون فعال
        /// </summary>
        /// <param name="Active"></param>
        /// <param name="Group"></param>
        /// <returns></returns>
        public static System.Data.DataSet TestGetActiveTest(bool Active, string Group)
        {
            if (Group == "All")
            {
                Group = "";
            }

            // Limited by the rate-based getWhere() scope.
            return test.GetActiveTestAllList(Active, Group, getWhere());
        }
        /// <summary>
        /// دریافت لیست آزمون فعال
        /// </summary>
        /// <param name="Group"></param>
        /// <param name="active"></param>
        /// <returns></returns>
        public static System.Data.DataSet TestGetActiveTest(string Group, bool active)
        {
            if (Group == "All")
            {
                Group = "";
            }
            string LabCode = "";

            // Always the current lab, not the getWhere() scope the other overload uses.
            LabCode = GetLabCode();

            return test.GetActiveTest(Group, LabCode, active);

        }
        /// <summary>
        /// دریافت واحد های موجود در سیستم
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet GetTestUnit()
        {
            return DLSQLC.DLSQLC.sqlselect("select * from TestUnit");
        }

        /// <summary>
        /// دریافت انواع متد های آزمایش موجود در سیستم
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet GetTestMetudeName()
        {
            return DLSQLC.DLSQLC.sqlselect("select * from TestMetudeName");
        }
        /// <summary>
        /// دریافت لیست سند های ارسالی برای آزمایشگاه
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet TSendGetAllList()
        {
            return tsend.GetAllList(UserGetOnlineUser());
        }

        #endregion

        #region Instrument

        static readonly System.Lazy<BLInstrument.BLInstrument> _ins = new System.Lazy<BLInstrument.BLInstrument>(() => new BLInstrument.BLInstrument());
        static BLInstrument.BLInstrument ins => _ins.Value;

        static readonly System.Lazy<BLInstrument.IRepair> _ir = new System.Lazy<BLInstrument.IRepair>(() => new BLInstrument.IRepair());
        static BLInstrument.IRepair ir => _ir.Value;

        /// <summary>
        /// افزودن تجهیز جدید
        /// </summary>
        /// <param name="Code"></param>
        /// <param name="SerialNo"></param>
        /// <param name="Type"></param>
        /// <param name="Name"></param>
        /// <param name="AliasName"></param>
        /// <param name="Model"></param>
        /// <param name="Recognition"></param>
        /// <param name="Company"></param>
        /// <param name="Country"></param>
        /// <param name="Price"></param>
        /// <param name="TreatyCompany"></param>
        /// <param name="TC_Tel"></param>
        /// <param name="SuportCompany"></param>
        /// <param name="SC_Tel"></param>
        /// <param name="Warranty"></param>
        /// <param name="WPeriod"></param>
        /// <param name="Support"></param>
        /// <param name="SPeriod"></param>
        /// <param name="Calibration"></param>
        /// <param name="Voltage"></param>
        /// <param name="Ampere"></param>
        /// <param name="Volume"></param>
        /// <param name="Scale"></param>
        /// <param name="BranchCount"></param>
        /// <param name="BranchRadius"></param>
        /// <param name="InstrumentCorrelate"></param>
        /// <param name="Station"></param>
        /// <param name="DocumentID"></param>
        /// <param name="BuyDate"></param>
        /// <param name="EnterDate"></param>
        /// <param name="Condition"></param>
        /// <param name="Installer"></param>
        /// <param name="InstallerTel"></param>
        /// <param name="InstallDate"></param>
        /// <param name="WorkedDate"></param>
        /// <param name="Special"></param>
        /// <param name="Describtion"></param>
        /// <returns></returns>
        public static bool Instrumentinsert(string Code, string SerialNo, string Type, string Name, string AliasName, string Model, string Recognition, string Company, string Country, string Price, string TreatyCompany, string TC_Tel, string SuportCompany, string SC_Tel, string Warranty, string WPeriod, string Support, string SPeriod, string Calibration, string Voltage, string Ampere, string Volume, string Scale, string BranchCount, string BranchRadius, String InstrumentCorrelate, String Station, String DocumentID, string BuyDate, string EnterDate, string Condition, string Installer, string InstallerTel, string InstallDate, string WorkedDate, string Special, string Describtion)
        {
            // GetLabCode is passed twice: once as the record's lab and once as the last argument.
            return ins.insert(UserGetOnlineUser(), Code, GetLabCode(), SerialNo, Type, Name, AliasName, Model, Recognition, Company, Country, Price, TreatyCompany, TC_Tel, SuportCompany, SC_Tel, Warranty, WPeriod, Support, SPeriod, Calibration, Voltage, Ampere, Volume, Scale, BranchCount, BranchRadius, InstrumentCorrelate, Station, DocumentID, BuyDate, EnterDate, Condition, Installer, InstallerTel, InstallDate, WorkedDate, Special, Describtion, GetLabCode());
        }
        /// <summary>
        /// بروزرسانی تجهیز
        /// </summary>
        /// <param name="Code"></param>
        /// <param name="SerialNo"></param>
        /// <param name="Type"></param>
        /// <param name="Name"></param>
        /// <param name="AliasName"></param>
        /// <param name="Model"></param>
        /// <param name="Recognition"></param>
        /// <param name="Company"></param>
        /// <param name="Country"></param>
        /// <param name="Price"></param>
        /// <param name="TreatyCompany"></param>
        /// <param name="TC_Tel"></param>
        /// <param name="SuportCompany"></param>
        /// <param name="SC_Tel"></param>
        /// <param name="Warranty"></param>
        /// <param name="WPeriod"></param>
        /// <param name="Support"></param>
        /// <param name="SPeriod"></param>
        /// <param name="Calibration"></param>
        /// <param name="Voltage"></param>
        /// <param name="Ampere"></param>
        /// <param name="Volume"></param>
        /// <param name="Scale"></param>
        /// <param name="BranchCount"></param>
        /// <param name="BranchRadius"></param>
        /// <param name="InstrumentCorrelate"></param>
        /// <param name="Station"></param>
        /// <param name="DocumentID"></param>
        /// <param name="BuyDate"></param>
        /// <param name="EnterDate"></param>
        /// <param name="Condition"></param>
        /// <param name="Installer"></param>
        /// <param name="InstallerTel"></param>
        /// <param name="InstallDate"></param>
        /// <param name="WorkedDate"></param>
        /// <param name="Special"></param>
        /// <param name="Describtion"></param>
        /// <param name="MasterCode"></param>
        /// <returns></returns>
        public static bool InstrumentUpdate(string Code, string SerialNo, string Type, string Name, string AliasName, string Model, string Recognition, string Company, string Country, string Price, string TreatyCompany, string TC_Tel, string SuportCompany, string SC_Tel, string Warranty, string WPeriod, string Support, string SPeriod, string Calibration, string Voltage, string Ampere, string Volume, string Scale, string BranchCount, string BranchRadius, String InstrumentCorrelate, String Station, String DocumentID, string BuyDate, string EnterDate, string Condition, string Installer, string InstallerTel, string InstallDate, string WorkedDate, string Special, string Describtion, string MasterCode)
        {
            // The current lab goes last, after MasterCode.
            return ins.Update(UserGetOnlineUser(), Code, SerialNo, Type, Name, AliasName, Model, Recognition, Company, Country, Price, TreatyCompany, TC_Tel, SuportCompany, SC_Tel, Warranty, WPeriod, Support, SPeriod, Calibration, Voltage, Ampere, Volume, Scale, BranchCount, BranchRadius, InstrumentCorrelate, Station, DocumentID, BuyDate, EnterDate, Condition, Installer, InstallerTel, InstallDate, WorkedDate, Special, Describtion, MasterCode, GetLabCode());
        }
        /// <summary>
        /// بروزرسانی تجهیز
        /// </summary>
        /// <param name="Station"></param>
        /// <param name="wgcode"></param>
        /// <param name="LabCode"></param>
        /// <returns></returns>
        public static bool InstrumentUpdate(string Station, string wgcode, string LabCode)
        {
            return ins.Update(Station, wgcode, LabCode);
        }
        /// <summary>
        /// بروزرسانی تجهیز
        /// </summary>
        /// <param name="Type"></param>
        /// <param name="formcode"></param>
        /// <returns></returns>
        public static bool InstrumentUpdate(string Type, string formcode)
        {
            return ins.Update(Type, formcode);
        }
        /// <summary>
        /// حذف تجهیز
        /// </summary>
        /// <param name="Code"></param>
        /// <returns></returns>
        public static bool InstrumentDelete(string Code)
        {
            return ins.Delete(UserGetOnlineUser(), Code, GetLabCode());
        }
        /// <summary>
        /// حذف منطقی(علامت گذاری) تجهیز
        /// </summary>
        /// <param name="Code"></param>
        /// <returns></returns>
        public static bool InstrumentDeleteLogical(string Code)
        {
            return ins.DeleteLogical(UserGetOnlineUser(), Code, GetLabCode());
        }
        /// <summary>
        /// بازگردانی تجهیز
        /// </summary>
        /// <param name="Code"></param>
        /// <returns></returns>
        public static bool InstrumentRestore(string Code)
        {
            return ins.Restore(UserGetOnlineUser(), Code, GetLabCode());
        }
        /// <summary>
        /// دریافت وضعیت همگام‌سازی تجهیز
        /// </summary>
        /// <returns></returns>
        public static DataSet InstrumentGetSyncState()
        {
            // Sync state for the current lab only.
            return ins.GetSyncStateByLab(GetLabCode());
        }
        /// <summary>
        /// دریافت نام تجهیز
        /// </summary>
        /// <param name="insCode"></param>
        /// <param name="labcode"></param>
        /// <returns></returns>
        public static String InstrumentGetFullName(string insCode, string labcode)
        {
            return ins.GetFullName(insCode, labcode);
        }
        /// <summary>
        /// دریافت لیست تجهیزات
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet InstrumentGetAllList()
        {
            // Limited by the rate-based getWhere() scope, as are the other two overloads.
            return ins.GetAllList(UserGetOnlineUser(), getWhere());
        }
        /// <summary>
        /// دریافت لیست تجهیزات
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet InstrumentGetAllList(string Qcform)
        {
            return ins.GetAllList(UserGetOnlineUser(), Qcform, getWhere());
        }
        /// <summary>
        /// دریافت لیست تجهیزات
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet InstrumentGetAllList(string Qcform, string InsType)
        {
            return ins.GetAllList(UserGetOnlineUser(),Qcform, getWhere(),InsType);
        }
        /// <summary>
        /// دریافت اطلاعات یک تجهیز خاص
        /// </summary>
        /// <param name="Code"></param>
        /// <param name="LabCode"></param>
        /// <returns></returns>
        public static System.Data.DataSet InstrumentGetKhastListByCode(string Code, string LabCode)
        {
            string labcode = LabCode;

            // A rate "4" user, or an empty LabCode, reads the current lab only.
            if (GetLabRate() == "4" || LabCode == "")
            {
                labcode = GetLabCode();
            }

            return ins.GetKhastListByCode(Code, labcode, UserGetOnlineUser());
        }
        /// <summary>
        /// دریافت کد بعدی تجهیز
        /// </summary>
        /// <returns></returns>
        public static string InstrumentGetNextCode(string Id)
        {
            // The candidate comes from the current lab's numbering. It is reserved under table
            // "Instrument" for this form Id.
            string Code = ins.GetNextCode(GetLabCode());

            if (RezervCode(Code, "Instrument", Id))
            {
                // Codes from an earlier year fail CheckCodey, so numbering restarts at the current
                // year's base.
                if (CheckCodey(Code))
                {
                    return Code;
                }
                else
                {
                    // Base code: four-digit Persian year, then "18", then the lab code, then
                    // "00001". With lab "2001" and year Y it is Y + "182001" + "00001", 15 digits,
                    // well within Int64.
                    Code = GetYear(GetDateTimeNow()) + "18" + GetLabCode() + "00001";
                    return Code;
                }
            }
            else
            {
                // Increments until RezervCode succeeds. A base code that is already held is
                // incremented on the next pass.
                while (true)
                {

                    try
                    {
                        // Convert.ToInt64 throws on non-numeric text or on more digits than Int64
                        // holds, which ends the search in the catch.
                        Code = (System.Convert.ToInt64(Code) + 1).ToString();
                        if (!CheckCodey(Code))
                        {
                            Code = GetYear(GetDateTimeNow()) + "18" + GetLabCode() + "00001"; ;
                        }
                    }
                    catch
                    {
                        // The code is returned from here without another reservation attempt.
                        if (!CheckCodey(Code))
                        {
                            Code = GetYear(GetDateTimeNow()) + "18" + GetLabCode() + "00001"; ;
                        }
                        return Code;
                    }
                    if (RezervCode(Code, "Instrument", Id))
                    {
                        break;
                    }
                }
            }
            // Repeats the year rule on the code whose reservation succeeded.
            if (!CheckCodey(Code))
            {
                Code = GetYear(GetDateTimeNow()) + "18" + GetLabCode() + "00001";
            }
            return Code;
        }
        /// <summary>
        /// آیا تجهیز موجود است؟
        /// </summary>
        /// <param name="Code"></param>
        /// <param name="LabCode"></param>
        /// <param name="WG">شماره کارگروه</param>
        /// <returns></returns>
        public static bool IsInstrument(string Code, string LabCode, string WG)
        {
            string labcode = LabCode;

            // A rate "4" user, or an empty LabCode, reads the current lab only.
            if (GetLabRate() == "4" || LabCode == "")
            {
                labcode = GetLabCode();
            }

            return ins.IsInstrument(Code, labcode, WG);
        }
        /// <summary>
        /// آیا تجهیز موجود است
        /// </summary>
        /// <param name="Code"></param>
        /// <param name="LabCode"></param>
        /// <returns></returns>
        public static bool IsInstrument(string Code, string LabCode)
        {
            string labcode = LabCode;

            // Same lab rule as the overload with a work group.
            if (GetLabRate() == "4" || LabCode == "")
            {
                labcode = GetLabCode();
            }

            return ins.IsInstrument(Code, labcode);
        }
        /// <summary>
        /// افزودن نیرو تجهیز جدید
        /// </summary>
        /// <param name="Code"></param>
        /// <param name="ICode"></param>
        /// <param name="PersonelCode"></param>
        /// <param name="ISMaster"></param>
        /// <param name="StartDate"></param>
        /// <param name="EndDate"></param>
        /// <returns></returns>
        public static bool IWorkerinsert(string Code, string ICode, string PersonelCode, string ISMaster, string StartDate, string EndDate)
        {
            // Stored under the current lab with the acting user.
            return iw.insert(UserGetOnlineUser(), Code, GetLabCode(), ICode, PersonelCode, ISMaster, StartDate, EndDate);
        }
        /// <summary>
        /// بروزرسانی نیرو تجهیز
        /// </summary>
        /// <param name="Code"></param>
        /// <param name="ICode"></param>
        /// <param name="PersonelCode"></param>
        /// <param name="ISMaster"></param>
        /// <param name="StartDate"></param>
        /// <param name="EndDate"></param>
        /// <param name="MasterCode"></param>
        /// <returns></returns>
        public static bool IWorkerUpdate(string Code, string ICode, string PersonelCode, string ISMaster, string StartDate, string EndDate, string MasterCode)
        {
            return iw.Update(UserGetOnlineUser(), Code, ICode, PersonelCode, ISMaster, StartDate, EndDate, MasterCode, GetLabCode());
        }
        /// <summary>
        /// حذف نیرو تجهیز
        /// </summary>
        /// <param name="Code"></param>
        /// <returns></returns>
        public static bool IWorkerDelete(string Code)
        {
            return iw.Delete(UserGetOnlineUser(), Code, GetLabCode());
        }
        /// <summary>
        /// حذف فقط فلگ حذف محلی (DeleteDescribtion) برای یک رکورد خاص
        /// </summary>
        public static bool IWorkerClearDeletedFlag(string Code)
        {
            try
            {
                // A null lab code becomes "", so Replace cannot throw.
                string Labcode = GetLabCode() ?? "";
                // Only records of the current lab whose DeleteDescribtion is non-blank change.
                // Other records are left alone.
                return DLSQLC.DLSQLC.ExecuteSql(
                    "UPDATE IWorker SET DeleteDescribtion = NULL WHERE " +
                    "IWorker_Code = N'" + (Code ?? "").Replace("'", "''") + "' AND " +
                    "IWorker_LabCode = N'" + Labcode.Replace("'", "''") + "' AND LTRIM(RTRIM(ISNULL(DeleteDescribtion, N''))) <> N''");
            }
            catch
            {
                // Any failure returns false.
                return false;
            }
        }
        /// <summary>
        /// دریافت لیست نیرو های تجهیز
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet IWorkerGetAllList()
        {
            // Limited by the rate-based getWhere() scope.
            return iw.GetAllList(UserGetOnlineUser(), getWhere());
        }
        /// <summary>
        /// دریافت اطلاعات یک نیرو تجهیز خاص
        /// </summary>
        /// <param name="Code"></param>
        /// <param name="LabCode"></param>
        /// <returns></returns>
        public static System.Data.DataSet IWorkerGetKhastList(string Code, string LabCode)
        {
            string labcode = LabCode;

            // A rate "4" user, or an empty LabCode, reads the current lab only.
            if (GetLabRate() == "4" || LabCode == "")
            {
                labcode = GetLabCode();
            }

            return iw.GetKhastList(Code, labcode);
        }
        /// <summary>
        /// دریافت مشخصات نیرو تجهیز های ثبت شده در یک دستگاه مشخص
        /// </summary>
        /// <param name="ICode"></param>
        /// <returns></returns>
        public static System.Data.DataSet IWorkerGetInsWorkerList(string ICode)
        {
            return iw.GetInsWorkerList(ICode, GetLabCode());
        }
        public static System.Data.DataSet IWorkerGetInsWorkerList(string ICode,string UserType)
        {
            // Device workers of the current lab, narrowed by UserType.
            return iw.GetInsWorkerList(ICode, GetLabCode(),UserType);
        }
        public static System.Data.DataSet IWorkerGetInsWorkerShortList(string ICode, string UserType)
        {
            return iw.GetInsWorkerShortList(ICode, GetLabCode(), UserType);
        }
        /// <summary>
        /// دریافت کد بعدی نیرو تجهیز
        /// </summary>
        /// <returns></returns>
        public static string IWorkerGetNextCode(string Id)
        {
            // Same scheme as InstrumentGetNextCode, with segment "19" and a four-digit suffix,
            // reserved under "IWorker".
            string Code = iw.GetNextCode(GetLabCode());
            if (RezervCode(Code, "IWorker", Id))
            {
                if (CheckCodey(Code))
                {
                    return Code;
                }
                else
                {
                    // Lab "2001" and year Y give Y + "192001" + "0001".
                    Code = GetYear(GetDateTimeNow()) + "19" + GetLabCode() + "0001";
                    return Code;
                }
            }
            else
            {
                while (true)
                {

                    try
                    {
                        // Non-numeric or oversized codes fall to the catch, which returns without
                        // further reservation.
                        Code = (System.Convert.ToInt64(Code) + 1).ToString();
                        if (!CheckCodey(Code))
                        {
                            Code = GetYear(GetDateTimeNow()) + "19" + GetLabCode() + "0001"; ;
                        }
                    }
                    catch
                    {
                        if (!CheckCodey(Code))
                        {
                            Code = GetYear(GetDateTimeNow()) + "19" + GetLabCode() + "0001"; ;
                        }
                        return Code;
                    }
                    if (RezervCode(Code, "IWorker", Id))
                    {
                        break;
                    }
                }
            }
            if (!CheckCodey(Code))
            {
                Code = GetYear(GetDateTimeNow()) + "19" + GetLabCode() + "0001";
            }
            return Code;
        }
        /// <summary>
        /// آیا نیرو تجهیز موجود است؟
        /// </summary>
        /// <param name="Code"></param>
        /// <param name="LabCode"></param>
        /// <returns></returns>
        public static bool IsIWorker(string Code, string LabCode)
        {
            string labcode = LabCode;

            // A rate "4" user, or an empty LabCode, reads the current lab only.
            if (GetLabRate() == "4" || LabCode == "")
            {
                labcode = GetLabCode();
            }

            return iw.IsIWorker(Code, labcode);
        }
        /// <summary>
        /// کدهای تجهیز نیرو مشخص 
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet IWorkerGetCodesByLab()
        {
            return iw.GetCodesByLab(GetLabCode());
        }
        /// <summary>
        /// افزودن کنترل تجهیز جدید
        /// </summary>
        /// <param name="Code"></param>
        /// <param name="ICode"></param>
        /// <param name="ControlKind"></param>
        /// <param name="Level"></param>
        /// <param name="Interval"></param>
        /// <param name="Executor"></param>
        /// <param name="Active"></param>
        /// <param name="Note"></param>
        /// <param name="Order"></param>
        /// <returns></returns>
        public static bool IControlinsert(string Code, string ICode, string ControlKind, string Level, string Interval, string Executor, string Active, string Note, string Order)
        {
            // Stored under the current lab with the acting user.
            return icontrol.insert(UserGetOnlineUser(), Code, GetLabCode(), ICode, ControlKind, Level, Interval, Executor, Active, Note, Order);
        }
        /// <summary>
        /// بروزرسانی کنترل تجهیز
        /// </summary>
        /// <param name="Code"></param>
        /// <param name="ICode"></param>
        /// <param name="ControlKind"></param>
        /// <param name="Level"></param>
        /// <param name="Interval"></param>
        /// <param name="Executor"></param>
        /// <param name="Active"></param>
        /// <param name="Note"></param>
        /// <param name="Order"></param>
        /// <param name="MasterCode"></param>
        /// <returns></returns>
        public static bool IControlUpdate(string Code, string ICode, string ControlKind, string Level, string Interval, string Executor, string Active, string Note, string Order, string MasterCode)
        {
            return icontrol.Update(UserGetOnlineUser(), Code, GetLabCode(), ICode, ControlKind, Level, Interval, Executor, Active, Note, Order, MasterCode);
        }
        /// <summary>
        /// حذف کنترل تجهیز
        /// </summary>
        /// <param name="Code"></param>
        /// <returns></returns>
        public static bool IControlDelete(string Code)
        {
            return icontrol.Delete(UserGetOnlineUser(), Code, GetLabCode());
        }
        /// <summary>
        /// دریافت مشخصات کنترل تجهیز های ثبت شده در یک دستگاه مشخص
        /// </summary>
        /// <param name="ICode"></param>
        /// <returns></returns>
        public static System.Data.DataSet IControlGetInsList(string ICode)
        {
            return icontrol.GetInsList(ICode, GetLabCode());
        }
        /// <summary>
        /// آیا کنترل تجهیز موجود است؟
        /// </summary>
        /// <param name="Code"></param>
        /// <returns></returns>
        public static bool IsIControl(string Code)
        {
            return icontrol.IsIControl(Code, GetLabCode());
        }
        public static bool IsIControlProgram(string Code)
        {
            return icontrolProgram.IsIControlProgram(Code, GetLabCode());
        }
        /// <summary>
        /// دریافت کد بعدی کنترل تجهیز
        /// </summary>
        /// <returns></returns>
        public static string IControlGetNextCode(string Id)
        {
            // Same scheme with segment "21" and a four-digit suffix, reserved under "IControl".
            string Code = icontrol.GetNextCode(GetLabCode());
            if (RezervCode(Code, "IControl", Id))
            {
                if (CheckCodey(Code))
                {
                    return Code;
                }
                else
                {
                    // Lab "2001" and year Y give Y + "212001" + "0001".
                    Code = GetYear(GetDateTimeNow()) + "21" + GetLabCode() + "0001";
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
                        if (!CheckCodey(Code))
                        {
                            Code = GetYear(GetDateTimeNow()) + "21" + GetLabCode() + "0001"; ;
                        }
                    }
                    catch
                    {
                        if (!CheckCodey(Code))
                        {
                            Code = GetYear(GetDateTimeNow()) + "21" + GetLabCode() + "0001"; ;
                        }
                        return Code;
                    }
                    if (RezervCode(Code, "IControl", Id))
                    {
                        break;
                    }
                }
            }
            if (!CheckCodey(Code))
            {
                Code = GetYear(GetDateTimeNow()) + "21" + GetLabCode() + "0001";
            }
            return Code;
        }
        public static bool IControlProgramInsert(string Code, string ICode, string Name, string ControlKind, string Interval, string Executor, string Active, string Note, string Order)
        {
            return icontrolProgram.Insert(UserGetOnlineUser(), Code, GetLabCode(), ICode, Name, ControlKind, Interval, Executor, Active, Note, Order);
        }
        public static bool IControlProgramUpdate(string Code, string ICode, string Name, string ControlKind, string Interval, string Executor, string Active, string Note, string Order, string MasterCode)
        {
            return icontrolProgram.Update(UserGetOnlineUser(), Code, GetLabCode(), ICode, Name, ControlKind, Interval, Executor, Active, Note, Order, MasterCode);
        }
        public static bool IControlProgramDelete(string Code)
        {
            return icontrolProgram.Delete(UserGetOnlineUser(), Code, GetLabCode());
        }
        public static System.Data.DataSet IControlProgramGetInsList(string ICode)
        {
            return icontrolProgram.GetInsList(ICode, GetLabCode());
        }
        public static System.Data.DataSet IControlProgramGetLevels(string Code)
        {
            return icontrolProgram.GetLevels(Code, GetLabCode());
        }
        public static bool IControlProgramReplaceLevels(string Code, IList<string> Levels, string Active)
        {
            return icontrolProgram.ReplaceLevels(UserGetOnlineUser(), Code, GetLabCode(), Levels, Active);
        }
        public static string IControlProgramGetNextCode(string Id)
        {
            // Uses the same "21" base as IControl but reserves under "IControlProgram".
            // Reservations are per table, so both tables can hand out equal codes.
            string Code = icontrolProgram.GetNextCode(GetLabCode());
            if (RezervCode(Code, "IControlProgram", Id))
            {
                if (CheckCodey(Code))
                {
                    return Code;
                }
                else
                {
                    Code = GetYear(GetDateTimeNow()) + "21" + GetLabCode() + "0001";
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
                        if (!CheckCodey(Code))
                        {
                            Code = GetYear(GetDateTimeNow()) + "21" + GetLabCode() + "0001"; ;
                        }
                    }
                    catch
                    {
                        if (!CheckCodey(Code))
                        {
                            Code = GetYear(GetDateTimeNow()) + "21" + GetLabCode() + "0001"; ;
                        }
                        return Code;
                    }
                    if (RezervCode(Code, "IControlProgram", Id))
                    {
                        break;
                    }
                }
            }
            if (!CheckCodey(Code))
            {
                Code = GetYear(GetDateTimeNow()) + "21" + GetLabCode() + "0001";
            }
            return Code;
        }
        /// <summary>
        /// افزودن رابط تجهیز جدید
        /// </summary>
        /// <param name="Code"></param>
        /// <param name="ICode"></param>
        /// <param name="TestCode"></param>
        /// <param name="TestName"></param>
        /// <param name="LisCode"></param>
        /// <param name="Unit"></param>
        /// <param name="Active"></param>
        /// <param name="Note"></param>
        /// <returns></returns>
        public static bool ILisinsert(string Code, string ICode, string TestCode, string TestName, string LisCode, string Unit, string Active, string Note)
        {
            return ilis.insert(UserGetOnlineUser(), Code, GetLabCode(), ICode, TestCode, TestName, LisCode, Unit, Active, Note);
        }
        /// <summary>
        /// بروزرسانی رابط تجهیز
        /// </summary>
        /// <param name="Code"></param>
        /// <param name="ICode"></param>
        /// <param name="TestCode"></param>
        /// <param name="TestName"></param>
        /// <param name="LisCode"></param>
        /// <param name="Unit"></param>
        /// <param name="Active"></param>
        /// <param name="Note"></param>
        /// <param name="MasterCode"></param>
        /// <returns></returns>
        public static bool ILisUpdate(string Code, string ICode, string TestCode, string TestName, string LisCode, string Unit, string Active, string Note, string MasterCode)
        {
            return ilis.Update(UserGetOnlineUser(), Code, GetLabCode(), ICode, TestCode, TestName, LisCode, Unit, Active, Note, MasterCode);
        }
        /// <summary>
        /// حذف رابط تجهیز
        /// </summary>
        /// <param name="Code"></param>
        /// <returns></returns>
        public static bool ILisDelete(string Code)
        {
            return ilis.Delete(UserGetOnlineUser(), Code, GetLabCode());
        }
        /// <summary>
        /// دریافت مشخصات رابط تجهیز های ثبت شده در یک دستگاه مشخص
        /// </summary>
        /// <param name="ICode"></param>
        /// <returns></returns>
        public static System.Data.DataSet ILisGetInsList(string ICode)
        {
            return ilis.GetInsList(ICode, GetLabCode());
        }
        /// <summary>
        /// دریافت کد بعدی رابط تجهیز
        /// </summary>
        /// <returns></returns>
        public static string ILisGetNextCode(string Id)
        {
            // Same scheme with segment "22" and a four-digit suffix, reserved under "ILis".
            string Code = ilis.GetNextCode(GetLabCode());
            if (RezervCode(Code, "ILis", Id))
            {
                if (CheckCodey(Code))
                {
                    return Code;
                }
                else
                {
                    // Lab "2001" and year Y give Y + "222001" + "0001".
                    Code = GetYear(GetDateTimeNow()) + "22" + GetLabCode() + "0001";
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
                        if (!CheckCodey(Code))
                        {
                            Code = GetYear(GetDateTimeNow()) + "22" + GetLabCode() + "0001"; ;
                        }
                    }
                    catch
                    {
                        if (!CheckCodey(Code))
                        {
                            Code = GetYear(GetDateTimeNow()) + "22" + GetLabCode() + "0001"; ;
                        }
                        return Code;
                    }
                    if (RezervCode(Code, "ILis", Id))
                    {
                        break;
                    }
                }
            }
            if (!CheckCodey(Code))
            {
                Code = GetYear(GetDateTimeNow()) + "22" + GetLabCode() + "0001";
            }
            return Code;
        }
        /// <summary>
        /// ذخیره تنظیمات جدید برای یک دستگاه در سیستم انتقال LIS
        /// </summary>
        public static bool ILisSettingSave(string ICode, string Mode, string DeviceProfile, string ComPort, string TcpPort,
            string JournalFolder, string JournalFormat, string PatientRule, string PatientCode, string LotSource, string Active, string JournalMachine)
        {
            // Saved under the current lab with the acting user.
            return ilisSetting.Save(UserGetOnlineUser(), ICode, GetLabCode(), Mode, DeviceProfile, ComPort, TcpPort,
                    JournalFolder, JournalFormat, PatientRule, PatientCode, LotSource, Active, JournalMachine);
        }
        /// <summary>
        /// حذف تنظیمات یک دستگاه در سیستم انتقال LIS
        /// </summary>
        public static bool ILisSettingDelete(string ICode)
        {
            return ilisSetting.Delete(UserGetOnlineUser(), ICode, GetLabCode());
        }
        /// <summary>
        /// دریافت اطلاعات سیستم انتقال LIS
        /// </summary>
        public static System.Data.DataSet ILisSettingGetKhastList(string ICode)
        {
            return ilisSetting.GetKhastList(ICode, GetLabCode());
        }



        /// <summary>
        /// دریافت تنظیمات بر اساس شماره پژورنال دستگاه
        /// </summary>
        /// <param name="JournalMachine">شماره یا نام پژورنال دستگاه</param>
        /// <returns>اطلاعات تنظیمات یا خالی</returns>
        public static System.Data.DataSet ILisSettingGetByJournalMachine(string JournalMachine)
        {
            // Looked up within the current lab only.
            return ilisSetting.GetByJournalMachine(JournalMachine, GetLabCode());
        }



        /// <summary>
        /// افزودن  جدید
        /// </summary>
        /// <param name="Code"></param>
        /// <param name="ICode"></param>
        /// <param name="CallDate"></param>
        /// <param name="RejectDate"></param>
        /// <param name="SafeName"></param>
        /// <param name="ServiceDate"></param>
        /// <param name="ServiceMan"></param>
        /// <param name="ServiceManTel"></param>
        /// <param name="Describtion"></param>
        /// <param name="ReturnDate"></param>
        /// <param name="UserAgreeType"></param>
        /// <param name="UserAgreePName"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IRepairinsert(string Code, string ICode, string CallDate, string RejectDate, string SafeName, string ServiceDate, string ServiceMan, string ServiceManTel, string Describtion, string ReturnDate, string UserAgreeType, string UserAgreePName, string[] value)
        {
            // Stored under the current lab. value is passed through as the detail rows.
            return ir.insert(UserGetOnlineUser(), Code, GetLabCode(), ICode, CallDate, RejectDate, SafeName, ServiceDate, ServiceMan, ServiceManTel, Describtion, ReturnDate, UserAgreeType, UserAgreePName, value);
        }
        /// <summary>
        /// بروزرسانی 
        /// </summary>
        /// <param name="Code"></param>
        /// <param name="ICode"></param>
        /// <param name="CallDate"></param>
        /// <param name="RejectDate"></param>
        /// <param name="SafeName"></param>
        /// <param name="ServiceDate"></param>
        /// <param name="ServiceMan"></param>
        /// <param name="ServiceManTel"></param>
        /// <param name="Describtion"></param>
        /// <param name="ReturnDate"></param>
        /// <param name="UserAgreeType"></param>
        /// <param name="UserAgreePName"></param>
        /// <param name="value"></param>
        /// <param name="MasterCode"></param>
        /// <returns></returns>
        public static bool IRepairUpdate(string Code, string ICode, string CallDate, string RejectDate, string SafeName, string ServiceDate, string ServiceMan, string ServiceManTel, string Describtion, string ReturnDate, string UserAgreeType, string UserAgreePName, string[] value, string MasterCode)
        {
            return ir.Update(UserGetOnlineUser(), Code, ICode, CallDate, RejectDate, SafeName, ServiceDate, ServiceMan, ServiceManTel, Describtion, ReturnDate, UserAgreeType, UserAgreePName, value, MasterCode, GetLabCode());
        }
        /// <summary>
        /// حذف 
        /// </summary>
        /// <param name="Code"></param>
        /// <returns></returns>
        public static bool IRepairDelete(string Code)
        {
            return ir.Delete(UserGetOnlineUser(), Code, GetLabCode());
        }
        /// <summary>
        /// دریافت لیست  ها
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet IRepairGetAllList()
        {
            // Limited by the rate-based getWhere() scope.
            return ir.GetAllList(UserGetOnlineUser(), getWhere());
        }
        /// <summary>
        /// دریافت لیست جزئیات   ها
        /// </summary>
        /// <param name="Code"></param>
        /// <returns></returns>
        public static System.Data.DataSet IRepairValueGetAllList(string Code)
        {
            return ir.ValueGetAllList(UserGetOnlineUser(), GetLabCode(), Code);
        }
        /// <summary>
        /// دریافت اطلاعات یک 
        /// </summary>
        /// <param name="value"></param>
        /// <param name="option"></param>
        /// <param name="LabCode"></param>
        /// <returns></returns>
        public static System.Data.DataSet IRepairGetKhastList(string value, int option, string LabCode)
        {
            string labcode = LabCode;

            // A rate "4" user, or an empty LabCode, reads the current lab only.
            if (GetLabRate() == "4" || LabCode == "")
            {
                labcode = GetLabCode();
            }

            return ir.GetKhastList(value, labcode, option, UserGetOnlineUser());
        }
        /// <summary>
        /// دریافت کد بعدی 
        /// </summary>
        /// <returns></returns>
        public static string IRepairGetNextCode(string Id)
        {
            // Same scheme with segment "20" and a four-digit suffix, reserved under "IRepair".
            string Code = ir.GetNextCode(GetLabCode());
            if (RezervCode(Code, "IRepair", Id))
            {
                if (CheckCodey(Code))
                {
                    return Code;
                }
                else
                {
                    // Lab "2001" and year Y give Y + "202001" + "0001".
                    Code = GetYear(GetDateTimeNow()) + "20" + GetLabCode() + "0001";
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
                        if (!CheckCodey(Code))
                        {
                            Code = GetYear(GetDateTimeNow()) + "20" + GetLabCode() + "0001"; ;
                        }
                    }
                    catch
                    {
                        if (!CheckCodey(Code))
                        {
                            Code = GetYear(GetDateTimeNow()) + "20" + GetLabCode() + "0001"; ;
                        }

                        return Code;
                    }
                    if (RezervCode(Code, "IRepair", Id))
                    {
                        break;
                    }
                }
            }
            if (!CheckCodey(Code))
            {
                Code = GetYear(GetDateTimeNow()) + "20" + GetLabCode() + "0001";
            }
            return Code;
        }
        /// <summary>
        /// آیا  موجود است؟
        /// </summary>
        /// <param name="Code"></param>
        /// <param name="LabCode"></param>
        /// <returns></returns>
        public static bool IsIRepair(string Code, string LabCode)
        {
            string labcode = LabCode;

            // A rate "4" user, or an empty LabCode, reads the current lab only.
            if (GetLabRate() == "4" || LabCode == "")
            {
                labcode = GetLabCode();
            }

            return ir.IsIRepair(Code, labcode);
        }
        #endregion

        #region Document

        static readonly System.Lazy<BLDocument.BLDocument> _document = new System.Lazy<BLDocument.BLDocument>(() => new BLDocument.BLDocument());
        static BLDocument.BLDocument document => _document.Value;

        static readonly System.Lazy<BLDocument.Doc> _doc = new System.Lazy<BLDocument.Doc>(() => new BLDocument.Doc());
        static BLDocument.Doc doc => _doc.Value;

        static readonly System.Lazy<BLDocument.DocGroup> _docg = new System.Lazy<BLDocument.DocGroup>(() => new BLDocument.DocGroup());
        static BLDocument.DocGroup docg => _docg.Value;

        static readonly System.Lazy<BLDocument.DocSubGroup> _docsg = new System.Lazy<BLDocument.DocSubGroup>(() => new BLDocument.DocSubGroup());
        static BLDocument.DocSubGroup docsg => _docsg.Value;
        /// <summary>
        /// وجود سند
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public static bool IsDocument(string ID)
        {
            return document.IsDocument(ID);
        }

        /// <summary>
        ///  محتوای جدید
        /// </summary>
        /// <param name="DocID"> شماره سند</param>
        /// <param name="title"> عنوان محتوا</param>
        /// <param name="body">مقدار محتوا</param>
        /// <param name="count">تعداد محتوا</param>
        /// <param name="id">شماره کارتابل</param>
        /// <returns></returns>
        public static bool Contentinsert(string DocID, string[] title, string[] body, int count, string[] id)
        {
            return document.Contentinsert(UserGetOnlineUser(), DocID, title, body, count, id);
        }
        /// <summary>
        /// دریافت لیست محتوا های موجود
        /// </summary>
        /// <param name="DocId"></param>
        /// <param name="option"></param>
        /// <returns></returns>
        public static System.Data.DataSet ContentGetAllList(string DocId, int option)
        {
            return document.ContentGetAllList(UserGetOnlineUser(), DocId, option);
        }
        /// <summary>
        /// دریافت لیست گروه های سند
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet docGroupGetAllList()
        {
            return docg.GetAllList(UserGetOnlineUser());
        }
        /// <summary>
        /// دریافت کد گروه سند بر اساس نام
        /// </summary>
        /// <param name="Name"></param>
        /// <returns></returns>
        public static string docGroupGetCodeByName(string Name)
        {
            return docg.GetCodeByName(Name);
        }
        /// <summary>
        /// دریافت زیر گروه های یک گروه سند
        /// </summary>
        /// <param name="Group"></param>
        /// <returns></returns>
        public static System.Data.DataSet docSubGroupGetKhastListByGroup(string Group)
        {
            return docsg.GetKhastListByGroup(Group);
        }
        /// <summary>
        /// دریافت انواع سند یک زیر گروه
        /// </summary>
        /// <param name="SubGroup"></param>
        /// <returns></returns>
        public static System.Data.DataSet docGetDocTypeListBySubGroup(string SubGroup)
        {
            return docsg.GetDocTypeListBySubGroup(SubGroup);
        }
        /// <summary>
        /// دریافت کد زیر گروه سند بر اساس نام
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="GroupId"></param>
        /// <returns></returns>
        public static string docSubGroupGetCodeByName(string Name, string GroupId)
        {
            return docsg.GetCodeByName(Name, GroupId);
        }
        /// <summary>
        /// افزودن سند جدید
        /// </summary>
        public static bool docInsert(string ID, string SubID, string Group, string SubGroup, string SourceCode, string DesCribtion, string CreateDate, string RepaetDate, string Mtozie, string Permision, string UpdateActive, string FileType, string UpdateDescribtion)
        {
            // Stored under the current lab.
            return doc.Insert(UserGetOnlineUser(), ID, SubID, GetLabCode(), Group, SubGroup, SourceCode, DesCribtion, CreateDate, RepaetDate, Mtozie, Permision, UpdateActive, FileType, UpdateDescribtion);
        }
        /// <summary>
        /// بروزرسانی سند
        /// </summary>
        public static bool docUpdate(string ID, string SubID, string labcode, string Group, string SubGroup, string SourceCode, string DesCribtion, string CreateDate, string RepaetDate, string Mtozie, string Permision, string UpdateActive, string FileType, string UpdateDescribtion, string ID2)
        {
            // labcode is the record's lab, while GetLabCode is passed last as the current lab.
            return doc.Update(UserGetOnlineUser(), ID, SubID, labcode, Group, SubGroup, SourceCode, DesCribtion, CreateDate, RepaetDate, Mtozie, Permision, UpdateActive, FileType, UpdateDescribtion, ID2, GetLabCode());
        }
        /// <summary>
        /// تغییر وضعیت سند
        /// </summary>
        public static bool docChangeStatus(string ID, string SubID, string LabCode, string SrCode)
        {
            // This call passes no acting user.
            return doc.ChangeStatus(ID, SubID, LabCode, SrCode);
        }
        /// <summary>
        /// حذف سند
        /// </summary>
        public static bool docDelete(string ID2, string SubID)
        {
            return doc.Delete(UserGetOnlineUser(), ID2, SubID, GetLabCode());
        }
        /// <summary>
        /// دریافت لیست سند ها
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet docGetAllList()
        {
            return doc.GetAllList(UserGetOnlineUser());
        }
        public static System.Data.DataSet docGetAllList(string Source, string Group)
        {
            return doc.GetAllList(UserGetOnlineUser(), Source, Group);
        }
        public static System.Data.DataSet docGetAllList(string Group)
        {
            return doc.GetAllList(UserGetOnlineUser(), Group);
        }
        /// <summary>
        /// دریافت اطلاعات سند
        /// </summary>
        public static System.Data.DataSet docGetKhastList(string ID2, string SubID, string Labcode)
        {
            return doc.GetKhastList(UserGetOnlineUser(), ID2, SubID, Labcode);
        }
        /// <summary>
        /// دریافت فایل های نیازمند ارسال
        /// </summary>
        public static System.Data.DataSet DocgetfileUploadNeed(string Labcode)
        {
            return doc.getfileUploadNeed(Labcode);
        }
        /// <summary>
        /// دریافت فایل های نیازمند دریافت
        /// </summary>
        public static System.Data.DataSet DocgetfileDownlaodNeed(string Labcode, string UnNeed)
        {
            return doc.getfileDownlaodNeed(Labcode, UnNeed);
        }
        public static System.Data.DataSet DocgetfileDownlaodNeed(string Labcode)
        {
            return doc.getfileDownlaodNeed(Labcode);
        }
        /// <summary>
        /// دریافت کد سند بعدی
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        public static string docGetNextCode(string Id)
        {
            // GetNextCode takes no lab code here, yet the fallback base below still embeds the
            // current lab code. Segment "43", reserved under "Doc".
            string Code = doc.GetNextCode();
            if (RezervCode(Code, "Doc", Id))
            {
                if (CheckCodey(Code))
                {
                    return Code;
                }
                else
                {
                    // Lab "2001" and year Y give Y + "432001" + "0001".
                    Code = GetYear(GetDateTimeNow()) + "43" + GetLabCode() + "0001";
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
                        if (!CheckCodey(Code))
                        {
                            Code = GetYear(GetDateTimeNow()) + "43" + GetLabCode() + "0001";
                        }
                    }
                    catch
                    {
                        if (!CheckCodey(Code))
                        {
                            Code = GetYear(GetDateTimeNow()) + "43" + GetLabCode() + "0001";
                        }
                        return Code;
                    }
                    if (RezervCode(Code, "Doc", Id))
                    {
                        break;
                    }
                }
            }
            if (!CheckCodey(Code))
            {
                Code = GetYear(GetDateTimeNow()) + "43" + GetLabCode() + "0001";
            }
            return Code;
        }
        /// <summary>
        /// وجود سند
        /// </summary>
        public static bool Isdoc(string ID2, string SubID, string LabCode2)
        {
            return doc.Isdoc(ID2, SubID, LabCode2);
        }
        public static bool Isdoc(string LabCode, string Group, string SubGroup, string Source)
        {
            return doc.Isdoc(LabCode, Group, SubGroup, Source);
        }

        #endregion

        #region Event

        /// <summary>
        /// دریافت لیست خسارات موجود در سیستم
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet DamageGetAllList()
        {
            // Limited by the rate-based getWhere() scope, as are the vaccine and education lists.
            return damage.GetAllList(UserGetOnlineUser(), getWhere());
        }

        /// <summary>
        /// دریافت لیست رخداد های وکسن موجود در سیستم
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet VaccineGetAllList()
        {
            return vaccine.GetAllList(UserGetOnlineUser(), getWhere());
        }
        /// <summary>
        /// دریافت لیست رخداد های آموزشی
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet EducationGetAllList()
        {
            return education.GetAllList(UserGetOnlineUser(), getWhere());
        }
        #endregion

        #region Ws

        static WSConnector.WSConnector _wsInstance;

        /// <summary>
        /// Created on first use with empty lab details and Key. Until WSClear replaces it, the
        /// connector has no lab code, rate or version.
        /// </summary>
        private static WSConnector.WSConnector ws
        {
            get
            {
                if (_wsInstance == null)
                {
                    _wsInstance = new WSConnector.WSConnector("", "", "", "", "", Key);

                }
                return _wsInstance;
            }
            set
            {
                _wsInstance = value;

            }
        }
        /// <summary>
        /// تنظیم توکن برای دسترسی به وب سرویس ها
        /// </summary>
        /// <param name="token"></param>
        public static void WSSetApiToken(string token)
        {
            // A static call on WSConnector. It does not go through the ws instance.
            WSConnector.WSConnector.SetApiAccessToken(token);
        }
        /// <summary>
        /// بررسی اتصال
        /// </summary>
        public static void CheckConnection()
        {
            ws.CheckConnection();
        }
        /// <summary>
        /// حذف ارتباطا غیر ضروری با سرور
        /// </summary>
        public static void ClearSRConnect()
        {
            ws.ClearSRConnect();
        }
        /// <summary>
        /// دریافت نتیجه پردازش
        /// </summary>
        /// <returns></returns>
        public static string WSGetReturnResult()
        {
            return ws.GetReturnResult();
        }
        /// <summary>
        /// بروزرسانی فایل های برنامه
        /// </summary>
        public static void ClientUpdate()
        {
            ws.ClientUpdate();
        }
        /// <summary>
        /// بازیابی اطلاعات از وب سرویس
        /// </summary>
        public static void WSGetdata(object Parametr)
        {
            ws.GetData(Parametr);
        }

        /// <summary>
        /// ارسال اطلاعات به سرور
        /// </summary>
        public static void SendClientData(int packsize, int SendCount)
        {
            // packsize and SendCount are passed through. The third argument is always false from
            // here.
            ws.SendClientData(packsize, SendCount, false);
        }
        /// <summary>
        /// دریافت پیام های سامانه از وب سرویس
        /// </summary>
        /// <param name="WS"></param>
        /// <returns></returns>
        public static string WSGetEventMessage(string WS)
        {
            return ws.GetEventMessage(WS);
        }
        /// <summary>
        /// پاک کردن تمام پیام ها
        /// </summary>
        public static void WSClearEventMessage()
        {
            ws.ClearEventMessage();
        }
        /// <summary>
        /// بازنشانی تنظیمات و اجرای دستورات
        /// </summary>
        public static void WSClear()
        {
            // Read before ws is replaced, so Reciveneed carries across the reset.
            bool reciveneed = ws.Reciveneed;
            // Rebuilt with the current lab code, rate and version, the fixed address from
            // GetExternalIp, and the hardware string, which is "" if hardware reads fail.
            ws = new WSConnector.WSConnector(GetLabCode(), GetLabRate(), GetUpVer(), Facad.GetExternalIp(), Facad.GetSystemInfo(), Key);

            ws.Reciveneed = reciveneed;


            // The new connector starts with its message list cleared.
            ws.ClearEventMessage();
        }
        /// <summary>
        /// بازنشانی تنظیمات و اجرای دستورات
        /// </summary>
        public static void WSSetCommand(string value, string tbname, string colkey, string Index)
        {
            // The fields are '|'-joined in this order, so none of the four values may contain '|'.
            string data = value + "|" + tbname + "|" + colkey + "|" + Index;
            ws.SetCommand(data);
        }
        /// <summary>
        /// دریافت وضعیت ارسال فایل
        /// </summary>
        /// <returns></returns>
        public static bool wsGetSign()
        {
            return ws.GetSign();
        }



        /// <summary>
        /// نتیجه اعتبارسنجی
        /// </summary>
        /// <returns></returns>
        public static String WSGetReturnCode()
        {
            return ws.GetReturnCode();
        }
        /// <summary>
        /// دیتاست بازگشتی ,
        /// بعد از اصدار دستور ریسیو
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet WSGetDataSet()
        {
            return ws.GetdataSet;
        }
        /// <summary>
        /// بررسی اتصال به سرور
        /// </summary>
        /// <returns></returns>
        public static bool WSCheckcon()
        {
            return ws.Checkcon();
        }
        /// <summary>
        /// دریافت آپدیت های لازم
        /// </summary>
        /// <returns></returns>
        public static string WSGetUPInfo()
        {
            return ws.Updateinfo;

        }
        /// <summary>
        /// بروزرسانی یک تسک لیست
        /// </summary>
        /// <param name="TL"></param>
        public static void WSSetTL(string TL)
        {
            ws.SetTL(TL);
        }
        /// <summary>
        /// وضعیت اتصال
        /// </summary>
        /// <returns></returns>
        public static bool WSConnected()
        {
            return ws.SRConnected();
        }
        /// <summary>
        /// احتیاج به آنلاین بودن
        /// </summary>
        /// <returns></returns>
        public static bool WSSRNeeded()
        {
            return ws.SRNeeded();
        }
        /// <summary>
        /// بررسی وجود آپدیت
        /// </summary>
        /// <returns></returns>
        public static bool wsGetUPNeed()
        {
            return ws.GetUPNeed();
        }

         /// <summary>
        /// دریافت اطلاعات فایل هاب آپدیت از سرور بر اساس ورژن فعلی کلاینت
        /// </summary>
        public static WSConnector.WsUpdatePackage WSGetUpdatePackage()
        {
            // The version sent comes from GetUpVer, slot 18 or 8 of Datadl.
            return ws.GetUpdatePackage(GetUpVer());
        }
        /// <summary>
        /// دانلود یک فایل خاص از سرور
        /// </summary>
        /// <param name="version">ورژن نسخه مورد نظر</param>
        /// <param name="fileName">نام فایل (نسبی به ورژن)</param>
        public static byte[] WSDownloadUpdateFile(string version, string fileName)
        {
            return ws.DownloadUpdateFile(version, fileName);
        }
        /// <summary>
        /// ارسال گزارش اتمام بروزرسانی به سرور
        /// </summary>
        public static bool WSReportUpdateCompleted(string version)
        {
            return ws.ReportUpdateCompleted(version);
        }



        /// <summary>
        /// احتیاج به دریافت اطلاعات
        /// </summary>
        /// <returns></returns>
        public static bool wsGetReciveNeed()
        {
            return ws.GetReciveNeed();
        }
        #endregion

        #region Lab Managment

        /// <summary>
        /// دریافت لیست آزمایشگاه
        /// </summary>
        /// <param name="All"></param>
        /// <returns></returns>
        public static System.Data.DataSet LaboratoryGetAllList(bool All)
        {
            // Passes the current lab's rate and its province, university and county codes for
            // scoping.
            return laboratory.GetAllList(UserGetOnlineUser(), GetLabCode(), GetLabRate(), GetLabProvinceCode(), GetLabUniversityCode(), GetLabCountyCode(), All);
        }

        /// <summary>
        /// دریافت لیست آزمایشگاه
        /// </summary>
        /// <param name="Rate"></param>
        /// <param name="All"></param>
        /// <returns></returns>
        public static System.Data.DataSet LaboratoryGetAllList(string Rate, bool All)
        {
            // Rate overrides the stored rate, while the scope codes stay those of the current lab.
            return laboratory.GetAllList(UserGetOnlineUser(), GetLabCode(), Rate, GetLabProvinceCode(), GetLabUniversityCode(), GetLabCountyCode(), All);
        }
        /// <summary>
        /// دریافت لیست آزمایشگاه
        /// </summary>
        /// <param name="Province"></param>
        /// <param name="University"></param>
        /// <param name="County"></param>
        /// <returns></returns>
        public static System.Data.DataSet LaboratoryGetAllList(string Province, string University, string County)
        {
            // Scoped by the given codes only. No acting user is passed.
            return laboratory.GetAllList(Province, University, County);
        }
        /// <summary>
        /// افزودن آزمایشگاه جدید
        /// </summary>
        /// <param name="Code"> کد آزمایشگاه جدید</param>
        /// <param name="UniversityCode">کد دانشگاه</param>
        /// <param name="CountyCode">کد شهرستان</param>
        /// <param name="Province">کد استان</param>
        /// <param name="Name"> نام </param>
        /// <param name="Rate">سطح دسترسی</param>
        /// <param name="Fanni">کد آینین نامه فنی</param>
        /// <param name="Madrak">مدرک خالق</param>
        /// <param name="StartYear">سال شروع فعالیت</param>
        /// <param name="MNumber">شماره نظام بهداشتی</param>
        /// <param name="ActiveShift"> جابجایی فعال</param>
        /// <param name="Tel">تلفن ثابت</param>
        /// <param name="Address">آدرس پستی</param>
        /// <param name="Active">فعال</param>
        /// <param name="Type">نوع</param>
        /// <returns>نتیجه</returns>
        public static bool LaboratoryInsert(string Code, string UniversityCode, string CountyCode, string Province, string Name, string Rate, string Fanni, string Madrak, string StartYear, string MNumber, string ActiveShift, string Tel, string Address, bool Active, string Type)
        {
            // Code is the new lab's code, not the current lab.
            return laboratory.Insert(UserGetOnlineUser(), Code, UniversityCode, CountyCode, Province, Name, Rate, Fanni, Madrak, StartYear, MNumber, ActiveShift, Tel, Address, Active, Type);
        }
        /// <summary>
        /// وجود آزمایشگاه جاری
        /// </summary>
        /// <returns></returns>
        public static bool IsLaboratory()
        {
            // Checks the current lab code.
            return laboratory.IsLaboratory(GetLabCode());
        }
        /// <summary>
        /// پیدا کردن یک آزمایشگاه
        /// </summary>
        /// <param name="LabCode">کد آزمایشگاه</param>
        /// <returns></returns>
        public static bool IsLaboratory(string LabCode)
        {

            return laboratory.IsLaboratory(LabCode);
        }
        /// <summary>
        /// بروزرسانی اطلاعات آزمایشگاه
        /// </summary>
        /// <param name="Code">کد آزمایشگاه</param>
        /// <param name="UniversityCode">کد دانشگاه</param>
        /// <param name="CountyCode">کد شهرستان</param>
        /// <param name="Province">کد استان</param>
        /// <param name="Name"> نام </param>
        /// <param name="Rate">سطح دسترسی</param>
        /// <param name="Fanni">کد آئین نامه فنی</param>
        /// <param name="Madrak">مدرک خالق</param>
        /// <param name="StartYear">سال شروع فعالیت</param>
        /// <param name="MNumber">شماره نظام بهداشتی</param>
        /// <param name="ActiveShift"> جابجایی فعال</param>
        /// <param name="Tel">تلفن ثابت</param>
        /// <param name="Address">آدرس پستی</param>
        /// <param name="Type">نوع</param>
        /// <param name="Code2">شماره ای دی جاری</param>
        /// <returns>نتیجه</returns>
        public static bool LaboratoryUpdate(string Code, string UniversityCode, string CountyCode, string Province, string Name, string Rate, string Fanni, string Madrak, string StartYear, string MNumber, string ActiveShift, string Tel, string Address, string Type, string Code2)
        {
            // Code2 identifies the record being changed, and Code is its new value.
            return laboratory.Update(UserGetOnlineUser(), Code, UniversityCode, CountyCode, Province, Name, Rate, Fanni, Madrak, StartYear, MNumber, ActiveShift, Tel, Address, Type, Code2);
        }

        #endregion

        #endregion
    }
}
