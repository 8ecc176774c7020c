using System;
using AlertClass;

namespace Facad
{
    public static partial class Facad
    {
        #region Cmpnay
        /// <summary>
        /// Each business object here is built on the first use of its property, not when Facad is
        /// first touched.
        /// </summary>
        static readonly System.Lazy<BLCompany.company> _blcompany = new System.Lazy<BLCompany.company>(() => new BLCompany.company());
        static BLCompany.company blcompany => _blcompany.Value;

        /// <summary>
        /// افزودن شرکت جدید
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="Name"></param>
        /// <param name="Address"></param>
        /// <param name="Tel"></param>
        /// <param name="Type"></param>
        /// <returns></returns>
        public static bool companyInsert(string ID, string Name, string Address, string Tel, string Type)
        {
            return blcompany.Insert(UserGetOnlineUser(), ID, Name, Address, Tel, Type);
        }
        /// <summary>
        /// بروزرسانی شرکت
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="Name"></param>
        /// <param name="Address"></param>
        /// <param name="Tel"></param>
        /// <param name="Type"></param>
        /// <param name="ID2"></param>
        /// <returns></returns>
        public static bool companyUpdate(string ID, string Name, string Address, string Tel, string Type, string ID2)
        {
            return blcompany.Update(UserGetOnlineUser(), ID, Name, Address, Tel, Type, ID2);
        }
        /// <summary>
        /// حذف شرکت
        /// </summary>
        /// <param name="ID2"></param>
        /// <returns></returns>
        public static bool companyDelete(string ID2)
        {
            return blcompany.Delete(UserGetOnlineUser(), ID2);
        }
        /// <summary>
        /// دریافت لیست شرکت ها
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet companyGetAllList(string cmpType, string test)
        {
            return blcompany.GetAllList(cmpType);
        }
        /// <summary>
        /// دریافت اطلاعات شرکت
        /// </summary>
        /// <param name="ID2"></param>
        /// <returns></returns>
        public static System.Data.DataSet companyGetKhastList(string ID2)
        {
            return blcompany.GetKhastList(UserGetOnlineUser(), ID2);
        }
        /// <summary>
        /// دریافت کد یکتای بعدی
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        public static string companyGetNextCode(string Id)
        {
            // The candidate from GetNextCode is returned only once RezervCode accepts it under
            // "Company" for this Id. When it is refused, the value is incremented until a
            // reservation succeeds. Any step that fails CheckCode restarts from "47" + lab code +
            // "001". With lab code 12 the restart value is 4712001, and a refused restart moves on
            // to 4712002.
            string Code = blcompany.GetNextCode();

            if (RezervCode(Code, "Company", Id))
            {
                if (CheckCode(Code))
                {
                    return Code;
                }
                else
                {
                    // Used when the reserved code does not pass CheckCode.
                    Code = "47" + GetLabCode() + "001";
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
                        // Int64.MaxValue (19 digits). The catch then returns the current code
                        // without another reservation attempt.
                        Code = (System.Convert.ToInt64(Code) + 1).ToString();
                        if (!CheckCode(Code))
                        {
                            Code = "47" + GetLabCode() + "001"; ;
                        }
                    }
                    catch
                    {
                        // On a parse failure the code is checked once and the loop is left at
                        // once.
                        if (!CheckCode(Code))
                        {
                            Code = "47" + GetLabCode() + "001"; ;
                        }
                        return Code;
                    }
                    if (RezervCode(Code, "Company", Id))
                    {
                        break;
                    }
                }
            }
            // A code reached through the loop is checked once more before it is returned.
            if (!CheckCode(Code))
            {
                Code = "47" + GetLabCode() + "001";
            }
            return Code;
        }
        /// <summary>
        /// شرکت وجود دارد ؟
        /// </summary>
        /// <param name="ID2"></param>
        /// <returns></returns>
        public static bool Iscompany(string ID2)
        {
            return blcompany.Iscompany(ID2);
        }
        #endregion
        #region Maintenance

        static readonly System.Lazy<BLCompany.Maintenance> _maintenance = new System.Lazy<BLCompany.Maintenance>(() => new BLCompany.Maintenance());
        static BLCompany.Maintenance maintenance => _maintenance.Value;

        /// <summary>
        /// افزودن قرار داد تعمیر و نگه داری
        /// </summary>
        /// <param name="id"></param>
        /// <param name="CompanyId"></param>
        /// <param name="CompnayInsId"></param>
        /// <param name="des"></param>
        /// <returns></returns>
        public static bool MaintenanceInsert(string id, string CompanyId, string CompnayInsId, string[] des)
        {
            return maintenance.Insert(UserGetOnlineUser(), id, CompanyId, CompnayInsId, des);
        }
        /// <summary>
        /// بروزرسانی قرار داد تعمیر و نگه داری
        /// </summary>
        /// <param name="id"></param>
        /// <param name="CompanyId"></param>
        /// <param name="des"></param>
        /// <param name="CompnayInsId"></param>
        /// <param name="id2"></param>
        /// <returns></returns>
        public static bool MaintenanceUpdate(string id, string CompanyId, string[] des, string CompnayInsId, string id2)
        {
            return maintenance.Update(UserGetOnlineUser(), id, CompanyId, des, CompnayInsId, id2);
        }
        /// <summary>
        /// حذف قرار داد تعمیر و نگه داری
        /// </summary>
        /// <param name="id2"></param>
        /// <returns></returns>
        public static bool MaintenanceDelete(string id2)
        {
            return maintenance.Delete(UserGetOnlineUser(), id2);
        }
        /// <summary>
        /// دریافت لیست قرار داد های تعمیر و نگه داری
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet MaintenanceGetAllList()
        {
            return maintenance.GetAllList(UserGetOnlineUser());
        }
        /// <summary>
        /// دریافت اطلاعات قرار داد تعمیر و نگه داری
        /// </summary>
        /// <param name="id2"></param>
        /// <returns></returns>
        public static System.Data.DataSet MaintenanceGetKhastList(string id2)
        {
            return maintenance.GetKhastList(id2);
        }
        /// <summary>
        /// دریافت اطلاعات قرار داد تعمیر و نگه داری
        /// </summary>
        /// <param name="CompanyId"></param>
        /// <param name="CompnayInsId"></param>
        /// <returns></returns>
        public static System.Data.DataSet MaintenanceGetKhastList(string CompanyId, string CompnayInsId)
        {
            return maintenance.GetKhastList(CompanyId, CompnayInsId);
        }
        /// <summary>
        /// دریافت کد یکتای بعدی
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        public static string MaintenanceGetNextCode(string Id)
        {
            // A "0" from GetNextCode becomes lab code + "00001", so lab 12 gives 1200001. The
            // substitution applies only while the value is still "0"; a value reached by
            // incrementing, such as "1", is returned as is. Nothing here calls CheckCode, so any
            // numeric value is accepted.
            string Code = maintenance.GetNextCode();

            if (RezervCode(Code, "Maintenance", Id))
            {
                if (Code == "0")
                {
                    Code = GetLabCode() + "00001";
                }
                return Code;
            }
            else
            {
                while (true)
                {
                    try
                    {
                        // Non-numeric or overflowing codes end the loop and return the current
                        // value.
                        Code = (System.Convert.ToInt64(Code) + 1).ToString();
                    }
                    catch
                    {
                        return Code;
                    }
                    if (RezervCode(Code, "Maintenance", Id))
                    {
                        break;
                    }
                }
            }
            if (Code == "0")
            {
                Code = GetLabCode() + "00001";
            }

            return Code;
        }
        /// <summary>
        /// قرار داد تعمیر و نگه داری وجود دارد ؟
        /// </summary>
        /// <param name="id2"></param>
        /// <returns></returns>
        public static bool IsMaintenance(string id2)
        {
            return maintenance.IsMaintenance(id2);
        }
        #endregion
        #region CompanyIns

        static readonly System.Lazy<BLCompany.CompanyIns> _companyins = new System.Lazy<BLCompany.CompanyIns>(() => new BLCompany.CompanyIns());
        static BLCompany.CompanyIns companyins => _companyins.Value;

        /// <summary>
        /// افزودن دستگاه جدید برای شرکت ها
        /// </summary>
        /// <param name="Id"></param>
        /// <param name="CompanyId"></param>
        /// <param name="InsName"></param>
        /// <returns></returns>
        public static bool CompanyInsInsert(string Id, string CompanyId, string InsName)
        {
            return companyins.Insert(UserGetOnlineUser(), Id, CompanyId, InsName);
        }
        /// <summary>
        /// بروزرسانی دستگاه شرکت
        /// </summary>
        /// <param name="Id"></param>
        /// <param name="CompanyId"></param>
        /// <param name="InsName"></param>
        /// <param name="Id2"></param>
        /// <returns></returns>
        public static bool CompanyInsUpdate(string Id, string CompanyId, string InsName, string Id2)
        {
            return companyins.Update(UserGetOnlineUser(), Id, CompanyId, InsName, Id2);
        }
        /// <summary>
        /// حذف دستگاه شرکت
        /// </summary>
        /// <param name="Id2"></param>
        /// <returns></returns>
        public static bool CompanyInsDelete(string Id2)
        {
            return companyins.Delete(UserGetOnlineUser(), Id2);
        }
        /// <summary>
        /// دریافت لیست دستگاه های شرکت ها
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet CompanyInsGetAllList()
        {
            return companyins.GetAllList();
        }
        /// <summary>
        /// دریافت لیست دستگاه های یک شرکت
        /// </summary>
        /// <param name="CompanyCode"></param>
        /// <returns></returns>
        public static System.Data.DataSet CompanyInsGetAllList(string CompanyCode)
        {
            return companyins.GetAllList(CompanyCode);
        }
        /// <summary>
        /// دریافت اطلاعات دستگاه ثبت شده
        /// </summary>
        /// <param name="Id2"></param>
        /// <returns></returns>
        public static System.Data.DataSet CompanyInsGetKhastList(string Id2)
        {
            return companyins.GetKhastList(UserGetOnlineUser(), Id2);
        }
        /// <summary>
        /// دریافت کد یکتای بعدی
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        public static string CompanyInsGetNextCode(string Id)
        {
            // Same reservation loop as MaintenanceGetNextCode, keyed "CompanyIns", with the same
            // "0" substitution and no CheckCode step.
            string Code = companyins.GetNextCode();

            if (RezervCode(Code, "CompanyIns", Id))
            {
                if (Code == "0")
                {
                    Code = GetLabCode() + "00001";
                }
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
                    // The loop ends only when RezervCode accepts the current value.
                    if (RezervCode(Code, "CompanyIns", Id))
                    {
                        break;
                    }
                }
            }
            if (Code == "0")
            {
                Code = GetLabCode() + "00001";
            }

            return Code;
        }
        /// <summary>
        /// دستگاه شرکت وجود دارد ؟
        /// </summary>
        /// <param name="Id2"></param>
        /// <returns></returns>
        public static bool IsCompanyIns(string Id2)
        {
            return companyins.IsCompanyIns(Id2);
        }
        #endregion
        #region Maintenance_Describtion

        static readonly System.Lazy<BLCompany.MaintenanceDescribtion> _maintenancedes = new System.Lazy<BLCompany.MaintenanceDescribtion>(() => new BLCompany.MaintenanceDescribtion());
        static BLCompany.MaintenanceDescribtion maintenancedes => _maintenancedes.Value;

        /// <summary>
        /// افزودن تعریف تعمیر و نگه داری
        /// </summary>
        /// <param name="id"></param>
        /// <param name="MaintenanceID"></param>
        /// <param name="Title"></param>
        /// <param name="PeriodId"></param>
        /// <param name="Question"></param>
        /// <param name="AgreeText"></param>
        /// <param name="Describtion"></param>
        /// <returns></returns>
        public static bool MaintenanceDescribtionInsert(string id, string MaintenanceID, string Title, string PeriodId, string Question, string AgreeText, string Describtion)
        {
            return maintenancedes.Insert(UserGetOnlineUser(), id, MaintenanceID, Title, PeriodId, Question, AgreeText, Describtion);
        }
        /// <summary>
        /// حذف تعریف تعمیر و نگه داری
        /// </summary>
        /// <param name="id2"></param>
        /// <param name="MaintenanceID"></param>
        /// <returns></returns>
        public static bool MaintenanceDescribtionDelete(string id2, string MaintenanceID)
        {
            return maintenancedes.Delete(UserGetOnlineUser(), id2, MaintenanceID);
        }
        #endregion
        #region MaintenanceLabInfo

        static readonly System.Lazy<BLCompany.MaintenanceLAbInfo> _maintenancelabinfo = new System.Lazy<BLCompany.MaintenanceLAbInfo>(() => new BLCompany.MaintenanceLAbInfo());
        static BLCompany.MaintenanceLAbInfo maintenancelabinfo => _maintenancelabinfo.Value;

        /// <summary>
        /// افزودن گزراش تعمیر و نگه داری
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="MantenanceID"></param>
        /// <param name="LabInsID"></param>
        /// <param name="des"></param>
        /// <returns></returns>
        public static bool MaintenanceLabInfoInsert(string ID, string MantenanceID, string LabInsID, string[] des)
        {
            // The current lab code is passed with each report, so inserts, updates, deletes and
            // the ByIns lookups below all work within the lab from GetLabCode.
            return maintenancelabinfo.Insert(UserGetOnlineUser(), ID, GetLabCode(), MantenanceID, LabInsID, des);
        }
        /// <summary>
        /// بروزرسانی گزراش تعمیر و نگه داری
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="MantenanceID"></param>
        /// <param name="LabInsID"></param>
        /// <param name="des"></param>
        /// <param name="ID2"></param>
        /// <returns></returns>
        public static bool MaintenanceLabInfoUpdate(string ID, string MantenanceID, string LabInsID, string[] des, string ID2)
        {
            // GetLabCode appears twice: once as the new lab code and once, with ID2, as the key of
            // the row being changed.
            return maintenancelabinfo.Update(UserGetOnlineUser(), ID, GetLabCode(), MantenanceID, LabInsID, des, ID2, GetLabCode());
        }
        /// <summary>
        /// حذف گزراش تعمیر و نگه داری
        /// </summary>
        /// <param name="ID2"></param>
        /// <returns></returns>
        public static bool MaintenanceLabInfoDelete(string ID2)
        {
            return maintenancelabinfo.Delete(UserGetOnlineUser(), ID2, GetLabCode());
        }
        /// <summary>
        /// دریافت کد یکتای بعدی
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        public static string MaintenanceLabInfoGetNextCode(string Id)
        {
            // Same reservation loop, keyed "MaintenanceLabInfo". The "0" substitution uses the
            // current lab code, e.g. 1200001 for lab 12.
            string Code = maintenancelabinfo.GetNextCode();

            if (RezervCode(Code, "MaintenanceLabInfo", Id))
            {
                if (Code == "0")
                {
                    Code = GetLabCode() + "00001";
                }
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
                    if (RezervCode(Code, "MaintenanceLabInfo", Id))
                    {
                        break;
                    }
                }
            }
            if (Code == "0")
            {
                Code = GetLabCode() + "00001";
            }

            return Code;
        }
        /// <summary>
        /// گزراش تعمیر و نگه داری وجود دارد ؟
        /// </summary>
        /// <param name="ID2"></param>
        /// <param name="LabCode2"></param>
        /// <returns></returns>
        public static bool IsMaintenanceLabInfo(string ID2, string LabCode2)
        {
            // The lab code is supplied by the caller here and is not forced to the current lab.
            return maintenancelabinfo.IsMaintenanceLabInfo(ID2, LabCode2);
        }
        /// <summary>
        /// دریافت اطلاعات گزارش تعمیر و نگه داری
        /// </summary>
        /// <param name="InsID2"></param>
        /// <param name="MaintenanceID2"></param>
        /// <returns></returns>
        public static System.Data.DataSet MaintenanceLAbInfoGetKhastListByIns(string InsID2, string MaintenanceID2)
        {
            return maintenancelabinfo.GetKhastListByIns(GetLabCode(), InsID2, MaintenanceID2);
        }
        /// <summary>
        /// دریافت اطلاعات گزارش تعمیر و نگه داری
        /// </summary>
        /// <param name="InsID2"></param>
        /// <returns></returns>
        public static System.Data.DataSet MaintenanceLAbInfoGetKhastListByIns(string InsID2)
        {
            return maintenancelabinfo.GetKhastListByIns(GetLabCode(), InsID2);
        }

        #endregion
    }
}
