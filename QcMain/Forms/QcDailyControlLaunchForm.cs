/*
 * Runs the launch dialog for a daily analyte quality-control entry. On first show it resolves a
 * QcDailyControlSession from the wizard type and optional instrument, level and program. It then
 * shows the session's device, date, lot, level and run, with a banner that turns green or amber on
 * CanQuickStart. Changing the date re-resolves the session, and the edit button swaps in a session
 * returned by QcDailyControlEditForm. The start button is enabled only when quick start is
 * possible. Start runs the default-serum prompt and then the registration form, and closes this
 * dialog with OK when registration returns OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Models;
using QcMain.Services;
using QcMain.Theme;

namespace QcMain.Forms
{
    public class QcDailyControlLaunchForm : Form
    {
        /// <summary>
        /// Constructor arguments kept read-only. ReloadSession uses them as fallbacks below its
        /// explicit arguments.
        /// </summary>
        readonly string _wizardType;
        readonly string _instrumentOverride;
        readonly int? _levelOverride;
        readonly string _programCode;

        /// <summary>
        /// The session currently shown. It stays null until the first ReloadSession in the Shown
        /// handler, and every handler checks for that.
        /// </summary>
        QcDailyControlSession _session;
        Label _lblDevice;
        FigmaPersianDateField _dateField;
        /// <summary>
        /// True while UpdateSummary writes into the controls, so DateField_DateChanged ignores
        /// changes raised by those writes.
        /// </summary>
        bool _loadingSummary;
        Label _lblLot, _lblLevel, _lblRun;
        Panel _banner;
        Label _lblBanner;
        FigmaRoundedButton _btnStart;

        public QcDailyControlLaunchForm(string wizardType)
            : this(wizardType, null, null, null)
        {
        }

        public QcDailyControlLaunchForm(string wizardType, string instrumentCode, int? levelIndex)
            : this(wizardType, instrumentCode, levelIndex, null)
        {
        }

        /// <summary>
        /// A null program code becomes an empty string, and ReloadSession treats a blank one as
        /// absent.
        /// </summary>
        public QcDailyControlLaunchForm(string wizardType, string instrumentCode, int? levelIndex, string programCode)
        {
            _wizardType = wizardType;
            _instrumentOverride = instrumentCode;
            _levelOverride = levelIndex;
            _programCode = programCode ?? "";

            Text = "کنترل آنالیت";
            RightToLeft = RightToLeft.Yes;
            // Text runs right to left, but the layout is not mirrored. DockStyle.Left and Right in
            // this form therefore mean the literal screen sides.
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(640, 588);
            Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Regular);
            BackColor = FigmaWindowsTheme.Paper;
            Padding = new Padding(0);
            DoubleBuffered = true;

            BuildUi();
            // Session resolution waits until the form is visible. The edit dialog can then open
            // with this form as its owner when the defaults cannot quick-start.
            Shown += (s, e) =>
            {
                ReloadSession();
                if (_session != null && !_session.CanQuickStart)
                    OpenEdit();
            };
        }

        void BuildUi()
        {
            var formId = QcFormMetadata.ToFormId(_wizardType);
            var formBadge = QcFormMetadata.ToPersianName(formId);
            var header = new FigmaModalHeader("کنترل آنالیت", "تنظیمات کنترل برای شروع آماده است", formBadge);
            var footer = BuildFooter();
            var body = BuildBody();

            // The fill-docked body is added first, so it is docked last and takes only the space
            // left between the header and the footer.
            Controls.Add(body);
            Controls.Add(footer);
            Controls.Add(header);
        }

        Panel BuildBody()
        {
            var host = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(32, 24, 32, 20),
                BackColor = FigmaWindowsTheme.Paper,
                RightToLeft = RightToLeft.No
            };

            // Title row of the body: the edit button on the left, and on the right a 150-pixel
            // block holding the title and an accent bar.
            var cfgHeader = new Panel
            {
                Dock = DockStyle.Top,
                Height = 40,
                Margin = new Padding(0, 0, 0, 0),
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.No
            };
            var btnEdit = new FigmaRoundedButton
            {
                Text = "تغییر مقادیر",
                Width = 118,
                Height = 36,
                Dock = DockStyle.Left,
                CornerRadius = 12
            };
            FigmaWindowsTheme.ApplyGhostButton(btnEdit);
            btnEdit.ForeColor = FigmaWindowsTheme.Primary;
            btnEdit.Font = FigmaWindowsTheme.Font(10, FontStyle.Regular);
            btnEdit.Height = 36;
            btnEdit.Click += (s, e) => OpenEdit();

            var headerRight = new Panel
            {
                Dock = DockStyle.Right,
                Width = 150,
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.No
            };
            // The bar docks right and is stretched to its parent's height. Its own Height of 16 is
            // overridden, and the paint handler centres the 16-pixel marker instead.
            var bar = new Panel
            {
                Dock = DockStyle.Right,
                Width = 4,
                Height = 16,
                BackColor = Color.Transparent
            };
            bar.Paint += (s, e) =>
            {
                // With a 40-pixel row the marker starts at (40 - 16) / 2 = 12. Math.Max keeps it
                // at 0 if the bar is ever shorter than 16.
                var r = new Rectangle(0, Math.Max(0, (bar.Height - 16) / 2), 4, 16);
                FigmaWindowsTheme.PaintRoundedFill(e.Graphics, r, FigmaWindowsTheme.Primary, 4);
            };
            var title = new Label
            {
                Dock = DockStyle.Fill,
                Text = "پیکربندی فعال",
                Font = FigmaWindowsTheme.Font(11, FontStyle.Bold),
                ForeColor = FigmaWindowsTheme.TextPrimary,
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.Yes,
                Padding = new Padding(0, 0, 8, 0)
            };
            FigmaWindowsTheme.ApplyRtlLabel(title);
            title.ForeColor = FigmaWindowsTheme.TextPrimary;

            headerRight.Controls.Add(title);
            headerRight.Controls.Add(bar);

            cfgHeader.Controls.Add(btnEdit);
            cfgHeader.Controls.Add(headerRight);

            var card = BuildConfigCard();
            card.Dock = DockStyle.Top;
            card.Height = 248;

            // The banner colour is drawn in Banner_Paint from the session state. UpdateSummary
            // sets its text and invalidates it.
            _banner = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.Transparent, RightToLeft = RightToLeft.No };
            _banner.Paint += Banner_Paint;
            _lblBanner = new Label
            {
                Dock = DockStyle.Fill,
                Font = FigmaWindowsTheme.Font(10, FontStyle.Regular),
                ForeColor = FigmaWindowsTheme.Success,
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.Yes,
                Padding = new Padding(16, 0, 16, 0)
            };
            FigmaWindowsTheme.ApplyRtlLabel(_lblBanner);
            _banner.Controls.Add(_lblBanner);

            var gap = new Panel { Dock = DockStyle.Top, Height = 16, BackColor = Color.Transparent };
            var bannerGap = new Panel { Dock = DockStyle.Top, Height = 16, BackColor = Color.Transparent };

            // Children are added bottom to top. They stack from the top as title row, 16-pixel
            // gap, 248-pixel card, 16-pixel gap, then banner.
            host.Controls.Add(_banner);
            host.Controls.Add(bannerGap);
            host.Controls.Add(card);
            host.Controls.Add(gap);
            host.Controls.Add(cfgHeader);
            return host;
        }

        Panel BuildConfigCard()
        {
            var card = new Panel
            {
                Padding = new Padding(20),
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.Yes
            };
            // A rounded card filled with the active-nav background. Device name on top, a divider,
            // then a 2×2 grid of lot, date, level and run.
            FigmaWindowsTheme.EnableDoubleBuffer(card);
            card.Paint += (s, e) =>
                FigmaWindowsTheme.PaintRoundedFill(e.Graphics, card.ClientRectangle, FigmaWindowsTheme.NavActiveBg, 12, FigmaWindowsTheme.Border);

            var devicePanel = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.Transparent };
            var lblDeviceKey = MakeKeyLabel("دستگاه");
            _lblDevice = MakeValueLabel();
            devicePanel.Controls.Add(_lblDevice);
            devicePanel.Controls.Add(lblDeviceKey);

            var line = new Panel { Dock = DockStyle.Top, Height = 13, BackColor = Color.Transparent };
            line.Paint += (s, e) =>
            {
                // The divider sits on the middle row of the 13-pixel strip: 13 / 2 = 6.
                int y = line.Height / 2;
                using (var pen = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(pen, 0, y, line.Width, y);
            };

            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                RightToLeft = RightToLeft.Yes,
                BackColor = Color.Transparent,
                Padding = new Padding(0, 8, 0, 0)
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

            Panel c1, c2, c3, c4;
            _lblLot = MakePair("Lot / سری ساخت", out c1);
            _dateField = MakeDatePair("تاریخ", out c2);
            // The date cell is the only editable value on the card. Its changes go back through
            // ReloadSession.
            _dateField.DateChanged += DateField_DateChanged;
            _lblLevel = MakePair("Level", out c3);
            _lblRun = MakePair("Run", out c4);
            grid.Controls.Add(c1, 0, 0);
            grid.Controls.Add(c2, 1, 0);
            grid.Controls.Add(c3, 0, 1);
            grid.Controls.Add(c4, 1, 1);

            // The grid is added first, so it fills what remains below the 48-pixel device row and
            // the 13-pixel divider.
            card.Controls.Add(grid);
            card.Controls.Add(line);
            card.Controls.Add(devicePanel);
            return card;
        }

        /// <summary>
        /// Small tertiary-coloured caption, 18 pixels high, docked above its value.
        /// </summary>
        static Label MakeKeyLabel(string text)
        {
            var l = new Label
            {
                Dock = DockStyle.Top,
                Height = 18,
                Text = text,
                Font = FigmaWindowsTheme.Font(9, FontStyle.Regular),
                ForeColor = FigmaWindowsTheme.TextTertiary,
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(l);
            l.ForeColor = FigmaWindowsTheme.TextTertiary;
            return l;
        }

        /// <summary>
        /// Bold value label that fills the space below its caption.
        /// </summary>
        static Label MakeValueLabel()
        {
            var l = new Label
            {
                Dock = DockStyle.Fill,
                Font = FigmaWindowsTheme.Font(10, FontStyle.Bold),
                ForeColor = FigmaWindowsTheme.TextPrimary,
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(l);
            l.ForeColor = FigmaWindowsTheme.TextPrimary;
            return l;
        }

        /// <summary>
        /// Like MakePair, but puts a 40-pixel Persian date field under the caption. It returns the
        /// field, and the cell panel through host.
        /// </summary>
        FigmaPersianDateField MakeDatePair(string key, out Panel host)
        {
            host = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 4, 12, 4),
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.No
            };
            var lblKey = MakeKeyLabel(key);
            var dateField = new FigmaPersianDateField
            {
                Dock = DockStyle.Top,
                Height = 40
            };
            host.Controls.Add(dateField);
            host.Controls.Add(lblKey);
            return dateField;
        }

        void DateField_DateChanged(object sender, EventArgs e)
        {
            // Skips changes raised by UpdateSummary and any raised before a session exists.
            if (_loadingSummary || _session == null)
                return;
            // The new date is resolved with the session's current instrument and level, so values
            // chosen in the edit dialog survive. No run is passed, so the run is resolved again
            // for the new date.
            ReloadSession(dateOverride: _dateField.DateValue, insOverride: _session.InstrumentCode, levelOverride: _session.LevelIndex);
        }

        /// <summary>
        /// Builds one grid cell: a caption over a value label, with a 12-pixel right margin between
        /// cells. It returns the value label for later updates and the cell panel through host.
        /// </summary>
        static Label MakePair(string key, out Panel host)
        {
            host = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 4, 12, 4),
                BackColor = Color.Transparent
            };
            var lblKey = MakeKeyLabel(key);
            var lbl = MakeValueLabel();
            host.Controls.Add(lbl);
            host.Controls.Add(lblKey);
            return lbl;
        }

        Panel BuildFooter()
        {
            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 76,
                BackColor = FigmaWindowsTheme.Paper,
                RightToLeft = RightToLeft.No,
                Padding = new Padding(32, 16, 32, 16)
            };
            footer.Paint += (s, e) =>
            {
                using (var pen = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };

            var btnCancel = new FigmaRoundedButton
            {
                Text = "انصراف",
                Width = 88,
                Height = 44,
                Dock = DockStyle.Left,
                CornerRadius = 12
            };
            FigmaWindowsTheme.ApplyGhostButton(btnCancel);
            btnCancel.Font = FigmaWindowsTheme.Font(11, FontStyle.Regular);
            btnCancel.Height = 44;
            // Cancel closes the dialog with DialogResult.Cancel, which the caller sees from
            // ShowDialog.
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            _btnStart = new FigmaRoundedButton
            {
                Text = "ادامه و ثبت نتایج",
                Width = 176,
                Height = 44,
                Dock = DockStyle.Right,
                CornerRadius = 12
            };
            FigmaWindowsTheme.ApplyPrimaryButton(_btnStart);
            _btnStart.Font = FigmaWindowsTheme.Font(11, FontStyle.Bold);
            _btnStart.Height = 44;
            _btnStart.Click += (s, e) => StartControl();

            footer.Controls.Add(_btnStart);
            footer.Controls.Add(btnCancel);

            // Enter maps to start and Esc to cancel. StartControl repeats the CanQuickStart check,
            // so Enter cannot begin an unready session.
            AcceptButton = _btnStart;
            CancelButton = btnCancel;
            return footer;
        }

        void Banner_Paint(object sender, PaintEventArgs e)
        {
            // A missing session paints like a not-ready one, using the warning fill and border.
            bool ok = _session != null && _session.CanQuickStart;
            var bg = ok ? FigmaWindowsTheme.SuccessBg : FigmaWindowsTheme.WarningBg;
            var border = ok ? FigmaWindowsTheme.SuccessBorder : FigmaWindowsTheme.WarningBorder;
            FigmaWindowsTheme.PaintRoundedFill(e.Graphics, _banner.ClientRectangle, bg, 8, border);
        }

        /// <summary>
        /// Each value falls back in order: the argument, then the constructor value, then the
        /// current session. For example, on the first call with constructor instrument "A" and
        /// level null, ins is "A" and lv is 0, because no session exists yet.
        /// </summary>
        void ReloadSession(string dateOverride = null, string insOverride = null, int? levelOverride = null, string runOverride = null)
        {
            var ins = insOverride ?? _instrumentOverride ?? (_session != null ? _session.InstrumentCode : null);
            var lv = levelOverride ?? _levelOverride ?? (_session != null ? _session.LevelIndex : 0);
            // A non-blank constructor program code always wins over the session's program code.
            var prog = !string.IsNullOrWhiteSpace(_programCode) ? _programCode : (_session != null ? _session.ProgramCode : null);
            // The service result replaces the whole session. The labels, banner and start button
            // are then refreshed from it.
            _session = QcDailyControlDefaultsService.Resolve(_wizardType, ins, lv, dateOverride, runOverride, null, prog);
            UpdateSummary();
            UpdateStartState();
        }

        void UpdateSummary()
        {
            // The window caption shows the session's program name, or the default "analyte
            // control" title when that name is blank.
            Text = string.IsNullOrWhiteSpace(_session.ProgramName) ? "کنترل آنالیت" : _session.ProgramName;
            // Setting DateValue below can raise DateChanged. The flag suppresses it, and the
            // finally block clears the flag even if an assignment throws.
            _loadingSummary = true;
            try
            {
                _lblDevice.Text = _session.HasInstrument ? _session.InstrumentCaption : "— انتخاب نشده";

                _dateField.DateValue = _session.Date ?? "";
                _lblLot.Text = _session.HasSerum ? _session.SerumCaption : "— انتخاب نشده";
                _lblLevel.Text = _session.LevelText;
                // Shows "new Run" for a new run. Otherwise it shows "Run" followed by the run
                // number in Persian digits.
                _lblRun.Text = _session.IsNewRun ? "Run جدید" : ("Run " + FigmaWindowsTheme.ToPersianDigits(_session.Run));
            }
            finally
            {
                _loadingSummary = false;
            }

            if (_session.CanQuickStart)
            {
                _lblBanner.Text = "✓ تنظیمات آماده است";
                _lblBanner.ForeColor = FigmaWindowsTheme.Success;
            }
            else
            {
                // When quick start fails, a missing instrument is reported first. Otherwise the
                // message says no default control serum was found for this level and asks the user
                // to change the values.
                _lblBanner.Text = !_session.HasInstrument
                    ? "دستگاه این بخش انتخاب نشده است."
                    : "سرم کنترل پیش\u200Cفرض برای این لول یافت نشد — مقادیر را تغییر دهید.";
                _lblBanner.ForeColor = FigmaWindowsTheme.WarningText;
            }
            // Forces Banner_Paint to run again so the fill and border match the new session state.
            _banner.Invalidate();
        }

        void UpdateStartState()
        {
            _btnStart.Enabled = _session != null && _session.CanQuickStart;
        }

        void OpenEdit()
        {
            if (_session == null) return;
            // The edit dialog gets the current session. Only an OK with a non-null session
            // replaces it, and that session is shown as returned, without another call to the
            // defaults service.
            using (var edit = new QcDailyControlEditForm(_wizardType, _session))
            {
                if (edit.ShowDialog(this) == DialogResult.OK && edit.Session != null)
                {
                    _session = edit.Session;
                    UpdateSummary();
                    UpdateStartState();
                }
            }
        }

        void StartControl()
        {
            // A missing or not-ready session is ignored, which also covers Enter pressed through
            // AcceptButton.
            if (_session == null || !_session.CanQuickStart) return;
            try
            {
                // The serum prompt runs before the registration form opens. Any exception from
                // either is shown in the warning box below.
                QcDefaultSerumPrompt.OfferIfNeeded(this, _session);
                using (var f = new QcDailyQcRegistrationForm(_session))
                {
                    // Only an OK from registration closes this launcher. Any other result keeps it
                    // open so the user can adjust and start again.
                    if (f.ShowDialog(this) == DialogResult.OK)
                    {
                        DialogResult = DialogResult.OK;
                        Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // The message box uses the form's current Text as its caption, which is the
                // program name when one is set.
                MessageBox.Show(this, "خطا در باز کردن فرم کنترل: " + ex.Message, Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
