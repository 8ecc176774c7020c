/*
 * Shows a maximized window for reviewing one form type's quality-control results as Levey-Jennings
 * charts, per-level statistics and Westgard rule outcomes. The user picks a date range and presses
 * search. LoadData then reads QC rows and patient-average (VI) rows into _qc and _vi, fills the
 * device, test and per-level serum combos under the _binding guard, and calls Rebind. Rebind
 * rebuilds four QcReviewLevelSeries (three control levels plus VI), computes them for the selected
 * basis and binds them to four LevelCard panels. Editing a date only discards loaded data, and
 * every recomputation drops the last Westgard evaluation until the user applies it again. Toolbar
 * actions open a result editor for a double-clicked point, a fixed-data editor, and a cancellable
 * asynchronous AI analysis.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Models;
using QcMain.Services;
using QcMain.Theme;

namespace QcMain.Forms
{
    /// <summary>
    /// بررسی نتایج کنترل کیفی با چارت لوی-جنینگز و قوانین وستگارد.
    /// </summary>
    public class QcReviewChartForm : Form
    {
        /// <summary>
        /// Accent colours for each filter section; Pair uses the same colour for the dot and
        /// caption beside the field, so a field and its caption share one hue.
        /// </summary>
        private static readonly Color DeviceAccent = Color.FromArgb(13, 148, 136);
        private static readonly Color DateAccent = Color.FromArgb(37, 99, 235);
        private static readonly Color TestAccent = FigmaWindowsTheme.Primary;
        private static readonly Color WestgardAccent = Color.FromArgb(225, 29, 72);
        private static readonly Color AssistantAccent = Color.FromArgb(124, 58, 237);
        /// <summary>
        /// The index into this array and into BasisTitles is the same _basisIndex that the Basis
        /// property casts to QcReviewBasis, so the order of the entries must match that enum's
        /// values.
        /// </summary>
        private static readonly Color[] BasisAccents =
        {
            Color.FromArgb(79, 70, 229),   // داده‌های این آزمایشگاه
            Color.FromArgb(4, 120, 87),    // داده‌های تثبیت‌شده
            Color.FromArgb(180, 83, 9)     // بر اساس کیت
        };
        /// <summary>
        /// Button captions for the three calculation bases, in the same order as BasisAccents; the
        /// length of this array also bounds SetBasisIndex and sizes _basisButtons.
        /// </summary>
        private static readonly string[] BasisTitles =
        {
            "داده‌های این آزمایشگاه",
            "داده‌های تثبیت‌شده",
            "بر اساس کیت"
        };
        /// <summary>
        /// Assigned unchanged to Facad.Facad.FormDoubleClick by the HelpRequested handler in the
        /// constructor.
        /// </summary>
        private const string HelpDocument = "DocList|نرم افزار|فایل آموزشی|بررسی نتایج در کنترل ها";

        /// <summary>
        /// Non-null only when the caller passed a device that has an instrument code; in that case
        /// the form is locked to that device, data is filtered to it and _cboDevice stays null.
        /// </summary>
        private readonly QcDeviceSummary _device;
        /// <summary>
        /// Normalised through QcFormMetadata.ToFormId in the constructor and passed to every data
        /// call, to the fixed-data editor and to the edit wizard key.
        /// </summary>
        private readonly string _formId;
        /// <summary>
        /// True when no lab code could be resolved; the Shown handler then closes the form before
        /// any search prompt appears.
        /// </summary>
        private readonly bool _aborted;
        private readonly string _labCode;
        /// <summary>
        /// Slots 0 to 2 hold control levels 1 to 3 and slot 3 holds VI; BuildLevels and
        /// ClearResults replace every slot with a fresh series rather than mutating the old one.
        /// </summary>
        private readonly QcReviewLevelSeries[] _levels = new QcReviewLevelSeries[4];
        /// <summary>
        /// Parallel to _levels: card i always displays _levels[i], and the fourth card is the VI
        /// card, which has no serum combo.
        /// </summary>
        private readonly LevelCard[] _cards = new LevelCard[4];
        /// <summary>
        /// Holds the serum combos of the first three cards, filled in BuildBody; FillSerums,
        /// BuildLevels and SerumList index it by level minus one.
        /// </summary>
        private readonly FigmaComboBox[] _cboSerum = new FigmaComboBox[3];
        /// <summary>
        /// _qc holds the QC rows for the searched range, already reduced to the fixed device when
        /// there is one; _vi holds the patient-average rows used for the VI card.
        /// </summary>
        private DataTable _qc = new DataTable();
        private DataTable _vi = new DataTable();
        /// <summary>
        /// Cache for LoadFixedData: _fixedKey is "instrument|test code|serial list" and _fixed is
        /// the table fetched for it; LoadData, ClearResults and OpenFixedData set the key to null
        /// to force a new fetch.
        /// </summary>
        private DataTable _fixed;
        private string _fixedKey;
        /// <summary>
        /// Null until ApplyWestgard runs; Rebind and ClearResults reset it because they build new
        /// level series that the old evaluation no longer describes.
        /// </summary>
        private QcWestgardResult _westgard;
        /// <summary>
        /// Set while combos are filled in code, so their SelectedIndexChanged handlers return early
        /// instead of cascading into FillTests, FillSerums and Rebind.
        /// </summary>
        private bool _binding;
        /// <summary>
        /// True from a successful LoadData until the next ClearResults; Rebind refuses to compute
        /// without it, and the empty-state texts use it to tell "not searched yet" from "nothing
        /// found".
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Card currently shown alone and docked Fill; null means every card that has content is
        /// stacked and scrollable.
        /// </summary>
        private LevelCard _expanded;

        /// <summary>
        /// _vkBusy is true between BeginVkProgress and EndVkProgress, so a second click only brings
        /// back the progress window instead of starting another request.
        /// </summary>
        private bool _vkBusy;
        /// <summary>
        /// Created in BeginVkProgress and disposed in EndVkProgress; the progress window's cancel
        /// request and the form's closing both cancel it.
        /// </summary>
        private System.Threading.CancellationTokenSource _vkCts;
        private VkAssistanteProgressForm _vkProgress;
        /// <summary>
        /// Ticks once per second while an AI request runs, refreshing the elapsed time measured
        /// from _vkStarted.
        /// </summary>
        private Timer _vkTimer;
        private DateTime _vkStarted;

        /// <summary>
        /// Null when the form is locked to _device, so every use of it is null-checked or guarded
        /// by _device.
        /// </summary>
        private FigmaComboBox _cboDevice;
        private FigmaComboBox _cboTest;
        private FigmaPersianDateField _dateFrom;
        private FigmaPersianDateField _dateTo;
        /// <summary>
        /// Kept between 0 and BasisTitles.Length - 1 by SetBasisIndex; the Basis property casts it
        /// to QcReviewBasis.
        /// </summary>
        private int _basisIndex;
        private FigmaRoundedButton[] _basisButtons;
        private FigmaSegmentTabs _viewTabs;
        private FigmaRoundedButton _btnWestgard;
        private FigmaRoundedButton _btnVkAssistante;
        private FigmaRoundedButton _btnFixedData;

        /// <summary>
        /// Body area: _chartsHost holds the four cards plus the _chartsEmpty label, and
        /// _westgardHost holds the rule table; ShowView keeps exactly one of the two hosts visible.
        /// </summary>
        private Panel _chartsHost;
        private Label _chartsEmpty;
        private FlowLayoutPanel _testInfo;
        private Panel _westgardHost;
        private Label _westgardMessage;
        private Label _westgardSummary;
        private Panel _westgardGridCard;
        private DataGridView _westgardGrid;
        private Label _lblStatus;

        /// <summary>
        /// سازنده سازگار با فراخوانی قدیمی؛ فقط کد آزمایشگاه و نوع فرم استفاده می‌شود.
        /// </summary>
        public QcReviewChartForm(string labcode, string SerumControl, string comp, string Type)
            : this(labcode, Type, null)
        {
        }

        /// <param name="device">
        /// اگر تهی نباشد، چارت فقط داده‌های همان دستگاه را می‌گیرد و انتخاب دستگاه حذف می‌شود.
        /// در غیر این صورت کاربر می‌تواند بین دستگاه‌های QC فعال آزمایشگاه جاری یکی را انتخاب کند.
        /// </param>
        public QcReviewChartForm(string labCode, string formId, QcDeviceSummary device)
        {
            // A device without an instrument code is treated as no device, so the user gets the
            // device combo instead of a fixed caption.
            _device = device != null && !string.IsNullOrWhiteSpace(device.InstrumentCode) ? device : null;
            // The device's own form id, when it has one, takes precedence over the formId
            // argument; either value is normalised by ToFormId.
            _formId = QcFormMetadata.ToFormId(_device != null && !string.IsNullOrWhiteSpace(_device.QcFormId)
                ? _device.QcFormId
                : formId);
            // ResolveLabCode may open a modal lab picker, so it runs before any control is
            // created.
            _labCode = ResolveLabCode(labCode);
            _aborted = string.IsNullOrWhiteSpace(_labCode);
            string dept = QcFormMetadata.ToPersianName(_formId);

            // The window title shows the department name and, when locked to a device, that
            // device's caption.
            Text = "بررسی نتایج (چارت) — " + dept + (_device != null ? " — " + DeviceCaption() : "");
            RightToLeft = RightToLeft.Yes;
            // Text reads right to left but the form's layout is not mirrored; the child panels set
            // RightToLeft themselves, so DockStyle.Left and DockStyle.Right keep their literal
            // sides.
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            WindowState = FormWindowState.Maximized;
            ShowInTaskbar = false;
            // Minimum size keeps the six-column filter row and the two-card chart layout usable.
            MinimumSize = new Size(1300, 720);
            Font = FigmaWindowsTheme.Font(9.5f);
            BackColor = FigmaWindowsTheme.PageBg;
            DoubleBuffered = true;
            KeyPreview = true;

            // Series exist from the start, so code that runs before the first search never meets a
            // null slot.
            for (int i = 0; i < _levels.Length; i++)
            {
                _levels[i] = new QcReviewLevelSeries(i + 1);
            }

            // Only controls are created here; no data is read until the user presses search.
            BuildUi(dept);
            HelpRequested += (s, e) => { Facad.Facad.FormDoubleClick = HelpDocument; };
            // Cancels a running AI request when the window closes; RunVkAssistanteAsync checks
            // IsDisposed when it resumes after the await.
            FormClosing += (s, e) => { if (_vkCts != null) _vkCts.Cancel(); };
            // The aborted check runs on Shown rather than in the constructor because Close is
            // called on a form that is already being displayed.
            Shown += (s, e) =>
            {
                if (_aborted)
                {
                    Close();
                    return;
                }

                // Puts combos, cards, test info, the Westgard view and the status label into the
                // "press search" state.
                ClearResults(PromptSearch);
            };
        }

        /// <summary>
        /// A non-blank passed code is trimmed and used as is. Otherwise the code comes from
        /// Facad.Facad.GetLabCode, and when GetLabRate is not "4" a modal picker replaces it with
        /// whatever ActiveCode holds after the dialog closes. A blank result makes the constructor
        /// set _aborted.
        /// </summary>
        private static string ResolveLabCode(string passed)
        {
            if (!string.IsNullOrWhiteSpace(passed))
            {
                return passed.Trim();
            }

            string code = Facad.Facad.GetLabCode();
            if (Facad.Facad.GetLabRate() != "4")
            {
                using (QcLaboratoryPickerForm picker = new QcLaboratoryPickerForm("4", true))
                {
                    picker.ShowDialog();
                    code = picker.ActiveCode;
                }
            }

            return code;
        }

        /// <summary>
        /// Returns the device's name, falling back to its instrument code when the name is blank,
        /// or an empty string when the form is not locked to a device.
        /// </summary>
        private string DeviceCaption()
        {
            if (_device == null)
            {
                return "";
            }

            return string.IsNullOrWhiteSpace(_device.InstrumentName) ? _device.InstrumentCode : _device.InstrumentName;
        }

        #region ساختار

        /// <summary>
        /// Casts the button index directly to the enum, which relies on the array order noted at
        /// BasisAccents.
        /// </summary>
        private QcReviewBasis Basis => (QcReviewBasis)_basisIndex;

        /// <summary>
        /// Builds header, filters, toolbar, body and footer; the add order below sets the docking
        /// order described in the existing comment.
        /// </summary>
        private void BuildUi(string dept)
        {
            FigmaModalHeader header = new FigmaModalHeader("بررسی نتایج کنترل کیفی", "چارت لوی‌جنینگز، شاخص‌های عملکرد و قوانین وستگارد — " + dept,
                _device != null ? DeviceCaption() : "همه دستگاه‌ها");
            // BuildToolbar calls UpdateActionButtons and BuildBody wires the serum combos, so each
            // builder must run before the Shown handler calls ClearResults.
            Panel filters = BuildFilters();
            Panel toolbar = BuildToolbar();
            Panel body = BuildBody();
            Panel footer = BuildFooter();

            // چینش از پایین دست به بالا به گونه‌ای انجام می‌شود که هدر کاملاً بالا بماند:
            // دست آخرین Dock=Top، بالاترین نوار را اشغال می‌کند.
            Controls.Add(body);
            Controls.Add(toolbar);
            Controls.Add(filters);
            Controls.Add(footer);
            Controls.Add(header);
        }

        /// <summary>
        /// Builds the filter strip: a six-column row of captioned fields on top and, below it, the
        /// _testInfo chip row for the selected test.
        /// </summary>
        private Panel BuildFilters()
        {
            Panel bar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 118,
                BackColor = FigmaWindowsTheme.Paper,
                Padding = new Padding(24, 10, 24, 6),
                RightToLeft = RightToLeft.No
            };
            // Draws a one-pixel border along the bottom edge of the strip.
            bar.Paint += (s, e) =>
            {
                using (Pen border = new Pen(FigmaWindowsTheme.Border))
                {
                    e.Graphics.DrawLine(border, 0, bar.Height - 1, bar.Width, bar.Height - 1);
                }
            };

            Control device;
            // A locked device is shown as a read-only TintedValue; otherwise a combo whose change
            // refills the tests of that device and recomputes.
            if (_device != null)
            {
                device = new TintedValue(DeviceCaption(), DeviceAccent);
            }
            else
            {
                _cboDevice = new FigmaComboBox { AccentColor = DeviceAccent };
                // Skipped while _binding is set, so filling the device list in LoadData does not
                // start a second refill and rebind.
                _cboDevice.SelectedIndexChanged += (s, e) =>
                {
                    if (_binding) return;
                    FillTests();
                    Rebind();
                };
                device = _cboDevice;
            }

            // Both date fields use the date accent; their DateValue strings are what LoadData
            // validates and sends to the data calls.
            _dateFrom = new FigmaPersianDateField { AccentColor = DateAccent };
            _dateTo = new FigmaPersianDateField { AccentColor = DateAccent };
            _dateTo.DateValue = Facad.Facad.GetDateTimeNow();
            // The start date is seeded by Facad.Facad.GetDateTimeNow with an offset of -15 from
            // now, and the end date with the current date.
            _dateFrom.DateValue = Facad.Facad.GetDateTimeNow(DateTime.Now, -15);
            // Editing a date does not query anything; OnRangeChanged only discards loaded results,
            // so the charts never show data for a range other than the one displayed.
            _dateFrom.DateChanged += (s, e) => OnRangeChanged();
            _dateTo.DateChanged += (s, e) => OnRangeChanged();

            _cboTest = new FigmaComboBox { AccentColor = TestAccent };
            // The serum lists depend on the test, so FillSerums must run before Rebind; both are
            // skipped while combos are being filled in code.
            _cboTest.SelectedIndexChanged += (s, e) =>
            {
                if (_binding) return;
                FillSerums();
                Rebind();
            };
            FigmaRoundedButton search = new FigmaRoundedButton { Text = "جستجو", CornerRadius = 12 };
            FigmaWindowsTheme.ApplyPrimaryButton(search);
            // Darken multiplies each channel by 0.88, for example a channel value of 200 becomes
            // 176.
            search.HoverBackColor = Darken(FigmaWindowsTheme.Primary, 0.88f);
            search.Click += (s, e) => LoadData();

            // In right-to-left mode column 0 sits on the right. Widths are device 42%, two dates
            // at 150 px, search at 112 px, a 20 px empty spacer in column 4, and test 58%.
            TableLayoutPanel row = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 66,
                ColumnCount = 6,
                RowCount = 1,
                RightToLeft = RightToLeft.Yes,
                BackColor = Color.Transparent,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 20F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58F));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            // Pair wraps each field with a 22 px caption strip above it.
            row.Controls.Add(Pair("دستگاه", device, DeviceAccent), 0, 0);
            row.Controls.Add(Pair("از تاریخ", _dateFrom, DateAccent), 1, 0);
            row.Controls.Add(Pair("تا تاریخ", _dateTo, DateAccent), 2, 0);
            // An empty caption and Color.Empty make Pair draw nothing in the caption strip, so the
            // search button lines up vertically with the captioned fields.
            row.Controls.Add(Pair("", search, Color.Empty), 3, 0);
            row.Controls.Add(Pair("تست", _cboTest, TestAccent), 5, 0);

            // Chips flow right to left without wrapping, so a long test description is clipped
            // rather than pushed onto a second line.
            _testInfo = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                AutoScroll = false,
                BackColor = Color.Transparent,
                Padding = new Padding(6, 6, 6, 0)
            };

            // The row is added last, so it docks first at the top and _testInfo fills the space
            // below it.
            bar.Controls.Add(_testInfo);
            bar.Controls.Add(row);
            return bar;
        }

        /// <summary>
        /// Rebuilds the chip row from CurrentTest. Without a test it shows one hint, whose wording
        /// depends on whether a search has already run (_loaded).
        /// </summary>
        private void RenderTestInfo()
        {
            _testInfo.SuspendLayout();
            _testInfo.Controls.Clear();
            // CurrentTest reads the selected item's Tag, so the chips follow whatever the test
            // combo currently holds.
            TestKey test = CurrentTest;
            if (test == null)
            {
                // After a search, a null test means the device had no test with control results in
                // the range; before a search, it means nothing was loaded yet.
                _testInfo.Controls.Add(InfoText(_loaded
                    ? "برای این دستگاه در بازه انتخابی تستی با نتیجه کنترل پیدا نشد."
                    : "پس از جستجو، تست را انتخاب کنید تا پارامترهای آن اینجا نمایش داده شود."));
            }
            else
            {
                _testInfo.Controls.Add(InfoText("پارامترهای تست:"));
                _testInfo.Controls.Add(new InfoChip("آنالیت", test.Analyte));
                // The short name chip is shown only when it exists and differs from the analyte
                // (trimmed, case-insensitive), to avoid showing the same word twice.
                if (test.ShortName.Length > 0 && !SameKey(test.ShortName, test.Analyte))
                {
                    _testInfo.Controls.Add(new InfoChip("نام کوتاه", test.ShortName));
                }

                _testInfo.Controls.Add(new InfoChip("روش", test.MethodName.Length > 0 ? test.MethodName : "—"));
                // Method code chip only when a code exists; the method name chip above always
                // appears, with a dash when the name is blank.
                if (test.Method.Length > 0)
                {
                    _testInfo.Controls.Add(new InfoChip("کد روش", test.Method));
                }
                _testInfo.Controls.Add(new InfoChip("تست VI", test.ViName.Length > 0 ? test.ViName : "تعریف نشده"));
                // TestTea makes a data call each time the chip row is rendered, which happens on
                // every Rebind.
                double tea = TestTea(test);
                // A TEa of zero or less means none was found and is shown as a dash.
                _testInfo.Controls.Add(new InfoChip("TEa", tea > 0 ? QcReviewStatistics.Format(tea) + " %" : "—"));
            }

            _testInfo.ResumeLayout(true);
        }

        /// <summary>
        /// Small tertiary-colour caption used for hints and the "parameters" lead text in the chip
        /// row.
        /// </summary>
        private static Label InfoText(string text)
        {
            Label l = new Label
            {
                AutoSize = true,
                Text = text,
                Font = FigmaWindowsTheme.Font(8.5f),
                Margin = new Padding(0, 6, 8, 0)
            };
            FigmaWindowsTheme.ApplyRtlLabel(l);
            l.ForeColor = FigmaWindowsTheme.TextTertiary;
            return l;
        }

        /// <summary>
        /// Builds the caption and one button per entry of BasisTitles; a click on a button selects
        /// that basis through SetBasisIndex.
        /// </summary>
        private Control BuildBasisSelector()
        {
            FlowLayoutPanel row = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                AutoScroll = false,
                BackColor = Color.Transparent,
                Margin = new Padding(0),
                Padding = new Padding(16, 0, 16, 0)
            };

            Label caption = new Label
            {
                AutoSize = true,
                Text = "مبنای محاسبه:",
                Font = FigmaWindowsTheme.Font(9f),
                Margin = new Padding(8, 12, 0, 0)
            };
            FigmaWindowsTheme.ApplyRtlLabel(caption);
            caption.ForeColor = FigmaWindowsTheme.TextTertiary;
            row.Controls.Add(caption);

            Font normal = FigmaWindowsTheme.Font(9f);
            Font bold = FigmaWindowsTheme.Font(9f, FontStyle.Bold);
            // One button per title, so _basisButtons and the two basis arrays always have equal
            // length.
            _basisButtons = new FigmaRoundedButton[BasisTitles.Length];
            for (int i = 0; i < BasisTitles.Length; i++)
            {
                // A fresh local per iteration, so each click handler captures its own index
                // instead of the final loop value.
                int index = i;
                // The width is measured with the bold font because the selected button is drawn
                // bold; a title measuring 120 px gives a 156 px button that does not clip when it
                // becomes bold.
                FigmaRoundedButton b = new FigmaRoundedButton
                {
                    Text = BasisTitles[i],
                    Width = TextRenderer.MeasureText(BasisTitles[i], bold).Width + 36,
                    Height = 40,
                    Margin = new Padding(0, 0, 6, 0),
                    CornerRadius = 12,
                    Font = normal
                };
                b.Click += (s, e) => SetBasisIndex(index);
                _basisButtons[i] = b;
                row.Controls.Add(b);
            }

            // Applies the initial selected and unselected look for _basisIndex 0.
            ApplyBasisStyles();
            return row;
        }

        /// <summary>
        /// Clamps the index, for example -1 becomes 0 and 5 becomes 2. Re-selecting the current
        /// basis only restyles. A new basis restyles, changes which action buttons are visible and
        /// recomputes unless combos are being filled.
        /// </summary>
        private void SetBasisIndex(int index)
        {
            if (index < 0) index = 0;
            if (index >= BasisTitles.Length) index = BasisTitles.Length - 1;
            if (index == _basisIndex)
            {
                ApplyBasisStyles();
                return;
            }

            _basisIndex = index;
            ApplyBasisStyles();
            UpdateActionButtons();
            // Before a search, Rebind falls through to ClearResults, so changing the basis then
            // only refreshes the prompt.
            if (!_binding) Rebind();
        }

        /// <summary>
        /// Restyles every basis button from _basisIndex; it is called after each change and once at
        /// construction.
        /// </summary>
        private void ApplyBasisStyles()
        {
            // Returns when the buttons have not been built yet.
            if (_basisButtons == null) return;
            for (int i = 0; i < _basisButtons.Length; i++)
            {
                FigmaRoundedButton b = _basisButtons[i];
                // Selected: solid accent, white bold text, no outline and a hover 10% darker.
                // Others: an 8% tint with accent text and a 40% tinted outline.
                bool selected = i == _basisIndex;
                Color accent = BasisAccents[i];
                b.FlatStyle = FlatStyle.Flat;
                b.FlatAppearance.BorderSize = 0;
                b.Cursor = Cursors.Hand;
                b.BackColor = selected ? accent : FigmaWindowsTheme.Tint(accent, 0.08f);
                b.ForeColor = selected ? Color.White : accent;
                // A null outline removes the border from the selected button, because its solid
                // fill already marks it.
                b.OutlineColor = selected ? (Color?)null : FigmaWindowsTheme.Tint(accent, 0.4f);
                b.HoverBackColor = selected ? Darken(accent, 0.9f) : FigmaWindowsTheme.Tint(accent, 0.16f);
                b.Font = FigmaWindowsTheme.Font(9f, selected ? FontStyle.Bold : FontStyle.Regular);
                b.Height = 40;
                b.Invalidate();
            }
        }

        /// <summary>
        /// Stacks a 22 px painted caption strip above a field and returns the pair as one Fill
        /// panel for a table cell.
        /// </summary>
        private static Panel Pair(string caption, Control field, Color accent)
        {
            Panel pair = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(6, 2, 6, 2),
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.No
            };

            Panel label = new Panel { Dock = DockStyle.Top, Height = 22, BackColor = Color.Transparent };
            label.Paint += (s, e) =>
            {
                // An empty caption draws nothing but keeps the 22 px strip, so fields still line
                // up across columns.
                if (string.IsNullOrEmpty(caption))
                {
                    return;
                }

                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Layout runs from the right edge. For a width of 200 the dot covers x 190 to 198,
                // and the text rectangle then ends at x 184, leaving a 6 px gap.
                int x = label.Width - 2;
                // Without an accent no dot is drawn and the text keeps the full width, in the
                // tertiary colour instead of the darkened accent.
                if (!accent.IsEmpty)
                {
                    using (SolidBrush dot = new SolidBrush(accent))
                    {
                        g.FillEllipse(dot, x - 8, label.Height / 2 - 4, 8, 8);
                    }

                    x -= 14;
                }

                TextRenderer.DrawText(g, caption, FigmaWindowsTheme.Font(9f, FontStyle.Bold),
                    new Rectangle(0, 0, x, label.Height),
                    accent.IsEmpty ? FigmaWindowsTheme.TextTertiary : Darken(accent, 0.8f),
                    TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.RightToLeft | TextFormatFlags.VerticalCenter);
            };

            // Every field docks to the top and is forced to 40 px, except segment tabs, which keep
            // their own height.
            field.Dock = DockStyle.Top;
            if (!(field is FigmaSegmentTabs))
            {
                field.Height = 40;
            }

            // The field is added before the caption strip, so the strip docks first and sits above
            // the field.
            pair.Controls.Add(field);
            pair.Controls.Add(label);
            return pair;
        }

        /// <summary>
        /// Scales R, G and B by the factor and keeps alpha, truncating each result; (124, 58, 237)
        /// at 0.85 becomes (105, 49, 201). Callers only pass factors below 1.
        /// </summary>
        private static Color Darken(Color c, float factor)
        {
            return Color.FromArgb(c.A, (int)(c.R * factor), (int)(c.G * factor), (int)(c.B * factor));
        }

        /// <summary>دکمه‌های اکشن با رنگ اختصاصی، متن تیره همان رنگ و زمینه بسیار ملایم.</summary>
        private static void ApplyTintedButton(FigmaRoundedButton b, Color accent)
        {
            // The outline is drawn at a 45% tint; on hover the fill moves to a 16% tint and the
            // outline to the full accent.
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.Cursor = Cursors.Hand;
            b.RightToLeft = RightToLeft.Yes;
            b.BackColor = FigmaWindowsTheme.Tint(accent, 0.08f);
            b.ForeColor = accent;
            b.OutlineColor = FigmaWindowsTheme.Tint(accent, 0.45f);
            b.HoverBackColor = FigmaWindowsTheme.Tint(accent, 0.16f);
            b.HoverOutlineColor = accent;
        }

        /// <summary>
        /// Builds the toolbar: view tabs on the right, action buttons on the left, and the basis
        /// selector in between.
        /// </summary>
        private Panel BuildToolbar()
        {
            Panel bar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 60,
                BackColor = FigmaWindowsTheme.PageBg,
                Padding = new Padding(24, 10, 24, 2),
                RightToLeft = RightToLeft.No
            };

            // The selected tab index goes straight to ShowView: 0 shows the charts and 1 shows the
            // Westgard table.
            _viewTabs = new FigmaSegmentTabs("چارت‌ها", "قوانین وستگارد")
            {
                Dock = DockStyle.Right,
                Width = 250
            };
            _viewTabs.SelectedIndexChanged += (s, e) => ShowView(_viewTabs.SelectedIndex);

            Font normal = FigmaWindowsTheme.Font(9.5f);
            // Westgard button: primary style recoloured with the rose accent and sized to its text
            // plus 36 px.
            _btnWestgard = new FigmaRoundedButton
            {
                Text = "اعمال قوانین وستگارد",
                Height = 40,
                Margin = new Padding(0, 0, 8, 0),
                CornerRadius = 12
            };
            FigmaWindowsTheme.ApplyPrimaryButton(_btnWestgard);
            _btnWestgard.BackColor = WestgardAccent;
            _btnWestgard.HoverBackColor = Darken(WestgardAccent, 0.88f);
            _btnWestgard.Font = normal;
            _btnWestgard.Width = TextRenderer.MeasureText(_btnWestgard.Text, normal).Width + 36;
            _btnWestgard.Click += (s, e) => ApplyWestgard();

            // AI analysis button with a glyph; its width comes from PreferredGlyphWidth(16) so the
            // icon and the text both fit.
            _btnVkAssistante = new FigmaRoundedButton
            {
                Text = "تحلیل هوش مصنوعی واکاوه",
                Height = 40,
                Margin = new Padding(0, 0, 8, 0),
                CornerRadius = 12,
                Glyph = FigmaWindowsTheme.DrawBrainGlyph,
                GlyphSize = 20
            };
            ApplyTintedButton(_btnVkAssistante, AssistantAccent);
            _btnVkAssistante.Font = normal;
            _btnVkAssistante.Width = _btnVkAssistante.PreferredGlyphWidth(16);
            // The async handler awaits RunVkAssistanteAsync, which catches exceptions from the
            // analysis itself and shows them in a message box.
            _btnVkAssistante.Click += async (s, e) => await RunVkAssistanteAsync();

            // Fixed-data button, tinted with the fixed-data basis colour; UpdateActionButtons
            // shows it only in that basis.
            _btnFixedData = new FigmaRoundedButton
            {
                Text = "مدیریت داده‌های تثبیت‌شده",
                Height = 40,
                Margin = new Padding(0, 0, 8, 0),
                CornerRadius = 12
            };
            ApplyTintedButton(_btnFixedData, BasisAccents[1]);
            _btnFixedData.Font = normal;
            _btnFixedData.Width = TextRenderer.MeasureText(_btnFixedData.Text, normal).Width + 36;
            _btnFixedData.Click += (s, e) => OpenFixedData();

            // An auto-sized left-docked flow, so hiding buttons shrinks it and gives the basis
            // selector more room.
            FlowLayoutPanel actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Left,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = Color.Transparent,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            actions.Controls.Add(_btnWestgard);
            actions.Controls.Add(_btnVkAssistante);
            actions.Controls.Add(_btnFixedData);

            // The basis selector (Fill) is added first, so it docks last and takes whatever space
            // the actions and the tabs leave.
            bar.Controls.Add(BuildBasisSelector());
            bar.Controls.Add(actions);
            bar.Controls.Add(_viewTabs);
            // Sets the initial button visibility for basis 0.
            UpdateActionButtons();
            return bar;
        }

        /// <summary>
        /// Builds the body: the chart host with four hidden cards and an empty-state label, and the
        /// hidden Westgard host next to it.
        /// </summary>
        private Panel BuildBody()
        {
            Panel body = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24, 8, 24, 8),
                BackColor = FigmaWindowsTheme.PageBg
            };

            _chartsHost = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = FigmaWindowsTheme.PageBg,
                RightToLeft = RightToLeft.No
            };
            // Cards are created from the last level to the first; their final top-to-bottom order
            // is set later by EnsureCardOrder.
            for (int i = _cards.Length - 1; i >= 0; i--)
            {
                LevelCard card = new LevelCard(i + 1);
                // The card raises ExpandClick with itself as sender, which ToggleExpand uses to
                // decide what to show.
                card.ExpandClick += (s, e) => ToggleExpand((LevelCard)s);
                // The chart point's Tag holds the QcReviewPoint set in LevelCard.Bind; a missing
                // or different tag becomes null, and OpenEdit ignores null.
                card.Chart.PointDoubleClick += (s, e) => OpenEdit(e.Point.Tag as QcReviewPoint);
                card.Visible = false;
                // Only control-level cards own a serum combo; its change recomputes the charts
                // unless combos are being filled in code.
                if (card.SerumCombo != null)
                {
                    card.SerumCombo.SelectedIndexChanged += (s, e) =>
                    {
                        if (_binding) return;
                        Rebind();
                    };
                    // Registers the combo under the same index as its level, so _cboSerum[0..2]
                    // lines up with _levels[0..2].
                    _cboSerum[i] = card.SerumCombo;
                }
                _cards[i] = card;
                _chartsHost.Controls.Add(card);
            }

            // Every resize recomputes card heights, except while one card is expanded.
            _chartsHost.Resize += (s, e) => LayoutCards();

            // Shown in place of the cards when none has content; its text comes from
            // ApplyCardVisibility.
            _chartsEmpty = new Label
            {
                Dock = DockStyle.Fill,
                Font = FigmaWindowsTheme.Font(10.5f),
                TextAlign = ContentAlignment.MiddleCenter,
                RightToLeft = RightToLeft.Yes,
                ForeColor = FigmaWindowsTheme.TextDisabled,
                BackColor = Color.Transparent
            };
            _chartsHost.Controls.Add(_chartsEmpty);

            // The Westgard view starts hidden and ShowView toggles it against the chart host.
            _westgardHost = BuildWestgardView();
            _westgardHost.Visible = false;

            body.Controls.Add(_chartsHost);
            body.Controls.Add(_westgardHost);
            return body;
        }

        /// <summary>
        /// Builds the Westgard tab: a rule legend docked right and, in the remaining space, a
        /// summary line above either a message or the result grid.
        /// </summary>
        private Panel BuildWestgardView()
        {
            Panel host = new Panel { Dock = DockStyle.Fill, BackColor = FigmaWindowsTheme.PageBg, RightToLeft = RightToLeft.No };
            Control legend = BuildRulesLegend();

            // کارت راهنما سمت راست می‌چسبد و جدول و نوار خلاصه باقی‌مانده ناحیه را پر می‌کنند.
            Panel result = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                Padding = new Padding(0, 0, 16, 0)
            };
            _westgardSummary = new Label
            {
                Dock = DockStyle.Top,
                Height = 36,
                Font = FigmaWindowsTheme.Font(10f, FontStyle.Bold)
            };
            FigmaWindowsTheme.ApplyRtlLabel(_westgardSummary);
            _westgardMessage = new Label
            {
                Dock = DockStyle.Fill,
                Font = FigmaWindowsTheme.Font(10.5f),
                TextAlign = ContentAlignment.MiddleCenter,
                RightToLeft = RightToLeft.Yes,
                ForeColor = FigmaWindowsTheme.TextDisabled,
                BackColor = Color.Transparent
            };
            // AutoGenerateColumns is off, so only these seven columns appear; their names match
            // the columns of the table RenderWestgard builds.
            _westgardGrid = new DataGridView { Dock = DockStyle.Fill };
            _westgardGridCard = FigmaTableGrid.Wrap(_westgardGrid);
            _westgardGrid.AutoGenerateColumns = false;
            _westgardGrid.Columns.Add(FigmaTableGrid.Column("Date", "تاریخ", 14F));
            _westgardGrid.Columns.Add(FigmaTableGrid.Column("Run", "ران", 7F));
            _westgardGrid.Columns.Add(FigmaTableGrid.Column("L1", QcLevelDisplay.Format(1) + " (Z)", 10F));
            _westgardGrid.Columns.Add(FigmaTableGrid.Column("L2", QcLevelDisplay.Format(2) + " (Z)", 10F));
            _westgardGrid.Columns.Add(FigmaTableGrid.Column("L3", QcLevelDisplay.Format(3) + " (Z)", 10F));
            _westgardGrid.Columns.Add(FigmaTableGrid.Column("Rules", "قوانین نقض‌شده", 34F));
            // Named explicitly because WestgardGrid_CellPainting recognises the status column by
            // Name.
            DataGridViewTextBoxColumn status = FigmaTableGrid.Column("Status", "وضعیت", 12F);
            status.Name = "Status";
            _westgardGrid.Columns.Add(status);
            // Custom painting draws the status column as a coloured badge.
            _westgardGrid.CellPainting += WestgardGrid_CellPainting;
            // The grid card stays hidden until an evaluation exists; ShowWestgardMessage and
            // RenderWestgard swap it with the message label.
            _westgardGridCard.Visible = false;

            // Grid and message are both Fill and only one is visible at a time; the summary is
            // added last, so it docks at the top.
            result.Controls.Add(_westgardGridCard);
            result.Controls.Add(_westgardMessage);
            result.Controls.Add(_westgardSummary);
            // The result panel (Fill) is added before the right-docked legend, so the legend keeps
            // its 380 px and the result takes the rest.
            host.Controls.Add(result);
            host.Controls.Add(legend);
            return host;
        }

        /// <summary>
        /// Builds the legend card, listing every rule in QcWestgardEvaluator.Rules with its code,
        /// severity text and wrapped description.
        /// </summary>
        private Control BuildRulesLegend()
        {
            Panel card = new Panel
            {
                Dock = DockStyle.Right,
                Width = 380,
                BackColor = FigmaWindowsTheme.Paper,
                Padding = new Padding(16, 12, 16, 12),
                RightToLeft = RightToLeft.No
            };
            card.Paint += (s, e) => FigmaWindowsTheme.PaintCard(e.Graphics, card.ClientRectangle, 12);

            Panel list = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.Transparent };

            // Text width for the wrap measurement: 380 - 32 padding - 24 = 324 px.
            int width = card.Width - card.Padding.Horizontal - 24;
            Font bodyFont = FigmaWindowsTheme.Font(8.5f);
            // With Dock=Top, controls added later dock higher, so walking the rules backwards
            // leaves Rules[0] at the top. Each block shows its head above its description above a
            // 10 px spacer.
            for (int i = QcWestgardEvaluator.Rules.Count - 1; i >= 0; i--)
            {
                QcWestgardRuleInfo rule = QcWestgardEvaluator.Rules[i];
                // Measures the wrapped height at the fixed width, so each description label is
                // tall enough for all its lines.
                Size measured = TextRenderer.MeasureText(rule.Description, bodyFont, new Size(width, 0),
                    TextFormatFlags.RightToLeft | TextFormatFlags.WordBreak);
                // Six extra pixels keep the last line from being clipped.
                int height = measured.Height + 6;

                Label desc = new Label
                {
                    Dock = DockStyle.Top,
                    Height = height,
                    Text = rule.Description,
                    Font = bodyFont
                };
                FigmaWindowsTheme.ApplyRtlLabel(desc);
                desc.TextAlign = ContentAlignment.TopLeft;
                desc.ForeColor = FigmaWindowsTheme.TextTertiary;

                Label head = new Label
                {
                    Dock = DockStyle.Top,
                    Height = 24,
                    Text = rule.Code + "  —  " + SeverityText(rule.Severity),
                    Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Bold)
                };
                FigmaWindowsTheme.ApplyRtlLabel(head);
                // Warning rules get the warning text colour and every other severity gets the
                // error colour.
                head.ForeColor = rule.Severity == QcRuleSeverity.Warning ? FigmaWindowsTheme.WarningText : FigmaWindowsTheme.Error;

                list.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 10, BackColor = Color.Transparent });
                list.Controls.Add(desc);
                list.Controls.Add(head);
            }

            Label title = new Label
            {
                Dock = DockStyle.Top,
                Height = 32,
                Text = "راهنمای قوانین وستگارد",
                Font = FigmaWindowsTheme.Font(10.5f, FontStyle.Bold)
            };
            FigmaWindowsTheme.ApplyRtlLabel(title);
            title.ForeColor = FigmaWindowsTheme.TextPrimary;

            // Scope note pinned to the bottom: the rules apply to control levels 1 to 3 only,
            // matching ApplyWestgard, which passes only the first three series.
            Label scope = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 40,
                Text = "قوانین فقط روی " + QcLevelDisplay.Format(1) + " تا " + QcLevelDisplay.Format(3) + " اعمال می‌شوند؛ VI در ارزیابی وستگارد لحاظ نمی‌شود.",
                Font = FigmaWindowsTheme.Font(8.5f)
            };
            FigmaWindowsTheme.ApplyRtlLabel(scope);
            scope.ForeColor = FigmaWindowsTheme.TextDisabled;

            // The list is added first so it fills the space between the bottom note and the top
            // title.
            card.Controls.Add(list);
            card.Controls.Add(scope);
            card.Controls.Add(title);
            return card;
        }

        /// <summary>
        /// Builds the footer with a top border line, a close button on the left and the status
        /// label filling the rest.
        /// </summary>
        private Panel BuildFooter()
        {
            Panel footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 64,
                BackColor = FigmaWindowsTheme.Paper,
                RightToLeft = RightToLeft.No,
                Padding = new Padding(24, 10, 24, 10)
            };
            footer.Paint += (s, e) =>
            {
                using (Pen border = new Pen(FigmaWindowsTheme.Border))
                {
                    e.Graphics.DrawLine(border, 0, 0, footer.Width, 0);
                }
            };

            // Left-docked close button; the status label (Fill) is added before it, so it takes
            // the remaining width.
            FigmaRoundedButton close = new FigmaRoundedButton { Text = "بستن", Width = 100, Dock = DockStyle.Left, CornerRadius = 12 };
            FigmaWindowsTheme.ApplyGhostButton(close);
            close.OutlineColor = FigmaWindowsTheme.BorderMuted;
            close.Click += (s, e) => Close();

            _lblStatus = new Label
            {
                Dock = DockStyle.Fill,
                Font = FigmaWindowsTheme.Font(9f),
            };
            FigmaWindowsTheme.ApplyRtlLabel(_lblStatus);
            _lblStatus.ForeColor = FigmaWindowsTheme.TextSecondary;

            footer.Controls.Add(_lblStatus);
            footer.Controls.Add(close);
            return footer;
        }

        /// <summary>
        /// Returns until the toolbar buttons exist. The Westgard button is hidden for the kit
        /// basis, which RenderWestgard and ApplyWestgard also refuse; the fixed-data button appears
        /// only in the fixed-data basis.
        /// </summary>
        private void UpdateActionButtons()
        {
            if (_btnWestgard == null) return;
            _btnWestgard.Visible = Basis != QcReviewBasis.Kit;
            _btnFixedData.Visible = Basis == QcReviewBasis.FixedData;
        }

        /// <summary>
        /// Switching to the rule tab redraws the Westgard view, so it reflects the current basis
        /// and evaluation.
        /// </summary>
        private void ShowView(int index)
        {
            _chartsHost.Visible = index == 0;
            _westgardHost.Visible = index == 1;
            if (index == 1)
            {
                RenderWestgard();
            }
        }

        /// <summary>
        /// Clicking the expanded card again sets _expanded to null and brings back the stacked
        /// view; clicking any other card expands that one.
        /// </summary>
        private void ToggleExpand(LevelCard card)
        {
            _expanded = card != _expanded ? card : null;
            ApplyCardVisibility(null);
        }

        /// <summary>
        /// Shows only the cards that have content, or just the expanded one. Passing null as
        /// emptyText lets EmptyChartsText choose the hint for the current state.
        /// </summary>
        private void ApplyCardVisibility(string emptyText)
        {
            _chartsHost.SuspendLayout();
            // An expanded card that lost its content, for example after a new search, falls back
            // to the stacked view.
            if (_expanded != null && !_expanded.HasContent)
            {
                _expanded = null;
            }

            int visible = 0;
            foreach (LevelCard card in _cards)
            {
                // A card is shown only if it has content and either nothing is expanded or it is
                // the expanded card.
                bool show = card.HasContent && (_expanded == null || ReferenceEquals(_expanded, card));
                card.Visible = show;
                card.Expanded = ReferenceEquals(_expanded, card);
                // The expanded card docks Fill to take the whole host; the others dock Top and are
                // sized by LayoutCards.
                card.Dock = ReferenceEquals(_expanded, card) ? DockStyle.Fill : DockStyle.Top;
                if (show)
                {
                    visible++;
                }
            }

            // Scrolling is turned off while one card fills the host and turned back on for the
            // stacked view.
            _chartsHost.AutoScroll = _expanded == null;
            // Setting Dock can change the docking order, so the child order is set again before
            // layout resumes.
            EnsureCardOrder();
            // The empty label appears only when no card is visible.
            _chartsEmpty.Visible = visible == 0;
            if (visible == 0)
            {
                _chartsEmpty.Text = emptyText ?? EmptyChartsText();
            }

            _chartsHost.ResumeLayout(true);
            // Card heights are computed after layout resumes, so ClientSize reflects the current
            // scrollbar state.
            LayoutCards();
        }

        /// <summary>
        /// در حالت Dock، چیدمان کنترل‌ها تابع Z-order است؛ این تابع ترتیب بصری کارت‌ها را باز می‌گرداند.
        /// </summary>
        private void EnsureCardOrder()
        {
            // Sets child indices: the empty label 0, L1 4, L2 3, L3 2 and VI 1. The highest index
            // docks first, so L1 sits on top, VI at the bottom, and the Fill label takes what
            // remains.
            _chartsHost.Controls.SetChildIndex(_chartsEmpty, 0);
            for (int i = 0; i < _cards.Length; i++)
            {
                _chartsHost.Controls.SetChildIndex(_cards[i], _cards.Length - i);
            }
        }

        /// <summary>
        /// Picks the hint in this order: not searched yet, no rows in the range, no test selected,
        /// and finally a selected test with nothing to plot.
        /// </summary>
        private string EmptyChartsText()
        {
            if (!_loaded)
            {
                return PromptSearch;
            }

            if (_qc.Rows.Count == 0)
            {
                return _device == null
                    ? "در بازه انتخابی نتیجه کنترلی ثبت نشده است."
                    : "برای این دستگاه در بازه انتخابی نتیجه کنترلی ثبت نشده است.";
            }

            return CurrentTest == null
                ? "تست را انتخاب کنید."
                : "برای این تست در بازه انتخابی داده‌ای برای رسم چارت وجود ندارد.";
        }

        /// <summary>
        /// Sizes stacked cards so that at most two share the visible height; it returns early when
        /// a card is expanded or none is visible.
        /// </summary>
        private void LayoutCards()
        {
            if (_expanded != null)
            {
                return;
            }

            int active = _cards.Count(c => c.Visible);
            if (active == 0)
            {
                return;
            }

            // در صفحه‌های کمارتفاع حداقل ارتفاع مفید حفظ می‌شود و بقیه با اسکرول در دسترس می‌ماند.
            int available = _chartsHost.ClientSize.Height;
            // each = max(380, available / min(active, 2)). With 900 px and three cards each is 450
            // and the third is reached by scrolling; with 600 px and two cards each is 380, not
            // 300.
            int each = Math.Max(LevelCard.MinCardHeight, available / Math.Min(active, 2));
            foreach (LevelCard c in _cards)
            {
                if (c.Visible && c.Height != each)
                {
                    c.Height = each;
                }
            }
        }
        #endregion

        #region داده‌ها

        /// <summary>
        /// The first prompt is shown before any search; the second replaces results after a date
        /// edit.
        /// </summary>
        private const string PromptSearch = "بازه تاریخ را انتخاب کنید و روی «جستجو» کلیک کنید.";
        private const string PromptRangeChanged = "بازه تاریخ تغییر کرد؛ برای نمایش نتایج روی «جستجو» کلیک کنید.";

        /// <summary>
        /// Validates the range, reads the QC and VI rows, resets the fixed-data cache, refills the
        /// combos while keeping earlier selections where they still exist, and recomputes once.
        /// </summary>
        private void LoadData()
        {
            string from = _dateFrom.DateValue;
            string to = _dateTo.DateValue;
            // Both dates are required; a blank one stops the search with a message.
            if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to))
            {
                MessageBox.Show(this, "بازه تاریخ را کامل وارد کنید.", Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            // Compares the strings ordinally, which orders them by date only when both use the
            // same zero-padded year/month/day layout.
            if (string.CompareOrdinal(from, to) > 0)
            {
                MessageBox.Show(this, "تاریخ شروع نباید بعد از تاریخ پایان باشد.", Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            // The wait cursor is restored in the finally block even when loading fails.
            Cursor = Cursors.WaitCursor;
            try
            {
                // A null table from the data call is treated as an empty result.
                DataTable qc = Facad.Facad.QCBiochemistryGetListInDateForChart(_labCode, from, to, _formId) ?? new DataTable();
                // When locked to a device, only that device's rows are kept, so every later lookup
                // works on already filtered data.
                _qc = FilterByDevice(qc);
                // A VI failure yields an empty table and leaves the QC charts unaffected.
                _vi = LoadVi(from, to);
                // The underlying data changed, so fixed data for the same key must be fetched
                // again.
                _fixed = null;
                _fixedKey = null;
                _loaded = true;

                // The combos are filled with _binding set; FillTests also refills the serums, and
                // Rebind then runs once for the final selections.
                _binding = true;
                try
                {
                    FillDevices();
                    FillTests();
                }
                finally
                {
                    _binding = false;
                }

                Rebind();
            }
            catch (Exception ex)
            {
                // Any failure while loading, filling or recomputing is shown in a message box
                // instead of propagating.
                MessageBox.Show(this, "خطا در خواندن نتایج کنترل: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Before the first search there is nothing to discard, so date edits do nothing then.
        /// </summary>
        private void OnRangeChanged()
        {
            if (_loaded)
            {
                ClearResults(PromptRangeChanged);
            }
        }

        /// <summary>
        /// Returns the form to the not-loaded state: data and caches are dropped, combos emptied,
        /// series recreated, cards emptied, and the prompt shown both in the chart area and in the
        /// status label.
        /// </summary>
        private void ClearResults(string prompt)
        {
            _loaded = false;
            _qc = new DataTable();
            _vi = new DataTable();
            _fixed = null;
            _fixedKey = null;
            // Any Westgard evaluation refers to the discarded series, so it is cleared too.
            _westgard = null;

            // Clearing combos raises their change events, so _binding is set for the duration to
            // keep the handlers from running Rebind.
            _binding = true;
            try
            {
                if (_cboDevice != null) _cboDevice.Clear();
                _cboTest.Clear();
                foreach (FigmaComboBox combo in _cboSerum)
                {
                    combo.Clear();
                }
            }
            finally
            {
                _binding = false;
            }

            // Fresh series replace the old ones, and every card drops its points and stats.
            for (int i = 0; i < _levels.Length; i++)
            {
                _levels[i] = new QcReviewLevelSeries(i + 1);
                _cards[i].ShowEmpty();
            }

            // All cards now lack content, so the prompt appears as the empty-state text.
            ApplyCardVisibility(prompt);
            RenderTestInfo();
            // With _westgard null, the Westgard view shows its "apply the rules" hint, or the kit
            // message in the kit basis.
            RenderWestgard();
            _lblStatus.Text = prompt;
        }

        /// <summary>
        /// Returns the input when no device is locked or the instrument-serial column is absent.
        /// Otherwise it copies only the rows whose serial matches the device code (trimmed,
        /// case-insensitive) into a table with the same schema.
        /// </summary>
        private DataTable FilterByDevice(DataTable source)
        {
            if (_device == null || !source.Columns.Contains("QCBio_InsSerial"))
            {
                return source;
            }

            DataTable result = source.Clone();
            foreach (DataRow row in source.Rows)
            {
                if (SameKey(Str(row, "QCBio_InsSerial"), _device.InstrumentCode))
                {
                    result.ImportRow(row);
                }
            }

            return result;
        }

        /// <summary>
        /// Converts both date strings with GetDateTimeNowEN and formats them as invariant
        /// yyyy/MM/dd for the VI query; any exception or a null table gives an empty table.
        /// </summary>
        private DataTable LoadVi(string from, string to)
        {
            try
            {
                string fromEn = Facad.Facad.GetDateTimeNowEN(from).ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture);
                string toEn = Facad.Facad.GetDateTimeNowEN(to).ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture);
                return Facad.Facad.QCBiochemistryGetListInDateForChartLevel4(_labCode, fromEn, toEn, _formId) ?? new DataTable();
            }
            catch
            {
                return new DataTable();
            }
        }

        /// <summary>
        /// The locked device's code, otherwise the Id of the selected device item, or an empty
        /// string when nothing is selected.
        /// </summary>
        private string CurrentInstrument
        {
            get
            {
                if (_device != null)
                {
                    return _device.InstrumentCode;
                }

                QcNamedItem item = _cboDevice != null ? _cboDevice.SelectedItem as QcNamedItem : null;
                return item == null ? "" : item.Id;
            }
        }

        /// <summary>
        /// The TestKey stored in the selected item's Tag, or null when no test is selected.
        /// </summary>
        private TestKey CurrentTest
        {
            get
            {
                QcNamedItem item = _cboTest.SelectedItem as QcNamedItem;
                return item == null ? null : item.Tag as TestKey;
            }
        }

        /// <summary>
        /// Rebuilds the device list from _qc and keeps the previous selection when it is still
        /// present; with a locked device there is no combo and it returns.
        /// </summary>
        private void FillDevices()
        {
            if (_cboDevice == null)
            {
                return;
            }

            // Read before the fill, so the same instrument stays selected after a new search.
            string previous = CurrentInstrument;
            List<QcNamedItem> devices = new List<QcNamedItem>();
            foreach (DataRow row in _qc.Rows)
            {
                string code = Str(row, "QCBio_InsSerial");
                // Rows without a serial are skipped, and codes are de-duplicated
                // case-insensitively; the first row's name is used as the title, falling back to
                // the code.
                if (code.Length == 0 || devices.Any(d => SameKey(d.Id, code)))
                {
                    continue;
                }

                string name = Str(row, "Instrument_Name");
                devices.Add(new QcNamedItem(code, name.Length > 0 ? name : code));
            }

            // Sorted by title with the default string comparison.
            FillCombo(_cboDevice, devices.OrderBy(i => i.Title).ToList(), previous);
        }

        /// <summary>
        /// Rebuilds the test list for the current instrument, then the serum lists. It saves and
        /// restores _binding so that callers which already set it keep it set afterwards.
        /// </summary>
        private void FillTests()
        {
            bool saved = _binding;
            _binding = true;
            try
            {
                // The previous test is matched by Id (code and method), so the same test stays
                // selected across searches.
                TestKey previous = CurrentTest;
                string instrument = CurrentInstrument;
                List<TestKey> keys = new List<TestKey>();
                foreach (DataRow row in _qc.Rows)
                {
                    // Only rows of the current instrument count; rows with an empty test code are
                    // dropped, and keys are de-duplicated by TestKey.Equals.
                    if (!SameKey(Str(row, "QCBio_InsSerial"), instrument)) continue;
                    TestKey key = TestKey.FromRow(row);
                    if (key.Code.Length > 0 && !keys.Any(k => k.Equals(key)))
                    {
                        keys.Add(key);
                    }
                }

                List<QcNamedItem> items = new List<QcNamedItem>();
                foreach (TestKey key in keys)
                {
                    // When two keys share an analyte, the method is appended: an analyte A with
                    // method names M1 and M2 becomes "A — M1" and "A — M2"; the method code is
                    // used when the method name is blank.
                    bool duplicate = keys.Count(k => SameKey(k.Analyte, key.Analyte)) > 1;
                    string title = duplicate ? key.Analyte + "  —  " + (key.MethodName.Length > 0 ? key.MethodName : key.Method) : key.Analyte;
                    // The secondary text is the short name, only when it differs from the analyte.
                    string secondary = key.ShortName.Length > 0 && !SameKey(key.ShortName, key.Analyte) ? key.ShortName : "";
                    items.Add(new QcNamedItem(key.Id, title) { Tag = key, Secondary = secondary });
                }

                // Sorted case-insensitively in the current culture, and the previous selection is
                // restored by Id.
                FillCombo(_cboTest, items.OrderBy(i => i.Title, StringComparer.CurrentCultureIgnoreCase).ToList(), previous != null ? previous.Id : null);
                // The serum choices depend on the test just selected, so they are rebuilt here.
                FillSerums();
            }
            finally
            {
                // Restores the caller's _binding value rather than forcing false.
                _binding = saved;
            }
        }

        /// <summary>
        /// For each control level, lists the serums that have rows for the current instrument, test
        /// and level, and keeps each level's previous serum when it is still present.
        /// </summary>
        private void FillSerums()
        {
            bool saved = _binding;
            _binding = true;
            try
            {
                string instrument = CurrentInstrument;
                TestKey test = CurrentTest;
                // Only levels 1 to 3 have serum combos; VI is built without a serum.
                for (int i = 0; i < 3; i++)
                {
                    QcNamedItem previous = _cboSerum[i].SelectedItem as QcNamedItem;
                    List<QcNamedItem> items = new List<QcNamedItem>();
                    if (test != null)
                    {
                        // The level is compared as text against SerumControl_Level, so "1" to "3"
                        // must match that column exactly.
                        string level = (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                        foreach (DataRow row in _qc.Rows)
                        {
                            if (!SameKey(Str(row, "QCBio_InsSerial"), instrument)) continue;
                            if (!test.Matches(row)) continue;
                            if (Str(row, "SerumControl_Level") != level) continue;
                            // The serumCompany column is the item Id, de-duplicated with exact
                            // string equality; the TestKey-like SerumKey holds the company, serial
                            // and name that BuildLevels filters by.
                            string id = Str(row, "serumCompany");
                            if (id.Length == 0 || items.Any(x => x.Id == id)) continue;
                            SerumKey key = new SerumKey(Str(row, "SerumControl_Company"), Str(row, "QCBio_Serum"), Str(row, "SerumControl_Name"));
                            items.Add(new QcNamedItem(id, key.Caption) { Tag = key });
                        }
                    }

                    // With no test the list is empty and the combo gets index -1.
                    FillCombo(_cboSerum[i], items, previous != null ? previous.Id : null);
                    // Lets the card switch between its combo and its plain serum label according
                    // to the new item count.
                    _cards[i].RefreshSerumSelector();
                }
            }
            finally
            {
                _binding = saved;
            }
        }

        /// <summary>
        /// Fills a combo and selects the item whose Id matches previousId (trimmed,
        /// case-insensitive), else the first item, else nothing. For items a, b, c and a previous
        /// "B", index 1 is selected.
        /// </summary>
        private static void FillCombo(FigmaComboBox combo, IList<QcNamedItem> items, string previousId)
        {
            combo.Clear();
            int index = items.Count > 0 ? 0 : -1;
            for (int i = 0; i < items.Count; i++)
            {
                combo.Add(items[i]);
                if (previousId != null && SameKey(items[i].Id, previousId))
                {
                    index = i;
                }
            }

            // The index is applied through SetSelectedIndexSilent after every item has been added.
            combo.SetSelectedIndexSilent(index);
        }

        #endregion

        #region محاسبه و نمایش

        /// <summary>
        /// Recomputes everything shown from the current selections and basis; without loaded data
        /// it falls back to ClearResults with the search prompt.
        /// </summary>
        private void Rebind()
        {
            if (!_loaded)
            {
                ClearResults(PromptSearch);
                return;
            }

            try
            {
                // Order matters: the test info comes first, then BuildLevels creates new series,
                // Compute fills their statistics for the basis, and only then are cards and views
                // rendered.
                RenderTestInfo();
                BuildLevels();
                foreach (QcReviewLevelSeries level in _levels)
                {
                    // Every series, VI included, is computed with the selected basis; each series'
                    // EffectiveBasis, which the cards read later, comes from this step.
                    QcReviewStatistics.Compute(level, Basis);
                }

                // The new series invalidate any previous evaluation, so the user must apply the
                // Westgard rules again.
                _westgard = null;
                RenderLevels();
                RenderWestgard();
                UpdateStatus();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "خطا در محاسبه چارت: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Replaces all four series and fills them from _qc for the selected instrument, test and
        /// serums, adding kit limits, TEa and fixed values, then builds VI from _vi.
        /// </summary>
        private void BuildLevels()
        {
            string instrument = CurrentInstrument;
            TestKey test = CurrentTest;
            // Snapshot of the three serum selections, read once so that every level uses a
            // consistent set.
            SerumKey[] serums = new SerumKey[3];
            string[] names = new string[3];
            for (int i = 0; i < 3; i++)
            {
                QcNamedItem item = _cboSerum[i].SelectedItem as QcNamedItem;
                serums[i] = item == null ? null : item.Tag as SerumKey;
                names[i] = serums[i] != null ? serums[i].Name : "";
            }

            // Fresh series every time, so no points or statistics carry over from the previous
            // selection.
            for (int i = 0; i < 4; i++)
            {
                _levels[i] = new QcReviewLevelSeries(i + 1);
            }

            // Without a test all four series stay empty and the cards show no content.
            if (test == null)
            {
                return;
            }

            // Kit limits are fetched in every basis, because their TEa and target values feed the
            // statistics.
            DataTable kit = LoadKitLimits(test, serums);
            // Fixed-data rows are fetched only in the fixed-data basis; otherwise each series
            // keeps an empty FixedValues list.
            DataTable fixedRows = Basis == QcReviewBasis.FixedData ? LoadFixedData(instrument, test, serums) : null;
            // Fallback TEa for levels whose kit row gives none.
            double tea = TestTea(test);

            for (int i = 0; i < 3; i++)
            {
                QcReviewLevelSeries level = _levels[i];
                SerumKey serum = serums[i];
                // A level with no serum selected keeps only its level number and produces no
                // points.
                if (serum == null) continue;
                level.SerumSerial = serum.Serial;
                level.Company = serum.Company;
                level.SerumName = names[i];

                string levelValue = (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                foreach (DataRow row in _qc.Rows)
                {
                    if (!SameKey(Str(row, "QCBio_InsSerial"), instrument)) continue;
                    if (!test.Matches(row)) continue;
                    if (Str(row, "SerumControl_Level") != levelValue) continue;
                    if (!serum.Matches(row)) continue;
                    // A result that cannot be parsed, or that equals exactly 0, is treated as
                    // missing and left off the chart.
                    if (!TryDouble(row["QCBio_Value"], out double value) || value == 0) continue;

                    string persianDate = Str(row, "QCBio_Date");
                    // Each point keeps the row identity (id, instrument, serum, date, run) that
                    // OpenEdit needs to open the right result.
                    level.Points.Add(new QcReviewPoint
                    {
                        Level = i + 1,
                        Date = persianDate,
                        SortDate = ToGregorian(persianDate),
                        Run = Str(row, "QCBio_Run"),
                        Value = value,
                        Changed = IsTrue(row, "QCBio_Changed"),
                        QcId = Str(row, "QCBio_Id"),
                        InstrumentCode = Str(row, "QCBio_InsSerial"),
                        InstrumentCaption = _device != null ? DeviceCaption() : Str(row, "Instrument_Name"),
                        SerumSerial = serum.Serial,
                        Company = serum.Company,
                        SerumName = names[i]
                    });
                }

                // Points are sorted by date and then by run, so the chart and the rule evaluation
                // read them in time order.
                SortPoints(level);
                // Kit limits are matched on the level's serum serial, the test code and, when set,
                // the company.
                ApplyKitLimits(level, kit, test.Code);
                // A TEa from the kit row takes precedence; the test-level TEa is used only when
                // the kit gave none.
                if (level.TEa <= 0)
                {
                    level.TEa = tea;
                }

                // Fixed values are taken from rows of this level's serum; rows whose value cannot
                // be parsed are skipped.
                if (fixedRows != null)
                {
                    foreach (DataRow row in fixedRows.Rows)
                    {
                        if (!serum.Matches(row)) continue;
                        if (TryDouble(row["QCBio_Value"], out double value))
                        {
                            level.FixedValues.Add(value);
                        }
                    }
                }
            }

            // VI always goes into slot 3 and is built from _vi instead of _qc.
            BuildVi(_levels[3], test);
        }

        /// <summary>
        /// Fills the VI series from _vi rows whose special name matches the test's VI name; values
        /// of zero or that cannot be parsed and rows with a date that cannot be parsed are skipped.
        /// </summary>
        private void BuildVi(QcReviewLevelSeries level, TestKey test)
        {
            // The series name is set before the early returns, so it is present even when the
            // series stays empty.
            level.SerumName = "Lordetro Intelligent";
            if (string.IsNullOrEmpty(test.ViName) || _vi == null)
            {
                return;
            }

            // If any of the three expected columns is missing, no VI points are added.
            if (!_vi.Columns.Contains("Str_SpecialName") || !_vi.Columns.Contains("avv") || !_vi.Columns.Contains("Str_AdmitDate"))
            {
                return;
            }

            foreach (DataRow row in _vi.Rows)
            {
                if (!SameKey(Str(row, "Str_SpecialName"), test.ViName)) continue;
                if (!TryDouble(row["avv"], out double value) || value == 0) continue;
                if (!TryDate(row["Str_AdmitDate"], out DateTime date)) continue;
                string persian = Facad.Facad.GetDateTimeNowFA(date);
                // The Persian label comes from Facad.Facad.GetDateTimeNowFA, while SortDate keeps
                // the Gregorian date; the run is fixed at "1".
                level.Points.Add(new QcReviewPoint { Level = 4, Date = persian, SortDate = date.Date, Run = "1", Value = value });
            }

            SortPoints(level);
        }

        /// <summary>
        /// Orders points by SortDate, then by QcWestgardEvaluator.RunOrder of the run, and writes
        /// them back into the same Points list.
        /// </summary>
        private static void SortPoints(QcReviewLevelSeries level)
        {
            List<QcReviewPoint> ordered = level.Points.OrderBy(p => p.SortDate).ThenBy(p => QcWestgardEvaluator.RunOrder(p.Run)).ToList();
            level.Points.Clear();
            level.Points.AddRange(ordered);
        }

        /// <summary>
        /// Requests kit rows for all three serums in one call, passing an empty serial and company
        /// for missing levels; it returns null when no serum is selected, when the call fails or
        /// when no table comes back.
        /// </summary>
        private DataTable LoadKitLimits(TestKey test, SerumKey[] serums)
        {
            if (serums.All(s => s == null))
            {
                return null;
            }

            try
            {
                // Small helpers that map a level index to its serial or company, or to an empty
                // string when that level has no serum.
                Func<int, string> sr = i => serums[i] != null ? serums[i].Serial : "";
                Func<int, string> co = i => serums[i] != null ? serums[i].Company : "";
                DataSet ds = Facad.Facad.SerumControlInLabGetKhastListByTest(_labCode, sr(0), co(0), sr(1), co(1), sr(2), co(2), test.Code, _formId);
                return ds != null && ds.Tables.Count > 0 ? ds.Tables[0] : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copies limits from the first kit row matching this level's serum serial, and also the
        /// test code and company when those columns exist; it stops after that row.
        /// </summary>
        private static void ApplyKitLimits(QcReviewLevelSeries level, DataTable kit, string testCode)
        {
            if (kit == null)
            {
                return;
            }

            foreach (DataRow row in kit.Rows)
            {
                if (!SameKey(Str(row, "SerumControl_Serial"), level.SerumSerial)) continue;
                // The test-code filter applies only when the kit table carries that column.
                if (kit.Columns.Contains("SerumControlTest_TestCode") && !SameKey(Str(row, "SerumControlTest_TestCode"), testCode)) continue;
                if (kit.Columns.Contains("SerumControl_Company") && !string.IsNullOrEmpty(level.Company) && !SameKey(Str(row, "SerumControl_Company"), level.Company)) continue;
                // When the target cannot be parsed the method returns, leaving the level without
                // kit limits.
                if (!TryDouble(row["SerumControlTest_Target"], out double target)) return;
                // A 2SD value that cannot be parsed counts as 0, which later makes HasKitLimits
                // false.
                double twoSd = TryDouble(row["SerumControlTest_2SD"], out double t) ? t : 0;
                string sd = Str(row, "SerumControl_SD");
                level.Target = target;
                // The kit's SD code sets how the 2SD column converts to one SD. With a 2SD of 12:
                // code "3" gives 4, code "1" gives 12, and any other code gives 6.
                level.KitSd = sd == "3" ? twoSd / 3 : sd == "1" ? twoSd : twoSd / 2;
                // Min and Max default to target ± 2SD when their columns are absent or unparsable;
                // a target of 100 with a 2SD of 12 gives 88 to 112.
                level.Min = kit.Columns.Contains("SerumControlTest_Min") && TryDouble(row["SerumControlTest_Min"], out double mn) ? mn : target - twoSd;
                level.Max = kit.Columns.Contains("SerumControlTest_Max") && TryDouble(row["SerumControlTest_Max"], out double mx) ? mx : target + twoSd;
                // The kit row's TE, when present, overrides the level's TEa.
                if (kit.Columns.Contains("QCTest_TE") && TryDouble(row["QCTest_TE"], out double te)) level.TEa = te;
                // Limits count only when the derived SD is positive.
                level.HasKitLimits = level.KitSd > 0;
                // A bias counts only when its magnitude exceeds 1E-12; otherwise any earlier bias
                // flag is cleared.
                if (kit.Columns.Contains("SerumControlTest_Bias") && TryDouble(row["SerumControlTest_Bias"], out double bias) && Math.Abs(bias) > 1E-12)
                {
                    level.HasSerumBias = true;
                    level.SerumBias = bias;
                }
                else
                {
                    level.HasSerumBias = false;
                    level.SerumBias = 0;
                }

                break;
            }
        }

        /// <summary>
        /// TEa for the test as of today; used for the info chip and as the per-level fallback.
        /// </summary>
        private double TestTea(TestKey test)
        {
            return TestTeaAsOf(test, Facad.Facad.GetDateTimeNow());
        }

        /// <summary>
        /// Looks up the lab's TEa setting for the test at the given date and accepts a positive
        /// value; on failure or no value it uses the first positive QCTest_TE found in _qc for the
        /// test, else 0.
        /// </summary>
        private double TestTeaAsOf(TestKey test, string asOfDate)
        {
            if (test == null)
            {
                return 0;
            }

            try
            {
                // A null date means today; exceptions from the lookup are swallowed so that the
                // _qc fallback can still run.
                DataSet ds = Facad.Facad.QCCILATestGetForLabAsOf(test.Code, asOfDate ?? Facad.Facad.GetDateTimeNow());
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 &&
                    TryDouble(ds.Tables[0].Rows[0]["QCTest_TE"], out double te) && te > 0)
                {
                    return te;
                }
            }
            catch
            {
            }

            // Without loaded data or the TE column there is nothing to fall back on.
            if (_qc == null || !_qc.Columns.Contains("QCTest_TE"))
            {
                return 0;
            }

            foreach (DataRow row in _qc.Rows)
            {
                if (!test.Matches(row)) continue;
                if (TryDouble(row["QCTest_TE"], out double te) && te > 0)
                {
                    return te;
                }
            }

            return 0;
        }

        /// <summary>
        /// Fetches fixed-data rows for the distinct serials of the selected serums, caching the
        /// result by instrument, test and serial list; for example serials A12, A12, B34 give the
        /// list "A12,B34".
        /// </summary>
        private DataTable LoadFixedData(string ins, TestKey test, SerumKey[] serums)
        {
            string serialList = string.Join(",", serums.Where(s => s != null).Select(s => s.Serial).Distinct().ToArray());
            if (serialList.Length == 0)
            {
                return null;
            }

            // The same key returns the cached table without a new call, even when that table is
            // null.
            string key = ins + "|" + test.Code + "|" + serialList;
            if (key == _fixedKey)
            {
                return _fixed;
            }

            try
            {
                DataSet ds = Facad.Facad.QCSerumFixFullDataGetFixDataList(serialList, ins, test.Code, _formId, _labCode);
                // The first table of the result is used; a missing table or an exception gives
                // null.
                _fixed = ds != null && ds.Tables.Count > 0 ? ds.Tables[0] : null;
            }
            catch
            {
                _fixed = null;
            }

            // The key is stored even after a failure, so the same lookup is not retried until the
            // cache is reset.
            _fixedKey = key;
            return _fixed;
        }

        /// <summary>
        /// Binds each card to its series with the current basis, then recomputes visibility and
        /// layout.
        /// </summary>
        private void RenderLevels()
        {
            for (int i = 0; i < 4; i++)
            {
                _cards[i].Bind(_levels[i], Basis);
            }

            ApplyCardVisibility(null);
        }

        /// <summary>
        /// Shows the total point count of all four series, VI included, with the device, the range
        /// and the double-click hint, or a "no results" line when _qc is empty.
        /// </summary>
        private void UpdateStatus()
        {
            int points = _levels.Sum(l => l.Points.Count);
            // Device text is the locked caption or the selected combo item's text; it is omitted
            // when empty.
            string dev = _device != null ? DeviceCaption() : (_cboDevice != null && _cboDevice.SelectedItem != null ? _cboDevice.SelectedItem.ToString() : "");
            if (_qc.Rows.Count == 0)
            {
                _lblStatus.Text = _device != null
                    ? "برای این دستگاه در بازه انتخابی نتیجه کنترلی ثبت نشده است."
                    : "در بازه انتخابی نتیجه کنترلی ثبت نشده است.";
            }
            else
            {
                // The count is shown in Persian digits; the dates are shown as stored in the
                // picker fields.
                _lblStatus.Text = Theme.FigmaWindowsTheme.ToPersianDigits(points) + " نتیجه" +
                    (dev.Length > 0 ? "  ·  " + dev : "") + "  ·  " + _dateFrom.DateValue + " تا " + _dateTo.DateValue +
                    "  ·  دوبار کلیک روی هر نقطه: ویرایش نتیجه";
            }
        }

        /// <summary>
        /// Runs the Westgard evaluation on the three control series, redraws the cards and switches
        /// to the rule tab.
        /// </summary>
        private void ApplyWestgard()
        {
            // The kit basis is excluded, matching the hidden button and the message RenderWestgard
            // shows.
            if (Basis == QcReviewBasis.Kit)
            {
                return;
            }

            // At least one of the first three series must have computed statistics; VI is never
            // considered.
            if (!_levels.Take(3).Any(l => l.IsComputed))
            {
                MessageBox.Show(this, "برای اعمال قوانین وستگارد ابتدا داده‌های قابل محاسبه لازم است.", Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            // The evaluation gets only the first three series, so VI stays out of the rules.
            _westgard = QcWestgardEvaluator.Evaluate(_levels.Take(3));
            // The cards are bound again so the charts redraw from the series that were just
            // evaluated.
            RenderLevels();
            // Setting the tab fires ShowView, which shows the rule table.
            _viewTabs.SelectedIndex = 1;
            RenderWestgard();
        }

        /// <summary>
        /// Sends the current chart data to the AI endpoint and shows the parsed result. Only one
        /// request runs at a time, and the progress window lets the user cancel it.
        /// </summary>
        private async System.Threading.Tasks.Task RunVkAssistanteAsync()
        {
            // While a request is running, a second click only brings back its progress window.
            if (_vkBusy)
            {
                ShowVkProgress();
                return;
            }

            // Requires a search with at least one plotted point in any series, and a selected test
            // and instrument.
            if (!_loaded || !_levels.Any(l => l.Points.Count > 0))
            {
                MessageBox.Show(this, "برای تحلیل ابتدا بازه را جستجو کنید تا چارت داده داشته باشد.", Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            TestKey test = CurrentTest;
            if (test == null || string.IsNullOrWhiteSpace(CurrentInstrument))
            {
                MessageBox.Show(this, "دستگاه و تست را انتخاب کنید.", Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            // The client lives for the whole request and is disposed on every return path.
            using (var api = new LordetroWebApiClient())
            {
                QcSyncService service = new QcSyncService(api);
                // Authentication may prompt the user; a false result ends the method without a
                // message.
                if (!await service.EnsureAuthenticatedInteractiveAsync(this).ConfigureAwait(true))
                {
                    return;
                }

                // The status text is saved here and restored by EndVkProgress once the request
                // ends.
                string prevStatus = _lblStatus != null ? _lblStatus.Text : "";

                try
                {
                    // The device name falls back from the locked caption to the combo text to the
                    // raw instrument code.
                    string deviceName = _device != null ? DeviceCaption()
                        : (_cboDevice != null && _cboDevice.SelectedItem != null ? _cboDevice.SelectedItem.ToString() : CurrentInstrument);
                    // The test name is the analyte plus the method name when present, otherwise
                    // the full Test_Name text.
                    string testName = !string.IsNullOrWhiteSpace(test.Analyte)
                        ? test.Analyte + (string.IsNullOrWhiteSpace(test.MethodName) ? "" : " / " + test.MethodName)
                        : test.Name;
                    // A basis value outside the title array falls back to the enum name.
                    string basisTitle = ((int)Basis >= 0 && (int)Basis < BasisTitles.Length)
                        ? BasisTitles[(int)Basis]
                        : Basis.ToString();

                    // The user prompt is built from all four series and the current _westgard,
                    // which is null when the rules have not been applied.
                    string prompt = VkAssistanteQcPrompt.BuildUserPrompt(
                        _labCode,
                        QcFormMetadata.ToPersianName(_formId),
                        CurrentInstrument,
                        deviceName,
                        test.Code,
                        testName,
                        _dateFrom != null ? _dateFrom.DateValue : "",
                        _dateTo != null ? _dateTo.DateValue : "",
                        Basis.ToString(),
                        basisTitle,
                        _levels,
                        _westgard);

                    // The system prompt fixes the JSON shape that VkAssistanteQcPrompt.Parse
                    // reads; a temperature of 0.2, a 6000-token limit and the JSON response format
                    // go with it, and the metadata labels the feature and the lab.
                    var request = new AiCompleteRequest
                    {
                        SystemPrompt = "تو vkAssistante هستی؛ کارشناس کنترل کیفی آزمایشگاه بالینی. فقط فارسی پاسخ بده. دقیق، حرفه‌ای و بدون اغراق باش. اعداد را از داده ورودی بگیر و اختراع نکن. فقط یک JSON معتبر و کامل برگردان؛ بدون markdown، بدون HTML و بدون متن اضافه. خلاصه و مختصر بنویس: summary حداکثر ۲ پاراگراف کوتاه، findings حداکثر ۵ مورد، probableCauses حداکثر ۵ مورد، recommendedActions حداکثر ۵ مورد، هر detail و comment حداکثر ۲ جمله. شکل JSON دقیقاً این باشد:\n" +
                            "{\n" +
                            "  \"overallStatus\": \"Accept|Warning|Reject|InsufficientData\",\n" +
                            "  \"overallStatusFa\": \"string\",\n" +
                            "  \"headline\": \"string\",\n" +
                            "  \"summary\": \"string\",\n" +
                            "  \"findings\": [{\"severity\":\"Info|Warning|Reject\",\"title\":\"string\",\"detail\":\"string\"}],\n" +
                            "  \"metricsCommentary\": [{\"level\":\"L1\",\"comment\":\"string\"}],\n" +
                            "  \"westgardCommentary\": \"string\",\n" +
                            "  \"probableCauses\": [\"string\"],\n" +
                            "  \"recommendedActions\": [{\"priority\":1,\"action\":\"string\"}]\n" +
                            "}",
                        Prompt = prompt,
                        Options = new AiCompleteOptions
                        {
                            Temperature = 0.2,
                            MaxTokens = 6000,
                            Language = "fa",
                            ResponseFormat = "json"
                        },
                        Metadata = new AiCompleteMetadata
                        {
                            Feature = "vkAssistante",
                            LabCode = _labCode,
                            Context = "QcReviewChart"
                        }
                    };

                    AiCompleteResult result;

                    // Creates the cancellation source, timer and progress window, so the token can
                    // only be read after this call.
                    BeginVkProgress();
                    var token = _vkCts.Token;
                    try
                    {
                        // Task.Run keeps the request off the UI thread, and ConfigureAwait(true)
                        // resumes on the UI thread, which the later control access requires.
                        result = await System.Threading.Tasks.Task.Run(() => api.CompleteAiAsync(request, token)).ConfigureAwait(true);
                    }
                    finally
                    {
                        // Progress teardown runs whether the call succeeds, is cancelled or
                        // throws.
                        EndVkProgress(prevStatus);
                    }

                    // پس از await کنترل دوباره به UI برمی‌گردد؛ اگر فرم در حین تماس شبکه بسته شده باشد
                    // هر نوع تماس با آن بی‌خطر نیست.
                    if (IsDisposed || Disposing) return;
                    // A cancelled request ends silently, because the user asked for it.
                    if (result.Cancelled) return;

                    if (!result.Ok)
                    {
                        // On HTTP 401 the saved access token is cleared both in settings and in
                        // the client, so the next click goes through authentication again.
                        if (result.HttpStatus == 401)
                        {
                            Properties.Settings.Default.ApiAccessToken = "";
                            Properties.Settings.Default.Save();
                            api.ApplyToken(null);
                            MessageBox.Show(
                                this,
                                "نشست وب منقضی شده است. دوباره «تحلیل هوش مصنوعی واکاوه» را بزنید و وارد شوید.",
                                Text,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                            return;
                        }

                        MessageBox.Show(
                            this,
                            string.IsNullOrWhiteSpace(result.Message) ? "تحلیل هوش مصنوعی انجام نشد." : result.Message,
                            Text,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return;
                    }

                    // When the parsed result has no print subtitle, one is built from device, test
                    // and range.
                    VkAssistanteAnalysis parsed = VkAssistanteQcPrompt.Parse(result);
                    if (string.IsNullOrWhiteSpace(parsed.PrintSubtitle))
                    {
                        parsed.PrintSubtitle = deviceName + " / " + testName + " / " + (_dateFrom != null ? _dateFrom.DateValue : "") + " تا " + (_dateTo != null ? _dateTo.DateValue : "");
                    }

                    // The result dialog is modal and disposed when closed.
                    using (VkAssistanteResultForm form = new VkAssistanteResultForm(parsed))
                    {
                        form.ShowDialog(this);
                    }
                }
                catch (Exception ex)
                {
                    // فرم ممکن است حین پردازش غیرهمزمان بسته شده باشد؛
                    // در این حالت نمایش MessageBox روی هندل از بین رفته بی‌خطر نیست.
                    if (IsDisposed) return;
                    MessageBox.Show(this, "خطا در تحلیل هوش مصنوعی: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Marks a request as running, creates its cancellation source, starts the elapsed-time
        /// clock and timer, and shows the progress window.
        /// </summary>
        private void BeginVkProgress()
        {
            _vkBusy = true;
            _vkCts = new System.Threading.CancellationTokenSource();
            _vkStarted = DateTime.Now;

            _vkProgress = new VkAssistanteProgressForm();
            // The progress window's cancel request goes to the same source that FormClosing
            // cancels.
            _vkProgress.CancelRequested += (s, e) => { if (_vkCts != null) _vkCts.Cancel(); };
            // Sending the window to the background refreshes the status label, so the elapsed time
            // stays visible in the footer.
            _vkProgress.BackgroundRequested += (s, e) => UpdateVkStatus();

            // Ticks every 1000 ms; UpdateVkStatus is also called once right away, so the first
            // display does not wait a second.
            _vkTimer = new Timer { Interval = 1000 };
            _vkTimer.Tick += (s, e) => UpdateVkStatus();
            _vkTimer.Start();
            UpdateVkStatus();
            ShowVkProgress();
        }

        /// <summary>
        /// Shows the progress window as an owned window if it is hidden and brings it forward; it
        /// does nothing when the window is gone.
        /// </summary>
        private void ShowVkProgress()
        {
            if (_vkProgress == null || _vkProgress.IsDisposed) return;
            if (!_vkProgress.Visible)
            {
                _vkProgress.Show(this);
            }

            _vkProgress.Activate();
        }

        /// <summary>
        /// Pushes the elapsed time to the progress window and to the footer label, each only while
        /// it is not disposed.
        /// </summary>
        private void UpdateVkStatus()
        {
            TimeSpan elapsed = DateTime.Now - _vkStarted;
            if (_vkProgress != null && !_vkProgress.IsDisposed)
            {
                _vkProgress.UpdateElapsed(elapsed);
            }

            // برچسب پایین فرم هم زمان سپری‌شده را نشان می‌دهد تا کاربر بداند
            // دوباره زدن همان دکمه پنجره پیشرفت را باز می‌کند یا امکان لغو می‌دهد.
            if (_lblStatus != null && !_lblStatus.IsDisposed)
            {
                // Minutes come from TotalMinutes, so they pass 59: 75 s shows as 01:15 and 65
                // minutes as 65:00.
                string time = string.Format("{0:00}:{1:00}", (int)elapsed.TotalMinutes, elapsed.Seconds);
                _lblStatus.Text = "تحلیل هوش مصنوعی در حال انجام است (" +
                    FigmaWindowsTheme.ToPersianDigits(time) +
                    ")  ·  برای مشاهده پیشرفت یا لغو، دوباره روی دکمه تحلیل کلیک کنید.";
            }
        }

        /// <summary>
        /// Stops and disposes the timer, finishes and disposes the progress window, disposes the
        /// cancellation source, clears the busy flag and restores the previous status text.
        /// </summary>
        private void EndVkProgress(string prevStatus)
        {
            if (_vkTimer != null)
            {
                _vkTimer.Stop();
                _vkTimer.Dispose();
                _vkTimer = null;
            }

            if (_vkProgress != null)
            {
                if (!_vkProgress.IsDisposed)
                {
                    _vkProgress.Finish();
                }
                _vkProgress.Dispose();
                _vkProgress = null;
            }

            if (_vkCts != null)
            {
                _vkCts.Dispose();
                _vkCts = null;
            }

            // Cleared last, so a click during teardown still finds the busy flag set.
            _vkBusy = false;
            if (_lblStatus != null && !_lblStatus.IsDisposed)
            {
                _lblStatus.Text = prevStatus;
            }
        }
        /// <summary>
        /// Shows either a message (kit basis or no evaluation yet) or the evaluation as a string
        /// table with a coloured summary line.
        /// </summary>
        private void RenderWestgard()
        {
            // Returns when the grid has not been built yet.
            if (_westgardGrid == null)
            {
                return;
            }

            if (Basis == QcReviewBasis.Kit)
            {
                ShowWestgardMessage("در حالت «بر اساس کیت» قوانین وستگارد اعمال نمی‌شود.");
                return;
            }

            if (_westgard == null)
            {
                ShowWestgardMessage("برای مشاهده نتیجه، دکمه «اعمال قوانین وستگارد» را بزنید.");
                return;
            }

            // Every column is text, so the Z values and statuses arrive already formatted.
            DataTable table = new DataTable();
            foreach (string name in new[] { "Date", "Run", "L1", "L2", "L3", "Rules", "Status" })
            {
                table.Columns.Add(name, typeof(string));
            }

            // One table row per evaluated run, with the Z of each of the three levels, the broken
            // rules (a dash when none) and the severity text.
            foreach (QcWestgardRunRow row in _westgard.Rows)
            {
                table.Rows.Add(row.Date, row.Run, FormatZ(row.Z[0]), FormatZ(row.Z[1]), FormatZ(row.Z[2]),
                    row.Violations.Count > 0 ? row.RulesText : "—", SeverityText(row.Severity));
            }

            _westgardMessage.Visible = false;
            _westgardGridCard.Visible = true;
            _westgardGrid.DataSource = table;

            // The summary colour follows the worst outcome: error when any run is rejected,
            // warning when any warns, success otherwise.
            int warn = _westgard.WarningRuns;
            int rej = _westgard.RejectRuns;
            _westgardSummary.Text = Theme.FigmaWindowsTheme.ToPersianDigits(_westgard.Rows.Count) + " ران بررسی شد  ·  "
                + Theme.FigmaWindowsTheme.ToPersianDigits(rej) + " ران رد  ·  "
                + Theme.FigmaWindowsTheme.ToPersianDigits(warn) + " ران هشدار";
            _westgardSummary.ForeColor = rej > 0 ? FigmaWindowsTheme.Error : warn > 0 ? FigmaWindowsTheme.WarningText : FigmaWindowsTheme.Success;
        }

        /// <summary>
        /// Hides and unbinds the grid, clears the summary and shows the given text in the message
        /// label.
        /// </summary>
        private void ShowWestgardMessage(string text)
        {
            _westgardGridCard.Visible = false;
            _westgardGrid.DataSource = null;
            _westgardSummary.Text = "";
            _westgardMessage.Text = text;
            _westgardMessage.Visible = true;
        }

        /// <summary>
        /// Paints only data cells of the Status column, as a rounded badge whose colours follow the
        /// severity text; every other cell keeps the default painting.
        /// </summary>
        private void WestgardGrid_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
            {
                return;
            }

            string column = _westgardGrid.Columns[e.ColumnIndex].Name;
            if (column != "Status")
            {
                return;
            }

            // Severity is recognised by comparing the displayed text with SeverityText, so the two
            // must stay in step.
            string text = Convert.ToString(e.FormattedValue) ?? "";
            Color fill;
            Color fore;
            if (text == SeverityText(QcRuleSeverity.Reject))
            {
                fill = FigmaWindowsTheme.ErrorBg;
                fore = FigmaWindowsTheme.Error;
            }
            else if (text == SeverityText(QcRuleSeverity.Warning))
            {
                fill = FigmaWindowsTheme.WarningBg;
                fore = FigmaWindowsTheme.WarningText;
            }
            else
            {
                fill = FigmaWindowsTheme.SuccessBg;
                fore = FigmaWindowsTheme.Success;
            }

            // The background mirrors the grid's striping: a soft primary colour when selected, the
            // page colour on odd rows and the paper colour on even rows.
            using (SolidBrush back = new SolidBrush((e.State & DataGridViewElementStates.Selected) != 0 ? FigmaWindowsTheme.PrimarySoft : (e.RowIndex % 2 == 1 ? FigmaWindowsTheme.PageBg : FigmaWindowsTheme.Paper)))
            {
                e.Graphics.FillRectangle(back, e.CellBounds);
            }

            Font font = FigmaWindowsTheme.Font(8f, FontStyle.Bold);
            // The badge width is the text width plus 24, capped at the cell width minus 16. A 120
            // px cell with 40 px of text gives a 64 px badge starting 28 px in, 26 px high and
            // vertically centred.
            int badgeW = Math.Min(e.CellBounds.Width - 16, TextRenderer.MeasureText(text, font).Width + 24);
            Rectangle badge = new Rectangle(e.CellBounds.X + (e.CellBounds.Width - badgeW) / 2, e.CellBounds.Y + (e.CellBounds.Height - 26) / 2, badgeW, 26);
            FigmaWindowsTheme.PaintRoundedFill(e.Graphics, badge, fill, 13);
            TextRenderer.DrawText(e.Graphics, text, font, badge, fore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.RightToLeft | TextFormatFlags.VerticalCenter);
            // Marks the cell as painted, so the grid does not draw its default content over the
            // badge.
            e.Handled = true;
        }

        /// <summary>
        /// Two invariant decimals, so -2.347 shows as "-2.35"; a level without a Z shows a dash.
        /// </summary>
        private static string FormatZ(double? z)
        {
            return z.HasValue ? z.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "—";
        }

        /// <summary>
        /// These texts also serve as the keys WestgardGrid_CellPainting compares against; any other
        /// severity value reads as no error.
        /// </summary>
        private static string SeverityText(QcRuleSeverity severity)
        {
            switch (severity)
            {
                case QcRuleSeverity.Reject: return "رد نتایج";
                case QcRuleSeverity.Warning: return "هشدار";
                default: return "بدون خطا";
            }
        }

        /// <summary>
        /// Opens the daily registration form for a double-clicked point that can be edited, then
        /// reloads the whole range so the chart shows the edited value.
        /// </summary>
        private void OpenEdit(QcReviewPoint point)
        {
            if (point == null || !point.CanEdit)
            {
                return;
            }

            try
            {
                // The defaults service gets a zero-based level index, the point's instrument, date
                // and run, and the wizard key derived from the form id.
                QcDailyControlSession session = QcDailyControlDefaultsService.Resolve(
                    QcFormMetadata.ToWizardTypeKey(_formId),
                    point.InstrumentCode,
                    point.Level - 1,
                    point.Date,
                    point.Run,
                    false);
                // The point's own values then overwrite the resolved session, so the editor opens
                // on exactly this result.
                session.InstrumentCode = point.InstrumentCode;
                session.InstrumentCaption = point.InstrumentCaption;
                session.HasInstrument = !string.IsNullOrWhiteSpace(point.InstrumentCode);
                session.SerumSerial = point.SerumSerial;
                session.Company = point.Company;
                session.SerumCaption = point.SerumName;
                session.HasSerum = !string.IsNullOrWhiteSpace(point.SerumSerial);
                session.Date = point.Date;
                session.Run = point.Run;
                session.LevelIndex = point.Level - 1;

                using (QcDailyQcRegistrationForm edit = new QcDailyQcRegistrationForm(session))
                {
                    edit.ShowDialog(this);
                }

                // LoadData reruns the search, which also rebuilds the combos and drops any
                // Westgard evaluation.
                LoadData();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "خطا در باز کردن ویرایش: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Opens the fixed-data editor for the current device, serums and tests, then drops the
        /// fixed-data cache and recomputes so that edits appear.
        /// </summary>
        private void OpenFixedData()
        {
            if (CurrentTest == null || string.IsNullOrEmpty(CurrentInstrument))
            {
                MessageBox.Show(this, "ابتدا دستگاه و تست را انتخاب کنید.", Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            try
            {
                // The editor gets plain string lists built from the current combos.
                using (QcFixDataForm editor = new QcFixDataForm(InstrumentList(), SerumList(), TestList(), _formId))
                {
                    editor.ShowDialog(this);
                }

                _fixedKey = null;
                Rebind();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Returns the pair [instrument code, display caption].
        /// </summary>
        private string[] InstrumentList()
        {
            string instrument = _device != null ? DeviceCaption() : (_cboDevice.SelectedItem != null ? _cboDevice.SelectedItem.ToString() : "");
            return new[] { CurrentInstrument, instrument };
        }

        /// <summary>
        /// Returns an "id|name" entry for every item of all three serum combos, so a serum offered
        /// on several levels appears once per level.
        /// </summary>
        private string[] SerumList()
        {
            List<string> values = new List<string>();
            foreach (FigmaComboBox combo in _cboSerum)
            {
                foreach (QcNamedItem item in combo.Items)
                {
                    SerumKey key = item.Tag as SerumKey;
                    values.Add(item.Id + "|" + (key != null ? key.Name : item.Title));
                }
            }

            return values.ToArray();
        }

        /// <summary>
        /// Returns a "code|full name" entry for every test item; FillTests sets a TestKey as every
        /// item's Tag.
        /// </summary>
        private string[] TestList()
        {
            List<string> values = new List<string>();
            foreach (object raw in _cboTest.Items)
            {
                TestKey key = (TestKey)((QcNamedItem)raw).Tag;
                values.Add(key.Code + "|" + key.Name);
            }

            return values.ToArray();
        }
        #endregion

        #region کمک‌ها

        /// <summary>
        /// Returns the trimmed invariant text of a column, or an empty string for a null row, a
        /// missing column or DBNull, so callers can test Length without null checks.
        /// </summary>
        private static string Str(DataRow r, string column)
        {
            if (r == null || !r.Table.Columns.Contains(column) || r[column] == DBNull.Value)
            {
                return "";
            }

            return (Convert.ToString(r[column], System.Globalization.CultureInfo.InvariantCulture) ?? "").Trim();
        }

        /// <summary>
        /// A bool value is returned as is; otherwise only "True" in any case or "1" counts as true,
        /// and a missing column or DBNull gives false.
        /// </summary>
        private static bool IsTrue(DataRow r, string column)
        {
            if (!r.Table.Columns.Contains(column) || r[column] == DBNull.Value)
            {
                return false;
            }

            object value = r[column];
            if (value is bool)
            {
                return (bool)value;
            }

            string s = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
            return s.Equals("True", StringComparison.OrdinalIgnoreCase) || s == "1";
        }

        private static bool TryDouble(object value, out double result)
        {
            result = 0;
            if (value == null || value == DBNull.Value)
            {
                return false;
            }

            if (value is string s)
            {
                s = Theme.FigmaWindowsTheme.ToLatinDigits(s.Trim());
                return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out result)
                    || double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result);
            }

            try
            {
                result = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
                return !double.IsNaN(result);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// DateTime values are used directly; anything else is parsed as invariant text, and null
        /// or DBNull gives false.
        /// </summary>
        private static bool TryDate(object value, out DateTime result)
        {
            result = DateTime.MinValue;
            if (value == null || value == DBNull.Value)
            {
                return false;
            }

            if (value is DateTime)
            {
                result = (DateTime)value;
                return true;
            }

            return DateTime.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out result);
        }

        /// <summary>
        /// Converts a Persian date string through GetDateTimeNowEN; any failure gives
        /// DateTime.MinValue, which sorts before every real date.
        /// </summary>
        private static DateTime ToGregorian(string persianDate)
        {
            try
            {
                return Facad.Facad.GetDateTimeNowEN(persianDate);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Trims both sides, treats null as empty and ignores case ordinally: " ab " equals "AB",
        /// and null equals "".
        /// </summary>
        private static bool SameKey(string a, string b)
        {
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Identifies a test by its code and method; the other fields are display data taken from
        /// the same row.
        /// </summary>
        private sealed class TestKey
        {
            public string Code { get; private set; }
            public string Method { get; private set; }
            public string MethodName { get; private set; }
            public string Analyte { get; private set; }
            public string ShortName { get; private set; }
            public string ViName { get; private set; }
            public string Name { get; private set; }
            /// <summary>
            /// For example code 101 with method 12 gives "101|12", which FillTests uses to restore
            /// the selection.
            /// </summary>
            public string Id { get { return Code + "|" + Method; } }

            /// <summary>
            /// Reads the row's own columns and fills blanks from the Test_Name text, split on '#'
            /// and then '_'. For "A#12_M_V" the analyte defaults to "A", the method to "12", the
            /// method name to "M" and the VI name to "V".
            /// </summary>
            public static TestKey FromRow(DataRow r)
            {
                string name = Str(r, "Test_Name");
                string method = Str(r, "QCBio_TestMetude");
                string methodName = Str(r, "TestMetudeName_Name");
                string analyte = Str(r, "QCTest_Analyte");
                string viName = Str(r, "QCTEST_VITest");
                string[] composite = name.Split('#');
                // Without a '#' there are no parts, so only the analyte can fall back to the name.
                string[] parts = composite.Length > 1 ? composite[1].Trim().Split('_') : new string[0];
                if (analyte.Length == 0) analyte = composite[0].Trim();
                if (method.Length == 0 && parts.Length > 0) method = parts[0].Trim();
                if (methodName.Length == 0 && parts.Length > 1) methodName = parts[1].Trim();
                if (viName.Length == 0 && parts.Length > 2) viName = parts[2].Trim();
                string code = Str(r, "QCBio_Test");
                // The analyte falls back to the test code when both its column and the name prefix
                // are empty.
                return new TestKey
                {
                    Code = code,
                    Method = method,
                    MethodName = methodName,
                    Analyte = analyte.Length > 0 ? analyte : code,
                    ShortName = Str(r, "QCTest_ShortName"),
                    ViName = viName,
                    Name = name
                };
            }

            /// <summary>
            /// The test code must match. A key without a method accepts every row of that code;
            /// otherwise the row's method, with the same Test_Name fallback as FromRow, must match.
            /// </summary>
            public bool Matches(DataRow r)
            {
                if (!SameKey(Str(r, "QCBio_Test"), Code)) return false;
                if (Method.Length == 0) return true;
                return SameKey(FromRow(r).Method, Method);
            }

            /// <summary>
            /// Equality and hashing both ignore case, so two keys that are equal also hash equally.
            /// </summary>
            public override bool Equals(object obj)
            {
                TestKey other = obj as TestKey;
                return other != null && SameKey(other.Code, Code) && SameKey(other.Method, Method);
            }

            public override int GetHashCode()
            {
                return Id.ToUpperInvariant().GetHashCode();
            }
        }

        /// <summary>
        /// A selected control serum with empty strings in place of null; BuildLevels filters rows
        /// by it and the combos display its Caption.
        /// </summary>
        private sealed class SerumKey
        {
            public SerumKey(string company, string serial, string name)
            {
                Company = company ?? "";
                Serial = serial ?? "";
                Name = name ?? "";
            }

            public string Company { get; private set; }
            public string Serial { get; private set; }
            public string Name { get; private set; }

            /// <summary>
            /// The name, or a generic serum label when the name is blank, followed by " · Lot:
            /// serial" when a serial exists.
            /// </summary>
            public string Caption
            {
                get
                {
                    string text = Name.Length > 0 ? Name : "سرم کنترل";
                    if (Serial.Length > 0) text += "  ·  Lot: " + Serial;
                    return text;
                }
            }

            /// <summary>
            /// The serial must match; the company is checked only when this key has one and the
            /// row's table has that column.
            /// </summary>
            public bool Matches(DataRow r)
            {
                if (!SameKey(Str(r, "QCBio_Serum"), Serial)) return false;
                return Company.Length == 0 || !r.Table.Columns.Contains("SerumControl_Company") || SameKey(Str(r, "SerumControl_Company"), Company);
            }
        }
        #endregion

        /// <summary>
        /// One chart panel per level (levels 1 to 3 and VI as level 4) with a header bar, a row of
        /// statistic chips and a Levey-Jennings chart; it also owns its level's serum combo.
        /// </summary>
        private sealed class LevelCard : Panel
        {
            /// <summary>
            /// LayoutCards never makes a stacked card shorter than this.
            /// </summary>
            public const int MinCardHeight = 380;

            private readonly int _level;
            private readonly Label _title;
            private readonly Label _subtitle;
            private readonly Panel _pill;
            private readonly Label _serumText;
            private readonly FlowLayoutPanel _stats;
            private readonly FigmaRoundedButton _expand;
            private readonly Color _accent;
            private readonly Color _accentBg;

            public FigmaLeveyJenningsChart Chart { get; private set; }
            public FigmaComboBox SerumCombo { get; private set; }
            /// <summary>
            /// Set by Bind and ShowEmpty; ApplyCardVisibility shows only cards with content.
            /// </summary>
            public bool HasContent { get; private set; }
            public event EventHandler ExpandClick;

            public LevelCard(int level)
            {
                _level = level;
                // Level 4 is the VI card: its caption is "VI" and it gets no serum combo.
                bool vi = level == 4;
                string caption = vi ? "VI" : "L" + level.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // The badge background and the accent colour are both chosen by the level caption.
                FigmaWindowsTheme.GetLevelBadgeColors(caption, out _accentBg, out _accent);

                Dock = DockStyle.Top;
                Height = MinCardHeight;
                BackColor = FigmaWindowsTheme.PageBg;
                // The 24 px bottom padding covers the 12 px strip OnPaint leaves transparent,
                // which separates stacked cards.
                Padding = new Padding(16, 12, 16, 24);
                RightToLeft = RightToLeft.No;
                DoubleBuffered = true;

                Panel itemBar = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.Transparent };

                // Narrow right-docked panel that paints the level badge.
                _pill = new Panel { Dock = DockStyle.Right, Width = 56, BackColor = Color.Transparent };
                _pill.Paint += (s, e) =>
                {
                    Rectangle badge = new Rectangle(4, 10, _pill.Width - 8, 28);
                    FigmaWindowsTheme.PaintRoundedFill(e.Graphics, badge, _accentBg, 14);
                    TextRenderer.DrawText(e.Graphics, caption, FigmaWindowsTheme.Font(9f, FontStyle.Bold), badge, _accent,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                };

                Panel titleHost = new Panel { Dock = DockStyle.Right, Width = 230, BackColor = Color.Transparent, Padding = new Padding(8, 2, 8, 0) };
                _title = new Label
                {
                    Dock = DockStyle.Top,
                    Height = 24,
                    Font = FigmaWindowsTheme.Font(10.5f, FontStyle.Bold),
                    AutoEllipsis = true
                };
                FigmaWindowsTheme.ApplyRtlLabel(_title);
                _title.ForeColor = FigmaWindowsTheme.TextPrimary;
                _subtitle = new Label
                {
                    Dock = DockStyle.Top,
                    Height = 18,
                    Font = FigmaWindowsTheme.Font(8.5f),
                    AutoEllipsis = true
                };
                FigmaWindowsTheme.ApplyRtlLabel(_subtitle);
                _subtitle.ForeColor = FigmaWindowsTheme.TextTertiary;
                titleHost.Controls.Add(_subtitle);
                titleHost.Controls.Add(_title);

                Panel serumHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(8, 4, 8, 4) };
                _serumText = new Label
                {
                    Dock = DockStyle.Fill,
                    Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Bold),
                    AutoEllipsis = true
                };
                FigmaWindowsTheme.ApplyRtlLabel(_serumText);
                _serumText.ForeColor = Darken(_accent, 0.8f);
                // The combo starts hidden; RefreshSerumSelector shows it only when the level has
                // more than one serum.
                if (!vi)
                {
                    SerumCombo = new FigmaComboBox { Dock = DockStyle.Right, Width = 380, Height = 40, Visible = false, AccentColor = _accent };
                    serumHost.Controls.Add(SerumCombo);
                }
                serumHost.Controls.Add(_serumText);

                // The button text toggles through the Expanded setter; clicks are forwarded as
                // ExpandClick with this card as sender.
                _expand = new FigmaRoundedButton
                {
                    Text = "بزرگ‌نمایی",
                    Dock = DockStyle.Left,
                    Width = 104,
                    CornerRadius = 8
                };
                ApplyTintedButton(_expand, Darken(_accent, 0.85f));
                _expand.Font = FigmaWindowsTheme.Font(9f);
                _expand.Click += (s, e) =>
                {
                    if (ExpandClick != null) ExpandClick(this, EventArgs.Empty);
                };

                Panel legend = new Panel { Dock = DockStyle.Left, Width = 230, BackColor = Color.Transparent };
                legend.Paint += PaintLegend;

                // Add order sets the docking: the pill is added last, so it sits rightmost, and
                // the expand button docks left before the legend; serumHost fills what remains in
                // the middle.
                itemBar.Controls.Add(serumHost);
                itemBar.Controls.Add(titleHost);
                itemBar.Controls.Add(legend);
                itemBar.Controls.Add(_expand);
                itemBar.Controls.Add(_pill);

                _stats = new FlowLayoutPanel
                {
                    Dock = DockStyle.Top,
                    Height = 58,
                    FlowDirection = FlowDirection.RightToLeft,
                    WrapContents = false,
                    AutoScroll = false,
                    BackColor = Color.Transparent,
                    Padding = new Padding(0, 4, 0, 4)
                };

                Chart = new FigmaLeveyJenningsChart { Dock = DockStyle.Fill, Accent = _accent };

                // The chart is added first, so it fills below the stats row and the header bar,
                // which dock above it.
                Controls.Add(Chart);
                Controls.Add(_stats);
                Controls.Add(itemBar);
            }

            /// <summary>
            /// Write-only; it changes only the button caption, while ApplyCardVisibility handles
            /// the docking.
            /// </summary>
            public bool Expanded
            {
                set { _expand.Text = value ? "نمایش همه" : "بزرگ‌نمایی"; }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                // کارت واقعی از بالا تا ناحیه چارت ادامه دارد؛ منطقه پایین عمداً شفاف است تا حاشیه کارت دیده نشود.
                Rectangle r = new Rectangle(0, 0, Width, Height - 12);
                // The card outline is drawn 12 px shorter than the control.
                FigmaWindowsTheme.PaintCard(e.Graphics, r, 12);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // A 4 px accent bar 6 px inside the right edge, inset 14 px at the top and bottom:
                // for a 380 px card the outline is 368 px and the bar 340 px.
                Rectangle bar = new Rectangle(r.Right - 6, r.Top + 14, 4, Math.Max(0, r.Height - 28));
                FigmaWindowsTheme.PaintRoundedFill(e.Graphics, bar, _accent, 2);
            }

            /// <summary>
            /// Draws three legend entries from left to right, each starting where LegendItem says
            /// the previous one ended.
            /// </summary>
            private static void PaintLegend(object sender, PaintEventArgs e)
            {
                Control host = (Control)sender;
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Font font = FigmaWindowsTheme.Font(8f);
                int x = 8;
                int cy = host.Height / 2;
                x = LegendItem(g, font, x, cy, FigmaLeveyJenningsChart.ChangedColor, true, "ویرایش‌شده");
                x = LegendItem(g, font, x, cy, FigmaWindowsTheme.Warning, false, "هشدار");
                LegendItem(g, font, x, cy, FigmaWindowsTheme.Error, false, "رد");
            }

            /// <summary>
            /// Draws a ring or a filled dot followed by text, and returns the next x. Starting at x
            /// 8 with 50 px of text, the next item starts at 8 + 16 + 50 + 12 = 86.
            /// </summary>
            private static int LegendItem(Graphics g, Font font, int x, int cy, Color color, bool ring, string text)
            {
                if (ring)
                {
                    using (Pen p = new Pen(color, 2f))
                    {
                        g.DrawEllipse(p, x, cy - 6, 12, 12);
                    }
                }
                else
                {
                    using (SolidBrush b = new SolidBrush(color))
                    {
                        g.FillEllipse(b, x + 1, cy - 5, 10, 10);
                    }
                }

                Size size = TextRenderer.MeasureText(text, font);
                TextRenderer.DrawText(g, text, font, new Point(x + 16, cy - size.Height / 2), FigmaWindowsTheme.TextTertiary);
                return x + 16 + size.Width + 12;
            }

            /// <summary>
            /// Clears content, statistics and the chart, and refreshes the serum selector.
            /// </summary>
            public void ShowEmpty()
            {
                HasContent = false;
                _stats.Controls.Clear();
                Chart.Clear("");
                RefreshSerumSelector();
            }

            /// <summary>
            /// The VI card shows a fixed label. Control cards show the combo only when it has more
            /// than one item, otherwise a label with the selected item's text, or nothing when no
            /// item is selected.
            /// </summary>
            public void RefreshSerumSelector()
            {
                if (SerumCombo == null)
                {
                    _serumText.Text = "Lordetro Intelligent";
                    return;
                }

                bool several = SerumCombo.Count > 1;
                SerumCombo.Visible = several;
                _serumText.Visible = !several;
                object item = SerumCombo.SelectedItem;
                _serumText.Text = item != null ? item.ToString() : "";
            }

            /// <summary>
            /// Fills the header, statistic chips and chart from a series. The statistics shown
            /// depend on the series' EffectiveBasis, and a series without statistics shows only a
            /// message in the chart area.
            /// </summary>
            public void Bind(QcReviewLevelSeries level, QcReviewBasis basis)
            {
                bool vi = level.IsVi;
                // A card with more than one serum stays visible even with no points, so the user
                // can still pick another serum.
                HasContent = level.Points.Count > 0 || (SerumCombo != null && SerumCombo.Count > 1);
                RefreshSerumSelector();
                _title.Text = vi ? "VI" : QcLevelDisplay.Format(_level);
                // The subtitle names the chosen basis for control levels; BasisTitles is indexed
                // by the basis cast to int.
                _subtitle.Text = vi ? "میانگین نتایج بیماران (میانگین و SD خودش)" : "مبنا: " + BasisTitles[(int)basis];

                _stats.SuspendLayout();
                _stats.Controls.Clear();
                // Chips appear only for computed series; the list is rebuilt from scratch on each
                // bind.
                if (level.IsComputed)
                {
                    AddStat("N", Theme.FigmaWindowsTheme.ToPersianDigits(level.Points.Count));
                    // In the kit basis the chips show the kit target, SD and limits plus the lab
                    // mean; other bases show the reference mean and SD, tagged when they come from
                    // fixed data.
                    if (!vi && level.EffectiveBasis == QcReviewBasis.Kit)
                    {
                        AddStat("Target", QcReviewStatistics.Format(level.Target));
                        AddStat("SD کیت", QcReviewStatistics.Format(level.KitSd));
                        AddStat("Min", QcReviewStatistics.Format(level.Min));
                        AddStat("Max", QcReviewStatistics.Format(level.Max));
                        AddStat("Mean", QcReviewStatistics.Format(level.LabMean));
                    }
                    else
                    {
                        string tag = level.EffectiveBasis == QcReviewBasis.FixedData ? " تثبیت‌شده" : "";
                        AddStat("Mean" + tag, QcReviewStatistics.Format(level.ReferenceMean));
                        AddStat("SD" + tag, QcReviewStatistics.Format(level.ReferenceSd));
                    }

                    // CV is shown for every level; bias, TAE, TEa and sigma only for control
                    // levels.
                    AddStat("CV %", QcReviewStatistics.Format(level.Cv));
                    if (!vi)
                    {
                        AddStat("Bias %", QcReviewStatistics.Format(level.MeanBias));
                        AddStat("TAE %", QcReviewStatistics.Format(level.Tae));
                        AddStat("TEa %", level.TEa > 0 ? QcReviewStatistics.Format(level.TEa) : "—");
                        // Sigma is shown only when both CV and TEa are positive; otherwise a dash.
                        AddStat("Sigma", level.Cv > 0 && level.TEa > 0 ? QcReviewStatistics.Format(level.Sigma) : "—");
                    }
                }

                _stats.ResumeLayout(true);

                if (!level.IsComputed)
                {
                    // With no points the card shows a "no results for this serum" text; otherwise
                    // the series' own Message explains why it was not computed.
                    string msg = level.Points.Count == 0 ? "برای این سرم کنترل در بازه انتخابی نتیجه‌ای ثبت نشده است." : level.Message;
                    Chart.Clear(msg);
                    return;
                }

                // Each chart point is plotted at its Z value and keeps the review point in Tag for
                // double-click editing.
                List<FigmaChartPoint> points = new List<FigmaChartPoint>();
                foreach (QcReviewPoint p in level.Points)
                {
                    points.Add(new FigmaChartPoint
                    {
                        Label = p.Date,
                        Y = p.Z,
                        Changed = p.Changed,
                        Severity = p.Severity,
                        Tooltip = Tooltip(p, vi),
                        Tag = p
                    });
                }

                // The reference mean and SD are passed with the points to the chart.
                Chart.SetData(points, level.ReferenceMean, level.ReferenceSd);
            }

            /// <summary>
            /// The tooltip holds the value, Z and date. Control levels insert bias before the date
            /// and add the run, the edited flag, any broken rules and the double-click hint.
            /// </summary>
            private static string Tooltip(QcReviewPoint p, bool vi)
            {
                List<string> lines = new List<string>
                {
                    (vi ? "میانگین VI: " : "مقدار: ") + QcReviewStatistics.Format(p.Value),
                    "Z: " + QcReviewStatistics.Format(p.Z),
                    "تاریخ: " + p.Date
                };
                if (!vi)
                {
                    // Inserted at index 2, between the Z line and the date line.
                    lines.Insert(2, "Bias: " + QcReviewStatistics.Format(p.Bias) + " %");
                    lines.Add("ران: " + p.Run);
                    if (p.Changed) lines.Add("این نتیجه ویرایش شده است");
                    if (p.Violations.Count > 0) lines.Add("قوانین: " + string.Join(" / ", p.Violations.Select(v => v.Caption).ToArray()));
                    if (p.CanEdit) lines.Add("دوبار کلیک: ویرایش نتیجه");
                }

                return string.Join(Environment.NewLine, lines.ToArray());
            }

            /// <summary>
            /// Adds a chip tinted with this card's accent; chips flow right to left in the stats
            /// row.
            /// </summary>
            private void AddStat(string caption, string value)
            {
                _stats.Controls.Add(new StatChip(caption, value, _accent));
            }
        }

        /// <summary>
        /// نمایش مقدار ثابت در یک جا با زمینه رنگی یکدست.
        /// </summary>
        private sealed class TintedValue : Control
        {
            private readonly Color _accent;
            public TintedValue(string text, Color accent)
            {
                Text = text ?? "";
                _accent = accent;
                Height = 40;
                // User-painted with transparency support, so OnPaint can draw the parent's
                // background behind the rounded corners.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Color.Transparent;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                // The parent background is painted first, so the corners outside the rounded
                // rectangle match what is behind the control.
                FigmaWindowsTheme.FillParent(e.Graphics, this);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
                FigmaWindowsTheme.PaintRoundedFill(e.Graphics, r, FigmaWindowsTheme.Tint(_accent, 0.08f), 12, FigmaWindowsTheme.Tint(_accent, 0.4f));
                // Bold text in the darkened accent, right-aligned with 12 px side margins and cut
                // with an ellipsis when too long.
                TextRenderer.DrawText(e.Graphics, Text, FigmaWindowsTheme.Font(10f, FontStyle.Bold),
                    new Rectangle(12, 0, Width - 24, Height), Darken(_accent, 0.85f),
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.RightToLeft | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// نمایش مقدار یک پارامتر تست در یک زمینه رنگی واحد.
        /// </summary>
        private sealed class InfoChip : Control
        {
            /// <summary>
            /// Both fonts are shared by all chips; the constructor measures with them and OnPaint
            /// draws with them.
            /// </summary>
            private static readonly Font CaptionFont = FigmaWindowsTheme.Font(8f);
            private static readonly Font ValueFont = FigmaWindowsTheme.Font(8.5f, FontStyle.Bold);
            private readonly string _caption;
            private readonly string _value;
            private readonly int _captionWidth;

            public InfoChip(string caption, string value)
            {
                // A colon is appended to the caption, and a blank value shows as a dash.
                _caption = caption + ":";
                _value = string.IsNullOrWhiteSpace(value) ? "—" : value;
                _captionWidth = TextRenderer.MeasureText(_caption, CaptionFont).Width;
                int valueWidth = TextRenderer.MeasureText(_value, ValueFont).Width;
                // The width is the caption and value widths plus 22: 40 px and 60 px give a 122 ×
                // 26 chip.
                Size = new Size(_captionWidth + valueWidth + 22, 26);
                Margin = new Padding(0, 2, 6, 0);
                SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Color.Transparent;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                FigmaWindowsTheme.FillParent(e.Graphics, this);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
                FigmaWindowsTheme.PaintRoundedFill(e.Graphics, r, FigmaWindowsTheme.Tint(TestAccent, 0.07f), 13, FigmaWindowsTheme.Tint(TestAccent, 0.3f));

                // The caption is right-aligned 8 px from the right edge; the value gets the space
                // from x 6 up to 8 px left of the caption.
                Rectangle captionRect = new Rectangle(Width - 8 - _captionWidth, 0, _captionWidth, Height);
                TextRenderer.DrawText(e.Graphics, _caption, CaptionFont, captionRect, Darken(TestAccent, 0.85f),
                    TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.RightToLeft | TextFormatFlags.VerticalCenter);

                Rectangle valueRect = new Rectangle(6, 0, captionRect.Left - 8, Height);
                TextRenderer.DrawText(e.Graphics, _value, ValueFont, valueRect, FigmaWindowsTheme.TextPrimary,
                    TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// Fixed 104 × 48 chip with a small bold caption row on top and a larger value row below,
        /// both centred.
        /// </summary>
        private sealed class StatChip : Panel
        {
            private readonly string _caption;
            private readonly string _value;
            private readonly Color _accent;

            public StatChip(string caption, string value, Color accent)
            {
                _caption = caption;
                _value = value;
                _accent = accent;
                Size = new Size(104, 48);
                Margin = new Padding(0, 0, 8, 0);
                BackColor = Color.Transparent;
                DoubleBuffered = true;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                FigmaWindowsTheme.FillParent(e.Graphics, this);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
                // The rounded rectangle uses a 7% tint of the card accent with a 28% tinted
                // border, after the parent background has been painted.
                FigmaWindowsTheme.PaintRoundedFill(e.Graphics, r, FigmaWindowsTheme.Tint(_accent, 0.07f), 8, FigmaWindowsTheme.Tint(_accent, 0.28f));
                // Caption row at y 4 with a height of 18; the value row follows at y 22 with a
                // height of 22.
                TextRenderer.DrawText(e.Graphics, _caption, FigmaWindowsTheme.Font(7.5f, FontStyle.Bold),
                    new Rectangle(6, 4, Width - 12, 18), Darken(_accent, 0.85f),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.RightToLeft | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(e.Graphics, _value, FigmaWindowsTheme.Font(10f, FontStyle.Bold),
                    new Rectangle(6, 22, Width - 12, 22), FigmaWindowsTheme.TextPrimary,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
    }
}
