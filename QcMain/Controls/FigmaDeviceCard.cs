/*
 * A rounded card control that shows one of three things: a module summary, a device summary, or a
 * single control row. Each Bind method first resets the shared state (mode flag, bound objects,
 * tint, badge, detail rows) and then chooses which child labels, counters, detail rows, icons and
 * buttons are visible. LayoutChildren positions every child by hand for the current mode. It runs
 * after ApplyStatus, after BindControl and on every resize; before one of these, children sit at
 * their default positions. The stored status counts drive the painted proportion bar, and the fill
 * and accent colors drive OnPaint and the child backgrounds. Clicks on buttons, icons and the card
 * surface are re-raised as the card's own events, with the card as sender.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using QcMain.Models;
using QcMain.Services;
using QcMain.Theme;

namespace QcMain.Controls
{
    /// <summary>
    /// Figma card for module / control grid — ControlCard and DeviceCard specs, RTL.
    /// </summary>
    public class FigmaDeviceCard : UserControl, IFigmaSurface
    {
        /// <summary>
        /// Raised by the primary button; the button is the same in all three modes, though its text
        /// changes in control mode.
        /// </summary>
        public event EventHandler DailyControlClick;
        /// <summary>
        /// Raised both by the review button and by a double-click on the card surface itself.
        /// </summary>
        public event EventHandler ReviewResultsClick;
        public event EventHandler SettingsClick;
        public event EventHandler DeleteClick;

        /// <summary>
        /// Last counts given to ApplyStatus; Bar_Paint reads them to split the bar width into three
        /// segments.
        /// </summary>
        private int _stable, _warn, _ooc;
        /// <summary>
        /// True only after BindControl; both Bind overloads clear it, and it selects the control
        /// branch of LayoutChildren.
        /// </summary>
        private bool _controlMode;
        /// <summary>
        /// In control mode, true reserves a 76 px slot left of the title for the edit and delete
        /// icons. The Bind overloads leave it unchanged, and it is read only in control mode.
        /// </summary>
        private bool _manageActions;
        /// <summary>
        /// In summary mode, true reserves a 40 px slot left of the title for the edit icon; only
        /// Bind(QcDeviceSummary) sets it.
        /// </summary>
        private bool _showIcon;

        private readonly FigmaRoundIcon _iconBox;
        private readonly FigmaRoundIcon _deleteBox;
        private readonly Label _title;
        private readonly Label _dept;
        private readonly Panel _bar;
        private readonly Label _ok;
        private readonly Label _warnLbl;
        private readonly Label _crit;
        private readonly Panel _detailHost;
        private readonly Label _d1Label, _d1Value;
        private readonly Label _d2Label, _d2Value;
        private readonly Label _d3Label, _d3Value;
        private readonly Label _dueBadge;
        private readonly FigmaRoundedButton _btnShow;
        private readonly FigmaRoundedButton _btnReview;
        private readonly PictureBox _picDevice;
        /// <summary>
        /// When the fill equals Paper, OnPaint draws the plain card; BindControl sets both colors
        /// from the catalog and ResetCardTint restores these defaults.
        /// </summary>
        private Color _cardFill = FigmaWindowsTheme.Paper;
        private Color _cardAccent = FigmaWindowsTheme.CardBorder;

        /// <summary>
        /// The module's or device's type string, or the control row's Kind name in control mode.
        /// </summary>
        public string WizardType { get; private set; }
        public QcDeviceSummary BoundDevice { get; private set; }
        public QcIControlRow BoundControl { get; private set; }

        /// <summary>
        /// Returns the current fill, so it follows tint changes made by BindControl and
        /// ResetCardTint.
        /// </summary>
        public Color SurfaceColor { get { return _cardFill; } }

        public FigmaDeviceCard()
        {
            // User painting with double buffering, because both paint overrides fill in the parent
            // background before drawing the rounded card; ResizeRedraw repaints the whole card so
            // the corners are redrawn at the new size.
            DoubleBuffered = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            // 196 is the summary height also set by Bind(QcModuleSummary); the Bind methods later
            // switch between 196, 220 and 268.
            Width = 353;
            Height = 196;
            Margin = new Padding(0, 0, 24, 24);
            Padding = new Padding(20);
            BackColor = FigmaWindowsTheme.Paper;
            // Right-to-left is off for the card itself; each label gets RTL individually through
            // ApplyRtlLabel, and LayoutChildren right-aligns positions by arithmetic.
            RightToLeft = RightToLeft.No;

            // The icon falls back through three asset keys and uses the first that returns
            // non-null.
            _iconBox = new FigmaRoundIcon
            {
                DiscColor = FigmaWindowsTheme.NavActiveBg,
                Icon = FigmaAssets.Get("icon-edit-gear") ?? FigmaAssets.Get("nav-settings") ?? FigmaAssets.Get("icon-device")
            };
            _iconBox.Click += (s, e) => RaiseSettings();

            // Hidden until BindControl shows it; it is tinted with the error colors and draws a
            // trash glyph.
            _deleteBox = new FigmaRoundIcon
            {
                Visible = false,
                DiscColor = FigmaWindowsTheme.ErrorBg,
                GlyphColor = FigmaWindowsTheme.Error,
                UseTrashGlyph = true
            };
            _deleteBox.Click += (s, e) => { if (DeleteClick != null) DeleteClick(this, EventArgs.Empty); };
            // One ToolTip instance serves both icons.
            var tips = new ToolTip();
            tips.SetToolTip(_iconBox, "ویرایش کنترل");
            tips.SetToolTip(_deleteBox, "حذف کنترل");

            _title = new Label { AutoSize = false, Height = 22, Font = FigmaWindowsTheme.Font(9.5F, FontStyle.Bold), ForeColor = FigmaWindowsTheme.TextPrimary };
            FigmaWindowsTheme.ApplyRtlLabel(_title);

            _dept = new Label { AutoSize = false, Height = 16, Font = FigmaWindowsTheme.Font(8F), ForeColor = FigmaWindowsTheme.TextDisabled };
            FigmaWindowsTheme.ApplyRtlLabel(_dept);

            // Transparent 8 px strip; Bar_Paint does all of its drawing.
            _bar = new Panel { Height = 8, BackColor = Color.Transparent };
            _bar.Paint += Bar_Paint;

            _ok = MakeCount();
            _warnLbl = MakeCount();
            _crit = MakeCount();

            // Holds three label/value rows, stays hidden outside control mode, and is shown only
            // through ApplyControlDetails.
            _detailHost = new Panel { Visible = false, BackColor = Color.Transparent };
            _detailHost.Paint += DetailHost_Paint;
            _d1Label = MakeDetailLabel();
            _d1Value = MakeDetailValue();
            _d2Label = MakeDetailLabel();
            _d2Value = MakeDetailValue();
            _d3Label = MakeDetailLabel();
            _d3Value = MakeDetailValue();
            _detailHost.Controls.Add(_d1Label);
            _detailHost.Controls.Add(_d1Value);
            _detailHost.Controls.Add(_d2Label);
            _detailHost.Controls.Add(_d2Value);
            _detailHost.Controls.Add(_d3Label);
            _detailHost.Controls.Add(_d3Value);

            _dueBadge = new Label { AutoSize = false, Visible = false, Height = 22, Font = FigmaWindowsTheme.Font(7.5F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Padding = new Padding(8, 0, 8, 0) };
            FigmaWindowsTheme.ApplyRtlLabel(_dueBadge);

            _btnShow = new FigmaRoundedButton { Text = "نمایش کنترل‌ها" };
            FigmaWindowsTheme.ApplyPrimaryButton(_btnShow);
            _btnShow.Click += (s, e) => { if (DailyControlClick != null) DailyControlClick(this, EventArgs.Empty); };

            _btnReview = new FigmaRoundedButton { Text = "بررسی نتایج", Visible = false };
            FigmaWindowsTheme.ApplyGhostButton(_btnReview);
            _btnReview.Click += (s, e) => RaiseReview();

            _picDevice = new PictureBox
            {
                Visible = false,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.FromArgb(245, 247, 250),
                BorderStyle = BorderStyle.None
            };

            // Each Add appends to the end of the collection, which is the bottom of the z-order,
            // so _btnShow ends up on top and _picDevice at the bottom; this is why LayoutChildren
            // calls BringToFront on the photo and the delete icon.
            Controls.Add(_btnShow);
            Controls.Add(_btnReview);
            Controls.Add(_ok);
            Controls.Add(_warnLbl);
            Controls.Add(_crit);
            Controls.Add(_bar);
            Controls.Add(_detailHost);
            Controls.Add(_dueBadge);
            Controls.Add(_dept);
            Controls.Add(_title);
            Controls.Add(_iconBox);
            Controls.Add(_deleteBox);
            Controls.Add(_picDevice);

            // Only double-clicks on the card's own surface reach this handler; double-clicks on
            // child controls do not.
            DoubleClick += delegate { if (ReviewResultsClick != null) ReviewResultsClick(this, EventArgs.Empty); };

            // Subscribed after the initial size is set, so construction does not trigger a layout.
            Resize += delegate { LayoutChildren(); };
        }

        /// <summary>
        /// Clears the device and control bindings and shows only the title, the device count, the
        /// counters, the bar and the full-width button.
        /// </summary>
        public void Bind(QcModuleSummary data)
        {
            _controlMode = false;
            BoundDevice = null;
            BoundControl = null;
            WizardType = data.WizardType;
            _title.Text = data.Title;
            // The device count is converted to Persian digits and followed by a unit word.
            _dept.Text = FigmaWindowsTheme.ToPersianDigits(data.DeviceCount) + " دستگاه";
            _btnShow.Text = "نمایش کنترل‌ها";
            _btnReview.Visible = false;
            _deleteBox.Visible = false;
            // These resets run before ApplyStatus, because ApplyStatus calls SyncSurface and
            // LayoutChildren, which must see the cleared badge, hidden details and default tint.
            ClearDueBadge();
            SetDetailVisible(false);
            ResetCardTint();
            // Set before ApplyStatus so that its layout call reserves no icon slot.
            _showIcon = false;
            ApplyStatus(data.StableCount, data.WarningCount, data.OutOfControlCount);
            _iconBox.Visible = false;
            ApplyDevicePhoto(null);
            // Assigning Height raises Resize and a fresh layout only when the value actually
            // changes.
            Height = 196;
        }

        /// <summary>
        /// Device mode: title from the instrument name, subtitle from the department plus an
        /// optional code, edit icon shown, and an optional photo.
        /// </summary>
        public void Bind(QcDeviceSummary data)
        {
            _controlMode = false;
            BoundDevice = data;
            BoundControl = null;
            WizardType = data.WizardType;
            _title.Text = data.InstrumentName;
            string dept = data.DepartmentTitle ?? "";
            // The code is trimmed and converted to Persian digits. For example, department "A" and
            // code " 12 " give "A  •  " plus the code prefix and ۱۲; with an empty department the
            // separator is left out.
            string code = (data.InstrumentCode ?? "").Trim();
            if (code.Length > 0)
                dept = dept + (dept.Length > 0 ? "  •  " : "") + "کد " + FigmaWindowsTheme.ToPersianDigits(code);
            _dept.Text = dept;
            _btnShow.Text = "نمایش کنترل‌ها";
            _btnReview.Visible = false;
            _deleteBox.Visible = false;
            ClearDueBadge();
            SetDetailVisible(false);
            ResetCardTint();
            // Set before ApplyStatus so that its layout reserves the 40 px icon slot.
            _showIcon = true;
            ApplyStatus(data.StableCount, data.WarningCount, data.OutOfControlCount);
            _iconBox.Visible = true;
            ApplyDevicePhoto(data);
            // 268 leaves room for the 72 px photo strip and its 8 px gap; the photo is applied
            // after ApplyStatus, so the layout that accounts for it comes from the Resize this
            // assignment raises.
            Height = (_picDevice != null && _picDevice.Image != null) ? 268 : 196;
        }

        public void BindControl(QcIControlRow row)
        {
            BindControl(row, null);
        }

        /// <summary>
        /// Control mode: counters and bar are hidden, and the detail rows, the review button and
        /// both manage icons are shown. The device is optional and only adds the department text
        /// and photo context.
        /// </summary>
        public void BindControl(QcIControlRow row, QcDeviceSummary device)
        {
            _controlMode = true;
            BoundDevice = device;
            BoundControl = row;
            WizardType = row.Kind.ToString();
            _title.Text = row.DisplayTitle;
            string interval = row.IntervalDisplay ?? "";
            // The subtitle is the department (empty without a device) joined to the interval text
            // with the same bullet separator; a blank interval is left out.
            string dept = device == null ? "" : (device.DepartmentTitle ?? "");
            if (!string.IsNullOrWhiteSpace(interval))
                dept = dept + (dept.Length > 0 ? "  •  " : "") + interval;
            _dept.Text = dept;
            _btnShow.Text = "ثبت کنترل";
            _btnReview.Visible = true;
            _deleteBox.Visible = true;
            // Manage icons start enabled; SetManageActionsVisible can later collapse them.
            _manageActions = true;
            // The catalog chooses the tint per row, and a non-Paper fill switches OnPaint to the
            // tinted style.
            _cardFill = QcControlTypeCatalog.CardFillOf(row);
            _cardAccent = QcControlTypeCatalog.CardAccentOf(row);

            // info may be null; ApplyControlDetails then falls back to a single dash row.
            var info = QcControlCardInfoService.Resolve(row, device);
            ApplyControlDetails(info);
            ClearDueBadge();

            // Counters and bar belong only to the summary modes.
            _ok.Visible = false;
            _warnLbl.Visible = false;
            _crit.Visible = false;
            _bar.Visible = false;
            _iconBox.Visible = true;
            ApplyDevicePhoto(null);
            // Repaint and layout are called explicitly because setting Height raises no Resize
            // when the card is already 220 high.
            Height = 220;
            SyncSurface();
            Invalidate();
            LayoutChildren();
        }

        /// <summary>
        /// Loads an image only when the store's experiment flag and ShowOnCard are both set and a
        /// device is given; otherwise the image is cleared. Visibility always matches whether an
        /// image was set.
        /// </summary>
        private void ApplyDevicePhoto(QcDeviceSummary device)
        {
            if (_picDevice == null)
                return;
            Image img = null;
            if (QcDeviceImageStore.ExperimentEnabled && device != null && QcDeviceImageStore.ShowOnCard)
                img = QcDeviceImageStore.TryGet(device);
            _picDevice.Image = img;
            _picDevice.Visible = img != null;
        }

        private void ClearDueBadge()
        {
            if (_dueBadge == null)
                return;
            _dueBadge.Visible = false;
            _dueBadge.Text = "";
        }

        /// <summary>
        /// Maps Completed, DueToday and Overdue to success, warning and error colors. None, an
        /// empty status text, or any other status clears the badge instead.
        /// </summary>
        private void ApplyDueBadge(QcControlDueStatus status)
        {
            if (_dueBadge == null)
                return;
            string t = QcControlSchedule.DueStatusText(status);
            if (string.IsNullOrEmpty(t) || status == QcControlDueStatus.None)
            {
                ClearDueBadge();
                return;
            }
            _dueBadge.Text = t;
            _dueBadge.Visible = true;
            switch (status)
            {
                case QcControlDueStatus.Completed:
                    _dueBadge.BackColor = FigmaWindowsTheme.SuccessBg;
                    _dueBadge.ForeColor = FigmaWindowsTheme.Success;
                    break;
                case QcControlDueStatus.DueToday:
                    _dueBadge.BackColor = FigmaWindowsTheme.WarningBg;
                    _dueBadge.ForeColor = FigmaWindowsTheme.WarningText;
                    break;
                case QcControlDueStatus.Overdue:
                    _dueBadge.BackColor = FigmaWindowsTheme.ErrorBg;
                    _dueBadge.ForeColor = FigmaWindowsTheme.Error;
                    break;
                default:
                    ClearDueBadge();
                    break;
            }
        }

        /// <summary>
        /// Two layouts: serum-based controls get three rows (material, lot, level), each showing
        /// "—" when blank; all other controls, and a null info, get one row with the last-record
        /// label and date.
        /// </summary>
        private void ApplyControlDetails(QcControlCardInfoService.CardDetails info)
        {
            SetDetailVisible(true);
            if (info != null && info.UsesSerum)
            {
                _d1Label.Text = "کنترل:";
                _d1Value.Text = string.IsNullOrWhiteSpace(info.ControlMaterialName) ? "—" : info.ControlMaterialName;
                _d2Label.Text = "Lot:";
                _d2Value.Text = string.IsNullOrWhiteSpace(info.Lot) ? "—" : info.Lot;
                _d3Label.Text = "Level:";
                _d3Value.Text = FigmaWindowsTheme.ToPersianDigits(info.Level ?? "—");
                _d3Label.Visible = true;
                _d3Value.Visible = true;
            }
            else
            {
                // Default label and dash used when no card details were resolved.
                string label = info != null ? info.LastRecordLabel : "تاریخ آخرین ثبت";
                string date = info != null ? info.LastRecordDate : "—";
                _d1Label.Text = label + ":";
                _d1Value.Text = FigmaWindowsTheme.ToPersianDigits(date ?? "—");
                // The texts are cleared, not just hidden, because LayoutChildren picks the 72 or
                // 28 px host height from whether _d2Label or _d3Label text is non-empty, and
                // LayoutDetailRows shows rows by the same test.
                _d2Label.Text = "";
                _d2Value.Text = "";
                _d3Label.Text = "";
                _d3Value.Text = "";
                _d2Label.Visible = false;
                _d2Value.Visible = false;
                _d3Label.Visible = false;
                _d3Value.Visible = false;
            }
            _d1Label.Visible = true;
            _d1Value.Visible = true;
        }

        /// <summary>
        /// Hiding also hides all six labels; showing reveals only the host and leaves row
        /// visibility to ApplyControlDetails and LayoutDetailRows.
        /// </summary>
        private void SetDetailVisible(bool visible)
        {
            _detailHost.Visible = visible;
            if (!visible)
            {
                _d1Label.Visible = false;
                _d1Value.Visible = false;
                _d2Label.Visible = false;
                _d2Value.Visible = false;
                _d3Label.Visible = false;
                _d3Value.Visible = false;
            }
        }

        /// <summary>
        /// With a control bound, this toggles both icons together with _manageActions, which
        /// collapses or restores the 76 px title offset. Without one, only hiding has an effect
        /// (the delete icon only), and showing does nothing but relayout.
        /// </summary>
        public void SetManageActionsVisible(bool visible)
        {
            if (BoundControl != null)
            {
                _deleteBox.Visible = visible;
                _iconBox.Visible = visible;
                _manageActions = visible;
            }
            else if (!visible)
            {
                _deleteBox.Visible = false;
            }
            LayoutChildren();
        }

        private void ResetCardTint()
        {
            _cardFill = FigmaWindowsTheme.Paper;
            _cardAccent = FigmaWindowsTheme.CardBorder;
        }

        private void RaiseReview()
        {
            if (ReviewResultsClick != null)
                ReviewResultsClick(this, EventArgs.Empty);
        }

        private void RaiseSettings()
        {
            if (SettingsClick != null)
                SettingsClick(this, EventArgs.Empty);
        }

        /// <summary>
        /// Stores the counts for Bar_Paint, shows the three counters and the bar, and writes each
        /// count in Persian digits. It then repaints the bar and the card and relays out, so
        /// callers must set _showIcon and the tint beforehand.
        /// </summary>
        private void ApplyStatus(int stable, int warn, int ooc)
        {
            _stable = stable;
            _warn = warn;
            _ooc = ooc;
            _ok.Visible = true;
            _warnLbl.Visible = true;
            _crit.Visible = true;
            _bar.Visible = true;
            _ok.Text = "●  " + FigmaWindowsTheme.ToPersianDigits(stable) + " عادی";
            _ok.ForeColor = FigmaWindowsTheme.Success;
            _warnLbl.Text = "●  " + FigmaWindowsTheme.ToPersianDigits(warn) + " هشدار";
            _warnLbl.ForeColor = FigmaWindowsTheme.WarningText;
            _crit.Text = "●  " + FigmaWindowsTheme.ToPersianDigits(ooc) + " بحرانی";
            _crit.ForeColor = FigmaWindowsTheme.Error;
            _bar.Invalidate();
            SyncSurface();
            Invalidate();
            LayoutChildren();
        }

        /// <summary>
        /// Copies the fill onto child backgrounds so opaque labels blend into a tinted card. A
        /// visible due badge keeps its own status color; icons and buttons are only invalidated so
        /// they redraw against the new surface.
        /// </summary>
        private void SyncSurface()
        {
            Color s = _cardFill;
            _title.BackColor = s;
            _dept.BackColor = s;
            _ok.BackColor = s;
            _warnLbl.BackColor = s;
            _crit.BackColor = s;
            _bar.BackColor = s;
            _detailHost.BackColor = s;
            _d1Label.BackColor = s;
            _d1Value.BackColor = s;
            _d2Label.BackColor = s;
            _d2Value.BackColor = s;
            _d3Label.BackColor = s;
            _d3Value.BackColor = s;
            if (_dueBadge != null && !_dueBadge.Visible)
                _dueBadge.BackColor = s;
            _iconBox.Invalidate();
            _deleteBox.Invalidate();
            _btnShow.Invalidate();
            _btnReview.Invalidate();
        }

        private static Label MakeCount()
        {
            var l = new Label { AutoSize = false, Height = 16, Font = FigmaWindowsTheme.Font(8F), ForeColor = FigmaWindowsTheme.TextTertiary };
            FigmaWindowsTheme.ApplyRtlLabel(l);
            return l;
        }

        /// <summary>
        /// Detail labels and values differ only in text color; both are right-aligned so each pair
        /// reads from the right edge.
        /// </summary>
        private static Label MakeDetailLabel()
        {
            var l = new Label
            {
                AutoSize = false,
                Height = 18,
                Font = FigmaWindowsTheme.Font(8F),
                ForeColor = FigmaWindowsTheme.AvatarBg,
                TextAlign = ContentAlignment.MiddleRight
            };
            FigmaWindowsTheme.ApplyRtlLabel(l);
            return l;
        }

        private static Label MakeDetailValue()
        {
            var l = new Label
            {
                AutoSize = false,
                Height = 18,
                Font = FigmaWindowsTheme.Font(8F),
                ForeColor = FigmaWindowsTheme.TextSecondary,
                TextAlign = ContentAlignment.MiddleRight
            };
            FigmaWindowsTheme.ApplyRtlLabel(l);
            return l;
        }

        /// <summary>
        /// Uses a fixed 20 px padding, so a 353 px card has an inner width of 313.
        /// </summary>
        private void LayoutChildren()
        {
            int pad = 20;
            int inner = Width - pad * 2;
            if (_controlMode)
            {
                // The edit icon sits at x=20 and the delete icon at x=56. With the 76 px slot on a
                // 353 px card, the title width is max(40, 353-20-76-20) = 237.
                int iconSlot = _manageActions ? 76 : 0;
                _iconBox.Location = new Point(pad, pad + 2);
                if (_manageActions)
                {
                    _deleteBox.Location = new Point(pad + 36, pad + 2);
                    _deleteBox.BringToFront();
                }
                int tw = Math.Max(40, Width - pad - iconSlot - pad);
                _title.SetBounds(pad + iconSlot, pad, tw, 22);
                _dept.SetBounds(pad + iconSlot, pad + 22, tw, 16);

                // 68 is just below the title (22 px) and subtitle (16 px), plus a 10 px gap.
                int nextY = pad + 48;
                int badgeReserve = 0;
                if (_dueBadge != null && _dueBadge.Visible)
                {
                    // The badge is the measured text width plus 20, capped at the inner width, and
                    // right-aligned; it pushes the detail block down by 28 px.
                    int badgeW = Math.Min(inner, TextRenderer.MeasureText(_dueBadge.Text, _dueBadge.Font).Width + 20);
                    _dueBadge.SetBounds(Width - pad - badgeW, nextY, badgeW, 22);
                    badgeReserve = 28;
                    nextY += badgeReserve;
                }

                // 72 fits three 22 px rows starting at y=4 (4+66=70); 28 fits the single
                // last-record row.
                int detailH = !string.IsNullOrEmpty(_d3Label.Text) || !string.IsNullOrEmpty(_d2Label.Text) ? 72 : 28;
                _detailHost.SetBounds(pad, nextY, inner, detailH);
                LayoutDetailRows(inner);

                // Buttons sit 20 px above the bottom edge. At height 220, by=164 and
                // halfW=max(80,(313-8)/2)=152, so review spans x 20–172 and show spans x 180–333.
                int by = Height - pad - 36;
                int gap = 8;
                int halfW = Math.Max(80, (inner - gap) / 2);
                _btnShow.SetBounds(pad + halfW + gap, by, inner - halfW - gap, 36);
                _btnReview.SetBounds(pad, by, halfW, 36);
                return;
            }

            // The badge is forced hidden in both summary modes.
            if (_dueBadge != null)
                _dueBadge.Visible = false;
            int photoH = 0;
            if (_picDevice != null && _picDevice.Image != null)
            {
                photoH = 72;
                _picDevice.SetBounds(pad, pad, inner, photoH);
                _picDevice.BringToFront();
            }
            // With a photo, content starts at 20+72+8=100; without one it starts at 20.
            int contentTop = pad + photoH + (photoH > 0 ? 8 : 0);
            _iconBox.Location = new Point(pad, contentTop + 3);
            if (_deleteBox.Visible)
            {
                _deleteBox.Location = new Point(pad + 36, contentTop + 3);
                _deleteBox.BringToFront();
            }
            // The 40 px slot starts the device title at x=60; module cards start at x=20.
            int innerIconSlot = _showIcon ? 40 : 0;
            int innerTextLeft = pad + innerIconSlot;
            int innerTextW = Math.Max(40, Width - pad - innerTextLeft);
            _title.SetBounds(innerTextLeft, contentTop, innerTextW, 22);
            _dept.SetBounds(innerTextLeft, contentTop + 22, innerTextW, 16);
            // The bar sits 56 px below contentTop, under the subtitle, which ends at
            // contentTop+38.
            _bar.SetBounds(pad, contentTop + 56, inner, 8);

            int statsY = contentTop + 74;
            // On a 353 px card, colW=max(64,289/3)=96, so ok starts at 237, warning at 129 and
            // critical at 20, leaving gaps of 12–13 px between columns.
            int colW = Math.Max(64, (inner - 24) / 3);
            _ok.SetBounds(Width - pad - colW, statsY, colW, 16);
            _warnLbl.SetBounds(Width - pad - colW * 2 - 12, statsY, colW, 16);
            _crit.SetBounds(pad, statsY, colW, 16);

            int by2 = Height - pad - 36;
            // The Bind overloads hide the review button, so summary cards normally get one
            // full-width button.
            if (_btnReview.Visible)
            {
                int gap = 8;
                int halfW = Math.Max(80, (inner - gap) / 2);
                _btnReview.SetBounds(pad, by2, halfW, 36);
                _btnShow.SetBounds(pad + halfW + gap, by2, inner - halfW - gap, 36);
            }
            else
            {
                _btnShow.SetBounds(pad, by2, inner, 36);
            }
        }

        /// <summary>
        /// Stacks the visible rows from y=4 in 22 px steps, right-aligned at hostWidth-8 to clear
        /// the accent line drawn at width-3. A hidden row does not advance y, so it leaves no gap.
        /// </summary>
        private void LayoutDetailRows(int hostWidth)
        {
            int y = 4;
            int right = hostWidth - 8;
            Action<Label, Label, bool> place = delegate(Label lab, Label val, bool show)
            {
                if (!show)
                {
                    lab.Visible = false;
                    val.Visible = false;
                    return;
                }
                lab.Visible = true;
                val.Visible = true;
                Size ls = TextRenderer.MeasureText(lab.Text ?? "", lab.Font, new Size(hostWidth, 20), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                // The label width is clamped between 28 and half the host width. For a host of 313
                // and a 40 px label, lw=42 and the label starts at 305-42=263.
                int lw = Math.Max(28, Math.Min(hostWidth / 2, ls.Width + 2));
                lab.SetBounds(right - lw, y, lw, 20);
                int gap = 4;
                int valueWidth = Math.Max(24, right - lw - gap - 4);
                // The value gets the space left of the label, is ellipsized at the end, and is at
                // least 16 px wide. Continuing the example, a 100 px value gives vw=102 at
                // x=305-42-4-102=157.
                Size vs = TextRenderer.MeasureText(val.Text ?? "", val.Font, new Size(valueWidth, 20), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
                int vw = Math.Max(16, Math.Min(valueWidth, vs.Width + 2));
                val.SetBounds(right - lw - gap - vw, y, vw, 20);
                y += 22;
            };
            // Row 1 is shown when already visible or when it has text; rows 2 and 3 only when
            // their label text is non-empty.
            place(_d1Label, _d1Value, _d1Label.Visible || !string.IsNullOrEmpty(_d1Label.Text));
            place(_d2Label, _d2Value, !string.IsNullOrEmpty(_d2Label.Text));
            place(_d3Label, _d3Value, !string.IsNullOrEmpty(_d3Label.Text));
        }

        private void DetailHost_Paint(object sender, PaintEventArgs e)
        {
            if (!_detailHost.Visible)
                return;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Draws a 2.5 px vertical accent line with round caps, 3 px in from the right edge and
            // inset 2 px at top and bottom.
            int px = _detailHost.Width - 3;
            using (Pen pen = new Pen(FigmaWindowsTheme.AvatarBg, 2.5F))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                g.DrawLine(pen, px, 2, px, _detailHost.Height - 2);
            }
        }

        private void Bar_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // The parent background is filled first, then a rounded track of radius 4 is drawn in
            // the nav color, with the three segments filled over it from left to right.
            FigmaWindowsTheme.FillParent(g, _bar);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var rect = new Rectangle(0, 0, Math.Max(8, _bar.Width), 8);
            using (var track = FigmaWindowsTheme.RoundedRect(rect, 4))
            using (var tb = new SolidBrush(FigmaWindowsTheme.NavActiveBg))
                g.FillPath(tb, track);

            int total = _stable + _warn + _ooc;
            int w1 = 0, w2 = 0, w3 = 0;
            // With all counts zero, the full width gets the success color, so an empty card shows
            // a green bar.
            if (total == 0)
            {
                w1 = rect.Width;
            }
            else
            {
                // The first two widths are truncated and the third takes the remainder, so
                // truncation losses land in the last segment. For width 313 and counts 5, 3, 2,
                // the widths are 156, 93 and 64.
                w1 = (int)(rect.Width * (_stable / (double)total));
                w2 = (int)(rect.Width * (_warn / (double)total));
                w3 = Math.Max(0, rect.Width - w1 - w2);
            }

            int x = 0;
            // The closure advances the captured x, so each segment starts where the previous one
            // ended, and zero-width segments are skipped.
            Action<Color, int> fill = delegate(Color c, int w)
            {
                if (w <= 0)
                    return;
                using (var b = new SolidBrush(c))
                    g.FillRectangle(b, x, 0, w, rect.Height);
                x += w;
            };
            fill(FigmaWindowsTheme.Success, w1);
            fill(FigmaWindowsTheme.Warning, w2);
            fill(FigmaWindowsTheme.Error, w3);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Filling with the parent's background lets the area outside the rounded corners match
            // whatever lies behind the card.
            FigmaWindowsTheme.FillParent(e.Graphics, this);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            FigmaWindowsTheme.FillParent(e.Graphics, this);
            // The test compares ARGB values rather than Color objects, since Color equality also
            // checks names; a default fill gets the standard bordered card.
            if (_cardFill.ToArgb() == FigmaWindowsTheme.Paper.ToArgb())
            {
                FigmaWindowsTheme.PaintCard(e.Graphics, ClientRectangle, 16, FigmaWindowsTheme.CardBorder, true);
                return;
            }

            // Figma: rounded card with colored inner ring + slightly tinted fill
            FigmaWindowsTheme.PaintCard(e.Graphics, ClientRectangle, 16, Color.FromArgb(80, _cardAccent), true);
            // The fill is inset 2 px on the left and top and ends 3 px before the right and bottom
            // edges; Math.Max keeps the size positive on very small cards.
            Rectangle inner = new Rectangle(2, 2, Math.Max(1, Width - 5), Math.Max(1, Height - 5));
            FigmaWindowsTheme.PaintRoundedFill(e.Graphics, inner, _cardFill, 15, Color.FromArgb(90, _cardAccent));
        }
    }
}
