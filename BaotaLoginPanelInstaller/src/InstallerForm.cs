/*
 * Presents a borderless installer window that collects an install directory and a desktop-shortcut
 * choice, runs InstallerEngine.Install on a background thread, and then swaps the input panel for
 * a success panel that can launch the installed exe or open its folder. Progress callbacks from
 * the worker are posted to the UI thread with BeginInvoke, where they update InstallerProgress and
 * the status label. The shared installing flag is set by BeginInstall and cleared by
 * OnInstallFinished; while it is set, a second install and every close path are refused. The card,
 * header, close glyph and footer are painted directly on the form, and the mouse handlers hit-test
 * CloseRect to close the window or start a drag.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace BaotaLoginPanel.Installer
{
    /// <summary>
    /// 无边框安装窗口：路径 + 快捷方式复选框 + 进度条 + 渐变安装按钮，
    /// 完成后切换为成功页，提供「立即运行」「打开安装目录」。
    /// </summary>
    internal sealed class InstallerForm : Form
    {
        // 白色卡片的矩形 与 卡片内安装/成功面板的矩形
        private static readonly Rectangle CardRect = new Rectangle(28, 96, 504, 330);
        /// <summary>
        /// Inset 24 px inside CardRect on every side: 28+24=52, 96+24=120, 504-48=456 and
        /// 330-48=282, so the panels sit inside the painted white card.
        /// </summary>
        private static readonly Rectangle PanelRect = new Rectangle(52, 120, 456, 282);

        private InputField pathField;
        private RoundButton browseButton;
        private FlatCheckBox desktopCheck;
        private RoundButton installButton;
        private InstallerProgress progressBar;
        private Label statusLabel;

        private Panel installPanel;
        private Panel successPanel;
        private Label successPath;
        private Label successNote;
        private RoundButton runButton;
        private RoundButton openDirButton;
        private LinkLabel closeLink;

        /// <summary>
        /// True from the start of BeginInstall until OnInstallFinished runs; it blocks re-entry
        /// into BeginInstall, FormClosing and the painted close button.
        /// </summary>
        private bool installing;
        private bool closeHover;
        /// <summary>
        /// Stays empty until a successful install; RunInstalled and OpenInstallDirectory build
        /// their paths from it.
        /// </summary>
        private string installedDir = "";

        public InstallerForm()
        {
            // Together with DoubleBuffered these styles let OnPaintBackground and OnPaint draw the
            // whole surface without flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(560, 470);
            BackColor = Theme.Bg1;
            Font = Theme.Ui(9F);
            Text = "宝塔面板登录器 安装程序";
            DoubleBuffered = true;
            // If no icon can be extracted, the exception is swallowed and the window opens with
            // the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            BuildInstallPanel();
            BuildSuccessPanel();
            FormClosing += OnFormClosing;
            Shown += delegate { installButton.Focus(); };
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // The class style is read when the window handle is created, so the extra bit has
                // to be added here rather than after construction.
                cp.ClassStyle |= Native.DropShadowClassStyle;
                return cp;
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Clips the window to a rounded rectangle with radius 18 that matches its size; the
            // old region is disposed only after the new one is assigned, so the form never holds a
            // disposed region.
            using (GraphicsPath path = Theme.RoundRect(new Rectangle(0, 0, Width, Height), 18))
            {
                Region old = Region;
                Region = new Region(path);
                if (old != null) old.Dispose();
            }
            Invalidate();
        }

        // ---------------- 构建界面 ----------------

        private void BuildInstallPanel()
        {
            installPanel = new Panel();
            installPanel.BackColor = Color.White;
            installPanel.Bounds = PanelRect;
            Controls.Add(installPanel);

            Label welcome = MakeLabel("安装宝塔面板登录器", Theme.Ui(15F, FontStyle.Bold), Theme.Text);
            welcome.Location = new Point(0, 0);
            installPanel.Controls.Add(welcome);

            Label hint = MakeLabel("安装到当前用户目录，无需管理员权限", Theme.Ui(8.5F), Theme.Text2);
            hint.Location = new Point(1, 30);
            installPanel.Controls.Add(hint);

            Label pathLabel = MakeLabel("安装位置", Theme.Ui(8F), Theme.Text3);
            pathLabel.Location = new Point(0, 56);
            installPanel.Controls.Add(pathLabel);

            pathField = new InputField("选择安装目录", IconKind.Folder, false);
            pathField.Bounds = new Rectangle(0, 74, 372, 42);
            pathField.Value = InstallerEngine.DefaultInstallDir;
            pathField.Inner.Font = Theme.Ui(9F);
            // A zero-length selection at position 0 keeps the prefilled default path from
            // appearing highlighted.
            pathField.Inner.SelectionStart = 0;
            pathField.Inner.SelectionLength = 0;
            pathField.TabIndex = 0;
            installPanel.Controls.Add(pathField);

            browseButton = new RoundButton();
            browseButton.Ghost = true;
            browseButton.Text = "浏览";
            browseButton.Font = Theme.Ui(9F);
            browseButton.Bounds = new Rectangle(380, 74, 76, 42);
            browseButton.TabIndex = 1;
            browseButton.Click += delegate { BrowseFolder(); };
            installPanel.Controls.Add(browseButton);

            Label pathNote = MakeLabel("包含主程序与 WebView2 组件，约 1.2 MB；目录不可写时会自动换用其他位置", Theme.Ui(7.5F), Theme.Text3);
            pathNote.Location = new Point(0, 122);
            installPanel.Controls.Add(pathNote);

            desktopCheck = new FlatCheckBox();
            desktopCheck.Text = "创建桌面快捷方式";
            desktopCheck.Checked = true;
            desktopCheck.Location = new Point(0, 146);
            desktopCheck.TabIndex = 2;
            installPanel.Controls.Add(desktopCheck);

            Label disclaimer = MakeLabel("仅用于自有或已获授权的服务器，请勿用于他人系统。", Theme.Ui(7.5F), Color.FromArgb(186, 122, 30));
            disclaimer.Location = new Point(0, 172);
            installPanel.Controls.Add(disclaimer);

            progressBar = new InstallerProgress();
            // Hidden until BeginInstall shows it, and hidden again when an install fails.
            progressBar.Bounds = new Rectangle(0, 196, 456, 8);
            progressBar.Visible = false;
            installPanel.Controls.Add(progressBar);

            statusLabel = new Label();
            statusLabel.BackColor = Color.White;
            statusLabel.ForeColor = Theme.Text3;
            statusLabel.Font = Theme.Ui(8F);
            statusLabel.AutoSize = false;
            statusLabel.Bounds = new Rectangle(0, 206, 456, 20);
            statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            installPanel.Controls.Add(statusLabel);

            installButton = new RoundButton();
            installButton.Text = "立即安装";
            installButton.Bounds = new Rectangle(0, 232, 456, 44);
            installButton.TabIndex = 3;
            installButton.Click += delegate { BeginInstall(); };
            installPanel.Controls.Add(installButton);
        }

        private void BuildSuccessPanel()
        {
            successPanel = new Panel();
            successPanel.BackColor = Color.White;
            successPanel.Bounds = PanelRect;
            // Shares PanelRect with installPanel; OnInstallFinished hides one and shows the other,
            // so only one is visible at a time.
            successPanel.Visible = false;
            Controls.Add(successPanel);

            SuccessIcon badge = new SuccessIcon();
            // X of 192 centres the 72 px badge in the 456 px panel: (456 - 72) / 2.
            badge.Bounds = new Rectangle(192, 4, 72, 72);
            successPanel.Controls.Add(badge);

            Label title = new Label();
            title.Text = "安装完成";
            title.Font = Theme.Ui(17F, FontStyle.Bold);
            title.ForeColor = Theme.Text;
            title.BackColor = Color.White;
            title.TextAlign = ContentAlignment.MiddleCenter;
            title.Bounds = new Rectangle(0, 84, 456, 30);
            successPanel.Controls.Add(title);

            Label sub = new Label();
            sub.Text = "宝塔面板登录器 v" + InstallerEngine.Version + " 已安装";
            sub.Font = Theme.Ui(8.5F);
            sub.ForeColor = Theme.Text2;
            sub.BackColor = Color.White;
            sub.TextAlign = ContentAlignment.MiddleCenter;
            sub.Bounds = new Rectangle(0, 116, 456, 20);
            successPanel.Controls.Add(sub);

            // Filled by OnInstallFinished; AutoEllipsis shortens long install paths instead of
            // wrapping them out of the 30 px height.
            successPath = new Label();
            successPath.Text = "";
            successPath.Font = Theme.Ui(7.5F);
            successPath.ForeColor = Theme.Text3;
            successPath.BackColor = Color.White;
            successPath.TextAlign = ContentAlignment.MiddleCenter;
            successPath.AutoEllipsis = true;
            successPath.Bounds = new Rectangle(0, 132, 456, 30);
            successPanel.Controls.Add(successPath);

            successNote = new Label();
            successNote.Text = "";
            successNote.Font = Theme.Ui(7.5F);
            successNote.ForeColor = Color.FromArgb(186, 122, 30);
            successNote.BackColor = Color.White;
            successNote.TextAlign = ContentAlignment.MiddleCenter;
            successNote.AutoEllipsis = true;
            successNote.Visible = false;
            successNote.Bounds = new Rectangle(0, 162, 456, 26);
            successPanel.Controls.Add(successNote);

            runButton = new RoundButton();
            runButton.Text = "立即运行";
            // The two 220 px buttons with a 16 px gap between them fill the 456 px panel width
            // exactly.
            runButton.Bounds = new Rectangle(0, 190, 220, 44);
            runButton.TabIndex = 0;
            runButton.Click += delegate { RunInstalled(); };
            successPanel.Controls.Add(runButton);

            openDirButton = new RoundButton();
            openDirButton.Ghost = true;
            openDirButton.Text = "打开安装目录";
            openDirButton.Bounds = new Rectangle(236, 190, 220, 44);
            openDirButton.TabIndex = 1;
            openDirButton.Click += delegate { OpenInstallDirectory(); };
            successPanel.Controls.Add(openDirButton);

            closeLink = new LinkLabel();
            closeLink.Text = "关闭";
            closeLink.Font = Theme.Ui(8.5F);
            closeLink.BackColor = Color.White;
            closeLink.LinkColor = Theme.Text2;
            closeLink.ActiveLinkColor = Theme.Green;
            closeLink.VisitedLinkColor = Theme.Text2;
            closeLink.LinkBehavior = LinkBehavior.HoverUnderline;
            closeLink.TextAlign = ContentAlignment.MiddleCenter;
            closeLink.AutoSize = false;
            closeLink.Bounds = new Rectangle(0, 242, 456, 22);
            // This close succeeds because installing is already false once the success panel is
            // visible.
            closeLink.LinkClicked += delegate { Close(); };
            successPanel.Controls.Add(closeLink);
        }

        private Label MakeLabel(string text, Font font, Color color)
        {
            // AutoSize lets each label fit its text, and the white background matches the panels
            // so nothing shows through.
            return new Label { Text = text, Font = font, ForeColor = color, BackColor = Color.White, AutoSize = true };
        }

        // ---------------- 行为 ----------------

        private void BrowseFolder()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "选择安装位置";
                dialog.ShowNewFolderButton = true;
                // The current entry seeds the dialog; if setting SelectedPath throws, the
                // exception is ignored and the dialog opens without a preselected folder.
                string current = pathField.Value.Trim();
                if (current.Length > 0)
                {
                    try { dialog.SelectedPath = current; } catch { }
                }
                if (dialog.ShowDialog(this) != DialogResult.OK) return;

                string selected = dialog.SelectedPath;
                // Trailing separators are trimmed so GetFileName returns the last folder name:
                // "D:\Apps\BaotaLoginPanel\" gives "BaotaLoginPanel" rather than an empty string.
                string name = Path.GetFileName(selected.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                // 选中既有的产品目录时直接沿用，否则追加产品子目录
                if (string.Equals(name, "BaotaLoginPanel", StringComparison.OrdinalIgnoreCase))
                {
                    pathField.Value = selected;
                }
                else
                {
                    // For example, choosing "D:\Apps" yields "D:\Apps\BaotaLoginPanel", while
                    // choosing "D:\Apps\baotaloginpanel" is kept as is because the comparison
                    // ignores case.
                    pathField.Value = Path.Combine(selected, "BaotaLoginPanel");
                }
                pathField.Inner.SelectionStart = 0;
                pathField.Inner.SelectionLength = 0;
            }
        }

        /// <summary>
        /// Locks every input while a worker is running and puts installButton into its Busy state;
        /// OnInstallFinished calls it with false to unlock them again.
        /// </summary>
        private void SetBusy(bool busy)
        {
            pathField.SetInteractive(!busy);
            browseButton.Enabled = !busy;
            desktopCheck.Enabled = !busy;
            installButton.Busy = busy;
        }

        private void SetStatus(string text, bool error)
        {
            statusLabel.ForeColor = error ? Theme.Danger : Theme.Text3;
            // A null message is shown as empty text.
            statusLabel.Text = text ?? "";
        }

        private void BeginInstall()
        {
            if (installing) return;
            // The path is trimmed, so input made only of whitespace counts as empty and is
            // rejected without starting a worker.
            string dir = pathField.Value.Trim();
            if (dir.Length == 0)
            {
                SetStatus("请选择安装位置", true);
                return;
            }

            installing = true;
            SetBusy(true);
            progressBar.Visible = true;
            progressBar.Value = 0;
            SetStatus("正在准备安装…", false);

            // The checkbox is read here on the UI thread, and the worker uses only this captured
            // copy along with dir.
            bool desktop = desktopCheck.Checked;

            Thread worker = new Thread(delegate()
            {
                InstallResult result = InstallerEngine.Install(dir, desktop, true, delegate(int value, string message)
                {
                    try
                    {
                        // The progress callback runs on the worker thread, so the update is posted
                        // to the UI thread; any exception from BeginInvoke, for example when the
                        // window handle no longer exists, is ignored so the install can still
                        // complete.
                        BeginInvoke((Action)delegate
                        {
                            progressBar.Value = value;
                            SetStatus(message, false);
                        });
                    }
                    catch { }
                });
                try
                {
                    // Completion is posted in the same way; OnInstallFinished also handles a null
                    // result.
                    BeginInvoke((Action)delegate { OnInstallFinished(result, dir); });
                }
                catch { }
            });
            // As a background thread, the worker does not keep the process alive after the message
            // loop ends.
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// Runs on the UI thread; clearing installing and unlocking the inputs first means the
        /// window can be closed or a retry started whatever the outcome.
        /// </summary>
        private void OnInstallFinished(InstallResult result, string installDir)
        {
            installing = false;
            SetBusy(false);

            if (result != null && result.Success)
            {
                // The engine's reported directory is preferred over the one the user typed, since
                // the two can differ; if the engine reports an empty string, the typed directory
                // is used instead.
                installedDir = string.IsNullOrEmpty(result.InstallDirectory) ? installDir : result.InstallDirectory;
                installPanel.Visible = false;
                successPanel.Visible = true;
                successPath.Text = "已安装到：" + installedDir;
                // Any non-empty Warnings text shows the fixed note; the warning text itself is not
                // displayed.
                if ((result.Warnings ?? "").Length > 0)
                {
                    successNote.Visible = true;
                    successNote.Text = "提示：快捷方式或卸载信息未能写入，可直接运行安装目录中的 BaotaLoginPanel.exe";
                }
                else
                {
                    successNote.Visible = false;
                    successNote.Text = "";
                }
                runButton.Focus();
            }
            else
            {
                // On failure the install panel stays visible with its inputs unlocked so the user
                // can change the path and try again; the error appears both in the status line and
                // in a message box.
                progressBar.Visible = false;
                SetStatus(result == null ? "安装失败" : result.Message, true);
                MessageBox.Show(this, "安装失败：\r\n" + (result == null ? "未知错误" : result.Message),
                    "宝塔面板登录器 安装程序", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void RunInstalled()
        {
            try
            {
                // The exe is started inside installedDir with that folder as its working
                // directory; the installer closes only if the start did not throw, otherwise the
                // error is shown and the window stays open.
                Process.Start(new ProcessStartInfo(Path.Combine(installedDir, "BaotaLoginPanel.exe"))
                {
                    UseShellExecute = true,
                    WorkingDirectory = installedDir
                });
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "无法启动软件：" + ex.Message, "宝塔面板登录器", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void OpenInstallDirectory()
        {
            try
            {
                // Does nothing before a successful install (installedDir is empty) or if the
                // folder has since disappeared; the path is quoted so paths with spaces reach
                // explorer as one argument.
                if (installedDir.Length > 0 && Directory.Exists(installedDir))
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", "\"" + installedDir + "\"") { UseShellExecute = true });
                }
            }
            catch { }
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // Covers every close route, including Alt+F4, the close link and the painted close
            // button, while a worker is running.
            if (installing) e.Cancel = true;
        }

        // ---------------- 绘制 ----------------

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Fills a 135-degree gradient from Theme.Bg1 to Theme.Bg2, then draws two faint
            // circles that hang off the top-right and bottom-left corners; at Width 560 the green
            // one spans x 350 to 740 and y -160 to 230.
            using (LinearGradientBrush back = new LinearGradientBrush(new Rectangle(0, 0, Width + 1, Height + 1), Theme.Bg1, Theme.Bg2, 135F))
            {
                g.FillRectangle(back, 0, 0, Width, Height);
            }
            using (SolidBrush glow = new SolidBrush(Color.FromArgb(30, 52, 193, 97)))
            {
                g.FillEllipse(glow, Width - 210, -160, 390, 390);
            }
            using (SolidBrush glow2 = new SolidBrush(Color.FromArgb(26, 88, 160, 255)))
            {
                g.FillEllipse(glow2, -180, Height - 240, 370, 370);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // 卡片阴影 + 白色卡片
            for (int i = 9; i >= 1; i--)
            {
                // Nine stacked rounded rectangles form a soft drop shadow offset downward: i=9
                // gives a rectangle at (22,94) sized 516x340 with alpha 3, and i=1 gives one at
                // (30,102) sized 500x324 with alpha 11. The alpha adds up where layers overlap, so
                // the shadow is darkest near the card.
                Rectangle r = new Rectangle(CardRect.X - i + 3, CardRect.Y - i + 7,
                                            CardRect.Width + i * 2 - 6, CardRect.Height + i * 2 - 8);
                using (GraphicsPath sp = Theme.RoundRect(r, 18 + i))
                using (SolidBrush sb = new SolidBrush(Color.FromArgb(2 + (10 - i), 14, 52, 32)))
                {
                    g.FillPath(sb, sp);
                }
            }
            using (GraphicsPath card = Theme.RoundRect(CardRect, 18))
            using (SolidBrush white = new SolidBrush(Color.White))
            using (Pen border = new Pen(Color.FromArgb(230, 237, 243), 1F))
            {
                g.FillPath(white, card);
                g.DrawPath(border, card);
            }

            // 顶栏
            Theme.DrawPagoda(g, new RectangleF(28, 24, 40, 40));
            // Header text is drawn with TextRenderer onto the form surface, not with labels, so it
            // stays outside the panels.
            TextRenderer.DrawText(g, "宝塔面板登录器", Theme.Ui(14F, FontStyle.Bold),
                new Rectangle(80, 26, 260, 26), Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, "安装程序 · v" + InstallerEngine.Version, Theme.Ui(7.5F),
                new Rectangle(81, 52, 260, 16), Theme.Text3, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);

            // 关闭按钮
            Rectangle cr = CloseRect;
            if (closeHover)
            {
                using (SolidBrush hb = new SolidBrush(Color.FromArgb(253, 235, 234)))
                {
                    g.FillEllipse(hb, cr.X + 1, cr.Y + 1, cr.Width - 2, cr.Height - 2);
                }
            }
            // The cross is inset 9 px on every side of the 28 px CloseRect, so each stroke spans
            // 10 px; it turns red while hovered.
            using (Pen cross = new Pen(closeHover ? Color.FromArgb(200, 66, 52) : Theme.Text3, 1.5F))
            {
                cross.StartCap = LineCap.Round;
                cross.EndCap = LineCap.Round;
                g.DrawLine(cross, cr.X + 9, cr.Y + 9, cr.Right - 9, cr.Bottom - 9);
                g.DrawLine(cross, cr.Right - 9, cr.Y + 9, cr.X + 9, cr.Bottom - 9);
            }

            // 底部小字
            TextRenderer.DrawText(g, "安装程序 v" + InstallerEngine.Version + " · 仅连接你填写的面板地址", Theme.Ui(7.5F),
                new Rectangle(0, 440, Width, 18), Theme.Text3, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);

            // Calling the base class last lets any Paint event handlers draw on top of the custom
            // drawing.
            base.OnPaint(e);
        }

        private Rectangle CloseRect
        {
            // Computed from the current Width, so it follows the right edge; at Width 560 it
            // covers x 516 to 544 and y 20 to 48.
            get { return new Rectangle(Width - 44, 20, 28, 28); }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Repaints only when the hover state actually changes, and only the close-button area.
            bool hover = CloseRect.Contains(e.Location);
            if (hover != closeHover)
            {
                closeHover = hover;
                Cursor = hover ? Cursors.Hand : Cursors.Default;
                Invalidate(CloseRect);
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Clears the hover highlight when the pointer leaves the form, since no further
            // OnMouseMove arrives to do it.
            if (closeHover)
            {
                closeHover = false;
                Cursor = Cursors.Default;
                Invalidate(CloseRect);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only left-button presses on the form's own surface reach this code; a press on the
            // close area closes the window unless an install is running, and a press anywhere else
            // goes to Native.DragWindow with the window handle.
            if (e.Button != MouseButtons.Left) return;
            if (CloseRect.Contains(e.Location))
            {
                if (!installing) Close();
                return;
            }
            Native.DragWindow(Handle);
        }
    }

    /// <summary>安装页的绿色渐变进度条。</summary>
    internal sealed class InstallerProgress : Control
    {
        /// <summary>
        /// Always held within 0 to 100 by the Value setter.
        /// </summary>
        private int progressValue;

        public InstallerProgress()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 8;
            BackColor = Color.White;
        }

        public int Value
        {
            get { return progressValue; }
            set
            {
                // Out-of-range values are clamped, so 140 is stored as 100 and -5 as 0; each
                // assignment triggers a repaint.
                progressValue = value < 0 ? 0 : value > 100 ? 100 : value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle track = new Rectangle(0, 0, Width, Height);
            using (GraphicsPath bg = Theme.RoundRect(track, Height / 2))
            using (SolidBrush back = new SolidBrush(Color.FromArgb(234, 241, 246)))
            {
                g.FillPath(back, bg);
            }
            // At 0 only the grey track is drawn.
            if (progressValue <= 0) return;
            // The fill scales with the control width: at 456 px and a value of 25 the fill is
            // 456*25/100 = 114 px.
            int fill = Width * progressValue / 100;
            // The fill is never narrower than the bar's height, so the radius of Height/2 still
            // forms a full pill; with Height 8, a value of 1 gives 4 px, which is raised to 8.
            if (fill < Height) fill = Height;
            Rectangle rect = new Rectangle(0, 0, fill, Height);
            using (GraphicsPath fg = Theme.RoundRect(rect, Height / 2))
            using (LinearGradientBrush brush = new LinearGradientBrush(rect, Color.FromArgb(47, 191, 90), Color.FromArgb(20, 145, 58), 0F))
            {
                g.FillPath(brush, fg);
            }
        }
    }
}
