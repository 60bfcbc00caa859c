using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace BaotaLoginPanel
{
    internal static class Program
    {
        /// <summary>
        /// Values that are not switches become the prefill, in the order address, entrance,
        /// account, password. Switches start with "--", because an entrance starts with "/":
        /// --autologin, --autoopen, --screenshot=FILE.png and --delay=MS (the screenshot delay).
        /// Switches are case-insensitive, and unknown ones are ignored.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            List<string> values = new List<string>();
            bool autoLogin = false;
            bool autoOpen = false;
            string screenshotPath = null;
            int screenshotDelayMs = 0;
            foreach (string raw in args)
            {
                string item = raw ?? "";
                string lower = item.ToLowerInvariant();
                if (!lower.StartsWith("--")) values.Add(item);
                else if (lower == "--autologin") autoLogin = true;
                else if (lower == "--autoopen") autoOpen = true;
                else if (lower.StartsWith("--screenshot=")) screenshotPath = item.Substring(13).Trim().Trim('"');
                else if (lower.StartsWith("--delay=")) int.TryParse(item.Substring(8), out screenshotDelayMs);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(AppConfig.Load(), values.Count > 0 ? values.ToArray() : null,
                autoLogin, screenshotPath, screenshotDelayMs, autoOpen));
        }
    }
}
