using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BaotaLoginPanel
{
    /// <summary>
    /// Opens the panel inside the program: the login's cookies are put into WebView2's cookie
    /// manager for the panel's host before the first navigation, so the panel opens logged in.
    /// </summary>
    internal sealed class PanelBrowserForm : Form
    {
        private readonly WebView2 webView;
        private readonly string url;
        private readonly string cookieHeader;

        private PanelBrowserForm(string url, string cookieHeader, string user)
        {
            this.url = url;
            this.cookieHeader = cookieHeader;
            Text = "宝塔面板 - " + user;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1280, 800);
            webView = new WebView2();
            webView.Dock = DockStyle.Fill;
            Controls.Add(webView);
            Load += OnLoadPanel;
        }

        /// <summary>
        /// Returns false, showing nothing, where the WebView2 runtime can't be used (it is missing,
        /// or WebView2Loader.dll can't be loaded, as under Mono); true once the window is shown.
        /// </summary>
        public static bool TryShow(IWin32Window owner, string url, string cookieHeader, string user)
        {
            try
            {
                if (string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()))
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            new PanelBrowserForm(url, cookieHeader, user).Show(owner);
            return true;
        }

        private async void OnLoadPanel(object sender, EventArgs e)
        {
            try
            {
                await webView.EnsureCoreWebView2Async(null);
                string host = new Uri(url).Host;
                CoreWebView2CookieManager manager = webView.CoreWebView2.CookieManager;
                foreach (string pair in cookieHeader.Split(';'))
                {
                    int eq = pair.IndexOf('=');
                    if (eq <= 0) continue;
                    manager.AddOrUpdateCookie(manager.CreateCookie(pair.Substring(0, eq).Trim(), pair.Substring(eq + 1).Trim(), host, "/"));
                }
                webView.CoreWebView2.Navigate(url);
            }
            catch (Exception)
            {
                // 内置浏览器初始化失败时改用外部浏览器
                IWin32Window owner = Owner;
                Close();
                ExternalBrowserLauncher.OpenOrShowCopy(owner, url);
            }
        }
    }

    /// <summary>
    /// Opens the address in the default browser; where that fails, copies it to the clipboard and
    /// shows it, so it can be pasted into a browser by hand.
    /// </summary>
    internal static class ExternalBrowserLauncher
    {
        public static void OpenOrShowCopy(IWin32Window owner, string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                return;
            }
            catch
            {
            }
            bool copied = false;
            try
            {
                Clipboard.SetText(url);
                copied = true;
            }
            catch
            {
            }
            MessageBox.Show(owner,
                (copied ? "无法启动默认浏览器，面板地址已复制到剪贴板，请粘贴到浏览器中打开：" : "无法启动默认浏览器，请把面板地址复制到浏览器中打开：")
                + "\r\n\r\n" + url,
                "打开面板", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
