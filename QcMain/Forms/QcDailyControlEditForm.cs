/*
 * Shows a modal dialog that lets the user change the device, control level, serum lot, run and
 * date of a daily QC control session, then rebuilds the session from those choices. The
 * constructor lays out the controls through BuildUi and waits for the Shown event to fill them
 * from the session. BindSession loads the devices, selects the stored level and date, then loads
 * the lots for that level and the runs. Changing the level reloads the lot list while trying to
 * keep the current lot. SaveChanges checks the date, asks QcDailyControlDefaultsService.Resolve
 * for a new session, copies the program name and chosen lot onto it and closes with OK, after
 * which the Session property returns the new object.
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
    /// تغییر تنظیمات کنترل آنالیت.
    /// </summary>
    public class QcDailyControlEditForm : Form
    {
        /// <summary>
        /// Passed to Resolve on save and not otherwise read by this form.
        /// </summary>
        private readonly string _wizardType;
        /// <summary>
        /// Holds the session passed in until SaveChanges replaces it with the resolved one; on
        /// cancel it stays the original object, so Session returns what the caller supplied.
        /// </summary>
        private QcDailyControlSession _session;

        private FigmaComboBox _cboDevice;
        private FigmaComboBox _cboLot;
        private FigmaComboBox _cboLevel;
        private FigmaComboBox _cboRun;
        private FigmaPersianDateField _dateField;

        public QcDailyControlSession Session
        {
            get { return _session; }
        }

        public QcDailyControlEditForm(string wizardType, QcDailyControlSession session)
        {
            _wizardType = wizardType;
            _session = session;
            Text = "تغییر تنظیمات کنترل آنالیت";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(640, 592);
            Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Regular);
            BackColor = FigmaWindowsTheme.Paper;
            Padding = new Padding(0);
            DoubleBuffered = true;
            BuildUi();
            // The lists are filled on Shown rather than in the constructor, so the service calls
            // run only once the dialog is displayed.
            Shown += (s, e) => BindSession();
        }

        private void BuildUi()
        {
            // A null session leaves the header's instrument line empty instead of failing.
            var instrumentLine = _session != null ? _session.TitleFa : "";
            var header = new FigmaModalHeader(
                "تغییر تنظیمات کنترل آنالیت",
                "تنظیمات فعلی کنترل را بررسی و در صورت نیاز اصلاح کنید.",
                instrumentLine);
            var footer = BuildFooter();
            var warning = BuildWarning();
            var body = BuildFormBody();
            // Docked controls are laid out from the last added to the first, so the header takes
            // the top edge first, the footer takes the bottom, the warning sits below the header
            // and the body fills what is left; changing this add order changes the layout.
            Controls.Add(body);
            Controls.Add(warning);
            Controls.Add(footer);
            Controls.Add(header);
        }

        private Panel BuildWarning()
        {
            // RTL: آیکون "!" در سمت راست کادر می‌آید.
            var wrap = new Panel
            {
                Dock = DockStyle.Top,
                Height = 128,
                Padding = new Padding(24, 16, 24, 8),
                BackColor = FigmaWindowsTheme.Paper,
                RightToLeft = RightToLeft.No
            };
            var banner = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.No
            };
            // The banner paints its own rounded warning background and border, since its BackColor
            // is transparent.
            banner.Paint += (s, e) =>
            {
                FigmaWindowsTheme.PaintRoundedFill(e.Graphics, banner.ClientRectangle,
                    FigmaWindowsTheme.WarningBg, 8, FigmaWindowsTheme.WarningBorder);
            };

            var icon = new Panel
            {
                Size = new Size(28, 28),
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.No
            };
            icon.Paint += (s, e) =>
            {
                FigmaWindowsTheme.PaintRoundedFill(e.Graphics, icon.ClientRectangle, FigmaWindowsTheme.Paper, 6);
                TextRenderer.DrawText(e.Graphics, "!", FigmaWindowsTheme.Font(11f, FontStyle.Bold),
                    icon.ClientRectangle, Color.FromArgb(240, 165, 43),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };

            var title = new Label
            {
                AutoSize = false,
                Height = 22,
                Text = "هشدار مهم!!!",
                Font = FigmaWindowsTheme.Font(10f, FontStyle.Bold),
                ForeColor = Color.FromArgb(251, 173, 48),
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(title);
            // Assigned again after ApplyRtlLabel so the title ends with this orange whatever that
            // call sets; the same pattern follows for the description and the field labels.
            title.ForeColor = Color.FromArgb(251, 173, 48);

            var desc = new Label
            {
                AutoSize = false,
                Text = "تغییر تنظیمات کنترل می\u200Cتواند بر فرآیند کنترل کیفی آزمایشگاه تأثیر بگذارد. قبل از اعمال تغییرات، از صحت تمامی مقادیر اطمینان حاصل کنید.",
                Font = FigmaWindowsTheme.Font(8.5f, FontStyle.Regular),
                ForeColor = FigmaWindowsTheme.TextSecondary,
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(desc);
            desc.ForeColor = FigmaWindowsTheme.TextSecondary;
            desc.TextAlign = ContentAlignment.TopLeft;

            banner.Controls.Add(desc);
            banner.Controls.Add(title);
            banner.Controls.Add(icon);
            // Child positions are computed by hand on every resize, and because the banner's
            // RightToLeft is No they count from the left. With the 640-wide client the banner is
            // 592 by 104 once the wrap padding is removed, so the icon lands at x = 592 - 16 - 28
            // = 548 and y = max(8, 38) = 38. The text width is max(80, 548 - 16 - 12) = 520, which
            // gives the title bounds 16,10,520,22 and a description height of max(44, 104 - 46) =
            // 58.
            banner.Resize += (s, e) =>
            {
                const int pad = 16;
                icon.Location = new Point(banner.Width - pad - icon.Width, Math.Max(8, (banner.Height - icon.Height) / 2));
                var textW = Math.Max(80, icon.Left - pad - 12);
                title.SetBounds(pad, 10, textW, 22);
                desc.SetBounds(pad, 34, textW, Math.Max(44, banner.Height - 46));
            };

            wrap.Controls.Add(banner);
            return wrap;
        }

        private Panel BuildFormBody()
        {
            var wrap = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24, 16, 24, 24),
                BackColor = FigmaWindowsTheme.Paper,
                RightToLeft = RightToLeft.Yes
            };

            // Three fixed 78-pixel rows add up to the 234-pixel height; with the FixedSize grow
            // style the grid holds exactly these six cells.
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 234,
                ColumnCount = 2,
                RowCount = 3,
                RightToLeft = RightToLeft.Yes,
                BackColor = Color.Transparent,
                GrowStyle = TableLayoutPanelGrowStyle.FixedSize
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 78f));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 78f));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 78f));

            _cboDevice = new FigmaComboBox();
            _cboLot = new FigmaComboBox();
            _cboLevel = new FigmaComboBox();
            _cboLevel.Add(QcLevelDisplay.Format(1));
            _cboLevel.Add(QcLevelDisplay.Format(2));
            _cboLevel.Add(QcLevelDisplay.Format(3));
            // When the level changes, the lots are reloaded for the new level, and the lot
            // currently picked is kept if the new list has the same serial.
            _cboLevel.SelectedIndexChanged += (s, e) => LoadLotList(keepSelection: true);
            _cboRun = new FigmaComboBox();
            _dateField = new FigmaPersianDateField();

            grid.Controls.Add(MakeField("تاریخ (Date) *", _dateField, required: true), 0, 0);
            grid.Controls.Add(MakeField("دستگاه", _cboDevice), 1, 0);
            grid.Controls.Add(MakeField("Level", _cboLevel), 0, 1);
            grid.Controls.Add(MakeField("سرم کنترل", _cboLot), 1, 1);
            grid.Controls.Add(MakeField("Run", _cboRun), 0, 2);
            // An empty panel fills the sixth cell so that the grid stays two by three.
            grid.Controls.Add(new Panel { BackColor = Color.Transparent, Margin = new Padding(0) }, 1, 2);

            wrap.Controls.Add(grid);
            return wrap;
        }

        /// <summary>
        /// Stacks a caption above an input inside a fill-docked panel, and required appends an
        /// extra asterisk to the caption. The input is added before the label, so with docking
        /// running from the last added control the label takes the top and the input sits under it
        /// at a fixed 40-pixel height.
        /// </summary>
        private static Panel MakeField(string label, Control input, bool required = false)
        {
            var panel = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 8, 8),
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.No
            };
            var lbl = new Label
            {
                Dock = DockStyle.Top,
                Height = 26,
                Text = required ? label + "  *" : label,
                Font = FigmaWindowsTheme.Font(10f, FontStyle.Regular),
                ForeColor = FigmaWindowsTheme.TextSecondary,
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(lbl);
            lbl.ForeColor = FigmaWindowsTheme.TextSecondary;
            input.Dock = DockStyle.Top;
            input.Height = 40;
            panel.Controls.Add(input);
            panel.Controls.Add(lbl);
            return panel;
        }

        private Panel BuildFooter()
        {
            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 76,
                BackColor = FigmaWindowsTheme.Paper,
                RightToLeft = RightToLeft.No,
                Padding = new Padding(24, 16, 24, 16)
            };
            // Draws a one-pixel rule along the footer's top edge to separate it from the body.
            footer.Paint += (s, e) =>
            {
                using (var pen = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };

            var btnCancel = new FigmaRoundedButton
            {
                Text = "انصراف", Width = 88, Height = 44, Dock = DockStyle.Left, CornerRadius = 12
            };
            FigmaWindowsTheme.ApplyGhostButton(btnCancel);
            btnCancel.Font = FigmaWindowsTheme.Font(10f, FontStyle.Regular);
            btnCancel.Height = 44;
            btnCancel.Click += (s, e) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            var btnSave = new FigmaRoundedButton
            {
                Text = "ثبت تغییرات", Width = 128, Height = 44, Dock = DockStyle.Right, CornerRadius = 12
            };
            FigmaWindowsTheme.ApplyTintedOutlineButton(btnSave, FigmaWindowsTheme.Primary);
            btnSave.Font = FigmaWindowsTheme.Font(10f, FontStyle.Bold);
            btnSave.Height = 44;
            btnSave.Click += (s, e) => SaveChanges();

            footer.Controls.Add(btnSave);
            footer.Controls.Add(btnCancel);
            // Enter triggers the save button's click, and so SaveChanges, while Escape triggers
            // the cancel button's click.
            AcceptButton = btnSave;
            CancelButton = btnCancel;
            return footer;
        }

        private void BindSession()
        {
            // Devices are loaded before the level is set. The lot list is then reloaded explicitly
            // with keepSelection false, so the session's stored serial decides the lot rather than
            // whatever lot was picked during a level change.
            LoadDeviceList();
            if (_cboLevel.Count > 0)
                _cboLevel.SelectedIndex = _session != null ? Math.Max(0, Math.Min(2, _session.LevelIndex)) : 0;
            _dateField.DateValue = _session != null ? (_session.Date ?? "") : "";
            LoadLotList(keepSelection: false);
            LoadRunList();
        }

        /// <summary>
        /// Fills the device combo from the instruments registered for the session's QC form and
        /// selects the session's instrument. Any exception from the service, a null result or a
        /// data set with no tables leaves the list empty.
        /// </summary>
        private void LoadDeviceList()
        {
            _cboDevice.Clear();
            if (_session == null) return;

            System.Data.DataSet instruments;
            try
            {
                instruments = QcDailyControlDefaultsService.GetInstruments(_session.QcFormName);
            }
            catch
            {
                return;
            }

            if (instruments == null || instruments.Tables.Count == 0) return;

            var selectedIndex = -1;
            foreach (System.Data.DataRow row in instruments.Tables[0].Rows)
            {
                // Codes are trimmed before being compared with the session's InstrumentCode, which
                // is compared as it is and case-sensitively; if several rows match, the last one
                // is selected.
                var code = Convert.ToString(row["Instrument_Code"]).Trim();
                var caption = Convert.ToString(row["InsType_NameFa"]) + " - " + Convert.ToString(row["Instrument_Name"]);
                var idx = _cboDevice.Add(new NamedItem(code, caption));
                if (_session.InstrumentCode == code)
                    selectedIndex = idx;
            }

            // When no row matches the stored instrument, the first device is selected, so a device
            // is picked whenever the list has any.
            if (selectedIndex >= 0)
                _cboDevice.SelectedIndex = selectedIndex;
            else if (_cboDevice.Count > 0)
                _cboDevice.SelectedIndex = 0;
        }

        /// <summary>
        /// Refills the lot combo for the selected level. With keepSelection the key of the
        /// currently selected lot is remembered before clearing; otherwise the session's
        /// SerumSerial is used. A matching serial is reselected, or else the first lot is chosen;
        /// an empty or null remembered key never matches.
        /// </summary>
        private void LoadLotList(bool keepSelection)
        {
            string previous = null;
            if (keepSelection)
            {
                var sel = _cboLot.SelectedItem as NamedItem;
                if (sel != null) previous = sel.Key;
            }
            else if (_session != null)
            {
                previous = _session.SerumSerial;
            }

            _cboLot.Clear();
            // The list is cleared before this check, so with no session or no selected level the
            // combo ends up empty.
            if (_session == null || _cboLevel.SelectedIndex < 0) return;

            // Any exception here is swallowed, leaving the lot list with whatever rows were added
            // before it and possibly nothing selected.
            try
            {
                // The level's zero-based combo index is passed straight to the service, so 0
                // stands for the first level entry.
                var ds = QcDailyControlDefaultsService.GetSerumListByLevel(_session.FormId, _cboLevel.SelectedIndex);
                if (ds == null || ds.Tables.Count == 0) return;

                int selectedIndex = -1;
                foreach (System.Data.DataRow row in ds.Tables[0].Rows)
                {
                    var key = Convert.ToString(row["SerumControl_Serial"]);
                    var company = Convert.ToString(row["SerumControl_Company"]);
                    var name = Convert.ToString(row["SerumControl_Name"]);
                    var caption = key + " · " + name;
                    // The company is kept in Extra so that SaveChanges can copy it onto the
                    // session.
                    var idx = _cboLot.Add(new NamedItem(key, caption, company));
                    if (!string.IsNullOrEmpty(previous) && previous == key)
                        selectedIndex = idx;
                }

                if (selectedIndex >= 0)
                    _cboLot.SelectedIndex = selectedIndex;
                else if (_cboLot.Count > 0)
                    _cboLot.SelectedIndex = 0;
            }
            catch
            {
                // ignore
            }
        }

        private void LoadRunList()
        {
            _cboRun.Clear();
            // The first entry has an empty key and stands for a new run; SaveChanges treats an
            // empty key as isNew.
            _cboRun.Add(new NamedItem("", "Run جدید"));
            // Defaults to the new-run entry; an existing run is selected only when the session is
            // not a new run and its Run equals the entry's value.
            int selectedIndex = 0;
            if (_session != null && _session.ExistingRuns != null)
            {
                foreach (var run in _session.ExistingRuns)
                {
                    var idx = _cboRun.Add(new NamedItem(run, "Run " + FigmaWindowsTheme.ToPersianDigits(run)));
                    if (!_session.IsNewRun && _session.Run == run)
                        selectedIndex = idx;
                }
            }
            _cboRun.SelectedIndex = selectedIndex;
        }

        /// <summary>
        /// Validates the date, builds a new session from the current selections and closes with OK;
        /// a missing date marks the field and keeps the dialog open.
        /// </summary>
        private void SaveChanges()
        {
            var date = _dateField.DateValue;
            if (string.IsNullOrWhiteSpace(date))
            {
                // HasError followed by Invalidate repaints the date field in its error state; both
                // are reset below once a date is present.
                _dateField.HasError = true;
                _dateField.Invalidate();
                MessageBox.Show(this, "انتخاب تاریخ الزامی است", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _dateField.HasError = false;
            _dateField.Invalidate();

            var dev = _cboDevice.SelectedItem as NamedItem;
            var instrumentCode = dev != null ? dev.Key : null;
            // A level index of -1, meaning nothing is selected, falls back to 0.
            var levelIndex = _cboLevel.SelectedIndex < 0 ? 0 : _cboLevel.SelectedIndex;
            var runSel = _cboRun.SelectedItem as NamedItem;
            // No run selected, or the empty-key entry, means a new run with a null run value; an
            // item keyed "3" gives isNew false and run "3".
            bool isNew = runSel == null || string.IsNullOrEmpty(runSel.Key);
            string run = isNew ? null : runSel.Key;

            // The program code and name are read from the old session before it is replaced; the
            // code goes into Resolve and the name is restored on the result afterwards.
            var programCode = _session != null ? _session.ProgramCode : null;
            var programName = _session != null ? _session.ProgramName : null;
            // The old session object is dropped here, so everything the dialog returns comes from
            // Resolve plus the fields copied below.
            _session = QcDailyControlDefaultsService.Resolve(
                _wizardType, instrumentCode, levelIndex, date, run, isNew, programCode);

            // A non-blank program name overrides both ProgramName and the Persian title of the
            // resolved session.
            if (!string.IsNullOrWhiteSpace(programName))
            {
                _session.ProgramName = programName;
                _session.TitleFa = programName;
            }

            var lot = _cboLot.SelectedItem as NamedItem;
            // Lot fields are copied only when a lot with a non-empty serial is selected; otherwise
            // the serum fields stay as Resolve set them. Company falls back to an empty string
            // when no company was stored.
            if (lot != null && !string.IsNullOrEmpty(lot.Key))
            {
                _session.SerumSerial = lot.Key;
                _session.Company = lot.Extra ?? "";
                _session.SerumCaption = lot.Caption;
                _session.HasSerum = true;
            }

            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Pairs a stored key with the text shown for it, plus an optional extra value. ToString
        /// returns Caption, so a list that shows items by ToString displays the caption while Key
        /// carries the code.
        /// </summary>
        private sealed class NamedItem
        {
            public readonly string Key;
            public readonly string Caption;
            public readonly string Extra;

            public NamedItem(string key, string caption, string extra = null)
            {
                Key = key;
                Caption = caption;
                Extra = extra;
            }

            public override string ToString() { return Caption; }
        }
    }
}
