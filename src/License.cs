namespace ZQToolbox
{
    /// <summary>
    /// The licence as the licence server grants it: trial registration, card-key activation and
    /// expiry checks. The last answer is kept in a state file for the 72-hour offline grace.
    /// </summary>
    public static class License
    {
        public static string Mode = "none";
        public static string Message = "";
        static int daysLeft;
        public static readonly string MachineCode = MakeMachineCode();
        const int GraceHours = 72;
        static readonly string StateFile = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "ZQToolbox", "license.txt");

        static string MakeMachineCode()
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                string hex = System.BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(System.Environment.MachineName + "|" + System.Environment.UserName))).Replace("-", "");
                return hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
            }
        }

        /// <summary>
        /// Asks the server, whose address the setting ZQTOOLBOX_LICENSE_SERVER may override. The
        /// answer is one line, "&lt;mode&gt; &lt;days left&gt; &lt;message&gt;".
        /// </summary>
        static string[] Ask(string action, string query)
        {
            string server = System.Environment.GetEnvironmentVariable("ZQTOOLBOX_LICENSE_SERVER");
            if (string.IsNullOrEmpty(server)) server = "https://toolbox-vendor.example";
            using (System.Net.WebClient web = new System.Net.WebClient { Encoding = System.Text.Encoding.UTF8 })
            {
                string[] a = web.DownloadString(server.TrimEnd('/') + "/" + action + "?machine=" + MachineCode + query).Trim().Split(new[] { ' ' }, 3);
                return a.Length > 2 ? a : new[] { a[0], a[1], "" };
            }
        }

        /// <summary>Takes the server's answer and saves the mode with the time, for the offline grace.</summary>
        static void Apply(string[] a)
        {
            daysLeft = int.Parse(a[1]); Mode = a[0]; Message = a[2];
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(StateFile));
            System.IO.File.WriteAllText(StateFile, Mode + " " + System.DateTime.UtcNow.Ticks);
        }

        public static void CheckServer(string action)
        {
            try { Apply(Ask(action, "")); }
            catch (System.Exception)
            {
                // Offline: the last trial or licence stays usable for 72 hours after it was saved.
                string saved = null;
                double hours = 0;
                try
                {
                    string[] s = System.IO.File.ReadAllText(StateFile).Split(' ');
                    hours = (System.DateTime.UtcNow - new System.DateTime(long.Parse(s[1]), System.DateTimeKind.Utc)).TotalHours;
                    saved = s[0];
                }
                catch (System.Exception) { }
                if (saved == "trial" || saved == "licensed") Mode = hours >= 0 && hours < GraceHours ? "offline" : "expired";
                else Mode = saved == "expired" ? "expired" : "none";
                Message = "无法连接授权服务器" + (Mode == "offline" ? "，离线宽限剩余 " + (int)System.Math.Ceiling(GraceHours - hours) + " 小时" : "");
            }
        }

        public static string Activate(string code)
        {
            try
            {
                string[] a = Ask("activate", "&code=" + System.Uri.EscapeDataString(code));
                if (a[0] != "licensed") return "激活失败：" + a[2];
                Apply(a);
                return "激活成功。" + a[2];
            }
            catch (System.Exception ex) { return "无法连接授权服务器：" + ex.Message; }
        }

        public static bool Usable() { return Mode == "trial" || Mode == "licensed" || Mode == "offline"; }

        public static string StatusText()
        {
            switch (Mode)
            {
                case "licensed": return "已激活";
                case "trial": return "试用中，剩余 " + daysLeft + " 天";
                case "offline": return "离线使用";
                case "expired": return "试用已到期";
                default: return "未激活";
            }
        }
    }
}
