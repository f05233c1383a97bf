/*
 * Launches the program's entry point on one shared background STA thread that takes argument
 * arrays from a blocking queue, so each App instance is one run of Main with its own temporary
 * folder for stub state and data. The test thread reads private form fields by reflection through
 * Form.Invoke, and posts clicks and typing with BeginInvoke so a modal dialog opened by a handler
 * does not block it. Until polls a condition every 100 ms for up to 90 seconds, and most helpers
 * use it to wait for enabled buttons, dialogs or an idle form. Dispose kills iTunes processes
 * found in /proc, waits for idle, then closes any dialogs and the form. Test parallelization is
 * turned off because PATH and the other variables set here are process-wide.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IPodFlashRestore.Tests
{
    // Starts the program as its Main does, on its own UI thread, with stubs/ on the PATH and a stand-in state,
    // checkpoint folder of its own, then drives it as a user would.
    internal sealed class App : IDisposable
    {
        /// <summary>
        /// Field initializers run before the static constructor, so the stub folder is already
        /// resolved when PATH is extended below.
        /// </summary>
        public static readonly string Stubs = FindStubs();
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "ipod-flash-test-" + Guid.NewGuid().ToString("N"));
        public static readonly string LogPath = Path.Combine(Path.GetTempPath(), "iPod-Flash-Restore.log");
        public readonly MainForm Form;
        /// <summary>
        /// The log is shared across runs, so its length at construction marks where this run
        /// begins; for example, a 1200-byte log that has grown to 1500 bytes yields only the last
        /// 300 bytes.
        /// </summary>
        private readonly long logStart = File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;
        // Mono posts async continuations to the first UI thread, so every run of Main shares one.
        private static readonly BlockingCollection<string[]> starts = new BlockingCollection<string[]>();

        static App()
        {
            // Prepending the stubs folder makes programs started by the app resolve to the stubs
            // before any real executable of the same name.
            Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // GetConsumingEnumerable blocks while the queue is empty, and each Main call returns
            // only when its form closes, so runs on this thread happen strictly one after another.
            Thread ui = new Thread(delegate () { foreach (string[] args in starts.GetConsumingEnumerable()) typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { args }); });
            ui.SetApartmentState(ApartmentState.STA);
            // As a background thread, it does not keep the test process alive after the tests end.
            ui.IsBackground = true;
            ui.Start();
        }

        public App(params string[] args)
        {
            // These must be set before the arguments are queued, so the new run and the stub
            // processes it starts see this instance's folders.
            Environment.SetEnvironmentVariable("IPOD_STUBS_STATE", Path.Combine(Folder, "state"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "data"));
            Directory.CreateDirectory(Folder);
            starts.Add(args);
            // Checked off the UI thread because Form is still null here and On needs it to Invoke.
            Until(delegate { return Application.OpenForms.OfType<MainForm>().Any(); }, false);
            // This relies on the previous run's form already being disposed, or First could return
            // the old one.
            Form = Application.OpenForms.OfType<MainForm>().First();
            Until(delegate { return Form.Visible; });
        }

        public string LogOfThisRun
        {
            // With no log file, both the start and the length are zero and the result is an empty
            // string.
            get { byte[] log = File.Exists(LogPath) ? File.ReadAllBytes(LogPath) : new byte[0]; return System.Text.Encoding.UTF8.GetString(log, (int)logStart, log.Length - (int)logStart); }
        }
        /// <summary>
        /// Matches the XDG_DATA_HOME set in the constructor.
        /// </summary>
        public string CheckpointPath { get { return Path.Combine(Folder, "data", "iPodFlashRestore", "checkpoint.json"); } }
        public string Status { get { return On(delegate { return Field<Label>("statusText").Text; }); } }
        public int Page { get { return On(delegate { return Field<int>("currentPage"); }); } }
        public bool Busy { get { return On(delegate { return Field<bool>("busy") || Field<bool>("polling"); }); } }
        /// <summary>
        /// GetField returns null for an unknown name, which ends in a NullReferenceException rather
        /// than a default value.
        /// </summary>
        public T Field<T>(string name) { return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form); }

        /// <summary>
        /// Invoke blocks until the UI thread has run the delegate, so the value reflects the UI
        /// state at that moment.
        /// </summary>
        public T On<T>(Func<T> read) { return (T)Form.Invoke(read); }
        /// <summary>
        /// BeginInvoke returns at once, so a handler that shows a modal dialog cannot block the
        /// test thread.
        /// </summary>
        public void Do(Action action) { Form.BeginInvoke(action); }

        /// <summary>
        /// Depth-first search over all nested controls; the first visible control whose text
        /// matches exactly wins.
        /// </summary>
        public Control Find(string text) { return On(delegate { return All(Form).FirstOrDefault(c => c.Visible && c.Text == text); }); }
        public bool Shows(string text) { return Find(text) != null; }
        public void Click(string text)
        {
            Until(delegate { return Find(text) is ButtonBase && Find(text).Enabled; });
            Button button = Find(text) as Button;
            // Buttons are clicked; any other ButtonBase is cast to CheckBox and its Checked state
            // flipped.
            Do(delegate { if (button != null) button.PerformClick(); else ((CheckBox)Find(text)).Checked ^= true; });
            // The short pause lets the posted action start before the caller's next check.
            Thread.Sleep(50);
        }
        // Answers the next message box or file dialog with the named button.
        public void Answer(string button, string fileName = null)
        {
            Until(delegate { return Dialog() != null; });
            Do(delegate
            {
                Form dialog = Dialog();
                // The first ComboBox whose text ends in ".txt" is taken as the file name box of
                // the dialog.
                if (fileName != null) All(dialog).OfType<ComboBox>().First(c => c.Text.EndsWith(".txt")).Text = fileName;
                // Ampersands are removed because mnemonic markers are part of button text; for
                // example, "&Yes" matches "Yes".
                All(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();
            });
            // Waiting for the dialog to close keeps the next step from finding controls on it.
            Until(delegate { return Dialog() == null; });
        }
        public void Idle() { Until(delegate { return !Busy; }); }
        public void Type(string text) { Do(delegate { All(Form).OfType<TextBox>().First(t => t.Visible).Text = text; }); Thread.Sleep(50); }

        // Runs the iPod stand-in (stubs/ipod) against this run's simulated machine.
        public string Ipod(params string[] args)
        {
            // Arguments are joined with single spaces and no quoting, so a caller that needs an
            // empty value writes the quotes itself, as in "''".
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Stubs, "ipod"), string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps a full output pipe from stalling the
                // child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, output);
                return output;
            }
        }

        public void Until(Func<bool> condition, bool onUi = true)
        {
            DateTime deadline = DateTime.Now.AddSeconds(90);
            while (!(onUi ? On(condition) : condition()))
            {
                // The status is only read when the check runs on the UI thread, because otherwise
                // Form may not exist yet.
                if (DateTime.Now > deadline) throw new TimeoutException("Status: " + (onUi ? Status : ""));
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // iTunes processes are killed first, so they are gone even when the form has already
            // closed.
            foreach (int iTunes in ITunes()) Process.GetProcessById(iTunes).Kill();
            if (Form.IsDisposed) return;
            // The form refuses to close while an operation runs, so the wait for idle comes first;
            // finally still closes it if that wait times out.
            try { Idle(); }
            finally
            {
                // The open forms are copied with ToList because closing a form changes
                // Application.OpenForms during the loop.
                Do(delegate { foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != Form).ToList()) dialog.Close(); Form.Close(); });
                // Checked off the UI thread because Invoke on a disposed form throws.
                Until(delegate { return Form.IsDisposed; }, false);
            }
        }

        // The iTunes stand-ins running, by their process name (Mono's ProcessName is the script's interpreter).
        public static int[] ITunes()
        {
            var found = new System.Collections.Generic.List<int>();
            foreach (string process in Directory.GetDirectories("/proc"))
                try { if (File.ReadAllText(process + "/comm").Trim() == "iTunes") found.Add(int.Parse(Path.GetFileName(process))); } catch (IOException) { }
            return found.ToArray();
        }
        /// <summary>
        /// Any visible open form other than the main window counts as the current dialog.
        /// </summary>
        private Form Dialog() { return On(delegate { return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form && f.Visible); }); }
        private static System.Collections.Generic.IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls) { yield return child; foreach (Control nested in All(child)) yield return nested; }
        }
        private static string FindStubs()
        {
            // Walks up from the test binary folder to the first ancestor holding
            // stubs/powershell.exe.
            for (DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "stubs", "powershell.exe"))) return Path.Combine(dir.FullName, "stubs");
            throw new DirectoryNotFoundException("stubs/");
        }
    }
}
