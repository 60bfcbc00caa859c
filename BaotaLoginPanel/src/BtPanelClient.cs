using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BaotaLoginPanel
{
    /// <summary>
    /// Message says what happened in either case. On success PanelUrl is the panel address to
    /// open and CookieHeader the session's cookies as one Cookie header ("" when there are none).
    /// </summary>
    internal sealed class BtLoginResult
    {
        public bool Success;
        public string Message = "";
        public string PanelUrl = "";
        public string CookieHeader = "";
    }

    /// <summary>
    /// Logs in as the panel's login page does: the security entrance is opened first (it marks
    /// the session as having come through the entrance), then the account and password are
    /// posted to /login. In safe mode the password is sent only as the lowercase hex SHA-256 of
    /// its UTF-8 bytes.
    /// </summary>
    internal sealed class BtPanelClient
    {
        public string BaseUrl = "";
        public string Entrance = "";
        public string UserName = "";
        public string Password = "";
        public bool SafeMode = true;
        public bool IgnoreCertificateErrors;

        private readonly CookieContainer cookies = new CookieContainer();

        public BtLoginResult Login()
        {
            BtLoginResult result = new BtLoginResult();
            // An address without a scheme is taken as http://.
            string url = (BaseUrl ?? "").Trim().TrimEnd('/');
            if (url.IndexOf("://", StringComparison.Ordinal) < 0) url = "http://" + url;
            Uri baseUri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out baseUri)
                || (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps))
            {
                result.Message = "面板地址格式不正确，例如 http://203.0.113.4:8888";
                return result;
            }
            // With no entrance, the login page itself is opened first.
            string entrance = (Entrance ?? "").Trim();
            if (entrance.Length > 0 && !entrance.StartsWith("/")) entrance = "/" + entrance;

            try
            {
                int status;
                string body = "";
                Send(url + (entrance.Length > 0 ? entrance : "/login"), null, out status);
                if (status < 400)
                {
                    string password = SafeMode ? Sha256Hex(Password ?? "") : (Password ?? "");
                    body = Send(url + "/login", "username=" + Uri.EscapeDataString(UserName ?? "")
                        + "&password=" + Uri.EscapeDataString(password)
                        + "&safe_mode=" + (SafeMode ? "1" : "0"), out status);
                }
                // 404 on the entrance, or 403 on the login because the entrance was not passed.
                if (status == 404 || status == 403)
                {
                    result.Message = "安全入口错误，请检查安全入口是否正确";
                    return result;
                }
                if (status >= 400)
                {
                    result.Message = "面板返回错误：HTTP " + status;
                    return result;
                }
                if (!Regex.IsMatch(body, "\"status\"\\s*:\\s*true"))
                {
                    Match msg = Regex.Match(body, "\"msg\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                    result.Message = "登录失败：" + (msg.Success ? Regex.Unescape(msg.Groups[1].Value) : "账号或密码错误");
                    return result;
                }
                result.Success = true;
                result.Message = "登录成功";
                result.PanelUrl = url + "/";
                result.CookieHeader = cookies.GetCookieHeader(baseUri) ?? "";
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.TrustFailure || ex.Status == WebExceptionStatus.SecureChannelFailure)
                {
                    result.Message = "证书校验失败：面板使用自签名证书时请勾选「忽略证书错误」";
                }
                else
                {
                    result.Message = "无法连接面板：" + ex.Message;
                }
            }
            return result;
        }

        /// <summary>
        /// Sends a GET, or a form POST when form is not null, and returns the body; an HTTP error
        /// status comes back in status instead of as an exception.
        /// </summary>
        private string Send(string url, string form, out int status)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.CookieContainer = cookies;
            request.Timeout = 15000;
            request.UserAgent = "BaotaLoginPanel/1.1.1";
            if (IgnoreCertificateErrors)
            {
                // 只对本客户端的请求放行自签名证书
                request.ServerCertificateValidationCallback = delegate { return true; };
            }
            if (form != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(form);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                response = ex.Response as HttpWebResponse;
                if (response == null) throw;
            }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                status = (int)response.StatusCode;
                return reader.ReadToEnd();
            }
        }

        private static string Sha256Hex(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                StringBuilder hex = new StringBuilder();
                foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(text)))
                {
                    hex.Append(b.ToString("x2"));
                }
                return hex.ToString();
            }
        }
    }
}
