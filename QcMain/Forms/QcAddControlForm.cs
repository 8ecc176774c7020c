/*
 * Shows a fixed-size modal dialog that adds a new i_control row for a device, or edits or deletes
 * an existing row when one is passed to the constructor. The constructor builds the header, footer
 * and body first and only then calls LoadDefaults, which fills the combo boxes, copies the
 * existing row into the fields and runs the category and interval handlers so that field
 * visibility matches the loaded selection. The selected category decides which fields appear.
 * Analyte shows the free title and the level check boxes. Method and ResultProcess show a kind
 * combo that is filled from QcControlTypeCatalog for the device. Save validates the fields, writes
 * them into the existing row object or a new one, checks non-analyte kinds for duplicates and
 * stores the row through QcIControlStore, then exposes it as SavedRow with DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Models;
using QcMain.Services;
using QcMain.Theme;

namespace QcMain.Forms
{
    /// <summary>
    /// Add/Edit control row in i_control (control map: Category -> Kind -> Level).
    /// </summary>
    public class QcAddControlForm : Form
    {
        /// <summary>
        /// Device the row belongs to. The header and the kind loading fall back to defaults when it
        /// is null, while Save and the duplicate check read its InstrumentCode directly.
        /// </summary>
        private readonly QcDeviceSummary _device;
        /// <summary>
        /// Row being edited, or null in add mode. It selects the dialog title and adds the delete
        /// button, and Save writes the field values into this same object instead of creating a new
        /// one.
        /// </summary>
        private readonly QcIControlRow _existing;

        /// <summary>
        /// The category combo decides which field panels are visible, and the interval combo shows
        /// or hides the weekday panel.
        /// </summary>
        private FigmaComboBox _cboCategory, _cboKind, _cboInterval, _cboExecutor;
        private FigmaTextBox _txtName;
        private Panel _categoryHost, _nameHost, _kindHost, _analyteLevelsHost, _weekdaysHost, _hintHost;
        private Label _lblHint, _lblProcessInfo;
        /// <summary>
        /// One check box per day, keyed by DayOfWeek. BuildWeekdaysHost fills it, SetWeekdayChecks
        /// writes to it, and SelectedWeekdays reads it back in the PersianWeekDays order.
        /// </summary>
        private readonly Dictionary<DayOfWeek, CheckBox> _weekdayChecks = new Dictionary<DayOfWeek, CheckBox>();
        /// <summary>
        /// Level check boxes for analyte rows. SetLevelChecks and SelectedAnalyteLevels map them to
        /// the level ids "1", "2" and "3".
        /// </summary>
        private CheckBox _chkLevel1, _chkLevel2, _chkLevel3;
        private FigmaSwitch _chkActive;
        private FigmaTextBox _txtNote;
        private FigmaRoundedButton _btnSave;

        /// <summary>
        /// Set only after QcIControlStore.Save succeeds, together with DialogResult.OK. It stays
        /// null after cancel and after delete, even though delete also closes with OK.
        /// </summary>
        public QcIControlRow SavedRow { get; private set; }
        public QcAddControlForm(QcDeviceSummary device, QcIControlRow existing = null)
        {
            _device = device;
            _existing = existing;
            Text = DialogTitle();
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false; ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(640, 760);
            Font = FigmaWindowsTheme.Font(9.5f); BackColor = FigmaWindowsTheme.Paper; Padding = Padding.Empty; DoubleBuffered = true;
            // BuildUi must run before LoadDefaults, because LoadDefaults selects combo items and
            // the handlers for those selections use panels, labels and the save button that
            // BuildUi creates.
            BuildUi();
            LoadDefaults();
        }

        private void BuildUi()
        {
            var header = new FigmaModalHeader(DialogTitle(), "تنظیمات نقشه کنترل را بررسی و در صورت نیاز اصلاح کنید.", _device?.InstrumentName ?? "");

            // The footer is built before the body, so _btnSave already exists whenever the
            // category handler enables or disables it.
            var footer = BuildFooter();
            var body = BuildBody();
            // Docking is laid out from the last-added control to the first. The header, added
            // last, takes the top first, the footer takes the bottom, and the fill-docked body
            // gets the remaining area.
            Controls.Add(body);
            Controls.Add(footer);
            Controls.Add(header);
        }

        /// <summary>
        /// Used for both the window caption and the modal header. The edit title is chosen whenever
        /// a row was passed in.
        /// </summary>
        private string DialogTitle() => _existing != null ? "ویرایش نقشه کیفیت" : "افزودن نقشه کیفیت";

        private Panel BuildBody()
        {
            // AutoScroll lets the stacked field panels scroll when their total height exceeds the
            // fixed 760-pixel client area minus the header and footer.
            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 16, 24, 16), BackColor = FigmaWindowsTheme.Paper, RightToLeft = RightToLeft.No, AutoScroll = true };

            _cboCategory = new FigmaComboBox { Height = 40, Dock = DockStyle.Top };
            _cboKind = new FigmaComboBox { Height = 40, Dock = DockStyle.Top };
            _cboInterval = new FigmaComboBox { Height = 40, Dock = DockStyle.Top };
            _cboExecutor = new FigmaComboBox { Height = 40, Dock = DockStyle.Top };
            // Showing or hiding the weekday panel depends on this handler and on the explicit call
            // at the end of LoadDefaults.
            _cboInterval.SelectedIndexChanged += (s, e) => OnIntervalChanged();

            _txtName = new FigmaTextBox
            {
                Height = 40,
                Dock = DockStyle.Top,
                CornerRadius = 16,
                Font = FigmaWindowsTheme.Font(9.5f),
            };

            // Any category change swaps the visible field panels and, for Method or ResultProcess,
            // reloads the kind list from the catalog.
            _cboCategory.SelectedIndexChanged += (s, e) => OnCategoryChanged();

            _categoryHost = Labeled("دسته", _cboCategory, true);
            _categoryHost.Dock = DockStyle.Top;
            _categoryHost.Height = 78;

            // Hint line under the category combo. OnCategoryChanged replaces its text with the
            // catalog hint for the chosen category.
            _hintHost = new Panel { Dock = DockStyle.Top, Height = 36, RightToLeft = RightToLeft.No };
            _lblHint = new Label
            {
                Dock = DockStyle.Fill,
                Font = FigmaWindowsTheme.Font(8f),
                ForeColor = FigmaWindowsTheme.Primary,
                RightToLeft = RightToLeft.Yes,
                TextAlign = ContentAlignment.TopRight
            };
            FigmaWindowsTheme.ApplyRtlLabel(_lblHint);
            _hintHost.Controls.Add(_lblHint);

            _nameHost = LabeledWithHint("عنوان کنترل",
                "عنوان کنترل به‌صورت آزاد قابل وارد شدن است.",
                _txtName, true);
            _nameHost.Dock = DockStyle.Top;
            _nameHost.Height = 96;
            _kindHost = Labeled("نوع کنترل", _cboKind, true);
            _kindHost.Dock = DockStyle.Top;
            _kindHost.Height = 78;

            _analyteLevelsHost = BuildAnalyteLevels();
            _analyteLevelsHost.Dock = DockStyle.Top;
            _analyteLevelsHost.Height = 72;

            // Stays hidden unless ReloadKindsForCategory finds no catalog kinds for the device. In
            // that case it shows a category-specific message that overwrites this initial text.
            _lblProcessInfo = new Label
            {
                Dock = DockStyle.Top,
                Height = 48,
                Font = FigmaWindowsTheme.Font(8.5f),
                ForeColor = FigmaWindowsTheme.TextSecondary,
                BackColor = FigmaWindowsTheme.PrimarySoft,
                Padding = new Padding(12, 8, 12, 8),
                RightToLeft = RightToLeft.Yes,
                Visible = false,
                Text = "برای این دستگاه در کاتالوگ فعلی موردی در این دسته تعریف نشده است."
            };
            FigmaWindowsTheme.ApplyRtlLabel(_lblProcessInfo);

            // The interval and executor fields share one row. They are always visible, whatever
            // the category.
            var row = TwoCol(
                Labeled("دوره اجرا", _cboInterval, false),
                Labeled("مسئول اجرا", _cboExecutor, false));
            row.Dock = DockStyle.Top;
            row.Height = 78;

            // Hidden until OnIntervalChanged sees the weekday interval selected.
            _weekdaysHost = BuildWeekdaysHost();
            _weekdaysHost.Dock = DockStyle.Top;
            _weekdaysHost.Visible = false;

            var toggle = new Panel
            {
                Dock = DockStyle.Top,
                Height = 56,
                RightToLeft = RightToLeft.No
            };

            // Defaults to active. In edit mode LoadDefaults overwrites it with the existing row's
            // Active value.
            _chkActive = new FigmaSwitch { Checked = true, Caption = "فعال", Size = new Size(88, 28) };
            var toggleInfo = new Label
            {
                AutoSize = false,
                Height = 44,
                Font = FigmaWindowsTheme.Font(8.0f),
                ForeColor = FigmaWindowsTheme.TextSecondary,
                Text = "وضعیت نقشه کیفیت" + Environment.NewLine + "فعال بودن در برنامه‌ریزی و فرآیند کاری اعمال می‌شود.",
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(toggleInfo);
            toggle.Controls.Add(_chkActive);
            toggle.Controls.Add(toggleInfo);
            // Positions are set by hand on every resize. The switch sits at x=8, and the
            // description starts at x=108 and takes the width minus 120, but never less than 80
            // pixels. For example, a 592-pixel-wide panel gives a 472-pixel description.
            toggle.Resize += (s, e) =>
            {
                _chkActive.Location = new Point(8, 14);
                toggleInfo.SetBounds(108, 6, Math.Max(80, toggle.Width - 120), 44);
            };

            // Fill-docked, so the multiline note box takes whatever height is left in the body
            // after all the top-docked panels.
            var notePanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 0), RightToLeft = RightToLeft.No };
            var noteLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 24,
                Text = "توضیحات (اختیاری)",
                Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Bold),
                ForeColor = FigmaWindowsTheme.TextPrimary,
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(noteLabel);
            _txtNote = new FigmaTextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                CornerRadius = 16,
                Font = FigmaWindowsTheme.Font(9.5f),
            };
            if (_existing == null) _txtNote.Text = "";
            notePanel.Controls.Add(_txtNote);
            notePanel.Controls.Add(noteLabel);

            // Controls are added in reverse of their visual order. With top docking the last-added
            // control lands highest, so the category panel appears first, and the note panel,
            // added first and fill-docked, takes the leftover space.
            body.Controls.Add(notePanel);
            body.Controls.Add(toggle);
            body.Controls.Add(_weekdaysHost);
            body.Controls.Add(row);
            body.Controls.Add(_lblProcessInfo);
            body.Controls.Add(_analyteLevelsHost);
            body.Controls.Add(_kindHost);
            body.Controls.Add(_nameHost);
            body.Controls.Add(_hintHost);
            body.Controls.Add(_categoryHost);
            return body;
        }


        /// <summary>
        /// Creates one check box per day in the order PersianWeekDays returns and places them in a
        /// wrapping right-to-left flow. Clearing the dictionary first keeps it limited to the boxes
        /// created in this call.
        /// </summary>
        private Panel BuildWeekdaysHost()
        {
            var host = new Panel { Height = 72, RightToLeft = RightToLeft.No };
            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = true,
                Padding = new Padding(0, 2, 0, 0)
            };

            _weekdayChecks.Clear();
            foreach (DayOfWeek day in QcControlSchedule.PersianWeekDays())
            {
                var cb = new CheckBox
                {
                    Text = QcControlSchedule.DayName(day),
                    AutoSize = true,
                    RightToLeft = RightToLeft.Yes,
                    Margin = new Padding(4, 2, 4, 2)
                };
                _weekdayChecks[day] = cb;
                flow.Controls.Add(cb);
            }

            // The caption is added after the flow so that it docks at the top, and the fill-docked
            // flow takes the rest of the panel.
            host.Controls.Add(flow);
            host.Controls.Add(FieldCaption("روزهای اجرا", true));
            return host;
        }

        /// <summary>
        /// Builds the three level check boxes in a single non-wrapping row. Level 1 starts checked,
        /// so a new analyte row begins with one valid level.
        /// </summary>
        private Panel BuildAnalyteLevels()
        {
            var wrap = new Panel { RightToLeft = RightToLeft.No };
            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(0, 4, 0, 0)
            };
            _chkLevel1 = new CheckBox { Text = QcLevelDisplay.Format(1), AutoSize = true, Checked = true, RightToLeft = RightToLeft.Yes };
            _chkLevel2 = new CheckBox { Text = QcLevelDisplay.Format(2), AutoSize = true, RightToLeft = RightToLeft.Yes };
            _chkLevel3 = new CheckBox { Text = QcLevelDisplay.Format(3), AutoSize = true, RightToLeft = RightToLeft.Yes };
            flow.Controls.Add(_chkLevel1);
            flow.Controls.Add(_chkLevel2);
            flow.Controls.Add(_chkLevel3);
            wrap.Controls.Add(flow);
            wrap.Controls.Add(FieldCaption("سطح", true));
            return wrap;
        }

        /// <summary>
        /// Puts a in column 0 and b in column 1 of an equal-width, one-row table. Because the
        /// table's RightToLeft is Yes, column 0 is laid out on the right. Both fields are forced to
        /// fill their cells, so callers need not size them.
        /// </summary>
        private static Panel TwoCol(Control a, Control b)
        {
            var t = new TableLayoutPanel
            {
                ColumnCount = 2,
                RowCount = 1,
                RightToLeft = RightToLeft.Yes,
                Padding = new Padding(0, 0, 0, 8),
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 50), new ColumnStyle(SizeType.Percent, 50) }
            };
            a.Dock = DockStyle.Fill;
            b.Dock = DockStyle.Fill;
            a.Margin = new Padding(0, 0, 8, 0);
            b.Margin = new Padding(8, 0, 0, 0);
            t.Controls.Add(a, 0, 0);
            t.Controls.Add(b, 1, 0);
            return t;
        }


        /// <summary>
        /// Builds a caption row in a right-to-left flow, so the title sits at the right edge. When
        /// required is true, a red asterisk is placed to the title's left. A null title becomes
        /// empty text.
        /// </summary>
        private static Control FieldCaption(string title, bool required)
        {
            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 22,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                RightToLeft = RightToLeft.No,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            var label = new Label
            {
                Text = title ?? "",
                AutoSize = true,
                Font = FigmaWindowsTheme.Font(9f, FontStyle.Bold),
                ForeColor = FigmaWindowsTheme.TextTertiary,
                Margin = new Padding(0, 2, 0, 0),
                RightToLeft = RightToLeft.Yes
            };
            flow.Controls.Add(label);
            if (required)
            {
                var star = new Label
                {
                    Text = "*",
                    AutoSize = true,
                    Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Bold),
                    ForeColor = FigmaWindowsTheme.Error,
                    Margin = new Padding(0, 1, 4, 0),
                    RightToLeft = RightToLeft.No
                };
                flow.Controls.Add(star);
            }
            return flow;
        }

        /// <summary>
        /// Stacks the caption above the field. Both dock to the top, and the caption, added last,
        /// is docked first. The returned panel has no height of its own, so callers set Dock and
        /// Height or let TwoCol fill it into a cell.
        /// </summary>
        private static Panel Labeled(string caption, Control field, bool required)
        {
            var p = new Panel { RightToLeft = RightToLeft.No };
            field.Dock = DockStyle.Top;
            p.Controls.Add(field);
            p.Controls.Add(FieldCaption(caption, required));
            return p;
        }

        /// <summary>
        /// Puts the caption at the top, the hint at the bottom and the field filling the space
        /// between them. The field's Dock is forced to Fill here, overriding whatever the caller
        /// set.
        /// </summary>
        private static Panel LabeledWithHint(string caption, string hint, Control field, bool required = false)
        {
            var p = new Panel { RightToLeft = RightToLeft.No };
            var hintLbl = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 20,
                Text = hint,
                Font = FigmaWindowsTheme.Font(7.5f),
                ForeColor = FigmaWindowsTheme.TextSecondary,
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(hintLbl);
            field.Dock = DockStyle.Fill;
            p.Controls.Add(field);
            p.Controls.Add(hintLbl);
            p.Controls.Add(FieldCaption(caption, required));
            return p;
        }

        private Panel BuildFooter()
        {
            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 72,
                Padding = new Padding(24, 16, 24, 16),
                BackColor = FigmaWindowsTheme.Paper
            };
            // Draws a one-pixel border along the footer's top edge on each repaint.
            footer.Paint += (s, e) =>
            {
                using (var pen = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };

            // Cancel is docked left. Save and delete are not docked and are placed by the resize
            // handler below.
            var cancel = new FigmaRoundedButton { Text = "انصراف", Width = 88, Height = 42, Dock = DockStyle.Left };
            FigmaWindowsTheme.ApplyGhostButton(cancel);
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            _btnSave = new FigmaRoundedButton { Text = "ثبت نقشه‌ی کیفیت", Width = 168, Height = 42 };
            FigmaWindowsTheme.ApplyPrimaryButton(_btnSave);
            _btnSave.Click += (s, e) => Save();

            // del stays null in add mode. The resize lambda captures it, so in that mode only the
            // save button is positioned.
            FigmaRoundedButton del = null;
            if (_existing != null)
            {
                del = new FigmaRoundedButton { Text = "حذف", Width = 88, Height = 42 };
                FigmaWindowsTheme.ApplyDangerButton(del);
                del.Click += (s, e) => DeleteExisting();
                footer.Controls.Add(del);
            }

            footer.Controls.Add(_btnSave);
            footer.Controls.Add(cancel);
            // Save is pinned to the right inner edge, and delete sits 8 pixels to its left. For a
            // 640-pixel footer with 24 pixels of right padding, save's left edge is 640-24-168=448
            // and delete's is 448-8-88=352.
            footer.Resize += (s, e) =>
            {
                const int pad = 16;
                _btnSave.Location = new Point(footer.Width - footer.Padding.Right - _btnSave.Width, pad);
                _btnSave.Height = 42;
                if (del != null)
                {
                    del.Location = new Point(_btnSave.Left - 8 - del.Width, pad);
                    del.Height = 42;
                }
            };
            // Pressing Escape triggers the cancel button, which closes the dialog with
            // DialogResult.Cancel.
            CancelButton = cancel;
            return footer;
        }

        private void LoadDefaults()
        {
            // The category ids are the enum names. SelectedCategory and the edit-mode
            // SelectById(cat.ToString()) compare them case-insensitively.
            _cboCategory.Add(new QcNamedItem("Analyte", QcControlTypeCatalog.CategoryTitle(QcControlCategory.Analyte)));
            _cboCategory.Add(new QcNamedItem("Method", QcControlTypeCatalog.CategoryTitle(QcControlCategory.Method)));
            _cboCategory.Add(new QcNamedItem("ResultProcess", QcControlTypeCatalog.CategoryTitle(QcControlCategory.ResultProcess)));

            // Each interval item uses the same text for Id and Title. Save stores the Title, and
            // edit mode matches it back with SelectByTitle.
            _cboInterval.Add(new QcNamedItem("روزانه", "روزانه"));
            _cboInterval.Add(new QcNamedItem("روزهای هفته", "روزهای هفته"));
            _cboInterval.Add(new QcNamedItem("هفتگی", "هفتگی"));
            _cboInterval.Add(new QcNamedItem("ماهانه", "ماهانه"));
            _cboInterval.Add(new QcNamedItem("طبق برنامه", "طبق برنامه"));

            _cboExecutor.Add(new QcNamedItem("اپراتور", "اپراتور"));
            _cboExecutor.Add(new QcNamedItem("مسئول فنی", "مسئول فنی"));
            _cboExecutor.Add(new QcNamedItem("مسئول QC", "مسئول QC"));
            _cboExecutor.Add(new QcNamedItem("مسئول تجهیزات", "مسئول تجهیزات"));

            if (_existing != null)
            {
                // The category is not stored on the row. It is derived from the row's Kind through
                // the catalog.
                var cat = QcControlTypeCatalog.CategoryOf(_existing.Kind);
                SelectById(_cboCategory, cat.ToString());

                _txtName.Text = _existing.Name ?? "";
                // Levels are restored only for program or analyte rows. LevelIds is tried first.
                // If it is empty, the single Level string is normalized instead, so a Level of
                // "Level 2" checks only the second box.
                if (_existing.IsProgram || QcControlKindParser.IsAnalyte(_existing.Kind))
                {
                    SetLevelChecks(_existing.LevelIds);
                    if ((_existing.LevelIds == null || _existing.LevelIds.Count == 0) && !string.IsNullOrWhiteSpace(_existing.Level))
                        SetLevelChecks(new List<string> { NormalizeLevelId(_existing.Level) });
                }

                List<DayOfWeek> days;
                // A stored interval that parses as a weekday list selects the weekday item and
                // restores the checked days.
                if (QcControlSchedule.TryParseWeekdays(_existing.Interval, out days))
                {
                    SelectById(_cboInterval, "روزهای هفته");
                    SetWeekdayChecks(days);
                }
                else
                {
                    // Otherwise the stored text is matched by title. SelectByTitle appends it as a
                    // new item if it matches none of the five fixed entries.
                    SelectByTitle(_cboInterval, _existing.Interval);
                }
                SelectByTitle(_cboExecutor, _existing.Executor);
                _chkActive.Checked = _existing.Active;
                _txtNote.Text = _existing.Note ?? "";
                _cboCategory.Enabled = false; // no category change on edit
            }
            else
            {
                // In add mode every combo starts on its first item.
                _cboCategory.SelectedIndex = 0;
                _cboInterval.SelectedIndex = 0;
                _cboExecutor.SelectedIndex = 0;
                _chkLevel1.Checked = true;
            }
            // Called explicitly so that visibility, the hint and the kind list reflect the loaded
            // selection, whether or not the combos raised their change events while being filled.
            OnCategoryChanged();
            OnIntervalChanged();
            // The kind is selected only after OnCategoryChanged has refilled _cboKind. The combo
            // is then locked, so an edit keeps the row's method or result kind.
            if (_existing != null && !QcControlKindParser.IsAnalyte(_existing.Kind))
            {
                SelectById(_cboKind, _existing.Kind.ToString());
                _cboKind.Enabled = false;
            }
        }

        /// <summary>
        /// Shows the weekday panel only while the weekday interval is selected. The null check
        /// covers the handler running before BuildBody has created that panel.
        /// </summary>
        private void OnIntervalChanged()
        {
            bool weekdays = IsWeekdaysIntervalSelected();
            if (_weekdaysHost != null)
                _weekdaysHost.Visible = weekdays;
        }

        /// <summary>
        /// Matches on either Id or Title with ordinal comparison. An item that SelectByTitle
        /// appended with this same text would also count as the weekday interval.
        /// </summary>
        private bool IsWeekdaysIntervalSelected()
        {
            var item = _cboInterval != null ? _cboInterval.SelectedItem as QcNamedItem : null;
            if (item == null) return false;
            return string.Equals(item.Id, "روزهای هفته", StringComparison.Ordinal)
                || string.Equals(item.Title, "روزهای هفته", StringComparison.Ordinal);
        }

        /// <summary>
        /// Checks exactly the given days and unchecks all others. Null or empty input clears every
        /// box, and days with no box in the map are ignored.
        /// </summary>
        private void SetWeekdayChecks(IList<DayOfWeek> days)
        {
            var set = new HashSet<DayOfWeek>();
            if (days != null)
                foreach (DayOfWeek d in days) set.Add(d);
            foreach (KeyValuePair<DayOfWeek, CheckBox> kv in _weekdayChecks)
                kv.Value.Checked = set.Contains(kv.Key);
        }

        /// <summary>
        /// Returns the checked days in PersianWeekDays order regardless of the order they were
        /// clicked, so EncodeWeekdays always gets the same sequence for the same set.
        /// </summary>
        private List<DayOfWeek> SelectedWeekdays()
        {
            var list = new List<DayOfWeek>();
            foreach (DayOfWeek day in QcControlSchedule.PersianWeekDays())
            {
                CheckBox cb;
                if (_weekdayChecks.TryGetValue(day, out cb) && cb.Checked)
                    list.Add(day);
            }
            return list;
        }

        /// <summary>
        /// Resets the info label and re-enables save on every change, so a previous empty-catalog
        /// state is cleared. ReloadKindsForCategory can then hide the label or disable save again
        /// for Method and ResultProcess.
        /// </summary>
        private void OnCategoryChanged()
        {
            var cat = SelectedCategory();
            _lblHint.Text = QcControlTypeCatalog.CategoryHint(cat);

            bool isAnalyte = cat == QcControlCategory.Analyte;
            bool isMethodOrResult = cat == QcControlCategory.Method || cat == QcControlCategory.ResultProcess;

            _nameHost.Visible = isAnalyte;
            _kindHost.Visible = isMethodOrResult;
            _analyteLevelsHost.Visible = isAnalyte;

            _lblProcessInfo.Visible = false;
            _btnSave.Enabled = true;

            if (isMethodOrResult)
                ReloadKindsForCategory(cat);
        }

        /// <summary>
        /// Fills the kind combo with the catalog entries for the device's form id and instrument
        /// type. When there is no device, the form id "1" and an empty type are used. Each item
        /// keeps the kind's enum name as Id and the kind itself in Tag.
        /// </summary>
        private void ReloadKindsForCategory(QcControlCategory category)
        {
            string qcFormId = _device != null ? _device.QcFormId : "1";
            string instrumentType = _device != null ? _device.InstrumentType : "";

            // Keeps the current kind selected across the reload when it is still offered. An
            // existing row's own kind wins whenever its category matches the one being loaded.
            string previousId = "";
            var cur = _cboKind.SelectedItem as QcNamedItem;
            if (cur != null)
                previousId = cur.Id;

            if (_existing != null && QcControlTypeCatalog.CategoryOf(_existing.Kind) == category)
                previousId = _existing.Kind.ToString();

            _cboKind.Clear();
            var items = QcControlTypeCatalog.GetForCategory(qcFormId, instrumentType, category);
            foreach (var it in items)
                _cboKind.Add(new QcNamedItem(it.Kind.ToString(), it.TitleFa) { Tag = it.Kind });

            // An empty catalog result shows the category-specific info message, disables save and
            // leaves the combo empty.
            if (_cboKind.Count == 0)
            {
                _lblProcessInfo.Visible = true;
                _lblProcessInfo.Text = category == QcControlCategory.ResultProcess
                    ? "برای این دستگاه کنترل نتیجه / فرایندی در کاتالوگ تعریف نشده است."
                    : "برای این دستگاه کنترل روشی در کاتالوگ تعریف نشده است.";
                _btnSave.Enabled = false;
                return;
            }

            _btnSave.Enabled = true;
            // SelectById leaves the selection unchanged if the remembered id is not in the new
            // list.
            if (!string.IsNullOrEmpty(previousId))
                SelectById(_cboKind, previousId);
            else
                _cboKind.SelectedIndex = 0;
        }

        /// <summary>
        /// A missing selection or an unrecognized id falls back to Analyte. This is also the value
        /// Save uses to choose its branch.
        /// </summary>
        private QcControlCategory SelectedCategory()
        {
            var item = _cboCategory.SelectedItem as QcNamedItem;
            if (item == null) return QcControlCategory.Analyte;
            if (string.Equals(item.Id, "Method", StringComparison.OrdinalIgnoreCase)) return QcControlCategory.Method;
            if (string.Equals(item.Id, "ResultProcess", StringComparison.OrdinalIgnoreCase)) return QcControlCategory.ResultProcess;
            return QcControlCategory.Analyte;
        }

        /// <summary>
        /// Clears all three boxes and then checks the ones whose normalized id is 1, 2 or 3.
        /// Unrecognized entries are ignored, duplicates are harmless, and a null list leaves
        /// everything unchecked.
        /// </summary>
        private void SetLevelChecks(IList<string> levels)
        {
            _chkLevel1.Checked = _chkLevel2.Checked = _chkLevel3.Checked = false;

            if (levels == null) return;
            foreach (string lvl in levels)
            {
                string id = NormalizeLevelId(lvl);
                if (id == "1") _chkLevel1.Checked = true;
                else if (id == "2") _chkLevel2.Checked = true;
                else if (id == "3") _chkLevel3.Checked = true;
            }
        }

        /// <summary>
        /// Looks for the digits in the order 3, 2, 1, so the highest digit present wins. "L1-3"
        /// gives "3", "Level 12" gives "2", and text with none of these digits, or blank text,
        /// gives "".
        /// </summary>
        private static string NormalizeLevelId(string level)
        {
            if (string.IsNullOrWhiteSpace(level)) return "";
            if (level.IndexOf("3", StringComparison.Ordinal) >= 0) return "3";
            if (level.IndexOf("2", StringComparison.Ordinal) >= 0) return "2";
            if (level.IndexOf("1", StringComparison.Ordinal) >= 0) return "1";
            return "";
        }

        /// <summary>
        /// Selects the first item whose Id matches case-insensitively. If nothing matches, the
        /// selection is left as it was.
        /// </summary>
        private static void SelectById(FigmaComboBox cbo, string id)
        {
            for (int i = 0; i < cbo.Count; i++)
            {
                var it = cbo.Items[i] as QcNamedItem;
                if (it != null && string.Equals(it.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    cbo.SelectedIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Selects the first item whose Title matches case-insensitively. If nothing matches and
        /// the title is not blank, a new item with that text as both Id and Title is appended and
        /// selected, so a stored value outside the fixed list survives an edit.
        /// </summary>
        private static void SelectByTitle(FigmaComboBox cbo, string title)
        {
            for (int i = 0; i < cbo.Count; i++)
            {
                var it = cbo.Items[i] as QcNamedItem;
                if (it != null && string.Equals(it.Title, title, StringComparison.OrdinalIgnoreCase))
                {
                    cbo.SelectedIndex = i;
                    return;
                }
            }

            if (!string.IsNullOrWhiteSpace(title))
            {
                cbo.Add(new QcNamedItem(title, title));
                cbo.SelectedIndex = cbo.Count - 1;
            }
        }

        /// <summary>
        /// Returns the checked level ids in ascending order, for example ["1", "3"] when the first
        /// and third boxes are checked.
        /// </summary>
        private List<string> SelectedAnalyteLevels()
        {
            var result = new List<string>();
            if (_chkLevel1.Checked) result.Add("1");
            if (_chkLevel2.Checked) result.Add("2");
            if (_chkLevel3.Checked) result.Add("3");
            return result;
        }

        private void Save()
        {
            var cat = SelectedCategory();
            // In edit mode this is the caller's row object itself, so field values are written
            // into it before the store is called.
            var model = _existing ?? new QcIControlRow();
            model.InstrumentCode = _device.InstrumentCode;

            var interval = _cboInterval.SelectedItem as QcNamedItem;
            // The weekday interval needs at least one checked day, and it is stored as the string
            // EncodeWeekdays produces instead of the item title.
            if (IsWeekdaysIntervalSelected())
            {
                var days = SelectedWeekdays();
                if (days.Count == 0)
                {
                    MessageBox.Show(this, "حداقل یک روز هفته را انتخاب کنید.", "نقشه کیفیت",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                model.Interval = QcControlSchedule.EncodeWeekdays(days);
            }
            else
            {
                // Any other interval stores the selected item's Title, or empty text when nothing
                // is selected.
                model.Interval = interval != null ? interval.Title : "";
            }
            var exec = _cboExecutor.SelectedItem as QcNamedItem;
            model.Executor = exec != null ? exec.Title : "";
            model.Active = _chkActive.Checked;
            model.Note = _txtNote.Text;

            if (cat == QcControlCategory.Analyte)
            {
                model.Kind = QcControlKind.AnalyteControl;
                model.KindTitle = QcControlTypeCatalog.TitleOf(QcControlKind.AnalyteControl);
                model.Name = (_txtName.Text ?? "").Trim();
                model.IsProgram = true;
                model.LevelIds = SelectedAnalyteLevels();
                // Level holds a value only when exactly one level is chosen. For example, levels
                // ["1", "3"] give an empty Level, while ["2"] gives "2".
                model.Level = model.LevelIds.Count == 1 ? model.LevelIds[0] : "";

                // The title and level checks run after the model fields have already been
                // assigned.
                if (model.Name.Length == 0)
                {
                    MessageBox.Show(this, "عنوان کنترل را وارد کنید.", "نقشه کیفیت",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (model.LevelIds.Count == 0)
                {
                    MessageBox.Show(this, "حداقل یک سطح را انتخاب کنید.", "نقشه کیفیت",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            else
            {
                var item = _cboKind.SelectedItem as QcNamedItem;
                if (item == null)
                {
                    MessageBox.Show(this,
                        cat == QcControlCategory.ResultProcess ? "نوع کنترل نتیجه / فرایند را انتخاب کنید." : "نوع کنترل روش را انتخاب کنید.",
                        "نقشه کیفیت", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The kind is parsed back from the item's Id and checked against the selected
                // category once more before it is accepted.
                QcControlKind k = QcControlKindParser.Parse(item.Id);
                if (QcControlTypeCatalog.CategoryOf(k) != cat)
                {
                    MessageBox.Show(this,
                        "نوع انتخاب‌شده با دسته هم‌خوان نیست.",
                        "نقشه کیفیت", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                model.Kind = k;
                model.KindTitle = item.Title;
                model.IsProgram = false;
                model.Name = "";
                model.Level = "";
            }

            // The row's own code is passed on, so an edited row is not reported as a duplicate of
            // itself and the store can match it. It is null in add mode.
            string excludeCode = _existing != null ? _existing.Code : null;

            try
            {
                // Called before the store calls and again in finally, so it runs on every exit
                // path, including the early returns and exceptions.
                Facad.Facad.ResetTransaction();
                // The duplicate check covers only non-analyte kinds and compares instrument code,
                // kind and level. Analyte rows skip it.
                if (!QcControlKindParser.IsAnalyte(model.Kind))
                {
                    if (QcIControlStore.HasSame(_device.InstrumentCode, model.Kind, model.Level, excludeCode))
                    {
                        MessageBox.Show(this, QcIControlStore.DuplicateMessage(model.Kind, model.Level),
                            "نقشه کیفیت", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                }

                if (!QcIControlStore.Save(model, excludeCode))
                {
                    MessageBox.Show(this, "ثبت نقشه‌ی کیفیت انجام نشد.", "نقشه کیفیت",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                SavedRow = model;
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (InvalidOperationException ex)
            {
                // An InvalidOperationException has its message shown as information without the
                // error prefix. Any other exception is shown as a warning with the prefix.
                MessageBox.Show(this, ex.Message, "نقشه کیفیت", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "خطا در ثبت: " + ex.Message, "نقشه کیفیت",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                Facad.Facad.ResetTransaction();
            }
        }

        /// <summary>
        /// Does nothing in add mode or when the row has no code, and deletes only after the user
        /// confirms. The second Delete argument is true for program or analyte rows, the same test
        /// LoadDefaults uses for levels. A successful delete closes with DialogResult.OK but leaves
        /// SavedRow null, which lets callers tell it apart from a save.
        /// </summary>
        private void DeleteExisting()
        {
            if (_existing == null || string.IsNullOrWhiteSpace(_existing.Code)) return;

            string title = _existing.DisplayTitle;
            if (!FigmaConfirmForm.Ask(this, "حذف نقشه کیفیت",
                "این نقشه از برنامه دستگاه حذف شود؟",
                title, "بله، حذف"))
                return;

            try
            {
                Facad.Facad.ResetTransaction();
                bool ok = QcIControlStore.Delete(_existing.Code, _existing.IsProgram || QcControlKindParser.IsAnalyte(_existing.Kind));
                if (!ok)
                {
                    MessageBox.Show(this, "حذف انجام نشد.", "حذف", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "خطا در حذف: " + ex.Message, "حذف", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                Facad.Facad.ResetTransaction();
            }
        }
    }
}
