/*
 * Installs and uninstalls a per-user desktop program. Install settles on a writable folder,
 * unpacks embedded resources into it, copies the running installer in as uninstall.exe, adds
 * shortcuts through WScript.Shell COM and writes an HKCU uninstall entry; failures in the shortcut
 * and registry steps become warnings instead of aborting. Uninstall reads InstallLocation back
 * from that entry, or falls back to the running executable's folder. It checks that the main
 * program is there, stops running copies and removes the shortcuts and the key. Then it starts a
 * hidden cmd.exe that waits and deletes only the files it lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BaotaLoginPanel.Installer {
    /// <summary>
    /// Outcome of Install. When Success is false, Message carries the exception text and
    /// InstallDirectory stays empty. Warnings holds the non-fatal failures joined with CRLF.
    /// </summary>
    internal sealed class InstallResult {
        public bool Success;
        public string Message;
        public string InstallDirectory = "";
        public string Warnings = "";
    }

    internal sealed class UninstallResult {
        public bool Success;
        public string Message;
    }

    internal static class InstallerEngine {
        public const string ProductName = "宝塔面板登录器";
        public const string Version = "1.1.1";
        /// <summary>
        /// Opened under Registry.CurrentUser only. Install writes it, Uninstall reads
        /// InstallLocation from it and then deletes the whole subtree.
        /// </summary>
        public const string RegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BaotaLoginPanel";

        /// <summary>
        /// Each name is both the manifest resource name looked up in Install and the file name
        /// written to disk. Uninstall reuses this list for its delete command, so a file added here
        /// is also removed on uninstall.
        /// </summary>
        private static readonly string[] PayloadFiles = {
            "BaotaLoginPanel.exe",
            "Microsoft.Web.WebView2.Core.dll",
            "Microsoft.Web.WebView2.WinForms.dll",
            "WebView2Loader.dll",
            "README.md"
        };

        /// <summary>
        /// Resolves to &lt;LocalApplicationData&gt;\Programs\BaotaLoginPanel.
        /// </summary>
        public static string DefaultInstallDir {
            get {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(Path.Combine(local, "Programs"), "BaotaLoginPanel");
            }
        }

        /// <summary>
        /// With the override set to e.g. T:\root, this becomes
        /// T:\root\StartMenu\&lt;ProductName&gt;. Uninstall deletes this folder recursively,
        /// including anything else placed in it.
        /// </summary>
        public static string StartMenuFolder {
            get {
                string root = GetSpecialRootOverride();
                if (root.Length > 0) {
                    return Path.Combine(Path.Combine(root, "StartMenu"), ProductName);
                }
                string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                return Path.Combine(programs, ProductName);
            }
        }

        /// <summary>
        /// Same override rule as StartMenuFolder, but under a Desktop subfolder.
        /// </summary>
        public static string DesktopShortcutPath {
            get {
                string root = GetSpecialRootOverride();
                if (root.Length > 0) {
                    return Path.Combine(Path.Combine(root, "Desktop"), ProductName + ".lnk");
                }
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                return Path.Combine(desktop, ProductName + ".lnk");
            }
        }

        // 用于自测的特殊目录替身：仅在设置环境变量 BT_INSTALLER_SPECIAL_ROOT 后才切换。
        private static string GetSpecialRootOverride() {
            // A whitespace-only value trims to empty and counts as unset; any failure reading the
            // variable also gives empty.
            try {
                string v = Environment.GetEnvironmentVariable("BT_INSTALLER_SPECIAL_ROOT");
                return v == null ? "" : v.Trim();
            } catch {
                return "";
            }
        }

        public static string StartMenuShortcutPath {
            get { return Path.Combine(StartMenuFolder, ProductName + ".lnk"); }
        }

        /// <summary>
        /// Progress goes to report as (percent, message), rising from 4 to 100. Nothing escapes as
        /// an exception: fatal errors end up in result.Message. Fatal steps are validation, folder
        /// choice, extraction and the uninstaller copy.
        /// </summary>
        public static InstallResult Install(string installDir, bool desktopShortcut, bool allowFallback, Action<int, string> report) {
            InstallResult result = new InstallResult();
            try {
                // Null callback becomes a no-op so later report calls need no checks.
                if (report == null) report = delegate { };
                installDir = NormalizeDirectory(installDir);
                if (installDir.Length == 0) throw new InvalidOperationException("请选择安装位置");
                // Checked before anything is written, because the running BaotaLoginPanel.exe
                // would be locked against the overwrite below.
                if (IsAppRunning()) throw new InvalidOperationException("“宝塔面板登录器”正在运行，请先关闭后再安装。");

                List<string> warnings = new List<string>();
                report(4, "正在检查安装目录…");
                string fallbackWarning;
                // The returned folder may differ from the one requested; every later step uses
                // this value.
                installDir = ResolveInstallDirectory(installDir, allowFallback, report, out fallbackWarning);
                if (!string.IsNullOrEmpty(fallbackWarning)) warnings.Add(fallbackWarning);

                report(15, "正在释放程序文件…");
                Assembly self = Assembly.GetExecutingAssembly();
                int done = 0;
                long totalBytes = 0;
                foreach (string name in PayloadFiles) {
                    // A missing resource aborts the install, and files already extracted are left
                    // in place.
                    using (Stream src = self.GetManifestResourceStream(name)) {
                        if (src == null) throw new InvalidOperationException("安装包缺少文件：" + name);
                        string target = Path.Combine(installDir, name);
                        // FileMode.Create truncates an existing file, so a reinstall overwrites
                        // the earlier payload.
                        using (FileStream dst = new FileStream(target, FileMode.Create, FileAccess.Write)) {
                            byte[] buffer = new byte[81920];
                            int n;
                            while ((n = src.Read(buffer, 0, buffer.Length)) > 0) {
                                dst.Write(buffer, 0, n);
                                // Only payload bytes are counted (not uninstall.exe); the total
                                // feeds EstimatedSize in the registry.
                                totalBytes += n;
                            }
                        }
                    }
                    done++;
                    // Spreads extraction over 15–40%: with 5 files, after the second one 15 +
                    // (int)(25.0*2/5) = 25.
                    report(15 + (int)(25.0 * done / PayloadFiles.Length), "正在释放 " + name + "…");
                }

                // 将当前运行的安装包自身复制为卸载程序
                report(45, "正在写入卸载程序…");
                string uninstallDst = Path.Combine(installDir, "uninstall.exe");
                // The registry UninstallString launches this copy with /uninstall.
                File.Copy(Application.ExecutablePath, uninstallDst, true);

                report(60, "正在创建快捷方式…");
                try {
                    CreateShortcut(StartMenuShortcutPath, Path.Combine(installDir, "BaotaLoginPanel.exe"), installDir);
                } catch (Exception exStart) {
                    warnings.Add("开始菜单快捷方式创建失败：" + exStart.Message);
                }
                if (desktopShortcut) {
                    try {
                        CreateShortcut(DesktopShortcutPath, Path.Combine(installDir, "BaotaLoginPanel.exe"), installDir);
                    } catch (Exception exDesk) {
                        warnings.Add("桌面快捷方式创建失败：" + exDesk.Message);
                    }
                } else {
                    // Unticking the option also removes a desktop shortcut left by an earlier
                    // install.
                    TryDeleteFile(DesktopShortcutPath);
                }

                report(80, "正在写入卸载信息…");
                try {
                    WriteUninstallRegistry(installDir, totalBytes);
                } catch (Exception exReg) {
                    warnings.Add("卸载信息写入失败：" + exReg.Message);
                }

                if (warnings.Count > 0) {
                    // UTF-8 without BOM; a failed write is ignored so it cannot turn a successful
                    // install into a failure.
                    try { File.WriteAllLines(Path.Combine(installDir, "install-warnings.log"), warnings.ToArray(), new UTF8Encoding(false)); } catch { }
                }

                report(100, "安装完成");
                result.Success = true;
                result.InstallDirectory = installDir;
                result.Warnings = string.Join("\r\n", warnings.ToArray());
                result.Message = warnings.Count > 0 ? "安装完成（部分快捷方式/卸载信息写入失败）" : "安装完成";
            } catch (Exception ex) {
                result.Success = false;
                result.Message = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Returns a result instead of throwing. Success means the cleanup command was started, not
        /// that the files are already gone.
        /// </summary>
        public static UninstallResult Uninstall() {
            UninstallResult result = new UninstallResult();
            try {
                string installDir = ReadInstallDir();
                if (string.IsNullOrEmpty(installDir) || !Directory.Exists(installDir)) {
                    // Falls back to the folder of the running executable, where uninstall.exe sits
                    // after installation.
                    installDir = Path.GetDirectoryName(Application.ExecutablePath);
                }
                if (string.IsNullOrEmpty(installDir) || !Directory.Exists(installDir)) throw new InvalidOperationException("找不到安装目录");
                // 只有目录内仍存在主程序时才继续，避免误删其他目录。
                if (!File.Exists(Path.Combine(installDir, "BaotaLoginPanel.exe"))) {
                    throw new InvalidOperationException("安装目录校验失败（未找到 BaotaLoginPanel.exe），为避免误删已停止卸载。");
                }
                // The path is embedded in double-quoted cmd.exe arguments. A quote would break the
                // quoting, and cmd treats % as variable expansion, so such paths are refused
                // rather than escaped.
                if (installDir.IndexOf('"') >= 0 || installDir.IndexOf('%') >= 0) {
                    throw new InvalidOperationException("安装目录包含不支持的字符，为避免误删已停止卸载。");
                }

                // Frees file handles held by the program before its files are scheduled for
                // deletion.
                KillAppProcesses();
                TryDeleteFile(DesktopShortcutPath);
                try { if (Directory.Exists(StartMenuFolder)) Directory.Delete(StartMenuFolder, true); } catch { }
                // Passing false means a missing key does not throw.
                try { Registry.CurrentUser.DeleteSubKeyTree(RegistryKeyPath, false); } catch { }

                // 延迟自删除：留给主程序与正在执行的 uninstall.exe 释放文件句柄
                // 只删除安装写入的文件和 WebView2 数据目录，目录为空时才删除目录，不动其中的其他文件。
                string cmd = "/c ping 127.0.0.1 -n 3 >nul & del /f /q";
                foreach (string name in new List<string>(PayloadFiles) { "uninstall.exe", "install-warnings.log" }) cmd += " \"" + Path.Combine(installDir, name) + "\"";
                // The .WebView2 folder beside the exe is the WebView2 runtime's default user data
                // folder and is removed with /s. The final rmdir has no /s.
                cmd += " & rmdir /s /q \"" + Path.Combine(installDir, "BaotaLoginPanel.exe.WebView2") + "\" & rmdir \"" + installDir + "\"";
                // Not awaited. Errors inside the command are never seen by this method.
                Process.Start(new ProcessStartInfo("cmd.exe", cmd) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });

                result.Success = true;
                result.Message = "卸载完成";
            } catch (Exception ex) {
                result.Success = false;
                result.Message = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Example: a user-entered " "D:\Apps\Panel\" " becomes D:\Apps\Panel. Relative paths
        /// resolve against the current directory, and GetFullPath exceptions for malformed paths
        /// propagate to the caller.
        /// </summary>
        private static string NormalizeDirectory(string dir) {
            if (dir == null) return "";
            dir = dir.Trim();
            dir = dir.Trim('"');
            if (dir.Length == 0) return "";
            dir = Path.GetFullPath(dir);
            dir = dir.TrimEnd('\\');
            // "C:\" trims to "C:" (length 2) and is rejected, while "D:\a" (length 4) passes.
            if (dir.Length <= 3) throw new InvalidOperationException("不能安装到磁盘根目录");
            return dir;
        }

        // 尝试写入探测目录：默认位置不可写时使用候选可写目录（并给出说明）
        private static string ResolveInstallDirectory(string desired, bool allowFallback, Action<int, string> report, out string fallbackWarning) {
            fallbackWarning = "";
            List<string> candidates = new List<string>();
            candidates.Add(desired);
            if (allowFallback) {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string beside = Path.GetDirectoryName(Application.ExecutablePath);
                if (!string.IsNullOrEmpty(local)) candidates.Add(Path.Combine(local, "BaotaLoginPanel"));
                if (!string.IsNullOrEmpty(roaming)) candidates.Add(Path.Combine(roaming, "BaotaLoginPanel"));
                if (!string.IsNullOrEmpty(profile)) candidates.Add(Path.Combine(profile, "BaotaLoginPanel"));
                if (!string.IsNullOrEmpty(beside)) candidates.Add(Path.Combine(beside, "BaotaLoginPanel"));
            }

            string lastError = "";
            string desiredError = "";
            HashSet<string> tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string candidateRaw in candidates) {
                string candidate;
                // Malformed candidates are skipped. The HashSet drops duplicates
                // case-insensitively, such as when desired equals a fallback.
                try { candidate = NormalizeDirectory(candidateRaw); } catch { continue; }
                if (candidate.Length == 0 || !tried.Add(candidate)) continue;
                try {
                    Directory.CreateDirectory(candidate);
                    string probe = Path.Combine(candidate, ".install_probe");
                    File.WriteAllText(probe, "probe", new UTF8Encoding(false));
                    File.Delete(probe);
                    // A warning is produced only when a fallback, not the requested folder, was
                    // chosen.
                    if (!string.Equals(candidate, desired, StringComparison.OrdinalIgnoreCase)) {
                        // Prefers the requested folder's own error, since the last error may come
                        // from a different candidate.
                        string why = desiredError.Length > 0 ? desiredError : lastError;
                        fallbackWarning = "默认安装目录不可写" + (why.Length > 0 ? "（" + why + "）" : "") + "，已自动改用：" + candidate;
                        report(5, "已改用可写目录：" + candidate);
                    }
                    return candidate;
                } catch (Exception ex) {
                    if (string.Equals(candidate, desired, StringComparison.OrdinalIgnoreCase)) desiredError = ex.Message;
                    lastError = ex.Message;
                }
            }
            // Reached only when every candidate failed; lastError comes from the last candidate
            // tried.
            throw new InvalidOperationException(
                "无法写入安装目录：" + desired + "\r\n" +
                (lastError.Length > 0 ? "原因：" + lastError + "\r\n" : "") +
                "可能原因：权限不足、目录被占用，或被安全软件拦截。\r\n" +
                "请点击「浏览」选择其他可写入的目录（例如 D:\\Software\\BaotaLoginPanel）。");
        }

        /// <summary>
        /// Matches the process name without extension. If enumeration fails it reports not running,
        /// so the install continues.
        /// </summary>
        private static bool IsAppRunning() {
            try { return Process.GetProcessesByName("BaotaLoginPanel").Length > 0; } catch { return false; }
        }

        /// <summary>
        /// Asks each instance to close, waits up to 1.5 seconds, then kills it. Errors per process
        /// and in enumeration are ignored.
        /// </summary>
        private static void KillAppProcesses() {
            try {
                Process[] procs = Process.GetProcessesByName("BaotaLoginPanel");
                foreach (Process p in procs) {
                    try {
                        p.CloseMainWindow();
                        if (!p.WaitForExit(1500)) p.Kill();
                    } catch { }
                }
            } catch { }
        }

        /// <summary>
        /// Returns an empty string for a missing key, a missing value or a read error, which sends
        /// Uninstall to its fallback folder.
        /// </summary>
        private static string ReadInstallDir() {
            try {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegistryKeyPath)) {
                    if (k == null) return "";
                    object v = k.GetValue("InstallLocation");
                    return v == null ? "" : v.ToString();
                }
            } catch {
                return "";
            }
        }

        /// <summary>
        /// Writes the standard Uninstall-key values that Windows uses to list the program. A null
        /// key or any SetValue failure throws, and Install turns that into a warning.
        /// </summary>
        private static void WriteUninstallRegistry(string installDir, long totalBytes) {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegistryKeyPath)) {
                if (k == null) throw new InvalidOperationException("无法写入卸载信息");
                string exe = Path.Combine(installDir, "BaotaLoginPanel.exe");
                string un = Path.Combine(installDir, "uninstall.exe");
                k.SetValue("DisplayName", ProductName);
                k.SetValue("DisplayVersion", Version);
                k.SetValue("Publisher", "BaotaLoginPanel");
                k.SetValue("InstallLocation", installDir);
                k.SetValue("DisplayIcon", exe + ",0");
                k.SetValue("UninstallString", "\"" + un + "\" /uninstall");
                k.SetValue("QuietUninstallString", "\"" + un + "\" /uninstall /S");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                // Size in KB with a minimum of 1: 2,500,000 bytes gives 2441, and an empty payload
                // gives 1.
                int kb = (int)Math.Max(1L, totalBytes / 1024L);
                k.SetValue("EstimatedSize", kb, RegistryValueKind.DWord);
            }
        }

        // 使用 WScript.Shell COM（无第三方依赖）创建 .lnk
        private static void CreateShortcut(string shortcutPath, string targetPath, string workingDirectory) {
            // Creates the parent folder first, such as the Start menu subfolder, because saving
            // the link needs it to exist.
            Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath));
            Type wshType = Type.GetTypeFromProgID("WScript.Shell");
            if (wshType == null) throw new InvalidOperationException("无法创建快捷方式：系统缺少 WScript.Shell");
            object shell = null;
            object shortcut = null;
            try {
                shell = Activator.CreateInstance(wshType);
                dynamic shellDyn = shell;
                shortcut = shellDyn.CreateShortcut(shortcutPath);
                dynamic sc = shortcut;
                sc.TargetPath = targetPath;
                sc.WorkingDirectory = workingDirectory;
                // ",0" selects the first icon embedded in the target exe.
                sc.IconLocation = targetPath + ",0";
                sc.Description = ProductName;
                sc.Save();
            } finally {
                if (shortcut != null && Marshal.IsComObject(shortcut)) Marshal.ReleaseComObject(shortcut);
                if (shell != null && Marshal.IsComObject(shell)) Marshal.ReleaseComObject(shell);
            }
        }

        /// <summary>
        /// Best effort: a missing file or a delete failure is silently ignored.
        /// </summary>
        private static void TryDeleteFile(string path) {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
