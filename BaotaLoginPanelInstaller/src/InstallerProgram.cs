/*
 * Reads command-line switches and picks one of three modes: /uninstall runs
 * InstallerEngine.Uninstall behind an optional confirmation, /s or /silent installs without a
 * window to the /dir= folder or the default directory, and any other call shows InstallerForm. The
 * return value becomes the process exit code: 0 for success or a declined uninstall, 2 when the
 * engine reports failure, and 1 when an exception escapes. In silent mode, failures are appended
 * to a log next to the executable instead of being shown.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace BaotaLoginPanel.Installer
{
    internal static class InstallerProgram
    {
        [STAThread]
        private static int Main(string[] args)
        {
            bool silent = false;
            bool uninstall = false;
            bool noDesktop = false;
            string customDir = null;
            foreach (string raw in args)
            {
                string item = raw ?? "";
                // Switches are matched without regard to case, unknown arguments are ignored, and
                // a later /dir= replaces an earlier one.
                string lower = item.ToLowerInvariant();
                if (lower == "/s" || lower == "/silent") silent = true;
                else if (lower == "/uninstall") uninstall = true;
                else if (lower == "/nodesktop") noDesktop = true;
                else if (lower.StartsWith("/dir="))
                {
                    // The value is cut from the original argument so its case is preserved, then
                    // trimmed of spaces and quotes: "/DIR=\"D:\My Apps\"" gives D:\My Apps.
                    customDir = item.Substring(5).Trim().Trim('"');
                }
            }

            try
            {
                if (uninstall)
                {
                    return RunUninstall(silent);
                }

                if (silent)
                {
                    string installDir = string.IsNullOrEmpty(customDir) ? InstallerEngine.DefaultInstallDir : customDir;
                    // A shortcut is created unless /nodesktop was given; the third argument is
                    // true only when no /dir= value was supplied.
                    InstallResult result = InstallerEngine.Install(installDir, !noDesktop, string.IsNullOrEmpty(customDir), null);
                    if (!result.Success) WriteLog("install failed: " + result.Message);
                    return result.Success ? 0 : 2;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new InstallerForm());
                return 0;
            }
            catch (Exception exception)
            {
                // Silent runs never show a dialog, even for an unexpected exception.
                if (!silent)
                {
                    MessageBox.Show("安装程序发生错误：" + exception.Message, "宝塔面板登录器 安装程序",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return 1;
            }
        }

        private static int RunUninstall(bool silent)
        {
            if (!silent)
            {
                DialogResult confirm = MessageBox.Show(
                    "确定要卸载“宝塔面板登录器”吗？\r\n\r\n将删除程序文件、快捷方式和卸载注册信息，不会影响你的面板数据。",
                    "卸载宝塔面板登录器", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                // Declining the confirmation returns 0 without touching anything.
                if (confirm != DialogResult.Yes) return 0;
            }

            UninstallResult result = InstallerEngine.Uninstall();
            if (!silent)
            {
                MessageBox.Show(result.Success ? "卸载完成。" : "卸载失败：" + result.Message, "宝塔面板登录器",
                    MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            else if (!result.Success)
            {
                WriteLog("uninstall failed: " + result.Message);
            }
            return result.Success ? 0 : 2;
        }

        private static void WriteLog(string message)
        {
            try
            {
                // If GetDirectoryName returns null, the bare file name is used, which is resolved
                // against the current directory.
                string path = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath) ?? "", "installer-error.log");
                // Any failure to write the log is swallowed so logging cannot change the exit
                // code.
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + "\r\n");
            }
            catch { }
        }
    }
}
