/*
 * A modal dialog for creating or editing one QC test record, centred on the TEa value. The
 * constructor chooses the mode: edit when the id names an existing test, otherwise new with a
 * freshly issued code. BuildUi creates the controls, and the mode then either fills them from the
 * stored row or seeds defaults. The picker dialog fills the read-only test code and may also fill
 * the name fields. Save checks the required fields, then calls insert or update between two
 * ResetTransaction calls; Delete follows the same pattern and exists only in edit mode.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Facad;
using QcMain.Controls;
using QcMain.Theme;

namespace QcMain.Forms
{
    public class QcCilaTestEditForm : Form
    {
        /// <summary>
        /// Fixed in the constructor and read later for the window title, the save button caption,
        /// whether a delete button exists, and whether Save inserts or updates.
        /// </summary>
        private readonly bool _isEdit;
        /// <summary>
        /// Starts as the trimmed constructor argument. In new mode it is replaced by the code from
        /// QCTestGetNextCode, and that value becomes the key passed to QCTestInsert.
        /// </summary>
        private string _id;

        private TextBox _txtTestCode;
        private TextBox _txtStandard;
        private ComboBox _cboAnalyteType;
        private TextBox _txtAnalyte;
        private TextBox _txtShortName;
        private TextBox _txtViTest;
        private TextBox _txtTE;
        private Button _btnPickTest;
        private FigmaRoundedButton _btnCatalog;
        private FigmaRoundedButton _btnSave;
        private FigmaRoundedButton _btnCancel;
        private FigmaRoundedButton _btnDelete;

        /// <summary>
        /// Suggestions for the analyte combo. Because the combo uses DropDown style, any typed text
        /// is accepted; validation only requires it to be non-blank.
        /// </summary>
        private static readonly string[] AnalyteTypes =
        {
            "Serum", "Urine", "Plasma", "Whole Blood", "Sweat", "Semen", "Saliva", "Patient",
            "Blood (RBC)", "B(Plat)", "B-spot", "(B)Mon", "(B)Leuc"
        };

        /// <summary>
        /// These six values have no controls. In edit mode LoadExisting copies them from the stored
        /// row and Save passes them back unchanged, so an update keeps what those columns already
        /// held. In new mode they are sent as empty strings.
        /// </summary>
        private string _metudeBias = "";
        private string _metudeCV = "";
        private string _cvi = "";
        private string _cvg = "";
        private string _i = "";
        private string _b = "";

        public QcCilaTestEditForm(string id)
        {
            _id = (id ?? "").Trim();
            _isEdit = _id.Length > 0 && Facad.Facad.IsQCTest(_id);

            Text = _isEdit ? "ویرایش تست پرکاربرد" : "تعریف تست پرکاربرد";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(720, 590);
            MinimumSize = new Size(640, 530);
            Font = FigmaWindowsTheme.Font(9.5f);
            BackColor = FigmaWindowsTheme.Paper;

            // Must run after _isEdit and Text are set, because the header shows Text and
            // BuildFooter reads _isEdit. It must also run before the branch below, which writes
            // into controls created here.
            BuildUi();

            if (_isEdit)
                LoadExisting();
            else
            {
                // The refresh call comes before the next code is fetched, and both calls use the
                // same "0" argument.
                Facad.Facad.RezervCodeRefresh("QCTest", "0");
                _id = Facad.Facad.QCTestGetNextCode("0");
                _txtStandard.Text = "CILA";
            }
        }

        private void BuildUi()
        {
            var header = new QcMain.Controls.FigmaModalHeader(Text, "فقط فیلدهای اصلی TEa — کد تست را از کاتالوگ آزمایشگاه انتخاب کنید.", "TEa");
            var footer = BuildFooter();

            var body = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24, 16, 24, 12),
                RightToLeft = RightToLeft.No,
                AutoScroll = true,
                BackColor = FigmaWindowsTheme.Paper
            };

            var pickerShell = MakeEmbeddedPicker(out _txtTestCode, out _btnPickTest);
            // Read-only, so the code can only be set through the picker or by LoadExisting.
            // Clicking either the text or the button opens the picker.
            _txtTestCode.ReadOnly = true;
            _txtTestCode.BackColor = Color.FromArgb(247, 249, 252);
            _btnPickTest.Click += (s, e) => PickTestCode();
            _txtTestCode.Click += (s, e) => PickTestCode();

            _txtStandard = MakeTextBox();
            _cboAnalyteType = new ComboBox
            {
                Font = FigmaWindowsTheme.Font(10f),
                DropDownStyle = ComboBoxStyle.DropDown,
                AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                AutoCompleteSource = AutoCompleteSource.ListItems,
                RightToLeft = RightToLeft.No
            };
            _cboAnalyteType.FlatStyle = FlatStyle.Standard;
            _cboAnalyteType.Items.AddRange(AnalyteTypes);
            _txtAnalyte = MakeTextBox();
            _txtShortName = MakeTextBox();
            _txtViTest = MakeTextBox();
            _txtViTest.RightToLeft = RightToLeft.No;
            _txtViTest.TextAlign = HorizontalAlignment.Left;
            _txtTE = MakeTextBox();

            // All four rows are docked Top. With Top docking, a control added later sits above one
            // added earlier, so row6 (test code and standard) appears first and row3 (TEa) appears
            // last.
            var row3 = Row(70, Field("TEa % *", _txtTE));
            var row4 = Row(70, Field("نام کوتاه", _txtShortName), Field("VI Test", _txtViTest));
            var row5 = Row(70, Field("نوع آنالیت *", _cboAnalyteType), Field("آنالیت", _txtAnalyte));
            var row6 = Row(70, Field("کد تست *", pickerShell), Field("استاندارد *", _txtStandard));

            body.Controls.Add(row3);
            body.Controls.Add(row4);
            body.Controls.Add(row5);
            body.Controls.Add(row6);

            // The Fill body is added before the docked footer and header. That order lets it take
            // only the space they leave rather than sit underneath them.
            Controls.Add(body);
            Controls.Add(footer);
            Controls.Add(header);
        }

        /// <summary>
        /// The test code is overwritten only when the dialog returns OK. Short name and analyte are
        /// filled only if they are still blank, so text the user entered is kept. For the analyte,
        /// the full name is preferred over the short name. Example: blank analyte, empty full name
        /// and short name "X" gives an analyte of "X".
        /// </summary>
        private void PickTestCode()
        {
            using (var dlg = new QcTestPickerForm())
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;
                _txtTestCode.Text = dlg.SelectedTestCode ?? "";
                if (string.IsNullOrWhiteSpace(_txtShortName.Text) && !string.IsNullOrWhiteSpace(dlg.SelectedShortName))
                    _txtShortName.Text = dlg.SelectedShortName;
                if (string.IsNullOrWhiteSpace(_txtAnalyte.Text))
                {
                    if (!string.IsNullOrWhiteSpace(dlg.SelectedFullName))
                        _txtAnalyte.Text = dlg.SelectedFullName;
                    else if (!string.IsNullOrWhiteSpace(dlg.SelectedShortName))
                        _txtAnalyte.Text = dlg.SelectedShortName;
                }
            }
        }

        private void ShowTestCatalog()
        {
            using (var catalog = new QcTestCatalogForm())
                catalog.ShowDialog(this);
        }

        /// <summary>
        /// A borderless TextBox and a flat button share one panel, and the panel's 1-pixel padding
        /// leaves room for the border drawn in Paint. The result looks like a single bordered field
        /// with a "…" button on its left.
        /// </summary>
        private static Panel MakeEmbeddedPicker(out TextBox textBox, out Button pickButton)
        {
            var shell = new Panel
            {
                Dock = DockStyle.Fill,
                RightToLeft = RightToLeft.No,
                BackColor = Color.FromArgb(247, 249, 252),
                Padding = new Padding(1)
            };

            shell.Paint += (s, e) =>
            {
                var r = shell.ClientRectangle;
                // DrawRectangle covers Width+1 by Height+1 pixels. Shrinking by one keeps the
                // right and bottom edges inside the client area.
                r.Width -= 1;
                r.Height -= 1;
                using (var pen = new Pen(FigmaWindowsTheme.BorderMuted))
                    e.Graphics.DrawRectangle(pen, r);
            };

            pickButton = new Button
            {
                Text = "…",
                Dock = DockStyle.Left,
                Width = 30,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Font = FigmaWindowsTheme.Font(11f, FontStyle.Bold),
                ForeColor = FigmaWindowsTheme.TextSecondary,
                BackColor = Color.FromArgb(247, 249, 252),
                TabStop = false
            };
            pickButton.FlatAppearance.BorderSize = 0;
            pickButton.FlatAppearance.MouseOverBackColor = FigmaWindowsTheme.PrimarySoft;
            pickButton.FlatAppearance.MouseDownBackColor = FigmaWindowsTheme.PrimarySoft;

            textBox = new TextBox
            {
                BorderStyle = BorderStyle.None,
                Dock = DockStyle.Fill,
                Font = FigmaWindowsTheme.Font(10f),
                RightToLeft = RightToLeft.Yes,
                TextAlign = HorizontalAlignment.Right,
                ForeColor = FigmaWindowsTheme.TextPrimary,
                BackColor = Color.FromArgb(247, 249, 252),
                Cursor = Cursors.Hand
            };

            // The Fill textbox goes in first, so the Left-docked button keeps its 30 pixels and
            // the textbox takes the rest.
            shell.Controls.Add(textBox);
            shell.Controls.Add(pickButton);
            return shell;
        }

        private static TextBox MakeTextBox()
        {
            return new TextBox
            {
                BorderStyle = BorderStyle.FixedSingle,
                Font = FigmaWindowsTheme.Font(10f),
                RightToLeft = RightToLeft.Yes,
                TextAlign = HorizontalAlignment.Right,
                ForeColor = FigmaWindowsTheme.TextPrimary,
                BackColor = FigmaWindowsTheme.Paper
            };
        }

        /// <summary>
        /// Wraps a control with a caption above it. The passed control's Dock is changed to Fill.
        /// The label is added after the field, so it docks to the top first and the field fills the
        /// space below.
        /// </summary>
        private static Panel Field(string caption, Control field)
        {
            var panel = new Panel
            {
                Dock = DockStyle.Fill,
                Height = 66,
                RightToLeft = RightToLeft.No,
                BackColor = Color.Transparent,
                Padding = new Padding(0, 0, 0, 4)
            };
            field.Dock = DockStyle.Fill;
            var lbl = new Label
            {
                Dock = DockStyle.Top,
                Height = 22,
                Text = caption,
                Font = FigmaWindowsTheme.Font(9f),
                ForeColor = FigmaWindowsTheme.TextTertiary,
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(lbl);
            panel.Controls.Add(field);
            panel.Controls.Add(lbl);
            return panel;
        }

        /// <summary>
        /// Builds a one-row table with one equal percentage column per cell; for example, two cells
        /// get 50% each. Margins are 8 pixels on the inner sides and 0 on the outer edges, which
        /// puts 16 pixels between neighbouring cells. With no cells the table still gets one column
        /// but no styles.
        /// </summary>
        private static Panel Row(int height, params Control[] cells)
        {
            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = height,
                ColumnCount = Math.Max(1, cells.Length),
                RowCount = 1,
                RightToLeft = RightToLeft.Yes,
                BackColor = Color.Transparent
            };
            for (var i = 0; i < cells.Length; i++)
            {
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / cells.Length));
                cells[i].Dock = DockStyle.Fill;
                cells[i].Margin = new Padding(i == 0 ? 0 : 8, 0, i == cells.Length - 1 ? 0 : 8, 0);
                table.Controls.Add(cells[i], i, 0);
            }
            return table;
        }

        /// <summary>
        /// The footer has Save on the right edge. In edit mode Delete, added later and also
        /// Right-docked, is placed at the outer right with an 8-pixel gap before Save. On the left,
        /// Cancel is added last and so sits at the outer left, followed by a spacer and then the
        /// catalog button.
        /// </summary>
        private Panel BuildFooter()
        {
            const int footerH = 72;
            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = footerH,
                Padding = new Padding(24, 16, 24, 16)
            };
            footer.Paint += (s, e) =>
            {
                using (var pen = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };

            _btnCancel = new FigmaRoundedButton { Text = "انصراف", Width = 88, Height = 42, Dock = DockStyle.Left };
            FigmaWindowsTheme.ApplyGhostButton(_btnCancel);
            _btnCancel.Click += (s, e) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            _btnCatalog = new FigmaRoundedButton { Text = "کاتالوگ تست\u200Cها", Width = 140, Height = 42, Dock = DockStyle.Left };
            FigmaWindowsTheme.ApplyGhostButton(_btnCatalog);
            _btnCatalog.OutlineColor = FigmaWindowsTheme.BorderMuted;
            _btnCatalog.Click += (s, e) => ShowTestCatalog();

            _btnSave = new FigmaRoundedButton { Text = _isEdit ? "اعمال تغییرات" : "ثبت", Width = 128, Height = 42, Dock = DockStyle.Right };
            FigmaWindowsTheme.ApplyPrimaryButton(_btnSave);
            _btnSave.Click += (s, e) => Save();

            footer.Controls.Add(_btnSave);
            if (_isEdit)
            {
                var gap = new Panel { Dock = DockStyle.Right, Width = 8 };
                _btnDelete = new FigmaRoundedButton { Text = "حذف", Width = 100, Height = 42, Dock = DockStyle.Right };
                FigmaWindowsTheme.ApplyDangerButton(_btnDelete);
                _btnDelete.Click += (s, e) => Delete();
                footer.Controls.Add(gap);
                footer.Controls.Add(_btnDelete);
            }
            footer.Controls.Add(_btnCatalog);

            footer.Controls.Add(new Panel { Dock = DockStyle.Left, Width = 8 });
            footer.Controls.Add(_btnCancel);

            // Pressing Esc triggers Cancel, which closes the dialog with DialogResult.Cancel.
            CancelButton = _btnCancel;
            return footer;
        }

        /// <summary>
        /// If the query returns no row, every field stays blank and no message is shown. An
        /// exception is reported as a warning, but the form stays open in edit mode, so a later
        /// Save still calls update with the same id.
        /// </summary>
        private void LoadExisting()
        {
            try
            {
                var ds = Facad.Facad.QCTestGetKhastList(_id);
                if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                    return;
                var row = ds.Tables[0].Rows[0];
                // Only the first row is read, even if the query returns several.
                _txtTestCode.Text = Cell(row, "QCTest_TestCode");
                _txtStandard.Text = Cell(row, "QCTest_Standard");
                _cboAnalyteType.Text = Cell(row, "QCTest_Analytetype");
                _txtAnalyte.Text = Cell(row, "QCTest_Analyte");
                _txtShortName.Text = Cell(row, "QCTest_ShortName");
                _txtViTest.Text = Cell(row, "QCTEST_VITest");
                _txtTE.Text = Cell(row, "QCTest_TE");
                _metudeBias = Cell(row, "QCTest_TestMetudeBias");
                _metudeCV = Cell(row, "QCTest_TestMetudeCV");
                _cvi = Cell(row, "QCTest_CVI");
                _cvg = Cell(row, "QCTest_CVg");
                _i = Cell(row, "QCTest_I");
                _b = Cell(row, "QCTest_B");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "خطا در خواندن تست: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Returns "" for a column missing from the result or holding DBNull, so a narrower query
        /// leaves a field empty instead of throwing.
        /// </summary>
        private static string Cell(DataRow row, string col)
        {
            if (!row.Table.Columns.Contains(col) || row[col] == DBNull.Value)
                return "";
            return Convert.ToString(row[col]) ?? "";
        }

        /// <summary>
        /// Checks the fields in on-screen order and reports only the first one that is missing. TEa
        /// is only checked for being non-blank, not for being numeric. Analyte, short name and VI
        /// Test are optional.
        /// </summary>
        private bool TryValidateInput(out string message)
        {
            message = null;
            if (string.IsNullOrWhiteSpace(_txtTestCode.Text))
                message = "کد تست را از کاتالوگ انتخاب کنید.";
            else if (string.IsNullOrWhiteSpace(_txtStandard.Text))
                message = "استاندارد را وارد کنید.";
            else if (string.IsNullOrWhiteSpace(_cboAnalyteType.Text))
                message = "نوع آنالیت را وارد کنید.";
            else if (string.IsNullOrWhiteSpace(_txtTE.Text))
                message = "مقدار TEa % را وارد کنید.";
            return message == null;
        }

        private void Save()
        {
            if (!TryValidateInput(out var validationMessage))
            {
                MessageBox.Show(this, validationMessage, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // ResetTransaction runs before the database call and again in finally, so it runs
                // after success, a false result and an exception alike.
                Facad.Facad.ResetTransaction();
                // Slashes become dots, so "2/5" is sent as "2.5"; any other text is passed through
                // unchanged.
                var te = (_txtTE.Text ?? "").Replace("/", ".");
                var viTest = _txtViTest.Text ?? "";

                bool ok;
                if (_isEdit)
                {
                    // _id is passed as both the first and the last argument.
                    ok = Facad.Facad.QCTestUpdate(
                        _id, _txtTestCode.Text, _txtStandard.Text, _cboAnalyteType.Text, _txtAnalyte.Text,
                        _txtShortName.Text, viTest, _metudeBias, _metudeCV, _cvi, _cvg, _i, _b, te, _id);
                }
                else
                {
                    ok = Facad.Facad.QCTestInsert(
                        _id, _txtTestCode.Text, _txtStandard.Text, _cboAnalyteType.Text, _txtAnalyte.Text,
                        _txtShortName.Text, viTest, _metudeBias, _metudeCV, _cvi, _cvg, _i, _b, te);
                }

                // On a false result the dialog stays open and keeps the user's input, so it can be
                // corrected and saved again.
                if (!ok)
                {
                    MessageBox.Show(this, "ثبت انجام نشد. مقادیر فیلدها را بررسی کنید.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // OK tells the caller that a record was written; Cancel and the window close
                // button leave a different result.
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

        /// <summary>
        /// Reachable only in edit mode, because the button is created only then. The confirmation
        /// shows the current short name. A refused confirmation returns before any database call,
        /// and a successful delete closes the dialog with OK, just as Save does.
        /// </summary>
        private void Delete()
        {
            if (!FigmaConfirmForm.Ask(this, "حذف تست", "آیا این تست حذف شود؟", _txtShortName.Text, "بله، حذف"))
                return;
            try
            {
                Facad.Facad.ResetTransaction();
                if (!Facad.Facad.QCTestDelete(_id))
                {
                    MessageBox.Show(this, "حذف انجام نشد.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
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
