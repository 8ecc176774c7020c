using System;
using AlertClass;

namespace Facad
{
    public static partial class Facad
    {
        #region TBrittin

        /// <summary>
        /// Like the other business objects, these are built on the first use of their property.
        /// </summary>
        static readonly System.Lazy<BLTBrittin.TBrittin> _tbrittin = new System.Lazy<BLTBrittin.TBrittin>(() => new BLTBrittin.TBrittin());
        static BLTBrittin.TBrittin tbrittin => _tbrittin.Value;
        static readonly System.Lazy<BLTBrittin.TbrittinSetting> _tbrittinSetting = new System.Lazy<BLTBrittin.TbrittinSetting>(() => new BLTBrittin.TbrittinSetting());
        static BLTBrittin.TbrittinSetting tbrittinSetting => _tbrittinSetting.Value;
        static readonly System.Lazy<BLPercision.PercisionSetting> _PercisionSetting = new System.Lazy<BLPercision.PercisionSetting>(() => new BLPercision.PercisionSetting());
        static BLPercision.PercisionSetting PercisionSetting => _PercisionSetting.Value;
        static readonly System.Lazy<BLPercision.Percision> _percision = new System.Lazy<BLPercision.Percision>(() => new BLPercision.Percision());
        static BLPercision.Percision percision => _percision.Value;
        static readonly System.Lazy<BLInstrument.InsForm> _insform = new System.Lazy<BLInstrument.InsForm>(() => new BLInstrument.InsForm());
        static BLInstrument.InsForm insform => _insform.Value;
        static readonly System.Lazy<BLInstrument.InsType> _InsType = new System.Lazy<BLInstrument.InsType>(() => new BLInstrument.InsType());
        static BLInstrument.InsType InsType => _InsType.Value;
        /// <summary>
        /// افزودن تی بریتین جدید
        /// </summary>
        /// <param name="Code"></param>
        /// <param name="InsCode"></param>
        /// <param name="Date"></param>
        /// <param name="Value"></param>
        /// <param name="Status"></param>
        /// <param name="tvalue"></param>
        /// <param name="svalue"></param>
        /// <returns></returns>
        public static bool tbrittinInsert(string Code, string InsCode, string Date, string Value, string Status, string[] tvalue, string[] svalue)
        {
            // The current lab code is stored with each record. Update and Delete below are also
            // limited to that lab.
            return tbrittin.Insert(UserGetOnlineUser(), Code, GetLabCode(), InsCode, Date, Value, Status, tvalue, svalue);
        }
        /// <summary>
        /// بروزرسانی تی بریتین
        /// </summary>
        /// <param name="Code"></param>
        /// <param name="InsCode"></param>
        /// <param name="Date"></param>
        /// <param name="Value"></param>
        /// <param name="Status"></param>
        /// <param name="tvalue"></param>
        /// <param name="svalue"></param>
        /// <param name="Code2"></param>
        /// <returns></returns>
        public static bool tbrittinUpdate(string Code, string InsCode, string Date, string Value, string Status, string[] tvalue, string[] svalue, string Code2)
        {
            return tbrittin.Update(UserGetOnlineUser(), Code, GetLabCode(), InsCode, Date, Value, Status, tvalue, svalue, Code2);
        }
        /// <summary>
        /// حذف تی بریتین
        /// </summary>
        /// <param name="Code2"></param>
        /// <returns></returns>
        public static bool tbrittinDelete(string Code2)
        {
            return tbrittin.Delete(UserGetOnlineUser(), Code2, GetLabCode());
        }
        /// <summary>
        /// دریافت لیست مقادیر تی بریتین
        /// </summary>
        /// <param name="TBRCode"></param>
        /// <param name="LabCode"></param>
        /// <param name="Date"></param>
        /// <returns></returns>
        public static System.Data.DataSet tbrittinValueGetAllList(string TBRCode, string LabCode, string Date)
        {
            // LabCode comes from the caller, not from GetLabCode.
            return tbrittin.GetAllListValue(UserGetOnlineUser(), TBRCode, LabCode, Date);
        }
        /// <summary>
        /// دریافت حدود آستانه
        /// </summary>
        /// <param name="TBRCode"></param>
        /// <param name="LabCode"></param>
        /// <param name="Test"></param>
        /// <returns></returns>
        public static System.Data.DataSet tbrittinGetTBRStatus(string TBRCode, string LabCode, string Test)
        {
            return tbrittin.GetTBRStatus(TBRCode, LabCode, Test);
        }
        /// <summary>
        /// دریافت لیست تی بریتین
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static System.Data.DataSet tbrittinGetAllList(string value)
        {
            return tbrittin.GetAllList(UserGetOnlineUser(), value, getWhere());
        }
        /// <summary>
        /// دریافت اطلاعات تی بریتین
        /// </summary>
        /// <param name="Code2"></param>
        /// <param name="LabCode"></param>
        /// <param name="Value"></param>
        /// <returns></returns>
        public static System.Data.DataSet tbrittinGetKhastList(string Code2, string LabCode, string Value)
        {
            return tbrittin.GetKhastList(UserGetOnlineUser(), Code2, LabCode, Value);
        }
        /// <summary>
        /// دریافت کد سند بعدی
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        public static string tbrittinGetNextCode(string Id)
        {
            // The sequence is asked for per lab, and candidates are reserved under "tbrittin".
            // When the reserved code does not pass CheckCodey, the restart value is the year from
            // GetYear(GetDateTimeNow()), then "35", then the lab code, then "00001". For lab 12
            // that is the year followed by 351200001.
            string Code = tbrittin.GetNextCode(GetLabCode());

            if (RezervCode(Code, "tbrittin", Id))
            {
                if (CheckCodey(Code))
                {
                    return Code;
                }
                else
                {
                    Code = GetYear(GetDateTimeNow()) + "35" + GetLabCode() + "00001";
                    return Code;
                }
            }
            else
            {
                while (true)
                {

                    try
                    {
                        // Convert.ToInt64 throws on non-numeric text and on values past
                        // Int64.MaxValue. The catch below then leaves the loop.
                        Code = (System.Convert.ToInt64(Code) + 1).ToString();
                        // A failed check restarts the count. The next pass tries to reserve the
                        // restart value, and if that is refused it is incremented.
                        if (!CheckCodey(Code))
                        {
                            Code = GetYear(GetDateTimeNow()) + "35" + GetLabCode() + "00001"; ;
                        }
                    }
                    catch
                    {
                        // On a parse failure the code is checked once and returned at once, with
                        // no further call to RezervCode.
                        if (!CheckCodey(Code))
                        {
                            Code = GetYear(GetDateTimeNow()) + "35" + GetLabCode() + "00001"; ;
                        }
                        return Code;
                    }
                    if (RezervCode(Code, "tbrittin", Id))
                    {
                        break;
                    }
                }
            }
            // A code reached through the loop gets one more CheckCodey test before it is returned.
            if (!CheckCodey(Code))
            {
                Code = GetYear(GetDateTimeNow()) + "35" + GetLabCode() + "00001";
            }
            return Code;
        }
        /// <summary>
        /// وجود تی بریتین
        /// </summary>
        /// <param name="Code2"></param>
        /// <param name="LabCode"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool Istbrittin(string Code2, string LabCode, string value)
        {
            return tbrittin.Istbrittin(Code2, LabCode, value);
        }
        #region TbrittinSetting
        /// <summary>
        /// بروزرسانی تنظیمات تی بریتین
        /// </summary>
        /// <param name="RowCount"></param>
        /// <param name="Test"></param>
        /// <param name="MinValue"></param>
        /// <param name="MaxValue"></param>
        /// <returns></returns>
        public static bool tbrittinSettingUpdate(string RowCount, string Test, string MinValue, string MaxValue)
        {
            // Settings are saved per lab, keyed by GetLabCode.
            return tbrittinSetting.Update(UserGetOnlineUser(), GetLabCode(), RowCount, Test, MinValue, MaxValue);
        }
        /// <summary>
        /// دریافت تنظیمات تی بریتین
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet tbrittinSettingGetAllList()
        {
            return tbrittinSetting.GetAllList(UserGetOnlineUser(), GetLabCode());
        }
        #endregion
        #endregion

        #region Percision

        /// <summary>
        /// بروزرسانی تنظیمات پرسیجن
        /// </summary>
        /// <param name="RowCount"></param>
        /// <param name="Test"></param>
        /// <returns></returns>
        public static bool PercisionSettingUpdate(string RowCount, string Test)
        {
            // Precision settings are likewise saved per lab.
            return PercisionSetting.Update(UserGetOnlineUser(), GetLabCode(), RowCount, Test);
        }
        /// <summary>
        /// دریافت تنظیمات پرسیجن
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet PercisionSettingGetAllList()
        {
            return PercisionSetting.GetAllList(UserGetOnlineUser(), GetLabCode());
        }
        #region Percisiion
        /// <summary>
        /// افزودن پرسیجن جدید
        /// </summary>
        /// <param name="Code"></param>
        /// <param name="Date"></param>
        /// <param name="UserName"></param>
        /// <param name="Status"></param>
        /// <param name="tvalue"></param>
        /// <returns></returns>
        public static bool PercisionInsert(string Code, string Date, string UserName, string Status, string Test, string Error, string[] tvalue)
        {
            return percision.Insert(UserGetOnlineUser(), Code, GetLabCode(), Date, UserName, Status, Test, Error, tvalue);
        }
        /// <summary>
        /// بروزرسانی پرسیجن
        /// </summary>
        /// <param name="Code"></param>
        /// <param name="Date"></param>
        /// <param name="UserName"></param>
        /// <param name="Test"></param>
        /// <param name="Status"></param>
        /// <param name="tvalue"></param>
        /// <param name="Code2"></param>
        /// <returns></returns>
        public static bool PercisionUpdate(string Code, string Date, string UserName, string Status, string Test, string Error, string[] tvalue, string Code2)
        {
            // GetLabCode appears twice: once as the new lab code and once, with Code2, as the key
            // of the row being changed.
            return percision.Update(UserGetOnlineUser(), Code, GetLabCode(), Date, UserName, Status, Test, Error, tvalue, Code2,GetLabCode());
        }
        /// <summary>
        /// حذف پرسیجن
        /// </summary>
        /// <param name="Code2"></param>
        /// <returns></returns>
        public static bool PercisionDelete(string Code2)
        {
            return percision.Delete(UserGetOnlineUser(), Code2, GetLabCode());
        }

        /// <summary>
        /// دریافت لیست پرسیجن
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet PercisionGetAllList()
        {
            return percision.GetAllList(UserGetOnlineUser(), getWhere());
        }
        /// <summary>
        /// LabCode comes from the caller, not from GetLabCode.
        /// </summary>
        public static System.Data.DataSet PercisionGetAllListValue(string Percisioncode, string LabCode, string Date)
        {
            return percision.GetAllListValue(UserGetOnlineUser(), Percisioncode, LabCode, Date);
        }
        /// <summary>
        /// دریافت اطلاعات پرسیجن
        /// </summary>
        /// <param name="Code2"></param>
        /// <param name="LabCode2"></param>
        /// <returns></returns>
        public static System.Data.DataSet PercisionGetKhastList(string Code2, string LabCode2)
        {
            return percision.GetKhastList(UserGetOnlineUser(), Code2, LabCode2);
        }
        /// <summary>
        /// دریافت کد سند بعدی
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        public static string PercisionGetNextCode(string Id)
        {
            // Mirrors tbrittinGetNextCode step for step. It uses "36" instead of "35" in the
            // restart value and reserves under "Percision", so for lab 12 the restart is the year
            // followed by 361200001.
            string Code = percision.GetNextCode(GetLabCode());

            if (RezervCode(Code, "Percision", Id))
            {
                if (CheckCodey(Code))
                {
                    return Code;
                }
                else
                {
                    Code = GetYear(GetDateTimeNow()) + "36" + GetLabCode() + "00001";
                    return Code;
                }
            }
            else
            {
                while (true)
                {

                    try
                    {
                        // Parsing as Int64 limits codes to 19 digits. Longer or non-numeric codes
                        // end the loop in the catch.
                        Code = (System.Convert.ToInt64(Code) + 1).ToString();
                        if (!CheckCodey(Code))
                        {
                            Code = GetYear(GetDateTimeNow()) + "36" + GetLabCode() + "00001"; ;
                        }
                    }
                    catch
                    {
                        if (!CheckCodey(Code))
                        {
                            Code = GetYear(GetDateTimeNow()) + "36" + GetLabCode() + "00001"; ;
                        }
                        return Code;
                    }
                    if (RezervCode(Code, "Percision", Id))
                    {
                        break;
                    }
                }
            }
            if (!CheckCodey(Code))
            {
                Code = GetYear(GetDateTimeNow()) + "36" + GetLabCode() + "00001";
            }
            return Code;
        }
        /// <summary>
        /// وجود پرسیجن
        /// </summary>
        /// <param name="Code2"></param>
        /// <param name="LabCode2"></param>
        /// <returns></returns>
        public static bool IsPercision(string Code2, string LabCode2)
        {
            return percision.IsPercision(Code2, LabCode2);
        }
        #endregion
        #endregion

        #region InsForm 

        /// <summary>
        /// افزودن فرم جدید
        /// </summary>
        /// <param name="Code"></param>
        /// <param name="FormName"></param>
        /// <param name="FormCode"></param>
        /// <param name="Language"></param>
        /// <returns></returns>
        public static bool InsformInsert(string Code, string FormName, string FormCode, string Language)
        {
            // The current lab code is stored with each form. Update and Delete also pass it.
            return insform.Insert(UserGetOnlineUser(), Code, GetLabCode(), FormName, FormCode, Language);
        }
        /// <summary>
        /// بروزرسانی فرم
        /// </summary>
        /// <param name="Code"></param>
        /// <param name="FormCode"></param>
        /// <param name="Language"></param>
        /// <param name="Code2"></param>
        /// <returns></returns>
        public static bool InsformUpdate(string Code, string FormName, string FormCode, string Language, string Code2)
        {
            return insform.Update(UserGetOnlineUser(), Code, GetLabCode(), FormName, FormCode, Language, Code2);
        }
        /// <summary>
        /// حذف فرم
        /// </summary>
        /// <param name="Code"></param>
        /// <returns></returns>
        public static bool InsformDelete(string Code)
        {
            return insform.Delete(UserGetOnlineUser(), Code, GetLabCode());
        }

        /// <summary>
        /// دریافت لیست فرم های زبان
        /// </summary>
        /// <param name="Language"></param>
        /// <returns></returns>
        public static System.Data.DataSet InsformGetAllListByLanguage(string Language)
        {
            // Lists forms by language without a lab code, unlike insert, update and delete.
            return insform.GetAllListByLanguage(UserGetOnlineUser(), Language);
        }
        /// <summary>
        /// دریافت اطلاعات فرم
        /// </summary>
        /// <param name="Code"></param>
        /// <returns></returns>
        public static System.Data.DataSet InsformGetKhastList(string Code)
        {
            return insform.GetKhastList(UserGetOnlineUser(), Code);
        }
        /// <summary>
        /// دریافت کد سند بعدی
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        public static string InsformGetNextCode(string Id)
        {
            // The form sequence has no year or type prefix. The restart value is lab code + "001",
            // tested with CheckCode instead of CheckCodey. For lab 12 the restart is 12001, and a
            // refused restart moves on to 12002.
            string Code = insform.GetNextCode();

            if (RezervCode(Code, "Insform", Id))
            {
                if (CheckCode(Code))
                {
                    return Code;
                }
                else
                {
                    Code = GetLabCode() + "001";
                    return Code;
                }
            }
            else
            {
                while (true)
                {

                    try
                    {
                        // Non-numeric or overflowing codes leave the loop through the catch, which
                        // returns after one CheckCode test.
                        Code = (System.Convert.ToInt64(Code) + 1).ToString();
                        if (!CheckCode(Code))
                        {
                            Code = GetLabCode() + "001"; ;
                        }
                    }
                    catch
                    {
                        if (!CheckCode(Code))
                        {
                            Code = GetLabCode() + "001"; ;
                        }
                        return Code;
                    }
                    if (RezervCode(Code, "Insform", Id))
                    {
                        break;
                    }
                }
            }
            if (!CheckCode(Code))
            {
                Code = GetLabCode() + "001";
            }
            return Code;
        }
        /// <summary>
        /// پیدا کردن یک فرم
        /// </summary>
        /// <param name="Code"></param>
        /// <returns></returns>
        public static bool IsInsform(string Code)
        {
            return insform.IsInsForm(Code);
        }
        #endregion

        #region InsType
        /// <summary>
        /// افزودن دستگاه جدید به دستگاه ها
        /// </summary>
        /// <param name="Code"></param>
        /// <param name="NameFa"></param>
        /// <param name="NameEn"></param>
        /// <param name="FormFa"></param>
        /// <param name="FormEn"></param>
        /// <returns></returns>
        public static bool InsTypeInsert(string Code, string NameFa, string NameEn, string FormFa, string FormEn)
        {
            // The current lab code is stored with each instrument type.
            return InsType.Insert(UserGetOnlineUser(), Code, GetLabCode(), NameFa, NameEn, FormFa, FormEn);
        }
        /// <summary>
        /// بروزرسانی دستگاه های موجود
        /// </summary>
        /// <param name="Code"></param>
        /// <param name="NameFa"></param>
        /// <param name="NameEn"></param>
        /// <param name="FormFa"></param>
        /// <param name="FormEn"></param>
        /// <param name="Code2"></param>
        /// <returns></returns>
        public static bool InsTypeUpdate(string Code, string NameFa, string NameEn, string FormFa, string FormEn, string Code2)
        {
            return InsType.Update(UserGetOnlineUser(), Code, GetLabCode(), NameFa, NameEn, FormFa, FormEn, Code2);
        }
        /// <summary>
        /// حذف دستگاه
        /// </summary>
        /// <param name="Code"></param>
        /// <returns></returns>
        public static bool InsTypeDelete(string Code)
        {
            return InsType.Delete(UserGetOnlineUser(), Code, GetLabCode());
        }
        /// <summary>
        /// دریافت لیست دستگاه ها
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet InsTypeGetAllList()
        {
            // Lists all types without a lab code, unlike the write calls above.
            return InsType.GetAllList(UserGetOnlineUser());
        }
        /// <summary>
        /// دریافت اطلاعات دستگاه
        /// </summary>
        /// <param name="Code"></param>
        /// <returns></returns>
        public static System.Data.DataSet InsTypeGetKhastList(string Code)
        {
            return InsType.GetKhastList(UserGetOnlineUser(), Code);
        }
        /// <summary>
        /// دریافت کد فرم دستگاه جاری
        /// </summary>
        /// <param name="Code"></param>
        /// <returns></returns>
        public static string InsTypeGetFormCode(string Code)
        {
            return InsType.GetFormCode(UserGetOnlineUser(), Code);
        }
        /// <summary>
        /// دریافت کد نوع دستگاه بعدی
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        public static string InsTypeGetNextCode(string Id)
        {
            // Same shape as InsformGetNextCode, reserved under "InsType", with the same lab code +
            // "001" restart.
            string Code = InsType.GetNextCode();

            if (RezervCode(Code, "InsType", Id))
            {
                if (CheckCode(Code))
                {
                    return Code;
                }
                else
                {
                    Code = GetLabCode() + "001";
                    return Code;
                }
            }
            else
            {
                while (true)
                {

                    try
                    {
                        // Int64 parsing limits codes to 19 digits. Anything else ends the loop in
                        // the catch.
                        Code = (System.Convert.ToInt64(Code) + 1).ToString();
                        if (!CheckCode(Code))
                        {
                            Code = GetLabCode() + "001"; ;
                        }
                    }
                    catch
                    {
                        if (!CheckCode(Code))
                        {
                            Code = GetLabCode() + "001"; ;
                        }
                        return Code;
                    }
                    if (RezervCode(Code, "InsType", Id))
                    {
                        break;
                    }
                }
            }
            // A code reached through the loop gets one more CheckCode test before it is returned.
            if (!CheckCode(Code))
            {
                Code = GetLabCode() + "001";
            }
            return Code;
        }
        /// <summary>
        /// پیدا کردن یک نوع دستگاه
        /// </summary>
        /// <param name="Code"></param>
        /// <returns></returns>
        public static bool IsInsType(string Code)
        {
            return InsType.IsInsType(Code);
        }

        #endregion
    }
}
