/*
 * Runs the main quality-control dashboard: a right-hand menu plus a host panel showing either the
 * dashboard or one replacement page. The dashboard drills from modules to devices to one device's
 * controls, tracked by _module and _device. ReloadDashboard queries the service for the chosen
 * period and rebuilds filters, stat cards and actions; BindCards redraws cards from the loaded
 * lists using search, department and status filters. Choices live in _state, loaded per lab and
 * user and saved on close. The menu also opens the LIS forms and a sync that may continue into a
 * stepwise hub exchange.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Forms;
using QcMain.Models;
using QcMain.Services;
using QcMain.Theme;

namespace QcMain
{
    /// <summary>
    /// داشبورد کنترل کیفیت: کارت‌های بخش، دستگاه و کنترل، کارت‌های وضعیت، اقدامات و منوی کناری.
    /// </summary>
    public class QcMainFormFigma : Form
    {
        /// <summary>
        /// Filter values are stored and compared as these exact strings, so a changed title no
        /// longer matches the saved state.
        /// </summary>
        const string AllDepts = "همه بخش\u200Cها";
        const string AllStatus = "همه وضعیت\u200Cها";
        /// <summary>
        /// Positions matter: Matches reads index 1 as stable, 2 as warning and 3 as out of control,
        /// and 0 shows all.
        /// </summary>
        static readonly string[] StatusTitles = { AllStatus, "پایدار", "هشدار", "خارج از کنترل" };
        static readonly string[] PeriodTitles = { "آخرین نتیجه", "۷ روز", "۳۰ روز", "یک سال" };
        /// <summary>
        /// Parallel to PeriodTitles. Index 0 is the operational mode, whose day count Options
        /// ignores; the other entries give the period length.
        /// </summary>
        static readonly int[] PeriodDays = { 30, 7, 30, 365 };

        readonly string[] _userAccessCodes;
        readonly string _lab, _user;
        readonly QcDashboardService _service;
        readonly QcDashboardUiState _state;
        readonly Panel _host = new Panel { Dock = DockStyle.Fill, BackColor = FigmaWindowsTheme.PageBg };
        readonly Panel _dashboard = new Panel { Dock = DockStyle.Fill, BackColor = FigmaWindowsTheme.PageBg, Padding = new Padding(24, 16, 24, 8) };
        readonly FlowLayoutPanel _stats = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 196, WrapContents = false, RightToLeft = RightToLeft.Yes };
        readonly Label _actions = new Label { Dock = DockStyle.Top, Height = 64, ForeColor = FigmaWindowsTheme.WarningText };
        readonly FlowLayoutPanel _cards = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, RightToLeft = RightToLeft.Yes };
        readonly Label _title = new Label { Dock = DockStyle.Top, Height = 36 };
        readonly FigmaSearchField _search = new FigmaSearchField { Cue = "جستجوی دستگاه یا کنترل", Width = 200, Height = 36 };
        readonly FigmaComboBox _cboDept = new FigmaComboBox { Width = 150, Height = 36 };
        readonly FigmaComboBox _cboStatus = new FigmaComboBox { Width = 140, Height = 36 };
        readonly FigmaComboBox _cboPeriod = new FigmaComboBox { Width = 120, Height = 36 };
        readonly FigmaRoundedButton _btnView = new FigmaRoundedButton { Width = 120, Height = 36 };
        readonly FigmaRoundedButton _btnBack = new FigmaRoundedButton { Text = "بازگشت", Width = 90, Height = 36, Visible = false };
        readonly FigmaStatCard[] _statCards = { new FigmaStatCard(), new FigmaStatCard(), new FigmaStatCard() };
        /// <summary>
        /// Results of the last query; BindCards filters these lists without querying again.
        /// </summary>
        List<QcModuleSummary> _modules = new List<QcModuleSummary>();
        List<QcDeviceSummary> _devices = new List<QcDeviceSummary>();
        /// <summary>
        /// Drill-down position: both null is the top level, _module set shows its devices, and
        /// _device set shows that device's controls and takes precedence.
        /// </summary>
        QcModuleSummary _module;
        QcDeviceSummary _device;

        public QcMainFormFigma(string[] userAccessCodes)
        {
            _userAccessCodes = userAccessCodes ?? new string[0];
            _lab = Facad.Facad.GetLabCode();
            _user = Facad.Facad.UserGetOnlineUser();
            // Uses the current connection when one is set, else loads the stored one.
            _service = new QcDashboardService(QcConnectionStore.Current ?? QcConnectionStore.Load());
            _state = QcDashboardUiStateStore.Load(_lab, _user);

            Text = "کنترل کیفیت واکاوه";
            RightToLeft = RightToLeft.Yes;
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            ClientSize = new Size(1280, 800);
            MinimumSize = new Size(1024, 680);
            Font = FigmaWindowsTheme.Font(9.5f);
            BackColor = FigmaWindowsTheme.PageBg;

            BuildDashboard();
            Controls.Add(_host);
            // The fill host is added before the side menu, so the menu docks first along the right
            // edge and the host fills the rest.
            Controls.Add(BuildSideMenu());
            ShowDashboard();

            // Saves the state on close, including filters changed since the last reload.
            FormClosing += delegate { QcDashboardUiStateStore.Save(_lab, _user, _state); };
            // The startup update check runs once the form has been shown, passing this form.
            Shown += async delegate { await QcAppUpdater.CheckAtStartupAsync(this); };
        }

        Panel BuildSideMenu()
        {
            var menu = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                Width = 220,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = FigmaWindowsTheme.Paper,
                Padding = new Padding(12, 20, 12, 12)
            };
            var brand = new Label { Text = "واکاوه QC", Width = 190, Height = 44, Font = FigmaWindowsTheme.Font(14f, FontStyle.Bold), ForeColor = FigmaWindowsTheme.Primary };
            FigmaWindowsTheme.ApplyRtlLabel(brand);
            menu.Controls.Add(brand);
            // Going back to the dashboard clears the drill-down before reloading.
            AddMenu(menu, "داشبورد", delegate { _module = null; _device = null; ShowDashboard(); });
            // The wizard type follows the current drill-down, with "Bio" at the top level; the
            // dashboard is reloaded afterwards so its counts and cards are queried again.
            AddMenu(menu, "تعریف کنترل", delegate { QcWizardLauncher.OpenRegisterControl(this, CurrentWizardType()); ReloadDashboard(); });
            AddMenu(menu, "سرم کنترل", delegate { ShowPanel(new QcSerumControlListPanel()); });
            AddMenu(menu, "فعال‌سازی TEa", delegate { ShowPanel(new QcTeaActiveListPanel()); });
            AddMenu(menu, "جدول TEa", delegate { QcWizardLauncher.OpenCilaTest(this); });
            AddMenu(menu, "تنظیمات LIS", delegate { OpenLis(false); });
            AddMenu(menu, "دریافت از LIS", delegate { OpenLis(true); });
            AddMenu(menu, "همگام‌سازی", delegate { SyncWithHub(); });
            AddMenu(menu, "بروزرسانی", delegate { QcAppUpdater.CheckManually(this); });
            AddMenu(menu, "راهنما", delegate { QcFormUiHelp.ShowForActiveContext(); });
            return menu;
        }

        static void AddMenu(Control menu, string text, EventHandler click)
        {
            var b = new FigmaRoundedButton { Text = text, Width = 190, Height = 40, TextAlign = ContentAlignment.MiddleRight };
            FigmaWindowsTheme.ApplyGhostButton(b);
            b.Click += click;
            menu.Controls.Add(b);
        }

        void BuildDashboard()
        {
            _title.Font = FigmaWindowsTheme.Font(13f, FontStyle.Bold);
            _title.ForeColor = FigmaWindowsTheme.TextTitle;
            FigmaWindowsTheme.ApplyRtlLabel(_title);
            FigmaWindowsTheme.ApplyRtlLabel(_actions);

            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, RightToLeft = RightToLeft.Yes, WrapContents = false };
            foreach (string s in StatusTitles) _cboStatus.Add(s);
            foreach (string s in PeriodTitles) _cboPeriod.Add(s);
            // Saved filters are restored before the change handlers below are attached, so
            // restoring them neither writes state nor rebinds.
            _cboStatus.SetSelectedIndexSilent(Math.Max(0, Array.IndexOf(StatusTitles, _state.StatusFilter)));
            // Operational mode selects index 0. Otherwise the saved day count is searched from
            // index 1, so 30 maps to "30 days" at index 2 rather than index 0; an unknown count
            // gives −1, which is raised to 1 (7 days).
            _cboPeriod.SetSelectedIndexSilent(_state.StatusMode == (int)QcDashboardStatusMode.Operational ? 0 : Math.Max(1, Array.IndexOf(PeriodDays, _state.PeriodDays, 1)));
            _search.Text = _state.SearchText ?? "";
            FigmaWindowsTheme.ApplyGhostButton(_btnView);
            FigmaWindowsTheme.ApplyGhostButton(_btnBack);
            var btnAdd = new FigmaRoundedButton { Text = "افزودن کنترل", Width = 120, Height = 36 };
            FigmaWindowsTheme.ApplyPrimaryButton(btnAdd);

            // Search, department and status changes only refilter the loaded lists; a period
            // change requeries because the counts depend on the period.
            _search.TextChanged += delegate { _state.SearchText = _search.Text; BindCards(); };
            _cboDept.SelectedIndexChanged += delegate { _state.DeptFilter = Convert.ToString(_cboDept.SelectedItem); BindCards(); };
            _cboStatus.SelectedIndexChanged += delegate { _state.StatusFilter = Convert.ToString(_cboStatus.SelectedItem); BindCards(); };
            _cboPeriod.SelectedIndexChanged += delegate
            {
                // No selection is treated as index 0.
                int i = Math.Max(0, _cboPeriod.SelectedIndex);
                _state.StatusMode = (int)(i == 0 ? QcDashboardStatusMode.Operational : QcDashboardStatusMode.Period);
                _state.PeriodDays = PeriodDays[i];
                ReloadDashboard();
            };
            // Switching between module and device views resets the drill-down.
            _btnView.Click += delegate { _state.DeviceView = !_state.DeviceView; _module = null; _device = null; BindCards(); };
            // Back climbs one level: from a device's controls to the device list, or from a module
            // to the top level.
            _btnBack.Click += delegate { if (_device != null) _device = null; else _module = null; BindCards(); };
            btnAdd.Click += delegate { QcWizardLauncher.OpenRegisterControl(this, CurrentWizardType()); ReloadDashboard(); };
            toolbar.Controls.AddRange(new Control[] { _search, _cboDept, _cboStatus, _cboPeriod, _btnView, _btnBack, btnAdd });

            string[] statTitles = { "پایدار", "هشدار", "خارج از کنترل" };
            for (int i = 0; i < _statCards.Length; i++)
            {
                // Copied per iteration so each card's handler keeps its own title; the loop
                // variable i is shared by every closure. Setting SelectedIndex fires the status
                // handler, which saves the filter and rebinds.
                string filter = statTitles[i];
                _statCards[i].Width = 260;
                _statCards[i].Margin = new Padding(0, 0, 16, 12);
                _statCards[i].ActionClick += delegate { _cboStatus.SelectedIndex = Array.IndexOf(StatusTitles, filter); };
                _stats.Controls.Add(_statCards[i]);
            }

            // Added bottom first: _title ends at the top, then the toolbar, stats and actions,
            // with the cards filling the rest.
            _dashboard.Controls.Add(_cards);
            _dashboard.Controls.Add(_actions);
            _dashboard.Controls.Add(_stats);
            _dashboard.Controls.Add(toolbar);
            _dashboard.Controls.Add(_title);
        }

        QcStatusQueryOptions Options()
        {
            // PeriodDays matters only in period mode.
            return _state.StatusMode == (int)QcDashboardStatusMode.Operational
                ? QcStatusQueryOptions.Operational()
                : QcStatusQueryOptions.Period(_state.PeriodDays);
        }

        string CurrentWizardType()
        {
            if (_device != null) return _device.WizardType;
            return _module != null ? _module.WizardType : "Bio";
        }

        /// <summary>
        /// Removes every hosted control, disposing all but the dashboard, which is kept and reused.
        /// The list is copied first because the collection changes while it is walked.
        /// </summary>
        void ShowPanel(Control panel)
        {
            foreach (Control c in _host.Controls.Cast<Control>().ToList())
            {
                _host.Controls.Remove(c);
                if (c != _dashboard) c.Dispose();
            }
            panel.Dock = DockStyle.Fill;
            _host.Controls.Add(panel);
            // Mono keeps the keyboard on a focused control that left the form (the card's gear): the new page takes it
            panel.Focus();
        }

        void ShowDashboard()
        {
            ShowPanel(_dashboard);
            ReloadDashboard();
        }

        void ReloadDashboard()
        {
            // Both lists are queried with the same options, so module and device counts cover the
            // same window.
            var options = Options();
            _modules = _service.GetModuleSummaries(options);
            _devices = _service.GetDeviceSummaries(options);
            // Null means every device may be shown; otherwise a device is kept only when its
            // normalized instrument code is in the assigned set.
            var assigned = QcWorkerDeviceFilter.GetAssignedInstrumentCodesOrNullForAll();
            if (assigned != null)
                _devices = _devices.Where(d => assigned.Contains(QcWorkerDeviceFilter.NormalizeCode(d.InstrumentCode))).ToList();

            // Department choices are module titles plus non-empty device departments,
            // de-duplicated, with the "all" entry first. If the saved choice is no longer offered,
            // IndexOf gives −1 and the first entry is selected.
            var depts = new List<string> { AllDepts };
            depts.AddRange(_modules.Select(m => m.Title));
            depts.AddRange(_devices.Select(d => d.DepartmentTitle).Where(d => !string.IsNullOrWhiteSpace(d)));
            _cboDept.Clear();
            foreach (string d in depts.Distinct()) _cboDept.Add(d);
            _cboDept.SetSelectedIndexSilent(Math.Max(0, depts.Distinct().ToList().IndexOf(_state.DeptFilter ?? AllDepts)));

            // Totals come from the device list after the assignment filter, so a user limited to
            // some devices sees counts for those only.
            int stable = _devices.Sum(d => d.StableCount), warn = _devices.Sum(d => d.WarningCount), ooc = _devices.Sum(d => d.OutOfControlCount);
            string caption = options.Caption();
            _statCards[0].Bind("پایدار", FigmaWindowsTheme.ToPersianDigits(stable), caption, "نمایش پایدارها", null, FigmaWindowsTheme.Success, FigmaWindowsTheme.SuccessBg);
            _statCards[1].Bind("هشدار", FigmaWindowsTheme.ToPersianDigits(warn), caption, "نمایش هشدارها", null, FigmaWindowsTheme.Warning, FigmaWindowsTheme.WarningBg);
            _statCards[2].Bind("خارج از کنترل", FigmaWindowsTheme.ToPersianDigits(ooc), caption, "نمایش موارد خارج از کنترل", null, FigmaWindowsTheme.Error, FigmaWindowsTheme.ErrorBg);

            // Asks the service for three action items and shows one line each; an empty result
            // shows a placeholder line instead.
            var items = _service.GetActionItems(3);
            _actions.Text = items.Count == 0 ? "اقدامی در انتظار نیست."
                : string.Join("\n", items.Select(a => "• " + a.ModuleTitle + ": " + a.Message + " (" + a.TimeLabel + ")"));
            BindCards();
        }

        /// <summary>
        /// A card passes when the search text occurs in its text ignoring case, its department
        /// equals the chosen one unless the choice is unset or "all", and it has at least one item
        /// in the chosen status. Example: "هشدار" is index 2, so a device with WarningCount 0 is
        /// hidden.
        /// </summary>
        bool Matches(string text, int stable, int warn, int ooc, string dept)
        {
            string q = (_state.SearchText ?? "").Trim();
            if (q.Length > 0 && (text ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) return false;
            if (!string.IsNullOrEmpty(_state.DeptFilter) && _state.DeptFilter != AllDepts && dept != _state.DeptFilter) return false;
            switch (Array.IndexOf(StatusTitles, _state.StatusFilter))
            {
                case 1: return stable > 0;
                case 2: return warn > 0;
                case 3: return ooc > 0;
                default: return true;
            }
        }

        void BindCards()
        {
            _cards.SuspendLayout();
            // Old cards are disposed, not only removed, because every bind creates new ones; the
            // list is copied before disposing.
            foreach (Control c in _cards.Controls.Cast<Control>().ToList()) c.Dispose();
            _cards.Controls.Clear();
            _btnBack.Visible = _device != null || _module != null;
            _btnView.Text = _state.DeviceView ? "نمایش بخش‌ها" : "نمایش دستگاه‌ها";
            if (_device != null)
            {
                _title.Text = "کنترل‌های " + _device.InstrumentName;
                // Control rows pass 1, 1, 1 as counts, so the status filter never hides them; only
                // search and department apply.
                foreach (var row in QcIControlStore.GetForInstrument(_device.InstrumentCode))
                    if (Matches(row.DisplayTitle + " " + row.KindTitle, 1, 1, 1, _device.DepartmentTitle))
                        AddCard(c => c.BindControl(row, _device));
            }
            else if (_state.DeviceView || _module != null)
            {
                _title.Text = _module != null ? "دستگاه‌های " + _module.Title : "دستگاه‌ها";
                // Inside a module only devices with the same wizard type are listed.
                foreach (var d in _devices)
                    if ((_module == null || d.WizardType == _module.WizardType)
                        && Matches(d.InstrumentName + " " + d.InstrumentCode, d.StableCount, d.WarningCount, d.OutOfControlCount, d.DepartmentTitle))
                        AddCard(c => c.Bind(d));
            }
            else
            {
                _title.Text = "بخش‌های کنترل کیفیت";
                // At the top level a module's title serves as its department, so the department
                // filter matches module titles here.
                foreach (var m in _modules)
                    if (Matches(m.Title, m.StableCount, m.WarningCount, m.OutOfControlCount, m.Title))
                        AddCard(c => c.Bind(m));
            }
            _cards.ResumeLayout();
        }

        void AddCard(Action<FigmaDeviceCard> bind)
        {
            // Every card gets the same four handlers; each handler decides what to do from what
            // the card is bound to, and manage actions follow the session's access.
            var card = new FigmaDeviceCard();
            bind(card);
            card.SetManageActionsVisible(QcSessionAccess.CanManageDeviceProfile);
            card.DailyControlClick += Card_DailyControlClick;
            card.ReviewResultsClick += Card_ReviewResultsClick;
            card.SettingsClick += Card_SettingsClick;
            card.DeleteClick += Card_DeleteClick;
            _cards.Controls.Add(card);
        }

        /// <summary>
        /// A control card opens its daily control and reloads; a device card drills into that
        /// device; otherwise the card is a module card and the first module with its wizard type is
        /// opened, or the level above if none matches.
        /// </summary>
        void Card_DailyControlClick(object sender, EventArgs e)
        {
            var card = (FigmaDeviceCard)sender;
            if (card.BoundControl != null)
            {
                var row = card.BoundControl;
                // The control code is passed only for program rows; other rows pass null.
                QcSpecialControlLauncher.Open(this, card.BoundDevice, row.Kind, row.Level, row.IsProgram ? row.Code : null);
                ReloadDashboard();
            }
            else if (card.BoundDevice != null)
            {
                _device = card.BoundDevice;
                BindCards();
            }
            else
            {
                _module = _modules.FirstOrDefault(m => m.WizardType == card.WizardType);
                BindCards();
            }
        }

        void Card_ReviewResultsClick(object sender, EventArgs e)
        {
            var card = (FigmaDeviceCard)sender;
            if (card.BoundControl != null)
                QcControlReportLauncher.Open(this, card.BoundDevice, card.BoundControl.Kind);
            else
                QcWizardLauncher.OpenReviewResults(this, card.WizardType, card.BoundDevice);
        }

        void Card_SettingsClick(object sender, EventArgs e)
        {
            // Only device cards open a profile page; its Back shows and reloads the dashboard.
            var device = ((FigmaDeviceCard)sender).BoundDevice;
            if (device == null) return;
            var profile = new QcDeviceProfilePanel(device);
            profile.BackRequested += delegate { ShowDashboard(); };
            ShowPanel(profile);
        }

        void Card_DeleteClick(object sender, EventArgs e)
        {
            var row = ((FigmaDeviceCard)sender).BoundControl;
            if (row == null) return;
            if (MessageBox.Show(this, "کنترل «" + row.DisplayTitle + "» حذف شود؟", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            if (!QcIControlStore.Delete(row.Code, row.IsProgram))
                MessageBox.Show(this, "حذف کنترل انجام نشد.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Reloads whether or not the delete succeeded.
            ReloadDashboard();
        }

        /// <summary>
        /// Without a selected device the user picks an instrument; if its code is not among the
        /// loaded devices, a minimal summary is built with the code as its name. Receiving needs a
        /// stored profile: with one, the receive form opens and the dashboard reloads; without one,
        /// a notice is shown and the settings form opens instead.
        /// </summary>
        void OpenLis(bool receive)
        {
            var device = _device;
            if (device == null)
            {
                using (var picker = new QcInstrumentPickerForm(CurrentWizardType()))
                {
                    // Cancelling the picker ends the action here.
                    if (picker.ShowDialog(this) != DialogResult.OK) return;
                    device = _devices.FirstOrDefault(d => d.InstrumentCode == picker.SelectedInstrumentCode)
                        ?? new QcDeviceSummary { InstrumentCode = picker.SelectedInstrumentCode, InstrumentName = picker.SelectedInstrumentCode, WizardType = CurrentWizardType() };
                }
            }
            var profile = QcLisProfileStore.Find(device.InstrumentCode);
            if (receive && profile != null)
            {
                using (var form = new QcLisReceiveForm(device, profile))
                    form.ShowDialog(this);
                ReloadDashboard();
                return;
            }
            if (receive)
                MessageBox.Show(this, "برای این دستگاه هنوز تنظیمات LIS ثبت نشده است.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            using (var form = new QcLisSettingsForm(device))
                form.ShowDialog(this);
        }

        /// <summary>
        /// Started from a menu click; if authentication fails it returns without showing a report
        /// or reloading.
        /// </summary>
        async void SyncWithHub()
        {
            using (var api = new LordetroWebApiClient())
            {
                var service = new QcSyncService(api);
                if (!await service.EnsureAuthenticatedInteractiveAsync(this)) return;
                QcSyncReport report;
                using (var progress = new QcSyncProgressForm("SR", "SCD"))
                {
                    progress.Show(this);
                    // Log lines are posted to the UI thread with BeginInvoke, and each one checks
                    // IsDisposed because a posted line can run after the using block has disposed
                    // the progress form.
                    report = await service.SyncMasterDataAsync(m => BeginInvoke((Action)(() => { if (!progress.IsDisposed) progress.AppendLogLine(m); })));
                    progress.Finish();
                }
                // The hub exchange runs only after a completed sync; the report is shown either
                // way, and the dashboard reloads after the client is disposed.
                if (report.Completed) await ExchangeWithHubAsync(report);
                QcSyncReportForm.ShowReport(this, report);
            }
            ReloadDashboard();
        }

        /// <summary>
        /// تبادل EventLog با مرکز پس از همگام‌سازی وب: بررسی اتصال، دریافت ردیف‌های منتظر، ارسال رویدادهای ارسال‌نشده.
        /// </summary>
        async Task ExchangeWithHubAsync(QcSyncReport report)
        {
            Facad.Facad.WSClear();
            await HubStepAsync("CC", "بررسی ارتباط با مرکز", Facad.Facad.CheckConnection);
            string result = Facad.Facad.WSGetReturnResult();
            // Only the results "1" and "5" continue; any other adds a warning to the report and
            // stops. "5" also runs the client update, whose queued, applied and failed counts are
            // copied into the report.
            if (result != "1" && result != "5")
            {
                report.Warnings.Add("ارتباط با مرکز برقرار نشد؛ تبادل با مرکز انجام نشد.");
                return;
            }
            report.IncludeHubSection = true;
            if (result == "5")
            {
                await HubStepAsync("CU", "دریافت اطلاعات از مرکز", Facad.Facad.ClientUpdate);
                report.HubReceivedQueued = WSConnector.WSConnector.LastClientUpdateQueued;
                report.HubReceivedOk = WSConnector.WSConnector.LastClientUpdateApplied;
                report.HubReceivedFailed = WSConnector.WSConnector.LastClientUpdateFailed;
            }
            // Table names with events of status '0' become quoted SQL literals with single quotes
            // doubled, so O'Name becomes 'O''Name', and are joined with commas. With no such
            // tables nothing is sent.
            var tables = DLSQLC.DLSQLC.sqlselect("SELECT DISTINCT EventTableName FROM EventLog WHERE EventStatus='0'").Tables[0].Rows
                .Cast<System.Data.DataRow>().Select(r => "'" + Convert.ToString(r[0]).Replace("'", "''") + "'").ToArray();
            if (tables.Length == 0) return;
            Facad.Facad.WSSetTL(string.Join(",", tables));
            await HubStepAsync("SCD", "ارسال اطلاعات به مرکز", () => Facad.Facad.SendClientData(0, 0));
        }

        /// <summary>یک مرحله تبادل با مرکز؛ کارگر فرم پیشرفت آن را تا پایان دنبال می‌کند.</summary>
        async Task HubStepAsync(string function, string title, Action start)
        {
            using (var progress = new QcSyncProgressForm("SR", function, title))
            {
                // The task completes when the progress form raises Completed; TrySetResult ignores
                // later raises. start runs synchronously before BeginWork, and Finish is called
                // only after the wait ends.
                var done = new TaskCompletionSource<bool>();
                progress.Completed += delegate { done.TrySetResult(true); };
                progress.Show(this);
                start();
                progress.BeginWork();
                await done.Task;
                progress.Finish();
            }
        }
    }
}
