/*
 * Gives the tests an isolated home directory, a way to run the built programs under Mono with
 * stubs/ first on PATH, reflection access to private members, a WinForms message pump, automatic
 * closing of modal dialogs, and a Python panel stub on a local port. The static fields initialize
 * in textual order, so Repo can use Bin, and Home is created once per test run. Isolate changes
 * environment variables for the whole process, which is why the assembly attribute turns off
 * parallel tests.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BaotaLoginPanel.Tests
{
    /// <summary>Paths, processes and form plumbing shared by the tests.</summary>
    internal static class Support
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Must stay below Bin: static initializers run top to bottom, and FindRepo reads Bin.
        /// </summary>
        public static readonly string Repo = FindRepo();
        public static readonly string Home = NewDir();

        public static void Isolate()
        {
            // AppConfig, the registry and the installer's folders stay out of the real user's.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
            // Only this process and the children it starts see these values, so Isolate must run
            // before the code under test reads them.
            Environment.SetEnvironmentVariable("BT_INSTALLER_SPECIAL_ROOT", Path.Combine(Home, "special"));
        }

        private static string FindRepo()
        {
            string dir = Bin;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        public static string NewDir()
        {
            // Format "N" gives 32 hex digits without dashes; only the first 8 are kept, for
            // example "bt-test-3f9a0c1e".
            string dir = Path.Combine(Path.GetTempPath(), "bt-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Runs one of the built programs under Mono with stubs/ on PATH and waits for it.</summary>
        public static int RunExe(string exe, string args, Dictionary<string, string> env = null, int timeoutMs = 60000)
        {
            // Quoting the exe path keeps a path with spaces as one argument to mono; args is
            // passed through as given.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false };
            // Putting stubs/ first lets its commands shadow real ones of the same name; ':' is the
            // Unix PATH separator.
            info.EnvironmentVariables["PATH"] = Path.Combine(Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            // Entries in env are applied after PATH, so a caller can replace even PATH.
            foreach (var pair in env ?? new Dictionary<string, string>()) info.EnvironmentVariables[pair.Key] = pair.Value;
            using (Process p = Process.Start(info))
            {
                Assert.True(p.WaitForExit(timeoutMs), exe + " did not exit");
                return p.ExitCode;
            }
        }

        public static T Get<T>(object target, string field)
        {
            // Searches only the runtime type's own non-public instance fields; an unknown name
            // yields null and throws on GetValue.
            return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        public static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
        }

        /// <summary>Pumps the UI thread until the condition holds.</summary>
        public static void PumpUntil(Func<bool> condition, int timeoutMs = 20000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // A failed assertion throws, which is the only way out of the loop besides the
                // condition.
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Runs the action while a timer closes every dialog it opens (message boxes are modal), and
        /// returns their captions.
        /// </summary>
        public static List<string> Dialogs(Form owner, Action action)
        {
            List<string> captions = new List<string>();
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                // A Forms timer ticks only while the UI thread pumps messages, which the modal
                // loop of a message box opened by action does.
                timer.Tick += delegate
                {
                    // ToList takes a snapshot, because closing a form changes
                    // Application.OpenForms while it is being enumerated.
                    foreach (Form f in Application.OpenForms.OfType<Form>().ToList())
                    {
                        if (f != owner && f.Visible)
                        {
                            captions.Add(f.Text);
                            f.Close();
                        }
                    }
                };
                timer.Start();
                action();
                timer.Stop();
            }
            return captions;
        }
    }

    /// <summary>The stand-in panel from stubs/, on a free port of 127.0.0.1.</summary>
    internal sealed class PanelStub : IDisposable
    {
        public const string Entrance = "/688c60d2";
        public const string User = "admin";
        public const string Password = "s3cret pass";
        public readonly string Url;
        private readonly Process process;

        public PanelStub(bool https = false)
        {
            // Port 0 lets the stub choose a free port; the password is quoted because it contains
            // a space.
            ProcessStartInfo info = new ProcessStartInfo("python3",
                "\"" + Path.Combine(Support.Repo, "stubs", "bt_panel_stub.py") + "\" --port 0 --entrance " + Entrance
                + " --user " + User + " --password \"" + Password + "\"" + (https ? " --https" : ""))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            process = Process.Start(info);
            // The stub reports its address on the first line of output; any text before "http" is
            // dropped, and with no such text IndexOf gives -1 and Substring throws.
            string line = process.StandardOutput.ReadLine() ?? "";
            Url = line.Substring(line.IndexOf("http", StringComparison.Ordinal));
        }

        public void Dispose()
        {
            // Kill throws if the process has already exited; that is ignored so Dispose still
            // releases the handle.
            try { process.Kill(); process.WaitForExit(5000); } catch { }
            process.Dispose();
        }
    }
}
