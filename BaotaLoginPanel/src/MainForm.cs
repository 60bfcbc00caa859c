/*
 * Runs the borderless login window for a server control panel. The constructor builds two
 * overlapping white panels inside a painted card: a login form and a success view, with only one
 * visible at a time. It then fills the login fields from saved settings and, if given, from
 * prefill values. A login runs on a background thread and returns through BeginInvoke to
 * OnLoginCompleted, which either shows the success view or an error. The success view keeps the
 * result in lastResult for copying the cookie or opening the panel. Closing the window writes the
 * current fields back to the config.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace BaotaLoginPanel
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Settings object read by LoadSavedConfig and written by SaveFormConfig when the form
        /// closes.
        /// </summary>
        private readonly AppConfig config;
        /// <summary>
        /// Values in the order URL, entrance, user name, password; ApplyPrefill uses them only when
        /// there are at least four.
        /// </summary>
        private readonly string[] prefill;
        private readonly bool autoLogin;
        private readonly bool autoOpen;
        private readonly string screenshotPath;
        /// <summary>
        /// Wait before the screenshot is taken; OnFormShown raises anything below 600 ms to 600.
        /// </summary>
        private readonly int screenshotDelayMs;

        private InputField fieldUrl;
        private InputField fieldEntrance;
        private InputField fieldUser;
        private InputField fieldPass;
        private FlatCheckBox checkSafe;
        private FlatCheckBox checkRemember;
        private FlatCheckBox checkInsecure;
        private RoundButton btnLogin;
        private Label statusLabel;

        private Panel loginPanel;
        private Panel successPanel;
        private SuccessIcon successIcon;
        private Label successTitle;
        private Label successSubtitle;
        private InfoBox infoBox;
        private RoundButton btnCopy;
        private RoundButton btnOpen;
        private LinkLabel linkLogout;

        /// <summary>
        /// Set only after a successful login and cleared by ResetToLogin; CopyCookie and OpenPanel
        /// read it and do nothing useful while it is null.
        /// </summary>
        private BtLoginResult lastResult;
        /// <summary>
        /// True while a login thread is running, so that BeginLogin cannot start a second one.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Hover flags for the drawn close and minimize buttons; they change only when the pointer
        /// crosses a button edge, which limits repaints.
        /// </summary>
        private bool closeHover;
        private bool minHover;
        /// <summary>
        /// One-shot timers created in OnFormShown; each disposes itself on its first tick, and
        /// OnFormClosed disposes any that have not fired yet.
        /// </summary>
        private System.Windows.Forms.Timer autoLoginTimer;
        private System.Windows.Forms.Timer screenshotTimer;

        /// <summary>
        /// Card behind both panels; the panels sit 20 px inside it on every side (28+20=48,
        /// 92+20=112, 424-40=384 wide, 500-40=460 high).
        /// </summary>
        private static readonly Rectangle CardRect = new Rectangle(28, 92, 424, 500);

        public MainForm(AppConfig config, string[] prefill, bool autoLogin, string screenshotPath, int screenshotDelayMs, bool autoOpen)
        {
            this.config = config;
            this.prefill = prefill;
            this.autoLogin = autoLogin;
            this.autoOpen = autoOpen;
            this.screenshotPath = screenshotPath;
            this.screenshotDelayMs = screenshotDelayMs;

            // Both panels must exist before LoadSavedConfig and ApplyPrefill write to their
            // fields, and prefill runs second so its values replace the saved ones.
            InitializeWindow();
            BuildLoginPanel();
            BuildSuccessPanel();
            LoadSavedConfig();
            ApplyPrefill();
            // Enter triggers the login button while the login view is shown; ShowSuccess clears
            // this and ResetToLogin restores it.
            AcceptButton = btnLogin;
        }

        private void InitializeWindow()
        {
            // The form draws its own background, card and title bar, so full user painting with
            // double buffering avoids flicker on repaint.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(480, 648);
            Text = "宝塔面板登录器";
            BackColor = Theme.Bg1;
            Font = Theme.Ui(9f);
            KeyPreview = true;
            DoubleBuffered = true;
            try
            {
                // Uses the executable's own icon; if extraction fails, the form keeps its default
                // icon.
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
            }

            Shown += OnFormShown;
            // Settings are saved on every close path, including the screenshot close and the drawn
            // close button.
            FormClosing += delegate { SaveFormConfig(); };
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Adds the native drop-shadow class style to the window class, since the form has
                // no system border.
                cp.ClassStyle |= Native.DropShadowClassStyle;
                return cp;
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // 圆角窗口：不带边框的窗体用区域裁切出圆角
            using (GraphicsPath path = Theme.RoundRect(new Rectangle(0, 0, Width, Height), 18))
            {
                // The new region is assigned before the old one is disposed, so the window is
                // never left with a disposed region.
                Region old = Region;
                Region = new Region(path);
                if (old != null)
                {
                    old.Dispose();
                }
            }
            Invalidate();
        }

        private void OnFormShown(object sender, EventArgs e)
        {
            // Any non-null prefill moves focus to the login button, even when it has fewer than
            // four entries and ApplyPrefill ignored it.
            if (prefill != null)
            {
                btnLogin.Focus();
            }
            else if (fieldUser.Value.Length > 0)
            {
                fieldPass.FocusInput();
            }
            else
            {
                fieldUrl.FocusInput();
            }

            if (autoLogin)
            {
                autoLoginTimer = new System.Windows.Forms.Timer();
                // Delay before an automatic login; the form gets to show and paint before the work
                // starts.
                autoLoginTimer.Interval = 650;
                autoLoginTimer.Tick += delegate
                {
                    // Stopped and disposed on the first tick so the login fires only once; setting
                    // the field to null keeps OnFormClosed from disposing it again.
                    autoLoginTimer.Stop();
                    autoLoginTimer.Dispose();
                    autoLoginTimer = null;
                    BeginLogin();
                };
                autoLoginTimer.Start();
            }

            if (!string.IsNullOrEmpty(screenshotPath))
            {
                screenshotTimer = new System.Windows.Forms.Timer();
                // Example: a delay of 200 ms becomes 600 ms, while 1500 ms stays 1500 ms.
                screenshotTimer.Interval = Math.Max(600, screenshotDelayMs);
                screenshotTimer.Tick += delegate
                {
                    screenshotTimer.Stop();
                    screenshotTimer.Dispose();
                    screenshotTimer = null;
                    CaptureScreenshotAndClose();
                };
                screenshotTimer.Start();
            }
        }

        private void CaptureScreenshotAndClose()
        {
            try
            {
                // Renders the whole form, child controls included, into a bitmap the size of the
                // window and writes it as PNG; a failed capture or save is ignored and the form
                // still closes.
                using (Bitmap bmp = new Bitmap(Width, Height))
                {
                    DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
                    bmp.Save(screenshotPath, ImageFormat.Png);
                }
            }
            catch
            {
            }
            Close();
        }

        // ---------------- 绘制 ----------------
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The background is a diagonal gradient with two soft, semi-transparent circles that
            // extend past the window edges and are clipped there.
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (LinearGradientBrush back = new LinearGradientBrush(
                new Rectangle(0, 0, Width + 1, Height + 1), Theme.Bg1, Theme.Bg2, 135f))
            {
                g.FillRectangle(back, 0, 0, Width, Height);
            }
            // 右上角淡绿色椭圆
            using (SolidBrush glowTop = new SolidBrush(Color.FromArgb(30, 0x34, 0xC1, 0x61)))
            {
                g.FillEllipse(glowTop, Width - 200, -150, 380, 380);
            }
            // 左下角淡蓝色椭圆
            using (SolidBrush glowBottom = new SolidBrush(Color.FromArgb(26, 0x58, 0xA0, 0xFF)))
            {
                g.FillEllipse(glowBottom, -170, Height - 230, 360, 360);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Paint order matters: the shadow goes first, then the white card with its border
            // covers the shadow's middle, and then the logo, title, window buttons and footer are
            // drawn on top.
            DrawCardShadow(g);
            using (GraphicsPath card = Theme.RoundRect(CardRect, 18))
            {
                using (SolidBrush fill = new SolidBrush(Color.White))
                {
                    g.FillPath(fill, card);
                }
                using (Pen border = new Pen(Color.FromArgb(230, 237, 243), 1f))
                {
                    g.DrawPath(border, card);
                }
            }

            Theme.DrawPagoda(g, new RectangleF(28f, 24f, 40f, 40f));
            TextRenderer.DrawText(g, "宝塔面板", Theme.Ui(14f, FontStyle.Bold),
                new Rectangle(80, 26, 240, 26), Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, "BT PANEL · 登录器", Theme.Ui(7.5f),
                new Rectangle(81, 52, 240, 16), Theme.Text3, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);

            DrawWindowButtons(g);
            // Footer line at y 604, just below the card's bottom edge at 592, centered across the
            // full width.
            TextRenderer.DrawText(g, "宝塔面板登录器 v1.1.1 · 仅连接你填写的面板地址", Theme.Ui(7.5f),
                new Rectangle(0, 604, Width, 18), Theme.Text3, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);

            // Called last so that any Paint event handlers draw over the custom painting.
            base.OnPaint(e);
        }

        private void DrawCardShadow(Graphics g)
        {
            // Draws nine stacked rounded rectangles from the largest to the smallest, each a
            // little darker. For i=9 the rect is (22, 90, 436, 510) with alpha 3 and radius 27.
            // For i=1 it is (30, 98, 420, 494) with alpha 11 and radius 19. The layers pile up
            // near the card, and the bottom reaches Y+H+i-1, so the shadow shows more below the
            // card than above.
            for (int i = 9; i >= 1; i--)
            {
                Rectangle rect = new Rectangle(CardRect.X - i + 3, CardRect.Y - i + 7,
                    CardRect.Width + i * 2 - 6, CardRect.Height + i * 2 - 8);
                int alpha = 2 + (10 - i);
                using (GraphicsPath path = Theme.RoundRect(rect, 18 + i))
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(alpha, 0x0E, 0x34, 0x20)))
                {
                    g.FillPath(brush, path);
                }
            }
        }

        /// <summary>
        /// Hit and draw areas for the drawn window buttons, anchored to the right edge so they
        /// follow the form width.
        /// </summary>
        private Rectangle CloseRect
        {
            get { return new Rectangle(Width - 44, 16, 28, 28); }
        }

        private Rectangle MinRect
        {
            get { return new Rectangle(Width - 78, 16, 28, 28); }
        }

        private void DrawWindowButtons(Graphics g)
        {
            Rectangle close = CloseRect;
            Rectangle min = MinRect;

            if (closeHover)
            {
                using (SolidBrush bg = new SolidBrush(Color.FromArgb(253, 235, 234)))
                {
                    g.FillEllipse(bg, close.X + 1, close.Y + 1, close.Width - 2, close.Height - 2);
                }
            }
            using (Pen pen = new Pen(closeHover ? Color.FromArgb(200, 66, 52) : Theme.Text3, 1.5f))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                // Two diagonals inset 9 px draw a 10 px cross inside the 28 px circle; on hover
                // the circle fill and the red stroke appear.
                g.DrawLine(pen, close.X + 9, close.Y + 9, close.Right - 9, close.Bottom - 9);
                g.DrawLine(pen, close.Right - 9, close.Y + 9, close.X + 9, close.Bottom - 9);
            }

            if (minHover)
            {
                using (SolidBrush bg = new SolidBrush(Color.FromArgb(238, 243, 248)))
                {
                    g.FillEllipse(bg, min.X + 1, min.Y + 1, min.Width - 2, min.Height - 2);
                }
            }
            using (Pen pen = new Pen(Theme.Text3, 1.5f))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                // Horizontal line at the button's vertical middle (16+14=30).
                g.DrawLine(pen, min.X + 9, min.Y + min.Height / 2, min.Right - 9, min.Y + min.Height / 2);
            }
        }

        // ---------------- 交互 ----------------
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            bool c = CloseRect.Contains(e.Location);
            bool m = MinRect.Contains(e.Location);
            if (c != closeHover || m != minHover)
            {
                closeHover = c;
                minHover = m;
                Cursor = (c || m) ? Cursors.Hand : Cursors.Default;
                // Repaints only the strip that holds both buttons (x from Width-120, y 8 to 52)
                // instead of the whole form.
                Invalidate(new Rectangle(Width - 120, 8, 120, 44));
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (closeHover || minHover)
            {
                closeHover = false;
                minHover = false;
                Cursor = Cursors.Default;
                Invalidate(new Rectangle(Width - 120, 8, 120, 44));
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button acts; the button rectangles are checked before dragging so that
            // clicking them does not start a drag.
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            if (CloseRect.Contains(e.Location))
            {
                Close();
                return;
            }
            if (MinRect.Contains(e.Location))
            {
                WindowState = FormWindowState.Minimized;
                return;
            }
            // Any other left press on the form's own surface, outside the child panels, is passed
            // to Native.DragWindow with the window handle.
            Native.DragWindow(Handle);
        }

        // ---------------- 登录界面 ----------------
        private void BuildLoginPanel()
        {
            loginPanel = new Panel();
            loginPanel.BackColor = Color.White;
            // Same bounds as successPanel; the two are swapped by toggling Visible.
            loginPanel.Bounds = new Rectangle(48, 112, 384, 460);
            Controls.Add(loginPanel);

            Label title = new Label();
            title.Text = "欢迎回来";
            title.Font = Theme.Ui(19f, FontStyle.Bold);
            title.ForeColor = Theme.Text;
            title.BackColor = Color.White;
            title.AutoSize = true;
            title.Location = new Point(8, 2);
            loginPanel.Controls.Add(title);

            Label subtitle = new Label();
            subtitle.Text = "登录宝塔面板，开始管理你的服务器";
            subtitle.Font = Theme.Ui(9f);
            subtitle.ForeColor = Theme.Text2;
            subtitle.BackColor = Color.White;
            subtitle.AutoSize = true;
            subtitle.Location = new Point(9, 41);
            loginPanel.Controls.Add(subtitle);

            // Each field is 46 px high with a 58 px step (76, 134, 192, 250); TabIndex follows the
            // same top-to-bottom order.
            fieldUrl = new InputField("http://203.0.113.4:8888（面板地址）", IconKind.Globe, false);
            fieldUrl.Bounds = new Rectangle(8, 76, 368, 46);
            fieldUrl.TabIndex = 0;
            loginPanel.Controls.Add(fieldUrl);

            fieldEntrance = new InputField("/688c60d2（安全入口）", IconKind.Shield, false);
            fieldEntrance.Bounds = new Rectangle(8, 134, 368, 46);
            fieldEntrance.TabIndex = 1;
            loginPanel.Controls.Add(fieldEntrance);

            fieldUser = new InputField("账号", IconKind.User, false);
            fieldUser.Bounds = new Rectangle(8, 192, 368, 46);
            fieldUser.TabIndex = 2;
            loginPanel.Controls.Add(fieldUser);

            fieldPass = new InputField("密码", IconKind.Lock, true);
            fieldPass.Bounds = new Rectangle(8, 250, 368, 46);
            fieldPass.TabIndex = 3;
            loginPanel.Controls.Add(fieldPass);

            checkSafe = new FlatCheckBox();
            checkSafe.Text = "安全模式";
            // Default checked state, which LoadSavedConfig then replaces with the saved value.
            checkSafe.Checked = true;
            checkSafe.Location = new Point(8, 306);
            checkSafe.TabIndex = 4;
            loginPanel.Controls.Add(checkSafe);

            checkRemember = new FlatCheckBox();
            checkRemember.Text = "记住密码";
            checkRemember.Location = new Point(104, 306);
            checkRemember.TabIndex = 5;
            loginPanel.Controls.Add(checkRemember);

            checkInsecure = new FlatCheckBox();
            checkInsecure.Text = "忽略证书错误";
            checkInsecure.Location = new Point(202, 306);
            checkInsecure.TabIndex = 6;
            loginPanel.Controls.Add(checkInsecure);

            btnLogin = new RoundButton();
            btnLogin.Text = "登  录";
            btnLogin.Bounds = new Rectangle(8, 342, 368, 48);
            btnLogin.TabIndex = 7;
            // Same entry point as Enter through AcceptButton and as the auto-login timer; the busy
            // flag guards against repeated clicks.
            btnLogin.Click += delegate { BeginLogin(); };
            loginPanel.Controls.Add(btnLogin);

            statusLabel = new Label();
            statusLabel.BackColor = Color.White;
            statusLabel.ForeColor = Theme.Text2;
            statusLabel.Font = Theme.Ui(8.5f);
            statusLabel.AutoSize = false;
            // Fixed-size label that cuts long server messages with an ellipsis so the layout does
            // not move.
            statusLabel.AutoEllipsis = true;
            statusLabel.Bounds = new Rectangle(8, 398, 368, 24);
            statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            loginPanel.Controls.Add(statusLabel);

            LinkLabel forgot = new LinkLabel();
            forgot.Text = "忘记密码？";
            forgot.Font = Theme.Ui(8.5f);
            forgot.BackColor = Color.White;
            forgot.LinkColor = Theme.Green;
            forgot.ActiveLinkColor = Theme.GreenDark;
            forgot.VisitedLinkColor = Theme.Green;
            forgot.LinkBehavior = LinkBehavior.HoverUnderline;
            forgot.AutoSize = true;
            forgot.Location = new Point(100, 432);
            forgot.LinkClicked += delegate
            {
                // Shows fixed reset instructions; no network call is made.
                MessageBox.Show(
                    "如果忘记宝塔面板密码，可在服务器上通过 SSH 执行以下命令重置：\r\n\r\n  bt\r\n\r\n然后在菜单中选择「修改面板密码」；\r\n也可以在宝塔官网文档中搜索「重置面板密码」。",
                    "忘记密码", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            loginPanel.Controls.Add(forgot);

            LinkLabel help = new LinkLabel();
            help.Text = "使用说明";
            help.Font = Theme.Ui(8.5f);
            help.BackColor = Color.White;
            help.LinkColor = Theme.Green;
            help.ActiveLinkColor = Theme.GreenDark;
            help.VisitedLinkColor = Theme.Green;
            help.LinkBehavior = LinkBehavior.HoverUnderline;
            help.AutoSize = true;
            help.Location = new Point(238, 432);
            help.LinkClicked += delegate { ShowHelp(); };
            loginPanel.Controls.Add(help);
        }

        private void ShowHelp()
        {
            try
            {
                // Looks for README.md next to the executable and opens it through the shell. If it
                // is missing or cannot be launched, the built-in text below is shown instead.
                string readme = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "README.md");
                if (File.Exists(readme))
                {
                    Process.Start(new ProcessStartInfo(readme) { UseShellExecute = true });
                    return;
                }
            }
            catch
            {
            }
            MessageBox.Show(
                "① 面板地址：宝塔面板访问地址，例如 http://203.0.113.4:8888\r\n"
                + "② 安全入口：面板后台的安全入口路径，例如 /688c60d2\r\n"
                + "③ 账号 / 密码：宝塔面板的登录账号\r\n\r\n"
                + "登录成功后可以复制登录 Cookie 或直接在浏览器打开面板。\r\n"
                + "本程序只连接你填写的面板地址，不会上传任何数据。",
                "使用说明", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ---------------- 成功界面 ----------------
        private void BuildSuccessPanel()
        {
            successPanel = new Panel();
            successPanel.BackColor = Color.White;
            successPanel.Bounds = new Rectangle(48, 112, 384, 460);
            // Hidden until ShowSuccess; it holds no input fields, only the result and the actions
            // on it.
            successPanel.Visible = false;
            Controls.Add(successPanel);

            successIcon = new SuccessIcon();
            successIcon.Bounds = new Rectangle(156, 2, 72, 72);
            successPanel.Controls.Add(successIcon);

            successTitle = new Label();
            successTitle.Text = "登录成功";
            successTitle.Font = Theme.Ui(17f, FontStyle.Bold);
            successTitle.ForeColor = Theme.Text;
            successTitle.BackColor = Color.White;
            successTitle.TextAlign = ContentAlignment.MiddleCenter;
            successTitle.Bounds = new Rectangle(0, 82, 384, 30);
            successPanel.Controls.Add(successTitle);

            successSubtitle = new Label();
            successSubtitle.Text = "已成功登录宝塔面板，可以开始管理服务器了";
            successSubtitle.Font = Theme.Ui(9f);
            successSubtitle.ForeColor = Theme.Text2;
            successSubtitle.BackColor = Color.White;
            successSubtitle.TextAlign = ContentAlignment.MiddleCenter;
            successSubtitle.Bounds = new Rectangle(0, 114, 384, 20);
            successPanel.Controls.Add(successSubtitle);

            infoBox = new InfoBox();
            infoBox.Bounds = new Rectangle(8, 146, 368, 196);
            successPanel.Controls.Add(infoBox);

            btnCopy = new RoundButton();
            // Outline-style button, so that the open button stays the main action.
            btnCopy.Ghost = true;
            btnCopy.Text = "复制 Cookie";
            btnCopy.Bounds = new Rectangle(8, 356, 176, 44);
            btnCopy.TabIndex = 0;
            btnCopy.Click += delegate { CopyCookie(); };
            successPanel.Controls.Add(btnCopy);

            btnOpen = new RoundButton();
            btnOpen.Text = "打开面板";
            btnOpen.Bounds = new Rectangle(200, 356, 176, 44);
            btnOpen.TabIndex = 1;
            btnOpen.Click += delegate { OpenPanel(); };
            successPanel.Controls.Add(btnOpen);
            // The tooltip describes in-app opening; OpenPanel falls back to an external browser
            // when that is unavailable.
            ToolTip tip = new ToolTip();
            tip.SetToolTip(btnOpen, "在软件内打开已登录的面板（自动带上登录 Cookie）");

            linkLogout = new LinkLabel();
            linkLogout.Text = "退出登录";
            linkLogout.Font = Theme.Ui(8.5f);
            linkLogout.BackColor = Color.White;
            linkLogout.LinkColor = Theme.Text2;
            linkLogout.ActiveLinkColor = Theme.Green;
            linkLogout.VisitedLinkColor = Theme.Text2;
            linkLogout.LinkBehavior = LinkBehavior.HoverUnderline;
            linkLogout.TextAlign = ContentAlignment.MiddleCenter;
            linkLogout.AutoSize = false;
            linkLogout.Bounds = new Rectangle(0, 412, 384, 22);
            // Returns to the login view without closing the window.
            linkLogout.LinkClicked += delegate { ResetToLogin(); };
            successPanel.Controls.Add(linkLogout);
        }

        // ---------------- 业务 ----------------
        private void LoadSavedConfig()
        {
            // Copies every saved value into the controls; the code reads Length on UserName and
            // PanelUrl, so these are expected to be non-null.
            fieldUrl.Value = config.PanelUrl;
            fieldEntrance.Value = config.Entrance;
            fieldUser.Value = config.UserName;
            fieldPass.Value = config.Password;
            checkSafe.Checked = config.SafeMode;
            checkRemember.Checked = config.RememberPassword;
            checkInsecure.Checked = config.IgnoreCertificateErrors;

            // With a saved user or URL, the cursor goes to the password; otherwise it starts at
            // the URL. OnFormShown sets focus again once the window is visible.
            if (config.UserName.Length > 0 || config.PanelUrl.Length > 0)
            {
                fieldPass.FocusInput();
            }
            else
            {
                fieldUrl.FocusInput();
            }
        }

        private void ApplyPrefill()
        {
            // Ignored unless all four values are present; any extra entries are never read.
            if (prefill == null || prefill.Length < 4)
            {
                return;
            }
            fieldUrl.Value = prefill[0];
            fieldEntrance.Value = prefill[1];
            fieldUser.Value = prefill[2];
            fieldPass.Value = prefill[3];
            // With this unchecked, SaveFormConfig stores an empty password on close, so a
            // prefilled password is not kept.
            checkRemember.Checked = false;
            fieldPass.FocusInput();
        }

        private void SaveFormConfig()
        {
            // Text values are trimmed but the password is not, which matches what BeginLogin
            // sends. Any exception is swallowed so that a failed save cannot stop the window from
            // closing.
            try
            {
                config.PanelUrl = fieldUrl.Value.Trim();
                config.Entrance = fieldEntrance.Value.Trim();
                config.UserName = fieldUser.Value.Trim();
                config.SafeMode = checkSafe.Checked;
                config.IgnoreCertificateErrors = checkInsecure.Checked;
                config.RememberPassword = checkRemember.Checked;
                // The password is written only when remembering is on; otherwise an empty string
                // replaces any stored one.
                config.Password = checkRemember.Checked ? fieldPass.Value : "";
                config.Save();
            }
            catch
            {
            }
        }

        private void SetInteractive(bool enabled)
        {
            // The login button is not included here; its Busy flag is set separately in BeginLogin
            // and OnLoginCompleted.
            fieldUrl.SetInteractive(enabled);
            fieldEntrance.SetInteractive(enabled);
            fieldUser.SetInteractive(enabled);
            fieldPass.SetInteractive(enabled);
            checkSafe.Enabled = enabled;
            checkRemember.Enabled = enabled;
            checkInsecure.Enabled = enabled;
        }

        private void SetStatus(string text, bool error)
        {
            statusLabel.ForeColor = error ? Theme.Danger : Theme.Text2;
            // A null text clears the label instead of failing.
            statusLabel.Text = text ?? "";
        }

        private void BeginLogin()
        {
            if (busy)
            {
                return;
            }
            // Checks run in the order URL, user, password; the first empty one gets the error and
            // the focus. The entrance may be empty.
            string url = fieldUrl.Value.Trim();
            string entrance = fieldEntrance.Value.Trim();
            string user = fieldUser.Value.Trim();
            string pass = fieldPass.Value;

            if (url.Length == 0)
            {
                SetStatus("请输入面板地址，例如 http://203.0.113.4:8888", true);
                fieldUrl.FocusInput();
                return;
            }
            if (user.Length == 0)
            {
                SetStatus("请输入面板账号", true);
                fieldUser.FocusInput();
                return;
            }
            if (pass.Length == 0)
            {
                SetStatus("请输入面板密码", true);
                fieldPass.FocusInput();
                return;
            }

            // The busy flag, button state and field lock are all set before the thread starts, and
            // OnLoginCompleted undoes each of them.
            busy = true;
            SetStatus("正在连接面板，请稍候…", false);
            btnLogin.Busy = true;
            SetInteractive(false);

            // All inputs, checkbox states included, are read on the UI thread into the client, so
            // the worker never touches controls.
            var client = new BtPanelClient();
            client.BaseUrl = url;
            client.Entrance = entrance;
            client.UserName = user;
            client.Password = pass;
            client.SafeMode = checkSafe.Checked;
            client.IgnoreCertificateErrors = checkInsecure.Checked;

            Thread worker = new Thread(new ThreadStart(delegate
            {
                BtLoginResult result;
                try
                {
                    result = client.Login();
                }
                catch (Exception ex)
                {
                    // Any exception thrown by Login becomes a failed result whose message carries
                    // the exception text, so the UI is always unlocked.
                    result = new BtLoginResult();
                    result.Success = false;
                    result.Message = "登录异常：" + ex.Message;
                }
                try
                {
                    // Moves the result back to the UI thread. BeginInvoke throws
                    // InvalidOperationException when the window handle no longer exists (for
                    // example after closing), and in that case the result is dropped.
                    BeginInvoke(new Action<BtLoginResult>(OnLoginCompleted), result);
                }
                catch (InvalidOperationException)
                {
                }
            }));
            // Background thread, so a login that is still running does not keep the process alive
            // after the window closes.
            worker.IsBackground = true;
            worker.Start();
        }

        private void OnLoginCompleted(BtLoginResult result)
        {
            busy = false;
            btnLogin.Busy = false;
            SetInteractive(true);

            // A null result or a failed one stays on the login view with an error (a null result
            // gets the generic failure text), and focus returns to the password for another try.
            if (result != null && result.Success)
            {
                lastResult = result;
                ShowSuccess(result);
            }
            else
            {
                SetStatus(result == null ? "登录失败" : result.Message, true);
                fieldPass.FocusInput();
            }
        }

        private void ShowSuccess(BtLoginResult result)
        {
            loginPanel.Visible = false;
            successPanel.Visible = true;
            successTitle.Text = "登录成功";
            // The account shown is the trimmed user name taken from the field, not from the
            // result.
            infoBox.SetResult(result);
            infoBox.SetAccount(fieldUser.Value.Trim());

            // Cleared so that Enter on the success view cannot click the hidden login button.
            AcceptButton = null;
            // 成功界面没有输入框，默认焦点放在「打开面板」上
            btnOpen.Focus();

            if (autoOpen)
            {
                // Local one-shot timer that opens the panel 800 ms after success; it is not
                // tracked in a field, so OnFormClosed does not dispose it.
                System.Windows.Forms.Timer openTimer = new System.Windows.Forms.Timer();
                openTimer.Interval = 800;
                openTimer.Tick += delegate
                {
                    openTimer.Stop();
                    openTimer.Dispose();
                    OpenPanel();
                };
                openTimer.Start();
            }
        }

        private void CopyCookie()
        {
            // The code reads CookieHeader.Length, so it is expected to be non-null; an empty
            // header shows a notice instead of copying.
            if (lastResult == null || lastResult.CookieHeader.Length == 0)
            {
                MessageBox.Show("本次登录没有获取到 Cookie。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // Clipboard errors are reported in a warning box instead of being thrown.
                Clipboard.SetText(lastResult.CookieHeader);
                MessageBox.Show(
                    "登录 Cookie 已复制到剪贴板。\r\n\r\n请妥善保管：Cookie 可代表已登录的会话。",
                    "复制成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("复制失败：" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void OpenPanel()
        {
            if (lastResult == null)
            {
                return;
            }
            // 优先在软件内部打开（带 Cookie），否则交给外部浏览器
            if (PanelBrowserForm.TryShow(this, lastResult.PanelUrl, lastResult.CookieHeader, fieldUser.Value.Trim()))
            {
                return;
            }
            ExternalBrowserLauncher.OpenOrShowCopy(this, lastResult.PanelUrl);
        }

        private void ResetToLogin()
        {
            successPanel.Visible = false;
            loginPanel.Visible = true;
            // Clearing the result disables copy and open, and only the password is cleared, so the
            // URL, entrance and user name stay filled for the next login.
            lastResult = null;
            fieldPass.Value = "";
            SetStatus("", false);
            AcceptButton = btnLogin;
            fieldPass.FocusInput();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Disposes any timers that have not fired yet, so their ticks cannot run against a
            // closed form.
            if (autoLoginTimer != null)
            {
                autoLoginTimer.Dispose();
                autoLoginTimer = null;
            }
            if (screenshotTimer != null)
            {
                screenshotTimer.Dispose();
                screenshotTimer = null;
            }
            base.OnFormClosed(e);
        }
    }
}
