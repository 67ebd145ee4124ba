/*
 * Drives MainForm through Ui and checks Extractor and License directly. IClassFixture gives the
 * class one StandIn, so licence requests reach the local server, which refuses activation and
 * reports no licence. Form tests run inside Ui.WithForm after the startup check, set private
 * fields and controls, then call handlers or click buttons, with Ui.Answering closing the dialogs.
 * License keeps its mode in static fields, so tests that need the gate open set License.Mode to
 * trial themselves.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ZQToolbox.Tests
{
    public class JobTests : IClassFixture<StandIn>
    {
        static Panel Page(MainForm form, int i) { return Ui.Get<Panel[]>(form, "pages")[i]; }

        [Fact]
        public void StartOpensTheWindowWithItsPagesAndTheLicenceStatus()
        {
            Ui.WithForm(form =>
            {
                Button[] nav = Ui.Get<Button[]>(form, "navBtns");
                for (int i = 0; i < nav.Length; i++)
                {
                    nav[i].PerformClick();
                    for (int k = 0; k < nav.Length; k++) Assert.Equal(k == i, Page(form, k).Visible);
                }
                Assert.Contains(Ui.Get<TextBox>(form, "aCode"), Page(form, 4).Controls.Cast<Control>());
                // The server reports none, so the startup check leaves 未激活 before the machine
                // code.
                Assert.Equal("未激活    |    机器码 " + License.MachineCode, Ui.Get<Label>(form, "lblStatus").Text);
            });
        }

        [Fact]
        public void LicencePageAsksTheServerWhichRefuses()
        {
            Ui.WithForm(form =>
            {
                Assert.Equal("none", License.Mode);
                Assert.Equal(System.Drawing.Color.FromArgb(185, 28, 28), Ui.Get<Label>(form, "lblStatus").ForeColor);
                Assert.True(Page(form, 4).Visible);
                Ui.Get<TextBox>(form, "aCode").Text = "ZQ-TEST-0001";
                // Activate gets none 0 卡密无效, returns 激活失败： plus the message and skips Apply, so
                // Mode stays none.
                Assert.Equal(new[] { "激活失败：卡密无效" }, Ui.Answering(() => Ui.Click(Page(form, 4), "激 活")));
                Assert.Equal("none", License.Mode);
                // Forced to trial so the next check must overwrite it; the click runs outside
                // Answering, so any dialog it opened would stay open and stall the UI thread.
                License.Mode = "trial";
                Ui.Click(Page(form, 4), "重新联网验证");
                Assert.Equal("none", License.Mode);
                Assert.StartsWith("当前状态：未激活\r\n机器码：" + License.MachineCode, Ui.Get<Label>(form, "aInfo").Text);
            });
        }

        [Fact]
        public void GateStopsRenameWithoutLicence()
        {
            Ui.WithForm(form =>
            {
                string dir = Ui.Folder("a.txt", "a");
                Ui.Get<Button[]>(form, "navBtns")[0].PerformClick();
                Ui.Set(form, "rFolder", dir);
                Ui.Get<TextBox>(form, "rPrefix").Text = "X-";
                // With Mode none the gate shows its message and switches to the licence page, and
                // a.txt keeps its name.
                Assert.Equal(new[] { "试用期已结束，请先输入卡密激活。" }, Ui.Answering(() => Ui.Call(form, "DoRename")));
                Assert.True(Page(form, 4).Visible);
                Assert.Equal(new[] { "a.txt" }, Directory.GetFiles(dir).Select(Path.GetFileName));
            });
        }

        [Fact]
        public void OfflineGraceFollowsTheSavedState()
        {
            string state = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZQToolbox", "license.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(state));
            string server = Environment.GetEnvironmentVariable("ZQTOOLBOX_LICENSE_SERVER");
            // The test counts on this address failing, so Ask throws and CheckServer reads
            // license.txt instead; the test overwrites and at the end deletes that same file of
            // the current user.
            Environment.SetEnvironmentVariable("ZQTOOLBOX_LICENSE_SERVER", "http://localhost:9");
            try
            {
                File.WriteAllText(state, "trial " + DateTime.UtcNow.AddHours(-1).Ticks);
                License.CheckServer("validate");
                Assert.Equal("offline", License.Mode);
                Assert.True(License.Usable());
                // An hour old: hours is just over 1 and Ceiling(72 - 1.0…) gives 71.
                Assert.Contains("离线宽限剩余 71 小时", License.Message);
                File.WriteAllText(state, "licensed " + DateTime.UtcNow.AddHours(-80).Ticks);
                License.CheckServer("validate");
                // 80 hours is past the 72-hour grace, so a saved licensed turns expired.
                Assert.Equal("expired", License.Mode);
                Assert.False(License.Usable());
                File.Delete(state);
                License.CheckServer("validate");
                // Without the file the read throws, saved stays null and Mode falls to none.
                Assert.Equal("none", License.Mode);
            }
            finally { Environment.SetEnvironmentVariable("ZQTOOLBOX_LICENSE_SERVER", server); }
        }

        /// <summary>
        /// What the text eInput holds at start yields, as type|value rows grouped as emails,
        /// phones, URLs, dates and money, each group in order of first appearance.
        /// </summary>
        static readonly string[] SampleRows = { "邮箱|wang@huasheng-mep.example", "邮箱|order@bluebay-food.example", "手机号|13812345678", "手机号|15987654321", "网址|https://bluebay-food.example", "日期|2027-03-15", "日期|2027年4月2日", "金额|¥48,000元", "金额|126000元" };

        [Fact]
        public void ExtractionListsTheSampleItems()
        {
            Ui.WithForm(form =>
            {
                Ui.Get<Button[]>(form, "navBtns")[1].PerformClick();
                Ui.Click(Page(form, 1), "开始提取");
                Assert.Equal(SampleRows, Ui.Rows(Ui.Get<ListView>(form, "eList")));
                Ui.Get<TextBox>(form, "eInput").Text = "明天下午开会，带上报价单。";
                Ui.Click(Page(form, 1), "开始提取");
                // A text with no matches leaves the list empty, so each run replaces the old rows.
                Assert.Empty(Ui.Get<ListView>(form, "eList").Items);
            });
        }

        [Fact]
        public void ExportWritesTheListAsCsv()
        {
            Ui.WithForm(form =>
            {
                Ui.Get<Button[]>(form, "navBtns")[1].PerformClick();
                Ui.Click(Page(form, 1), "开始提取");
                string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
                Ui.Answering(() => Ui.Call(form, "ExportCsv"), path);
                // BOM, header, then CRLF rows of type,value; only the amount holding a comma is
                // quoted, e.g. 金额|¥48,000元 becomes 金额,"¥48,000元".
                string expected = "\uFEFF类型,内容\r\n" + string.Concat(SampleRows.Select(r => r.Replace("|", ",").Replace("¥48,000元", "\"¥48,000元\"") + "\r\n"));
                // GetString keeps a leading BOM as U+FEFF, so this also checks that the BOM is
                // written.
                Assert.Equal(expected, new System.Text.UTF8Encoding(false).GetString(File.ReadAllBytes(path)));
                Ui.Get<ListView>(form, "eList").Items.Clear();
                string none = path + ".none.csv";
                Assert.Equal(new[] { "先提取再导出" }, Ui.Answering(() => Ui.Call(form, "ExportCsv"), none));
                // Any save dialog would have received the none path, so its absence shows nothing
                // was written.
                Assert.False(File.Exists(none));
            });
        }

        [Fact]
        public void ExtractorRules()
        {
            // Twelve digits hold no 11-digit run starting 1[3-9] with a non-digit on both sides.
            Assert.Empty(Extractor.Phones("订单号 138123456789"));
            // www after @ fails the lookbehind, and the URL stops at the full-width comma.
            Assert.Equal(new[] { "https://a.example" }, Extractor.Urls("邮箱 li@www.shop.example 网址https://a.example，欢迎"));
            // 13812345678元 overlaps a phone and 15元 overlaps the date 2027/3/15, so both are
            // excluded.
            Assert.Empty(Extractor.Moneys("13812345678元 2027/3/15元"));
            // The repeated ¥5万元 is kept once, and 3.5元 is taken whole because the lookbehind bars
            // a match starting at its 5.
            Assert.Equal(new[] { "¥5万元", "3.5元" }, Extractor.Moneys("¥5万元 3.5元 ¥5万元"));
        }

        [Fact]
        public void RenamePreviewBuildsTheNewNames()
        {
            Ui.WithForm(form =>
            {
                Ui.Set(form, "rFolder", Ui.Folder("plan.txt", "", "b.doc", "", "A.txt", ""));
                Ui.Get<CheckBox>(form, "rDate").Checked = false;
                Ui.Get<CheckBox>(form, "rSeq").Checked = true;
                Ui.Get<CheckBox>(form, "rUpperExt").Checked = true;
                Ui.Get<TextBox>(form, "rFind").Text = "pl";
                Ui.Get<TextBox>(form, "rReplace").Text = "PL";
                Ui.Get<TextBox>(form, "rPrefix").Text = "A";
                ListView list = Ui.Get<ListView>(form, "rList");
                // The preview refreshes as the options change, with no call made; each name is
                // prefix, two-digit sequence, dash, name after find-and-replace and upper-cased
                // extension, so plan.txt becomes A03-PLan.TXT.
                Assert.Equal(new[] { "A.txt|A01-A.TXT", "b.doc|A02-b.DOC", "plan.txt|A03-PLan.TXT" }, Ui.Rows(list));
                Ui.Get<TextBox>(form, "rFind").Text = "";
                Ui.Get<CheckBox>(form, "rDate").Checked = true;
                // With the date on, today's yyyyMMdd sits between the prefix and the sequence.
                Assert.Equal("plan.txt|A" + DateTime.Now.ToString("yyyyMMdd") + "-03-plan.TXT", Ui.Rows(list)[2]);
            });
        }

        [Fact]
        public void RenameRenamesLogsAndOverwritesNothing()
        {
            Ui.WithForm(form =>
            {
                License.Mode = "trial";
                string dir = Ui.Folder("a.txt", "a", "b.txt", "b", "X-b.txt", "keep");
                Ui.Set(form, "rFolder", dir);
                Ui.Get<CheckBox>(form, "rDate").Checked = false;
                Ui.Get<TextBox>(form, "rPrefix").Text = "X-";
                // The result is the second box shown. b.txt cannot take X-b.txt while that name
                // exists, so it fails, whereas X-b.txt moves on to X-X-b.txt.
                Assert.Equal("完成：成功 2 个，失败 1 个。\r\n改名日志已写入文件夹。", Ui.Answering(() => Ui.Call(form, "DoRename"))[1]);
                Assert.Equal("a", File.ReadAllText(Path.Combine(dir, "X-a.txt")));
                Assert.Equal("b", File.ReadAllText(Path.Combine(dir, "b.txt")));
                Assert.Equal("keep", File.ReadAllText(Path.Combine(dir, "X-X-b.txt")));
                string log = File.ReadAllText(Directory.GetFiles(dir, "改名日志_*.txt").Single());
                Assert.Contains("a.txt  ->  X-a.txt\r\n", log);
                Assert.Contains("X-b.txt  ->  X-X-b.txt\r\n", log);
                Assert.Contains("b.txt  ->  [失败] X-b.txt\r\n", log);
                Assert.Equal(4, Directory.GetFiles(dir).Length);
            });
        }

        /// <summary>
        /// a.txt, b.txt and sub/c.txt share content; d.txt differs; e.txt and f.txt are both empty.
        /// </summary>
        static string DupeFolder() { return Ui.Folder("a.txt", "same", "b.txt", "same", Path.Combine("sub", "c.txt"), "same", "d.txt", "diff", "e.txt", "", "f.txt", ""); }

        [Fact]
        public void ScanFindsOneGroupWithTheCopiesTicked()
        {
            Ui.WithForm(form =>
            {
                Ui.Set(form, "dFolder", DupeFolder() + Path.DirectorySeparatorChar);
                Ui.Call(form, "ScanDupes");
                ListView list = Ui.Get<ListView>(form, "dList");
                Assert.True(list.CheckBoxes);
                Assert.Equal(new[] { "a.txt", "b.txt", Path.Combine("sub", "c.txt") }, list.Items.Cast<ListViewItem>().Select(it => it.SubItems[1].Text).OrderBy(x => x));
                // In list order: the group's first entry stays unticked and the other two are
                // ticked.
                Assert.Equal(new[] { false, true, true }, list.Items.Cast<ListViewItem>().Select(it => it.Checked));
                Assert.All(list.Items.Cast<ListViewItem>(), it => Assert.Equal("1", it.Text));
                // One group only, so the two empty files are not reported as copies of each other.
                Assert.StartsWith("发现 1 组重复", Ui.Get<Label>(form, "dInfo").Text);
            });
        }

        [Fact]
        public void MoveTakesTheTickedCopiesAside()
        {
            Ui.WithForm(form =>
            {
                License.Mode = "trial";
                string dir = DupeFolder(), aside = Path.Combine(dir, "_重复文件");
                Directory.CreateDirectory(aside);
                // A different b.txt already sits in _重复文件, so the moved b.txt must not replace it.
                File.WriteAllText(Path.Combine(aside, "b.txt"), "older");
                Ui.Set(form, "dFolder", dir);
                Ui.Call(form, "ScanDupes");
                foreach (ListViewItem it in Ui.Get<ListView>(form, "dList").Items) it.Checked = it.SubItems[1].Text != "a.txt";
                Assert.Equal(new[] { "已移动 2 个文件到 " + aside }, Ui.Answering(() => Ui.Call(form, "MoveDupes")));
                Assert.True(File.Exists(Path.Combine(dir, "a.txt")));
                Assert.False(File.Exists(Path.Combine(dir, "b.txt")) || File.Exists(Path.Combine(dir, "sub", "c.txt")));
                Assert.Equal("older", File.ReadAllText(Path.Combine(aside, "b.txt")));
                // The clash becomes b_1.txt, and sub/c.txt lands directly in the folder as c.txt.
                Assert.Equal("same", File.ReadAllText(Path.Combine(aside, "b_1.txt")));
                Assert.Equal("same", File.ReadAllText(Path.Combine(aside, "c.txt")));
                Assert.Empty(Ui.Get<ListView>(form, "dList").Items);
            });
        }

        [Fact]
        public void MergeAlignsColumnsAndDropsRepeatedRows()
        {
            Ui.WithForm(form =>
            {
                License.Mode = "trial";
                // 1.csv has a BOM, CRLF lines and header A,B; 2.csv has LF lines, header B,C and
                // the row 5,6 twice.
                string dir = Ui.Folder("1.csv", "\uFEFFA,B\r\n1,2\r\n3,4\r\n", "2.csv", "B,C\n5,6\n5,6\n7,8\n");
                // cFiles is the form's private list of chosen files, filled here without the file
                // dialog.
                Ui.Get<System.Collections.Generic.List<string>>(form, "cFiles").AddRange(new[] { Path.Combine(dir, "1.csv"), Path.Combine(dir, "2.csv") });
                string path = Path.Combine(dir, "out.csv");
                // 2 + 3 rows are read and dropping the repeated 5,6 leaves 4; columns A,B,C come
                // in order of first appearance.
                Assert.Equal(new[] { "合并完成：读入 5 行，去重后 4 行，3 列。" }, Ui.Answering(() => Ui.Call(form, "MergeCsv"), path));
                // Rows of 1.csv come out as 1,2 with no C cell, rows of 2.csv gain an empty A
                // cell; ReadAllText strips a leading BOM, so whether the output has one is not
                // checked.
                Assert.Equal("A,B,C\r\n1,2\r\n3,4\r\n,5,6\r\n,7,8\r\n", File.ReadAllText(path));
                Ui.Get<System.Collections.Generic.List<string>>(form, "cFiles").Clear();
                // Without files MergeCsv shows only 请先添加 CSV 文件.
                Assert.Equal(new[] { "请先添加 CSV 文件" }, Ui.Answering(() => Ui.Call(form, "MergeCsv")));
            });
        }
    }
}
