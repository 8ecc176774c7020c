/*
 * Gives every open window short tooltips on its buttons and fields, and opens a help window on F1.
 * Install registers an F1 message filter and an Application.Idle handler. On each idle pass the
 * handler walks every open form and, using a weak table of controls it has already processed,
 * applies automatic tooltips once per control, so controls added later are picked up on a later
 * pass. Tooltip text comes from the control's type or from its trimmed button caption looked up in
 * a fixed table. On F1, the code starts at the focused control of the front form, climbs its
 * parents to the first type found in a type-keyed catalog, and shows that entry through
 * QcHelpForm, falling back to a generic text.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using QcMain;
using QcMain.Controls;
using QcMain.Forms;

namespace QcMain.Services
{
    /// <summary>
    /// همهٔ فرم‌های فعال: تولتیپ کوتاه روی دکمه‌ها + راهنمای F1.
    /// </summary>
    internal static class QcFormUiHelp
    {
        /// <summary>
        /// Title and body pair that the help window shows for one registered form or control type.
        /// </summary>
        private sealed class HelpEntry
        {
            public string Title;
            public string Body;
            public HelpEntry(string title, string body) { Title = title; Body = body; }
        }

        /// <summary>
        /// Marks controls that already had automatic tooltips applied as a root. Keys are held
        /// weakly, so an entry goes away with its control and does not keep a closed form alive.
        /// The stored value is only a placeholder; only membership matters.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, object> Bound = new ConditionalWeakTable<Control, object>();
        private static readonly object BoundMark = new object();

        /// <summary>
        /// Shared ToolTip used by Install, Tip(control, text), Bind and the idle pass. Whichever of
        /// these runs first creates it.
        /// </summary>
        private static ToolTip _tips;
        private static bool _installed;
        /// <summary>
        /// True while a help window is being shown, so a second F1 during that call is ignored
        /// instead of stacking another help window.
        /// </summary>
        private static bool _helpOpen;

        /// <summary>
        /// Maps button captions to tooltips. Lookup happens after trimming and is ordinal and
        /// case-insensitive. A key must equal the whole caption. Captions that are not listed fall
        /// back to a generic run-command tip in TipForButtonText.
        /// </summary>
        private static readonly Dictionary<string, string> CommonButtonTips = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "بستن", "بستن این پنجره." },
            { "انصراف", "خروج بدون ذخیره تغییرات." },
            { "ثبت", "ذخیره اطلاعات." },
            { "ثبت کنترل", "ثبت نتیجه کنترل." },
            { "اعمال تغییرات", "ذخیره ویرایش‌ها." },
            { "حذف", "حذف مورد انتخاب‌شده (پس از تأیید)." },
            { "بله", "تأیید عملیات." },
            { "خیر", "لغو عملیات." },
            { "بازخوانی", "بارگذاری مجدد داده‌ها از پایگاه." },
            { "جستجو", "جستجو در فهرست." },
            { "ذخیره", "ذخیره تنظیمات یا داده‌ها." },
            { "ورود", "ورود به نرم‌افزار." },
            { "فعال‌سازی", "فعال کردن مورد انتخاب‌شده برای آزمایشگاه." },
            { "تعریف تست", "افزودن تست جدید به کاتالوگ TEa." },
            { "تعریف تست پرکاربرد", "افزودن تست جدید به کاتالوگ TEa." },
            { "ویرایش و حذف", "ویرایش یا حذف ردیف انتخاب‌شده." },
            { "انتخاب…", "انتخاب کد تست از کاتالوگ آزمایشگاه." },
            { "…", "انتخاب کد تست از کاتالوگ آزمایشگاه." },
            { "کاتالوگ تست‌ها", "مشاهده فهرست کامل تست‌های آزمایشگاه." },
            { "انتخاب", "تأیید مورد انتخاب‌شده." },
            { "راهنما", "نمایش راهنما (ترجیحاً کلید F1)." },
            { "بروزرسانی", "بررسی یا اجرای بروزرسانی." },
            { "همگام‌سازی", "همگام‌سازی با سرور." }
        };

        /// <summary>
        /// Built once when the type is initialized. Lookups use the exact runtime type, so a
        /// subclass of a registered form has no entry of its own.
        /// </summary>
        private static readonly Dictionary<Type, HelpEntry> HelpCatalog = BuildCatalog();

        /// <summary>
        /// Repeat calls return early. The filter and Idle handler are attached to the calling
        /// thread's message loop and are never removed, so this belongs on the UI thread.
        /// </summary>
        public static void Install()
        {
            if (_installed) return;
            _installed = true;
            _tips = CreateTips();
            Application.AddMessageFilter(new F1Filter());
            Application.Idle += OnIdle;
        }

        /// <summary>
        /// Delays are in milliseconds: a tip appears after 0.45 s, stays for 14 s, and moving to
        /// another control reshows after 0.2 s. ShowAlways shows tips even when the form is not
        /// active.
        /// </summary>
        public static ToolTip CreateTips()
        {
            return new ToolTip
            {
                AutoPopDelay = 14000,
                InitialDelay = 450,
                ReshowDelay = 200,
                ShowAlways = true
            };
        }

        /// <summary>
        /// Sets an explicit tooltip, overwriting any tip already on the control, including an
        /// automatic one. A null argument or blank text leaves the control unchanged.
        /// </summary>
        public static void Tip(ToolTip tips, Control control, string text)
        {
            if (tips == null || control == null || string.IsNullOrWhiteSpace(text)) return;
            tips.SetToolTip(control, text);
        }

        /// <summary>
        /// Same as the overload above, but on the shared ToolTip, which is created here if Install
        /// has not run yet.
        /// </summary>
        public static void Tip(Control control, string text)
        {
            if (_tips == null) _tips = CreateTips();
            Tip(_tips, control, text);
        }

        /// <summary>
        /// The finally block clears the flag even if the help window throws, so later F1 presses
        /// still work.
        /// </summary>
        public static void Show(IWin32Window owner, string title, string body)
        {
            if (_helpOpen) return;
            _helpOpen = true;
            try { QcHelpForm.ShowHelp(owner, title, body); }
            finally { _helpOpen = false; }
        }

        /// <summary>
        /// For forms that handle KeyDown themselves. On F1 it marks the key handled, suppresses the
        /// following KeyPress, runs the callback and returns true. Any other key, or a null
        /// argument, returns false and leaves e untouched.
        /// </summary>
        public static bool HandleF1(KeyEventArgs e, Action showHelp)
        {
            if (e == null || showHelp == null) return false;
            if (e.KeyCode != Keys.F1) return false;
            e.Handled = true;
            e.SuppressKeyPress = true;
            showHelp();
            return true;
        }

        /// <summary>
        /// Binds the host's subtree immediately instead of waiting for the next idle pass, then
        /// adds the extra tips. Extra tips win over automatic ones because Tip overwrites. If host
        /// was already bound, only the extra tips are applied.
        /// </summary>
        public static void Bind(Control host, params KeyValuePair<Control, string>[] extraTips)
        {
            if (host == null) return;
            EnsureBound(host);
            if (extraTips == null || _tips == null) return;
            for (int i = 0; i < extraTips.Length; i++)
                Tip(_tips, extraTips[i].Key, extraTips[i].Value);
        }

        /// <summary>
        /// Runs on every idle pass of the UI thread. Already-bound controls are skipped by
        /// EnsureBound, but the whole tree is still walked each time so that newly added children
        /// get tips. Any exception during the walk is discarded, so the idle event never throws.
        /// </summary>
        private static void OnIdle(object sender, EventArgs e)
        {
            try
            {
                foreach (Form openForm in Application.OpenForms)
                {
                    if (openForm == null || openForm.IsDisposed) continue;
                    WalkBind(openForm);
                }
            }
            catch { }
        }

        /// <summary>
        /// Depth-first walk that calls EnsureBound on every control, not only the root. Without
        /// this, a child added after its parent was bound would never reach ApplyAutoTips.
        /// </summary>
        private static void WalkBind(Control root)
        {
            if (root == null || root.IsDisposed) return;
            EnsureBound(root);
            for (int i = 0; i < root.Controls.Count; i++)
                WalkBind(root.Controls[i]);
        }

        /// <summary>
        /// The host is recorded before tips are applied, so each control's subtree is processed as
        /// a root at most once. A child reached again through its own EnsureBound is harmless,
        /// because ApplyAutoTips skips controls that already have a tip.
        /// </summary>
        private static void EnsureBound(Control host)
        {
            if (host == null || host.IsDisposed) return;
            object mark;
            if (Bound.TryGetValue(host, out mark)) return;
            Bound.Add(host, BoundMark);
            if (_tips == null) _tips = CreateTips();
            ApplyAutoTips(host, _tips);
        }

        private static void ApplyAutoTips(Control root, ToolTip tips)
        {
            if (root == null || tips == null) return;
            string tip = ResolveTip(root);
            // Fills only empty tooltips, so tips set explicitly through Tip or Bind are never
            // replaced.
            if (!string.IsNullOrEmpty(tip) && string.IsNullOrEmpty(tips.GetToolTip(root)))
                tips.SetToolTip(root, tip);
            for (int i = 0; i < root.Controls.Count; i++)
                ApplyAutoTips(root.Controls[i], tips);
        }

        /// <summary>
        /// The checks run in order: the search field and combo box types get fixed texts, then
        /// custom and standard buttons are matched by caption. Any other control returns null and
        /// gets no tooltip.
        /// </summary>
        private static string ResolveTip(Control c)
        {
            if (c == null) return null;
            if (c is FigmaSearchField) return "جستجو در موارد همین صفحه.";
            if (c is FigmaComboBox) return "انتخاب یکی از گزینه‌های فهرست.";
            FigmaRoundedButton fb = c as FigmaRoundedButton;
            if (fb != null) return TipForButtonText(fb.Text);
            Button wb = c as Button;
            if (wb != null) return TipForButtonText(wb.Text);
            return null;
        }

        /// <summary>
        /// Example: the caption " حذف " trims to a key in CommonButtonTips and gets its mapped
        /// text. The caption "Export" is not listed and gets "اجرای دستور «Export».". An empty or
        /// blank caption returns null.
        /// </summary>
        private static string TipForButtonText(string text)
        {
            string t = (text ?? "").Trim();
            if (t.Length == 0) return null;
            string mapped;
            if (CommonButtonTips.TryGetValue(t, out mapped)) return mapped;
            return "اجرای دستور «" + t + "».";
        }

        /// <summary>
        /// Called by the F1 filter. Picks the front form and takes its focused control, using the
        /// form itself when ActiveControl is null or throws. It then resolves help text for that
        /// control and shows it owned by the form. With no open forms, help still opens with
        /// generic text and a null owner.
        /// </summary>
        internal static void ShowForActiveContext()
        {
            if (_helpOpen) return;
            Form af = Form.ActiveForm;
            // Mono without a window manager reports no active form: the last one opened is the one in front
            if (af == null && Application.OpenForms.Count > 0) af = Application.OpenForms[Application.OpenForms.Count - 1];
            if (af is QcHelpForm) return; // Help روی Help
            Control focused = null;
            if (af != null)
            {
                try { focused = af.ActiveControl; } catch { focused = af; }
            }
            if (focused == null) focused = af;
            string title, body;
            ResolveHelp(focused, out title, out body);
            Show(af, title, body);
        }

        /// <summary>
        /// Climbs from start through Parent to the first control whose exact type is in
        /// HelpCatalog, so a registered panel inside a form wins over the form's own entry. If
        /// nothing matches, it falls back to the containing form's entry, then to a title built
        /// from the form caption. With no form at all, it uses a generic title and body.
        /// </summary>
        private static void ResolveHelp(Control start, out string title, out string body)
        {
            Control c = start;
            while (c != null)
            {
                HelpEntry entry;
                if (HelpCatalog.TryGetValue(c.GetType(), out entry))
                {
                    title = entry.Title;
                    body = entry.Body;
                    return;
                }
                c = c.Parent;
            }

            // start is used directly when it is itself a Form; otherwise FindForm locates the form
            // that contains it.
            Form form = start as Form ?? (start != null ? start.FindForm() : null);
            if (form != null)
            {
                HelpEntry entry;
                if (HelpCatalog.TryGetValue(form.GetType(), out entry))
                {
                    title = entry.Title;
                    body = entry.Body;
                    return;
                }
                // Example: a form captioned "X" with no catalog entry gets the title "راهنمای X";
                // a blank caption gives "راهنمای صفحه".
                title = "راهنمای " + (string.IsNullOrWhiteSpace(form.Text) ? "صفحه" : form.Text);
                body = DefaultBody(form.Text);
                return;
            }

            title = "راهنما";
            body = DefaultBody(null);
        }

        /// <summary>
        /// Begins with the page caption in guillemets, or a generic "this page" phrase when the
        /// caption is blank, followed by fixed general usage instructions.
        /// </summary>
        private static string DefaultBody(string pageTitle)
        {
            string page = string.IsNullOrWhiteSpace(pageTitle) ? "این صفحه" : "«" + pageTitle + "»";
            return page + " بخشی از نرم‌افزار کنترل کیفیت واکاوه است.\n\n"
                + "راهنمای کلی\n"
                + "• روی دکمه‌ها کمی مکث کنید تا توضیح کوتاه (تولتیپ) دیده شود.\n"
                + "• کلید F1 راهنمای همان صفحه‌ای را که باز است نشان می‌دهد.\n"
                + "• معمولاً ردیف جدول را انتخاب کنید و بعد از دکمه‌های بالای صفحه استفاده کنید.\n\n"
                + "اگر توضیح اختصاصی این صفحه هنوز ثبت نشده، از منوی اصلی یا پشتیبانی واکاوه کمک بگیرید.";
        }

        /// <summary>
        /// Registers one help entry per form or panel type. ResolveHelp looks these entries up by
        /// exact runtime type.
        /// </summary>
        private static Dictionary<Type, HelpEntry> BuildCatalog()
        {
            Dictionary<Type, HelpEntry> d = new Dictionary<Type, HelpEntry>();

            Add(d, typeof(QcMainFormFigma),
                "راهنمای داشبورد QC",
                "صفحه اصلی کنترل کیفیت واکاوه.\n\n"
                + "چه می‌بینید\n"
                + "• کارت‌ها و فهرست تجهیزات / کنترل‌ها\n"
                + "• وضعیت هشدار و شاخص بازه\n"
                + "• منوی کناری برای سرم کنترل، جدول TEa، تنظیمات و …\n\n"
                + "چطور کار کنید\n"
                + "• روی کارت یا ردیف دستگاه کلیک کنید تا کنترل یا پروفایل باز شود.\n"
                + "• از فیلترها و جستجو برای محدود کردن لیست استفاده کنید.\n"
                + "• برای راهنمای وضعیت داشبورد از آیکن راهنما در هدر هم می‌توانید استفاده کنید.\n\n"
                + "F1 همیشه راهنمای صفحه فعال را باز می‌کند.");

            Add(d, typeof(LoginQCFigma),
                "راهنمای ورود",
                "فرم ورود به RenriLor.\n\n"
                + "• نام کاربری و رمز را وارد کنید.\n"
                + "• در صورت نیاز از فعال‌سازی یا بازیابی طبق پیام‌های صفحه استفاده کنید.\n"
                + "• پس از ورود موفق، داشبورد آزمایشگاه باز می‌شود.");

            Add(d, typeof(QcTeaActiveListPanel),
                "راهنمای جدول TEa (فعال‌سازی)",
                "کاتالوگ استانداردهای خطای مجاز (TEa) و فعال‌سازی برای آزمایشگاه.\n\n"
                + "مفهوم‌ها\n"
                + "• کاتالوگ: همه استانداردها (ممکن است چند ردیف با یک کد تست باشد).\n"
                + "• فعال: فقط یک استاندارد فعال برای هر کد تست؛ چارت و کنترل‌ها همین را می‌خوانند.\n"
                + "• ردیف سبز: استاندارد فعال.\n\n"
                + "کار با صفحه\n"
                + "• تعریف / ویرایش: مدیریت ردیف کاتالوگ.\n"
                + "• فعال‌سازی: فعال کردن ردیف انتخابی از تاریخ مشخص.\n"
                + "• فیلتر همه / فقط فعال / فقط غیرفعال + استاندارد و جستجو.\n"
                + "• Analyte و Standard هنگام اسکرول ثابت می‌مانند.");

            Add(d, typeof(QcCilaTestForm),
                "راهنمای جدول TEa",
                "مدیریت لیست تست‌های پرکاربرد کاتالوگ TEa.\n\n"
                + "• تعریف تست پرکاربرد: افزودن ردیف.\n"
                + "• ویرایش و حذف: تغییر ردیف انتخابی.\n"
                + "• جستجو: فیلتر لحظه‌ای.\n\n"
                + "برای فعال کردن استاندارد روی آزمایشگاه از صفحه فعال‌سازی TEa در سایدبار استفاده کنید.");

            Add(d, typeof(QcCilaTestEditForm),
                "راهنمای ویرایش تست TEa",
                "ثبت یا ویرایش یک ردیف کاتالوگ TEa.\n\n"
                + "• کد تست را با دکمه «…» داخل فیلد از کاتالوگ آزمایشگاه برگزینید.\n"
                + "• «کاتالوگ تست‌ها» فهرست کامل Test را فقط برای مشاهده باز می‌کند.\n"
                + "• استاندارد، نوع آنالیت، آنالیت، نام کوتاه، VI Test و TEa٪ را تکمیل کنید.\n"
                + "• پس از ذخیره، در صورت نیاز همان ردیف را در فعال‌سازی TEa فعال کنید.");

            Add(d, typeof(QcTestPickerForm),
                "راهنمای انتخاب تست",
                "انتخاب تست از کاتالوگ آزمایشگاه (جدول Test).\n\n"
                + "• جستجو کنید، ردیف را انتخاب کنید و تأیید کنید.\n"
                + "• دوبارکلیک هم همان انتخاب را انجام می‌دهد.");

            Add(d, typeof(QcTestCatalogForm),
                "راهنمای کاتالوگ تست‌ها",
                "مشاهده فهرست تست‌های کاتالوگ آزمایشگاه (جدول Test).\n\n"
                + "• جستجو برای پیدا کردن سریع.\n"
                + "• این فرم فقط مشاهده است؛ برای انتخاب کد تست از دکمه «…» در فرم ثبت استفاده کنید.");

            Add(d, typeof(QcSerumControlListPanel),
                "راهنمای سرم کنترل",
                "فهرست سرم‌کنترل‌های آزمایشگاه.\n\n"
                + "• تعریف یا ویرایش سرم کنترل و تست‌هایش.\n"
                + "• انتخاب سرم برای استفاده در ثبت روزانه و چارت.\n"
                + "• روی دکمه‌ها مکث کنید تا توضیح هر کلید دیده شود.");

            Add(d, typeof(QcSerumControlEditForm),
                "راهنمای ویرایش سرم کنترل",
                "تعریف مشخصات سرم کنترل، سطوح، تست‌ها، هدف و CV/Bias.\n\n"
                + "• ردیف تست را انتخاب و مقادیر را تکمیل کنید.\n"
                + "• ذخیره را بزنید تا تغییرات ثبت شود.\n"
                + "• انصراف بدون ذخیره خارج می‌شود.");

            Add(d, typeof(QcReviewChartForm),
                "راهنمای چارت بررسی نتایج",
                "نمایش نمودار و قوانین کنترل کیفیت برای تست انتخابی.\n\n"
                + "• بازه تاریخ و تست را مشخص کنید.\n"
                + "• TEa از استاندارد جاری آزمایشگاه در همان تاریخ خوانده می‌شود.\n"
                + "• روی دکمه‌های ابزارک نمودار مکث کنید تا کاربردشان دیده شود.");

            Add(d, typeof(QcDailyQcRegistrationForm),
                "راهنمای ثبت کنترل روزانه",
                "ثبت مقادیر کنترل روزانه برای دستگاه/سرم انتخابی.\n\n"
                + "• مقدار هر تست را وارد کنید.\n"
                + "• پس از تکمیل، ثبت را بزنید.\n"
                + "• در صورت اتصال LIS، مسیر دریافت را از منوی مربوط دنبال کنید.");

            Add(d, typeof(QcDailyControlLaunchForm),
                "راهنمای شروع کنترل روزانه",
                "انتخاب مسیر و تنظیمات لازم قبل از باز شدن فرم ثبت روزانه.");

            Add(d, typeof(QcDailyControlEditForm),
                "راهنمای ویرایش کنترل روزانه",
                "ویرایش تنظیمات یا مقادیر مرتبط با کنترل روزانه انتخاب‌شده.");

            Add(d, typeof(QcAddControlForm),
                "راهنمای افزودن کنترل",
                "افزودن کنترل جدید به فهرست تجهیزات/برنامه‌های کنترل کیفیت.");

            Add(d, typeof(QcControlTypePickerForm),
                "راهنمای انتخاب نوع کنترل",
                "انتخاب نوع کنترل (روزانه، ویژه و …) برای ادامه مسیر تعریف یا ثبت.");

            Add(d, typeof(QcDeviceProfilePanel),
                "راهنمای پروفایل دستگاه",
                "مشاهده و مدیریت پروفایل و تنظیمات مرتبط با دستگاه انتخاب‌شده.");

            Add(d, typeof(QcAddWorkerForm),
                "راهنمای افزودن کاربر",
                "تعریف یا اتصال کاربر/اپراتور برای دسترسی به کنترل کیفیت.");

            Add(d, typeof(QcAddLisForm),
                "راهنمای افزودن LIS",
                "تعریف پروفایل ارتباط با دستگاه LIS برای دریافت نتایج.");

            Add(d, typeof(QcLisSettingsForm),
                "راهنمای تنظیمات LIS",
                "پیکربندی ارتباط LIS، نگاشت تست‌ها و پارامترهای دریافت.");

            Add(d, typeof(QcLisReceiveForm),
                "راهنمای دریافت LIS",
                "دریافت و مشاهده نتایج ارسالی از LIS.");

            Add(d, typeof(QcLisDailyConfirmForm),
                "راهنمای تأیید روزانه LIS",
                "بازبینی و تأیید نتایج روزانه دریافتی از LIS قبل از ثبت نهایی.");

            Add(d, typeof(QcReviewResultsForm),
                "راهنمای بررسی نتایج",
                "فهرست نتایج برای انتخاب و ورود به چارت یا جزئیات.");

            Add(d, typeof(QcFixDataForm),
                "راهنمای اصلاح داده",
                "ابزار اصلاح یا تکمیل داده‌های کنترل کیفیت.");

            Add(d, typeof(QcLaboratoryPickerForm),
                "راهنمای انتخاب آزمایشگاه",
                "انتخاب آزمایشگاه فعال برای ادامه کار.");

            Add(d, typeof(QcInstrumentPickerForm),
                "راهنمای انتخاب دستگاه",
                "انتخاب دستگاه/آنالایزر مرتبط با عملیات جاری.");

            Add(d, typeof(QcDbUpdateForm),
                "راهنمای بروزرسانی پایگاه",
                "اجرای اسکریپت‌های ارتقای پایگاه داده محلی LABORATORY.\n\n"
                + "قبل از اجرا از پشتیبان‌گیری مطمئن شوید.");

            Add(d, typeof(QcAppUpdateForm),
                "راهنمای بروزرسانی نرم‌افزار",
                "بررسی و نصب نسخه جدید برنامه RenriLor.");

            Add(d, typeof(QcSyncProgressForm),
                "راهنمای پیشرفت همگام‌سازی",
                "نمایش وضعیت عملیات همگام‌سازی جاری.");

            Add(d, typeof(QcSyncReportForm),
                "راهنمای گزارش همگام‌سازی",
                "خلاصه نتیجه همگام‌سازی انجام‌شده.");

            Add(d, typeof(QcCreateDatabaseConfirmForm),
                "راهنمای ایجاد پایگاه",
                "تأیید ایجاد پایگاه داده محلی در صورت نبود اتصال.");

            Add(d, typeof(QcSpecialControlReportForm),
                "راهنمای گزارش کنترل ویژه",
                "گزارش و مشاهده نتایج کنترل‌های ویژه.");

            Add(d, typeof(QcBilirubinometerForm),
                "راهنمای بیلی‌روبینومتر",
                "ثبت و مدیریت کنترل بیلی‌روبینومتر.");

            Add(d, typeof(QcCentrifugeForm),
                "راهنمای سانتریفیوژ",
                "ثبت و مدیریت کنترل سانتریفیوژ.");

            Add(d, typeof(QcPrecisionForm),
                "راهنمای دقت (Precision)",
                "ثبت و بررسی کنترل دقت.");

            Add(d, typeof(QcEsrReaderForm),
                "راهنمای ESR Reader",
                "ثبت کنترل دستگاه ESR Reader.");

            Add(d, typeof(QcDistilledWaterForm),
                "راهنمای آب مقطر",
                "ثبت کنترل کیفیت آب مقطر.");

            Add(d, typeof(QcQualitativeUrineForm),
                "راهنمای ادرار کیفی",
                "ثبت کنترل کیفی آنالیز ادرار.");

            Add(d, typeof(QcPairedTestForm),
                "راهنمای تست زوجی",
                "ثبت و مدیریت تست‌های زوجی.");

            Add(d, typeof(VkAssistanteProgressForm),
                "راهنمای دستیار (پیشرفت)",
                "نمایش پیشرفت عملیات دستیار واکاوه.");

            Add(d, typeof(VkAssistanteResultForm),
                "راهنمای دستیار (نتیجه)",
                "نمایش نتیجه عملیات دستیار واکاوه.");

            Add(d, typeof(FigmaConfirmForm),
                "راهنمای تأیید",
                "پنجره تأیید عملیات حساس. بله برای ادامه، خیر برای انصراف.");

            Add(d, typeof(FormConnection),
                "راهنمای اتصال پایگاه",
                "تنظیم رشته اتصال به پایگاه داده LABORATORY.");

            return d;
        }

        /// <summary>
        /// The first registration for a type wins. Later duplicates and null types are ignored
        /// instead of throwing as Dictionary.Add would.
        /// </summary>
        private static void Add(Dictionary<Type, HelpEntry> d, Type type, string title, string body)
        {
            if (type == null || d.ContainsKey(type)) return;
            d[type] = new HelpEntry(title, body);
        }

        /// <summary>
        /// Application-level message filter that catches F1 before it reaches the focused control,
        /// so every form gets F1 help without handling keys itself.
        /// </summary>
        private sealed class F1Filter : IMessageFilter
        {
            /// <summary>
            /// Standard Win32 key-down and system key-down message ids; F1 pressed with Alt held
            /// arrives as the system variant.
            /// </summary>
            const int WmKeyDown = 0x0100;
            const int WmSysKeyDown = 0x0104;

            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg != WmKeyDown && m.Msg != WmSysKeyDown) return false;
                // For these messages WParam carries the virtual-key code, which equals the Keys.F1
                // value.
                if ((int)m.WParam != (int)Keys.F1) return false;
                try { ShowForActiveContext(); }
                catch { }
                // Returns true even when showing help failed, so the F1 press is always consumed
                // and never reaches the control.
                return true;
            }
        }
    }
}
