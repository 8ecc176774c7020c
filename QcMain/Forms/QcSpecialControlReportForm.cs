/*
 * Two dialogs for quality-control records of one instrument. The report form loads the list for
 * the chosen control kind through Facad.Facad once the form is shown. It keeps only rows whose
 * instrument column matches the device code, then filters the rest by the search text across the
 * text columns and shows the visible count in the footer. The worker form fills a personnel list
 * and preselects the values of an existing row when one is given. On save it inserts a new record
 * under a fetched code or updates the existing one, closing with DialogResult.OK on success.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Models;
using QcMain.Services;
using QcMain.Theme;

namespace QcMain.Forms
{
    public class QcSpecialControlReportForm : Form
    {
        /// <summary>
        /// Picks which loader LoadSource calls; fixed for the form's lifetime.
        /// </summary>
        readonly QcControlKind _kind;
        /// <summary>
        /// May be null; then no instrument filtering happens, and the centrifuge loader gets the
        /// fixed argument "1".
        /// </summary>
        readonly QcDeviceSummary _device;
        /// <summary>
        /// Table behind the grid; stays null until the first Reload, and Reload always leaves it
        /// non-null afterwards.
        /// </summary>
        DataTable _source;
        DataGridView _grid;
        FigmaSearchField _txtSearch;
        Label _lblCount;

        public QcSpecialControlReportForm(QcControlKind kind, QcDeviceSummary device)
        {
            _kind = kind;
            _device = device;
            string title = QcControlTypeCatalog.TitleOf(kind);
            Text = "بررسی نتایج — " + title;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(880, 560);
            Font = FigmaWindowsTheme.Font(9.5f);
            BackColor = FigmaWindowsTheme.PageBg;
            DoubleBuffered = true;
            // The UI is built before Shown fires, so Reload and ApplyFilter always find _grid and
            // _lblCount created.
            BuildUi(title);
            // Data is loaded on Shown rather than in the constructor, so the window appears before
            // the query runs.
            Shown += delegate { Reload(); };
        }

        void BuildUi(string title)
        {
            var header = new FigmaModalHeader("بررسی نتایج — " + title, "لیست ثبت\u200Cهای این کنترل برای دستگاه انتخاب\u200Cشده.",
                _device == null ? "" : (_device.InstrumentName ?? ""));
            var toolbar = BuildToolbar();
            var footer = BuildFooter();
            var body = BuildBody();
            // Docking is laid out in reverse of the order controls are added, so the header (added
            // last) takes the top edge first. The toolbar docks under it, the footer takes the
            // bottom, and the body, added first, fills what remains.
            Controls.Add(body);
            Controls.Add(toolbar);
            Controls.Add(footer);
            Controls.Add(header);
        }

        Panel BuildToolbar()
        {
            var bar = new Panel
            {
                Dock = DockStyle.Top, Height = 80, BackColor = FigmaWindowsTheme.Paper,
                Padding = new Padding(24, 12, 24, 12), RightToLeft = RightToLeft.No
            };
            // Draws a one-pixel divider along the bottom edge; Height - 1 keeps the line inside
            // the panel's drawable area.
            bar.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (var pen = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(pen, 0, bar.Height - 1, bar.Width, bar.Height - 1);
            };
            _txtSearch = new FigmaSearchField { Width = 320, Height = 52, Dock = DockStyle.Right, Cue = "جستجو..." };
            // Every keystroke re-runs the filter over the in-memory table; no reload from the data
            // source happens here.
            _txtSearch.TextChanged += delegate { ApplyFilter(); };
            bar.Controls.Add(_txtSearch);
            return bar;
        }

        Panel BuildBody()
        {
            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 12, 24, 12), BackColor = FigmaWindowsTheme.PageBg };
            _grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true };
            FigmaTableGrid.ApplyReport(_grid);
            body.Controls.Add(FigmaTableGrid.Wrap(_grid));
            // Reload is handed over as a callback, so whatever that panel triggers reloads the
            // list through the same path as Shown.
            FigmaReportGroupPanel.AttachAbove(_grid, Reload);
            return body;
        }

        Panel BuildFooter()
        {
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 72, BackColor = FigmaWindowsTheme.Paper, Padding = new Padding(24, 14, 24, 14) };
            footer.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (var pen = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };
            // Docked left and added after the label, so the button docks first and the Fill label
            // takes the remaining width.
            var btnClose = new FigmaRoundedButton { Text = "بستن", Width = 100, Height = 44, Dock = DockStyle.Left };
            FigmaWindowsTheme.ApplyGhostButton(btnClose);
            // Set again after the styling call so the final height is 44 whatever that call left.
            btnClose.Height = 44;
            btnClose.Click += delegate { Close(); };
            _lblCount = new Label
            {
                Dock = DockStyle.Fill, Font = FigmaWindowsTheme.Font(9f), ForeColor = FigmaWindowsTheme.TextSecondary,
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(_lblCount);
            footer.Controls.Add(_lblCount);
            footer.Controls.Add(btnClose);
            return footer;
        }

        /// <summary>
        /// Loads, narrows by instrument, then re-filters, in that order: ApplyFilter must run on
        /// the already narrowed table. On any load failure the user sees a warning and the grid
        /// shows an empty table instead of stale rows.
        /// </summary>
        void Reload()
        {
            try
            {
                DataSet ds = LoadSource();
                // Only the first table of the returned set is used. It is copied so the row filter
                // and the instrument narrowing act on a table this form owns alone; a null or
                // table-less result becomes an empty table.
                _source = ds != null && ds.Tables.Count > 0 ? ds.Tables[0].Copy() : new DataTable();
                FilterByInstrument();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "خطا در خواندن لیست: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _source = new DataTable();
            }
            ApplyFilter();
        }

        /// <summary>
        /// Maps each control kind to its loader. Several kinds share one loader with a different
        /// text argument; for example, TTest, CheckTest and Duplicate all call tbrittinGetAllList.
        /// Unknown kinds return null, which Reload turns into an empty table.
        /// </summary>
        DataSet LoadSource()
        {
            switch (_kind)
            {
                case QcControlKind.TTest:
                    return Facad.Facad.tbrittinGetAllList("");
                case QcControlKind.CheckTest:
                    return Facad.Facad.tbrittinGetAllList("checktest");
                case QcControlKind.Duplicate:
                    return Facad.Facad.tbrittinGetAllList("duplicate");
                case QcControlKind.Precision:
                    return Facad.Facad.PercisionGetAllList();
                case QcControlKind.EsrReader:
                    return Facad.Facad.QCESRReaderGetAllList();
                case QcControlKind.Bilirubinometer:
                    return Facad.Facad.QCBilirubinometerGetAllList();
                case QcControlKind.Centrifuge:
                    return Facad.Facad.QCCentrifiugGetAllList(_device != null ? _device.QcFormId : "1");
                case QcControlKind.DistilledWater:
                    return Facad.Facad.QCDistilledWaterGetAllList();
                case QcControlKind.UrineStrip:
                    return Facad.Facad.QCSSAQualGetAllList("Urin");
                case QcControlKind.SsaQual:
                    return Facad.Facad.QCSSAQualGetAllList("SSAQual");
                case QcControlKind.H2O2:
                    return Facad.Facad.QCSSAQualGetAllList("H2O2");
                case QcControlKind.Banzedin:
                    return Facad.Facad.QCSSAQualGetAllList("Banzedin");
                case QcControlKind.OdOs:
                    return Facad.Facad.QCSSAQualGetAllList("ODOS");
                default:
                    return null;
            }
        }

        /// <summary>
        /// Leaves _source unchanged when there is no device, no device code, or no recognisable
        /// instrument column. In those cases every loaded row is shown.
        /// </summary>
        void FilterByInstrument()
        {
            if (_source == null || _device == null || string.IsNullOrWhiteSpace(_device.InstrumentCode))
                return;
            string insCol = FindInstrumentColumn(_source);
            if (insCol == null) return;
            // Clone copies the schema only, so filtered starts empty with the same columns and
            // ImportRow can copy matching rows into it.
            DataTable filtered = _source.Clone();
            foreach (DataRow row in _source.Rows)
            {
                string code = Convert.ToString(row[insCol]);
                // Comparison is ordinal and case-insensitive, so a row code "ab1" matches a device
                // code "AB1"; a DBNull cell becomes "" and never matches a non-blank code.
                if (string.Equals(code, _device.InstrumentCode, StringComparison.OrdinalIgnoreCase))
                    filtered.ImportRow(row);
            }
            _source = filtered;
        }

        /// <summary>
        /// Tries the known names in list order, each matched case-insensitively, so an earlier
        /// candidate wins when a table has several. Only if none is present does it fall back to
        /// the first column whose name contains "Ins" anywhere. Returns null when nothing matches.
        /// </summary>
        static string FindInstrumentColumn(DataTable table)
        {
            string[] candidates = { "TBrittin_insCode", "TBrittin_InsCode", "QCBilirubinometer_InsCode",
                "QCESRReader_InsCode", "QCCentrifiug_InsCode", "QCDistilledWater_InsCode", "InsCode",
                "Instrument_Code", "QCBio_InsSerial" };
            foreach (string name in candidates)
                foreach (DataColumn c in table.Columns)
                    if (string.Equals(c.ColumnName, name, StringComparison.OrdinalIgnoreCase))
                        return c.ColumnName;
            foreach (DataColumn c in table.Columns)
                if (c.ColumnName.IndexOf("Ins", StringComparison.OrdinalIgnoreCase) >= 0)
                    return c.ColumnName;
            return null;
        }

        /// <summary>
        /// Wraps the characters that are special in DataColumn LIKE expressions in brackets, so
        /// they match literally. For example "50%" becomes "50[%]" and "a*b" becomes "a[*]b".
        /// </summary>
        static string EscapeLike(string value)
        {
            var sb = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                if (ch == '[' || ch == ']' || ch == '*' || ch == '%')
                    sb.Append('[').Append(ch).Append(']');
                else
                    sb.Append(ch);
            }
            return sb.ToString();
        }

        void ApplyFilter()
        {
            // Reached when the search text changes before the first Reload has set _source.
            if (_source == null)
            {
                _grid.DataSource = null;
                _lblCount.Text = "";
                return;
            }
            DataView view = _source.DefaultView;
            // Single quotes are removed because the pattern is placed inside a quoted string
            // literal in the filter expression, where a quote would end the literal early.
            string q = (_txtSearch != null ? _txtSearch.Text : "").Trim().Replace("'", "");
            if (!string.IsNullOrEmpty(q))
            {
                string pattern = EscapeLike(q);
                var parts = new List<string>();
                foreach (DataColumn c in _source.Columns)
                    if (c.DataType == typeof(string) || c.DataType == typeof(object))
                        parts.Add("Convert([" + c.ColumnName + "], 'System.String') LIKE '%" + pattern + "%'");
                // A row is kept when any searched column contains the term; for example the term
                // "ab" over columns A and B gives "Convert([A], 'System.String') LIKE '%ab%' OR
                // Convert([B], 'System.String') LIKE '%ab%'".
                view.RowFilter = parts.Count > 0 ? string.Join(" OR ", parts.ToArray()) : "";
            }
            else
                view.RowFilter = "";
            // Headers and column widths are reapplied each time the data source is reassigned, so
            // they match the current table.
            _grid.DataSource = view;
            QcGridHeaderHelper.Apply(_grid, showRowNumbers: true, useLocId: false);
            FigmaTableGrid.FitReportColumns(_grid);
            // view.Count reflects the row filter, so the footer shows the visible rows, not the
            // loaded total.
            _lblCount.Text = FigmaWindowsTheme.ToPersianDigits(view.Count) + " مورد";
        }
    }

    /// <summary>
    /// Adds or edits one worker assignment for the instrument given in the constructor. Passing an
    /// existing row switches the title, the preselected values and the save path to an update.
    /// </summary>
    public class QcAddWorkerForm : Form
    {
        readonly string _insCode;
        readonly string _insName;
        readonly QcIWorkerRow _existing;
        FigmaComboBox _cboPerson;
        FigmaComboBox _cboType;
        FigmaPersianDateField _start;
        FigmaPersianDateField _end;

        /// <summary>
        /// Order matters: the combos must be built and the personnel list filled before
        /// LoadExisting can select the existing person.
        /// </summary>
        public QcAddWorkerForm(string instrumentCode, string instrumentName, QcIWorkerRow existing = null)
        {
            _insCode = instrumentCode;
            _insName = instrumentName;
            _existing = existing;
            Text = existing == null ? "افزودن کاربر آموزش\u200Cدیده" : "ویرایش کاربر آموزش\u200Cدیده";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(640, 420);
            Font = FigmaWindowsTheme.Font(9.5f);
            BackColor = FigmaWindowsTheme.Paper;
            BuildUi();
            LoadPersonnel();
            LoadExisting();
        }

        void BuildUi()
        {
            var header = new FigmaModalHeader(Text, "کاربر اصلی یا آموزش\u200Cدیده این دستگاه را ثبت کنید.", _insName ?? "");
            var footer = BuildFooter();
            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 16, 24, 12), RightToLeft = RightToLeft.No };
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Top, Height = 160, ColumnCount = 2, RowCount = 2,
                RightToLeft = RightToLeft.Yes
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 78f));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 78f));

            _cboPerson = new FigmaComboBox { Height = 40, Dock = DockStyle.Top };
            _cboType = new FigmaComboBox { Height = 40, Dock = DockStyle.Top };
            _cboType.Add(new QcNamedItem("کاربر آموزش دیده", "کاربر آموزش دیده"));
            _cboType.Add(new QcNamedItem("کاربر اصلی", "کاربر اصلی"));
            // Index 0 is the default type, so a new entry saves that type unless the user changes
            // it.
            _cboType.SelectedIndex = 0;
            _start = new FigmaPersianDateField { Height = 40, Dock = DockStyle.Top };
            _end = new FigmaPersianDateField { Height = 40, Dock = DockStyle.Top };

            grid.Controls.Add(Wrap("پرسنل *", _cboPerson), 0, 0);
            grid.Controls.Add(Wrap("نوع اپراتور *", _cboType), 1, 0);
            grid.Controls.Add(Wrap("تاریخ شروع", _start), 0, 1);
            grid.Controls.Add(Wrap("تاریخ پایان", _end), 1, 1);
            body.Controls.Add(grid);

            Controls.Add(body);
            Controls.Add(footer);
            Controls.Add(header);
        }

        /// <summary>
        /// Forces the field to Dock Top at height 40, overriding whatever the caller set. The field
        /// is added before the label so the label docks first at the top and the field sits
        /// directly below it.
        /// </summary>
        static Panel Wrap(string caption, Control field)
        {
            var p = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6), RightToLeft = RightToLeft.No };
            var lbl = new Label
            {
                Dock = DockStyle.Top, Height = 22, Text = caption,
                Font = FigmaWindowsTheme.Font(9f, FontStyle.Bold),
                ForeColor = FigmaWindowsTheme.TextTertiary, RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(lbl);
            field.Dock = DockStyle.Top;
            field.Height = 40;
            p.Controls.Add(field);
            p.Controls.Add(lbl);
            return p;
        }

        Panel BuildFooter()
        {
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 72, Padding = new Padding(24, 16, 24, 16) };
            footer.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (var pen = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };
            var btnCancel = new FigmaRoundedButton { Text = "انصراف", Width = 88, Height = 42, Dock = DockStyle.Left };
            FigmaWindowsTheme.ApplyGhostButton(btnCancel);
            btnCancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            var btnSave = new FigmaRoundedButton { Text = "ثبت کاربر", Width = 128, Height = 42, Dock = DockStyle.Right };
            FigmaWindowsTheme.ApplyPrimaryButton(btnSave);
            btnSave.Click += delegate { Save(); };
            footer.Controls.Add(btnSave);
            footer.Controls.Add(btnCancel);
            // Escape triggers the cancel button, which sets DialogResult.Cancel before closing.
            CancelButton = btnCancel;
            return footer;
        }

        /// <summary>
        /// Finds the id column by trying two known names and falling back to the first column, and
        /// the name column by two names with the id column as fallback. Rows with a blank id are
        /// skipped. Any exception is swallowed, so the person list may be empty or partial.
        /// </summary>
        void LoadPersonnel()
        {
            try
            {
                DataSet ds = Facad.Facad.PersonelGetShortAllList(true);
                if (ds == null || ds.Tables.Count == 0) return;
                DataTable t = ds.Tables[0];
                string idCol = t.Columns.Contains("Personel_MeliCode") ? "Personel_MeliCode"
                             : t.Columns.Contains("Personel_Code") ? "Personel_Code" : t.Columns[0].ColumnName;
                string nameCol = t.Columns.Contains("PersonelName") ? "PersonelName"
                               : t.Columns.Contains("Personel_Name") ? "Personel_Name" : idCol;
                foreach (DataRow row in t.Rows)
                {
                    string id = Convert.ToString(row[idCol]); string name = Convert.ToString(row[nameCol]);
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    // Each item's id is the person's identifier and its display text is "name —
                    // id"; Save reads the id back from the selected item.
                    _cboPerson.Add(new QcNamedItem(id, (name ?? id) + " — " + id));
                }
            }
            catch { }
        }

        void LoadExisting()
        {
            // New entries default the start date to the current date; a failure there is ignored
            // and leaves the field as it was.
            try { _start.DateValue = Facad.Facad.GetDateTimeNow(); } catch { }
            if (_existing == null) return;
            for (int i = 0; i < _cboPerson.Count; i++)
            {
                QcNamedItem item = _cboPerson.Items[i] as QcNamedItem;
                // Matches by Id; if the stored person is not in the loaded list, nothing is
                // selected and Save will refuse with a warning.
                if (item != null && item.Id == _existing.PersonelCode) { _cboPerson.SelectedIndex = i; break; }
            }
            for (int i = 0; i < _cboType.Count; i++)
            {
                QcNamedItem item = _cboType.Items[i] as QcNamedItem;
                // Matches the type by display title; no match leaves the default at index 0.
                if (item != null && item.Title == _existing.UserType) { _cboType.SelectedIndex = i; break; }
            }
            // For an existing row this replaces the default start date, so a row without a start
            // date shows an empty field rather than today.
            _start.DateValue = _existing.StartDate ?? "";
            _end.DateValue = _existing.EndDate ?? "";
        }

        /// <summary>
        /// Both combos need a selection before any data call is made. A row counts as new when
        /// there is no existing row or its Code is blank; otherwise it is updated under its own
        /// code.
        /// </summary>
        void Save()
        {
            QcNamedItem person = _cboPerson.SelectedItem as QcNamedItem;
            QcNamedItem type = _cboType.SelectedItem as QcNamedItem;
            if (person == null || type == null)
            {
                MessageBox.Show(this, "پرسنل و نوع کاربری را انتخاب کنید.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                // ResetTransaction runs before the data calls and again in finally, so it also
                // runs after a failed save, an exception, or an early return.
                Facad.Facad.ResetTransaction();
                bool ok;
                if (_existing == null || string.IsNullOrWhiteSpace(_existing.Code))
                {
                    // A fresh code is fetched for each insert; the argument passed is a hash of a
                    // new Guid rendered as text.
                    string code = Facad.Facad.IWorkerGetNextCode(Guid.NewGuid().GetHashCode().ToString());
                    ok = Facad.Facad.IWorkerinsert(code, _insCode, person.Id, type.Title, _start.DateValue, _end.DateValue);
                }
                else
                    ok = Facad.Facad.IWorkerUpdate(_existing.Code, _insCode, person.Id, type.Title,
                        _start.DateValue, _end.DateValue, _existing.Code);

                // A false result keeps the dialog open for another attempt; the return still runs
                // the finally block.
                if (!ok) { MessageBox.Show(this, "ثبت انجام نشد.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "خطا: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Facad.Facad.ResetTransaction();
            }
        }
    }
}
