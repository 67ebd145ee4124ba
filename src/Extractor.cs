namespace ZQToolbox
{
    /// <summary>
    /// The patterns of page 2 (文本提取). Each method lists what it finds, each value once, in
    /// order of first appearance.
    /// </summary>
    public static class Extractor
    {
        const string Phone = @"(?<![0-9])1[3-9][0-9]{9}(?![0-9])";
        const string Date = @"(?<![0-9])[0-9]{4}(?:-[0-9]{1,2}-[0-9]{1,2}|/[0-9]{1,2}/[0-9]{1,2}|\.[0-9]{1,2}\.[0-9]{1,2}|年[0-9]{1,2}月[0-9]{1,2}日)(?![0-9])";
        // A number with optional thousands commas and decimals.
        const string Number = @"(?:[0-9]{1,3}(?:,[0-9]{3})+|[0-9]+)(?:\.[0-9]+)?";

        public static System.Collections.Generic.List<string> Emails(string text) { return Find(text, @"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", null); }
        public static System.Collections.Generic.List<string> Phones(string text) { return Find(text, Phone, null); }
        // Stops at a space, a CJK character or CJK punctuation; www. after an @ is an e-mail's domain.
        public static System.Collections.Generic.List<string> Urls(string text) { return Find(text, @"(?:https?://|(?<![A-Za-z0-9._%+@-])www\.)[^\s\u3000-\u303F\u4E00-\u9FFF\uFF00-\uFFEF]+", null); }
        public static System.Collections.Generic.List<string> Dates(string text) { return Find(text, Date, null); }
        // ¥ or ￥ before the number, 元 or 万元 after it, or both; a phone number or a date is not money.
        public static System.Collections.Generic.List<string> Moneys(string text) { return Find(text, "[¥￥]" + Number + "(?:万?元)?|(?<![0-9.,])" + Number + "万?元", Phone + "|" + Date); }

        /// <summary>
        /// The values that match pattern, once each, leaving out those that overlap a match of
        /// exclude.
        /// </summary>
        static System.Collections.Generic.List<string> Find(string text, string pattern, string exclude)
        {
            System.Collections.Generic.List<string> found = new System.Collections.Generic.List<string>();
            System.Text.RegularExpressions.MatchCollection taken = System.Text.RegularExpressions.Regex.Matches(text, exclude ?? "(?!)");
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(text, pattern))
            {
                bool overlaps = false;
                foreach (System.Text.RegularExpressions.Match t in taken) if (m.Index < t.Index + t.Length && t.Index < m.Index + m.Length) overlaps = true;
                if (!overlaps && !found.Contains(m.Value)) found.Add(m.Value);
            }
            return found;
        }
    }
}
