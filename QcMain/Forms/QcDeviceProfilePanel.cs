/*
 * Shows one instrument's quality-control profile as a full-page panel with three tabs: controls,
 * trained workers and LIS test mappings. All three tabs share one grid. ReloadAll fills three
 * in-memory lists from the stores and the Facad worker query, and BindCurrent rebuilds the grid's
 * columns and rows for the selected tab, filtered by the search text and, on the control and LIS
 * tabs, by the active/inactive menu. Switching tabs relabels and resizes the add button, swaps the
 * search cue and shows the LIS banner and mapping button only on the third tab. Adding, editing
 * and deleting go through modal dialogs gated by QcSessionAccess.CanManageDeviceProfile;
 * successful control, worker or mapping dialogs and deletes reload the lists, while the LIS
 * settings dialog only refreshes the banner.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Models;
using QcMain.Services;
using QcMain.Theme;

namespace QcMain.Forms
{
    /// <summary>Full-page device profile — tabs (controls / workers / LIS) browse mode.</summary>
    public class QcDeviceProfilePanel : UserControl
    {
        /// <summary>
        /// Set once in the constructor; its InstrumentCode keys every store and Facad lookup, and
        /// its InstrumentName goes into the title and the worker dialog.
        /// </summary>
        private readonly QcDeviceSummary _device;
        private FigmaSegmentTabs _tabs;
        private FigmaRoundedButton _btnAdd, _btnLisMap;
        private Panel _lisBanner;
        private Label _lisBannerText;
        private FigmaSearchField _search;
        private FigmaFilterButton _filter;
        private DataGridView _grid;
        private Label _empty;
        /// <summary>
        /// Three states: null shows all rows, true only active rows, false only inactive rows.
        /// BindControls and BindLis apply it; BindWorkers ignores it.
        /// </summary>
        private bool? _activeFilter;
        /// <summary>
        /// These caches are replaced wholesale by ReloadAll, so search and filter changes re-filter
        /// memory instead of querying the stores again.
        /// </summary>
        private List<QcIControlRow> _controls = new List<QcIControlRow>();
        private List<QcIWorkerRow> _workers = new List<QcIWorkerRow>();
        private List<QcILisRow> _lis = new List<QcILisRow>();
        /// <summary>
        /// The controls tab is index 0, and the LIS tab is compared as the literal 2 throughout the
        /// panel.
        /// </summary>
        private const int WorkersTab = 1;

        public event EventHandler BackRequested;

        /// <summary>
        /// BuildUi must run first, because ApplyManagePermissions and ReloadAll (through
        /// BindCurrent) dereference _grid, _empty, _tabs and _btnAdd.
        /// </summary>
        public QcDeviceProfilePanel(QcDeviceSummary device)
        {
            _device = device;
            Dock = DockStyle.Fill;
            BackColor = Color.White;
            RightToLeft = RightToLeft.No;
            Padding = new Padding(0, 4, 0, 0);
            BuildUi();
            ApplyManagePermissions();
            ReloadAll();
        }

        /// <summary>
        /// Returns false while _tabs is still null, so calls made during construction behave as if
        /// the controls tab were selected.
        /// </summary>
        private bool IsWorkersTab
        {
            get { return _tabs != null && _tabs.SelectedIndex == WorkersTab; }
        }

        /// <summary>
        /// Re-applies the permission to the add button and the grid's edit and delete keys.
        /// Removing both handlers before adding them back keeps repeated calls from stacking
        /// duplicate subscriptions, including the pair BuildGridHost already attached.
        /// </summary>
        private void ApplyManagePermissions()
        {
            bool canManage = QcSessionAccess.CanManageDeviceProfile;
            if (_btnAdd != null)
                _btnAdd.Visible = canManage && !IsWorkersTab;
            if (_grid != null)
            {
                _grid.CellDoubleClick -= Grid_CellDoubleClick;
                _grid.KeyDown -= Grid_KeyDown;
                if (canManage)
                {
                    _grid.CellDoubleClick += Grid_CellDoubleClick;
                    _grid.KeyDown += Grid_KeyDown;
                }
            }
            // The add button's parent is the toolbar panel, and changing its visibility shifts the
            // other toolbar items, so the toolbar is laid out again; before the button is parented
            // this step is skipped.
            if (_btnAdd != null && _btnAdd.Parent is Panel tb)
                LayoutToolbar(tb);
        }

        private void Grid_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // RowIndex is -1 for the column header, so double-clicking a header does not open an
            // editor.
            if (e.RowIndex >= 0)
                EditCurrent();
        }

        private void Grid_KeyDown(object sender, KeyEventArgs e)
        {
            // Delete and Return are marked handled so the grid does not also act on them; no other
            // key is intercepted.
            if (e.KeyCode == Keys.Delete)
            {
                e.Handled = true;
                DeleteCurrent();
                return;
            }
            if (e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                EditCurrent();
            }
        }

        /// <summary>
        /// The fill host is added first and the top-docked parts in reverse order, so WinForms
        /// docking stacks header, tabs and toolbar from the top down and gives the grid host the
        /// remaining space.
        /// </summary>
        private void BuildUi()
        {
            var header = BuildHeader();
            // The order of these labels must match the indexes used elsewhere: WorkersTab is 1 and
            // the LIS tab is 2.
            _tabs = new FigmaSegmentTabs(new[] { "کنترل\u200Cهای این دستگاه", "کاربران آموزش\u200Cدیده", "تنظیمات LIS" });
            _tabs.SelectedIndexChanged += (s, e) => OnTabChanged();
            var toolbar = BuildToolbar();
            var gridHost = BuildGridHost();

            Controls.Add(gridHost);
            Controls.Add(toolbar);
            Controls.Add(_tabs);
            Controls.Add(header);
        }

        private Panel BuildHeader()
        {
            // A height of 108 fits the back button at y 4 (40 high), the title at y 50 (36 high)
            // and the subtitle at y 84 (22 high), which ends at 106.
            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 108,
                RightToLeft = RightToLeft.No,
                Padding = new Padding(0, 4, 0, 0)
            };

            var back = new FigmaRoundedButton
            {
                Text = "بازگشت به صفحه اصلی",
                Height = 40,
                CornerRadius = 12,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            // The theme helper runs first, and the size, font, colours and radius are assigned
            // again afterwards so these values win over whatever the helper sets.
            FigmaWindowsTheme.ApplyTintedOutlineButton(back, FigmaWindowsTheme.Primary);
            back.Height = 40;
            back.Font = FigmaWindowsTheme.Font(10F, FontStyle.Bold);
            back.ForeColor = FigmaWindowsTheme.Primary;
            back.BackColor = FigmaWindowsTheme.Paper;
            back.CornerRadius = 12;
            // The width is the measured text width plus 28 px, but at least 160; text measuring
            // 150 px gives 178.
            back.Width = Math.Max(160, TextRenderer.MeasureText(back.Text, back.Font,
                Size.Empty, TextFormatFlags.NoPadding).Width + 28);
            // Raises BackRequested only when something has subscribed to it.
            back.Click += (s, e) => { if (BackRequested != null) BackRequested(this, EventArgs.Empty); };

            var title = new Label
            {
                AutoSize = false,
                Height = 36,
                Font = FigmaWindowsTheme.Font(16F, FontStyle.Bold),
                ForeColor = FigmaWindowsTheme.TextPrimary,
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(title);
            title.Text = "پروفایل کنترل کیفیت  " + _device.InstrumentName;
            var sub = new Label
            {
                AutoSize = false,
                Height = 22,
                Font = FigmaWindowsTheme.Font(9F, FontStyle.Regular),
                ForeColor = FigmaWindowsTheme.TextSecondary,
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(sub);
            sub.Text = "کنترل\u200Cها، کاربران آموزش\u200Cدیده و دریافت LIS این دستگاه";

            header.Controls.Add(sub);
            header.Controls.Add(title);
            header.Controls.Add(back);
            header.Resize += (s, e) =>
            {
                // The back button is pinned to the right edge, clamped at x 0 when the header is
                // narrower than the button; the title and subtitle span the full width and draw
                // right-to-left.
                back.Location = new Point(Math.Max(0, header.Width - back.Width), 4);
                title.SetBounds(0, 50, header.Width, 36);
                sub.SetBounds(0, 84, header.Width, 22);
            };
            return header;
        }

        private Panel BuildToolbar()
        {
            // With a 68 px toolbar and 52 px buttons, LayoutToolbar centres the row at top = (68 -
            // 52) / 2 = 8.
            var toolbar = new Panel { Height = 68, Dock = DockStyle.Top, RightToLeft = RightToLeft.No,
                Padding = new Padding(0, 8, 0, 8) };
            _btnAdd = new FigmaRoundedButton
            {
                Text = "افزودن کنترل",
                Height = 52,
                Location = new Point(0, 8),
                CornerRadius = 12,
                GlyphSize = 18,
                GlyphGap = 4
            };
            // As with the back button, the properties assigned after ApplyPrimaryButton override
            // the theme defaults.
            FigmaWindowsTheme.ApplyPrimaryButton(_btnAdd);
            _btnAdd.Height = 52;
            _btnAdd.CornerRadius = 12;
            _btnAdd.BackColor = FigmaWindowsTheme.Primary;
            _btnAdd.ForeColor = Color.White;
            _btnAdd.HoverBackColor = ControlPaint.Light(FigmaWindowsTheme.Primary);
            _btnAdd.Font = FigmaWindowsTheme.Font(10F, FontStyle.Bold);
            _btnAdd.GlyphSize = 18;
            _btnAdd.GlyphGap = 4;
            // Attaching the glyph sets GlyphGap to 8, replacing the 4 set just above. The width is
            // taken after this so that PreferredGlyphWidth sees the glyph, with 140 as the
            // minimum.
            ApplyAddControlGlyph(showPlus: true);
            _btnAdd.Width = Math.Max(140, _btnAdd.PreferredGlyphWidth(14));
            _btnAdd.Click += (s, e) => OpenAdd();

            _btnLisMap = new FigmaRoundedButton
            {
                Text = "نگاشت تست",
                Width = 140,
                Height = 52,
                Visible = false,
                CornerRadius = 12,
                Font = FigmaWindowsTheme.Font(10F, FontStyle.Bold)
            };
            FigmaWindowsTheme.ApplyTintedOutlineButton(_btnLisMap, FigmaWindowsTheme.Primary);
            _btnLisMap.Height = 52;
            _btnLisMap.Font = FigmaWindowsTheme.Font(10F, FontStyle.Bold);
            _btnLisMap.ForeColor = FigmaWindowsTheme.Primary;
            _btnLisMap.BackColor = FigmaWindowsTheme.Paper;
            _btnLisMap.CornerRadius = 12;
            // Passing null opens the mapping dialog for a new mapping rather than for an existing
            // row.
            _btnLisMap.Click += (s, e) => OpenLisMap(null);

            _search = new FigmaSearchField
            {
                Width = 320,
                Height = 52,
                Cue = "جستجوی نوع کنترل..."
            };
            // Every keystroke rebinds the grid from the cached lists.
            _search.TextChanged += (s, e) => BindCurrent();
            
            _filter = new FigmaFilterButton();
            // The filter button is at least 120 px wide, or its preferred content width if that is
            // larger.
            _filter.Size = new Size(Math.Max(120, _filter.PreferredContentWidth()), 52);
            _filter.Click += (s, e) => ShowFilterMenu();

            toolbar.Controls.Add(_btnAdd);
            toolbar.Controls.Add(_btnLisMap);
            toolbar.Controls.Add(_filter);
            toolbar.Controls.Add(_search);
            toolbar.Resize += (s, e) => LayoutToolbar(toolbar);
            // Lays the toolbar out once now, as well as on every later resize.
            LayoutToolbar(toolbar);
            return toolbar;
        }

        /// <summary>
        /// The LIS tab passes false and shows a text-only button; the other tabs pass true and get
        /// a plus icon.
        /// </summary>
        private void ApplyAddControlGlyph(bool showPlus)
        {
            if (_btnAdd == null)
                return;
            if (!showPlus)
            {
                _btnAdd.Glyph = null;
                _btnAdd.Invalidate();
                return;
            }

            // Both asset keys are invalidated before fetching. The trimmed image is tried first,
            // then the untrimmed one, and DrawRoundedPlus is the fallback when neither is found.
            FigmaAssets.Invalidate("icon-plus-white");
            FigmaAssets.Invalidate("icon-plus-white#trim");
            Image plus = FigmaAssets.GetTrimmed("icon-plus-white") ?? FigmaAssets.Get("icon-plus-white");
            _btnAdd.GlyphSize = 18;
            _btnAdd.GlyphGap = 8;
            if (plus != null)
                _btnAdd.Glyph = (g, r, c) => FigmaAssets.DrawFitted(g, plus, r);
            else
                _btnAdd.Glyph = (g, r, c) => DrawRoundedPlus(g, r, Color.White);
            _btnAdd.Invalidate();
        }

        /// <summary>
        /// The stroke is 18% of the smaller side, with 2.2 as the minimum, and each arm is 32% of
        /// that side. For an 18x18 rectangle the stroke is 3.24 and the arms reach 5.76 either side
        /// of the centre at (9, 9).
        /// </summary>
        private static void DrawRoundedPlus(Graphics g, Rectangle r, Color color)
        {
            float t = Math.Max(2.2f, Math.Min(r.Width, r.Height) * 0.18f);
            float cx = r.X + (r.Width / 2f), cy = r.Y + (r.Height / 2f);
            float arm = Math.Min(r.Width, r.Height) * 0.32f;
            using (Pen pen = new Pen(color, t))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                g.DrawLine(pen, cx - arm, cy, cx + arm, cy);
                g.DrawLine(pen, cx, cy - arm, cx, cy + arm);
            }
        }

        /// <summary>
        /// Lays out from the left: the add button at x 0, the mapping button 8 px after it, the
        /// search field against the right edge and the filter button 8 px left of the search field.
        /// A hidden button takes no space.
        /// </summary>
        private void LayoutToolbar(Panel toolbar)
        {
            if (toolbar == null || _search == null || _filter == null) return;
            // Falls back to 52 as the button height when there is no add button; the vertical
            // offset is clamped at 0 for short toolbars.
            int top = Math.Max(0, (toolbar.Height - (_btnAdd != null ? _btnAdd.Height : 52)) / 2);
            int x = 0;
            if (_btnAdd != null && _btnAdd.Visible)
            {
                _btnAdd.Location = new Point(0, top);
                x = _btnAdd.Right;
            }
            if (_btnLisMap != null && _btnLisMap.Visible)
            {
                _btnLisMap.Location = new Point(x + 8, top);
                x = _btnLisMap.Right;
            }
            // For a 1000 px toolbar with a visible 140 px add button, x is 140, searchLeft =
            // max(156, 680) = 680 and the filter is placed at max(148, 680 - 8 - 120) = 552.
            int searchLeft = Math.Max(x + 16, toolbar.Width - _search.Width);
            _search.Location = new Point(searchLeft, top);
            _filter.Location = new Point(Math.Max(x + 8, searchLeft - 8 - _filter.Width), top);
        }

        private void ShowFilterMenu()
        {
            // A new menu is built on each click so the check marks reflect the current
            // _activeFilter.
            var menu = new ContextMenuStrip
            {
                RightToLeft = RightToLeft.Yes,
                Font = FigmaWindowsTheme.Font(9.5F, FontStyle.Regular),
                Items = {
                    FilterItem("همه", null),
                    FilterItem("فعال", true),
                    FilterItem("غیرفعال", false)
                }
            };
            // Opens just below the filter button.
            menu.Show(_filter, new Point(0, _filter.Height));
        }

        private ToolStripMenuItem FilterItem(string title, bool? value)
        {
            // The item whose value equals the current filter is checked; null equals null, so the
            // first item is checked when no filter is set.
            var item = new ToolStripMenuItem(title) { Checked = _activeFilter == value };
            item.Click += (s, e) =>
            {
                _activeFilter = value;
                if (_filter != null)
                    _filter.FilterActive = value.HasValue;
                BindCurrent();
            };
            return item;
        }

        private Panel BuildGridHost()
        {
            // The edit and delete handlers are attached here when the user may manage the profile;
            // ApplyManagePermissions later removes and re-adds them, leaving one subscription of
            // each.
            _grid = new DataGridView();
            if (QcSessionAccess.CanManageDeviceProfile)
            {
                _grid.CellDoubleClick += Grid_CellDoubleClick;
                _grid.KeyDown += Grid_KeyDown;
            }
            _empty = new Label
            {
                Dock = DockStyle.Fill,
                Visible = false,
                Font = FigmaWindowsTheme.Font(10F, FontStyle.Regular),
                ForeColor = FigmaWindowsTheme.TextDisabled,
                RightToLeft = RightToLeft.Yes,
                Padding = new Padding(16),
                BackColor = FigmaWindowsTheme.Paper
            };
            FigmaWindowsTheme.ApplyRtlLabel(_empty);

            // The empty-state label goes into the same wrapper panel as the grid and is brought to
            // the front, so it covers the grid whenever it is shown.
            var gridPanel = FigmaTableGrid.Wrap(_grid);
            gridPanel.Controls.Add(_empty);
            _empty.BringToFront();

            // The fill wrapper is added before the top-docked banner, so the banner sits above the
            // grid.
            var host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 16, 0, 0), BackColor = Color.White };
            _lisBannerText = new Label
            {
                Dock = DockStyle.Fill,
                Font = FigmaWindowsTheme.Font(9F, FontStyle.Regular),
                ForeColor = FigmaWindowsTheme.TextSecondary,
                RightToLeft = RightToLeft.Yes,
                Padding = new Padding(12, 8, 12, 8)
            };
            FigmaWindowsTheme.ApplyRtlLabel(_lisBannerText);
            // The right padding of 5 keeps the banner text clear of the 4 px accent strip drawn by
            // the Paint handler.
            _lisBanner = new Panel
            {
                Dock = DockStyle.Top,
                Height = 44,
                Visible = false,
                BackColor = FigmaWindowsTheme.NavActiveBg,
                RightToLeft = RightToLeft.No,
                Padding = new Padding(1, 1, 5, 1)
            };
            // The border colour comes from Tag, which RefreshLisBanner sets, with Border as the
            // fallback before the first refresh. The handler draws a 1 px outline and fills a 4 px
            // strip along the right edge.
            _lisBanner.Paint += (s, e) =>
            {
                Color borderColor = _lisBanner.Tag is Color ? (Color)_lisBanner.Tag : FigmaWindowsTheme.Border;
                using (var pen = new Pen(borderColor))
                    e.Graphics.DrawRectangle(pen, 0, 0, _lisBanner.Width - 1, _lisBanner.Height - 1);
                using (var accent = new SolidBrush(borderColor))
                    e.Graphics.FillRectangle(accent, _lisBanner.Width - 4, 0, 4, _lisBanner.Height);
            };
            _lisBanner.Controls.Add(_lisBannerText);

            host.Controls.Add(gridPanel);
            host.Controls.Add(_lisBanner);
            return host;
        }

        /// <summary>
        /// Each case sets the add button's text, its glyph and the search cue; any index other than
        /// 1 or 2 falls to the controls settings.
        /// </summary>
        private void OnTabChanged()
        {
            switch (_tabs.SelectedIndex)
            {
                case WorkersTab:
                    _btnAdd.Text = "افزودن کاربر";
                    ApplyAddControlGlyph(showPlus: true);
                    _search.Cue = "جستجوی نام یا کد پرسنل...";
                    break;
                case 2:
                    _btnAdd.Text = "تنظیمات دریافت";
                    ApplyAddControlGlyph(showPlus: false);
                    _search.Cue = "جستجوی تست یا کد LIS...";
                    break;
                default:
                    _btnAdd.Text = "افزودن کنترل";
                    ApplyAddControlGlyph(showPlus: true);
                    _search.Cue = "جستجوی نوع کنترل...";
                    break;
            }
            // On the workers tab the add button is hidden whatever the user's permission; the
            // mapping button appears only on the LIS tab and only for users who may manage the
            // profile.
            _btnAdd.Visible = QcSessionAccess.CanManageDeviceProfile && !IsWorkersTab;
            if (_btnLisMap != null)
                _btnLisMap.Visible = _tabs.SelectedIndex == 2 && QcSessionAccess.CanManageDeviceProfile;
            if (_lisBanner != null)
                _lisBanner.Visible = _tabs.SelectedIndex == 2;
            // The banner is read again from the profile store each time the LIS tab is selected.
            if (_tabs.SelectedIndex == 2)
                RefreshLisBanner();

            // The width is recomputed for the new text. With a glyph it uses PreferredGlyphWidth;
            // without one it uses the measured text plus 28. Either way the minimum is 140.
            _btnAdd.Height = 52;
            if (_btnAdd.Glyph != null)
                _btnAdd.Width = Math.Max(140, _btnAdd.PreferredGlyphWidth(14));
            else
                _btnAdd.Width = Math.Max(140, TextRenderer.MeasureText(_btnAdd.Text, _btnAdd.Font).Width + 28);
            // The visibility and width of the buttons changed, so the toolbar is laid out again
            // before the grid is rebound.
            if (_btnAdd.Parent != null)
                LayoutToolbar(_btnAdd.Parent as Panel);
            BindCurrent();
        }

        /// <summary>
        /// Public so that owners can force a refresh. It replaces all three caches, rebinds the
        /// grid and refreshes the banner only while the LIS tab is selected.
        /// </summary>
        public void ReloadAll()
        {
            _controls = new List<QcIControlRow>(QcIControlStore.GetForInstrument(_device.InstrumentCode));
            _workers = LoadWorkers();
            _lis = new List<QcILisRow>(QcILisStore.GetForInstrument(_device.InstrumentCode));
            BindCurrent();
            if (_tabs != null && _tabs.SelectedIndex == 2)
                RefreshLisBanner();
        }

        /// <summary>
        /// Reads the first table of the DataSet that Facad returns for this instrument; an empty or
        /// missing result gives an empty list. If an exception occurs, the rows added before it are
        /// returned.
        /// </summary>
        private List<QcIWorkerRow> LoadWorkers()
        {
            var list = new List<QcIWorkerRow>();
            try
            {
                DataSet ds = Facad.Facad.IWorkerGetInsWorkerList(_device.InstrumentCode);
                if (ds == null || ds.Tables.Count == 0)
                    return list;
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    list.Add(new QcIWorkerRow
                    {
                        Code = Col(row, "IWorker_Code"),
                        PersonelCode = Col(row, "IWorker_PersonelCode"),
                        PersonelName = Col(row, "PersonelName"),
                        UserType = Col(row, "IWorker_ISMaster"),
                        StartDate = Col(row, "IWorker_StartDate"),
                        EndDate = Col(row, "IWorker_EndDate")
                    });
                }
            }
            catch { /* ignore */ }
            return list;
        }

        /// <summary>
        /// Returns an empty string for a null row, a missing column or DBNull, so a changed query
        /// shape blanks fields instead of throwing; any other value goes through Convert.ToString.
        /// </summary>
        private static string Col(DataRow row, string name)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(name) || row[name] == DBNull.Value)
                return string.Empty;
            return Convert.ToString(row[name]) ?? string.Empty;
        }

        /// <summary>
        /// Trims the search text, so a search of only spaces counts as empty and matches every row.
        /// </summary>
        private string Query()
        {
            return (_search != null ? _search.Text : string.Empty).Trim();
        }

        /// <summary>
        /// The data source is detached and the columns cleared before each bind, so columns from
        /// the previous tab do not survive. With AutoGenerateColumns off, only the explicitly added
        /// columns appear.
        /// </summary>
        private void BindCurrent()
        {
            _grid.DataSource = null;
            _grid.Columns.Clear();
            _grid.AutoGenerateColumns = false;
            int tab = _tabs != null ? _tabs.SelectedIndex : 0;
            string q = Query();
            int count;
            if (tab == WorkersTab)
                count = BindWorkers(q);
            else if (tab == 2)
                count = BindLis(q);
            else
                count = BindControls(q);

            // The message depends only on the tab, so it shows both when the tab has no rows and
            // when search or the filter hides all of them.
            bool empty = count == 0;
            _empty.Visible = empty;
            _grid.Visible = true;
            FigmaTableGrid.ClearAutoSelection(_grid);
            if (empty)
            {
                if (tab == WorkersTab)
                    _empty.Text = "کاربر آموزش\u200Cدیده\u200Cای برای این دستگاه ثبت نشده است.";
                else if (tab == 2)
                    _empty.Text = "نگاشت تستی برای این دستگاه ثبت نشده است. دریافت LIS از «تنظیمات دریافت» تنظیم می\u200Cشود.";
                else
                    _empty.Text = "کنترلی برای این دستگاه ثبت نشده است.";
            }
        }

        /// <summary>
        /// The search is a case-insensitive substring match on the row's fields joined by spaces;
        /// because of that, a query such as "A B" can match across the end of one field and the
        /// start of the next. The active filter is checked only after a row passes the search.
        /// </summary>
        private int BindControls(string q)
        {
            var data = new List<QcIControlRow>();
            foreach (var row in _controls)
            {
                if (string.IsNullOrEmpty(q)
                    || (row.DisplayTitle + " " + row.KindTitle + " " + row.NoteText + " " + row.Executor + " " + row.IntervalDisplay)
                        .IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (_activeFilter.HasValue && row.Active != _activeFilter.Value)
                        continue;
                    data.Add(row);
                }
            }
            // The width weights of the six columns add up to 100; the workers and LIS tabs also
            // total 100.
            _grid.Columns.Add(FigmaTableGrid.Column("DisplayTitle", "نوع", 18));
            _grid.Columns.Add(FigmaTableGrid.Column("NoteText", "توضیحات", 18));
            _grid.Columns.Add(FigmaTableGrid.Column("ActiveText", "وضعیت", 16, "status"));
            _grid.Columns.Add(FigmaTableGrid.Column("IntervalDisplay", "تناوب", 12));
            _grid.Columns.Add(FigmaTableGrid.Column("LevelText", "سطح", 18, "level"));
            _grid.Columns.Add(FigmaTableGrid.Column("Executor", "اجرا توسط", 14));
            _grid.DataSource = data;
            return data.Count;
        }

        /// <summary>
        /// Matches the query against name, personnel code and user type; the active filter does not
        /// apply to workers.
        /// </summary>
        private int BindWorkers(string q)
        {
            var data = new List<QcIWorkerRow>();
            foreach (var row in _workers)
            {
                if (string.IsNullOrEmpty(q)
                    || (row.PersonelName + " " + row.PersonelCode + " " + row.UserType)
                        .IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                    data.Add(row);
            }
            _grid.Columns.Add(FigmaTableGrid.Column("PersonelName", "نام", 28));
            _grid.Columns.Add(FigmaTableGrid.Column("PersonelCode", "کد پرسنل", 18));
            _grid.Columns.Add(FigmaTableGrid.Column("UserType", "نوع", 18));
            _grid.Columns.Add(FigmaTableGrid.Column("StartDate", "شروع", 18));
            _grid.Columns.Add(FigmaTableGrid.Column("EndDate", "پایان", 18));
            _grid.DataSource = data;
            return data.Count;
        }

        private int BindLis(string q)
        {
            var data = new List<QcILisRow>();
            foreach (var row in _lis)
            {
                if (string.IsNullOrEmpty(q)
                    || (row.TestName + " " + row.TestCode + " " + row.LisCode + " " + row.NoteText)
                        .IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (_activeFilter.HasValue && row.Active != _activeFilter.Value) continue;
                    data.Add(row);
                }
            }
            _grid.Columns.Add(FigmaTableGrid.Column("TestName", "تست", 26));
            _grid.Columns.Add(FigmaTableGrid.Column("TestCode", "کد تست", 16));
            _grid.Columns.Add(FigmaTableGrid.Column("LisCode", "کد LIS", 16));
            _grid.Columns.Add(FigmaTableGrid.Column("Unit", "واحد", 12));
            _grid.Columns.Add(FigmaTableGrid.Column("ActiveText", "وضعیت", 12, "status"));
            _grid.Columns.Add(FigmaTableGrid.Column("NoteText", "توضیحات", 18));
            _grid.DataSource = data;
            return data.Count;
        }

        /// <summary>
        /// Returns at once on the workers tab. Otherwise a user without manage rights gets a
        /// message box, the LIS tab opens the receive-settings dialog rather than a mapping dialog,
        /// and the controls tab opens QcAddControlForm with null for a new control.
        /// </summary>
        private void OpenAdd()
        {
            if (IsWorkersTab) return;
            if (!QcSessionAccess.CanManageDeviceProfile)
            {
                MessageBox.Show(FindForm(),
                    "فقط مدیر سازمان می\u200Cتواند کنترل، کاربر یا تنظیمات LIS اضافه کند.",
                    "دسترسی", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            int tab = _tabs.SelectedIndex;
            if (tab == WorkersTab)
            {
                using (var dlg = new QcAddWorkerForm(_device.InstrumentCode, _device.InstrumentName, null))
                {
                    if (dlg.ShowDialog(FindForm()) == DialogResult.OK)
                        ReloadAll();
                }
            }
            else if (tab == 2)
            {
                OpenLisSettings();
            }
            else
            {
                using (var dlg = new QcAddControlForm(_device, null))
                {
                    if (dlg.ShowDialog(FindForm()) == DialogResult.OK)
                        ReloadAll();
                }
            }
        }

        /// <summary>
        /// Saving these settings changes only the banner, so OK refreshes the banner without
        /// reloading the lists.
        /// </summary>
        private void OpenLisSettings()
        {
            using (var dlg = new QcLisSettingsForm(_device))
            {
                if (dlg.ShowDialog(FindForm()) == DialogResult.OK)
                    RefreshLisBanner();
            }
        }

        /// <summary>
        /// Used with null from the mapping button and reloads all lists when the dialog returns OK.
        /// </summary>
        private void OpenLisMap(QcILisRow existing)
        {
            using (var dlg = new QcAddLisForm(_device, existing))
            {
                if (dlg.ShowDialog(FindForm()) == DialogResult.OK)
                    ReloadAll();
            }
        }

        /// <summary>
        /// Chooses the success or warning look. Tag carries the border colour that the banner's
        /// Paint handler reads, the label takes the panel's back colour so it blends in, and
        /// Invalidate repaints the border in the new colour.
        /// </summary>
        private void RefreshLisBanner()
        {
            if (_lisBannerText == null || _device == null)
                return;
            // The profile counts as saved only when it exists and its Active flag is set.
            var profile = QcLisProfileStore.Find(_device.InstrumentCode);
            if (profile != null && profile.Active)
            {
                _lisBannerText.Text = "✓  تنظیمات دریافت LIS ذخیره شده است  ·  "
                    + QcLisProfileStore.Summary(profile);
                _lisBannerText.ForeColor = Color.FromArgb(30, 122, 60);
                _lisBannerText.Font = FigmaWindowsTheme.Font(9F, FontStyle.Bold);
                _lisBanner.BackColor = FigmaWindowsTheme.SuccessBg;
                _lisBanner.Tag = FigmaWindowsTheme.Success;
            }
            else
            {
                _lisBannerText.Text = "!  تنظیمات دریافت LIS هنوز ذخیره نشده است؛ از «تنظیمات دریافت» آن را ثبت کنید.";
                _lisBannerText.ForeColor = FigmaWindowsTheme.WarningText;
                _lisBannerText.Font = FigmaWindowsTheme.Font(9F, FontStyle.Bold);
                _lisBanner.BackColor = FigmaWindowsTheme.WarningBg;
                _lisBanner.Tag = FigmaWindowsTheme.WarningBorder;
            }
            _lisBannerText.BackColor = _lisBanner.BackColor;
            _lisBanner.Invalidate();
        }

        /// <summary>
        /// Needs manage rights and a current row. The row's DataBoundItem is cast to the type bound
        /// on the current tab, and a failed cast does nothing.
        /// </summary>
        private void EditCurrent()
        {
            if (IsWorkersTab) return;
            if (!QcSessionAccess.CanManageDeviceProfile)
                return;
            if (_grid.CurrentRow == null)
                return;
            int tab = _tabs.SelectedIndex;
            if (tab == WorkersTab)
            {
                var row = _grid.CurrentRow.DataBoundItem as QcIWorkerRow;
                if (row == null) return;
                using (var dlg = new QcAddWorkerForm(_device.InstrumentCode, _device.InstrumentName, row))
                {
                    if (dlg.ShowDialog(FindForm()) == DialogResult.OK)
                        ReloadAll();
                }
                return;
            }
            if (tab == 2)
            {
                var row = _grid.CurrentRow.DataBoundItem as QcILisRow;
                if (row == null) return;
                using (var dlg = new QcAddLisForm(_device, row))
                {
                    if (dlg.ShowDialog(FindForm()) == DialogResult.OK)
                        ReloadAll();
                }
                return;
            }
            var control = _grid.CurrentRow.DataBoundItem as QcIControlRow;
            if (control == null) return;
            // Program controls are fetched again from the store before the editor opens; any other
            // control is passed as it is in the cache.
            using (var dlg = new QcAddControlForm(_device, ReloadProgramIfNeeded(control)))
            {
                if (dlg.ShowDialog(FindForm()) == DialogResult.OK)
                    ReloadAll();
            }
        }

        /// <summary>
        /// For a program control, scans the store's current rows for a program with the same Code,
        /// compared case-insensitively, and returns that row; if none matches, or the control is
        /// not a program, the given row is returned.
        /// </summary>
        private QcIControlRow ReloadProgramIfNeeded(QcIControlRow control)
        {
            if (control == null || !control.IsProgram)
                return control;
            foreach (var row in QcIControlStore.GetForInstrument(_device.InstrumentCode))
            {
                if (row.IsProgram && string.Equals(row.Code, control.Code, StringComparison.OrdinalIgnoreCase))
                    return row;
            }
            return control;
        }

        /// <summary>
        /// Builds a tab-specific confirmation, naming the worker or control when one can be read
        /// from the current row; the LIS question names no subject. Nothing is deleted unless the
        /// user confirms.
        /// </summary>
        private void DeleteCurrent()
        {
            if (IsWorkersTab) return;
            if (!QcSessionAccess.CanManageDeviceProfile)
                return;
            if (_grid.CurrentRow == null)
                return;
            int tab = _tabs.SelectedIndex;
            string title = "حذف";
            string question;
            string subject = null;
            if (tab == WorkersTab)
            {
                question = "این کاربر از برنامه دستگاه حذف شود؟";
                var worker = _grid.CurrentRow.DataBoundItem as QcIWorkerRow;
                if (worker != null) subject = worker.PersonelName;
            }
            else if (tab == 2)
            {
                question = "این نگاشت تست LIS حذف شود؟";
            }
            else
            {
                title = "حذف کنترل";
                question = "این کنترل از برنامه دستگاه حذف شود؟";
                var control = _grid.CurrentRow.DataBoundItem as QcIControlRow;
                if (control != null) subject = control.DisplayTitle;
            }
            if (!FigmaConfirmForm.Ask(FindForm(), title, question, subject, "بله، حذف"))
                return;
            try
            {
                // ResetTransaction runs before the delete and again in finally, so it also runs
                // when a delete throws; in that case the exception propagates and ReloadAll is not
                // reached.
                Facad.Facad.ResetTransaction();
                if (tab == WorkersTab)
                {
                    // The confirmation dialog is modal, so CurrentRow still points at the row the
                    // question was asked about.
                    var row = _grid.CurrentRow.DataBoundItem as QcIWorkerRow;
                    if (row != null) Facad.Facad.IWorkerDelete(row.Code);
                }
                else if (tab == 2)
                {
                    var row = _grid.CurrentRow.DataBoundItem as QcILisRow;
                    if (row != null) QcILisStore.Delete(row.Code);
                }
                else
                {
                    var row = _grid.CurrentRow.DataBoundItem as QcIControlRow;
                    if (row != null)
                        QcIControlStore.Delete(row.Code, row.IsProgram || QcControlKindParser.IsAnalyte(row.Kind));
                }
            }
            finally
            {
                Facad.Facad.ResetTransaction();
            }
            // Reloads all three caches so the grid reflects the deletion.
            ReloadAll();
        }
    }
}
