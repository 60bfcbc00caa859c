/*
 * Tests the login window and the login client against PanelStub, a local panel. MainForm is built
 * in process, and its private fields and methods are reached through Support.Get and Support.Call.
 * The screenshot test runs the built exe as a separate process. Open mirrors Program.Main's
 * constructor call, and LoggedIn builds on Open to reach the success page. The tests then check
 * status lines, dialogs, the clipboard and the saved config.ini.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BaotaLoginPanel.Tests
{
    public class LoginProgramTests
    {
        public LoginProgramTests()
        {
            Support.Isolate();
        }

        /// <summary>
        /// Passes no screenshot path, a delay of 0 and autoOpen false. One DoEvents call lets the
        /// shown form handle its pending messages before the test reads its controls.
        /// </summary>
        private static MainForm Open(AppConfig config, string[] prefill = null, bool autoLogin = false)
        {
            MainForm form = new MainForm(config, prefill, autoLogin, null, 0, false);
            form.Show();
            Application.DoEvents();
            return form;
        }

        private static MainForm LoggedIn(PanelStub stub)
        {
            // The four values follow Program.Main's prefill order: address, entrance, account,
            // password. autoLogin is true, so the form logs in on its own, and the test waits for
            // the success page.
            MainForm form = Open(new AppConfig(), new[] { stub.Url, PanelStub.Entrance, PanelStub.User, PanelStub.Password }, true);
            Support.PumpUntil(() => Support.Get<Panel>(form, "successPanel").Visible);
            return form;
        }

        private static string Status(MainForm form)
        {
            return Support.Get<Label>(form, "statusLabel").Text;
        }

        [Fact]
        public void Start_ShowsSavedSettings_AndFourValuesReplaceThem()
        {
            // The config is saved and then loaded again, so the first form shows values read back
            // from disk, not from the object in memory.
            new AppConfig { PanelUrl = "http://127.0.0.1:9", Entrance = "/e", UserName = "u", Password = "p", SafeMode = false, RememberPassword = true }.Save();
            using (MainForm form = Open(AppConfig.Load()))
            {
                Assert.Equal("u", Support.Get<InputField>(form, "fieldUser").Value);
                Assert.Equal("p", Support.Get<InputField>(form, "fieldPass").Value);
                Assert.False(Support.Get<FlatCheckBox>(form, "checkSafe").Checked);
                Assert.True(Support.Get<FlatCheckBox>(form, "checkRemember").Checked);
            }
            // Four prefill values replace the saved ones. The remember box is expected to be
            // unchecked here even though the saved config had it checked.
            using (MainForm form = Open(AppConfig.Load(), new[] { "http://a:1", "/b", "c", "d" }))
            {
                Assert.Equal("/b", Support.Get<InputField>(form, "fieldEntrance").Value);
                Assert.Equal("d", Support.Get<InputField>(form, "fieldPass").Value);
                Assert.False(Support.Get<FlatCheckBox>(form, "checkRemember").Checked);
            }
        }

        [Fact]
        public void AutoLogin_AgainstThePanel_ShowsTheSuccessPage()
        {
            using (PanelStub stub = new PanelStub())
            using (MainForm form = LoggedIn(stub))
            {
                BtLoginResult result = Support.Get<BtLoginResult>(form, "lastResult");
                // The address comes back with a trailing "/" added to the stub's URL.
                Assert.Equal(stub.Url + "/", result.PanelUrl);
                Assert.StartsWith("BT_SESSION=", result.CookieHeader);
                Assert.Equal("登录成功", Support.Get<Label>(form, "successTitle").Text);
            }
        }

        [Fact]
        public void Login_EachFailure_GivesItsStatusLine()
        {
            using (PanelStub stub = new PanelStub())
            using (MainForm form = Open(new AppConfig(), new[] { stub.Url, PanelStub.Entrance, PanelStub.User, "wrong" }))
            {
                InputField url = Support.Get<InputField>(form, "fieldUrl");
                InputField entrance = Support.Get<InputField>(form, "fieldEntrance");
                InputField user = Support.Get<InputField>(form, "fieldUser");
                InputField pass = Support.Get<InputField>(form, "fieldPass");
                // Starts a login, pumps messages until the form's busy field is false, then
                // returns the status line. Each assertion below can therefore read the result of
                // its own attempt.
                Func<string> login = delegate
                {
                    Support.Call(form, "BeginLogin");
                    Support.PumpUntil(() => !Support.Get<bool>(form, "busy"));
                    return Status(form);
                };

                // Each step fixes the previous failure and breaks one more thing. Wrong password,
                // wrong entrance, an unreachable port and a malformed address with a space are
                // each reported.
                Assert.Equal("登录失败：账号或密码错误", login());
                pass.Value = PanelStub.Password;
                entrance.Value = "/nope";
                Assert.StartsWith("安全入口错误", login());
                entrance.Value = PanelStub.Entrance;
                url.Value = "http://127.0.0.1:1";
                Assert.StartsWith("无法连接面板：", login());
                url.Value = "http://bad host";
                Assert.StartsWith("面板地址格式不正确", login());
                // With the password empty, then the account blank (a single space counts as empty)
                // and then the address empty, the message names the field cleared last. So the
                // form checks the address before the account, and the account before the password.
                pass.Value = "";
                Assert.Equal("请输入面板密码", login());
                user.Value = " ";
                Assert.Equal("请输入面板账号", login());
                url.Value = "";
                Assert.StartsWith("请输入面板地址", login());
                // After every failure the form stays on its login page.
                Assert.True(Support.Get<Panel>(form, "loginPanel").Visible);
            }
        }

        [Fact]
        public void Client_SafeModeAndPlainPassword_BothLogIn_AndSchemeDefaultsToHttp()
        {
            using (PanelStub stub = new PanelStub())
            {
                foreach (bool safe in new[] { true, false })
                {
                    BtPanelClient client = new BtPanelClient { BaseUrl = stub.Url.Substring(7) + "/", Entrance = PanelStub.Entrance.Substring(1), UserName = PanelStub.User, Password = PanelStub.Password, SafeMode = safe };
                    BtLoginResult result = client.Login();
                    Assert.True(result.Success, result.Message);
                    Assert.Equal(stub.Url + "/", result.PanelUrl);
                }
            }
        }

        [Fact]
        public void Client_SelfSignedHttps_LogsInOnlyWhenCertificateErrorsAreIgnored()
        {
            using (PanelStub stub = new PanelStub(true))
            {
                BtPanelClient client = new BtPanelClient { BaseUrl = stub.Url, Entrance = PanelStub.Entrance, UserName = PanelStub.User, Password = PanelStub.Password };
                // The stub built with true is expected to fail certificate checks, so the first
                // attempt must report a certificate verification failure.
                BtLoginResult refused = client.Login();
                Assert.False(refused.Success);
                Assert.StartsWith("证书校验失败", refused.Message);
                // The same client is reused, so only the IgnoreCertificateErrors flag changes
                // between the two attempts.
                client.IgnoreCertificateErrors = true;
                Assert.True(client.Login().Success);
            }
        }

        [Fact]
        public void CopyCookie_PutsTheCookieHeaderOnTheClipboard()
        {
            using (PanelStub stub = new PanelStub())
            using (MainForm form = LoggedIn(stub))
            {
                // One dialog is expected, and afterwards the clipboard holds the exact cookie
                // header from the last login result.
                Assert.Equal(new[] { "复制成功" }, Support.Dialogs(form, () => Support.Call(form, "CopyCookie")));
                Assert.Equal(Support.Get<BtLoginResult>(form, "lastResult").CookieHeader, Clipboard.GetText());
            }
        }

        [Fact]
        public void OpenPanel_WithoutWebView2_ShowsTheAddressToCopy()
        {
            using (PanelStub stub = new PanelStub())
            using (MainForm form = LoggedIn(stub))
            {
                // Without WebView2, the test expects one dialog and the panel address, with its
                // trailing "/", on the clipboard.
                Assert.Equal(new[] { "打开面板" }, Support.Dialogs(form, () => Support.Call(form, "OpenPanel")));
                Assert.Equal(stub.Url + "/", Clipboard.GetText());
            }
        }

        [Fact]
        public void Logout_ReturnsToLogin_WithPasswordCleared_AndNoCookieLeft()
        {
            using (PanelStub stub = new PanelStub())
            using (MainForm form = LoggedIn(stub))
            {
                Support.Call(form, "ResetToLogin");
                Assert.True(Support.Get<Panel>(form, "loginPanel").Visible);
                Assert.Equal("", Support.Get<InputField>(form, "fieldPass").Value);
                // After the reset, CopyCookie shows a notice dialog instead of the success dialog,
                // which shows that no login result is left to copy.
                Assert.Equal(new[] { "提示" }, Support.Dialogs(form, () => Support.Call(form, "CopyCookie")));
            }
        }

        [Fact]
        public void Close_SavesSettings_ThePasswordOnlyWhenRemembered()
        {
            // The form is not put in a using block: Close on a shown form disposes it, and it
            // saves the settings on the way.
            foreach (bool remember in new[] { true, false })
            {
                MainForm form = Open(new AppConfig());
                Support.Get<InputField>(form, "fieldUrl").Value = " http://127.0.0.1:8888 ";
                Support.Get<InputField>(form, "fieldPass").Value = "pw";
                Support.Get<FlatCheckBox>(form, "checkRemember").Checked = remember;
                form.Close();
                AppConfig saved = AppConfig.Load();
                Assert.Equal("http://127.0.0.1:8888", saved.PanelUrl);
                // The password is written only when remember is checked; otherwise it is saved as
                // "".
                Assert.Equal(remember ? "pw" : "", saved.Password);
            }
        }

        [Fact]
        public void HelpLinks_ShowTheirTexts()
        {
            using (MainForm form = Open(new AppConfig()))
            {
                // No README.md lies beside the test runner, so the built-in text is shown.
                Assert.Equal(new[] { "使用说明" }, Support.Dialogs(form, () => Support.Call(form, "ShowHelp")));
                LinkLabel forgot = Support.Get<Panel>(form, "loginPanel").Controls.OfType<LinkLabel>().First(l => l.Text == "忘记密码？");
                // OnLinkClicked is called directly with the link's first Link, standing in for a
                // mouse click.
                Assert.Equal(new[] { "忘记密码" }, Support.Dialogs(form, () => Support.Call(forgot, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(forgot.Links[0]))));
            }
        }

        [Fact]
        public void ScreenshotRun_WritesThePngAndExits()
        {
            string png = Path.Combine(Support.NewDir(), "shot.png");
            string config = Support.NewDir();
            // XDG_CONFIG_HOME points at a scratch folder, so config.ini is written there as
            // BaotaLoginPanel/config.ini.
            int code = Support.RunExe(Path.Combine(Support.Bin, "BaotaLoginPanel.exe"),
                "http://127.0.0.1:1 /688c60d2 admin pw --screenshot=" + png + " --delay=100",
                new System.Collections.Generic.Dictionary<string, string> { { "XDG_CONFIG_HOME", config } });
            Assert.Equal(0, code);
            using (Bitmap bmp = new Bitmap(png))
            {
                // 480 by 648 is the size the saved screenshot is expected to have.
                Assert.Equal(new Size(480, 648), bmp.Size);
            }
            string[] saved = File.ReadAllLines(Path.Combine(config, "BaotaLoginPanel", "config.ini"));
            Assert.Contains("Entrance=/688c60d2", saved);
            // The line is exactly "Password=", an empty password, because remember was never
            // checked on this run.
            Assert.Contains("Password=", saved);
        }

        [Fact]
        public void WindowChrome_DragDoesNotThrow_AndCloseCloses()
        {
            MainForm form = Open(new AppConfig());
            // The first press, at (200, 40), is a drag. Native.DragWindow returns early off
            // Windows, and on Windows it sends the caption-drag message; either way it must not
            // throw.
            Support.Call(form, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 200, 40, 0));
            // The second press, 30 pixels in from the right edge, is expected to close and dispose
            // the form.
            Support.Call(form, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, form.Width - 30, 30, 0));
            Assert.True(form.IsDisposed);
        }
    }
}
