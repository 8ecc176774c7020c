/*
 * Manages company records that are stored as rows of the laboratory table. Insert, Update and
 * Delete are passed on to BLLaboratory with fixed filler arguments, while reads query the
 * laboratory table directly through DLSQLC.sqlselect. Query failures are swallowed and come back
 * as a null DataSet or false. GetNextCode scans the rows returned by the private fixed-type
 * GetAllList to pick a new code.
 */
using System;
using System.Data;
using System.Data.SqlClient;


namespace BLCompany
{
  public  class company
    {
        SqlCommand[] command;
        private string eventname = "";
        BLLaboratory.BLLaboratory lab = new BLLaboratory.BLLaboratory();
        public company()
        {
            eventname = "";
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal, e.g. O'Hara
        /// becomes O''Hara; null stays null and concatenates as an empty string.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        public bool Insert(string OnlineUser, string ID, string Name, string Address, string Tel,string Type)
        {
            // The remaining BLLaboratory parameters are filled with the constants shown, and its
            // result is returned unchanged.
            return lab.Insert(OnlineUser, ID, "0", "0", "0", Name, "4", "", "", "", "", "", Tel, Address, true, Type);
        }
        public bool Update(string OnlineUser, string ID, string Name, string Address, string Tel, string Type, string ID2)
        {
            return lab.Update(OnlineUser, ID, "0", "0", "0", Name, "4", "", "", "", "", "", Tel, Address, Type, ID2);

        }
        public bool Delete(string OnlineUser, string ID2)
        {
            return lab.Delete(OnlineUser, ID2);
        }
        public DataSet GetAllList(string cmpType)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM laboratory where Laboratory_Type = N'" + SqlText(cmpType) + "'");
            }
            catch { return null; }
        }
        private DataSet GetAllList()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM laboratory where Laboratory_Type=N'شرکت'");
            }
            catch { return null; }
        }
        public DataSet GetKhastList(string OnlineUser, string ID2)
        {
           
                try
                {
                    eventname = "گزارش کارمندی به کد:" + ID2.ToString();
                    return DLSQLC.DLSQLC.sqlselect("SELECT * FROM laboratory Where (Laboratory_Code='" + SqlText(ID2) + "')");
                }
                catch
                { return null; }
          
        }
        private DataSet GetKhastList( string ID2)
        {
           
                try
                {
                    return DLSQLC.DLSQLC.sqlselect("SELECT * FROM laboratory Where (Laboratory_Code='" + SqlText(ID2) + "')");
                }
                catch
                { return null; }

          
        }
       
       public string GetNextCode()
       {
           DataSet ds = GetAllList();
           long id = 0;
           // Keeps one more than the largest first-column value: codes 3, 7, 5 give 4, then 8,
           // then stay at 8, so "8" is returned. No rows give "0". Nothing is caught here, so a
           // non-integer value throws to the caller.
           for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
           {
               if (Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) >= id)
               {
                   id = Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) + 1;
               }
           }
           return id.ToString();
       }
       public bool Iscompany(string ID2)
       {
           try
           {
               // True only for exactly one matching row. Zero rows, duplicates, or a null DataSet
               // from a failed query (whose access throws and is caught) all give false.
               if (GetKhastList(ID2).Tables[0].Rows.Count == 1)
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

    }
}
