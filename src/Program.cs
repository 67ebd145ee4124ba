/*
 * A Windows Forms desktop tool whose left sidebar switches between five stacked panels: batch
 * renaming the files in a folder, pulling typed snippets out of pasted text, finding duplicate
 * files by size and MD5, merging CSV files with aligned columns and de-duplicated rows, and a
 * license page. Main runs a single MainForm. Its constructor builds the layout and the first four
 * pages, shows page 0, and starts License.CheckServer on a background worker whose completion
 * refreshes the status bar. The license page is built later, in OnShown. The action buttons that
 * touch files call RequireLicense first, and it sends the user to page 4 when License.Usable() is
 * false.
 */
using System;
using System.Windows.Forms;

namespace ZQToolbox
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread, and the folder and
        /// file dialogs used by the pages depend on it.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Visual styles must be enabled before any control is created, or the controls keep
            // the classic look.
            Application.EnableVisualStyles();
            // Run blocks until this form closes, which ends the process.
            Application.Run(new MainForm());
        }
    }

    /// <summary>
    /// Holds all five pages as fields of one form. Each page keeps its state in fields with its own
    /// prefix (r, e, d, c, a), and each page's list view is rebuilt from that state rather than
    /// edited row by row.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// content hosts the five page panels. statusStrip holds lblStatus, which RefreshLicenseUi
        /// rewrites.
        /// </summary>
        Panel sidebar, content, statusStrip;
        Label lblStatus, lblBrand;
        /// <summary>
        /// navBtns and pages share indexes, so button i shows pages[i]. SelectPage and the
        /// hard-coded index 4 for the license page rely on this.
        /// </summary>
        Button[] navBtns;
        Panel[] pages;
        /// <summary>
        /// Index of the visible page. RefreshLicenseUi reads it so that it does not re-select the
        /// license page again and again.
        /// </summary>
        int current = 0;

        // ---------------- 批量改名 ----------------
        TextBox rPrefix;
        /// <summary>
        /// Every rename option control rebuilds the preview when it changes. DoRename renames
        /// exactly what the preview shows.
        /// </summary>
        CheckBox rDate, rSeq;
        TextBox rFind, rReplace;
        ListView rList;
        CheckBox rUpperExt;
        /// <summary>
        /// An empty string means no folder has been picked. LoadRenameList then leaves the preview
        /// empty.
        /// </summary>
        string rFolder = "";

        public MainForm()
        {
            Text = "志权办公工具箱 · 试用版 v1.0.1";
            MinimumSize = new System.Drawing.Size(960, 640);
            Size = new System.Drawing.Size(1040, 680);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = System.Drawing.Color.FromArgb(248, 250, 252);
            Font = new System.Drawing.Font("Microsoft YaHei UI", 9.0f);
            // BuildLayout must run first because it creates the pages array that every Build*Page
            // method fills.
            BuildLayout();
            BuildRenamePage();
            BuildExtractPage();
            BuildDuplicatePage();
            BuildCsvPage();
            // Hides every page but the first and styles its nav button as selected.
            SelectPage(0);
            // DoWork runs on a pool thread, so the server check does not freeze the window.
            // RunWorkerCompleted is raised through the synchronization context captured by
            // RunWorkerAsync. That is the UI thread here, because the form's controls already
            // exist, so RefreshLicenseUi can touch labels safely.
            var bw = new System.ComponentModel.BackgroundWorker();
            bw.DoWork += delegate { License.CheckServer("trial"); };
            bw.RunWorkerCompleted += delegate { RefreshLicenseUi(); };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Builds the dark left sidebar with the brand label and one nav button per page, the
        /// bottom status bar, and one empty page panel per nav entry.
        /// </summary>
        void BuildLayout()
        {
            sidebar = new Panel { Dock = DockStyle.Left, Width = 210, BackColor = System.Drawing.Color.FromArgb(15, 23, 42) };
            lblBrand = new Label { Text = "志权办公工具箱\n试用版 v1.0.1", ForeColor = System.Drawing.Color.White, Font = new System.Drawing.Font("Microsoft YaHei UI", 11f, System.Drawing.FontStyle.Bold), Location = new System.Drawing.Point(20, 24), Size = new System.Drawing.Size(180, 56) };
            sidebar.Controls.Add(lblBrand);
            // The length of this array sets both the button count and the page count. The fifth
            // entry, index 4, is the license page that other methods refer to by number.
            string[] navs = new string[] { "批量改名", "文本提取", "重复文件查找", "CSV 合并", "授权 / 激活" };
            navBtns = new Button[navs.Length];
            for (int i = 0; i < navs.Length; i++)
            {
                // Tag stores the page index for NavClick. Buttons stack 46 pixels apart from y =
                // 100, so the button with i = 2 sits at y = 192.
                Button b = new Button { Text = navs[i], TextAlign = System.Drawing.ContentAlignment.MiddleLeft, FlatStyle = FlatStyle.Flat, ForeColor = System.Drawing.Color.FromArgb(148, 163, 184), BackColor = System.Drawing.Color.FromArgb(15, 23, 42), Font = new System.Drawing.Font("Microsoft YaHei UI", 9.5f), Location = new System.Drawing.Point(0, 100 + i * 46), Size = new System.Drawing.Size(210, 44), Padding = new System.Windows.Forms.Padding(24, 0, 0, 0), Cursor = Cursors.Hand, Tag = i };
                b.FlatAppearance.BorderSize = 0;
                b.Click += NavClick;
                sidebar.Controls.Add(b);
                navBtns[i] = b;
            }
            Label hint = new Label { Text = "周先生 138 0000 0000\ntoolbox-vendor.example", ForeColor = System.Drawing.Color.FromArgb(71, 85, 105), Location = new System.Drawing.Point(20, 380), Size = new System.Drawing.Size(180, 50), Font = new System.Drawing.Font("Microsoft YaHei UI", 8.5f) };
            sidebar.Controls.Add(hint);

            content = new Panel { Dock = DockStyle.Fill, Padding = new System.Windows.Forms.Padding(24, 18, 24, 10), BackColor = System.Drawing.Color.FromArgb(248, 250, 252) };
            statusStrip = new Panel { Dock = DockStyle.Bottom, Height = 34, BackColor = System.Drawing.Color.White };
            lblStatus = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Padding = new System.Windows.Forms.Padding(14, 0, 0, 0), ForeColor = System.Drawing.Color.FromArgb(71, 85, 105), Font = new System.Drawing.Font("Microsoft YaHei UI", 9f) };
            LinkLabel link = new LinkLabel { Text = "官网 toolbox-vendor.example", Dock = DockStyle.Right, Width = 130, TextAlign = System.Drawing.ContentAlignment.MiddleRight, LinkColor = System.Drawing.Color.FromArgb(37, 99, 235), Padding = new System.Windows.Forms.Padding(0, 0, 14, 0) };
            // Process.Start with a URL hands it to the shell, which opens it in the default
            // handler.
            link.Click += delegate { System.Diagnostics.Process.Start("https://toolbox-vendor.example"); };
            statusStrip.Controls.Add(link);
            statusStrip.Controls.Add(lblStatus);

            // All pages are docked Fill in the same content panel and lie on top of each other.
            // Only their Visible flags decide which one is seen.
            pages = new Panel[navs.Length];
            for (int i = 0; i < pages.Length; i++)
            {
                pages[i] = new Panel { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.FromArgb(248, 250, 252) };
                content.Controls.Add(pages[i]);
            }
            Controls.Add(content);
            Controls.Add(statusStrip);
            Controls.Add(sidebar);
        }

        /// <summary>
        /// Unboxes the index stored in Tag by BuildLayout.
        /// </summary>
        void NavClick(object sender, EventArgs e) { SelectPage((int)((Button)sender).Tag); }

        /// <summary>
        /// Makes only page i visible and restyles every nav button, with bold white for the
        /// selected one and grey for the rest.
        /// </summary>
        void SelectPage(int i)
        {
            current = i;
            for (int k = 0; k < pages.Length; k++) pages[k].Visible = (k == i);
            for (int k = 0; k < navBtns.Length; k++)
            {
                if (k == i) { navBtns[k].BackColor = System.Drawing.Color.FromArgb(30, 41, 59); navBtns[k].ForeColor = System.Drawing.Color.White; navBtns[k].Font = new System.Drawing.Font("Microsoft YaHei UI", 9.5f, System.Drawing.FontStyle.Bold); }
                else { navBtns[k].BackColor = System.Drawing.Color.FromArgb(15, 23, 42); navBtns[k].ForeColor = System.Drawing.Color.FromArgb(148, 163, 184); navBtns[k].Font = new System.Drawing.Font("Microsoft YaHei UI", 9.5f, System.Drawing.FontStyle.Regular); }
            }
            // Entering the license page refreshes the status bar, so it shows the current License
            // state.
            if (i == 4) RefreshLicenseUi();
        }

        /// <summary>
        /// Small control factories shared by the pages. Title and Hint are auto-sized, so callers
        /// set only Location. Btn has a fixed height of 34, TBox of 26, and LView gives a details
        /// view with full-row selection and grid lines.
        /// </summary>
        Label Title(string t) { return new Label { Text = t, Font = new System.Drawing.Font("Microsoft YaHei UI", 13f, System.Drawing.FontStyle.Bold), ForeColor = System.Drawing.Color.FromArgb(15, 23, 42), AutoSize = true }; }
        Label Hint(string t) { return new Label { Text = t, Font = new System.Drawing.Font("Microsoft YaHei UI", 8.5f), ForeColor = System.Drawing.Color.FromArgb(100, 116, 139), AutoSize = true }; }
        Button Btn(string t, int x, int y, int w, System.Drawing.Color back) { return new Button { Text = t, Location = new System.Drawing.Point(x, y), Size = new System.Drawing.Size(w, 34), FlatStyle = FlatStyle.Flat, BackColor = back, ForeColor = System.Drawing.Color.White, Font = new System.Drawing.Font("Microsoft YaHei UI", 9f, System.Drawing.FontStyle.Bold), Cursor = Cursors.Hand }; }
        TextBox TBox(int x, int y, int w) { return new TextBox { Location = new System.Drawing.Point(x, y), Size = new System.Drawing.Size(w, 26), Font = new System.Drawing.Font("Microsoft YaHei UI", 9f) }; }
        ListView LView(int x, int y, int w, int h) { return new ListView { Location = new System.Drawing.Point(x, y), Size = new System.Drawing.Size(w, h), View = View.Details, FullRowSelect = true, GridLines = true, HeaderStyle = ColumnHeaderStyle.Nonclickable, Font = new System.Drawing.Font("Microsoft YaHei UI", 9f) }; }

        // ---------------- 公用：状态刷新 ----------------
        void RefreshLicenseUi()
        {
            // Builds the status bar text from License fields. License.Message is appended only
            // when Mode is "offline".
            lblStatus.Text = License.StatusText() + "    |    机器码 " + License.MachineCode + (License.Mode == "offline" ? "    |    " + License.Message : "");
            // Green for "licensed", slate for "trial" or "offline", and red for any other Mode
            // value.
            lblStatus.ForeColor = License.Mode == "licensed" ? System.Drawing.Color.FromArgb(22, 101, 52) : (License.Mode == "trial" || License.Mode == "offline" ? System.Drawing.Color.FromArgb(71, 85, 105) : System.Drawing.Color.FromArgb(185, 28, 28));
            // When Mode is "expired" or "none", this forces the license page. SelectPage(4) calls
            // back into this method, but by then current is 4, so the recursion stops after one
            // level.
            if ((License.Mode == "expired" || License.Mode == "none") && current != 4) SelectPage(4);
        }

        // ================================================================
        // 第一页：批量改名
        // ================================================================
        void BuildRenamePage()
        {
            // Rows are laid out downward from y = 66, then 110, 150, and 192 for the preview list.
            Panel p = pages[0];
            p.Controls.Add(Title("批量改名"));
            Label d = Hint("为整个文件夹的文件统一改名：加前缀、加日期、加序号、查找替换。改完自动生成撤销日志。");
            d.Location = new System.Drawing.Point(0, 34); p.Controls.Add(d);

            int y = 66;
            p.Controls.Add(new Label { Text = "目标文件夹：", Location = new System.Drawing.Point(0, y + 6), AutoSize = true });
            TextBox path = new TextBox { Location = new System.Drawing.Point(95, y), Size = new System.Drawing.Size(430, 26), ReadOnly = true };
            p.Controls.Add(path);
            Button pick = Btn("选择文件夹…", 535, y, 110, System.Drawing.Color.FromArgb(71, 85, 105));
            // Picking a folder stores it in rFolder, shows it in the read-only path box, and
            // rebuilds the preview at once.
            pick.Click += delegate { using (FolderBrowserDialog dlg = new FolderBrowserDialog()) { if (dlg.ShowDialog() == DialogResult.OK) { rFolder = dlg.SelectedPath; path.Text = rFolder; LoadRenameList(); } } };
            p.Controls.Add(pick);

            y += 44;
            rPrefix = TBox(95, y, 120); rPrefix.TextChanged += delegate { LoadRenameList(); }; p.Controls.Add(rPrefix);
            p.Controls.Add(new Label { Text = "前缀", Location = new System.Drawing.Point(0, y + 6), AutoSize = true });
            // Starts checked, so a fresh preview already carries today's date.
            rDate = new CheckBox { Text = "加日期", Location = new System.Drawing.Point(230, y + 4), AutoSize = true, Checked = true };
            rDate.CheckedChanged += delegate { LoadRenameList(); }; p.Controls.Add(rDate);
            rSeq = new CheckBox { Text = "加序号 01-", Location = new System.Drawing.Point(320, y + 4), AutoSize = true };
            rSeq.CheckedChanged += delegate { LoadRenameList(); }; p.Controls.Add(rSeq);

            rUpperExt = new CheckBox { Text = "扩展名大写", Location = new System.Drawing.Point(440, y + 4), AutoSize = true };
            rUpperExt.CheckedChanged += delegate { LoadRenameList(); }; p.Controls.Add(rUpperExt);

            y += 40;
            p.Controls.Add(new Label { Text = "查找替换：把文件名里的", Location = new System.Drawing.Point(0, y + 6), AutoSize = true });
            rFind = TBox(115, y, 110); rFind.TextChanged += delegate { LoadRenameList(); }; p.Controls.Add(rFind);
            p.Controls.Add(new Label { Text = "换成", Location = new System.Drawing.Point(233, y + 6), AutoSize = true });
            rReplace = TBox(275, y, 110); rReplace.TextChanged += delegate { LoadRenameList(); }; p.Controls.Add(rReplace);

            y += 42;
            rList = LView(0, y, 700, 300);
            rList.Columns.Add("原文件名", 330); rList.Columns.Add("新文件名", 360);
            p.Controls.Add(rList);
            Button go = Btn("执行改名", 720, y + 4, 130, System.Drawing.Color.FromArgb(37, 99, 235));
            go.Click += DoRename;
            p.Controls.Add(go);
            p.Controls.Add(HintAt(720, y + 48, "预览实时更新；执行后会在文件夹里生成改名日志，出问题可对照恢复。"));
        }

        static Label HintAt(int x, int y, string t) { return new Label { Text = t, Location = new System.Drawing.Point(x, y), Size = new System.Drawing.Size(250, 90), Font = new System.Drawing.Font("Microsoft YaHei UI", 8.5f), ForeColor = System.Drawing.Color.FromArgb(100, 116, 139) }; }

        /// <summary>
        /// Recomputes the old-name and new-name pairs for every file directly inside rFolder from
        /// the current option controls. Nothing is renamed here.
        /// </summary>
        void LoadRenameList()
        {
            rList.Items.Clear();
            // An empty or vanished folder leaves the list empty, and DoRename then asks the user
            // to choose a folder.
            if (string.IsNullOrEmpty(rFolder) || !System.IO.Directory.Exists(rFolder)) return;
            try
            {
                // Only top-level files are listed, by name alone, sorted with ordinal ignore-case.
                // This order decides the sequence numbers.
                string[] files = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Select(System.IO.Directory.GetFiles(rFolder), System.IO.Path.GetFileName), x => x, System.StringComparer.OrdinalIgnoreCase));
                // The date is fixed when the preview is built. DoRename uses the preview text, so
                // files get the date of the last rebuild.
                string today = DateTime.Now.ToString("yyyyMMdd");
                int seq = 1;
                foreach (string f in files)
                {
                    // The extension keeps its leading dot and is empty for a name with no dot, so
                    // upper-casing turns ".txt" into ".TXT".
                    string ext = System.IO.Path.GetExtension(f);
                    if (rUpperExt.Checked) ext = ext.ToUpperInvariant();
                    string stem = System.IO.Path.GetFileNameWithoutExtension(f);
                    // Find and replace acts on the stem only and replaces every ordinal,
                    // case-sensitive match. An empty search text is skipped because string.Replace
                    // rejects an empty old value.
                    if (!string.IsNullOrEmpty(rFind.Text)) stem = stem.Replace(rFind.Text, rReplace.Text);
                    // Parts go in the order prefix, date, sequence, stem, extension. For example,
                    // prefix "A_" with date and sequence on gives the third file "report.txt" the
                    // name "A_yyyyMMdd-03-report.txt". The "00" format pads 1 to 9 and leaves 100
                    // and above as is.
                    string newName = rPrefix.Text + (rDate.Checked ? today + "-" : "") + (rSeq.Checked ? seq.ToString("00") + "-" : "") + stem + ext;
                    // Column 0 is the current name and column 1 the new name. DoRename reads both
                    // back from these items.
                    System.Windows.Forms.ListViewItem it = new System.Windows.Forms.ListViewItem(f); it.SubItems.Add(newName); rList.Items.Add(it);
                    seq++;
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        /// <summary>
        /// Renames each previewed file in list order after a license check and a confirmation,
        /// counts successes and failures, writes a log into the folder, and then rebuilds the
        /// preview.
        /// </summary>
        void DoRename(object sender, EventArgs e)
        {
            // The license check comes before the empty-list check, so an unlicensed user is sent
            // to the license page even with no folder chosen.
            if (!RequireLicense()) return;
            if (rList.Items.Count == 0) { MessageBox.Show("请先选择文件夹"); return; }
            if (MessageBox.Show("确定按预览结果改名 " + rList.Items.Count + " 个文件吗？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            System.Text.StringBuilder log = new System.Text.StringBuilder();
            log.Append("志权办公工具箱 改名日志 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n");
            log.Append("文件夹: " + rFolder + "\r\n");
            // Success and failure counts for the summary. A failure never stops the loop.
            int ok = 0, fail = 0;
            foreach (System.Windows.Forms.ListViewItem it in rList.Items)
            {
                // Both paths are rebuilt from rFolder and the names in the list, so a file renamed
                // outside the tool since the preview makes Move throw, and the item is logged as
                // failed.
                string oldP = System.IO.Path.Combine(rFolder, it.Text);
                string newP = System.IO.Path.Combine(rFolder, it.SubItems[1].Text);
                // File.Move is not attempted when a file with the new name already exists, so no
                // existing file is overwritten; that counts as a failure unless the name is unchanged.
                try { if (!System.IO.File.Exists(newP)) System.IO.File.Move(oldP, newP); else if (newP != oldP) throw new System.IO.IOException(); log.Append(it.Text + "  ->  " + it.SubItems[1].Text + "\r\n"); ok++; }
                catch { log.Append(it.Text + "  ->  [失败] " + it.SubItems[1].Text + "\r\n"); fail++; }
            }
            // The log is written only after every move has been tried, as UTF-8 without a BOM. A
            // failed write is reported with the rename result.
            string logNote = "改名日志已写入文件夹。";
            // The log file goes into rFolder with a timestamped name, so the preview rebuilt below
            // lists the log as well.
            try { System.IO.File.WriteAllText(System.IO.Path.Combine(rFolder, "改名日志_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt"), log.ToString(), new System.Text.UTF8Encoding(false)); } catch (Exception ex) { logNote = "改名日志写入失败：" + ex.Message; }
            MessageBox.Show("完成：成功 " + ok + " 个，失败 " + fail + " 个。\r\n" + logNote, "批量改名");
            // Rebuilding shows the new names as the current ones, with options applied again on
            // top of them.
            LoadRenameList();
        }

        // ================================================================
        // 第二页：文本提取
        // ================================================================
        TextBox eInput;
        ListView eList;
        /// <summary>
        /// The Extract button clears the list and fills it with one row per value each Extractor
        /// method returns. The Export button saves the list as a two-column CSV.
        /// </summary>
        void BuildExtractPage()
        {
            Panel p = pages[1];
            p.Controls.Add(Title("文本提取"));
            Label d = Hint("把一段杂乱文字里的邮箱、手机号、网址、日期、金额一次抓出来，可导出 CSV。");
            d.Location = new System.Drawing.Point(0, 34); p.Controls.Add(d);
            // Sample text pre-filled so the extraction can be tried at once.
            eInput = new TextBox { Location = new System.Drawing.Point(0, 62), Size = new System.Drawing.Size(680, 150), Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new System.Drawing.Font("Microsoft YaHei UI", 9.5f), Text = "示例：华晟机电 王经理 电话13812345678 邮箱wang@huasheng-mep.example 预算¥48,000元 期望2027-03-15\r\n蓝湾食品 李总 手机15987654321 order@bluebay-food.example 126000元 2027年4月2日 官网 https://bluebay-food.example" };
            p.Controls.Add(eInput);
            Button go = Btn("开始提取", 0, 228, 120, System.Drawing.Color.FromArgb(37, 99, 235));
            // Rows are added in a fixed order: emails, phones, URLs, dates, amounts. Each
            // Extractor call receives the whole input text.
            go.Click += delegate
            {
                eList.Items.Clear();
                AddRow("邮箱", Extractor.Emails(eInput.Text));
                AddRow("手机号", Extractor.Phones(eInput.Text));
                AddRow("网址", Extractor.Urls(eInput.Text));
                AddRow("日期", Extractor.Dates(eInput.Text));
                AddRow("金额", Extractor.Moneys(eInput.Text));
            };
            p.Controls.Add(go);
            Button exp = Btn("导出 CSV", 130, 228, 120, System.Drawing.Color.FromArgb(71, 85, 105));
            exp.Click += ExportCsv;
            p.Controls.Add(exp);
            eList = LView(0, 276, 680, 260);
            eList.Columns.Add("类型", 90); eList.Columns.Add("提取结果", 560);
            p.Controls.Add(eList);
        }
        /// <summary>
        /// Adds one row per string, with the type label in column 0. An empty list adds nothing.
        /// </summary>
        void AddRow(string type, System.Collections.Generic.List<string> items)
        {
            foreach (string s in items) { System.Windows.Forms.ListViewItem r = new System.Windows.Forms.ListViewItem(type); r.SubItems.Add(s); eList.Items.Add(r); }
        }
        void ExportCsv(object sender, EventArgs e)
        {
            // An empty list, from never extracting or from a run that found nothing, stops the
            // export.
            if (eList.Items.Count == 0) { MessageBox.Show("先提取再导出"); return; }
            using (SaveFileDialog dlg = new SaveFileDialog { Filter = "CSV 文件|*.csv", FileName = "提取结果.csv" })
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    System.Text.StringBuilder csv = new System.Text.StringBuilder();
                    csv.Append("类型,内容\r\n");
                    // The type label is written unquoted, while each value passes through CsvField
                    // so that commas and quotes survive.
                    foreach (System.Windows.Forms.ListViewItem it in eList.Items) csv.Append(it.Text + "," + CsvField(it.SubItems[1].Text) + "\r\n");
                    // The BOM is written as a character through an encoding that emits no preamble
                    // of its own, so the file starts with exactly one UTF-8 BOM, which Excel uses
                    // to detect UTF-8. An existing file is overwritten.
                    System.IO.File.WriteAllText(dlg.FileName, "\uFEFF" + csv.ToString(), new System.Text.UTF8Encoding(false));
                    MessageBox.Show("已导出到 " + dlg.FileName);
                }
            }
        }

        // ================================================================
        // 第三页：重复文件查找
        // ================================================================
        ListView dList;
        /// <summary>
        /// Shows the number of groups after a scan.
        /// </summary>
        Label dInfo;
        /// <summary>
        /// The scanned folder. MoveDupes joins the relative paths in dList back onto it.
        /// </summary>
        string dFolder = "";
        /// <summary>
        /// Group number as a string mapped to the full paths in that group. ScanDupes fills it and
        /// reads its Count. MoveDupes works from dList's checked items instead.
        /// </summary>
        System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> dupGroups = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>();
        /// <summary>
        /// Builds the page with a folder picker, a checkbox list of duplicate groups, and a button
        /// that moves the checked files.
        /// </summary>
        void BuildDuplicatePage()
        {
            Panel p = pages[2];
            p.Controls.Add(Title("重复文件查找"));
            Label d = Hint("按内容识别重复文件（不是看文件名），找到后可把多余的移进 _重复文件 文件夹，不直接删除。");
            d.Location = new System.Drawing.Point(0, 34); p.Controls.Add(d);
            Button pick = Btn("选择要扫描的文件夹…", 0, 64, 180, System.Drawing.Color.FromArgb(71, 85, 105));
            pick.Click += delegate { using (FolderBrowserDialog dlg = new FolderBrowserDialog()) { if (dlg.ShowDialog() == DialogResult.OK) { dFolder = dlg.SelectedPath; ScanDupes(); } } };
            p.Controls.Add(pick);
            dInfo = new Label { Text = "未扫描", Location = new System.Drawing.Point(195, 72), AutoSize = true, ForeColor = System.Drawing.Color.FromArgb(100, 116, 139) };
            p.Controls.Add(dInfo);
            dList = LView(0, 108, 700, 330);
            // Checked rows are the ones MoveDupes moves.
            dList.CheckBoxes = true;
            dList.Columns.Add("分组", 60); dList.Columns.Add("文件", 480); dList.Columns.Add("大小", 140);
            p.Controls.Add(dList);
            Button mv = Btn("把勾选的移到 _重复文件 文件夹", 0, 450, 240, System.Drawing.Color.FromArgb(37, 99, 235));
            mv.Click += MoveDupes;
            p.Controls.Add(mv);
        }
        /// <summary>
        /// Runs synchronously on the UI thread. It groups files by length, hashes only lengths
        /// shared by two or more files, and lists every MD5 bucket holding at least two files as a
        /// numbered group.
        /// </summary>
        void ScanDupes()
        {
            if (string.IsNullOrEmpty(dFolder) || !System.IO.Directory.Exists(dFolder)) return;
            // Old results are cleared first, so a failed scan leaves an empty list instead of
            // stale rows.
            dList.Items.Clear(); dupGroups.Clear(); dInfo.Text = "扫描中…";
            this.Cursor = Cursors.WaitCursor;
            try
            {
                // 先按大小分组（同大小才可能重复），再算 MD5
                System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<string>> bySize = new System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<string>>();
                // Copies already moved to _重复文件 are not scanned again.
                string dupDir = System.IO.Path.Combine(dFolder, "_重复文件");
                // Scans every subfolder. An unreadable subfolder makes GetFiles throw, and the
                // outer catch then reports it and lists nothing.
                foreach (string f in System.IO.Directory.GetFiles(dFolder, "*", System.IO.SearchOption.AllDirectories))
                {
                    // An exact string compare on the parent folder, so only files directly inside
                    // _重复文件 are skipped.
                    if (System.IO.Path.GetDirectoryName(f) == dupDir) continue;
                    try
                    {
                        System.IO.FileInfo fi = new System.IO.FileInfo(f);
                        // Empty files are skipped. Otherwise every empty file would land in one
                        // large group.
                        if (fi.Length == 0) continue;
                        if (!bySize.ContainsKey(fi.Length)) bySize[fi.Length] = new System.Collections.Generic.List<string>();
                        bySize[fi.Length].Add(f);
                    }
                    catch { }
                }
                // One MD5 instance serves every file, since ComputeHash starts fresh on each call.
                using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                {
                    int gid = 0;
                    foreach (System.Collections.Generic.KeyValuePair<long, System.Collections.Generic.List<string>> kv in bySize)
                    {
                        // A file whose length no other file shares cannot have a duplicate, so it
                        // is never read.
                        if (kv.Value.Count < 2) continue;
                        System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> byHash = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>();
                        foreach (string f in kv.Value)
                        {
                            try
                            {
                                using (System.IO.FileStream fs = System.IO.File.OpenRead(f))
                                {
                                    byte[] hash = md5.ComputeHash(fs);
                                    // The hyphenated hex string is used only as a dictionary key.
                                    string key = BitConverter.ToString(hash);
                                    if (!byHash.ContainsKey(key)) byHash[key] = new System.Collections.Generic.List<string>();
                                    byHash[key].Add(f);
                                }
                            }
                            catch { }
                        }
                        foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<string>> hk in byHash)
                        {
                            // Buckets of one are dropped before gid is incremented, so group
                            // numbers run 1..N with no gaps.
                            if (hk.Value.Count < 2) continue;
                            gid++;
                            for (int i = 0; i < hk.Value.Count; i++)
                            {
                                System.Windows.Forms.ListViewItem it = new System.Windows.Forms.ListViewItem(gid.ToString());
                                // The path is stored relative to the scanned folder by dropping
                                // the folder, without a trailing separator, plus one separator.
                                // MoveDupes joins it back onto dFolder.
                                it.SubItems.Add(hk.Value[i].Substring(dFolder.TrimEnd(System.IO.Path.DirectorySeparatorChar).Length + 1));
                                // Size in bytes with thousands separators, for example 1,048,576
                                // B.
                                it.SubItems.Add(new System.IO.FileInfo(hk.Value[i]).Length.ToString("#,##0") + " B");
                                // The first file in each bucket, in the order files were read
                                // within that length, is the one kept unchecked.
                                it.Checked = (i > 0); // 默认保留第一个，勾选其余
                                it.ForeColor = (i == 0 ? System.Drawing.Color.FromArgb(100, 116, 139) : System.Drawing.Color.Black);
                                if (i > 0) it.BackColor = System.Drawing.Color.FromArgb(255, 251, 235);
                                dList.Items.Add(it);
                                if (!dupGroups.ContainsKey(gid.ToString())) dupGroups[gid.ToString()] = new System.Collections.Generic.List<string>();
                                dupGroups[gid.ToString()].Add(hk.Value[i]);
                            }
                        }
                    }
                }
                // The count of groups, not of files.
                dInfo.Text = "发现 " + dupGroups.Count + " 组重复，勾选的是多余副本（每组默认保留 1 个）";
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
            // Reached on success and after a caught failure alike, since the catch above handles
            // every Exception.
            this.Cursor = Cursors.Default;
        }
        /// <summary>
        /// Moves each checked file into _重复文件 under dFolder, renaming on collisions, then rescans.
        /// </summary>
        void MoveDupes(object sender, EventArgs e)
        {
            if (!RequireLicense()) return;
            // No folder has been scanned yet.
            if (dFolder == "") return;
            string dupDir = System.IO.Path.Combine(dFolder, "_重复文件");
            int moved = 0;
            string failed = "";
            foreach (System.Windows.Forms.ListViewItem it in dList.Items)
            {
                if (!it.Checked) continue;
                try
                {
                    // The folder is created lazily, only when at least one item is checked.
                    if (!System.IO.Directory.Exists(dupDir)) System.IO.Directory.CreateDirectory(dupDir);
                    string src = System.IO.Path.Combine(dFolder, it.SubItems[1].Text);
                    // Subfolders are flattened, so only the file name is kept inside _重复文件.
                    string dest = System.IO.Path.Combine(dupDir, System.IO.Path.GetFileName(src));
                    int counter = 1;
                    // On a collision, a counter goes before the extension. If "a.jpg" exists,
                    // "a_1.jpg" is tried, then "a_2.jpg", until a free name is found.
                    while (System.IO.File.Exists(dest)) { dest = System.IO.Path.Combine(dupDir, System.IO.Path.GetFileNameWithoutExtension(src) + "_" + counter + System.IO.Path.GetExtension(src)); counter++; }
                    System.IO.File.Move(src, dest);
                    moved++;
                }
                catch (Exception ex) { failed += "\r\n" + it.SubItems[1].Text + "：" + ex.Message; }
            }
            MessageBox.Show("已移动 " + moved + " 个文件到 " + dupDir + (failed == "" ? "" : "\r\n移动失败：" + failed), "重复文件");
            // Rescanning removes the moved files from the list. Files inside _重复文件 are left out.
            ScanDupes();
        }

        // ================================================================
        // 第四页：CSV 合并
        // ================================================================
        ListView cList;
        /// <summary>
        /// Shows how many files are queued.
        /// </summary>
        Label cInfo;
        /// <summary>
        /// Paths in the order they were added. The same file may appear twice, and its rows then
        /// collapse in the de-duplication step.
        /// </summary>
        System.Collections.Generic.List<string> cFiles = new System.Collections.Generic.List<string>();
        void BuildCsvPage()
        {
            Panel p = pages[3];
            p.Controls.Add(Title("CSV 合并"));
            Label d = Hint("选多个 CSV 文件合并成一个：列名自动对齐、相同行自动去重。Excel 另存为 CSV 即可用。");
            d.Location = new System.Drawing.Point(0, 34); p.Controls.Add(d);
            Button add = Btn("添加 CSV 文件…", 0, 64, 130, System.Drawing.Color.FromArgb(71, 85, 105));
            add.Click += delegate
            {
                // New picks are appended to the existing list rather than replacing it.
                using (OpenFileDialog dlg = new OpenFileDialog { Filter = "CSV 文件|*.csv;*.txt", Multiselect = true }) { if (dlg.ShowDialog() == DialogResult.OK) { cFiles.AddRange(dlg.FileNames); RefreshCsvList(); } }
            };
            p.Controls.Add(add);
            Button clear = Btn("清空列表", 140, 64, 100, System.Drawing.Color.FromArgb(148, 163, 184));
            clear.Click += delegate { cFiles.Clear(); RefreshCsvList(); };
            p.Controls.Add(clear);
            cInfo = new Label { Text = "已选 0 个文件", Location = new System.Drawing.Point(255, 72), AutoSize = true, ForeColor = System.Drawing.Color.FromArgb(100, 116, 139) };
            p.Controls.Add(cInfo);
            cList = LView(0, 108, 700, 280);
            cList.Columns.Add("文件", 540); cList.Columns.Add("大小", 140);
            p.Controls.Add(cList);
            Button go = Btn("合并并去重…", 0, 400, 140, System.Drawing.Color.FromArgb(37, 99, 235));
            go.Click += MergeCsv;
            p.Controls.Add(go);
        }
        /// <summary>
        /// Rebuilds the list from cFiles, showing each name and its current size.
        /// </summary>
        void RefreshCsvList()
        {
            cList.Items.Clear();
            foreach (string f in cFiles)
            {
                System.Windows.Forms.ListViewItem it = new System.Windows.Forms.ListViewItem(System.IO.Path.GetFileName(f));
                it.SubItems.Add(new System.IO.FileInfo(f).Length.ToString("#,##0") + " B");
                cList.Items.Add(it);
            }
            cInfo.Text = "已选 " + cFiles.Count + " 个文件";
        }
        /// <summary>
        /// Reads every queued file, builds the union of their headers in first-seen order, maps
        /// each data row onto that union, drops exact duplicate rows while keeping first
        /// occurrences, and saves the result.
        /// </summary>
        void MergeCsv(object sender, EventArgs e)
        {
            if (!RequireLicense()) return;
            if (cFiles.Count == 0) { MessageBox.Show("请先添加 CSV 文件"); return; }
            System.Collections.Generic.List<string> headers = new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<System.Collections.Generic.List<string>> allRows = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();
            int totalRead = 0;
            foreach (string p in cFiles)
            {
                string text = ReadCsv(p);
                // Splits on CRLF or LF and drops blank lines, so the first non-empty line is taken
                // as the header.
                string[] lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length == 0) continue;
                // Fields are split on every comma, then trimmed of spaces and surrounding double
                // quotes.
                System.Collections.Generic.List<string> fileHeaders = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(lines[0].Split(','), x => x.Trim().Trim('"')));
                // Example: file A with headers Name,Phone then file B with Phone,City gives
                // Name,Phone,City.
                foreach (string h in fileHeaders) if (!headers.Contains(h)) headers.Add(h);
                for (int i = 1; i < lines.Length; i++)
                {
                    System.Collections.Generic.List<string> values = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(lines[i].Split(','), x => x.Trim().Trim('"')));
                    while (values.Count < fileHeaders.Count) values.Add("");
                    var dict = new System.Collections.Generic.Dictionary<string, string>();
                    // If a header name repeats within one file, the later column's value wins.
                    for (int k = 0; k < fileHeaders.Count && k < values.Count; k++) dict[fileHeaders[k]] = values[k];
                    // The row is mapped onto the headers known at this point. With the example
                    // above, B's row "123,X" becomes ["", "123", "X"], while A's rows keep only
                    // two entries.
                    allRows.Add(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(headers, col => dict.ContainsKey(col) ? dict[col] : "")));
                    totalRead++;
                }
            }
            System.Collections.Generic.List<System.Collections.Generic.List<string>> deduped = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();
            System.Collections.Generic.HashSet<string> seen = new System.Collections.Generic.HashSet<string>();
            foreach (System.Collections.Generic.List<string> r in allRows)
            {
                // Joins the values with a control character as separator to form a key. Matching
                // is exact and case-sensitive.
                string k = string.Join("\x01", r.ToArray());
                // HashSet.Add returns false for a key already seen, so only the first copy is kept
                // and the original order is preserved.
                if (seen.Add(k)) deduped.Add(r);
            }
            using (SaveFileDialog dlg = new SaveFileDialog { Filter = "CSV 文件|*.csv", FileName = "合并结果.csv" })
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    System.Text.StringBuilder csv = new System.Text.StringBuilder();
                    // Header names are joined as they are, while each value goes through CsvField.
                    csv.Append(string.Join(",", headers.ToArray()) + "\r\n");
                    foreach (System.Collections.Generic.List<string> r in deduped)
                    {
                        csv.Append(string.Join(",", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(r, CsvField))) + "\r\n");
                    }
                    System.IO.File.WriteAllText(dlg.FileName, "\uFEFF" + csv.ToString(), new System.Text.UTF8Encoding(false));
                    // The read count includes duplicates. The final count is after removing them.
                    MessageBox.Show("合并完成：读入 " + totalRead + " 行，去重后 " + deduped.Count + " 行，" + headers.Count + " 列。", "CSV 合并");
                }
            }
        }
        /// <summary>
        /// Wraps a value in quotes only if it contains a comma or a quote, doubling inner quotes.
        /// For example, a"b,c becomes "a""b,c".
        /// </summary>
        static string CsvField(string x) { return x.Contains(",") || x.Contains("\"") ? "\"" + x.Replace("\"", "\"\"") + "\"" : x; }
        /// <summary>
        /// Decodes a file as UTF-8 when it has a BOM or is valid UTF-8, and otherwise uses
        /// Encoding.Default, the system ANSI code page on .NET Framework.
        /// </summary>
        string ReadCsv(string path)
        {
            byte[] b = System.IO.File.ReadAllBytes(path);
            // Skips the 3-byte UTF-8 BOM, so it does not stick to the first header name.
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return new System.Text.UTF8Encoding(false).GetString(b, 3, b.Length - 3);
            // The second constructor argument makes invalid bytes throw, which triggers the
            // fallback.
            try { return new System.Text.UTF8Encoding(false, true).GetString(b); } catch { return System.Text.Encoding.Default.GetString(b); }
        }

        // ================================================================
        // 第五页：授权 / 激活
        // ================================================================
        TextBox aCode;
        Label aInfo;
        /// <summary>
        /// Builds the license page. It is called from OnShown, so this page stays empty until the
        /// form is first shown.
        /// </summary>
        void BuildLicensePage()
        {
            Panel p = pages[4];
            p.Controls.Add(Title("授权 / 激活"));
            aInfo = new Label { Location = new System.Drawing.Point(0, 40), Size = new System.Drawing.Size(660, 96), Font = new System.Drawing.Font("Microsoft YaHei UI", 9.5f), ForeColor = System.Drawing.Color.FromArgb(51, 65, 85) };
            p.Controls.Add(aInfo);
            p.Controls.Add(new Label { Text = "卡密：", Location = new System.Drawing.Point(0, 148), AutoSize = true, Font = new System.Drawing.Font("Microsoft YaHei UI", 10f) });
            // The entered code is forced to upper case as it is typed.
            aCode = new TextBox { Location = new System.Drawing.Point(70, 144), Size = new System.Drawing.Size(300, 30), Font = new System.Drawing.Font("Consolas", 11f), CharacterCasing = CharacterCasing.Upper };
            p.Controls.Add(aCode);
            Button go = Btn("激 活", 390, 142, 100, System.Drawing.Color.FromArgb(37, 99, 235));
            go.Click += DoActivate;
            p.Controls.Add(go);
            Button v = Btn("重新联网验证", 500, 142, 130, System.Drawing.Color.FromArgb(71, 85, 105));
            // Runs synchronously on the UI thread with "validate", then refreshes both the status
            // bar and this page's info label.
            v.Click += delegate { License.CheckServer("validate"); RefreshLicenseUi(); RefreshAInfo(); };
            p.Controls.Add(v);
            p.Controls.Add(new Label { Location = new System.Drawing.Point(0, 200), Size = new System.Drawing.Size(660, 120),
                Text = "激活说明：\r\n1. 卡密从周先生处购买（微信 13800000000）；\r\n2. 一张卡密绑定一台电脑，激活后不可转移；\r\n3. 购买前可免费用 14 天，试用期间全功能；\r\n4. 断网也能用：最长宽限 72 小时，联网后自动恢复。",
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9f), ForeColor = System.Drawing.Color.FromArgb(71, 85, 105) });
            // Fills the info label as soon as the page exists.
            RefreshAInfo();
        }

        /// <summary>
        /// Shows the status text and machine code from License.
        /// </summary>
        void RefreshAInfo()
        {
            aInfo.Text = "当前状态：" + License.StatusText() + "\r\n机器码：" + License.MachineCode + "\r\n授权服务器：https://toolbox-vendor.example（试用注册 / 卡密激活 / 到期校验都在这台服务器）";
        }
        /// <summary>
        /// Calls License.Activate with the entered code on the UI thread, shows the string it
        /// returns, and refreshes both status displays.
        /// </summary>
        void DoActivate(object sender, EventArgs e)
        {
            this.Cursor = Cursors.WaitCursor;
            string r = License.Activate(aCode.Text);
            this.Cursor = Cursors.Default;
            MessageBox.Show(r, "激活结果", MessageBoxButtons.OK, MessageBoxIcon.Information);
            RefreshLicenseUi(); RefreshAInfo();
        }

        /// <summary>
        /// Gate for the actions that change files. It returns true when License.Usable() does, and
        /// otherwise warns and switches to the license page.
        /// </summary>
        bool RequireLicense()
        {
            if (License.Usable()) return true;
            MessageBox.Show("试用期已结束，请先输入卡密激活。", "未授权", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            SelectPage(4);
            return false;
        }

        /// <summary>
        /// Runs once, after the form is first displayed.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            BuildLicensePage();
        }
    }
}
