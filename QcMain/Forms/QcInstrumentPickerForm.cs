/*
 * Shows a modal dialog for choosing a registered instrument for one QC form, offering either the
 * last instrument used or one picked from a list of buttons. The constructor turns the wizard type
 * into a form id and its English and Persian names, builds the layout, and loads the instruments
 * once the dialog is shown. LoadInstruments creates one button per instrument row, then looks up
 * the last instrument and, if it is accepted, preselects it through the first radio button.
 * _selectedIns follows whichever radio is checked, and OK closes only when it is not blank, after
 * which SelectedInstrumentCode returns it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Models;
using QcMain.Services;
using QcMain.Theme;
using Facad;

namespace QcMain.Forms
{
    /// <summary>
    /// انتخاب دستگاه از فهرست دستگاه‌های ثبت‌شده.
    /// </summary>
    public class QcInstrumentPickerForm : Form
    {
        private readonly string _formId;
        private readonly string _qcFormName;
        private readonly string _titleFa;
        private Panel _list;
        private Label _lblWarning;
        private RadioButton _rdoLast;
        private RadioButton _rdoList;
        /// <summary>
        /// The chosen code, set from _lastIns or _listIns by the radio handlers or directly by an
        /// instrument button.
        /// </summary>
        private string _selectedIns = "";
        private string _lastIns = "";
        private string _listIns = "";

        public string SelectedInstrumentCode { get { return _selectedIns; } }

        public QcInstrumentPickerForm(string wizardType, string dialogTitle = null)
        {
            _formId = QcFormMetadata.ToFormId(wizardType);
            _qcFormName = QcFormMetadata.ToEnglishName(_formId);
            _titleFa = QcFormMetadata.ToPersianName(_formId);
            // A title supplied by the caller replaces the default, which is built from the Persian
            // form name.
            Text = dialogTitle ?? ("انتخاب دستگاه — " + _titleFa);
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ShowInTaskbar = false;
            ClientSize = new Size(640, 480);
            Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Regular);
            BackColor = FigmaWindowsTheme.PageBg;
            Padding = new Padding(20);
            DoubleBuffered = true;
            BuildUi();
            Shown += (s, e) => LoadInstruments();
        }

        private void BuildUi()
        {
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 44, BackColor = Color.Transparent };
            var btnCancel = new FigmaRoundedButton { Text = "انصراف", Width = 100, Height = 34, Dock = DockStyle.Left };
            FigmaWindowsTheme.ApplyGhostButton(btnCancel);
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            var btnOk = new FigmaRoundedButton { Text = "تایید", Width = 100, Height = 34, Dock = DockStyle.Right };
            FigmaWindowsTheme.ApplyPrimaryButton(btnOk);
            btnOk.Click += (s, e) =>
            {
                // OK is refused while nothing is selected, which includes the list radio being
                // checked before any instrument button was clicked.
                if (string.IsNullOrWhiteSpace(_selectedIns))
                {
                    MessageBox.Show(this, "یک دستگاه انتخاب کنید.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                DialogResult = DialogResult.OK;
                Close();
            };
            bottom.Controls.Add(btnOk);
            bottom.Controls.Add(btnCancel);

            // Stays disabled until LoadInstruments finds an accepted last instrument. Both radios
            // sit directly on the form, so checking one unchecks the other, and its handler copies
            // the matching code into _selectedIns.
            _rdoLast = new RadioButton { Dock = DockStyle.Top, Height = 28, RightToLeft = RightToLeft.Yes, Enabled = false };
            _rdoList = new RadioButton { Dock = DockStyle.Top, Height = 28, Text = "انتخاب از لیست", Checked = true, RightToLeft = RightToLeft.Yes };
            _rdoLast.CheckedChanged += (s, e) => { if (_rdoLast.Checked) _selectedIns = _lastIns; };
            _rdoList.CheckedChanged += (s, e) => { if (_rdoList.Checked) _selectedIns = _listIns; };
            _lblWarning = new Label
            {
                Dock = DockStyle.Top,
                Height = 36,
                Visible = false,
                ForeColor = FigmaWindowsTheme.Error,
                Text = "دستگاهی در این بخش ثبت نشده است.",
                RightToLeft = RightToLeft.Yes
            };
            _list = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = FigmaWindowsTheme.Paper };

            // Docking runs from the last added control, so the button bar takes the bottom first,
            // the last-device radio, the list radio and the warning then stack from the top, and
            // the list fills the rest.
            Controls.Add(_list);
            Controls.Add(_lblWarning);
            Controls.Add(_rdoList);
            Controls.Add(_rdoLast);
            Controls.Add(bottom);
        }

        private void LoadInstruments()
        {
            _list.Controls.Clear();
            System.Data.DataSet ds;
            try
            {
                ds = QcDailyControlDefaultsService.GetInstruments(_qcFormName);
            }
            catch (Exception ex)
            {
                // Service errors are shown to the user and leave the list empty.
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var count = ds != null && ds.Tables.Count > 0 ? ds.Tables[0].Rows.Count : 0;
            _lblWarning.Visible = count == 0;

            // With no rows, the last-instrument lookup below is skipped as well.
            if (count == 0)
                return;

            int y = 4;
            foreach (System.Data.DataRow r in ds.Tables[0].Rows)
            {
                var code = Convert.ToString(r["Instrument_Code"]).Trim();
                var caption = Convert.ToString(r["InsType_NameFa"]) + " - " + Convert.ToString(r["Instrument_Name"]);
                // Buttons are stacked 44 pixels apart, 40 high with a 4-pixel gap, so the third
                // sits at y = 4 + 2 × 44 = 92; each is 24 pixels narrower than the list's client
                // width.
                var btn = new FigmaRoundedButton
                {
                    Text = caption,
                    Tag = code,
                    Width = _list.ClientSize.Width - 24,
                    Height = 40,
                    Location = new Point(4, y),
                    Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                    TextAlign = ContentAlignment.MiddleLeft
                };
                FigmaWindowsTheme.ApplyGhostButton(btn);
                btn.Click += (s, e) =>
                {
                    // _selectedIns is set here as well because, when the list radio is already
                    // checked, setting Checked again raises no CheckedChanged.
                    _listIns = code;
                    _selectedIns = code;
                    _rdoList.Checked = true;
                    Highlight(btn);
                };
                _list.Controls.Add(btn);
                y += 44;
            }

            // آخرین دستگاه
            try
            {
                // The last instrument is offered only if it is non-blank and IsInstrument accepts
                // it for this lab and form; it then becomes the selection and its radio is
                // checked. Exceptions here are ignored, which leaves the list choice in place.
                var last = Facad.Facad.QCBiochemistryGetOldIns(_formId);
                if (!string.IsNullOrWhiteSpace(last) && Facad.Facad.IsInstrument(last, Facad.Facad.GetLabCode(), _qcFormName))
                {
                    _lastIns = last;
                    _selectedIns = last;
                    _rdoLast.Enabled = true;
                    _rdoLast.Text = "آخرین دستگاه (" + last + ")";
                    _rdoLast.Checked = true;
                }
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Gives the clicked button the primary style and resets every other instrument button in
        /// the list to the ghost style.
        /// </summary>
        private void Highlight(FigmaRoundedButton selected)
        {
            foreach (Control c in _list.Controls)
            {
                var b = c as FigmaRoundedButton;
                if (b == null) continue;
                if (ReferenceEquals(b, selected))
                    FigmaWindowsTheme.ApplyPrimaryButton(b);
                else
                    FigmaWindowsTheme.ApplyGhostButton(b);
            }
        }
    }
}
