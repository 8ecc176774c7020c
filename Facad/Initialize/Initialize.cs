using System;
using System.Data;
using System.IO;

namespace Initialize
{
    /// <summary>
    /// نگهداری کدهای آزمایشگاه و وضعیت ثبت نام (رمز شده در init.dmc) و اتصال اولیه پایگاه داده
    /// رکورد: County|Lab|University|Province|Rate|UpdateLastID|Reg|regInfo|UPVer|DBVer
    /// </summary>
    public class Initialize
    {
        /// <summary>
        /// Relative, so it resolves against the current directory, unlike HeaderFile which sits
        /// beside the assembly.
        /// </summary>
        const string DataFile = "init.dmc";
        static readonly string HeaderFile = Path.Combine(Path.GetDirectoryName(typeof(Initialize).Assembly.Location), "header.dmc");
        // An installation that was never activated: laboratory 1000, one lab (rate 4), not registered.
        const string NewInstall = "0|1000|0|0|4|0|False||1.0.0.0|2.0.0.0";

        public bool DataBaseInit(string value)
        {
            // Empty input only rechecks the existing connection.
            if (string.IsNullOrWhiteSpace(value))
                return DLSQLC.DLSQLC.CheckConection();
            return DLSQLC.DLSQLC.init(value) && DLSQLC.DLSQLC.CheckConection();
        }

        public string GetData()
        {
            try
            {
                if (!File.Exists(DataFile))
                    return NewInstall;
                // Any read or decrypt failure returns the literal "false", not NewInstall, so
                // callers must check for it.
                return EnDy.Encrypt_CLS.Decrypt_Text(File.ReadAllText(DataFile).Trim(), global::Facad.Facad.Key);
            }
            catch
            {
                return "false";
            }
        }

        public bool SetData(string value)
        {
            try
            {
                // Written as given, so callers must pass text already encrypted with the key
                // GetData decrypts with.
                File.WriteAllText(DataFile, value);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// سربرگ ستون‌ها از header.dmc: هر سطر NAME=عنوان|عرض|نمایش|حداقل سطح
        /// </summary>
        public DataSet SetHeader()
        {
            DataSet ds = new DataSet();
            DataTable table = ds.Tables.Add("Header");
            table.Columns.Add("NAME");
            table.Columns.Add("VALUE");
            if (File.Exists(HeaderFile))
            {
                foreach (string line in File.ReadAllLines(HeaderFile))
                {
                    int i = line.IndexOf('=');
                    // Skips lines without '=' or with an empty name; later '=' characters stay in
                    // the value.
                    if (i > 0)
                        table.Rows.Add(line.Substring(0, i).Trim(), line.Substring(i + 1).Trim());
                }
            }
            return ds;
        }
    }
}
