using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BaotaLoginPanel
{
    /// <summary>
    /// The box on the success page: one row each for the panel address, the account and the
    /// cookie, the cookie shortened to its start and end.
    /// </summary>
    internal sealed class InfoBox : Control
    {
        private string panelUrl = "";
        private string account = "";
        private string cookie = "";

        public InfoBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
        }

        public void SetResult(BtLoginResult result)
        {
            panelUrl = result.PanelUrl;
            string header = result.CookieHeader;
            cookie = header.Length == 0 ? "（无）"
                : header.Length > 40 ? header.Substring(0, 28) + "…" + header.Substring(header.Length - 8) : header;
            Invalidate();
        }

        public void SetAccount(string user)
        {
            account = user;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath box = Theme.RoundRect(new Rectangle(0, 0, Width - 1, Height - 1), 12))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(246, 250, 248)))
            using (Pen border = new Pen(Color.FromArgb(226, 236, 231), 1f))
            {
                g.FillPath(fill, box);
                g.DrawPath(border, box);
            }

            string[] names = { "面板地址", "登录账号", "Cookie" };
            string[] values = { panelUrl, account, cookie };
            int rowHeight = (Height - 16) / names.Length;
            for (int i = 0; i < names.Length; i++)
            {
                int top = 8 + i * rowHeight;
                if (i > 0)
                {
                    using (Pen line = new Pen(Color.FromArgb(230, 237, 243), 1f))
                    {
                        g.DrawLine(line, 16, top, Width - 16, top);
                    }
                }
                TextRenderer.DrawText(g, names[i], Theme.Ui(8f), new Rectangle(16, top + 6, Width - 32, 18),
                    Theme.Text3, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(g, values[i], Theme.Ui(9.5f), new Rectangle(16, top + 26, Width - 32, 22),
                    Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }
        }
    }
}
