using System;
using System.Data;
using System.Windows.Forms;

namespace QcMain.Services
{
    /// <summary>
    /// عنوان و عرض ستون‌های گرید از SetHeader.
    /// </summary>
    internal static class QcGridHeaderHelper
    {
        public static void Apply(DataGridView grid, bool full, bool applyWidths = true)
        {
            if (grid == null)
                return;

            DataSet headerDs;
            try
            {
                headerDs = Facad.Facad.SetHeader();
            }
            catch
            {
                return;
            }

            if (headerDs == null || headerDs.Tables.Count == 0)
                return;

            string labRate = "4";
            try { labRate = Facad.Facad.GetLabRate(); } catch { }

            for (int i = 0; i < grid.Columns.Count; i++)
            {
                var col = grid.Columns[i];
                string key = string.IsNullOrEmpty(col.DataPropertyName) ? col.Name : col.DataPropertyName;
                try
                {
                    var rows = headerDs.Tables[0].Select("NAME='" + key.Replace("'", "''") + "'");
                    if (rows.Length == 0)
                        continue;

                    string[] d = rows[0].ItemArray[1].ToString().Split('|');
                    if (d.Length >= 1)
                        col.HeaderText = d[0];
                    int w;
                    if (applyWidths && d.Length >= 2 && int.TryParse(d[1], out w) && w > 0)
                        col.Width = w;
                    if (!full && d.Length >= 3 && d[2] == "0")
                        col.Visible = false;
                    int minRate;
                    if (d.Length >= 4 &&
                        int.TryParse(d[3], out minRate) &&
                        int.TryParse(labRate, out int lr) &&
                        minRate < lr)
                        col.Visible = false;
                }
                catch { }
            }
        }

        /// <summary>
        /// ستون‌های کاتالوگ تست (TestMetudeBias و …) در لیست تست نمایش داده نمی‌شوند.
        /// </summary>
        public static void HideTeaCatalogColumns(DataGridView grid)
        {
            if (grid == null || grid.Columns.Count == 0)
                return;

            string[] hideKeys =
            {
                "QCTest_Id",
                "QCTest_TestMetudeBias",
                "QCTest_TestMetudeCV",
                "QCTest_CVI",
                "QCTest_CVg",
                "QCTest_I",
                "QCTest_B",
                "QCCILATestInLab_StartDate",
                "QCCILATestInLab_EndDate",
                "QCTest_Cutoff",
                "QCTest_Unit",
                "QCTest_AbsPart",
                "QCTest_TeaPublished",
                "QCTest_Details"
            };

            for (int i = 0; i < hideKeys.Length; i++)
            {
                if (grid.Columns.Contains(hideKeys[i]))
                    grid.Columns[hideKeys[i]].Visible = false;
            }
        }
    }
}
