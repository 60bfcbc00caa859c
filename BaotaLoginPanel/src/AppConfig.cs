using System;
using System.IO;
using System.Text;

namespace BaotaLoginPanel
{
    /// <summary>
    /// The settings saved when the window closes, one "Name=value" line each in config.ini under
    /// the user's application-data folder. A missing or unreadable file gives the defaults.
    /// </summary>
    internal sealed class AppConfig
    {
        public string PanelUrl = "";
        public string Entrance = "";
        public string UserName = "";
        public string Password = "";
        public bool SafeMode = true;
        public bool RememberPassword;
        public bool IgnoreCertificateErrors;

        private static string FilePath
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(Path.Combine(appData, "BaotaLoginPanel"), "config.ini");
            }
        }

        public static AppConfig Load()
        {
            AppConfig config = new AppConfig();
            string[] lines;
            try
            {
                lines = File.ReadAllLines(FilePath, Encoding.UTF8);
            }
            catch
            {
                return config;
            }
            foreach (string line in lines)
            {
                // Only the first "=" separates, so a password may contain "=".
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string value = line.Substring(eq + 1);
                switch (line.Substring(0, eq))
                {
                    case "PanelUrl": config.PanelUrl = value; break;
                    case "Entrance": config.Entrance = value; break;
                    case "UserName": config.UserName = value; break;
                    case "Password": config.Password = value; break;
                    case "SafeMode": config.SafeMode = value == "1"; break;
                    case "RememberPassword": config.RememberPassword = value == "1"; break;
                    case "IgnoreCertificateErrors": config.IgnoreCertificateErrors = value == "1"; break;
                }
            }
            return config;
        }

        public void Save()
        {
            string path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, new string[]
            {
                "PanelUrl=" + PanelUrl,
                "Entrance=" + Entrance,
                "UserName=" + UserName,
                "Password=" + Password,
                "SafeMode=" + (SafeMode ? "1" : "0"),
                "RememberPassword=" + (RememberPassword ? "1" : "0"),
                "IgnoreCertificateErrors=" + (IgnoreCertificateErrors ? "1" : "0")
            }, new UTF8Encoding(false));
        }
    }
}
