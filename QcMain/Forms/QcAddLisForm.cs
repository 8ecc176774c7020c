/*
 * Shows a modal dialog that creates or edits one mapping between a lab test and the code a
 * device's LIS channel sends, for one given device. The constructor builds the layout, fills the
 * test combo from the Facad test list, and then copies an existing row's values into the fields if
 * one was passed. A picker dialog can also choose a test, which is selected in the combo or
 * appended to it. Save checks that a test and an LIS code are present, writes the fields into the
 * existing row or a new one, and passes it to QcILisStore.Save with the row's earlier Code. The
 * dialog closes with OK only when that save succeeds.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Facad;
using QcMain.Controls;
using QcMain.Models;
using QcMain.Services;
using QcMain.Theme;

namespace QcMain.Forms
{
    public class QcAddLisForm : Form
    {
        /// <summary>
        /// Save reads InstrumentCode from this without a null check, so a device is needed to save;
        /// the header falls back to an empty name when it is null.
        /// </summary>
        private readonly QcDeviceSummary _device;
        /// <summary>
        /// Null when adding a mapping; when editing, Save writes the form values into this same
        /// instance before storing it.
        /// </summary>
        private readonly QcILisRow _existing;
        private FigmaComboBox _cboTest;
        private TextBox _txtLisCode, _txtUnit, _txtNote;
        private CheckBox _chkActive;

        public QcAddLisForm(QcDeviceSummary device, QcILisRow existing = null)
        {
            _device = device;
            _existing = existing;
            Text = existing == null ? "نگاشت تست به کانال LIS" : "ویرایش نگاشت تست LIS";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(640, 520);
            Font = FigmaWindowsTheme.Font(9.5f);
            BackColor = FigmaWindowsTheme.Paper;
            // Order matters: LoadTests needs the combo that BuildUi creates, and LoadExisting
            // looks for the saved test among the loaded items before appending it.
            BuildUi(); LoadTests(); LoadExisting();
        }

        /// <summary>
        /// Docked controls are laid out from the last one added to the first, so the header (added
        /// last) takes the top, the footer the bottom, and the body fills the rest; inside the
        /// body, rowTest is added last and therefore docks topmost, above rowCode and rowActive,
        /// while the note block fills what remains.
        /// </summary>
        private void BuildUi()
        {
            var header = new FigmaModalHeader(Text, "کد تست آزمایشگاه را به کدی وصل کنید که دستگاه یا ژورنال LIS می‌فرستد.",
                _device?.InstrumentName ?? "");
            var footer = BuildFooter();
            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 16, 24, 12), RightToLeft = RightToLeft.No };

            _cboTest = new FigmaComboBox { Height = 40, Dock = DockStyle.Top };
            var rowTest = TwoCol(Labeled("تست *", _cboTest), PickButton());
            rowTest.Dock = DockStyle.Top; rowTest.Height = 78;

            _txtLisCode = FieldBox();
            _txtUnit = FieldBox();
            var rowCode = TwoCol(Labeled("کد LIS / کانال دستگاه *", _txtLisCode), Labeled("واحد", _txtUnit));
            rowCode.Dock = DockStyle.Top; rowCode.Height = 78;

            var rowActive = new Panel { Dock = DockStyle.Top, Height = 48, RightToLeft = RightToLeft.No };
            _chkActive = new CheckBox { Text = "فعال", Checked = true, AutoSize = true,
                Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Bold), ForeColor = FigmaWindowsTheme.TextPrimary,
                RightToLeft = RightToLeft.Yes, Location = new Point(8, 12) };
            rowActive.Controls.Add(_chkActive);

            var noteBlock = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 0) };
            var lblNote = new Label { Dock = DockStyle.Top, Height = 22, Text = "توضیحات (اختیاری)",
                Font = FigmaWindowsTheme.Font(9f, FontStyle.Bold), ForeColor = FigmaWindowsTheme.TextTertiary,
                RightToLeft = RightToLeft.Yes };
            FigmaWindowsTheme.ApplyRtlLabel(lblNote);
            _txtNote = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle, Font = FigmaWindowsTheme.Font(9.5f), RightToLeft = RightToLeft.Yes };
            noteBlock.Controls.Add(_txtNote); noteBlock.Controls.Add(lblNote);

            body.Controls.Add(noteBlock);
            body.Controls.Add(rowActive);
            body.Controls.Add(rowCode);
            body.Controls.Add(rowTest);

            Controls.Add(body);
            Controls.Add(footer);
            Controls.Add(header);
        }

        /// <summary>
        /// The blank spacer has the same height as the captions made by Labeled, so the button
        /// lines up with the combo beside it; it is added after the button so that it docks above
        /// it.
        /// </summary>
        private Control PickButton()
        {
            var host = new Panel { RightToLeft = RightToLeft.No };
            var spacer = new Label { Dock = DockStyle.Top, Height = 22, Text = " ",
                Font = FigmaWindowsTheme.Font(9f) };
            var btn = new FigmaRoundedButton { Text = "انتخاب از جدول TEa", Height = 40, Dock = DockStyle.Top };
            FigmaWindowsTheme.ApplyGhostButton(btn);
            btn.Click += (s, e) => PickFromTea();
            host.Controls.Add(btn); host.Controls.Add(spacer);
            return host;
        }

        private static TextBox FieldBox()
        {
            return new TextBox { Height = 40, Dock = DockStyle.Top,
                Font = FigmaWindowsTheme.Font(9.5f), BorderStyle = BorderStyle.FixedSingle, RightToLeft = RightToLeft.Yes };
        }

        /// <summary>
        /// Splits a row 58/42 percent; because the table is right-to-left, column 0 (a) is drawn on
        /// the right.
        /// </summary>
        private static Panel TwoCol(Control a, Control b)
        {
            var t = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, RightToLeft = RightToLeft.Yes,
                Padding = new Padding(0, 0, 0, 8),
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 58f), new ColumnStyle(SizeType.Percent, 42f) } };
            a.Dock = DockStyle.Fill; b.Dock = DockStyle.Fill;
            a.Margin = new Padding(0, 0, 8, 0); b.Margin = new Padding(8, 0, 0, 0);
            t.Controls.Add(a, 0, 0); t.Controls.Add(b, 1, 0);
            return t;
        }

        /// <summary>
        /// The field is added before the caption so that the caption, docked later, sits above it;
        /// the field's Dock and Height are overwritten here.
        /// </summary>
        private static Panel Labeled(string caption, Control field)
        {
            var host = new Panel { RightToLeft = RightToLeft.No };
            var lbl = new Label { Dock = DockStyle.Top, Height = 22, Text = caption,
                Font = FigmaWindowsTheme.Font(9f, FontStyle.Bold), ForeColor = FigmaWindowsTheme.TextTertiary,
                RightToLeft = RightToLeft.Yes };
            FigmaWindowsTheme.ApplyRtlLabel(lbl);
            field.Dock = DockStyle.Top; field.Height = 40;
            host.Controls.Add(field); host.Controls.Add(lbl);
            return host;
        }

        /// <summary>
        /// Because Cancel is also the form's CancelButton, pressing Esc closes the dialog with
        /// Cancel.
        /// </summary>
        private Panel BuildFooter()
        {
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 72, Padding = new Padding(24, 16, 24, 16) };
            footer.Paint += (s, e) =>
            {
                using (var p = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(p, 0, 0, footer.Width, 0);
            };
            var btnCancel = new FigmaRoundedButton { Text = "انصراف", Width = 88, Height = 42, Dock = DockStyle.Left };
            FigmaWindowsTheme.ApplyGhostButton(btnCancel);
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            var btnSave = new FigmaRoundedButton { Text = "ثبت نگاشت", Width = 140, Height = 42, Dock = DockStyle.Right };
            FigmaWindowsTheme.ApplyPrimaryButton(btnSave);
            btnSave.Click += (s, e) => Save();
            footer.Controls.Add(btnSave); footer.Controls.Add(btnCancel);
            CancelButton = btnCancel;
            return footer;
        }

        /// <summary>
        /// Each item's Id falls back from the test code to QCTest_Id, and its name from the short
        /// name to the analyte. For example, a row with an empty code, Id "17" and short name "GLU"
        /// becomes Id "17" shown as "GLU — 17". Rows with neither a code nor an Id are skipped. Any
        /// exception is swallowed, which can leave the combo partly filled.
        /// </summary>
        private void LoadTests()
        {
            try
            {
                DataSet ds = Facad.Facad.QCCILATestGetAllList();
                if (ds == null || ds.Tables.Count == 0) return;
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    var code = Col(row, "QCTest_TestCode");
                    if (string.IsNullOrWhiteSpace(code)) code = Col(row, "QCTest_Id");
                    var name = Col(row, "QCTest_ShortName");
                    if (string.IsNullOrWhiteSpace(name)) name = Col(row, "QCTest_Analyte");
                    if (string.IsNullOrWhiteSpace(code)) continue;
                    // Col never returns null, so an empty name still wins over code here, giving a
                    // title such as " — 17".
                    _cboTest.Add(new QcNamedItem(code, (name ?? code) + " — " + code));
                }
            }
            catch { }
        }

        /// <summary>
        /// The saved test code is matched without regard to case; if it is not in the list, an item
        /// built from the saved TestName is appended and selected so the mapping still shows its
        /// test.
        /// </summary>
        private void LoadExisting()
        {
            if (_existing == null) return;
            SelectById(_cboTest, _existing.TestCode);
            if (_cboTest.SelectedItem == null && !string.IsNullOrWhiteSpace(_existing.TestCode))
            {
                _cboTest.Add(new QcNamedItem(_existing.TestCode, (_existing.TestName ?? _existing.TestCode) + " — " + _existing.TestCode));
                _cboTest.SelectedIndex = _cboTest.Count - 1;
            }
            _txtLisCode.Text = _existing.LisCode ?? "";
            _txtUnit.Text = _existing.Unit ?? "";
            _txtNote.Text = _existing.Note ?? "";
            _chkActive.Checked = _existing.Active;
        }

        /// <summary>
        /// If the picker is closed without OK or returns no code, the combo stays as it was. Unlike
        /// SelectById, this match is case-sensitive, so "glu" and "GLU" give two items.
        /// </summary>
        private void PickFromTea()
        {
            using (var pick = new QcCilaTestForm(false, true))
            {
                if (pick.ShowDialog(this) != DialogResult.OK) return;
                var testCode = pick.ActiveTestCode;
                var name = pick.Activename;
                if (string.IsNullOrWhiteSpace(testCode)) return;
                for (int i = 0; i < _cboTest.Count; i++)
                {
                    var item = _cboTest.Items[i] as QcNamedItem;
                    if (item != null && item.Id == testCode)
                    { _cboTest.SelectedIndex = i; return; }
                }
                _cboTest.Add(new QcNamedItem(testCode, (name ?? testCode) + " — " + testCode));
                _cboTest.SelectedIndex = _cboTest.Count - 1;
            }
        }

        /// <summary>
        /// Selects the first item whose Id matches without regard to case; when nothing matches,
        /// the current selection is left unchanged.
        /// </summary>
        private static void SelectById(FigmaComboBox cbo, string id)
        {
            for (int i = 0; i < cbo.Count; i++)
            {
                var item = cbo.Items[i] as QcNamedItem;
                if (item != null && string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase))
                { cbo.SelectedIndex = i; return; }
            }
        }

        /// <summary>
        /// Returns "" for a null row, a missing column or DBNull, so callers only need to test for
        /// empty strings.
        /// </summary>
        private static string Col(DataRow row, string name)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(name) || row[name] == DBNull.Value)
                return "";
            return Convert.ToString(row[name]) ?? "";
        }

        /// <summary>
        /// Both validation failures show a warning and keep the dialog open with nothing written.
        /// </summary>
        private void Save()
        {
            var test = _cboTest.SelectedItem as QcNamedItem;
            if (test == null)
            { MessageBox.Show(this, "تست را انتخاب کنید.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (string.IsNullOrWhiteSpace(_txtLisCode.Text))
            { MessageBox.Show(this, "کد LIS را وارد کنید.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            // Reusing _existing keeps any properties this form does not set.
            var row = _existing ?? new QcILisRow();
            row.InstrumentCode = _device.InstrumentCode;
            row.TestCode = test.Id;
            // TestName gets the display title, for example "GLU — 17", not the bare name.
            row.TestName = test.Title;
            row.LisCode = _txtLisCode.Text.Trim();
            row.Unit = _txtUnit.Text.Trim();
            // Unlike the LIS code and unit, the note is stored without trimming.
            row.Note = _txtNote.Text;
            row.Active = _chkActive.Checked;
            // This is the Code the edited row had before these changes, and it is null when
            // adding.
            string originalCode = _existing != null ? _existing.Code : null;

            try
            {
                // ResetTransaction is called both before the store call and in finally, so it runs
                // whether the save returns true, returns false or throws.
                Facad.Facad.ResetTransaction();
                bool ok = QcILisStore.Save(row, originalCode);
                // A false result shows a warning and returns with the dialog still open; the
                // finally block still runs.
                if (!ok)
                {
                    MessageBox.Show(this, "ثبت انجام نشد. اسکریپت پایگاه‌داده 3.0.0.56 را اجرا کنید.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // On an exception the message is shown and the dialog stays open, but _existing
                // already holds the new values.
                MessageBox.Show(this, "خطا: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { Facad.Facad.ResetTransaction(); }
        }
    }
}
