/*
 * Configures DataGridView columns from a header table and optionally attaches shared formatting
 * and painting handlers. Apply first rewires the static CellFormatting and RowPostPaint handlers
 * according to its flags. Unless useDataArrays is false, it then reads the DataSet from
 * Facad.Facad.SetHeader and sets header text, width and visibility per column. A lab rate from
 * Facad.Facad.GetLabRate decides which further columns are hidden. HideTeaCatalogColumns works on
 * its own and hides a fixed list of columns by name.
 */
using System;
using System.Data;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace QcMain.Services
{
    /// <summary>
    /// عنوان و عرض ستون‌های گرید از SetHeader.
    /// </summary>
    internal static class QcGridHeaderHelper
    {
        /// <param name="useDataArrays">عنوان، عرض و نمایش ستون‌ها از آرایه‌های SetHeader</param>
        /// <param name="datePersian">تاریخ‌های میلادی سلول‌ها به شمسی نمایش داده شوند</param>
        /// <param name="colorFilter">سلول‌های دارای عبارت فیلتر جستجو رنگی شوند</param>
        /// <param name="showRowNumbers">شماره ردیف در سرستون ردیف‌ها</param>
        /// <param name="useLocId">ستون‌های بالاتر از سطح آزمایشگاه (Rate) پنهان شوند</param>
        public static void Apply(DataGridView grid, bool full = false, bool applyWidths = true, bool useDataArrays = true,
            bool datePersian = false, bool colorFilter = false, bool showRowNumbers = false, bool useLocId = true)
        {
            if (grid == null)
                return;

            // Handlers are removed before being added, so calling Apply again on the same grid
            // never stacks duplicate subscriptions. Removing a handler that was never attached
            // does nothing.
            grid.CellFormatting -= FormatPersianDate;
            grid.CellFormatting -= ColorFilterMatch;
            grid.RowPostPaint -= PaintRowNumber;
            if (datePersian)
                grid.CellFormatting += FormatPersianDate;
            if (colorFilter)
                grid.CellFormatting += ColorFilterMatch;
            if (showRowNumbers)
            {
                // RowHeadersVisible is only ever set to true here. A later call with
                // showRowNumbers false detaches the painter but leaves the row header column
                // shown.
                grid.RowHeadersVisible = true;
                grid.RowPostPaint += PaintRowNumber;
            }
            if (!useDataArrays)
                return;

            DataSet headerDs;
            try
            {
                // If the header source throws, the columns are left as they are, although the
                // event handlers above have already been set.
                headerDs = Facad.Facad.SetHeader();
            }
            catch
            {
                return;
            }

            if (headerDs == null || headerDs.Tables.Count == 0)
                return;

            // If GetLabRate throws, "4" is kept as the lab rate for the comparison below.
            string labRate = "4";
            try { labRate = Facad.Facad.GetLabRate(); } catch { }

            // Columns with no matching header row are left unchanged.
            for (int i = 0; i < grid.Columns.Count; i++)
            {
                var col = grid.Columns[i];
                // Bound columns are looked up by DataPropertyName and unbound ones by Name.
                string key = string.IsNullOrEmpty(col.DataPropertyName) ? col.Name : col.DataPropertyName;
                try
                {
                    // Single quotes are doubled so the key stays a valid filter literal: a key
                    // O'Neil becomes NAME='O''Neil'. Only the first matching row is used, and an
                    // exception for one column skips only that column.
                    var rows = headerDs.Tables[0].Select("NAME='" + key.Replace("'", "''") + "'");
                    if (rows.Length == 0)
                        continue;

                    // Column 1 holds pipe-separated fields: header text, width, a visibility flag
                    // and a minimum rate. For "Glucose|120|1|3" with lab rate "4", the header
                    // becomes Glucose and the width 120. The flag keeps the column visible, but 3
                    // < 4 then hides it.
                    string[] d = rows[0].ItemArray[1].ToString().Split('|');
                    if (d.Length >= 1)
                        col.HeaderText = d[0];
                    int w;
                    if (applyWidths && d.Length >= 2 && int.TryParse(d[1], out w) && w > 0)
                        col.Width = w;
                    // full overrides only the "0" visibility flag; the rate rule below still hides
                    // columns when useLocId is true.
                    if (!full && d.Length >= 3 && d[2] == "0")
                        col.Visible = false;
                    int minRate;
                    if (useLocId && d.Length >= 4 &&
                        int.TryParse(d[3], out minRate) &&
                        int.TryParse(labRate, out int lr) &&
                        minRate < lr)
                        col.Visible = false;
                }
                catch { }
            }
        }

        private static void FormatPersianDate(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Only DateTime values are converted, and every other value keeps the grid's normal
            // formatting. Setting FormattingApplied marks the value as final, so the grid does not
            // apply its own format to it.
            if (!(e.Value is DateTime))
                return;
            e.Value = Facad.Facad.GetDateTimeNowFA((DateTime)e.Value);
            e.FormattingApplied = true;
        }

        private static void ColorFilterMatch(object sender, DataGridViewCellFormattingEventArgs e)
        {
            var view = ((DataGridView)sender).DataSource as DataView;
            // The term is the text inside the first LIKE '%...%' clause of the bound DataView's
            // RowFilter. With "Name LIKE '%glu%'", any cell containing "glu" in any case gets a
            // pale yellow background. Grids not bound to a DataView never match.
            Match term = Regex.Match(view != null ? view.RowFilter ?? "" : "", "LIKE '%(.+?)%'");
            if (term.Success && Convert.ToString(e.Value).IndexOf(term.Groups[1].Value, StringComparison.OrdinalIgnoreCase) >= 0)
                e.CellStyle.BackColor = Color.FromArgb(255, 243, 196);
        }

        private static void PaintRowNumber(object sender, DataGridViewRowPostPaintEventArgs e)
        {
            var grid = (DataGridView)sender;
            // In right-to-left layout the row header sits at the right edge of the row, so the
            // number's box starts RowHeadersWidth in from the right. Numbering is 1-based, so row
            // index 0 shows "1".
            int x = grid.RightToLeft == RightToLeft.Yes ? e.RowBounds.Right - grid.RowHeadersWidth : e.RowBounds.Left;
            TextRenderer.DrawText(e.Graphics, (e.RowIndex + 1).ToString(), grid.Font,
                new Rectangle(x, e.RowBounds.Top, grid.RowHeadersWidth, e.RowBounds.Height), grid.ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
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
                // The Contains check lets grids that lack some of these columns pass untouched;
                // matching is by column Name.
                if (grid.Columns.Contains(hideKeys[i]))
                    grid.Columns[hideKeys[i]].Visible = false;
            }
        }
    }
}
