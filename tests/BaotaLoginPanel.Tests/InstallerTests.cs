/*
 * Tests the installer two ways: in process through the extern alias, driving InstallerForm and
 * InstallerEngine directly, and as a separate process started with "/S" and other switches. Each
 * test checks what the install leaves behind: the files it copies, the InstallLocation value under
 * the current user's registry key, exit codes, the error and warning logs, and the shortcuts. The
 * uninstall test then runs the copied uninstall.exe. xUnit builds a new instance for each test, so
 * the constructor's Support.Isolate call runs before every one.
 */
extern alias installer;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using InstallerEngine = installer::BaotaLoginPanel.Installer.InstallerEngine;
using InstallerForm = installer::BaotaLoginPanel.Installer.InstallerForm;
using PathField = installer::BaotaLoginPanel.InputField;

namespace BaotaLoginPanel.Tests
{
    public class InstallerTests
    {
        private static readonly string Installer = Path.Combine(Support.Bin, "BaotaLoginPanelInstaller.exe");

        public InstallerTests()
        {
            Support.Isolate();
        }

        private static string InstallSilently(string dir, string switches = " /nodesktop")
        {
            // The quotes keep a folder with spaces as one argument. For example, dir "D:\t\Baota
            // Login" with switches "" gives: /S "/dir=D:\t\Baota Login". The default " /nodesktop"
            // is appended after the closing quote.
            Assert.Equal(0, Support.RunExe(Installer, "/S \"/dir=" + dir + "\"" + switches));
            return dir;
        }

        private static string InstallLocation()
        {
            // OpenSubKey gives null when the key is absent, so this returns null after an
            // uninstall has removed the entry; the uninstall test relies on that.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(InstallerEngine.RegistryKeyPath))
            {
                return key == null ? null : (string)key.GetValue("InstallLocation");
            }
        }

        [Fact]
        public void WindowInstall_ShowsTheSuccessPage_AndKeepsTheInstallPageOnFailure()
        {
            string dir = Path.Combine(Support.NewDir(), "My Apps", "BaotaLoginPanel");
            using (InstallerForm form = new InstallerForm())
            {
                form.Show();
                PathField path = Support.Get<PathField>(form, "pathField");
                Assert.Equal(InstallerEngine.DefaultInstallDir, path.Value);
                // "/" is a drive root, so this first BeginInstall must fail and leave the form on
                // its install page.
                path.Value = "/";
                List<string> dialogs = Support.Dialogs(form, delegate
                {
                    Support.Call(form, "BeginInstall");
                    // The test pumps messages until the form's installing field is false, and only
                    // then checks the dialogs and the page.
                    Support.PumpUntil(() => !Support.Get<bool>(form, "installing"));
                });
                // Exactly one dialog is expected, titled with the installer's name.
                Assert.Equal(new[] { "宝塔面板登录器 安装程序" }, dialogs);
                Assert.True(Support.Get<Panel>(form, "installPanel").Visible);
                Assert.Equal("不能安装到磁盘根目录", Support.Get<Label>(form, "statusLabel").Text);

                // The same form is reused to show that a valid folder still installs after a
                // failed attempt; this folder has a space in "My Apps".
                path.Value = dir;
                Support.Call(form, "BeginInstall");
                Support.PumpUntil(() => Support.Get<Panel>(form, "successPanel").Visible);
                Assert.Equal("已安装到：" + dir, Support.Get<Label>(form, "successPath").Text);
                Assert.True(File.Exists(Path.Combine(dir, "BaotaLoginPanel.exe")));
            }
        }

        [Fact]
        public void SilentInstall_WritesThePayloadFromItself_AndTheUninstallEntry()
        {
            string dir = InstallSilently(Path.Combine(Support.NewDir(), "BaotaLoginPanel"));
            foreach (string name in new[] { "BaotaLoginPanel.exe", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "README.md" })
            {
                // README.md is compared with the copy at the repository root, and every other file
                // with the build output.
                string built = name == "README.md" ? Path.Combine(Support.Repo, name) : Path.Combine(Support.Bin, name);
                Assert.Equal(File.ReadAllBytes(built), File.ReadAllBytes(Path.Combine(dir, name)));
            }
            // WebView2Loader.dll has no built copy to compare against, so the test only requires
            // that it is not empty.
            Assert.True(new FileInfo(Path.Combine(dir, "WebView2Loader.dll")).Length > 0);
            // uninstall.exe is a byte copy of the installer itself, which is why the uninstall
            // test runs it with "/uninstall".
            Assert.Equal(File.ReadAllBytes(Installer), File.ReadAllBytes(Path.Combine(dir, "uninstall.exe")));
            Assert.Equal(dir, InstallLocation());
        }

        [Fact]
        public void SilentInstall_ToADriveRoot_Exits2AndWritesTheLog()
        {
            string log = Path.Combine(Support.Bin, "installer-error.log");
            // The old log is deleted first, so Contains can only match text written by this run.
            File.Delete(log);
            Assert.Equal(2, Support.RunExe(Installer, "/S /dir=/"));
            Assert.Contains("install failed: 不能安装到磁盘根目录", File.ReadAllText(log));
        }

        [Fact]
        public void SilentInstall_FallsBackWhenTheDefaultFolderCannotBeWritten()
        {
            string data = Support.NewDir();
            // A file where the Programs folder should be makes the default folder unwritable.
            File.WriteAllText(Path.Combine(data, "Programs"), "");
            // XDG_DATA_HOME points at the scratch folder. A plain file named "Programs" there
            // blocks the default folder, yet the install must still exit 0.
            Assert.Equal(0, Support.RunExe(Installer, "/S /nodesktop", new Dictionary<string, string> { { "XDG_DATA_HOME", data } }));
            string dir = Path.Combine(data, "BaotaLoginPanel");
            Assert.True(File.Exists(Path.Combine(dir, "BaotaLoginPanel.exe")));
            Assert.Contains("默认安装目录不可写", File.ReadAllText(Path.Combine(dir, "install-warnings.log")));
        }

        [Fact]
        public void Shortcuts_FailingBecomeWarnings_AndNoDesktopRemovesAnOldOne()
        {
            // A stale desktop shortcut is planted so the test can see that "/nodesktop" deletes an
            // existing one, not just skips creating it.
            Directory.CreateDirectory(Path.GetDirectoryName(InstallerEngine.DesktopShortcutPath));
            File.WriteAllText(InstallerEngine.DesktopShortcutPath, "old");
            string dir = InstallSilently(Path.Combine(Support.NewDir(), "BaotaLoginPanel"));
            Assert.False(File.Exists(InstallerEngine.DesktopShortcutPath));
            Assert.Contains("开始菜单快捷方式创建失败", File.ReadAllText(Path.Combine(dir, "install-warnings.log")));
        }

        [Fact]
        public void Uninstall_RemovesEntryShortcutsAndTheFolder()
        {
            // Empty switches leave out "/nodesktop", so shortcuts are created and the Start menu
            // folder exists before the uninstall.
            string dir = InstallSilently(Path.Combine(Support.NewDir(), "Baota Login"), "");
            Assert.True(Directory.Exists(InstallerEngine.StartMenuFolder));
            Assert.Equal(0, Support.RunExe(Path.Combine(dir, "uninstall.exe"), "/uninstall /S"));
            Assert.Null(InstallLocation());
            Assert.False(Directory.Exists(InstallerEngine.StartMenuFolder));
            // The folder is only required to vanish within 15000 ms, not by the time the
            // uninstaller exits.
            Support.PumpUntil(() => !Directory.Exists(dir), 15000);

            // A folder that already held the user's own files keeps them.
            string shared = Support.NewDir();
            File.WriteAllText(Path.Combine(shared, "notes.txt"), "mine");
            InstallSilently(shared);
            Assert.Equal(0, Support.RunExe(Path.Combine(shared, "uninstall.exe"), "/uninstall /S"));
            // One entry left means only notes.txt survives, and every installed file has gone.
            Support.PumpUntil(() => Directory.GetFileSystemEntries(shared).Length == 1, 15000);
            Assert.Equal("mine", File.ReadAllText(Path.Combine(shared, "notes.txt")));
        }
    }
}
