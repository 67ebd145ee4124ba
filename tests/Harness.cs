/*
 * Runs MainForm and a local licence server for the xUnit tests. StandIn builds and starts the
 * server project, points License at it through ZQTOOLBOX_LICENSE_SERVER and waits until it
 * answers. Ui runs every form on one STA thread fed by a queue: WithForm blocks the test thread
 * until its body has run there, then rethrows any failure. Get, Set and Call reach the form's
 * private members by reflection, and Answering closes the dialogs an action opens from a timer on
 * that same thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ZQToolbox.Tests
{
    /// <summary>
    /// Builds and starts the licence server's stand-in from stubs/LicenseServer, and points the
    /// program at it with ZQTOOLBOX_LICENSE_SERVER.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        readonly System.Diagnostics.Process server;

        public StandIn()
        {
            string project = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/LicenseServer"));
            // The build's output is redirected, so it is read to the end before WaitForExit; a
            // full pipe would stall the build.
            System.Diagnostics.Process build = Run("build \"" + project + "\"");
            build.StandardOutput.ReadToEnd();
            build.WaitForExit();
            server = Run("\"" + System.IO.Path.Combine(project, "bin/Debug/net10.0/LicenseServer.dll") + "\"");
            // The setting is process-wide, so every later License.Ask, including each form's
            // startup check, goes to this server.
            Environment.SetEnvironmentVariable("ZQTOOLBOX_LICENSE_SERVER", "http://localhost:8765");
            // Polls until any request is answered, retrying each WebException after 200 ms; the
            // 102nd failure (i above 100) is rethrown, about 20 seconds in all.
            for (int i = 0; ; i++)
            {
                try { using (System.Net.WebClient web = new System.Net.WebClient()) web.DownloadString("http://localhost:8765/"); return; }
                catch (System.Net.WebException) { if (i > 100) throw; System.Threading.Thread.Sleep(200); }
            }
        }

        static System.Diagnostics.Process Run(string args)
        {
            return System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("dotnet", args) { UseShellExecute = false, RedirectStandardOutput = true });
        }

        public void Dispose() { if (!server.HasExited) server.Kill(); }
    }

    static class Ui
    {
        // One thread runs every form: under Mono, WinForms posts to the first thread that made a control.
        static readonly System.Collections.Concurrent.BlockingCollection<Action> work = UiThread();

        static System.Collections.Concurrent.BlockingCollection<Action> UiThread()
        {
            System.Collections.Concurrent.BlockingCollection<Action> queue = new System.Collections.Concurrent.BlockingCollection<Action>();
            // Actions run one at a time, in queue order, for the life of the process; being a
            // background thread it does not hold the test run open.
            System.Threading.Thread t = new System.Threading.Thread(() => { foreach (Action a in queue.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            t.SetApartmentState(System.Threading.ApartmentState.STA);
            t.Start();
            return queue;
        }

        /// <summary>
        /// Opens MainForm as Main does and runs body once the form is shown and the startup
        /// licence check has ended.
        /// </summary>
        public static void WithForm(Action<MainForm> body)
        {
            Exception error = null;
            System.Threading.ManualResetEventSlim done = new System.Threading.ManualResetEventSlim();
            work.Add(() =>
            {
                MainForm form = null;
                try
                {
                    form = new MainForm();
                    form.Show();
                    DateTime end = DateTime.Now.AddSeconds(30);
                    // Startup has ended once the licence page (pages[4]) has controls and the
                    // status label has text; DoEvents lets the form's messages run meanwhile, and
                    // after 30 seconds a TimeoutException fails the test.
                    while (Get<Panel[]>(form, "pages")[4].Controls.Count == 0 || Get<Label>(form, "lblStatus").Text == "")
                    {
                        if (DateTime.Now > end) throw new TimeoutException("startup");
                        Application.DoEvents(); System.Threading.Thread.Sleep(20);
                    }
                    body(form);
                }
                catch (Exception e) { error = e; }
                finally { if (form != null) form.Dispose(); done.Set(); }
            });
            done.Wait();
            // Rethrown with its original stack so the test reports the UI thread's real failure.
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Only instance fields declared on the runtime type are found; a wrong name makes GetField
        /// return null and the call throw.
        /// </summary>
        public static T Get<T>(object o, string field) { return (T)o.GetType().GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(o); }
        public static void Set(object o, string field, object value) { o.GetType().GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(o, value); }

        /// <summary>Calls a private method of the form; an event handler gets (null, EventArgs.Empty).</summary>
        public static void Call(object o, string method)
        {
            System.Reflection.MethodInfo m = o.GetType().GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // A method with parameters is assumed to take a sender and EventArgs;
            // TargetInvocationException is unwrapped so asserts see the method's own exception.
            try { m.Invoke(o, m.GetParameters().Length == 0 ? null : new object[] { null, EventArgs.Empty }); }
            catch (System.Reflection.TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(All(k))); }

        public static void Click(Control root, string text) { All(root).OfType<Button>().Single(b => b.Text == text).PerformClick(); }

        /// <summary>
        /// SubItems starts with the item's own text, so a row reads e.g. 手机号|13812345678.
        /// </summary>
        public static string[] Rows(ListView list) { return list.Items.Cast<ListViewItem>().Select(it => string.Join("|", it.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToArray(); }

        /// <summary>
        /// Runs act while a timer answers its dialogs: a save dialog gets savePath, a message box
        /// Yes where it asks, else OK. Returns the texts of the message boxes.
        /// </summary>
        public static List<string> Answering(Action act, string savePath = null)
        {
            List<string> shown = new List<string>();
            HashSet<Form> answered = new HashSet<Form>();
            // A WinForms timer created on the UI thread keeps ticking inside a modal dialog's
            // message loop, which lets it close the dialog act is blocked on.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (f is MainForm || !f.Visible || !answered.Add(f)) continue;
                    // The save dialog is recognised by a combo box whose text ends in .csv;
                    // answering it adds nothing to shown.
                    ComboBox name = All(f).OfType<ComboBox>().FirstOrDefault(c => c.Text.EndsWith(".csv"));
                    if (name != null) { name.Text = savePath; Click(f, "Save"); continue; }
                    // Message boxes are read through their private msgbox_text field, and Yes is
                    // picked when any control, not only a button, bears that text.
                    shown.Add(Get<string>(f, "msgbox_text"));
                    Click(f, All(f).Any(b => b.Text == "Yes") ? "Yes" : "OK");
                }
            };
            timer.Start();
            try { act(); }
            finally { timer.Dispose(); }
            return shown;
        }

        /// <summary>A new temporary folder holding the files given as pairs of name and text.</summary>
        public static string Folder(params string[] nameText)
        {
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zq-" + Guid.NewGuid().ToString("N"));
            // Names may include subfolders, which are created first; with no arguments the folder
            // itself is never created, and an odd count indexes past the end.
            for (int i = 0; i < nameText.Length; i += 2)
            {
                string path = System.IO.Path.Combine(dir, nameText[i]);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                System.IO.File.WriteAllText(path, nameText[i + 1]);
            }
            return dir;
        }
    }
}
