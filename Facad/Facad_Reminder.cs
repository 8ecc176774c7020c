/*
 * Exposes work groups (their codes and names, their member personnel with a position text) and
 * reminder appointments. It passes the session user and a lab scope to the business objects, which
 * are built on first access. Lab codes come either from the caller or from the loaded profile,
 * depending on the call.
 */
using System;
using System.Collections.Generic;
using AlertClass;

namespace Facad
{
    public static partial class Facad
    {
        #region workgroup 
        static readonly System.Lazy<BlWorkGroup.WorkGroup> _wg = new System.Lazy<BlWorkGroup.WorkGroup>(() => new BlWorkGroup.WorkGroup());
        static BlWorkGroup.WorkGroup wg => _wg.Value;

        public static System.Data.DataSet workgroupGetAllList()
        {
          
                // The scope clause from getWhere follows the profile rate: university, county, all
                // labs, or the current lab.
                return wg.GetAllList(UserGetOnlineUser(), getWhere());

            
        }
        public static List<string> GetWorkGroupPersonelListByName(string workGroupNameList)
        {
            // Resolves personnel for the given group names within the current lab and returns them
            // as a string list.
            return wg.GetWorkGroupPersonelListByName(workGroupNameList,GetLabCode());
        }
        public static System.Data.DataSet workgroupGetAllList(string labcode)
        {


            // Builds its own lab filter instead of using getWhere. SqlQuote doubles single quotes,
            // so O'Lab becomes O''Lab inside the literal.
            return wg.GetAllList(UserGetOnlineUser(), "where Laboratory_Code = N'" + SqlQuote(labcode) + "'");


        }
        public static string workgroupGetCodebyName(string name ,string LabCode2)
        {

            string labcode = LabCode2;

            // A rate of "4", or an empty lab argument, replaces the caller's lab with the current
            // lab from the profile.
            if (GetLabRate() == "4" || LabCode2 == "")
            {
                labcode = GetLabCode();
            }

            return wg.GetCodebyName(name,labcode);
        }
        public static bool IsWorkGroup(string code, string labCode)
        {
            return wg.Isworkgroup(code, labCode);
        }

        #region کارگروه
        public static bool WorkGroupInsert(string code, string labCode, string name)
        {
            // A new group is created with an empty member array. Members are added afterwards with
            // WorkGroupPersonelInsert.
            return wg.Insert(UserGetOnlineUser(), code, labCode, name, new string[0]);
        }
        public static bool WorkGroupUpdate(string code, string labCode, string name,string codeKey)
        {
            return wg.Update(UserGetOnlineUser(), code, labCode, name, codeKey);
        }

        public static bool WorkGroupDeleteLogical(string code,string labCode)
        {
            return wg.DeleteLogical(UserGetOnlineUser(), code, labCode);
        }
        #endregion

        #region کارگروه پرسنل
        public static System.Data.DataSet WorkGroupGetPersonelList(string workGroupCode, string labCode)
        {
            return wg.GetWorkGroupPlist(workGroupCode, labCode);
        }
        public static System.Data.DataSet WorkGroupGetPersonelCodes(string workGroupCode, string labCode)
        {
            return wg.GetWorkGroupPersonelCodes(workGroupCode, labCode);
        }

        public static bool WorkGroupPersonelInsert(string workGroupCode, string pcode, string labCode, string semat)
        {
            // A null position text is sent as an empty string.
            return wg.InsertWGPersonel(UserGetOnlineUser(), workGroupCode, pcode, labCode, semat ?? "");
        }

        public static bool WorkGroupPersonelUpdate(string workGroupCode, string pcode, string labCode, string semat)
        {
            // The same group, personnel and lab values are passed both as new values and as keys,
            // so only the position text can change.
            return wg.UpdateWGPersonel(UserGetOnlineUser(), workGroupCode, pcode, labCode, semat ?? "", labCode, pcode, workGroupCode);
        }
        public static bool WorkGroupPersonelDelete(string workGroupCode, string pcode, string labCode)
        {
            return wg.DeleteWGPersonel(UserGetOnlineUser(), labCode, pcode, workGroupCode);
        }
        public static bool WorkGroupPersonelDeleteAll( string workGroupCode, string labCode)
        {
            // The overload without a personnel code, applied to the whole group in that lab.
            return wg.DeleteWGPersonel(UserGetOnlineUser(), labCode, workGroupCode);
        }
        #endregion


        #endregion
        #region ReminderNotification
        static readonly System.Lazy<BLReminder.BLReminder> _reminder = new System.Lazy<BLReminder.BLReminder>(() => new BLReminder.BLReminder());
        static BLReminder.BLReminder reminder => _reminder.Value;

        /// <summary>
        /// دریافت نوبت بر اساس شماره سورس
        /// </summary>
        /// <param name="SourceID"></param>
        /// <returns></returns>
        public static System.Data.DataSet ReminderGetAppointmentbySourceId(string SourceID)
        {
            // Looks appointments up by their source id, with no user or lab argument.
            return reminder.GetAppointmentbySourceId(SourceID);
        }

        /// <summary>
        /// دریافت نوبت بر اساس شماره ای دی 
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public static System.Data.DataSet ReminderGetAppointmentbyId(string ID)
        {
            return reminder.GetAppointmentbyId(ID);
        }
       
        
        #endregion
    }
}
