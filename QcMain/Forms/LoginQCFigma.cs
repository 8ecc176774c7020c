/*
 * Runs the desktop sign-in window with three cards on the right half of a two-column layout:
 * activation, login and registration. Which card appears is decided by IsSoftwareActivated, and
 * ShowLogin and ShowRegister re-check it, so the activation card wins whenever the local
 * registration has no usable lab code. Login first tries the local user store through Facad; on
 * failure it offers a web check that signs in through the API client, confirms lab membership,
 * copies the profile and roles into the local store and retries the local login. Activation and
 * registration follow the same sequence: web sign-in, local upsert, local login. Every successful
 * path ends in AfterPasswordOkAsync, which picks a role, fills the static session fields and
 * closes the form with DialogResult.OK. Long operations are serialized through the _busy flag, and
 * a small log.dmc file keeps recent usernames for the user carousel.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Models;
using QcMain.Services;
using QcMain.Theme;

namespace QcMain.Forms
{
    /// <summary>
    /// ورود و ثبت\u200cنام در واکاوه.
    /// </summary>
    public class LoginQCFigma : Form
    {
        /// <summary>
        /// Opened in the default browser by the registration link on the activation card, through
        /// OpenUrl.
        /// </summary>
        public const string LaboratoryRegisterUrl = "https://lab-portal.example/dashboard/laboratory/new";

        /// <summary>
        /// Shared palette and sizes for the form and its nested controls. The four-argument colors
        /// are ARGB values with alpha 26, so they paint as faint translucent halos under a focused
        /// or failing field border.
        /// </summary>
        private class LoginChrome
        {
            public const int Radius = 8;

            public static readonly Color Accent      = Color.FromArgb(8, 145, 178);
            public static readonly Color AccentSoft  = Color.FromArgb(240, 253, 250);
            public static readonly Color AccentGlow  = Color.FromArgb(26, 8, 145, 178);
            public static readonly Color Primary     = FigmaWindowsTheme.Primary;
            public static readonly Color PrimarySoft = FigmaWindowsTheme.PrimarySoft;
            public static readonly Color PrimaryGlow = Color.FromArgb(26, 0x8b, 0x37, 0xf9);
            public static readonly Color Brand       = FigmaWindowsTheme.Success;
            public static readonly Color Title       = Color.FromArgb(17, 24, 39);
            public static readonly Color Muted       = Color.FromArgb(107, 114, 128);
            public static readonly Color Placeholder = Color.FromArgb(156, 163, 175);
            public static readonly Color FieldBorder = Color.FromArgb(209, 213, 219);
            public static readonly Color Danger      = Color.FromArgb(239, 68, 68);
            public static readonly Color DangerGlow  = Color.FromArgb(26, 239, 68, 68);

            /// <summary>
            /// FieldH is the height of the bordered input frame inside LoginField, ButtonH the
            /// height of every PrimaryButton, ContentW the maximum width LayoutRight gives the
            /// right-hand content, and NavBtnSize the side of the round carousel arrows.
            /// </summary>
            public const int FieldH      = 56;
            public const int ButtonH     = 48;
            public const int ContentW    = 400;
            public const int NavBtnSize  = 28;
        }

        /// <summary>
        /// Static session values that outlive the form, so the caller can read them after
        /// ShowDialog returns; User and nameuser are filled on each successful login path before
        /// AfterPasswordOkAsync runs.
        /// </summary>
        public static string User;
        public static string Pass;
        public static string nameuser = "";
        public static string RID;
        public static string UserID;

        /// <summary>
        /// One client per form. Calls such as UpdateClaimAsync and GetMyLaboratoryAsync take no
        /// credentials, so they are made only after a successful SignInDetailedAsync on this same
        /// instance, and HasToken is checked before the background role and avatar calls.
        /// </summary>
        private readonly LordetroWebApiClient _api = new LordetroWebApiClient();

        /// <summary>
        /// Role state filled by AfterPasswordOkAsync: _roleId is returned by GetUserRoleCode and
        /// _roleCode by GetWorkRoleCode, which stays -1 until a login succeeds.
        /// </summary>
        private string[] _securityCode = new string[0];
        private int _roleCode = -1;
        private string _roleId = "";
        private bool _loggedIn;
        /// <summary>
        /// Re-entrancy guard for the async handlers; BeginBusy refuses to start while it is set, so
        /// a second click during a web call is ignored.
        /// </summary>
        private bool _busy;
        private bool _showAllUsers;
        private DataSet _dsUsers = new DataSet();
        /// <summary>
        /// Kept in the same order as _flpUsers.Controls, so index 0 is both the first chip laid out
        /// and the one LoadUsers selects.
        /// </summary>
        private readonly List<UserChip> _chips = new List<UserChip>();
        /// <summary>
        /// Screens to return to when the back button is pressed. ShowRegister pushes ShowLogin,
        /// while ShowLogin and ShowActivate clear the stack because they are top-level screens.
        /// </summary>
        private readonly Stack<Action> _navHistory = new Stack<Action>();
        /// <summary>
        /// Fallback pictures for users without a stored avatar, cycled by chip index modulo the
        /// array length; entries can be null when an asset is missing.
        /// </summary>
        private readonly Image[] _avatars;
        /// <summary>
        /// Horizontal pixel offset of the carousel strip, clamped by ScrollUsers and
        /// LayoutUserCards to the range 0 through content width minus viewport width.
        /// </summary>
        private int _userScrollOffset;

        private Panel _pnlLeft, _pnlRight;
        private RoundedHeroBox _picHero, _picLogo;
        private TwoToneTitle _lblTitle;
        private Label _lblSubtitle, _lblError;
        private LinkLabel _lnkCheckWeb;
        private Button _btnBack;
        private Panel _pnlLogin, _pnlRegister, _pnlActivate, _pnlFooter;
        private Panel _pnlUsersClip;
        private FigmaRoundedButton _btnPrevUsers, _btnNextUsers;
        private Panel _pnlSignup;
        private LoginField _txtUser, _txtPass, _txtActLab, _txtActUser, _txtActPass;
        private LoginField _txtRegFname, _txtRegLname, _txtRegMeli, _txtRegMobile, _txtRegPass, _txtRegPass2;
        private FigmaRoundedButton _btnLogin, _btnRegister, _btnActivate;
        private Panel _flpUsers;
        private Label _lblUsersHeader;
        private Panel _pnlUserCarousel;
        /// <summary>
        /// Credentials kept after a failed local login or a duplicate web sign-up;
        /// CheckFromWebAsync uses them in preference to whatever the fields hold at click time.
        /// </summary>
        private string _pendingMeli, _pendingPass;

        /// <summary>
        /// BuildShell must run before ShowActivate or ShowLogin, because both switch between panels
        /// and set texts that BuildShell creates.
        /// </summary>
        public LoginQCFigma()
        {
            _avatars = new[]
            {
                FigmaAssets.Get("login-avatar-1"), FigmaAssets.Get("login-avatar-2"),
                FigmaAssets.Get("login-avatar-3"), FigmaAssets.Get("login-avatar-4")
            };

            BuildShell();
            // Any session left from a previous login is reset before a new one can start.
            QcSessionAccess.Clear();
            if (!IsSoftwareActivated())
            {
                ShowActivate();
            }
            else
            {
                ShowLogin();
            }
        }

        /// <summary>
        /// Empty until AfterPasswordOkAsync has chosen a role for the logged-in user.
        /// </summary>
        public string GetUserRoleCode()
        {
            return _roleId;
        }

        /// <summary>
        /// Returns -1 before a successful login and 1 after it.
        /// </summary>
        public int GetWorkRoleCode()
        {
            return _roleCode;
        }

        public string[] UserGetSecurityCode(string roleId)
        {
            return Facad.Facad.UserGetSecurityCodeName(roleId);
        }

        public string[] UserGetSetting()
        {
            return Facad.Facad.UserGetSetting();
        }

        /// <summary>
        /// True only when the local register flag is set and the stored lab code is neither empty
        /// nor "1000" after trimming; for example, a stored " 1000 " trims to "1000" and counts as
        /// not activated. Any exception also yields false, so a broken store leads to the
        /// activation card.
        /// </summary>
        private static bool IsSoftwareActivated()
        {
            try
            {
                if (!Facad.Facad.GetRegister())
                {
                    return false;
                }

                string code = (Facad.Facad.GetLabCode() ?? "").Trim();
                return code != "" && code != "1000";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when log.dmc, resolved against the current working directory, exists and holds at
        /// least one non-blank line; read errors count as no users.
        /// </summary>
        private bool HasDeviceUsers()
        {
            try
            {
                if (!File.Exists("log.dmc"))
                {
                    return false;
                }

                foreach (string line in File.ReadAllLines("log.dmc"))
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Sets the form-level properties, builds a 51/49 split with the hero image on the left,
        /// and fills the right panel with the back button, logo, title, subtitle, error label,
        /// web-check link, the three cards and the footer. Controls on the right panel are
        /// positioned by hand in LayoutRight rather than by docking.
        /// </summary>
        private void BuildShell()
        {
            Text = "ورود به واکاوه";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            BackColor = Color.White;
            Font = FigmaWindowsTheme.Font(12f);
            DoubleBuffered = true;
            FormClosing += LoginQCFigma_FormClosing;
            // Starts at 1120x720 and may shrink no further than 960x640; LayoutRight adapts the
            // right column to whatever size results.
            ClientSize = new Size(1120, 720);
            MinimumSize = new Size(960, 640);

            // The split table opts out of right-to-left so its columns are placed in the order
            // given here.
            var tlp = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                RightToLeft = RightToLeft.No
            };
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 51f));
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 49f));
            Controls.Add(tlp);

            _pnlLeft = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(16) };
            _picHero = new RoundedHeroBox
            {
                Dock = DockStyle.Fill,
                Image = FigmaAssets.Get("login-hero"),
                CornerRadius = 15
            };
            _pnlLeft.Controls.Add(_picHero);
            tlp.Controls.Add(_pnlLeft, 0, 0);

            _pnlRight = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(36, 36, 36, 20) };
            tlp.Controls.Add(_pnlRight, 1, 0);

            // Hidden on the login and activation screens; ShowRegister shows it. The Location set
            // here is overwritten by LayoutRight, which pins the button 56 pixels from the right
            // edge.
            _btnBack = new Button
            {
                Size = new Size(36, 36),
                FlatStyle = FlatStyle.Flat,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Location = new Point(24, 20),
                Cursor = Cursors.Hand,
                TabStop = false
            };
            _btnBack.FlatAppearance.BorderSize = 0;
            // Returns to the last screen pushed on _navHistory, or to the login card when the
            // stack is empty.
            _btnBack.Click += (s, e) => NavigateBack();
            Image backImage = FigmaAssets.Get("login-back");
            if (backImage != null)
            {
                _btnBack.BackgroundImage = backImage;
            }

            _btnBack.BackgroundImageLayout = ImageLayout.Zoom;
            _pnlRight.Controls.Add(_btnBack);

            // Tries two asset keys for the logo; the box paints plain white if both return null.
            Image logoImage = FigmaAssets.Get("login-logo") ?? FigmaAssets.Get("login-logo.jpg");
            _picLogo = new RoundedHeroBox
            {
                Size = new Size(40, 40),
                CornerRadius = 8,
                Anchor = AnchorStyles.Top,
                Image = logoImage
            };
            _pnlRight.Controls.Add(_picLogo);

            _lblTitle = new TwoToneTitle
            {
                Height = 48,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            _lblSubtitle = new Label
            {
                AutoSize = false,
                Height = 24,
                Font = FigmaWindowsTheme.Font(12f),
                ForeColor = LoginChrome.Muted,
                TextAlign = ContentAlignment.MiddleCenter,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            _lblError = new Label
            {
                AutoSize = false,
                Height = 40,
                ForeColor = LoginChrome.Danger,
                TextAlign = ContentAlignment.MiddleCenter,
                Visible = false,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            _lnkCheckWeb = new LinkLabel
            {
                Text = "بررسی از وب",
                TextAlign = ContentAlignment.MiddleCenter,
                Visible = false,
                Height = 22,
                LinkColor = LoginChrome.Accent,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            // Starts the web sign-in using the pending credentials from the last failed attempt,
            // or the login fields when none are stored.
            _lnkCheckWeb.LinkClicked += async (s, e) => await CheckFromWebAsync();

            _pnlRight.Controls.Add(_lblTitle);
            _pnlRight.Controls.Add(_lblSubtitle);
            _pnlRight.Controls.Add(_lblError);
            _pnlRight.Controls.Add(_lnkCheckWeb);

            // The cards are built after the header controls exist, and LayoutRight positions all
            // of them, so every panel must exist before the first LayoutRight call below.
            BuildLoginPanel();
            BuildRegisterPanel();
            BuildActivatePanel();
            BuildFooter();

            // The right panel is laid out manually, so every resize recomputes positions and also
            // re-runs the carousel layout.
            _pnlRight.Resize += (s, e) => LayoutRight();
            LayoutRight();
        }

        /// <summary>
        /// Splits a title that ends with the brand word into a prefix and the brand, so
        /// TwoToneTitle can paint the brand in its own color. A title ending in the brand word,
        /// such as "Sign in to " followed by it, yields Prefix "Sign in to " with one trailing
        /// space and Brand set to the word; any other text becomes the whole Prefix with an empty
        /// Brand, which is painted centered in one color.
        /// </summary>
        private void SetHeaderTitle(string text)
        {
            if (!string.IsNullOrEmpty(text) && text.EndsWith("واکاوه", StringComparison.Ordinal))
            {
                string prefix = text.Substring(0, text.Length - "واکاوه".Length).TrimEnd();
                _lblTitle.Prefix = string.IsNullOrEmpty(prefix) ? "" : prefix + " ";
                _lblTitle.Brand = "واکاوه";
            }
            else
            {
                _lblTitle.Prefix = text ?? "";
                _lblTitle.Brand = "";
            }
            _lblTitle.Invalidate();
        }

        /// <summary>
        /// Content width is ClientWidth minus 36, kept between 280 and ContentW, and centered with
        /// a left margin of at least 18. For example, a right panel 500 wide gives width min(400,
        /// max(280, 464)) = 400 and x = max(18, 50) = 50.
        /// </summary>
        private void LayoutRight()
        {
            int width = Math.Min(LoginChrome.ContentW, Math.Max(280, _pnlRight.ClientSize.Width - 36));
            int x = Math.Max(18, (_pnlRight.ClientSize.Width - width) / 2);

            _picLogo.Size = new Size(40, 40);
            _picLogo.Location = new Point((_pnlRight.ClientSize.Width - _picLogo.Width) / 2, 36);
            _btnBack.Location = new Point(_pnlRight.ClientSize.Width - 56, 20);

            // Vertical stack: logo at y 36 (bottom 76), title at 82, subtitle at 130 and error
            // label at 180. The error adds 40 pixels and the web link 26 pixels only while
            // visible, so with neither shown the cards start at y 180.
            int y = _picLogo.Bottom + 6;
            _lblTitle.SetBounds(x, y, width, 44);
            y += 48;
            _lblSubtitle.SetBounds(x, y, width, 22);
            y += 50;
            _lblError.SetBounds(x, y, width, 36);
            // Hidden labels are still positioned, but only visible ones push the cards down, so
            // ShowError and ClearError must call this method again to move the cards.
            if (_lblError.Visible)
            {
                y += 40;
            }

            _lnkCheckWeb.SetBounds(x, y, width, 22);
            if (_lnkCheckWeb.Visible)
            {
                y += 26;
            }

            // All three cards share the same bounds; ShowOnly decides which one is visible. Card
            // height fills down to 64 pixels above the bottom but never drops below 220, so on a
            // 664-high panel a card at y 180 gets 420.
            foreach (Panel card in new[] { _pnlLogin, _pnlRegister, _pnlActivate })
            {
                if (card != null)
                {
                    card.SetBounds(x, y, width, Math.Max(220, _pnlRight.ClientSize.Height - y - 64));
                }
            }

            // The footer is pinned 52 pixels above the bottom edge, independent of the card stack.
            if (_pnlFooter != null)
            {
                _pnlFooter.SetBounds(x, _pnlRight.ClientSize.Height - 52, width, 40);
            }

            LayoutUserCards();
        }

        /// <summary>
        /// Stack order from top to bottom: user carousel, username, password, forgot link, 28-pixel
        /// gap, login button, 12-pixel gap, sign-up row. Enter in the username field moves focus to
        /// the password field, and Enter there clicks the login button.
        /// </summary>
        private void BuildLoginPanel()
        {
            _pnlLogin = NewCard();
            _pnlLogin.AutoScroll = true;

            // This call creates _lblUsersHeader and _flpUsers, so it must stay before the TabStop
            // assignments further down.
            _pnlUserCarousel = BuildUsersCarousel();

            _txtUser = new LoginField("نام کاربری", "نام کاربری خود را وارد کنید");
            _txtPass = new LoginField("رمز عبور", "رمز عبور خود را وارد کنید", password: true);

            _btnLogin = PrimaryButton("ورود");
            // Field values are read and trimmed at click time, not when the handler is wired.
            _btnLogin.Click += async (s, e) => await TryLoginAsync(GetField(_txtUser), GetField(_txtPass), false);

            _txtUser.BoxKeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    _txtPass.Focus();
                }
            };
            _txtPass.BoxKeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    _btnLogin.PerformClick();
                }
            };

            Panel rowForgot = BuildForgotLink(async (s, e) => await ForgotAsync());

            var gapRow = new Panel { Height = 28, BackColor = Color.White, TabStop = false };
            var gapBtn = new Panel { Height = 12, BackColor = Color.White, TabStop = false };

            _pnlSignup = BuildSignupRow();
            _lblUsersHeader.TabStop = false;
            _flpUsers.TabStop = false;
            _btnLogin.Margin = new Padding(0);

            AddStacked(_pnlLogin,
                _pnlUserCarousel,
                _txtUser,
                _txtPass,
                rowForgot,
                gapRow,
                _btnLogin,
                gapBtn,
                _pnlSignup);

            _pnlRight.Controls.Add(_pnlLogin);
        }

        /// <summary>
        /// Builds the hidden 156-pixel carousel host: a header label above a three-column grid with
        /// a 32-pixel arrow on each side and a clipping viewport in the middle. _flpUsers is a
        /// plain panel inside the viewport whose Location LayoutUserCards moves to emulate
        /// horizontal scrolling.
        /// </summary>
        private Panel BuildUsersCarousel()
        {
            var host = new Panel
            {
                Height = 156,
                Visible = false,
                BackColor = Color.White,
                Margin = new Padding(0, 0, 0, 16),
                RightToLeft = RightToLeft.No
            };

            _lblUsersHeader = new Label
            {
                Text = "کاربران این دستگاه",
                AutoSize = false,
                Height = 24,
                Dock = DockStyle.Top,
                TextAlign = ContentAlignment.MiddleRight,
                Font = FigmaWindowsTheme.Font(10.5f),
                ForeColor = LoginChrome.Muted,
                TabStop = false
            };
            FigmaWindowsTheme.ApplyRtlLabel(_lblUsersHeader);

            // Columns are 32 px, the remaining width, and 32 px; the middle one becomes the
            // visible window onto the chip strip.
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                RightToLeft = RightToLeft.No,
                Padding = new Padding(0)
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 32f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 32f));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            // The left arrow points left and the right arrow points right, each shown in its own
            // outer column.
            _btnPrevUsers = CircleChevron(pointRight: false);
            _btnNextUsers = CircleChevron(pointRight: true);
            // A positive direction raises the offset and moves the strip right, revealing chips
            // further along the list on the left; the right arrow moves back toward the first
            // chip.
            _btnPrevUsers.Click += (s, e) => ScrollUsers(1);
            _btnNextUsers.Click += (s, e) => ScrollUsers(-1);

            // AutoScroll is off because scrolling is done by moving the inner strip, and the clip
            // panel simply hides whatever lies outside it.
            _pnlUsersClip = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = false,
                BackColor = Color.White,
                RightToLeft = RightToLeft.No,
                Margin = new Padding(4, 0, 4, 0)
            };
            // Size and Location of this strip are computed in LayoutUserCards, not by docking or
            // autosizing.
            _flpUsers = new Panel
            {
                AutoSize = false,
                BackColor = Color.White,
                RightToLeft = RightToLeft.No
            };
            _pnlUsersClip.Controls.Add(_flpUsers);
            _pnlUsersClip.Resize += (s, e) => LayoutUserCards();

            grid.Controls.Add(WrapCentered(_btnPrevUsers, LoginChrome.NavBtnSize), 0, 0);
            grid.Controls.Add(_pnlUsersClip, 1, 0);
            grid.Controls.Add(WrapCentered(_btnNextUsers, LoginChrome.NavBtnSize), 2, 0);
            host.Controls.Add(grid);
            // Dock layout handles the last-added control first, so the header added last takes the
            // top 24 pixels and the grid fills what remains.
            host.Controls.Add(_lblUsersHeader);
            return host;
        }

        /// <summary>
        /// Fixes the inner control at size x size and re-centers it on every host resize, clamping
        /// at 0 so it sticks to the top-left corner when the host is smaller than the control.
        /// </summary>
        private static Panel WrapCentered(Control inner, int size)
        {
            var host = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            inner.Size = new Size(size, size);
            host.Controls.Add(inner);
            host.Resize += (s, e) =>
            {
                inner.Location = new Point(
                    Math.Max(0, (host.ClientSize.Width - inner.Width) / 2),
                    Math.Max(0, (host.ClientSize.Height - inner.Height) / 2));
            };
            return host;
        }

        /// <summary>
        /// A corner radius of half the size makes the 28-pixel button a circle; the chevron turns
        /// to the primary color on hover.
        /// </summary>
        private static FigmaRoundedButton CircleChevron(bool pointRight)
        {
            const int size = LoginChrome.NavBtnSize;
            return new FigmaRoundedButton
            {
                Size = new Size(size, size),
                CornerRadius = size / 2,
                BackColor = Color.White,
                OutlineColor = LoginChrome.FieldBorder,
                HoverBackColor = Color.FromArgb(243, 244, 246),
                HoverOutlineColor = LoginChrome.Muted,
                ChevronColor = LoginChrome.Muted,
                HoverChevronColor = LoginChrome.Primary,
                DrawChevron = true,
                ChevronPointRight = pointRight,
                TabStop = false
            };
        }

        /// <summary>
        /// Returns a 24-pixel row holding the forgot-password link at its left edge (the row opts
        /// out of right-to-left), re-centered vertically on every resize.
        /// </summary>
        private static Panel BuildForgotLink(LinkLabelLinkClickedEventHandler onClick)
        {
            var host = new Panel
            {
                Height = 24,
                Dock = DockStyle.Top,
                BackColor = Color.White,
                RightToLeft = RightToLeft.No,
                TabStop = false
            };

            var forgot = new LinkLabel
            {
                AutoSize = true,
                Text = "رمز عبور خود را فراموش کرده\u200Cاید؟",
                Font = FigmaWindowsTheme.Font(10f),
                LinkBehavior = LinkBehavior.AlwaysUnderline,
                LinkColor = LoginChrome.Muted,
                ActiveLinkColor = LoginChrome.Primary,
                VisitedLinkColor = LoginChrome.Muted,
                DisabledLinkColor = LoginChrome.Placeholder,
                BackColor = Color.White,
                Cursor = Cursors.Hand,
                TabStop = true
            };
            // The link area covers the whole text, so a click anywhere on it raises LinkClicked.
            forgot.LinkArea = new LinkArea(0, forgot.Text.Length);
            forgot.LinkClicked += onClick;
            host.Controls.Add(forgot);

            host.Resize += (s, e) =>
            {
                forgot.Location = new Point(
                    0,
                    Math.Max(0, (host.ClientSize.Height - forgot.Height) / 2));
            };

            return host;
        }

        /// <summary>
        /// Moves the strip by one chip width plus the 8-pixel gap, at least 80 pixels, or 88 when
        /// there are no chips. For example, five 80-wide chips give content 8 + 400 + 32 = 440; in
        /// a 300-wide viewport maxOffset is 140, so two clicks move the offset from 0 to 88 and
        /// then to min(140, 176) = 140.
        /// </summary>
        private void ScrollUsers(int direction)
        {
            if (_flpUsers == null || _pnlUsersClip == null)
            {
                return;
            }

            int step = UserCardsContentWidth() > 0 ? Math.Max(80, _flpUsers.Controls.Count == 0 ? 88 : _flpUsers.Controls[0].Width + 8) : 88;
            int maxOffset = Math.Max(0, UserCardsContentWidth() - _pnlUsersClip.ClientSize.Width);
            _userScrollOffset = Math.Max(0, Math.Min(maxOffset, _userScrollOffset + direction * step));
            LayoutUserCards();
        }

        /// <summary>
        /// Content width is 8 pixels of padding plus each chip width plus an 8-pixel gap between
        /// neighbours; an empty strip is 8 wide, and 0 is returned only before the strip exists.
        /// </summary>
        private int UserCardsContentWidth()
        {
            if (_flpUsers == null)
            {
                return 0;
            }

            int total = 8;
            int n = _flpUsers.Controls.Count;
            for (int i = 0; i < n; i++)
            {
                total += _flpUsers.Controls[i].Width;
                if (i < n - 1)
                {
                    total += 8;
                }
            }

            return total;
        }

        /// <summary>
        /// Recomputes the strip geometry and arrow states from the current chips and offset. It
        /// returns early while the viewport still has zero width, which is why ShowLogin defers a
        /// call with BeginInvoke.
        /// </summary>
        private void LayoutUserCards()
        {
            if (_flpUsers == null || _pnlUsersClip == null)
            {
                return;
            }

            int viewportWidth = _pnlUsersClip.ClientSize.Width;
            int viewportHeight = _pnlUsersClip.ClientSize.Height;
            // Before the first layout pass the clip panel can report zero width; placing chips
            // then would give negative positions, so nothing is changed.
            if (viewportWidth <= 0)
            {
                return;
            }

            int n = _flpUsers.Controls.Count;
            int rowHeight = 0;
            for (int i = 0; i < n; i++)
            {
                rowHeight = Math.Max(rowHeight, _flpUsers.Controls[i].Height);
            }

            int contentWidth = UserCardsContentWidth();
            int maxOffset = Math.Max(0, contentWidth - viewportWidth);
            _userScrollOffset = Math.Max(0, Math.Min(maxOffset, _userScrollOffset));

            // The offset is clamped again here because chips may have been removed or the viewport
            // widened since the last scroll.
            int strip = Math.Max(contentWidth, 1);
            int innerHeight = Math.Max(rowHeight + 8, 1);
            if (viewportHeight > 0)
            {
                innerHeight = Math.Min(innerHeight, viewportHeight);
            }

            _flpUsers.RightToLeft = RightToLeft.No;
            _flpUsers.Size = new Size(strip, innerHeight);
            // At offset 0 the strip's right edge meets the viewport's right edge, so the first
            // chips are visible; a larger offset slides the strip right and brings later chips in
            // from the left.
            _flpUsers.Location = new Point(
                viewportWidth - strip + _userScrollOffset,
                Math.Max(0, (viewportHeight - innerHeight) / 2));

            // Chips are centered vertically in the strip with at least 4 pixels above them;
            // 112-high chips in a 120-high strip sit at y 4.
            int y = Math.Max(4, (innerHeight - rowHeight) / 2);
            int rightEdge = strip - 4;
            // Chips are placed right to left in collection order, starting 4 pixels from the
            // strip's right edge, so the first chip, normally the most recently used user, is
            // rightmost.
            for (int i = 0; i < n; i++)
            {
                Control chip = _flpUsers.Controls[i];
                chip.Margin = new Padding(0);
                rightEdge -= chip.Width;
                chip.Location = new Point(rightEdge, y);
                rightEdge -= 8;
            }

            // Each arrow is enabled only when the strip overflows and there is room to move in its
            // direction: the left arrow while the offset is below maxOffset, the right arrow while
            // it is above 0.
            bool overflow = maxOffset > 0;
            if (_btnPrevUsers != null)
            {
                _btnPrevUsers.Enabled = overflow && _userScrollOffset < maxOffset;
                _btnPrevUsers.Cursor = _btnPrevUsers.Enabled ? Cursors.Hand : Cursors.Default;
            }

            if (_btnNextUsers != null)
            {
                _btnNextUsers.Enabled = overflow && _userScrollOffset > 0;
                _btnNextUsers.Cursor = _btnNextUsers.Enabled ? Cursors.Hand : Cursors.Default;
            }
        }

        /// <summary>
        /// A 28-pixel row whose right-to-left flow puts the lead label on the right and the bold
        /// sign-up label to its left; the flow is re-centered on every resize.
        /// </summary>
        private Panel BuildSignupRow()
        {
            var host = new Panel
            {
                Height = 28,
                BackColor = Color.White,
                Margin = new Padding(0),
            };

            // GrowAndShrink autosizing lets the flow take its width from the two labels, which the
            // resize handler needs to center it.
            var flow = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                BackColor = Color.White
            };

            var lblLead = new Label
            {
                AutoSize = true,
                Text = "حساب کاربری ندارید؟",
                Font = FigmaWindowsTheme.Font(10f),
                ForeColor = LoginChrome.Muted,
                Margin = new Padding(4, 0, 0, 0),
                Cursor = Cursors.Default
            };

            var lblLink = new Label
            {
                AutoSize = true,
                Text = "ثبت\u200Cنام کنید",
                Font = FigmaWindowsTheme.Font(10f, FontStyle.Bold),
                ForeColor = LoginChrome.Title,
                Cursor = Cursors.Hand,
                Margin = new Padding(0)
            };
            // The sign-up label is a plain Label, so its Click event switches to the registration
            // card.
            lblLink.Click += (s, e) => ShowRegister();

            flow.Controls.Add(lblLead);
            flow.Controls.Add(lblLink);
            host.Controls.Add(flow);

            host.Resize += (s, e) =>
            {
                flow.Location = new Point(
                    Math.Max(0, (host.ClientSize.Width - flow.Width) / 2),
                    Math.Max(0, (host.ClientSize.Height - flow.Height) / 2));
            };

            return host;
        }

        /// <summary>
        /// Enter moves through first name, last name, national code, mobile, password and
        /// confirmation; Enter in the confirmation field clicks the register button. The link at
        /// the bottom returns to the login card.
        /// </summary>
        private void BuildRegisterPanel()
        {
            _pnlRegister = NewCard();
            _pnlRegister.AutoScroll = true;

            _txtRegFname = new LoginField("نام", "نام");
            _txtRegLname = new LoginField("نام خانوادگی", "نام خانوادگی");
            _txtRegMeli = new LoginField("کد ملی", "کد ملی خود را وارد کنید");
            _txtRegMobile = new LoginField("شماره موبایل", "شماره موبایل خود را وارد کنید");
            _txtRegPass = new LoginField("رمز عبور", "رمز عبور", password: true);
            _txtRegPass2 = new LoginField("تکرار رمز عبور", "تکرار رمز عبور", password: true);

            _btnRegister = PrimaryButton("ثبت\u200Cنام");
            _btnRegister.Click += async (s, e) => await RegisterAsync();

            // Each call moves focus forward on Enter rather than submitting; only the last field
            // clicks the button.
            WireEnterToSubmit(_txtRegFname, _txtRegLname);
            WireEnterToSubmit(_txtRegLname, _txtRegMeli);
            WireEnterToSubmit(_txtRegMeli, _txtRegMobile);
            WireEnterToSubmit(_txtRegMobile, _txtRegPass);
            WireEnterToSubmit(_txtRegPass, _txtRegPass2);
            _txtRegPass2.BoxKeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    _btnRegister.PerformClick();
                }
            };

            LinkLabel backLogin = Link("حساب کاربری دارید؟ وارد شوید");
            backLogin.LinkClicked += (s, e) => ShowLogin();

            AddStacked(_pnlRegister,
                _txtRegFname,
                _txtRegLname,
                _txtRegMeli,
                _txtRegMobile,
                _txtRegPass,
                _txtRegPass2,
                _btnRegister,
                backLogin);

            _pnlRight.Controls.Add(_pnlRegister);
        }

        /// <summary>
        /// Admin national code and password are stacked above the lab code because the list link in
        /// the lab caption signs in with those two fields before it can show any labs.
        /// </summary>
        private void BuildActivatePanel()
        {
            _pnlActivate = NewCard();

            _txtActLab = new LoginField("کد آزمایشگاه", "کد آزمایشگاه ثبت\u200Cشده در واکاوه");
            // Opens the lab picker, which needs the admin code and password to be filled first.
            _txtActLab.AddCaptionLink("انتخاب از لیست", async (s, e) => await PickLabFromWebAsync());
            _txtActUser = new LoginField("کد ملی ادمین آزمایشگاه", "کد ملی");
            _txtActPass = new LoginField("رمز عبور", "رمز عبور وب", password: true);

            _btnActivate = PrimaryButton("فعال\u200Cسازی و دریافت اطلاعات");
            _btnActivate.Click += async (s, e) => await ActivateAsync();

            WireEnterToSubmit(_txtActUser, _txtActPass);
            WireEnterToSubmit(_txtActPass, _txtActLab);
            _txtActLab.BoxKeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    _btnActivate.PerformClick();
                }
            };

            LinkLabel regLink = Link("ثبت\u200Cنام آزمایشگاه در سایت واکاوه");
            regLink.LinkClicked += (s, e) => OpenUrl(LaboratoryRegisterUrl);

            // Stack and tab order: admin code, password, lab code, activate button, then the lab
            // registration link.
            AddStacked(_pnlActivate, _txtActUser, _txtActPass, _txtActLab, _btnActivate, regLink);
            _pnlRight.Controls.Add(_pnlActivate);
        }

        /// <summary>
        /// Builds the centered footer with two clickable items: help shows an information box, and
        /// support opens the site through OpenUrl.
        /// </summary>
        private void BuildFooter()
        {
            _pnlFooter = new Panel { Height = 40, BackColor = Color.White };
            var flow = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                BackColor = Color.White
            };

            Control help = FooterItem("راهنما", "login-help", (s, e) =>
            {
                // Stores a pipe-separated key in a shared static on Facad before the information
                // box is shown.
                Facad.Facad.FormDoubleClick = "DocList|نرم افزار|فایل آموزشی|فرم ورود";
                MessageBox.Show(this, "برای راهنما از بخش مستندات نرم\u200Cافزار استفاده کنید.", "راهنما", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
            });

            Control support = FooterItem("تماس با پشتیبانی", "login-phone", (s, e) => OpenUrl("https://lab-portal.example"));

            // Fixed widths so the flow can measure and center the pair; FooterItem positions icon
            // and text within these widths.
            help.Width = 92;
            support.Width = 156;

            flow.Controls.Add(help);
            flow.Controls.Add(support);
            _pnlFooter.Controls.Add(flow);
            _pnlFooter.Resize += (s, e) =>
            {
                flow.Location = new Point(
                    Math.Max(0, (_pnlFooter.ClientSize.Width - flow.Width) / 2),
                    Math.Max(0, (_pnlFooter.ClientSize.Height - flow.Height) / 2));
            };

            _pnlRight.Controls.Add(_pnlFooter);
        }

        /// <summary>
        /// Cards start hidden; ShowOnly makes exactly one of the three visible.
        /// </summary>
        private static Panel NewCard()
        {
            return new Panel { Visible = false, BackColor = Color.White };
        }

        /// <summary>
        /// Full-width primary button docked to the top of its card, with a darker hover color and
        /// rounded corners.
        /// </summary>
        private static FigmaRoundedButton PrimaryButton(string text)
        {
            return new FigmaRoundedButton
            {
                Text = text,
                Height = LoginChrome.ButtonH,
                Dock = DockStyle.Top,
                BackColor = LoginChrome.Primary,
                ForeColor = Color.White,
                Font = FigmaWindowsTheme.Font(12f, FontStyle.Bold),
                CornerRadius = 16,
                HoverBackColor = Color.FromArgb(122, 46, 224),
                Margin = new Padding(0, 16, 0, 8)
            };
        }

        /// <summary>
        /// Centered, top-docked link row used for the back-to-login and lab registration links.
        /// </summary>
        private static LinkLabel Link(string text)
        {
            return new LinkLabel
            {
                Text = text,
                Height = 28,
                Dock = DockStyle.Top,
                TextAlign = ContentAlignment.MiddleCenter,
                LinkColor = FigmaWindowsTheme.TextSecondary,
                ActiveLinkColor = LoginChrome.Accent
            };
        }

        /// <summary>
        /// Icon is pinned 18 pixels from the right edge and the label sits 6 pixels to its left,
        /// clamped at 0. The host, label and icon all share the click handler, so the whole item
        /// responds to a click.
        /// </summary>
        private Control FooterItem(string text, string icon, EventHandler click)
        {
            var host = new Panel
            {
                Height = 36,
                Cursor = Cursors.Hand,
                BackColor = Color.White,
                Margin = new Padding(6, 0, 6, 0)
            };

            var pic = new PictureBox
            {
                Size = new Size(16, 16),
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = FigmaAssets.Get(icon),
                BackColor = Color.Transparent
            };

            var lbl = new Label
            {
                Text = text,
                AutoSize = true,
                ForeColor = FigmaWindowsTheme.TextSecondary,
                Font = FigmaWindowsTheme.Font(9.5f),
                Cursor = Cursors.Hand,
                BackColor = Color.Transparent
            };

            host.Controls.Add(lbl);
            host.Controls.Add(pic);

            // Positions are recomputed on every layout pass, so text width changes from the font
            // are picked up.
            host.Layout += (s, e) =>
            {
                pic.Location = new Point(host.Width - 18, (host.Height - pic.Height) / 2);
                lbl.Location = new Point(Math.Max(0, pic.Left - 6 - lbl.Width), (host.Height - lbl.Height) / 2);
            };
            host.Click += click;
            lbl.Click += click;
            pic.Click += click;
            return host;
        }

        /// <summary>
        /// Dock layout handles the last-added control first, so adding in reverse makes controls[0]
        /// the top item. TabIndex follows the order given, not the add order, so Tab moves down the
        /// stack.
        /// </summary>
        private static void AddStacked(Panel host, params Control[] controls)
        {
            for (int i = controls.Length - 1; i >= 0; i--)
            {
                controls[i].Dock = DockStyle.Top;
                controls[i].TabIndex = i;
                host.Controls.Add(controls[i]);
            }
        }

        /// <summary>
        /// SuppressKeyPress keeps the Enter key from reaching the TextBox, which would otherwise
        /// beep on a single-line box.
        /// </summary>
        private static void WireEnterToSubmit(LoginField from, LoginField next)
        {
            from.BoxKeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    next.Focus();
                }
            };
        }

        /// <summary>
        /// Pops and runs the last screen pushed, or falls back to the login card when nothing was
        /// pushed.
        /// </summary>
        private void NavigateBack()
        {
            if (_navHistory.Count > 0)
            {
                Action nav = _navHistory.Pop();
                nav();
                return;
            }

            ShowLogin();
        }

        /// <summary>
        /// Activation is a top-level screen, so history is cleared and the back button hidden.
        /// </summary>
        private void ShowActivate()
        {
            _btnBack.Visible = false;
            _navHistory.Clear();
            SetHero("login-hero");
            SetHeaderTitle("فعال\u200Cسازی نرم\u200Cافزار");
            _lblSubtitle.Text = "اول کد ملی و رمز را وارد کنید، بعد کد آزمایشگاه";

            ShowOnly(_pnlActivate);
            ClearError();
        }

        /// <summary>
        /// Re-checks activation each time, so the login card cannot be reached until the local
        /// registration is usable.
        /// </summary>
        private void ShowLogin()
        {
            if (!IsSoftwareActivated())
            {
                ShowActivate();
                return;
            }

            _btnBack.Visible = false;
            _navHistory.Clear();
            SetHero("login-hero");
            SetHeaderTitle("ورود به واکاوه");
            _lblSubtitle.Text = "به حساب کاربری خود وارد شوید";

            // Users are reloaded only when log.dmc has entries; otherwise the carousel keeps the
            // chips it already has, which is none on first display.
            if (HasDeviceUsers())
            {
                LoadUsers(false);
            }

            // The carousel appears only when at least one chip was built.
            _pnlUserCarousel.Visible = _chips.Count > 0;
            _txtUser.Visible = true;
            ShowOnly(_pnlLogin);
            ClearError();
            // Deferred with BeginInvoke so LayoutUserCards runs after the carousel has been laid
            // out and its viewport has a real width.
            if (_pnlUserCarousel.Visible && IsHandleCreated)
            {
                BeginInvoke(new Action(LayoutUserCards));
            }
        }

        /// <summary>
        /// Guarded the same way as ShowLogin, and pushes ShowLogin so the back button returns to
        /// the login card.
        /// </summary>
        private void ShowRegister()
        {
            if (!IsSoftwareActivated())
            {
                ShowActivate();
                return;
            }

            // The history is cleared by ShowLogin and ShowActivate, so repeated visits to this
            // card do not grow the stack.
            _navHistory.Push(() => ShowLogin());
            _btnBack.Visible = true;
            SetHero("login-hero-signup");
            SetHeaderTitle("ثبت نام در واکاوه");
            _lblSubtitle.Text = "حساب کاربری خود را ایجاد کنید";

            ShowOnly(_pnlRegister);
            ClearError();
        }

        /// <summary>
        /// Shows one card and hides the others, then points AcceptButton at that card's main
        /// button, so Enter anywhere on the form submits that card.
        /// </summary>
        private void ShowOnly(Panel panel)
        {
            _pnlLogin.Visible = panel == _pnlLogin;
            _pnlRegister.Visible = panel == _pnlRegister;
            _pnlActivate.Visible = panel == _pnlActivate;

            if (panel == _pnlLogin)
            {
                AcceptButton = _btnLogin;
            }
            else if (panel == _pnlRegister)
            {
                AcceptButton = _btnRegister;
            }
            else if (panel == _pnlActivate)
            {
                AcceptButton = _btnActivate;
            }
            else
            {
                AcceptButton = null;
            }

            LayoutRight();
        }

        /// <summary>
        /// Keeps the current hero image when the asset lookup returns null.
        /// </summary>
        private void SetHero(string name)
        {
            Image image = FigmaAssets.Get(name);
            if (image != null)
            {
                _picHero.Image = image;
            }
        }

        /// <summary>
        /// Hides the error label and web link, clears every field hint, and re-runs the layout so
        /// the cards move back up.
        /// </summary>
        private void ClearError()
        {
            _lblError.Visible = false;
            _lblError.Text = "";
            _lnkCheckWeb.Visible = false;
            ClearFieldErrors();
            LayoutRight();
        }

        private void ClearFieldErrors()
        {
            foreach (LoginField field in new[] { _txtUser, _txtPass, _txtActLab, _txtActUser, _txtActPass,
                _txtRegFname, _txtRegLname, _txtRegMeli, _txtRegMobile, _txtRegPass, _txtRegPass2 })
            {
                if (field != null)
                {
                    field.SetError(null);
                }
            }
        }

        /// <summary>
        /// Showing the label and link pushes the cards down by 40 and, when offerWeb is true,
        /// another 26 pixels.
        /// </summary>
        private void ShowError(string text, bool offerWeb)
        {
            _lblError.Text = text;
            _lblError.Visible = true;
            _lnkCheckWeb.Visible = offerWeb;
            LayoutRight();
        }

        /// <summary>
        /// Missing fields and null text both become an empty string; other values are trimmed.
        /// </summary>
        private static string GetField(LoginField field)
        {
            return field != null ? (field.Value ?? "").Trim() : "";
        }

        /// <summary>
        /// Checks the credentials against the local store first. On success it marks the form busy,
        /// records the user and finishes the login; on failure it reports whether the user or only
        /// the password was wrong, offers the web check, and keeps the credentials for it.
        /// </summary>
        private async Task TryLoginAsync(string meli, string password, bool fromUserList)
        {
            if (_busy)
            {
                return;
            }

            // Only the username goes through ToEn; the password is used as typed, apart from the
            // trimming in GetField.
            meli = ToEn(meli);
            if (string.IsNullOrEmpty(meli) || string.IsNullOrEmpty(password))
            {
                if (string.IsNullOrEmpty(meli))
                {
                    _txtUser.SetError("نام کاربری را وارد کنید.");
                }

                if (string.IsNullOrEmpty(password))
                {
                    _txtPass.SetError("رمز عبور را وارد کنید.");
                }

                return;
            }

            Facad.Facad.addEvent("start login");

            // The local check runs before BeginBusy, so a rejected password never sets the busy
            // flag.
            if (Facad.Facad.UserLogin(meli, password))
            {
                if (!BeginBusy())
                {
                    return;
                }

                try
                {
                    // AfterPasswordOkAsync reads the static User to look up roles, so it must be
                    // set before that call.
                    User = meli;
                    nameuser = Facad.Facad.UserGetOnlineUserFullName();
                    AddUserToLoginFile(User);
                    await AfterPasswordOkAsync().ConfigureAwait(true);
                }
                finally
                {
                    EndBusy();
                }
                return;
            }

            // Picks which field gets the hint: the password when the user exists locally, the
            // username otherwise.
            bool localExists = LocalUserExists(meli);
            if (localExists)
            {
                _txtPass.SetError("رمز عبور معتبر نیست.");
            }
            else
            {
                _txtUser.SetError("کاربر در این دستگاه پیدا نشد.");
            }

            ShowError(localExists
                ? "رمز عبور معتبر نیست. اگر رمز را روی وب عوض کرده\u200Cاید، «بررسی از وب» را بزنید."
                : "کاربر در این دستگاه پیدا نشد. می\u200Cتوانید از وب بررسی کنید.", true);

            // Kept for CheckFromWebAsync, which prefers these over the field contents.
            _pendingMeli = meli;
            _pendingPass = password;
        }

        /// <summary>
        /// Runs the web sign-in with the stored pending pair, or with the login fields when no pair
        /// is stored.
        /// </summary>
        private async Task CheckFromWebAsync()
        {
            // Once set, the pending pair takes priority, so editing the username after a failed
            // attempt does not change which account is checked.
            string meli = ToEn(string.IsNullOrEmpty(_pendingMeli) ? GetField(_txtUser) : _pendingMeli);
            string password = string.IsNullOrEmpty(_pendingPass) ? GetField(_txtPass) : _pendingPass;
            if (string.IsNullOrEmpty(meli) || string.IsNullOrEmpty(password))
            {
                if (string.IsNullOrEmpty(meli))
                {
                    _txtUser.SetError("نام کاربری را وارد کنید.");
                }

                if (string.IsNullOrEmpty(password))
                {
                    _txtPass.SetError("رمز عبور را وارد کنید.");
                }

                return;
            }

            await LoginFromWebAsync(meli, password, false);
        }

        /// <summary>
        /// Web fallback login: sign in on the web, make sure the account belongs to this
        /// installation's lab, copy it into the local store, then retry the local login and finish
        /// the session.
        /// </summary>
        private async Task LoginFromWebAsync(string meli, string password, bool allowSignUpPrompt)
        {
            if (!BeginBusy())
            {
                return;
            }

            try
            {
                // A null or failed result is handled in three ways: a new web user is sent to the
                // registration card with the national code prefilled, a zero HTTP status is
                // reported as a connection failure, and anything else as wrong credentials.
                WebAuthResult auth = await _api.SignInDetailedAsync(meli, password);
                if (auth == null || !auth.Ok)
                {
                    if (auth != null && auth.IsNewUser)
                    {
                        ShowError("این کاربر روی وب ثبت نشده است. از فرم ثبت\u200Cنام استفاده کنید.", false);
                        ShowRegister();
                        _txtRegMeli.Value = meli;
                        return;
                    }

                    if (auth != null && auth.HttpStatus == 0)
                    {
                        ShowError("ارتباط با سرور برقرار نشد. اتصال اینترنت را بررسی کنید.", false);
                        return;
                    }

                    ShowError("کد ملی یا رمز عبور روی وب اشتباه است.", false);
                    return;
                }

                // Membership is checked against the local lab code; if it is missing, the claim is
                // updated for that lab and the returned list is checked again, and the login fails
                // if it still does not contain the lab.
                if (!UserBelongsToThisLab(auth.OrgList, Facad.Facad.GetLabCode()))
                {
                    WebAuthResult claim = await _api.UpdateClaimAsync(Facad.Facad.GetLabCode()).ConfigureAwait(true);
                    if (claim == null || !claim.Ok || !UserBelongsToThisLab(claim.OrgList, Facad.Facad.GetLabCode()))
                    {
                        ShowError("این کاربر به آزمایشگاه این نرم\u200Cافزار دسترسی ندارد.", false);
                        return;
                    }
                }

                // The local user and roles must exist before the local UserLogin below can
                // succeed.
                await UpsertLocalFromWebAsync(meli, password);
                if (!Facad.Facad.UserLogin(meli, password))
                {
                    ShowError("اطلاعات از وب گرفته شد ولی ورود محلی انجام نشد.", false);
                    return;
                }

                User = meli;
                // A failing name lookup falls back to showing the national code as the display
                // name.
                try
                {
                    nameuser = Facad.Facad.UserGetOnlineUserFullName();
                }
                catch
                {
                    nameuser = meli;
                }

                AddUserToLoginFile(User);
                await AfterPasswordOkAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                ShowError("خطا در ارتباط با وب: " + ex.Message, false);
            }
            finally
            {
                EndBusy();
            }
        }

        /// <summary>
        /// Signs in with the admin credentials typed on the activation card, fetches the web lab
        /// catalog and lets the user pick a lab, whose code is written into the lab field.
        /// </summary>
        private async Task PickLabFromWebAsync()
        {
            if (!BeginBusy())
            {
                return;
            }

            string meli = ToEn(GetField(_txtActUser));
            string password = GetField(_txtActPass);
            // Missing credentials release the busy flag first, since the method returns before the
            // finally block is entered.
            if (meli == "" || password == "")
            {
                EndBusy();
                if (meli == "")
                {
                    _txtActUser.SetError("برای دیدن لیست، کد ملی را وارد کنید.");
                }

                if (password == "")
                {
                    _txtActPass.SetError("برای دیدن لیست، رمز عبور را وارد کنید.");
                }

                return;
            }

            try
            {
                // Failure handling checks the zero HTTP status before the new-user flag, so a
                // connection failure is reported even for unknown accounts.
                WebAuthResult auth = await _api.SignInDetailedAsync(meli, password).ConfigureAwait(true);
                if (auth == null || !auth.Ok)
                {
                    if (auth != null && auth.HttpStatus == 0)
                    {
                        ShowError("ارتباط با سرور برقرار نشد. اتصال اینترنت را بررسی کنید.", false);
                        return;
                    }

                    if (auth != null && auth.IsNewUser)
                    {
                        ShowError("این کاربر روی وب وجود ندارد. ابتدا در سایت واکاوه ثبت\u200Cنام کنید.", false);
                        return;
                    }

                    ShowError("کد ملی یا رمز ادمین اشتباه است.", false);
                    return;
                }

                // Catalog errors get their own message, passed through FriendlyApi, instead of
                // falling to the outer catch.
                List<WebLabCatalogItem> catalog;
                try
                {
                    catalog = await _api.GetLaboratoryCatalogAsync().ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    ShowError("دریافت لیست آزمایشگاه\u200Cها ممکن نشد. " + FriendlyApi(ex.Message), false);
                    return;
                }

                if (catalog == null || catalog.Count == 0)
                {
                    ShowError("لیست آزمایشگاه\u200Cهای وب خالی است.", false);
                    return;
                }

                // Busy is cleared before the modal picker so the wait cursor is not shown over it;
                // EndBusy only resets two fields, so the second call in finally changes nothing.
                EndBusy();
                using (var picker = new QcWebLaboratoryPickerForm(catalog))
                {
                    if (picker.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(picker.SelectedCode))
                    {
                        _txtActLab.Value = picker.SelectedCode;
                    }
                }
            }
            catch (Exception ex)
            {
                ShowError("خطا در دریافت لیست آزمایشگاه\u200Cها: " + ex.Message, false);
            }
            finally
            {
                EndBusy();
            }
        }

        /// <summary>
        /// Activation sequence: validate the three fields, sign in as the admin, make sure the
        /// admin belongs to the lab (updating the claim if needed), require the
        /// organization-manager role, fetch the lab from the server and check that its code matches
        /// and that it is approved and active, then write the local registration, copy the admin
        /// into the local store and log in.
        /// </summary>
        private async Task ActivateAsync()
        {
            if (!BeginBusy())
            {
                return;
            }

            string lab = ToEn(GetField(_txtActLab));
            string meli = ToEn(GetField(_txtActUser));
            string pass = GetField(_txtActPass);

            if (lab == "" || meli == "" || pass == "")
            {
                EndBusy();
                if (lab == "")
                {
                    _txtActLab.SetError("کد آزمایشگاه را وارد کنید.");
                }

                if (meli == "")
                {
                    _txtActUser.SetError("کد ملی را وارد کنید.");
                }

                if (pass == "")
                {
                    _txtActPass.SetError("رمز عبور را وارد کنید.");
                }

                return;
            }

            try
            {
                // The same three-way failure handling as PickLabFromWebAsync.
                WebAuthResult auth = await _api.SignInDetailedAsync(meli, pass).ConfigureAwait(true);
                if (auth == null || !auth.Ok)
                {
                    if (auth != null && auth.HttpStatus == 0)
                    {
                        ShowError("ارتباط با سرور برقرار نشد. اتصال اینترنت را بررسی کنید.", false);
                        return;
                    }

                    if (auth != null && auth.IsNewUser)
                    {
                        ShowError("این کاربر روی وب وجود ندارد. ابتدا در سایت واکاوه ثبت\u200Cنام کنید.", false);
                        return;
                    }

                    ShowError("کد ملی یا رمز ادمین اشتباه است.", false);
                    return;
                }

                // When the sign-in's organization list lacks the lab, the claim is updated for it
                // and a failed update ends activation.
                if (!UserBelongsToThisLab(auth.OrgList, lab))
                {
                    WebAuthResult claim = await _api.UpdateClaimAsync(lab).ConfigureAwait(true);
                    if (claim == null || !claim.Ok)
                    {
                        ShowError("این کاربر به آزمایشگاه واردشده دسترسی ندارد.", false);
                        return;
                    }

                    // Unlike the login path, a successful claim with a null or empty list is
                    // accepted; for example, Ok with OrgList null passes, while Ok with a list
                    // naming only other labs fails.
                    if (claim.OrgList != null && claim.OrgList.Count > 0 && !UserBelongsToThisLab(claim.OrgList, lab))
                    {
                        ShowError("این کاربر ادمین این آزمایشگاه نیست.", false);
                        return;
                    }
                }
                else
                {
                    // Already a member: the claim is still updated for this lab and the result is
                    // ignored.
                    await _api.UpdateClaimAsync(lab).ConfigureAwait(true);
                }

                // Only accounts with the organization-manager role on this lab may activate the
                // software.
                if (!await _api.HasOrganizationManagerAsync(meli, lab).ConfigureAwait(true))
                {
                    ShowError("این کاربر نقش مدیر سازمان (organization-manager) ندارد و اجازه فعال\u200Cسازی نرم\u200Cافزار را ندارد.", false);
                    return;
                }

                // Lab fetch errors get a specific message, passed through FriendlyApi, and stop
                // activation.
                WebLaboratoryInfo laboratory;
                try
                {
                    laboratory = await _api.GetMyLaboratoryAsync().ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    ShowError("دریافت اطلاعات آزمایشگاه ممکن نشد. " + FriendlyApi(ex.Message), false);
                    return;
                }

                if (laboratory == null || string.IsNullOrWhiteSpace(laboratory.Code))
                {
                    ShowError("آزمایشگاه روی سرور پیدا نشد.", false);
                    return;
                }

                // SameLab compares codes numerically when both parse, so a typed "0123" matches a
                // server code "123".
                if (!SameLab(laboratory.Code, lab))
                {
                    ShowError("کد آزمایشگاه با حساب ادمین هم\u200Cخوانی ندارد.", false);
                    return;
                }

                // A lab that exists but is not approved and active stops activation; a blank
                // status is shown with a fallback word.
                if (!laboratory.IsApprovedAndActive)
                {
                    string status = string.IsNullOrWhiteSpace(laboratory.Status) ? "نامشخص" : laboratory.Status;
                    ShowError("آزمایشگاه هنوز تأیید و فعال نشده است (وضعیت: " + status + "). پس از تأیید در واکاوه دوباره تلاش کنید.", false);
                    return;
                }

                // Registration is written before the user upsert, because UpsertLocalFromWebAsync
                // reads the lab code through Facad.GetLabCode.
                ApplyLocalRegistration(laboratory);
                await UpsertLocalFromWebAsync(meli, pass);

                // A successful local login finishes immediately; otherwise the form switches to
                // the login card with the national code prefilled.
                if (Facad.Facad.UserLogin(meli, pass))
                {
                    User = meli;
                    try
                    {
                        nameuser = Facad.Facad.UserGetOnlineUserFullName();
                    }
                    catch
                    {
                        nameuser = meli;
                    }

                    AddUserToLoginFile(User);
                    await AfterPasswordOkAsync().ConfigureAwait(true);
                    return;
                }

                ShowError("فعال\u200Cسازی انجام شد. حالا با همین کاربر وارد شوید.", false);
                ShowLogin();
                _txtUser.Value = meli;
            }
            catch (Exception ex)
            {
                ShowError("خطا در فعال\u200Cسازی: " + ex.Message, false);
            }
            finally
            {
                EndBusy();
            }
        }

        /// <summary>
        /// Validates the form, creates the account on the web, then copies it into the local store
        /// with the typed names and mobile and logs in locally.
        /// </summary>
        private async Task RegisterAsync()
        {
            if (!BeginBusy())
            {
                return;
            }

            string fname = GetField(_txtRegFname);
            string lname = GetField(_txtRegLname);
            string meli = ToEn(GetField(_txtRegMeli));
            string mobile = ToEn(GetField(_txtRegMobile));
            string pass = GetField(_txtRegPass);
            string pass2 = GetField(_txtRegPass2);

            // Busy is released before the hints are set because this early return bypasses the
            // finally block. A mismatch hint appears only when the first password is non-empty.
            if (fname == "" || lname == "" || meli == "" || mobile == "" || pass == "" || pass != pass2)
            {
                EndBusy();
                if (fname == "")
                {
                    _txtRegFname.SetError("نام را وارد کنید.");
                }

                if (lname == "")
                {
                    _txtRegLname.SetError("نام خانوادگی را وارد کنید.");
                }

                if (meli == "")
                {
                    _txtRegMeli.SetError("کد ملی را وارد کنید.");
                }

                if (mobile == "")
                {
                    _txtRegMobile.SetError("شماره موبایل را وارد کنید.");
                }

                if (pass == "")
                {
                    _txtRegPass.SetError("رمز عبور را وارد کنید.");
                }
                else if (pass != pass2)
                {
                    _txtRegPass2.SetError("رمز عبور یکسان نیست.");
                }

                return;
            }

            try
            {
                // The last argument of SignUpAsync is passed empty.
                WebAuthResult result = await _api.SignUpAsync(fname, lname, meli, mobile, pass, "");
                if (result == null || !result.Ok)
                {
                    // A message containing "Dublicate", compared case-insensitively, is treated as
                    // an existing web account: the web-check link is offered and the credentials
                    // are kept for it.
                    if (result != null && (result.Message ?? "").IndexOf("Dublicate", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        ShowError("این کاربر روی وب تکراری است. وارد شوید یا از «بررسی از وب» استفاده کنید.", true);
                        _pendingMeli = meli;
                        _pendingPass = pass;
                        return;
                    }

                    ShowError("ثبت\u200Cنام روی وب انجام نشد. " + FriendlyApi(result == null ? "" : result.Message), false);
                    return;
                }

                // Typed names and mobile are passed in, so web profile values are used only for
                // fields left blank.
                await UpsertLocalFromWebAsync(meli, pass, fname, lname, mobile);
                if (!Facad.Facad.UserLogin(meli, pass))
                {
                    ShowError("کاربر روی وب ساخته شد ولی ورود محلی انجام نشد.", false);
                    return;
                }

                User = meli;
                // The display name is built from the typed names without a local lookup.
                nameuser = (fname + " " + lname).Trim();
                AddUserToLoginFile(User);
                await AfterPasswordOkAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                ShowError("خطا در ثبت\u200Cنام: " + ex.Message, false);
            }
            finally
            {
                EndBusy();
            }
        }

        /// <summary>
        /// Asks the web API to send a password reset for the username in the login field; the hint
        /// wording depends on whether the carousel is showing.
        /// </summary>
        private async Task ForgotAsync()
        {
            string meli = ToEn(GetField(_txtUser));
            if (string.IsNullOrEmpty(meli))
            {
                // With the carousel visible the hint asks the user to pick a user chip, otherwise
                // to type a username.
                _txtUser.SetError(_pnlUserCarousel != null && _pnlUserCarousel.Visible
                    ? "ابتدا کاربر را انتخاب کنید."
                    : "ابتدا نام کاربری را وارد کنید.");
                return;
            }

            try
            {
                // Not guarded by BeginBusy; the outcome is shown in an information box whether or
                // not the call reports success.
                bool ok = await _api.ForgotPasswordAsync(meli);
                MessageBox.Show(this,
                    ok ? "اگر این کد ملی روی وب ثبت باشد، رمز جدید پیامک می\u200Cشود." : "ارسال رمز با خطا مواجه شد.",
                    "بازیابی رمز", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
            }
            catch (Exception ex)
            {
                ShowError("خطا در بازیابی رمز: " + ex.Message, false);
            }
        }

        /// <summary>
        /// Copies a web user into the local store: profile from the QC avatar endpoint, or the
        /// general profile when that returns nothing, with values filling only the blank arguments.
        /// It then inserts the person, saves any avatar, resolves roles and inserts the local user.
        /// </summary>
        private async Task UpsertLocalFromWebAsync(string meli, string password, string fname = null, string lname = null, string mobile = null)
        {
            WebQcUserProfileWithAvatar qcProfile = null;
            try
            {
                qcProfile = await _api.GetQcUserProfileWithAvatarAsync(meli).ConfigureAwait(true);
            }
            catch
            {
            }

            // Lookup errors are swallowed, so a missing profile leaves the values passed in
            // unchanged.
            if (qcProfile == null)
            {
                WebProfileInfo profile = null;
                try
                {
                    profile = await _api.GetProfileAsync(meli).ConfigureAwait(true);
                }
                catch
                {
                }

                if (profile != null)
                {
                    if (string.IsNullOrWhiteSpace(fname))
                    {
                        fname = profile.FirstName;
                    }

                    if (string.IsNullOrWhiteSpace(lname))
                    {
                        lname = profile.LastName;
                    }

                    if (string.IsNullOrWhiteSpace(mobile))
                    {
                        mobile = profile.Mobile;
                    }
                }
            }
            else
            {
                if (string.IsNullOrWhiteSpace(fname))
                {
                    fname = qcProfile.FirstName;
                }

                if (string.IsNullOrWhiteSpace(lname))
                {
                    lname = qcProfile.LastName;
                }

                if (string.IsNullOrWhiteSpace(mobile))
                {
                    mobile = qcProfile.Mobile;
                }
            }

            // Missing names become empty and a missing mobile becomes the national code, so
            // GenerateUserID always gets two non-null parts.
            fname = fname ?? "";
            lname = lname ?? "";
            mobile = string.IsNullOrWhiteSpace(mobile) ? meli : mobile;
            string lab = Facad.Facad.GetLabCode();

            // Person insert failures are ignored, so the user insert below still runs.
            try
            {
                Facad.Facad.personelInsert(fname, lname, meli, lab, mobile, password);
            }
            catch
            {
            }

            // The avatar file name falls back to PersonImageName when AvatarFileName is blank;
            // save errors are ignored.
            if (qcProfile != null && !string.IsNullOrWhiteSpace(qcProfile.AvatarBase64))
            {
                try
                {
                    QcLocalAvatarStore.SaveFromBase64(
                        meli,
                        qcProfile.AvatarBase64,
                        qcProfile.AvatarMimeType,
                        string.IsNullOrWhiteSpace(qcProfile.AvatarFileName) ? qcProfile.PersonImageName : qcProfile.AvatarFileName);
                }
                catch
                {
                }
            }

            // UserInsert sits outside any try, so its exceptions reach the caller's catch and show
            // as an error message.
            string[] roleIds = await ResolveLocalRoleIdsAsync(meli, lab).ConfigureAwait(true);
            // The ID is a hash of national code plus mobile, so the same person gets a different
            // ID if the mobile source differs between calls.
            Facad.Facad.UserInsert(GenerateUserID(meli, mobile), meli, lab, password, "true", "false", "false", roleIds);
        }

        /// <summary>
        /// Maps the user's web role names to local Role_id values. When none map and the user is an
        /// organization manager, it uses the local role with the fixed manager name, creating that
        /// role when it is missing. Every step swallows its own errors, so the result can be an
        /// empty array.
        /// </summary>
        private async Task<string[]> ResolveLocalRoleIdsAsync(string meli, string lab)
        {
            List<string> ids = new List<string>();
            // Role lookups need a signed-in client, so without a token the method returns no
            // roles.
            if (_api.HasToken)
            {
                try
                {
                    List<string> names = await _api.GetUserRolesAsync(meli, lab).ConfigureAwait(true);
                    if (names != null)
                    {
                        foreach (string name in names)
                        {
                            if (string.IsNullOrWhiteSpace(name))
                            {
                                continue;
                            }

                            try
                            {
                                // The first matching row's Role_id is used; names with no local
                                // role are skipped.
                                DataSet ds = Facad.Facad.RoleGetKhasListByName(name.Trim());
                                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                                {
                                    ids.Add(ds.Tables[0].Rows[0]["Role_id"].ToString());
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            // The manager check runs only when no web role name mapped to a local role.
            bool organizationManager = false;
            if (ids.Count == 0 && _api.HasToken)
            {
                try
                {
                    organizationManager = await _api.HasOrganizationManagerAsync(meli, lab).ConfigureAwait(true);
                }
                catch
                {
                    organizationManager = false;
                }
            }

            if (ids.Count == 0 && organizationManager)
            {
                try
                {
                    DataSet mgrDs = Facad.Facad.RoleGetKhasListByName("مدیر سیستم");
                    string mgrId = mgrDs != null && mgrDs.Tables.Count > 0 && mgrDs.Tables[0].Rows.Count > 0
                        ? mgrDs.Tables[0].Rows[0]["Role_id"].ToString()
                        : "";
                    // With no existing role by that name, a new id comes from RoleGetNextCode.
                    if (string.IsNullOrEmpty(mgrId))
                    {
                        mgrId = Facad.Facad.RoleGetNextCode("1");
                    }

                    // The role row is created with the fixed manager name and a fixed permission
                    // string only when the id does not exist yet.
                    if (!Facad.Facad.IsRole(mgrId))
                    {
                        Facad.Facad.RoleInsert(mgrId, "مدیر سیستم", "11111111111111111111111111111111111111110");
                    }

                    ids.Add(mgrId);
                }
                catch
                {
                    // On any failure above, the next role code is added without creating a role
                    // row for it.
                    try
                    {
                        ids.Add(Facad.Facad.RoleGetNextCode("1"));
                    }
                    catch
                    {
                    }
                }
            }

            return ids.ToArray();
        }

        /// <summary>
        /// Writes the server's lab data into the local store: the lab rate, two pipe-separated
        /// register lines, and a laboratory row. Blank province, university and county become "0",
        /// a blank rate "4", and a blank type a fixed default label.
        /// </summary>
        private void ApplyLocalRegistration(WebLaboratoryInfo lab)
        {
            // A null code becomes empty so the joins below never fail.
            string code = (lab.Code ?? "").Trim();
            string province = string.IsNullOrWhiteSpace(lab.Province) ? "0" : lab.Province;
            string university = string.IsNullOrWhiteSpace(lab.UniversityCode) ? "0" : lab.UniversityCode;
            string county = string.IsNullOrWhiteSpace(lab.CountyCode) ? "0" : lab.CountyCode;
            string rate = string.IsNullOrWhiteSpace(lab.Rate) ? "4" : lab.Rate;
            string type = string.IsNullOrWhiteSpace(lab.Type) ? "آزمایشگاه" : lab.Type;
            try
            {
                Facad.Facad.SetLabRate(rate);
            }
            catch
            {
            }

            // Eleven fields joined by pipes; string.Join writes null entries as empty, so missing
            // fields leave empty slots, not a shorter line.
            string line1 = string.Join("|", new[] {
                code, lab.Name, lab.Fanni, lab.Madrak, lab.StartYear, lab.MNumber, lab.ActiveShift, lab.Tel, lab.Mobile, lab.Email, lab.Address
            });
            // For example, code "123" with every location field blank gives "123|0|0|0".
            string line2 = code + "|" + province + "|" + university + "|" + county;
            Facad.Facad.SetRegister(true, line1, line2);

            // Only the laboratory table writes are wrapped; SetRegister above can still throw to
            // ActivateAsync.
            try
            {
                // An existing row for the code is updated in place. Otherwise, if a row "1000"
                // exists it is updated with "1000" as the final argument where the other branch
                // passes the code itself; with neither row present a new one is inserted.
                if (!Facad.Facad.IsLaboratory(code))
                {
                    if (!Facad.Facad.IsLaboratory("1000"))
                    {
                        Facad.Facad.LaboratoryInsert(code, university, county, province, lab.Name, rate, lab.Fanni, lab.Madrak,
                            lab.StartYear, lab.MNumber, lab.ActiveShift, lab.Tel, lab.Address, true, type);
                    }
                    else
                    {
                        Facad.Facad.LaboratoryUpdate(code, university, county, province, lab.Name, rate, lab.Fanni, lab.Madrak,
                            lab.StartYear, lab.MNumber, lab.ActiveShift, lab.Tel, lab.Address, type, "1000");
                    }
                }
                else
                {
                    Facad.Facad.LaboratoryUpdate(code, university, county, province, lab.Name, rate, lab.Fanni, lab.Madrak,
                        lab.StartYear, lab.MNumber, lab.ActiveShift, lab.Tel, lab.Address, type, code);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Picks the role for the session, records it in the role fields and QcSessionAccess,
        /// resolves the organization-manager flag locally and then, with a token, in the
        /// background, and closes the form. Any exception shows an error and leaves the form open.
        /// </summary>
        private async Task AfterPasswordOkAsync()
        {
            try
            {
                // Reads the static User, so every caller sets it first.
                DataSet rolesDs = Facad.Facad.RoleGetUserRoleList(User);
                DataTable roles = rolesDs != null && rolesDs.Tables.Count > 0 ? rolesDs.Tables[0] : null;
                string chosen = "";
                if (roles != null)
                {
                    for (int i = 0; i < roles.Rows.Count; i++)
                    {
                        string roleId = Convert.ToString(roles.Rows[i]["Role_id"]);
                        if (string.IsNullOrWhiteSpace(roleId))
                        {
                            continue;
                        }

                        string[] codes = UserGetSecurityCode(roleId) ?? new string[0];
                        // The first role whose codes include "QC" wins; until one does, the first
                        // non-blank role is kept. For example, roles A (no QC) and B (QC) first
                        // choose A, then B, and the loop stops at B.
                        if (FindPermission(codes, "QC") || string.IsNullOrEmpty(chosen))
                        {
                            chosen = roleId;
                            if (FindPermission(codes, "QC"))
                            {
                                break;
                            }
                        }
                    }
                }

                // With no pick from the loop, the first row's Role_id is used as-is.
                if (string.IsNullOrWhiteSpace(chosen) && roles != null && roles.Rows.Count > 0)
                {
                    chosen = Convert.ToString(roles.Rows[0]["Role_id"]);
                }

                // A user without any role still logs in, with an empty role id and no security
                // codes.
                bool hasAssignedRole = !string.IsNullOrWhiteSpace(chosen);
                _roleId = hasAssignedRole ? chosen : "";
                _securityCode = hasAssignedRole ? (UserGetSecurityCode(_roleId) ?? new string[0]) : new string[0];
                // Marks the login as complete for GetWorkRoleCode, whatever role was chosen.
                _roleCode = 1;
                QcSessionAccess.SetHasAssignedRole(hasAssignedRole);

                string labForApi = "";
                try
                {
                    labForApi = Facad.Facad.GetLabCode();
                }
                catch
                {
                }

                // A failing local resolution sets the manager flag to false instead of stopping
                // the login.
                try
                {
                    QcSessionAccess.ResolveOrganizationManagerLocal(User);
                    if (hasAssignedRole)
                    {
                        QcSessionAccess.SetHasAssignedRole(true);
                    }
                }
                catch
                {
                    QcSessionAccess.SetOrganizationManager(false);
                    QcSessionAccess.SetHasAssignedRole(hasAssignedRole);
                }

                // Values are copied into locals so the background task does not read form fields
                // after the form closes; the assigned-role flag is set again after the remote
                // resolution.
                if (_api != null && _api.HasToken)
                {
                    string userForApi = User;
                    string labCapture = labForApi;
                    bool keepRole = hasAssignedRole;
                    LordetroWebApiClient api = _api;
                    // Fire-and-forget: the form closes right away and the task's errors are
                    // ignored.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await QcSessionAccess.ResolveOrganizationManagerAsync(userForApi, labCapture, api).ConfigureAwait(false);
                            if (keepRole)
                            {
                                QcSessionAccess.SetHasAssignedRole(true);
                            }
                        }
                        catch
                        {
                        }
                    });
                }

                // Sets DialogResult OK and closes; the static session fields stay set for the
                // caller.
                FinishOk();
            }
            catch (Exception ex)
            {
                ShowError("خطا در ورود کنترل کیفیت: " + ex.Message, false);
            }
        }

        /// <summary>
        /// Matches a permission case-insensitively after trimming each entry, so " qc " matches
        /// "QC"; a null array or null entries never match.
        /// </summary>
        private static bool FindPermission(string[] security, string permission)
        {
            if (security == null)
            {
                return false;
            }

            for (int i = 0; i < security.Length; i++)
            {
                if (string.Equals((security[i] ?? "").Trim(), permission, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rebuilds the carousel. The recent usernames from log.dmc come first in file order, then
        /// the remaining users returned by the lookup. The first chip is selected, avatars are
        /// fetched in the background, and the strip is laid out.
        /// </summary>
        private void LoadUsers(bool all)
        {
            _showAllUsers = all;
            string[] stored = null;
            try
            {
                // all = true skips log.dmc and lists every local user.
                if (all)
                {
                    _dsUsers = Facad.Facad.UserGetAllList();
                }
                else if (File.Exists("log.dmc"))
                {
                    // Each non-blank line is quoted with inner single quotes doubled and joined by
                    // commas; for lines "123" and "o'k" the filter becomes '123','o''k' after the
                    // trailing comma is trimmed.
                    stored = File.ReadAllLines("log.dmc");
                    string inList = "";
                    for (int i = 0; i < stored.Length; i++)
                    {
                        if (!string.IsNullOrWhiteSpace(stored[i]))
                        {
                            inList += "'" + stored[i].Trim().Replace("'", "''") + "',";
                        }
                    }

                    _dsUsers = inList != "" ? Facad.Facad.UserGetAllList(inList.Trim(',')) : Facad.Facad.UserGetAllList();
                }
                else
                {
                    _dsUsers = Facad.Facad.UserGetAllList();
                }
            }
            catch
            {
                // Any read or lookup error falls back to the full user list and drops the file
                // order.
                _dsUsers = Facad.Facad.UserGetAllList();
                stored = null;
            }

            // Old chips are removed and the scroll offset reset before new ones are added.
            _flpUsers.Controls.Clear();
            _chips.Clear();
            _userScrollOffset = 0;

            if (_dsUsers != null && _dsUsers.Tables.Count > 0)
            {
                DataTable users = _dsUsers.Tables[0];
                int avatarIdx = 0;
                // Names seen in log.dmc are tracked case-insensitively, so a user appears once
                // even if the file or the table lists it twice.
                if (!all && stored != null)
                {
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    // File order puts the most recently used user first, since AddUserToLoginFile
                    // writes newest first.
                    for (int si = 0; si < stored.Length; si++)
                    {
                        string name = (stored[si] ?? "").Trim();
                        if (string.IsNullOrEmpty(name) || !seen.Add(name))
                        {
                            continue;
                        }

                        DataRow row = FindUserRow(users, name);
                        if (row == null)
                        {
                            continue;
                        }

                        AddUserChip(row, avatarIdx++);
                    }

                    // Rows not already shown from the file follow in table order.
                    for (int r = 0; r < users.Rows.Count; r++)
                    {
                        string uname = users.Rows[r]["User_Username"].ToString().Trim();
                        if (!seen.Add(uname))
                        {
                            continue;
                        }

                        AddUserChip(users.Rows[r], avatarIdx++);
                    }
                }
                else
                {
                    for (int i = 0; i < users.Rows.Count; i++)
                    {
                        AddUserChip(users.Rows[i], avatarIdx++);
                    }
                }
            }

            // Selecting the first chip fills the username field and focuses the password field.
            if (_chips.Count > 0)
            {
                SelectUserChip(_chips[0]);
            }

            // Started without awaiting; it runs on the UI thread and updates chips as downloads
            // complete.
            LoadAvatarsFromWebAsync();
            LayoutUserCards();
        }

        /// <summary>
        /// Linear, case-insensitive search on the trimmed User_Username column; returns null when
        /// nothing matches or the inputs are empty.
        /// </summary>
        private static DataRow FindUserRow(DataTable table, string username)
        {
            if (table == null || string.IsNullOrEmpty(username))
            {
                return null;
            }

            for (int i = 0; i < table.Rows.Count; i++)
            {
                if (string.Equals(table.Rows[i]["User_Username"].ToString().Trim(), username, StringComparison.OrdinalIgnoreCase))
                {
                    return table.Rows[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Builds one 80x112 chip; the display name falls back to the username, and the avatar to a
        /// locally stored picture or else a fallback picked by index modulo the fallback count.
        /// </summary>
        private void AddUserChip(DataRow row, int avatarIndex)
        {
            string username = row["User_Username"].ToString().Trim();
            string rawDisplayName = row["User_Name"].ToString().Trim();
            string localImg = QcLocalAvatarStore.TryGetPersonImageName(username);
            Image localAvatar = QcLocalAvatarStore.TryLoadForUser(username, localImg);
            // The fixed chip size is what ScrollUsers and LayoutUserCards use for step and strip
            // width.
            var chip = new UserChip
            {
                UserName = username,
                DisplayName = string.IsNullOrEmpty(rawDisplayName) ? username : rawDisplayName,
                Avatar = localAvatar ?? (_avatars.Length == 0 ? null : _avatars[avatarIndex % _avatars.Length]),
                Width = 80,
                Height = 112
            };
            chip.Click += UserChip_Click;
            _flpUsers.Controls.Add(chip);
            _chips.Add(chip);
        }

        /// <summary>
        /// Downloads avatars for chips that have no locally stored picture and swaps them in. async
        /// void means callers cannot await it and exceptions must be caught inside, which the
        /// per-chip catch does.
        /// </summary>
        private async void LoadAvatarsFromWebAsync()
        {
            if (!_api.HasToken)
            {
                return;
            }

            // Iterates a snapshot, so a LoadUsers call during an await does not change the
            // collection being enumerated.
            foreach (UserChip chip in _chips.ToArray())
            {
                try
                {
                    string cachedImg = QcLocalAvatarStore.TryGetPersonImageName(chip.UserName);
                    Image cached = QcLocalAvatarStore.TryLoadForUser(chip.UserName, cachedImg);
                    // The probe image is only checked for existence, so it is disposed at once and
                    // the chip is skipped.
                    if (cached != null)
                    {
                        cached.Dispose();
                        continue;
                    }

                    // ConfigureAwait(true) brings execution back to the UI thread, which is
                    // required before touching the chip.
                    WebQcUserProfileWithAvatar profile = await _api.GetQcUserProfileWithAvatarAsync(chip.UserName).ConfigureAwait(true);
                    if (profile == null || string.IsNullOrWhiteSpace(profile.AvatarBase64))
                    {
                        continue;
                    }

                    string fileName = QcLocalAvatarStore.SaveFromBase64(
                        chip.UserName,
                        profile.AvatarBase64,
                        profile.AvatarMimeType,
                        string.IsNullOrWhiteSpace(profile.AvatarFileName) ? profile.PersonImageName : profile.AvatarFileName);

                    Image webImg = QcLocalAvatarStore.TryLoadForUser(chip.UserName, fileName);
                    if (webImg != null)
                    {
                        chip.Avatar = webImg;
                        chip.Invalidate();
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Selects the clicked chip.
        /// </summary>
        private void UserChip_Click(object sender, EventArgs e)
        {
            SelectUserChip(sender as UserChip);
        }

        /// <summary>
        /// Single selection: every chip is cleared, then the chosen one is marked, its username
        /// copied into the field, and the password cleared and focused.
        /// </summary>
        private void SelectUserChip(UserChip chip)
        {
            // Null senders and chips flagged IsNew are ignored.
            if (chip == null || chip.IsNew)
            {
                return;
            }

            foreach (UserChip c in _chips)
            {
                c.Selected = false;
            }

            chip.Selected = true;
            _txtUser.Value = chip.UserName;
            _txtPass.Value = "";
            _txtPass.Focus();
        }

        /// <summary>
        /// Asks the local store for one username, quoted with inner single quotes doubled; lookup
        /// errors count as not found.
        /// </summary>
        private static bool LocalUserExists(string meli)
        {
            try
            {
                DataSet ds = Facad.Facad.UserGetAllList("'" + meli.Replace("'", "''") + "'");
                return ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when any organization's laboratory code matches the lab under SameLab; a null or
        /// empty list is false.
        /// </summary>
        private static bool UserBelongsToThisLab(List<WebLabShort> orgs, string lab)
        {
            if (orgs == null || orgs.Count == 0)
            {
                return false;
            }

            foreach (WebLabShort o in orgs)
            {
                if (SameLab(o.LaboratoryCode, lab))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Blank on either side never matches. When both parse as decimals they are compared as
        /// numbers, so "0123" equals "123" and "12.0" equals "12"; otherwise the trimmed text is
        /// compared case-insensitively.
        /// </summary>
        private static bool SameLab(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            {
                return false;
            }

            decimal da;
            decimal db;
            if (decimal.TryParse(a.Trim(), out da) && decimal.TryParse(b.Trim(), out db))
            {
                return da == db;
            }

            return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Moves the user to the top of log.dmc and keeps at most four entries, dropping blanks and
        /// any other copy of the same name. For example, a, b, c, d with user c becomes c, a, b, d,
        /// and with user e becomes e, a, b, c. Write errors are ignored.
        /// </summary>
        private void AddUserToLoginFile(string user)
        {
            try
            {
                if (File.Exists("log.dmc"))
                {
                    string[] old = File.ReadAllLines("log.dmc");
                    var keep = new List<string>();
                    keep.Add(user);
                    // The loop stops once four names are kept, so older entries fall off the end.
                    for (int i = 0; i < old.Length && keep.Count < 4; i++)
                    {
                        if (!string.Equals(old[i], user, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(old[i]))
                        {
                            keep.Add(old[i]);
                        }
                    }

                    File.WriteAllLines("log.dmc", keep.ToArray());
                }
                else
                {
                    File.WriteAllLines("log.dmc", new[] { user });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deterministic local user ID: SHA-256 over the UTF-8 bytes of national code followed by
        /// mobile, written as uppercase hex without dashes and cut to the first 16 characters,
        /// which is the first 8 bytes of the hash.
        /// </summary>
        public static string GenerateUserID(string nationalCode, string mobile)
        {
            string remaining = nationalCode + mobile;
            using (SHA256 sha256 = SHA256.Create())
            {
                return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(remaining))).Replace("-", "").Substring(0, 16);
            }
        }

        /// <summary>
        /// Trims the input and converts Persian (U+06F0 to U+06F9) and Arabic-Indic (U+0660 to
        /// U+0669) digits to ASCII digits, leaving every other character unchanged; for example,
        /// Persian one, two, three becomes "123". Null or empty input returns "".
        /// </summary>
        private static string ToEn(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }

            var sb = new StringBuilder(s.Length);
            string t = s.Trim();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                // Subtracting the range's zero digit gives the digit value, which is then added to
                // the ASCII '0'.
                if (c >= '۰' && c <= '۹')
                {
                    sb.Append((char)('0' + (c - '۰')));
                }
                else if (c >= '٠' && c <= '٩')
                {
                    sb.Append((char)('0' + (c - '٠')));
                }
                else
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Replaces two known API error tokens with localized text and returns any other message
        /// unchanged; blank input gives "".
        /// </summary>
        private static string FriendlyApi(string msg)
        {
            if (string.IsNullOrWhiteSpace(msg))
            {
                return "";
            }

            if (msg.IndexOf("Login_NewUser", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "کاربر روی وب وجود ندارد.";
            }

            if (msg.IndexOf("InvalidCredentials", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "نام کاربری یا رمز اشتباه است.";
            }

            return msg;
        }

        /// <summary>
        /// Hands the URL to the shell; any launch error is ignored, so nothing is shown when no
        /// handler opens it.
        /// </summary>
        private static void OpenUrl(string url)
        {
            try
            {
                Process.Start(url);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Everything runs on the UI thread, so a plain bool is enough; it returns false without
        /// changes when already busy.
        /// </summary>
        private bool BeginBusy()
        {
            if (_busy)
            {
                return false;
            }

            _busy = true;
            UseWaitCursor = true;
            return true;
        }

        /// <summary>
        /// Only resets the flag and cursor, so calling it more than once has no further effect.
        /// </summary>
        private void EndBusy()
        {
            _busy = false;
            UseWaitCursor = false;
        }

        /// <summary>
        /// _loggedIn is set before Close, so the FormClosing handler leaves the OK result in place.
        /// </summary>
        private void FinishOk()
        {
            _loggedIn = true;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Any other close, such as the window's close button, reports Cancel to the caller of
        /// ShowDialog.
        /// </summary>
        private void LoginQCFigma_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!_loggedIn)
            {
                DialogResult = DialogResult.Cancel;
            }
        }

        /// <summary>
        /// Composite input: a caption row with optional extra links, a painted rounded frame
        /// holding a borderless TextBox and, for passwords, an eye toggle, and a hidden error hint
        /// below. Height is 84 without an error and 104 with one.
        /// </summary>
        private class LoginField : Panel
        {
            private readonly TextBox _box;
            private readonly Panel _wrap;
            private readonly FlowLayoutPanel _captionFlow;
            private readonly Label _hint;
            private readonly string _placeholder;
            private readonly bool _password;
            private bool _showPass;
            private bool _hover;
            private bool _focused;
            private string _error;

            /// <summary>
            /// Forwards subscriptions to the inner TextBox, since key events on the outer panel
            /// would not see typing.
            /// </summary>
            public event KeyEventHandler BoxKeyDown
            {
                add { _box.KeyDown += value; }
                remove { _box.KeyDown -= value; }
            }

            /// <summary>
            /// Children are added hint, frame, caption; dock layout handles the last-added control
            /// first, so the caption ends on top and the hint at the bottom.
            /// </summary>
            public LoginField(string label, string placeholder, bool password = false)
            {
                Height = 84;
                Margin = new Padding(0, 0, 0, 16);
                Padding = new Padding(0);
                TabStop = false;
                BackColor = Color.White;
                _placeholder = placeholder;
                _password = password;

                var captionRow = new Panel { Height = 24, Dock = DockStyle.Top, BackColor = Color.White, TabStop = false };
                _captionFlow = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.RightToLeft,
                    WrapContents = false,
                    BackColor = Color.White,
                    Padding = new Padding(0),
                    Margin = new Padding(0)
                };
                var lblLabel = new Label
                {
                    Text = label,
                    AutoSize = true,
                    Font = FigmaWindowsTheme.Font(12f, FontStyle.Regular),
                    ForeColor = LoginChrome.Muted,
                    Margin = new Padding(0),
                    TabStop = false
                };
                _captionFlow.Controls.Add(lblLabel);
                captionRow.Controls.Add(_captionFlow);

                _wrap = new Panel
                {
                    Height = LoginChrome.FieldH,
                    Dock = DockStyle.Top,
                    BackColor = Color.White,
                    Padding = new Padding(16, 16, 16, 16),
                    TabStop = false,
                    RightToLeft = RightToLeft.No
                };
                _wrap.Paint += Wrap_Paint;

                _box = new TextBox
                {
                    BorderStyle = BorderStyle.None,
                    Dock = DockStyle.Fill,
                    Font = FigmaWindowsTheme.Font(12f),
                    ForeColor = LoginChrome.Title,
                    Text = "",
                    RightToLeft = RightToLeft.Yes,
                    BackColor = Color.White,
                    TabIndex = 0
                };
                // The placeholder is attached through FigmaWatermark. _cue stays true while the
                // box is empty, and ApplyMask uses it to leave the box unmasked while empty.
                FigmaWatermark.Attach(_box, _placeholder);
                _cue = true;
                _box.GotFocus += (s, e) => { _focused = true; _wrap.Invalidate(); };
                _box.LostFocus += (s, e) => { _focused = false; _wrap.Invalidate(); };
                // Each edit restyles the text, schedules the mask update and clears any error, so
                // a hint disappears as soon as the user types.
                _box.TextChanged += (s, e) =>
                {
                    _cue = string.IsNullOrEmpty(_box.Text);
                    ApplyFilledStyle();
                    QueueMask();
                    if (_error != null)
                    {
                        SetError(null);
                    }
                };
                _wrap.Controls.Add(_box);

                // Password fields get an eye icon docked on the left of the frame that toggles
                // between masked and plain text.
                if (password)
                {
                    var eye = new PictureBox
                    {
                        Size = new Size(24, 24),
                        Dock = DockStyle.Left,
                        SizeMode = PictureBoxSizeMode.Zoom,
                        Cursor = Cursors.Hand,
                        TabStop = false,
                        BackColor = Color.Transparent,
                        Image = FigmaAssets.Get("login-eye"),
                    };
                    // The mask is reapplied only when there is text; an empty box is never masked.
                    eye.Click += (s, e) =>
                    {
                        _showPass = !_showPass;
                        if (!_cue)
                        {
                            ApplyMask();
                        }
                    };
                    _wrap.Controls.Add(eye);
                    AttachHover(eye);
                }

                // Error hint, hidden until SetError is given a message.
                _hint = new Label
                {
                    Dock = DockStyle.Top,
                    Height = 16,
                    Visible = false,
                    Font = FigmaWindowsTheme.Font(9f),
                    ForeColor = LoginChrome.Danger,
                    TabStop = false
                };
                FigmaWindowsTheme.ApplyRtlLabel(_hint);

                Controls.Add(_hint);
                Controls.Add(_wrap);
                Controls.Add(captionRow);

                // Hover is tracked on both the frame and the TextBox because the box covers most
                // of the frame.
                AttachHover(_wrap);
                AttachHover(_box);
            }

            /// <summary>
            /// Field initializers run before the constructor body, so this starts true even though
            /// the declaration comes after the constructor.
            /// </summary>
            private bool _cue = true;

            /// <summary>
            /// Empty text uses the regular font; any text switches to bold in the title color.
            /// </summary>
            private void ApplyFilledStyle()
            {
                _cue = string.IsNullOrEmpty(_box.Text);
                if (_cue)
                {
                    _box.Font = FigmaWindowsTheme.Font(12f, FontStyle.Regular);
                    return;
                }

                _box.Font = FigmaWindowsTheme.Font(12f, FontStyle.Bold);
                _box.ForeColor = LoginChrome.Title;
            }

            /// <summary>
            /// Adds a link to the caption flow after the label, so in the right-to-left flow it
            /// sits left of the caption; the link's event is forwarded as a plain EventHandler.
            /// </summary>
            public void AddCaptionLink(string text, EventHandler click)
            {
                var link = new LinkLabel
                {
                    Text = text,
                    AutoSize = true,
                    Font = FigmaWindowsTheme.Font(10f),
                    LinkColor = LoginChrome.Accent,
                    ActiveLinkColor = LoginChrome.Accent,
                    VisitedLinkColor = LoginChrome.Accent,
                    LinkBehavior = LinkBehavior.HoverUnderline,
                    Margin = new Padding(0, 3, 12, 0),
                    TabStop = true,
                    BackColor = Color.White
                };
                link.LinkClicked += (s, e) => { if (click != null) click(s, EventArgs.Empty); };
                _captionFlow.Controls.Add(link);
            }

            /// <summary>
            /// Blank messages count as no error. Clearing an already clear field returns early,
            /// while setting a message changes the hint, the height and the frame color.
            /// </summary>
            public void SetError(string message)
            {
                string normalized = string.IsNullOrWhiteSpace(message) ? null : message;
                if (_error == normalized && normalized == null)
                {
                    return;
                }

                _error = normalized;
                _hint.Text = _error ?? "";
                _hint.Visible = _error != null;
                // The 20-pixel growth makes room for the hint; stacked neighbours docked to the
                // top move down with it.
                Height = _error != null ? 104 : 84;
                _wrap.Invalidate();
            }

            /// <summary>
            /// Both enter and leave re-check the real cursor position rather than toggling a flag.
            /// </summary>
            private void AttachHover(Control c)
            {
                c.MouseEnter += (s, e) => RefreshHover();
                c.MouseLeave += (s, e) => RefreshHover();
            }

            /// <summary>
            /// Moving from the frame into the TextBox raises MouseLeave on the frame, so the hover
            /// state is taken from whether the cursor is still inside the frame's rectangle, and
            /// the frame repaints only when that changes.
            /// </summary>
            private void RefreshHover()
            {
                bool inside = _wrap.ClientRectangle.Contains(_wrap.PointToClient(Cursor.Position));
                if (inside == _hover)
                {
                    return;
                }

                _hover = inside;
                _wrap.Invalidate();
            }

            /// <summary>
            /// Border priority is error over focus over hover over default: red 2 px with a red
            /// glow, accent 2 px with an accent glow, muted 1 px, then the standard 1 px border.
            /// </summary>
            private void Wrap_Paint(object sender, PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                FigmaWindowsTheme.FillParent(g, _wrap);
                Color border = LoginChrome.FieldBorder;
                float bw = 1f;
                Color? glow = null;

                // An error keeps the red border even while the field has focus.
                if (_error != null)
                {
                    border = LoginChrome.Danger;
                    bw = 2f;
                    glow = LoginChrome.DangerGlow;
                }
                else if (_focused)
                {
                    border = LoginChrome.Accent;
                    bw = 2f;
                    glow = LoginChrome.AccentGlow;
                }
                else if (_hover)
                {
                    border = LoginChrome.Muted;
                }

                Rectangle r = _wrap.ClientRectangle;
                // The glow is a translucent fill with radius 10, painted before the white fill
                // with radius 8, so it shows around the corners.
                if (glow.HasValue)
                {
                    using (var glowBrush = new SolidBrush(glow.Value))
                    using (GraphicsPath gp = FigmaWindowsTheme.RoundedRect(r, 10))
                    {
                        g.FillPath(glowBrush, gp);
                    }
                }

                // The white fill sits behind the borderless TextBox, so the frame looks like a
                // single rounded input.
                FigmaWindowsTheme.PaintRoundedFill(g, r, Color.White, LoginChrome.Radius, border, bw);
            }

            /// <summary>
            /// Once the handle exists the mask update is posted with BeginInvoke and runs after the
            /// current TextChanged handler returns; without a handle, or if posting throws, it runs
            /// at once.
            /// </summary>
            private void QueueMask()
            {
                if (IsDisposed)
                {
                    return;
                }

                if (!IsHandleCreated)
                {
                    ApplyMask();
                    return;
                }

                try
                {
                    BeginInvoke(new Action(ApplyMask));
                }
                catch
                {
                    ApplyMask();
                }
            }

            /// <summary>
            /// '\0' means no mask; the dot is used only for a password field with text whose eye
            /// toggle is off.
            /// </summary>
            private void ApplyMask()
            {
                if (_box == null || _box.IsDisposed)
                {
                    return;
                }

                // Example: a password field with text and _showPass false gets the dot; clearing
                // the text sets _cue and removes the mask so the placeholder is readable.
                char want = _password && !_showPass && !_cue ? '●' : '\0';
                if (_box.PasswordChar != want)
                {
                    _box.PasswordChar = want;
                }
            }

            /// <summary>
            /// Setting the value updates style and mask synchronously instead of waiting for the
            /// queued update from TextChanged.
            /// </summary>
            public string Value
            {
                get => _box.Text ?? "";
                set
                {
                    _box.Text = value ?? "";
                    _cue = string.IsNullOrEmpty(_box.Text);
                    ApplyFilledStyle();
                    ApplyMask();
                    _wrap.Invalidate();
                }
            }

            /// <summary>
            /// Hides Control.Focus so calls through a LoginField reference focus the inner TextBox;
            /// calls through a Control reference still reach the base method.
            /// </summary>
            public new void Focus()
            {
                _box.Focus();
            }
        }

        /// <summary>
        /// Custom-drawn user card: a 40-pixel circular avatar or initial, a check badge when
        /// selected, and the display name on up to two lines.
        /// </summary>
        private class UserChip : Control
        {
            private Image _avatar;
            private Image _circleCache;
            private bool _selected;
            private bool _hover;

            public string UserName { get; set; }
            public string DisplayName { get; set; }

            /// <summary>
            /// Each new image rebuilds the circular cache and disposes the old cache; the source
            /// image itself is not disposed here.
            /// </summary>
            public Image Avatar
            {
                get { return _avatar; }
                set
                {
                    _avatar = value;
                    RebuildCircleCache();
                    Invalidate();
                }
            }

            public bool IsNew { get; set; }

            /// <summary>
            /// Repaints only on a real change, so clearing every chip in SelectUserChip does not
            /// redraw the unchanged ones.
            /// </summary>
            public bool Selected
            {
                get { return _selected; }
                set
                {
                    if (_selected == value)
                    {
                        return;
                    }

                    _selected = value;
                    Invalidate();
                }
            }

            /// <summary>
            /// Full user painting with double buffering; the parent's background is drawn behind
            /// the rounded card so the corners blend in.
            /// </summary>
            public UserChip()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                         ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Cursor = Cursors.Hand;
                TabStop = false;
                Margin = new Padding(4, 2, 4, 2);
                // Only the cache this chip created is disposed; the avatar stays owned by whoever
                // supplied it.
                Disposed += (s, e) =>
                {
                    if (_circleCache != null)
                    {
                        _circleCache.Dispose();
                        _circleCache = null;
                    }
                };
            }

            protected override void OnMouseEnter(EventArgs e)
            {
                _hover = true;
                Invalidate();
                base.OnMouseEnter(e);
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                _hover = false;
                Invalidate();
                base.OnMouseLeave(e);
            }

            /// <summary>
            /// Fills from the parent instead of painting a solid color so the area outside the
            /// rounded card matches what is behind it.
            /// </summary>
            protected override void OnPaintBackground(PaintEventArgs pevent)
            {
                FigmaWindowsTheme.FillParent(pevent.Graphics, this);
            }

            /// <summary>
            /// No cache is built for a missing avatar or a chip flagged IsNew; OnPaint then draws
            /// the initial placeholder.
            /// </summary>
            private void RebuildCircleCache()
            {
                if (_circleCache != null)
                {
                    _circleCache.Dispose();
                    _circleCache = null;
                }

                if (_avatar == null || IsNew)
                {
                    return;
                }

                _circleCache = QcLocalAvatarStore.BuildCircularAvatar(_avatar, 40);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                FigmaWindowsTheme.FillParent(g, this);

                // Selected chips get a soft fill and a 2 px primary border; hover changes only the
                // fill of unselected chips.
                Color fill = Selected ? LoginChrome.PrimarySoft : Color.White;
                Color? border = Selected ? LoginChrome.Primary : Color.FromArgb(229, 231, 235);
                float bw = Selected ? 2f : 1f;
                if (!Selected && _hover)
                {
                    fill = Color.FromArgb(249, 250, 251);
                }

                FigmaWindowsTheme.PaintRoundedFill(g, ClientRectangle, fill, 8, border, bw);

                const int ring = 40;
                var ringRect = new Rectangle((Width - ring) / 2, 8, ring, ring);
                // Without a cached circle, a grey disc with the first letter of the display name
                // is drawn.
                if (_circleCache != null && !IsNew)
                {
                    g.DrawImage(_circleCache, ringRect);
                }
                else
                {
                    using (var fb = new SolidBrush(Color.FromArgb(243, 244, 246)))
                    {
                        g.FillEllipse(fb, ringRect);
                    }

                    TextRenderer.DrawText(g, FirstLetter(DisplayName), FigmaWindowsTheme.Font(12f, FontStyle.Bold), ringRect,
                        LoginChrome.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }

                if (Selected)
                {
                    // The 16-pixel badge overlaps the ring's lower-right corner, at x 46 to 62 and
                    // y 34 to 50 on an 80-wide chip, with a white check drawn as a three-point
                    // polyline.
                    var badgeSize = 16;
                    var badge = new Rectangle(ringRect.Right - 14, ringRect.Bottom - 14, badgeSize, badgeSize);
                    using (var bb = new SolidBrush(LoginChrome.Primary))
                    {
                        g.FillEllipse(bb, badge);
                    }

                    using (var check = new Pen(Color.White, 1.6f))
                    {
                        check.StartCap = LineCap.Round;
                        check.EndCap = LineCap.Round;
                        check.LineJoin = LineJoin.Round;
                        g.DrawLines(check, new[]
                        {
                            new Point(badge.X + 4, badge.Y + 8),
                            new Point(badge.X + 7, badge.Y + 11),
                            new Point(badge.X + 12, badge.Y + 5)
                        });
                    }
                }

                // Names are drawn right to left, centered, with an ellipsis when too long; the
                // font is created per paint and disposed afterwards.
                SplitName(DisplayName, out string line1, out string line2);
                using (Font nameFont = FigmaWindowsTheme.Font(8.5f, Selected ? FontStyle.Bold : FontStyle.Regular))
                {
                    TextFormatFlags nameFlags = TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter |
                                                TextFormatFlags.NoPrefix | TextFormatFlags.RightToLeft | TextFormatFlags.NoPadding;
                    Color nameColor = Selected ? LoginChrome.Primary : LoginChrome.Title;
                    int nameTop = ringRect.Bottom + 6;
                    var line1Rect = new Rectangle(3, nameTop, Width - 6, 18);
                    TextRenderer.DrawText(g, line1, nameFont, line1Rect, nameColor, nameFlags);
                    if (!string.IsNullOrEmpty(line2))
                    {
                        var line2Rect = new Rectangle(3, nameTop + 16, Width - 6, 18);
                        TextRenderer.DrawText(g, line2, nameFont, line2Rect, nameColor, nameFlags);
                    }
                }
            }

            private static void SplitName(string name, out string line1, out string line2)
            {
                line1 = name ?? "";
                line2 = "";
                if (string.IsNullOrWhiteSpace(name))
                {
                    return;
                }

                string trimmed = name.Trim();
                // A leading space was removed by Trim, so 0 cannot occur for real text; the check
                // also covers -1 for no space.
                int space = trimmed.IndexOf(' ');
                if (space <= 0)
                {
                    line1 = trimmed;
                    return;
                }

                line1 = trimmed.Substring(0, space);
                line2 = trimmed.Substring(space + 1).Trim();
            }

            /// <summary>
            /// Returns the first character after trimming, or a question-mark character for blank
            /// names.
            /// </summary>
            private static string FirstLetter(string s)
            {
                if (string.IsNullOrWhiteSpace(s))
                {
                    return "؟";
                }

                string t = s.Trim();
                return t.Substring(0, 1);
            }
        }

        /// <summary>
        /// Title painted in two colors: the brand word in the brand color on the left and the
        /// prefix in the title color to its right, centered as a pair with a 6-pixel gap.
        /// </summary>
        private class TwoToneTitle : Control
        {
            private string _prefix = "";
            private string _brand = "";
            public string Prefix
            {
                get { return _prefix; }
                set { _prefix = value ?? ""; Invalidate(); }
            }

            public string Brand
            {
                get { return _brand; }
                set { _brand = value ?? ""; Invalidate(); }
            }

            public TwoToneTitle()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                DoubleBuffered = true;
                BackColor = Color.White;
                RightToLeft = RightToLeft.No;
            }

            /// <summary>
            /// The control clears its own background before drawing, so no parent fill is needed.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                g.Clear(BackColor);

                using (Font font = FigmaWindowsTheme.Font(24f, FontStyle.Bold))
                {
                    TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
                    if (string.IsNullOrEmpty(_brand))
                    {
                        TextRenderer.DrawText(g, _prefix, font, ClientRectangle, LoginChrome.Title, flags | TextFormatFlags.HorizontalCenter);
                        return;
                    }

                    // Both parts are measured without wrapping so their total width can be
                    // centered.
                    Size brandSize = TextRenderer.MeasureText(g, _brand, font, new Size(int.MaxValue, Height), flags);
                    Size prefixSize = TextRenderer.MeasureText(g, _prefix, font, new Size(int.MaxValue, Height), flags);
                    // Example: brand 100 and prefix 200 wide in a 400-wide control give total 306
                    // and left 47; the brand spans 47 to 147 and the prefix starts at 153.
                    int total = brandSize.Width + 6 + prefixSize.Width;
                    int left = Math.Max(0, (Width - total) / 2);

                    var brandRect = new Rectangle(left, 0, brandSize.Width, Height);
                    TextRenderer.DrawText(g, _brand, font, brandRect, LoginChrome.Brand, flags);
                    left += brandSize.Width + 6;

                    var prefixRect = new Rectangle(left, 0, prefixSize.Width, Height);
                    TextRenderer.DrawText(g, _prefix, font, prefixRect, LoginChrome.Title, flags);
                }
            }
        }

        /// <summary>
        /// Image box that cover-fits its picture: scaled to fill the whole area with the aspect
        /// ratio kept, centered, with overflow cut off by a rounded clip.
        /// </summary>
        private class RoundedHeroBox : Panel
        {
            private Image _image;

            public int CornerRadius { get; set; }

            public Image Image
            {
                get { return _image; }
                set { _image = value; Invalidate(); }
            }

            public RoundedHeroBox()
            {
                CornerRadius = 15;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                DoubleBuffered = true;
                BackColor = Color.White;
            }

            /// <summary>
            /// A white background is painted first so nothing shows outside the rounded clip; with
            /// no image only the white background remains.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.Clear(Color.White);

                if (_image == null)
                {
                    return;
                }

                Rectangle rect = ClientRectangle;
                using (GraphicsPath path = FigmaWindowsTheme.RoundedRect(rect, CornerRadius))
                {
                    g.SetClip(path);
                    // A zero-height area is treated as ratio 1 to avoid dividing by zero.
                    float imageRatio = (float)_image.Width / _image.Height;
                    float rectRatio = rect.Height == 0 ? 1f : (float)rect.Width / rect.Height;
                    int w, h;
                    // The image is wider than the area: height fills and width overflows. Example:
                    // a 1000x500 image in a 400x400 box gives h 400, w 800, and x = -200, so 200
                    // pixels are cropped on each side.
                    if (imageRatio > rectRatio)
                    {
                        h = rect.Height;
                        w = Math.Max(1, (int)(h * imageRatio));
                    }
                    else
                    {
                        w = rect.Width;
                        h = Math.Max(1, (int)(w / imageRatio));
                    }

                    // A negative offset centers the overflow so equal parts are cut on both sides.
                    int x = rect.X + (rect.Width - w) / 2;
                    int y = rect.Y + (rect.Height - h) / 2;
                    g.DrawImage(_image, new Rectangle(x, y, w, h));
                }
            }
        }
    }
}
