/*
 * Shows a dialog that edits one instrument's LIS receive profile and saves or deletes it through
 * QcLisProfileStore. The constructor loads the saved profile or a fresh one, builds every control,
 * fills the model and journal-format lists, then copies the profile into the controls. Choosing a
 * model fills read-only serial settings and switches between the serial and TCP boxes. Choosing a
 * journal format or folder rescans the folder for machine names and rechecks that machine against
 * the device. On save, TryCollect writes every control back into the same profile object and
 * validates it before the store is called.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Models;
using QcMain.Services;
using QcMain.Theme;

namespace QcMain.Forms
{
    public class QcLisSettingsForm : Form
    {
        /// <summary>
        /// Device the dialog was opened for. It may be null; every read guards against that and
        /// falls back to an empty instrument code.
        /// </summary>
        private readonly QcDeviceSummary _device;
        /// <summary>
        /// The single profile object this dialog edits: BindProfile reads it into the controls and
        /// TryCollect writes the controls back into it before it is saved.
        /// </summary>
        private readonly QcLisProfile _profile;
        private RadioButton _rdoDirect, _rdoJournal;
        private Panel _directHost, _journalHost;
        private FigmaComboBox _cboModel;
        private Label _lblProtocol, _lblNotes;
        private Panel _serialBox, _tcpBox;
        private ComboBox _cboCom;
        private TextBox _txtBaud, _txtParity, _txtData, _txtStop;
        private TextBox _txtTcpPort;
        private TextBox _txtJournal;
        private RadioButton _rdoSaved, _rdoEach, _rdoFirst;
        private TextBox _txtPatient;
        private Label _lblPatientHint;
        private FigmaComboBox _cboJournalFormat;
        private FigmaComboBox _cboJournalMachine;
        private Label _lblMachineHint;
        /// <summary>
        /// Machine names returned by the last folder scan. EffectiveJournalMachine falls back to
        /// this list when it holds exactly one name.
        /// </summary>
        private IList<string> _detectedList = new List<string>();
        /// <summary>
        /// Count from the last scan. TryCollect uses it to demand an explicit machine when the
        /// folder holds data from more than one machine.
        /// </summary>
        private int _detectedMachineCount;
        /// <summary>
        /// True only when a saved profile existed at construction. BuildFooter reads it to show the
        /// delete button, so it must be set before BuildUi runs.
        /// </summary>
        private readonly bool _hasSaved;
        private Label _lblMachineCheck;
        private CheckBox _chkMachineConfirm;
        /// <summary>
        /// Result of the last machine check, cached by journal machine name so a repeated refresh
        /// for the same name keeps the user's confirmation tick.
        /// </summary>
        private QcLisMachineCheck _machineCheck;
        private Label _lblJournalFormatNotes;
        private FigmaComboBox _cboLotSource;

        /// <summary>
        /// Order matters: _hasSaved is set before BuildUi, the combo boxes are created before
        /// LoadModels fills them, and BindProfile runs last because it selects items in those
        /// lists.
        /// </summary>
        public QcLisSettingsForm(QcDeviceSummary device)
        {
            _device = device;
            var code = device?.InstrumentCode ?? "";
            var saved = QcLisProfileStore.Find(code);
            _hasSaved = saved != null;
            // Find returns null when nothing is stored, and Load then supplies a profile for the
            // same code.
            _profile = saved ?? QcLisProfileStore.Load(code);

            Text = "تنظیمات دریافت LIS";
            RightToLeft = RightToLeft.Yes;
            // The form reads right to left, but its layout is not mirrored; the inner panels reset
            // RightToLeft to No so docking and positions stay left to right.
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(760, 680);
            Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Regular);
            BackColor = FigmaWindowsTheme.Paper;

            BuildUi();
            LoadModels();
            BindProfile();
        }

        /// <summary>
        /// Top-docked children are laid out from the last added to the first. This is why each
        /// group adds its title last (so it sits on top) and the stack adds the mode panel last.
        /// </summary>
        private void BuildUi()
        {
            var header = new FigmaModalHeader(
                "تنظیمات دریافت LIS",
                "داده کنترل روزانه یا مستقیم از دستگاه می‌آید یا از ژورنال LIS آزمایشگاه. ذخیره فقط بعد از تایید شماست.",
                _device?.InstrumentName ?? "");

            var footer = BuildFooter();
            // Scrolling works because the stack inside has a fixed size and is not docked, so the
            // body scrolls once the stack is taller than the visible area.
            var body = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                RightToLeft = RightToLeft.No,
                BackColor = FigmaWindowsTheme.Paper
            };

            var stack = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(712, 1040),
                Padding = new Padding(24, 12, 24, 8),
                RightToLeft = RightToLeft.No,
                BackColor = FigmaWindowsTheme.Paper
            };

            // The two mode radios share this panel and so are mutually exclusive. CheckedChanged
            // fires on both the button being cleared and the one being set, and ApplyMode only
            // reads the current state, so running it twice is harmless.
            var modePanel = Stack(92);
            _rdoDirect = Radio("دریافت مستقیم از دستگاه، با تنظیم LIS همان مدل");
            _rdoJournal = Radio("ژورنال LIS آزمایشگاه؛ فقط فایل‌های تاریخ‌هایی که کنترل روزانه ندارند");
            _rdoDirect.CheckedChanged += (s, e) => ApplyMode();
            _rdoJournal.CheckedChanged += (s, e) => ApplyMode();
            modePanel.Controls.Add(_rdoJournal);
            modePanel.Controls.Add(_rdoDirect);
            modePanel.Controls.Add(Title("روش دریافت"));

            _directHost = BuildDirect();
            _journalHost = BuildJournal();

            // The patient radios sit in their own panel, so they form a separate group from the
            // mode radios.
            var patientPanel = Stack(214);
            _rdoSaved = Radio("یک کد ثابت؛ همین‌جا یک‌بار ذخیره شود");
            _rdoEach = Radio("هر بار دریافت، کد را از کاربر بپرس");
            _rdoFirst = Radio("همیشه اولین بیماری که همان روز به دستگاه داده می‌شود");
            _rdoSaved.CheckedChanged += (s, e) => ApplyPatientRule();
            _rdoEach.CheckedChanged += (s, e) => ApplyPatientRule();
            _rdoFirst.CheckedChanged += (s, e) => ApplyPatientRule();
            _txtPatient = FieldBox();
            _lblPatientHint = HintLabel("");
            patientPanel.Controls.Add(_lblPatientHint);
            patientPanel.Controls.Add(Labeled("کد بیمار / نمونه", _txtPatient));
            patientPanel.Controls.Add(_rdoFirst);
            patientPanel.Controls.Add(_rdoEach);
            patientPanel.Controls.Add(_rdoSaved);
            patientPanel.Controls.Add(Title("کد بیمار یا نمونه کنترل"));

            var lotPanel = Stack(104);
            _cboLotSource = new FigmaComboBox { Height = 40, Dock = DockStyle.Top };
            // Each item's Id is the enum member name. TryCollect parses it back with
            // Enum.TryParse, and BindProfile selects it with LotSource.ToString().
            foreach (QcLisLotSource src in new[] { QcLisLotSource.Auto, QcLisLotSource.SpecimenId,
                                                   QcLisLotSource.PatientId, QcLisLotSource.Manual })
                _cboLotSource.Add(new QcNamedItem(src.ToString(), QcLisProfileStore.LotSourceLabel(src)));
            lotPanel.Controls.Add(HintLabel("سریال در فرم تایید قابل اصلاح است. سطح (Level) از روی سرم کنترل همین سریال پیدا می‌شود."));
            lotPanel.Controls.Add(Labeled("منبع سریال کنترل در خروجی", _cboLotSource));
            lotPanel.Controls.Add(Title("سریال کنترل (لات نامبر)"));

            var runNote = HintLabel("Run همیشه جدید است. بعد از دریافت، برای هر روزی که کنترل روزانه ندارد فرم تایید باز می‌شود و تا تایید شما در پایگاه ذخیره نمی‌شود.");
            runNote.Height = 48;
            runNote.Dock = DockStyle.Top;
            stack.Controls.Add(runNote);
            stack.Controls.Add(lotPanel);
            stack.Controls.Add(patientPanel);
            stack.Controls.Add(_journalHost);
            stack.Controls.Add(_directHost);
            stack.Controls.Add(modePanel);
            body.Controls.Add(stack);
            // Body is added first and header last. The header is docked to the top and the footer
            // to the bottom, and the filled body takes the space left between them.
            Controls.Add(body);
            Controls.Add(footer);
            Controls.Add(header);
        }

        /// <summary>
        /// Builds the direct-device section: model picker, protocol and notes labels, a serial box
        /// and a TCP box, with only one of the two boxes shown at a time.
        /// </summary>
        private Panel BuildDirect()
        {
            var panel = new Panel { Dock = DockStyle.Top, Height = 250, RightToLeft = RightToLeft.No, Padding = new Padding(0, 0, 0, 8) };

            _cboModel = new FigmaComboBox { Height = 40, Dock = DockStyle.Top };
            // A user change passes true, so the TCP port box takes the new model's default listen
            // port.
            _cboModel.SelectedIndexChanged += (s, e) => ApplySelectedModel(true);
            var modelPanel = Labeled("مدل دستگاه", _cboModel);
            modelPanel.Dock = DockStyle.Top;
            modelPanel.Height = 70;

            _lblProtocol = new Label
            {
                Dock = DockStyle.Top, Height = 22,
                Font = FigmaWindowsTheme.Font(9f, FontStyle.Bold),
                ForeColor = FigmaWindowsTheme.Primary,
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(_lblProtocol);

            _lblNotes = HintLabel("");
            _lblNotes.Height = 36;

            // The serial fields are read-only and are filled from the selected catalog model; only
            // the COM port is chosen here.
            _serialBox = new Panel { Dock = DockStyle.Top, Height = 78, RightToLeft = RightToLeft.No };
            _cboCom = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 110,
                Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Regular)
            };
            // The port list is re-read every time the drop-down opens, keeping the current
            // selection when it is still listed.
            _cboCom.DropDown += (s, e) => RefreshPorts(true);
            _txtBaud = ReadOnlyBox(70);
            _txtParity = ReadOnlyBox(70);
            _txtData = ReadOnlyBox(40);
            _txtStop = ReadOnlyBox(50);
            // Inline places each field at a fixed x offset inside this panel, so the five fields
            // sit side by side.
            _serialBox.Controls.Add(Inline("COM", _cboCom, 8));
            _serialBox.Controls.Add(Inline("Baud", _txtBaud, 140));
            _serialBox.Controls.Add(Inline("Parity", _txtParity, 250));
            _serialBox.Controls.Add(Inline("Data", _txtData, 360));
            _serialBox.Controls.Add(Inline("Stop", _txtStop, 440));

            // Hidden at first; ApplySelectedModel shows it only for models that use TCP.
            _tcpBox = new Panel { Dock = DockStyle.Top, Height = 70, RightToLeft = RightToLeft.No, Visible = false };
            _txtTcpPort = FieldBox();
            _txtTcpPort.Width = 120;
            _txtTcpPort.Dock = DockStyle.None;
            var tcpPanel = Labeled("پورت شنود TCP", _txtTcpPort);
            tcpPanel.Dock = DockStyle.Left;
            tcpPanel.Width = 220;
            _tcpBox.Controls.Add(tcpPanel);

            panel.Controls.Add(_tcpBox);
            panel.Controls.Add(_serialBox);
            panel.Controls.Add(_lblNotes);
            panel.Controls.Add(_lblProtocol);
            panel.Controls.Add(modelPanel);
            return panel;
        }

        /// <summary>
        /// Builds the journal section: format picker with notes, a folder box with a browse button,
        /// the machine picker with a scan button, the machine-check verdict and its confirmation
        /// box.
        /// </summary>
        private Panel BuildJournal()
        {
            var panel = new Panel { Dock = DockStyle.Top, Height = 392, Visible = false, RightToLeft = RightToLeft.No, Padding = new Padding(0, 0, 0, 8) };

            _cboJournalFormat = new FigmaComboBox { Height = 40, Dock = DockStyle.Top };
            // Changing the format rescans the folder, because only formats that support a machine
            // filter can list machines.
            _cboJournalFormat.SelectedIndexChanged += (s, e) => ApplyJournalFormat();
            var formatPanel = Labeled("قالب ژورنال", _cboJournalFormat);
            formatPanel.Height = 70;
            _lblJournalFormatNotes = HintLabel("");
            _lblJournalFormatNotes.Height = 30;

            _txtJournal = FieldBox();
            var folderPanel = new Panel { Dock = DockStyle.Top, Height = 70, RightToLeft = RightToLeft.No };
            var folderInner = Labeled("پوشه فایل‌های ژورنال", _txtJournal);
            folderInner.Dock = DockStyle.Fill;
            var browse = new FigmaRoundedButton { Text = "انتخاب پوشه", Width = 120, Height = 40, Dock = DockStyle.Left, Margin = new Padding(8, 22, 0, 0) };
            FigmaWindowsTheme.ApplyGhostButton(browse);
            browse.Click += (s, e) => BrowseJournal();
            var browseHost = new Panel { Dock = DockStyle.Left, Width = 132, Padding = new Padding(8, 22, 0, 0) };
            browse.Dock = DockStyle.Top;
            browseHost.Controls.Add(browse);
            folderPanel.Controls.Add(folderInner);
            folderPanel.Controls.Add(browseHost);

            _cboJournalMachine = new FigmaComboBox { Height = 40, Dock = DockStyle.Top };
            var machinePanel = new Panel { Dock = DockStyle.Top, Height = 70, RightToLeft = RightToLeft.No };
            var machineInner = Labeled("دستگاه در ژورنال", _cboJournalMachine);
            machineInner.Dock = DockStyle.Fill;
            var scan = new FigmaRoundedButton { Text = "جستجوی دستگاه‌ها", Width = 120, Height = 40, Dock = DockStyle.Top };
            FigmaWindowsTheme.ApplyGhostButton(scan);
            // Passing true lets the scan report an empty result in a message box; the automatic
            // rescans pass false and stay silent.
            scan.Click += (s, e) => ScanMachines(true);
            var scanHost = new Panel { Dock = DockStyle.Left, Width = 132, Padding = new Padding(8, 22, 0, 0) };
            scanHost.Controls.Add(scan);
            machinePanel.Controls.Add(machineInner);
            machinePanel.Controls.Add(scanHost);
            _lblMachineHint = HintLabel("");
            _lblMachineHint.Height = 30;

            // Any machine change reruns the device check, which clears the confirmation tick
            // whenever the machine name changes.
            _cboJournalMachine.SelectedIndexChanged += (s, e) => RefreshMachineCheck();

            _lblMachineCheck = new Label
            {
                Dock = DockStyle.Top,
                Height = 44,
                Font = FigmaWindowsTheme.Font(8.5f, FontStyle.Bold),
                RightToLeft = RightToLeft.Yes,
                Visible = false
            };
            FigmaWindowsTheme.ApplyRtlLabel(_lblMachineCheck);

            // Shown only when the machine check needs the user to confirm. TryCollect refuses to
            // save in journal mode until it is ticked.
            _chkMachineConfirm = new CheckBox
            {
                Dock = DockStyle.Top,
                Height = 28,
                Font = FigmaWindowsTheme.Font(9f, FontStyle.Bold),
                ForeColor = FigmaWindowsTheme.Error,
                RightToLeft = RightToLeft.Yes,
                Visible = false
            };

            var folderNote = HintLabel("برای هر تاریخی که کنترل روزانه این دستگاه ثبت نشده، از فایل‌های این پوشه خوانده می‌شود.");
            panel.Controls.Add(folderNote);
            panel.Controls.Add(_chkMachineConfirm);
            panel.Controls.Add(_lblMachineCheck);
            panel.Controls.Add(_lblMachineHint);
            panel.Controls.Add(machinePanel);
            panel.Controls.Add(folderPanel);
            panel.Controls.Add(_lblJournalFormatNotes);
            panel.Controls.Add(formatPanel);
            return panel;
        }

        /// <summary>
        /// Builds the footer with Save on the right and Cancel, a spacer and Delete on the left.
        /// Delete is visible only when a saved profile exists.
        /// </summary>
        private Panel BuildFooter()
        {
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 72, Padding = new Padding(24, 16, 24, 16) };
            // Draws a one-pixel line along the top edge of the footer.
            footer.Paint += (s, e) =>
            {
                using (var pen = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };

            var cancel = new FigmaRoundedButton { Text = "انصراف", Width = 88, Height = 42, Dock = DockStyle.Left };
            FigmaWindowsTheme.ApplyGhostButton(cancel);
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            var spacer = new Panel { Dock = DockStyle.Left, Width = 8 };

            var delete = new FigmaRoundedButton { Text = "حذف تنظیمات", Width = 130, Height = 42, Dock = DockStyle.Left, Visible = _hasSaved };
            FigmaWindowsTheme.ApplyTintedOutlineButton(delete, System.Drawing.Color.FromArgb(220, 38, 38));
            delete.Click += (s, e) => DeleteSettings();

            var save = new FigmaRoundedButton { Text = "ثبت تنظیمات", Width = 140, Height = 42, Dock = DockStyle.Right };
            FigmaWindowsTheme.ApplyPrimaryButton(save);
            save.Click += (s, e) => Save();

            footer.Controls.Add(save);
            footer.Controls.Add(delete);
            footer.Controls.Add(spacer);
            footer.Controls.Add(cancel);
            // Setting CancelButton makes Escape close the dialog through the same handler as the
            // cancel button.
            CancelButton = cancel;
            return footer;
        }
        /// <summary>
        /// Fills both lists with catalog and registry entries whose Id is kept for later lookups,
        /// while the display name is what the user sees.
        /// </summary>
        private void LoadModels()
        {
            foreach (var m in QcLisDeviceCatalog.All())
                _cboModel.Add(new QcNamedItem(m.Id, m.DisplayName));

            foreach (var r in Lis.QcLisJournalReaderRegistry.All())
                _cboJournalFormat.Add(new QcNamedItem(r.Id, r.DisplayName));
        }

        /// <summary>
        /// Shows the selected format's notes, or clears them when no reader matches, then rescans
        /// silently for the new format.
        /// </summary>
        private void ApplyJournalFormat()
        {
            var sel = _cboJournalFormat?.SelectedItem as QcNamedItem;
            var reader = sel != null ? Lis.QcLisJournalReaderRegistry.Find(sel.Id) : null;
            _lblJournalFormatNotes.Text = reader != null ? (reader.Notes ?? "") : "";
            ScanMachines(false);
        }

        /// <summary>
        /// Looks up the reader for the selected format Id, returning null when the list is missing
        /// or nothing is selected.
        /// </summary>
        private Lis.IQcLisJournalReader SelectedJournalReader()
        {
            if (_cboJournalFormat == null) return null;
            var sel = _cboJournalFormat.SelectedItem as QcNamedItem;
            return sel != null ? Lis.QcLisJournalReaderRegistry.Find(sel.Id) : null;
        }

        /// <summary>
        /// Returns the selected machine Id, or an empty string for no selection or the first "all
        /// machines" entry, whose Id is empty.
        /// </summary>
        private string SelectedJournalMachine()
        {
            var sel = _cboJournalMachine != null ? _cboJournalMachine.SelectedItem as QcNamedItem : null;
            return sel != null ? (sel.Id ?? "") : "";
        }

        /// <summary>
        /// Rebuilds the machine list from the folder for the current format, tries to restore the
        /// earlier choice, updates the hint and reruns the machine check.
        /// </summary>
        private void ScanMachines(bool userInitiated)
        {
            if (_cboJournalMachine == null || _txtJournal == null) return;

            // On the first scan after BindProfile clears the list, the saved profile's machine is
            // kept; on later scans the current selection is kept.
            string keep = _cboJournalMachine.Count > 0 ? SelectedJournalMachine() : (_profile.JournalMachine ?? "");
            var reader = SelectedJournalReader();
            string folder = (_txtJournal.Text ?? "").Trim();

            _cboJournalMachine.Clear();
            // Item 0 always has an empty Id and means no machine filter; SelectById falls back to
            // it when no Id matches.
            _cboJournalMachine.Add(new QcNamedItem("", "(بدون فیلتر — همه دستگاه‌ها)"));
            _detectedMachineCount = 0;

            // A missing reader or a format that records no machine names disables the picker,
            // forces no filter and empties the detected list, so EffectiveJournalMachine has
            // nothing to fall back on.
            if (reader == null || !reader.SupportsMachineFilter)
            {
                _cboJournalMachine.SelectedIndex = 0;
                _cboJournalMachine.Enabled = false;
                _lblMachineHint.Text = "این قالب ژورنال نام دستگاه را ثبت نمی‌کند؛ فیلتر دستگاه ندارد.";
                _detectedList = new List<string>();
                RefreshMachineCheck();
                return;
            }

            _cboJournalMachine.Enabled = true;
            IList<string> machines = new List<string>();

            // Detection runs only for an existing folder, under a wait cursor that the finally
            // block restores even if DetectMachines throws. A null result is treated as no
            // machines.
            if (!string.IsNullOrWhiteSpace(folder) && System.IO.Directory.Exists(folder))
            {
                var cur = Cursor.Current;
                Cursor.Current = Cursors.WaitCursor;
                try { machines = reader.DetectMachines(folder) ?? new List<string>(); }
                finally { Cursor.Current = cur; }
            }

            _detectedMachineCount = machines.Count;
            _detectedList = machines;
            foreach (var m in machines)
                _cboJournalMachine.Add(new QcNamedItem(m, m));

            // A previously saved machine that is no longer present stays selectable.
            if (!string.IsNullOrWhiteSpace(keep) && !System.Linq.Enumerable.Any(machines,
                    m => string.Equals(m, keep, StringComparison.OrdinalIgnoreCase)))
                _cboJournalMachine.Add(new QcNamedItem(keep, keep + "  (در پوشه پیدا نشد)"));

            // When nothing was kept and exactly one machine was found, that machine is chosen. For
            // example, a scan finding only "A" selects "A" instead of no filter.
            if (string.IsNullOrWhiteSpace(keep) && machines.Count == 1) keep = machines[0];
            SelectById(_cboJournalMachine, keep);

            // The hint has three cases: no usable folder, a folder with no machine names, or the
            // found names, with a request to pick one when there are several.
            if (string.IsNullOrWhiteSpace(folder) || !System.IO.Directory.Exists(folder))
                _lblMachineHint.Text = "بعد از انتخاب پوشه، دستگاه‌های موجود در ژورنال پیدا می‌شوند.";
            else if (machines.Count == 0)
                _lblMachineHint.Text = "نام دستگاهی در فایل‌های این پوشه پیدا نشد.";
            else
                _lblMachineHint.Text = "دستگاه‌های پیدا شده در پوشه: " + string.Join("، ", machines)
                                       + (machines.Count > 1 ? "  —  دستگاه همین پروفایل را انتخاب کنید." : "");

            RefreshMachineCheck();

            // Only a scan the user started announces an empty result in a message box; rescans
            // from a format or folder change stay silent.
            if (userInitiated && machines.Count == 0 && !string.IsNullOrWhiteSpace(folder))
                MessageBox.Show(this, "در این پوشه فایلی با نام دستگاه پیدا نشد.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>Machine to persist and to check against — typed, selected, or the single detected one.</summary>
        private string EffectiveJournalMachine()
        {
            // For example, with no filter selected and a scan that found only "A", the result is
            // "A"; with two machines found and none selected, it is empty.
            string typed = SelectedJournalMachine();
            if (!string.IsNullOrWhiteSpace(typed)) return typed.Trim();
            return _detectedList != null && _detectedList.Count == 1 ? _detectedList[0] : "";
        }

        /// <summary>Compare the journal's machine identity with the registered device and show the verdict.</summary>
        private void RefreshMachineCheck()
        {
            // Runs from control events during construction, so it returns until both check
            // controls exist.
            if (_lblMachineCheck == null || _chkMachineConfirm == null) return;

            var reader = SelectedJournalReader();
            string machine = reader != null && reader.SupportsMachineFilter ? EffectiveJournalMachine() : "";

            // The check is skipped when the format records no machine or no machine can be worked
            // out. The cached result and the tick are cleared so a later check starts fresh.
            if (string.IsNullOrEmpty(machine))
            {
                // No machine identity to check — e.g. the format never writes one. With no detected
                // machine there is nothing to gate either; the filter is simply left empty.
                _machineCheck = null;
                _lblMachineCheck.Visible = false;
                _chkMachineConfirm.Visible = false;
                _chkMachineConfirm.Checked = false;
                return;
            }

            if (_machineCheck != null && string.Equals(_machineCheck.JournalMachine, machine, StringComparison.OrdinalIgnoreCase))
                return;   // unchanged — do not reset the acknowledgement

            // A new machine name gets a fresh check and an unticked box, so a confirmation given
            // for one machine never carries over to another.
            _machineCheck = QcLisMachineCheckService.Check(_device, machine);
            _chkMachineConfirm.Checked = false;

            _lblMachineCheck.Visible = true;
            // When no confirmation is needed, a success line with the check's reason is shown and
            // the tick box stays hidden.
            if (!_machineCheck.NeedsConfirm)
            {
                _lblMachineCheck.ForeColor = System.Drawing.Color.FromArgb(0x1E, 0x7A, 0x3C);
                _lblMachineCheck.Text = "✓  دستگاه ژورنال با مشخصات این دستگاه می‌خواند: " + _machineCheck.Reason;
                _chkMachineConfirm.Visible = false;
                return;
            }

            // A clear mismatch or a duplicate counts as the stronger warning; any other case that
            // needs confirmation gets the milder "cannot tell" wording.
            bool hard = _machineCheck.Match == Lis.QcLisMachineMatch.Mismatch || _machineCheck.HasDuplicate;
            _lblMachineCheck.ForeColor = hard ? FigmaWindowsTheme.Error
                                              : System.Drawing.Color.FromArgb(0x8A, 0x4B, 0x08);
            _lblMachineCheck.Text = (hard ? "✕  احتمالاً دستگاه اشتباه است: " : "!  یکی بودن دستگاه قابل تشخیص نیست: ")
                                    + _machineCheck.Describe();

            _chkMachineConfirm.ForeColor = _lblMachineCheck.ForeColor;
            _chkMachineConfirm.Text = "مطمئنم داده «" + machine + "» مربوط به همین دستگاه است";
            _chkMachineConfirm.Visible = true;
        }
        /// <summary>
        /// Selects the first item whose Id matches without regard to case, or item 0 when nothing
        /// matches and the list is not empty.
        /// </summary>
        private static void SelectById(FigmaComboBox combo, string id)
        {
            for (int i = 0; i < combo.Count; i++)
            {
                var item = combo.Items[i] as QcNamedItem;
                if (item != null && string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
            if (combo.Count > 0) combo.SelectedIndex = 0;
        }
        /// <summary>
        /// Copies the profile into the controls. The explicit Apply calls at the end set visibility
        /// and hints even when no change event fired because a value was already in place.
        /// </summary>
        private void BindProfile()
        {
            // Direct mode is the default for any mode other than LabJournal.
            _rdoDirect.Checked = _profile.Mode != QcLisReceiveMode.LabJournal;
            _rdoJournal.Checked = _profile.Mode == QcLisReceiveMode.LabJournal;

            SelectModel(_profile.DeviceProfileId);
            // The COM list is still empty here, so RefreshPorts falls back to the profile's saved
            // port.
            RefreshPorts(true);
            SelectCom(_profile.ComPort);

            // The saved TCP port is written after SelectModel, so it replaces any default the
            // model selection put in the box. A port of 0 leaves the box as it was.
            if (_profile.TcpPort > 0) _txtTcpPort.Text = _profile.TcpPort.ToString();

            _txtJournal.Text = _profile.JournalFolder ?? "";
            // Clearing the machine list first makes the scan in ApplyJournalFormat restore the
            // profile's saved machine instead of whatever was selected.
            _cboJournalMachine.Clear();
            SelectById(_cboJournalFormat, _profile.JournalFormat);
            ApplyJournalFormat();
            SelectById(_cboLotSource, _profile.LotSource.ToString());

            _rdoSaved.Checked = _profile.PatientRule == QcLisPatientRule.SavedCode;
            _rdoEach.Checked = _profile.PatientRule == QcLisPatientRule.AskEachTime;
            _rdoFirst.Checked = _profile.PatientRule == QcLisPatientRule.FirstPatientOfDay;
            // A stored rule matching none of the three radios falls back to asking each time.
            if (!_rdoSaved.Checked && !_rdoEach.Checked && !_rdoFirst.Checked) _rdoEach.Checked = true;
            _txtPatient.Text = _profile.PatientCode ?? "";

            ApplyMode();
            // Passes false so the saved TCP port is kept; the default is filled in only when the
            // box is empty.
            ApplySelectedModel(false);
            ApplyPatientRule();
        }

        private void ApplyMode()
        {
            bool direct = _rdoDirect.Checked;
            _directHost.Visible = direct;
            _journalHost.Visible = !direct;
        }

        /// <summary>
        /// Shows the catalog model's protocol, notes and serial settings, and switches between the
        /// serial and TCP boxes. With no matching model, only the two labels are cleared.
        /// </summary>
        private void ApplySelectedModel(bool overwritePort)
        {
            var sel = _cboModel.SelectedItem as QcNamedItem;
            var profile = sel != null ? QcLisDeviceCatalog.Find(sel.Id) : null;
            if (profile == null)
            {
                _lblProtocol.Text = "";
                _lblNotes.Text = "";
                return;
            }

            _lblProtocol.Text = profile.ProtocolLabel;
            _lblNotes.Text = profile.Notes ?? "";
            _txtBaud.Text = profile.BaudRate.ToString();
            _txtParity.Text = profile.Parity.ToString();
            _txtData.Text = profile.DataBits.ToString();
            _txtStop.Text = profile.StopBits.ToString();

            bool tcp = profile.UsesTcp;
            _serialBox.Visible = !tcp;
            _tcpBox.Visible = tcp;
            // With overwritePort the model default always replaces the port; otherwise it only
            // fills an empty box. For example, a saved port of 5000 survives binding, but picking
            // a model whose default is 4000 sets 4000.
            if (overwritePort && tcp) _txtTcpPort.Text = profile.TcpListenPort.ToString();
            if (tcp && string.IsNullOrWhiteSpace(_txtTcpPort.Text)) _txtTcpPort.Text = profile.TcpListenPort.ToString();
        }

        /// <summary>
        /// The patient code box is editable only for the fixed-code rule, and the hint below it
        /// follows the chosen rule.
        /// </summary>
        private void ApplyPatientRule()
        {
            bool fixedCode = _rdoSaved.Checked;
            _txtPatient.Enabled = fixedCode;
            if (_rdoFirst.Checked)
                _lblPatientHint.Text = "نیازی به کد ثابت نیست. اولین نمونه همان روز به‌عنوان کنترل کیفی برداشته می‌شود.";
            else if (_rdoEach.Checked)
                _lblPatientHint.Text = "موقع هر دریافت، کد بیمار واقعی یا سوری از شما پرسیده می‌شود.";
            else
                _lblPatientHint.Text = "همین کد برای دریافت‌های بعدی این دستگاه استفاده می‌شود.";
        }

        /// <summary>
        /// Re-reads the serial ports and reselects either the current selection or, when there is
        /// none or keepSelection is false, the profile's saved port.
        /// </summary>
        private void RefreshPorts(bool keepSelection)
        {
            string keep = !keepSelection || _cboCom.SelectedItem == null
                ? (_profile.ComPort ?? "")
                : Convert.ToString(_cboCom.SelectedItem);
            if (keep.StartsWith("(")) keep = _profile.ComPort ?? "";   // the "(no port found)" placeholder is no choice

            _cboCom.Items.Clear();
            try
            {
                // Any failure while listing ports leaves the list empty, and the placeholder below
                // is then added.
                foreach (string p in SerialPort.GetPortNames())
                    _cboCom.Items.Add(p);
            }
            catch { /* leave the list empty */ }

            // The placeholder starts with "(", which both RefreshPorts and TryCollect treat as no
            // real port.
            if (_cboCom.Items.Count == 0)
                _cboCom.Items.Add("(پورتی یافت نشد)");

            SelectCom(keep);
        }

        /// <summary>
        /// A blank port selects the first item; otherwise the first entry matching without regard
        /// to case is selected.
        /// </summary>
        private void SelectCom(string port)
        {
            if (string.IsNullOrWhiteSpace(port))
            {
                if (_cboCom.Items.Count > 0) _cboCom.SelectedIndex = 0;
                return;
            }

            for (int i = 0; i < _cboCom.Items.Count; i++)
            {
                if (string.Equals(Convert.ToString(_cboCom.Items[i]), port, StringComparison.OrdinalIgnoreCase))
                {
                    _cboCom.SelectedIndex = i;
                    return;
                }
            }

            // Not connected right now — keep it selectable so the saved setting survives.
            _cboCom.Items.Insert(0, port);
            _cboCom.SelectedIndex = 0;
        }

        /// <summary>
        /// Selects the model whose Id matches without regard to case. Unlike SelectById, it falls
        /// back to the last item when nothing matches.
        /// </summary>
        private void SelectModel(string id)
        {
            for (int i = 0; i < _cboModel.Count; i++)
            {
                var item = _cboModel.Items[i] as QcNamedItem;
                if (item != null && string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    _cboModel.SelectedIndex = i;
                    return;
                }
            }
            if (_cboModel.Count > 0) _cboModel.SelectedIndex = _cboModel.Count - 1;
        }

        private void BrowseJournal()
        {
            // The picker opens at the current folder only if that folder exists; after OK the
            // machines are rescanned silently.
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "پوشه ذخیره فایل‌های ژورنال LIS";
                if (!string.IsNullOrWhiteSpace(_txtJournal.Text) && System.IO.Directory.Exists(_txtJournal.Text))
                    dlg.SelectedPath = _txtJournal.Text;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    _txtJournal.Text = dlg.SelectedPath;
                    ScanMachines(false);
                }
            }
        }

        /// <summary>
        /// On success the dialog closes with OK; on a false result or an exception it shows a
        /// message and stays open so the user can correct and retry.
        /// </summary>
        private void Save()
        {
            // TryCollect writes the controls into _profile before validating, so a failed check
            // still leaves the profile holding the edited values.
            if (!TryCollect(true)) return;

            try
            {
                // ResetTransaction is called before the store call and again in finally, so it
                // runs on both success and failure.
                Facad.Facad.ResetTransaction();
                bool ok = QcLisProfileStore.Save(_profile);
                if (!ok)
                {
                    MessageBox.Show(this, "ذخیره تنظیم انجام نشد. اسکریپت پایگاه‌داده 3.0.0.57 را اجرا کنید.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "ذخیره تنظیم انجام نشد: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Facad.Facad.ResetTransaction();
            }
        }

        /// <summary>
        /// Asks for confirmation, then deletes the stored profile by instrument code. The
        /// confirmation text says test mappings are not deleted. Success closes the dialog with OK.
        /// </summary>
        private void DeleteSettings()
        {
            if (MessageBox.Show(this, "تنظیم دریافت LIS این دستگاه حذف شود؟ نگاشت تست‌ها حذف نمی‌شود.",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                Facad.Facad.ResetTransaction();
                if (!QcLisProfileStore.Delete(_device != null ? _device.InstrumentCode : ""))
                {
                    MessageBox.Show(this, "حذف انجام نشد.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "حذف انجام نشد: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Facad.Facad.ResetTransaction();
            }
        }
        /// <summary>
        /// Copies every control into _profile, then, when strict, checks the rules in a fixed order
        /// and stops at the first failure with a warning: journal folder, machine choice, machine
        /// confirmation, device model, TCP port range, patient code.
        /// </summary>
        private bool TryCollect(bool strict)
        {
            _profile.InstrumentCode = _device != null ? _device.InstrumentCode : "";
            _profile.Mode = _rdoJournal.Checked ? QcLisReceiveMode.LabJournal : QcLisReceiveMode.DirectDevice;

            var model = _cboModel.SelectedItem as QcNamedItem;
            _profile.DeviceProfileId = model != null ? model.Id : "";

            string com = _cboCom.SelectedItem != null ? Convert.ToString(_cboCom.SelectedItem) : "";
            // The "(no port found)" placeholder is stored as an empty port.
            if (com.StartsWith("(")) com = "";
            _profile.ComPort = com;

            int port;
            // Text that does not parse becomes 0, which the TCP range check then rejects when the
            // chosen model uses TCP.
            _profile.TcpPort = int.TryParse((_txtTcpPort.Text ?? "").Trim(), out port) ? port : 0;

            _profile.JournalFolder = (_txtJournal.Text ?? "").Trim();
            var fmt = _cboJournalFormat.SelectedItem as QcNamedItem;
            _profile.JournalFormat = fmt != null ? fmt.Id : "";
            _profile.JournalMachine = SelectedJournalMachine();

            var lot = _cboLotSource.SelectedItem as QcNamedItem;
            QcLisLotSource lotParsed;
            // A missing or unparsable lot source falls back to Auto.
            _profile.LotSource = lot != null && Enum.TryParse(lot.Id, out lotParsed) ? lotParsed : QcLisLotSource.Auto;

            _profile.Active = true;
            if (_rdoSaved.Checked) _profile.PatientRule = QcLisPatientRule.SavedCode;
            else if (_rdoFirst.Checked) _profile.PatientRule = QcLisPatientRule.FirstPatientOfDay;
            else _profile.PatientRule = QcLisPatientRule.AskEachTime;
            _profile.PatientCode = (_txtPatient.Text ?? "").Trim();

            // A non-strict call only copies the values and accepts them without checks.
            if (!strict) return true;

            if (_profile.Mode == QcLisReceiveMode.LabJournal && string.IsNullOrWhiteSpace(_profile.JournalFolder))
            {
                MessageBox.Show(this, "پوشه ژورنال را انتخاب کنید.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // With two or more machines found and no filter chosen, the user must pick one; with a
            // single machine, none needs to be chosen.
            if (_profile.Mode == QcLisReceiveMode.LabJournal && _detectedMachineCount > 1 && string.IsNullOrWhiteSpace(_profile.JournalMachine))
            {
                MessageBox.Show(this,
                    "در پوشه ژورنال داده چند دستگاه وجود دارد؛ «دستگاه در ژورنال» را برای همین دستگاه انتخاب کنید.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (_profile.Mode == QcLisReceiveMode.LabJournal)
            {
                // Rerunning the check first makes the confirmation test use the machine that is
                // currently selected.
                RefreshMachineCheck();
                if (_machineCheck != null && _machineCheck.NeedsConfirm && !_chkMachineConfirm.Checked)
                {
                    MessageBox.Show(this,
                        _machineCheck.Describe() + Environment.NewLine + Environment.NewLine
                        + "اگر مطمئن هستید داده «" + _machineCheck.JournalMachine + "» مربوط به همین دستگاه است، "
                        + "گزینه تایید زیر «دستگاه در ژورنال» را بزنید.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }

            if (_profile.Mode == QcLisReceiveMode.DirectDevice
                && string.IsNullOrWhiteSpace(_profile.DeviceProfileId))
            {
                MessageBox.Show(this, "مدل دستگاه را انتخاب کنید.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            var dev = QcLisDeviceCatalog.Find(_profile.DeviceProfileId);
            // The port range is checked only in direct mode for a catalog model that uses TCP;
            // serial models skip it.
            if (_profile.Mode == QcLisReceiveMode.DirectDevice && dev != null && dev.UsesTcp)
            {
                if (_profile.TcpPort < 1 || _profile.TcpPort > 65535)
                {
                    MessageBox.Show(this, "پورت TCP باید بین ۱ تا ۶۵۵۳۵ باشد.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }

            if (_profile.PatientRule == QcLisPatientRule.SavedCode && string.IsNullOrWhiteSpace(_profile.PatientCode))
            {
                MessageBox.Show(this, "کد بیمار یا نمونه کنترل را وارد کنید.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Creates a top-docked group panel of the given height with small vertical padding.
        /// </summary>
        private static Panel Stack(int height)
        {
            return new Panel { Dock = DockStyle.Top, Height = height, RightToLeft = RightToLeft.No, Padding = new Padding(0, 4, 0, 4) };
        }

        /// <summary>
        /// Creates a bold section title docked to the top. Callers add it last so it sits above the
        /// group's other controls.
        /// </summary>
        private static Label Title(string text)
        {
            var label = new Label
            {
                Dock = DockStyle.Top,
                Height = 24,
                Text = text,
                Font = FigmaWindowsTheme.Font(10f, FontStyle.Bold),
                ForeColor = FigmaWindowsTheme.TextPrimary,
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(label);
            return label;
        }

        /// <summary>
        /// Creates a top-docked radio button; its group is decided by the panel it is added to.
        /// </summary>
        private static RadioButton Radio(string text)
        {
            return new RadioButton
            {
                Dock = DockStyle.Top,
                Height = 28,
                Text = text,
                RightToLeft = RightToLeft.Yes,
                Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Regular),
                ForeColor = FigmaWindowsTheme.TextPrimary
            };
        }

        /// <summary>
        /// Creates a top-docked single-line text box used for editable fields.
        /// </summary>
        private static TextBox FieldBox()
        {
            return new TextBox
            {
                Height = 32,
                Dock = DockStyle.Top,
                Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Regular),
                BorderStyle = BorderStyle.FixedSingle,
                RightToLeft = RightToLeft.Yes
            };
        }

        /// <summary>
        /// Creates a fixed-width read-only box for values filled in from the catalog.
        /// </summary>
        private static TextBox ReadOnlyBox(int width)
        {
            return new TextBox
            {
                Width = width,
                ReadOnly = true,
                Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Regular),
                BorderStyle = BorderStyle.FixedSingle
            };
        }

        /// <summary>
        /// Places the caption and field at absolute positions in a host at the given x, with the
        /// field 22 pixels below the caption and the host 8 pixels wider than the field.
        /// </summary>
        private static Panel Inline(string caption, Control field, int x)
        {
            var host = new Panel { Location = new Point(x, 8), Size = new Size(field.Width + 8, 62), RightToLeft = RightToLeft.No };
            var lbl = new Label
            {
                Text = caption,
                Location = new Point(0, 0),
                AutoSize = true,
                Font = FigmaWindowsTheme.Font(8.5f, FontStyle.Bold),
                ForeColor = FigmaWindowsTheme.TextTertiary
            };
            field.Location = new Point(0, 22);
            host.Controls.Add(field);
            host.Controls.Add(lbl);
            return host;
        }

        /// <summary>
        /// Stacks a caption over a field in a 62-pixel host. The label is added last so it docks
        /// above, and fields shorter than 28 pixels are raised to 32.
        /// </summary>
        private static Panel Labeled(string caption, Control field)
        {
            var host = new Panel { Dock = DockStyle.Top, RightToLeft = RightToLeft.No, Height = 62 };
            var lbl = new Label
            {
                Dock = DockStyle.Top,
                Height = 22,
                Text = caption,
                Font = FigmaWindowsTheme.Font(9f, FontStyle.Bold),
                ForeColor = FigmaWindowsTheme.TextTertiary,
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(lbl);
            field.Dock = DockStyle.Top;
            if (field.Height < 28) field.Height = 32;
            host.Controls.Add(field);
            host.Controls.Add(lbl);
            return host;
        }

        /// <summary>
        /// Creates a small secondary-text label, 36 pixels high, for notes; callers change its text
        /// and sometimes its height.
        /// </summary>
        private static Label HintLabel(string text)
        {
            var label = new Label
            {
                Dock = DockStyle.Top,
                Height = 36,
                Text = text,
                Font = FigmaWindowsTheme.Font(8.5f, FontStyle.Regular),
                ForeColor = FigmaWindowsTheme.TextSecondary,
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(label);
            return label;
        }
    }
}
