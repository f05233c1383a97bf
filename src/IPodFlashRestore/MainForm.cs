/*
 * Runs a Windows Forms wizard that finds exactly one iPod disk, can erase and format it as FAT32,
 * guides the user through an iTunes restore, then rewrites the boot code, ejects the drive and
 * polls until the rebooted iPod shows its restored folders. Pages are built once in a fixed order
 * and switched by index through ShowPage, so every page number in the file depends on that build
 * order. Disk work is done by PowerShell scripts run off the UI thread through PowerShellHost.Run,
 * and the scripts that act on the selected disk first re-check it against the scanned serial
 * number. User actions run through RunOperationAsync, which sets busy, while timer checks set
 * polling, and each refuses to start while the other is set. Progress is appended to a temp log,
 * and the current phase is saved to a checkpoint file so a later session can resume the eject.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading.Tasks;

namespace IPodFlashRestore
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Accent colours shared by buttons, notes and the status dot; amber marks waiting or
        /// caution states, red marks failures and erase actions, and green marks success.
        /// </summary>
        private readonly Color navy = Color.FromArgb(23, 32, 51), blue = Color.FromArgb(43, 104, 219), green = Color.FromArgb(19, 138, 91), amber = Color.FromArgb(202, 123, 26), red = Color.FromArgb(194, 62, 67);
        /// <summary>
        /// Scrolling fill panel that hosts every page; RunOperationAsync disables it, which greys
        /// out all page controls at once.
        /// </summary>
        private readonly Panel contentHost;
        /// <summary>
        /// Pages in the order the Build methods create them, so each index is fixed: 0 connect, 1
        /// prepare, 2 restore, 3 repair, 4 complete, 5 choice, 6 prepared, 7 inspection.
        /// </summary>
        private readonly List<Panel> pages = new List<Panel>();
        private readonly Label stepIndicator;
        private readonly ModernButton backButton;
        /// <summary>
        /// Starts on the choice page, matching the ShowPage(5) call at the end of the constructor.
        /// </summary>
        private int currentPage = 5;
        private readonly Label statusText, statusDot;
        private readonly System.Windows.Forms.Timer restoreTimer, finalTimer;
        private TextBox eraseConfirm;
        private ModernButton eraseButton;
        private Label deviceTitle, deviceDetails, restoreState, finalHero, finalState, activityLog;
        private ModernButton repairButton, reconnectButton;
        /// <summary>
        /// Disk chosen by the last scan; it stays null until exactly one eligible iPod was found,
        /// and its serial and size are what every later script compares against.
        /// </summary>
        private DiskInfo target;
        /// <summary>
        /// busy is held by RunOperationAsync and polling by the timer checks. Once restoreStarted
        /// or repaired is set, Back and the iTunes restart stay locked. recoveryMode selects the
        /// five-step restore-loop path instead of the three-step preparation path.
        /// </summary>
        private bool recoveryMode, busy, polling, restoreStarted;
        private readonly bool previewMode;
        private CheckBox restoreFinished;
        private ModernButton restartITunes, retryEject;
        private Label inspectionText;
        private ModernButton resumeEject;
        private Label preparedHeading, preparedText;
        /// <summary>
        /// Per-user JSON file holding the serial, size and phase of the last operation;
        /// HasRepairCheckpoint reads it back to decide whether to offer a resumed eject.
        /// </summary>
        private readonly string checkpointPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "iPodFlashRestore", "checkpoint.json");
        /// <summary>
        /// Plain-text activity log in the temp folder; Log appends to it and ExportLog copies it
        /// out.
        /// </summary>
        private readonly string logPath = Path.Combine(Path.GetTempPath(), "iPod-Flash-Restore.log");
        private bool repaired, disconnectedAfterRepair;
        /// <summary>
        /// Single drive letter of the restored FAT32 data partition, set by inspection, the restore
        /// check or the repair reply; the eject methods rely on it.
        /// </summary>
        private string restoreDrive;
        public MainForm(bool preview = false)
        {
            this.previewMode = preview;
            Text = "iPod Flash Restore 1.1.4";
            ClientSize = new Size(1000, 950);
            MinimumSize = new Size(810, 695);
            StartPosition = FormStartPosition.CenterScreen;
            // Once the form knows its screen, the minimum and current sizes are clamped to the
            // working area and the window is re-centred, so the 1000×950 default still fits
            // smaller displays.
            this.Load += delegate
            {
                Rectangle wa = Screen.FromControl(this).WorkingArea;
                MinimumSize = new Size(System.Math.Min(MinimumSize.Width, wa.Width), System.Math.Min(MinimumSize.Height, wa.Height));
                Size = new Size(System.Math.Min(Width, wa.Width), System.Math.Min(Height, wa.Height));
                Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top + (wa.Height - Height) / 2);
            };
            BackColor = Color.FromArgb(243, 247, 252);
            Font = new Font("Segoe UI", 10F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            // Added before the header and footer so that, under WinForms docking order, the top
            // and bottom panels claim their edges first and this fill panel takes the remaining
            // space.
            contentHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = BackColor };
            Controls.Add(contentHost);
            Panel header = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Color.White };
            stepIndicator = new Label { Bounds = new Rectangle(30, 17, 870, 32), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Font = new Font("Segoe UI Semibold", 11F), ForeColor = blue, Text = "iPod Flash Restore" };
            header.Controls.Add(stepIndicator);
            Controls.Add(header);
            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 132, BackColor = BackColor };
            Controls.Add(footer);

            // Build order sets the page indexes used everywhere below; inserting or reordering a
            // Build call shifts every ShowPage number.
            BuildConnectPage(); BuildPreparePage(); BuildRestorePage(); BuildRepairPage(); BuildCompletePage(); BuildChoicePage(); BuildPreparedPage(); BuildInspectionPage();

            RoundedPanel status = new RoundedPanel { Bounds = new Rectangle(28, 8, 884, 52), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Radius = 12, BackColor = Color.White, BorderColor = Color.FromArgb(226, 233, 243) };
            statusDot = new Label { Text = "●", AutoSize = true, Font = new Font("Segoe UI", 10F), ForeColor = blue, Location = new Point(16, 13) };
            statusText = new Label { Text = "Ready to scan for an iPod.", AutoEllipsis = true, Bounds = new Rectangle(42, 8, 822, 36), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, ForeColor = Color.FromArgb(71, 85, 105), TextAlign = ContentAlignment.MiddleLeft, UseCompatibleTextRendering = true };
            status.Controls.Add(statusDot); status.Controls.Add(statusText);
            footer.Controls.Add(status);

            activityLog = new Label();
            // Both are Forms timers, so their ticks and the awaited checks run on the UI thread.
            // Each check stops its own timer first and restarts it only when more polling is
            // needed, so ticks never stack.
            restoreTimer = new System.Windows.Forms.Timer { Interval = 2500 }; restoreTimer.Tick += async delegate { await CheckRestoreAsync(); };
            finalTimer = new System.Windows.Forms.Timer { Interval = 2000 }; finalTimer.Tick += async delegate { await CheckFinalAsync(); };

            backButton = NewButton("Back", 28, 75, 110, Color.FromArgb(91, 107, 130));
            backButton.Click += delegate { GoBack(); };
            footer.Controls.Add(backButton);
            ModernButton save = NewButton("Help / Save support log", 642, 75, 270, blue);
            save.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            save.Click += delegate { ExportLog(); };
            footer.Controls.Add(save);
            // Pages keep a 730-pixel minimum width and otherwise track the host's client width
            // minus a 40-pixel margin; a 1000-wide host, for example, gives 960-wide pages. The
            // loop below applies the same rule once at startup.
            contentHost.SizeChanged += delegate
            {
                foreach (Panel p in pages) p.Width = System.Math.Max(730, contentHost.ClientSize.Width - 40);
            };
            foreach (Panel p in pages) p.Width = System.Math.Max(730, contentHost.ClientSize.Width - 40);
            // Closing is refused while a RunOperationAsync action runs, so the window can't close
            // mid-erase or mid-repair; timer polls alone don't block it.
            FormClosing += delegate (object sender, FormClosingEventArgs e) { if (busy) { e.Cancel = true; SetStatus("An operation is running. Keep this app and the iPod connected.", amber); } };
            Log("Started version 1.1.4.");
            // Stops both polling timers after close so no later tick starts a new script.
            FormClosed += delegate { restoreTimer.Stop(); finalTimer.Stop(); };
            ShowPage(5);
        }

        private void BuildConnectPage()
        {
            Panel page = NewPage("Connect your iPod", "Put the iPod in disk mode and connect it directly to this PC.");
            RoundedPanel card = NewCard(page, 28, 100, 670, 235);
            deviceTitle = AddLabel(card, "Looking for an Apple iPod...", 25, 24, 610, 34, 15F, true, Color.FromArgb(41, 57, 82));
            deviceDetails = AddLabel(card, "Only a non-system disk reported by Windows as an Apple iPod can be selected.", 25, 68, 610, 72, 10F, false, Color.FromArgb(91, 107, 130));
            ModernButton rescan = NewButton("Scan again", 25, 158, 145, blue);
            // Scanning and inspection both go through RunOperationAsync, so they are refused while
            // another operation or poll is active.
            rescan.Click += async delegate { await RunOperationAsync(ScanAsync); };
            card.Controls.Add(rescan);
            ModernButton next = NewButton("Use this iPod", 185, 158, 170, green);
            // The name lets ScanAsync find and toggle this button through FindControl.
            next.Enabled = false; next.Name = "ConnectNext";
            // Inspection only reads the disk and then routes to the prepare, prepared or
            // inspection page.
            next.Click += async delegate { await RunOperationAsync(InspectAsync); };
            card.Controls.Add(next);
            AddNote(page, "Why the strict check?", "Erasing the wrong disk is irreversible. The app checks the iPod identity before changing its storage.", 28, 355, 670, 100, blue);
        }

        private void BuildPreparePage()
        {
            Panel page = NewPage("Prepare the flash storage", "Prepare this iPod for a normal restore in iTunes.");
            RoundedPanel card = NewCard(page, 28, 100, 670, 270);
            AddLabel(card, "This step erases the selected iPod", 25, 22, 610, 32, 14F, true, red);
            AddLabel(card, "Type ERASE IPOD below. You will see one final device-specific confirmation before anything is removed.", 25, 62, 610, 55, 10F, false, Color.FromArgb(91, 107, 130));
            eraseConfirm = new TextBox { Bounds = new Rectangle(25, 130, 215, 34), Font = new Font("Segoe UI Semibold", 11F), BorderStyle = BorderStyle.FixedSingle };
            card.Controls.Add(eraseConfirm);
            eraseButton = NewButton("Erase and prepare", 255, 126, 190, red);
            eraseButton.Enabled = false;
            card.Controls.Add(eraseButton);
            // Enabled only when a target exists and the box holds exactly "ERASE IPOD"; the
            // comparison is case-sensitive and untrimmed, and PrepareAsync still asks for a
            // second, device-specific confirmation.
            eraseConfirm.TextChanged += delegate { eraseButton.Enabled = target != null && eraseConfirm.Text == "ERASE IPOD"; };
            eraseButton.Click += async delegate { await RunOperationAsync(PrepareAsync); };
            AddLabel(card, "Only the selected iPod will be prepared.", 25, 197, 610, 28, 9.5F, true, Color.FromArgb(71, 85, 105));
            AddNote(page, "Keep it connected", "Do not unplug the iPod while storage is being prepared. This usually takes less than a minute.", 28, 390, 670, 84, amber);
        }

        private void BuildRestorePage()
        {
            Panel page = NewPage("Restore in iTunes", "Recovery mode: leave the cable connected until repair and eject finish.");
            RoundedPanel card = NewCard(page, 28, 100, 670, 285);
            AddLabel(card, "1", 25, 25, 35, 35, 16F, true, blue);
            AddLabel(card, "Open iTunes and wait for the iPod to appear.", 65, 27, 560, 30, 11F, true, Color.FromArgb(41, 57, 82));
            ModernButton open = NewButton("Open iTunes", 65, 68, 140, blue);
            // The delegate wraps OpenITunesAsync because RunOperationAsync takes a parameterless
            // Func<Task>.
            open.Click += async delegate { await RunOperationAsync(delegate { return OpenITunesAsync(false); }); };
            card.Controls.Add(open);
            restartITunes = NewButton("Restart iTunes", 218, 68, 175, Color.FromArgb(91, 107, 130));
            restartITunes.Click += async delegate { await RunOperationAsync(delegate { return OpenITunesAsync(true); }); };
            card.Controls.Add(restartITunes);
            AddLabel(card, "2", 25, 132, 35, 35, 16F, true, blue);
            Label action = AddLabel(card, "In iTunes, choose Restore iPod and approve Apple's prompts.", 65, 128, 565, 54, 11F, true, Color.FromArgb(41, 57, 82));
            action.AutoEllipsis = false;
            ModernButton restoreStart = NewButton("I started the restore", 65, 190, 190, green);
            // Marking the restore as started locks Back and iTunes restarts (OpenITunesAsync
            // refuses while it is set), clears any earlier "finished" tick and starts polling
            // every 2.5 seconds for the restored layout.
            restoreStart.Click += delegate { restoreStarted = true; restartITunes.Enabled = false; restoreFinished.Checked = false; restoreTimer.Start(); SetStatus("Restore in progress. Keep the iPod connected.", amber); };
            restoreFinished = new CheckBox { Text = "iTunes restore progress has finished", Bounds = new Rectangle(65, 244, 560, 30), AutoSize = false };
            // Any change disables repair first; ticking the box runs an immediate check, which
            // re-enables repair only if the restored layout is found while the box is still
            // ticked.
            restoreFinished.CheckedChanged += async delegate
            {
                repairButton.Enabled = false;
                if (restoreFinished.Checked) await CheckRestoreAsync();
            };
            card.Controls.Add(restoreFinished); card.Controls.Add(restoreStart);
            restoreState = AddLabel(page, "Waiting for restore to start.", 42, 398, 640, 48, 10F, true, amber);
            repairButton = NewButton("Finish repair", 42, 452, 290, green);
            repairButton.Enabled = false;
            repairButton.Click += async delegate { await RunOperationAsync(RepairAsync); };
            page.Controls.Add(repairButton);
            ModernButton check = NewButton("Check now", 346, 452, 130, blue);
            // Bypasses RunOperationAsync, but CheckRestoreAsync still returns early while busy or
            // polling.
            check.Click += async delegate { await CheckRestoreAsync(); };
            page.Controls.Add(check);
        }

        private void BuildRepairPage()
        {
            Panel page = NewPage("Repair, unplug, and reboot", "The app verifies the repair, then tells you when it is safe to unplug.");
            RoundedPanel card = NewCard(page, 28, 100, 670, 255);
            finalHero = AddLabel(card, "Waiting for the MBR repair.", 28, 24, 610, 108, 16.5F, true, Color.FromArgb(41, 57, 82));
            finalHero.AutoEllipsis = false;
            finalState = AddLabel(card, "Do not unplug yet.", 28, 140, 610, 55, 10F, true, amber);
            finalState.AutoEllipsis = false;
            reconnectButton = NewButton("I unplugged and reconnected", 28, 205, 310, blue);
            reconnectButton.Enabled = false;
            // Setting disconnectedAfterRepair is what lets CheckFinalAsync run; the timer then
            // polls every two seconds until the reconnected iPod passes the folder check.
            reconnectButton.Click += delegate
            {
                disconnectedAfterRepair = true;
                reconnectButton.Enabled = false;
                finalHero.Text = "CHECKING YOUR IPOD";
                finalHero.ForeColor = blue;
                finalState.Text = "Keep it connected while the app checks the restored storage.";
                SetStatus("Checking the reconnected iPod...", blue);
                Log("User confirmed unplug, reboot and reconnect.");
                finalTimer.Start();
            };
            card.Controls.Add(reconnectButton);
            retryEject = NewButton("Retry eject", 353, 205, 220, blue);
            retryEject.Visible = false;
            // Made visible only by EjectAsync, and only when the automatic eject was not
            // confirmed.
            retryEject.Click += async delegate { await RunOperationAsync(EjectAsync); };
            card.Controls.Add(retryEject);
            AddNote(page, "Important Windows message", "If Windows offers to format an iPod drive, click Cancel. Let iTunes and this app handle the restore.", 28, 380, 670, 105, red);
        }

        private void BuildCompletePage()
        {
            Panel page = NewPage("Storage checks passed", "Finish setup in iTunes, then sync a song and check playback.");
            RoundedPanel card = NewCard(page, 28, 110, 670, 260);
            AddLabel(card, "STORAGE CHECKS PASSED", 30, 30, 610, 40, 18F, true, green);
            AddLabel(card, "You confirmed unplugging and reconnecting. The app found readable FAT32 storage and the expected iPod folders.", 30, 87, 610, 82, 11F, false, Color.FromArgb(71, 85, 105));
            ModernButton done = NewButton("Finish", 30, 193, 135, green);
            // The FormClosing handler still cancels this while an operation is busy.
            done.Click += delegate { Close(); };
            card.Controls.Add(done);
            AddNote(page, "Ready to sync", "You can now use iTunes normally. If Windows ever offers to format the small firmware partition, always cancel.", 28, 395, 670, 90, blue);
        }

        /// <summary>
        /// Creates a hidden page with a title and subtitle, adds it to the host and appends it to
        /// pages, so a page's index equals the number of pages created before it.
        /// </summary>
        private Panel NewPage(string title, string subtitle)
        {
            Panel page = new Panel { Bounds = new Rectangle(10, 12, 750, 505), BackColor = contentHost.BackColor, Visible = false };
            AddLabel(page, title, 28, 5, 690, 42, 20F, true, Color.FromArgb(27, 43, 68));
            Label sub = AddLabel(page, subtitle, 30, 52, 660, 44, 10.5F, false, Color.FromArgb(99, 115, 139)); sub.AutoEllipsis = false;
            contentHost.Controls.Add(page);
            pages.Add(page);
            return page;
        }
        /// <summary>
        /// Rounded white card anchored left and right so it widens with its page.
        /// </summary>
        private RoundedPanel NewCard(Control parent, int x, int y, int w, int h)
        {
            RoundedPanel card = new RoundedPanel { Bounds = new Rectangle(x, y, w, h), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Radius = 18, BackColor = Color.White };
            parent.Controls.Add(card); return card;
        }
        /// <summary>
        /// Builds a tinted note with a 6-pixel accent bar down its left edge, a heading in the
        /// accent colour and a body label that fills the remaining height.
        /// </summary>
        private void AddNote(Control parent, string heading, string body, int x, int y, int w, int h, Color accent)
        {
            RoundedPanel note = new RoundedPanel { Bounds = new Rectangle(x, y, w, h), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Radius = 14, BackColor = Color.FromArgb(249, 251, 254), BorderColor = Color.FromArgb(223, 230, 240) };
            Panel bar = new Panel { Bounds = new Rectangle(0, 0, 6, h), BackColor = accent };
            note.Controls.Add(bar);
            AddLabel(note, heading, 20, 13, w - 40, 25, 10F, true, accent);
            AddLabel(note, body, 20, 39, w - 40, h - 45, 9.2F, false, Color.FromArgb(91, 107, 130));
            parent.Controls.Add(note);
        }
        private Label AddLabel(Control parent, string text, int x, int y, int w, int h, float size, bool bold, Color color)
        {
            // Labels wider than 400 pixels also anchor right so they stretch with the page, while
            // narrower ones stay fixed. The height gets 6 extra pixels, and bold maps to the
            // Semibold face.
            Label label = new Label { Text = text, Anchor = w > 400 ? AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right : AnchorStyles.Top | AnchorStyles.Left, Bounds = new Rectangle(x, y, w, h + 6), Font = new Font("Segoe UI" + (bold ? " Semibold" : ""), size), ForeColor = color, BackColor = Color.Transparent, AutoEllipsis = true, UseCompatibleTextRendering = true };
            parent.Controls.Add(label);
            return label;
        }
        private ModernButton NewButton(string text, int x, int y, int w, Color color)
        {
            // Every button is 42 pixels tall, and its hover colour is the base colour darkened by
            // 12 percent.
            return new ModernButton { Text = text, Bounds = new Rectangle(x, y, w, 42), NormalColor = color, HoverColor = ControlPaint.Dark(color, 0.12F) };
        }
        private void ShowPage(int index)
        {
            // Out-of-range indexes are ignored, leaving the current page visible.
            if (index < 0 || index >= pages.Count) return;
            for (int i = 0; i < pages.Count; i++) pages[i].Visible = i == index;
            pages[index].BringToFront(); currentPage = index;
            // Maps the page index to a step number. Preparation path: connect 1, prepare 2,
            // prepared page 3, out of 3. Recovery path: connect 1, inspection or prepare 2,
            // restore 3, repair 4, complete 5, out of 5. Index 7 in recovery mode, for example,
            // shows "Step 2 of 5".
            int shown = !recoveryMode ? (index == 6 ? 3 : index + 1) : (index == 7 ? 2 : (index == 1 ? 2 : (index == 0 ? 1 : index + 1)));
            stepIndicator.Text = index == 5 ? "iPod Flash Restore" : (recoveryMode ? "Fix a restore loop" : "Prepare storage") + "  |  Step " + shown + " of " + (recoveryMode ? 5 : 3);
            // Back is hidden on the choice, complete and prepared pages, and disabled whenever an
            // operation, a poll, a started restore or a finished repair is in effect.
            backButton.Visible = index != 5 && index != 4 && index != 6;
            backButton.Enabled = !busy && !polling && !restoreStarted && !repaired;
            // Scrolls the host back to the top so each page opens at its heading.
            contentHost.AutoScrollPosition = Point.Empty;
        }
        private void GoBack()
        {
            // Refused in the same states that disable the Back button.
            if (busy || polling || restoreStarted || repaired) return;
            // Leaving a page discards restore-check state and the typed erase text; unchecking
            // restoreFinished fires its handler, which only disables repair here.
            restoreTimer.Stop(); repairButton.Enabled = false; restoreDrive = null; eraseConfirm.Text = ""; restoreFinished.Checked = false;
            // Connect goes back to the choice page and drops the scanned target, inspection
            // returns to connect, restore returns to inspection, and prepare returns to inspection
            // in recovery mode or to connect otherwise. Other pages have no back step.
            if (currentPage == 0) { target = null; ShowPage(5); }
            else if (currentPage == 7) ShowPage(0);
            else if (currentPage == 2) ShowPage(7);
            else if (currentPage == 1) ShowPage(recoveryMode ? 7 : 0);
        }
        /// <summary>
        /// Shows a page with sample text; recoveryMode is inferred from the index so the step
        /// numbering matches the recovery path.
        /// </summary>
        public void PreviewPage(int index)
        {
            recoveryMode = index == 2 || index == 3 || index == 4 || index == 7;
            ShowPage(index);
            if (index == 7) inspectionText.Text = "An iTunes-style restore layout is present. Continue without erasing; confirm that iTunes has finished.";
            if (index == 3) { finalHero.Text = "IPOD EJECTED\r\nUNPLUG THE IPOD NOW"; finalHero.ForeColor = green; finalState.Text = "Wait for OK to disconnect. Unplug, let the iPod reboot, then reconnect and click below."; reconnectButton.Enabled = true; }
        }
        private void SetStatus(string text, Color color) { statusText.Text = text; statusDot.ForeColor = color; }
        /// <summary>
        /// Updates the activity label and, outside preview mode, appends a line with a round-trip
        /// timestamp; write failures are swallowed so logging never interrupts an operation.
        /// </summary>
        private void Log(string text)
        {
            activityLog.Text = text;
            if (previewMode) return;
            try { File.AppendAllText(logPath, DateTime.Now.ToString("o") + " [1.1.4] " + text + Environment.NewLine); } catch { }
        }
        private async Task RunOperationAsync(Func<Task> action)
        {
            // User actions that arrive during a timer poll are rejected with a status message, not
            // queued.
            if (busy || polling) { SetStatus("A storage check is running. Try again when it finishes.", amber); return; }
            busy = true; backButton.Enabled = false; contentHost.Enabled = false;
            // The two-minute watchdog only updates the status text; it does not cancel the awaited
            // action.
            var watchdog = new System.Windows.Forms.Timer { Interval = 120000 };
            watchdog.Tick += delegate { SetStatus("Windows is taking longer than expected. Keep the app and iPod connected.", amber); };
            watchdog.Start();
            // Exceptions from the action are logged in full and shown in a message box, so callers
            // can throw to abort. The finally block re-enables the page and keeps Back disabled
            // once a restore or repair has begun.
            try { await action(); }
            catch (Exception ex) { Log(ex.ToString()); SetStatus("The operation could not finish. Keep the iPod connected; save the support log.", red); MessageBox.Show(ex.Message, "Operation stopped", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { watchdog.Stop(); watchdog.Dispose(); busy = false; contentHost.Enabled = true; backButton.Enabled = !restoreStarted && !repaired; }
        }
        /// <summary>
        /// Copies the temp log to a path the user chooses, overwriting any file there; if no log
        /// exists yet the copy fails and the error is shown.
        /// </summary>
        private void ExportLog()
        {
            using (SaveFileDialog save = new SaveFileDialog { FileName = "iPod-support-1.1.4.txt", Filter = "Text files|*.txt" })
            {
                if (save.ShowDialog() != DialogResult.OK) return;
                try { File.Copy(logPath, save.FileName, true); }
                catch (Exception ex) { MessageBox.Show(ex.Message, "Could not save support log"); }
            }
        }

        /// <summary>
        /// Stores the phase (in this file Preparing, Prepared, Repairing, RepairSucceeded or
        /// Checked) with the trimmed serial and size, replacing any earlier checkpoint. Preview
        /// mode or a null target skips the write, and write errors are only logged.
        /// </summary>
        private void SaveCheckpoint(string phase)
        {
            if (previewMode || target == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(checkpointPath));
                var state = new Dictionary<string, string> { { "Serial", target.SerialNumber.Trim() }, { "Size", target.Size.ToString() }, { "Phase", phase }, { "Version", "1.1.4" } };
                File.WriteAllText(checkpointPath, new JavaScriptSerializer().Serialize(state));
                Log("Checkpoint: " + phase);
            }
            catch (Exception ex) { Log("Could not save resume state: " + ex.Message); }
        }
        private bool HasRepairCheckpoint()
        {
            // Returns true only when the saved serial and size match the current target and the
            // saved phase is exactly RepairSucceeded, so a later Checked phase or a different iPod
            // turns resume off. Missing keys or unreadable JSON count as no checkpoint.
            if (previewMode || target == null || !File.Exists(checkpointPath)) return false;
            try
            {
                var state = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(checkpointPath));
                return state["Serial"] == target.SerialNumber.Trim() && state["Size"] == target.Size.ToString() && state["Phase"] == "RepairSucceeded";
            }
            catch { return false; }
        }
        private async Task BeginModeAsync(bool recovery)
        {
            // Resets every per-run flag, control and timer before scanning, so either path from
            // the choice page starts clean.
            recoveryMode = recovery;
            repaired = false; restoreStarted = false; disconnectedAfterRepair = false;
            restoreFinished.Checked = false; restartITunes.Enabled = true; repairButton.Enabled = false; restoreDrive = null;
            restoreTimer.Stop(); finalTimer.Stop();
            ShowPage(0);
            await RunOperationAsync(ScanAsync);
        }

        private void BuildChoicePage()
        {
            Panel page = NewPage("Get your flash-modded iPod ready", "Designed primarily for 1st-, 2nd-, and 3rd-generation iPods.");
            // Taller than the default 505 pixels so both option cards fit; the repair card ends at
            // 700.
            page.Height = 710;
            AddLabel(page, "Why this app exists", 30, 108, 660, 28, 12F, true, navy);
            AddLabel(page, "This app prepares your iPod and its flash storage so iTunes can recognize and initialize it. For difficult/buggy SD-to-CF adapters, it also offers a workaround intended to reduce restore-related corruption and repeated restore loops. iTunes still performs the restore.", 30, 143, 660, 85, 10.5F, false, navy).AutoEllipsis = false;
            AddLabel(page, "Already working normally? You do not need this app. It cannot guarantee against corruption, fix faulty hardware, or recover lost music.", 30, 231, 660, 52, 10F, false, navy).AutoEllipsis = false;
            AddLabel(page, "Before you begin: install iTunes and keep the flash storage inside the iPod. Preparation erases the selected iPod after confirmation. Back up anything you want to keep.", 30, 292, 660, 65, 10F, true, navy).AutoEllipsis = false;

            RoundedPanel prep = NewCard(page, 28, 374, 670, 140);
            AddLabel(prep, "Prepare blank flash storage", 24, 16, 615, 30, 13F, true, navy);
            AddLabel(prep, "For blank SD or CompactFlash cards. Prepare here; initialize in iTunes.", 24, 52, 615, 35, 10F, false, navy);
            ModernButton prepare = NewButton("Prepare new storage", 24, 90, 250, blue);
            prepare.Click += async delegate { await BeginModeAsync(false); };
            prep.Controls.Add(prepare);

            RoundedPanel repair = NewCard(page, 28, 530, 670, 170);
            AddLabel(repair, "iTunes keeps asking you to restore", 24, 16, 615, 30, 13F, true, navy);
            AddLabel(repair, "A targeted workaround for difficult/buggy SD-to-CF adapters. Existing storage is inspected first; no automatic erase.", 24, 52, 615, 60, 10F, false, navy);
            ModernButton fix = NewButton("Fix a restore loop", 24, 116, 250, blue);
            fix.Click += async delegate { await BeginModeAsync(true); };
            repair.Controls.Add(fix);
        }

        private void BuildPreparedPage()
        {
            Panel page = NewPage("Continue in iTunes", "Preparation mode is complete. No adapter repair is needed here.");
            RoundedPanel card = NewCard(page, 28, 105, 670, 310);
            preparedHeading = AddLabel(card, "STORAGE PREPARED", 25, 20, 610, 36, 17F, true, green);
            preparedText = AddLabel(card, "The app verified the storage format. Open iTunes, select the iPod, and restore normally. The app has not verified iTunes recognition.", 25, 75, 610, 95, 11F, false, navy);
            ModernButton open = NewButton("Open iTunes", 25, 190, 165, blue);
            open.Click += async delegate { await RunOperationAsync(delegate { return OpenITunesAsync(false); }); };
            card.Controls.Add(open);
            ModernButton restart = NewButton("Restart iTunes", 205, 190, 180, blue);
            restart.Click += async delegate { await RunOperationAsync(delegate { return OpenITunesAsync(true); }); };
            card.Controls.Add(restart);
            ModernButton finish = NewButton("Finish", 400, 190, 150, green);
            finish.Click += delegate { Close(); };
            card.Controls.Add(finish);
            AddLabel(card, "If the iPod is missing, restart iTunes once before starting a restore. If it is still missing, save the support log; do not erase again.", 25, 246, 610, 52, 9.5F, false, navy);
        }

        /// <summary>
        /// existing distinguishes storage that inspection found already formatted from storage
        /// PrepareAsync just formatted; both cases end on page 6.
        /// </summary>
        private void ShowPrepared(bool existing)
        {
            preparedHeading.Text = existing ? "STORAGE ALREADY FORMATTED" : "STORAGE PREPARED";
            preparedText.Text = existing ? "The app found readable FAT32 storage. No erase was performed. Continue with a normal iTunes restore; this does not prove iTunes recognizes the iPod." : "The storage format passed the preparation checks. Open iTunes, select the iPod, and restore normally. Confirm the iPod appears in iTunes.";
            ShowPage(6);
            SetStatus(existing ? "Existing storage preserved. Continue in iTunes." : "Preparation complete. Continue in iTunes.", green);
        }

        private void BuildInspectionPage()
        {
            Panel page = NewPage("Continue recovery", "The app inspected your iPod. Choose where to continue.");
            RoundedPanel card = NewCard(page, 28, 105, 670, 300);
            inspectionText = AddLabel(card, "", 25, 20, 610, 100, 11F, false, navy);
            ModernButton cont = NewButton("Continue to iTunes", 25, 145, 235, blue);
            // Moves to the restore page without touching storage.
            cont.Click += delegate { ShowPage(2); SetStatus("Restore in iTunes if needed, then confirm its progress has finished.", blue); };
            card.Controls.Add(cont);
            resumeEject = NewButton("Resume eject", 285, 145, 225, green);
            resumeEject.Visible = false;
            resumeEject.Click += async delegate
            {
                // Re-inspects first so the checkpoint and restored layout are confirmed again.
                // InspectAsync may hide this button or change restoreDrive, so the eject runs only
                // if the button is still visible and a letter is known. repaired is set because
                // EjectAsync returns early without it.
                await RunOperationAsync(async delegate
                {
                    await InspectAsync(); if (resumeEject.Visible && !string.IsNullOrEmpty(restoreDrive)) { repaired = true; await EjectAsync(); }
                });
            };
            card.Controls.Add(resumeEject);
            ModernButton erase = NewButton("Erase and start over...", 25, 215, 265, red);
            // Only routes to the prepare page; erasing still needs the typed phrase and the final
            // confirmation.
            erase.Click += delegate { eraseConfirm.Text = ""; ShowPage(1); };
            card.Controls.Add(erase);
            AddNote(page, "Recovery scope", "This adapter workaround has been exercised on a 4th-generation FireWire iPod. Other model and adapter combinations need validation.", 28, 420, 670, 75, amber);
        }

        private async Task InspectAsync()
        {
            // Inspection reads the disk only. RESTORED means DetectionCore found both firmware and
            // data partitions, PREPARED means a lettered partition over 1 GB holds a healthy FAT32
            // volume, and anything else is UNPREPARED. A failed script throws, and
            // RunOperationAsync reports it.
            if (target == null) return;
            SetStatus("Inspecting storage without changing it...", blue);
            // The appended script reuses the $ready, $data and $parts variables that DetectionCore
            // defines.
            ScriptResult result = await Task.Run(delegate { return PowerShellHost.Run(DetectionCore() + "\nif($ready){'RESTORED|'+$data.DriveLetter;exit}\n$volumes=@(Get-Volume -ErrorAction Stop);\nforeach($part in $parts){\n if(!$part.DriveLetter -or $part.Size -le 1GB){continue}\n $volume=$volumes|Where-Object {$_.DriveLetter -eq $part.DriveLetter -and $_.FileSystem -eq 'FAT32' -and $_.HealthStatus -eq 'Healthy'}|Select-Object -First 1;\n if($volume){'PREPARED|'+$part.DriveLetter;exit}\n}\n'UNPREPARED'\n", false); });
            if (!result.Ok) throw new Exception("Could not inspect the iPod. Save the support log before continuing: " + CleanError(result));
            Log("Inspection: " + result.Output);
            string[] bits = result.Output.Split('|');
            bool restored = bits[0] == "RESTORED", prepared = bits[0] == "PREPARED";
            // Only RESTORED and PREPARED replies carry a drive letter; UNPREPARED leaves
            // restoreDrive as it was.
            if (bits.Length > 1) restoreDrive = bits[1];
            // Preparation mode treats any readable FAT32 storage as already prepared and never
            // offers the repair steps.
            if (!recoveryMode)
            {
                if (restored || prepared) ShowPrepared(true);
                else { ShowPage(1); SetStatus("Storage needs preparation. Review the erase confirmation.", blue); }
                return;
            }
            // Resume is offered only in recovery mode, when the restored layout is present and a
            // matching RepairSucceeded checkpoint exists.
            bool resume = restored && HasRepairCheckpoint();
            resumeEject.Visible = resume;
            inspectionText.Text = restored ? "An iTunes-style restore layout is present. You can continue without erasing. Confirm that iTunes has finished before applying the workaround." : prepared ? "Prepared storage is present. Continue to iTunes without erasing again, and perform its restore." : "No eligible restored layout was found. You can try iTunes first or explicitly erase and prepare the storage.";
            if (resume) inspectionText.Text = "A successful repair was saved for this iPod and its restored layout is still present. Resume eject without repeating preparation or repair.";
            ShowPage(7);
            SetStatus("Inspection complete. No storage changes were made.", blue);
        }

        private async Task<bool> PreflightAsync(bool repair)
        {
            // Requires iTunes under either Program Files folder or as a Start menu app entry, plus
            // format.com; repair also requires bootsect.exe. Returns false after logging and
            // showing the first error line, without throwing.
            ScriptResult result = await Task.Run(delegate
            {
                string script = "\n$paths=@(($env:ProgramFiles+'\\iTunes\\iTunes.exe'),(${env:ProgramFiles(x86)}+'\\iTunes\\iTunes.exe'));\n$desktop=@($paths|Where-Object {Test-Path -LiteralPath $_});\n$store=@();if($desktop.Count -eq 0){$store=@(Get-StartApps|Where-Object {$_.Name -eq 'iTunes'})};\nif($desktop.Count -eq 0 -and $store.Count -eq 0){throw 'Install iTunes before preparing the iPod.'}\nif(!(Test-Path ($env:SystemRoot+'\\System32\\format.com'))){throw 'The Windows formatting tool is unavailable.'}\n";
                if (repair) script += "if(!(Test-Path ($env:SystemRoot+'\\System32\\bootsect.exe'))){throw 'The required repair tool is unavailable.'}";
                return PowerShellHost.Run(script, false);
            });
            if (result.Ok) return true;
            Log(result.Error); MessageBox.Show(CleanError(result), "Required software missing");
            return false;
        }

        private async Task ScanAsync()
        {
            target = null;
            // Clears the target first so a failed rescan can't leave the previous disk selected.
            FindControl<ModernButton>(pages[0], "ConnectNext").Enabled = false;
            SetStatus("Scanning connected disks...", blue);
            // Lists online, non-boot, non-system disks whose friendly name matches iPod.
            // ConvertTo-Json emits a bare object for one disk and an array for several, so both
            // shapes are handled below, and empty output means none were found.
            ScriptResult result = await Task.Run(delegate { return PowerShellHost.Run("$d=@(Get-Disk|?{!$_.IsBoot -and !$_.IsSystem -and !$_.IsOffline -and $_.FriendlyName -match '(?i)Apple.*iPod|iPod'}|select Number,FriendlyName,SerialNumber,Size,HealthStatus,PartitionStyle);$d|ConvertTo-Json -Compress", false); });
            if (!result.Ok) { target = null; deviceTitle.Text = "Disk scan was blocked"; deviceDetails.Text = CleanError(result); SetStatus("Unable to read the disk list.", red); return; }
            try
            {
                string json = result.Output.Trim();
                if (string.IsNullOrWhiteSpace(json)) throw new Exception("No eligible Apple iPod was found.");
                var serializer = new JavaScriptSerializer();
                // An array of any length other than one is rejected, so the app never picks among
                // several iPods.
                if (json.StartsWith("[")) { var many = serializer.Deserialize<List<DiskInfo>>(json); if (many.Count != 1) throw new Exception("More than one iPod was found. Disconnect all but one."); target = many[0]; }
                else target = serializer.Deserialize<DiskInfo>(json);
                // A serial is required because every later script re-identifies the disk by it.
                if (string.IsNullOrWhiteSpace(target.SerialNumber)) throw new Exception("The iPod has no usable device identifier. Contact support.");
                deviceTitle.Text = "Apple iPod found";
                deviceDetails.Text = string.Format("Disk {0}     {1}\r\n{2}\r\nSerial: {3}", target.Number, FormatBytes(target.Size), target.FriendlyName, target.SerialNumber.Trim());
                ModernButton next = FindControl<ModernButton>(pages[0], "ConnectNext"); if (next != null) next.Enabled = true;
                SetStatus("Safe target verified. Ready to continue.", green); Log("Detected iPod disk " + target.Number + ", serial " + target.SerialNumber.Trim());
            }
            catch (Exception ex) { target = null; deviceTitle.Text = "No unique iPod found"; deviceDetails.Text = ex.Message + "\r\nConnect the iPod in disk mode, then scan again."; SetStatus("Waiting for one eligible Apple iPod.", amber); }
        }

        private async Task PrepareAsync()
        {
            // Refused once a restore or repair is under way, so storage iTunes has already written
            // is never erased from here.
            if (target == null || repaired || restoreStarted) return;
            if (!await PreflightAsync(false)) return;
            // Button2 makes No the default, so pressing Enter cancels the erase.
            DialogResult answer = MessageBox.Show(string.Format("This permanently erases:\r\n\r\n{0}\r\nDisk {1}, {2}\r\nSerial: {3}\r\n\r\nContinue?", target.FriendlyName, target.Number, FormatBytes(target.Size), target.SerialNumber.Trim()), "Final erase confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (answer != DialogResult.Yes) return;
            // Recorded before any writes, so an interrupted preparation leaves a Preparing
            // checkpoint.
            SaveCheckpoint("Preparing");
            eraseButton.Enabled = false; SetStatus("Preparing FAT32 storage. Do not unplug the iPod...", amber);
            string serial = target.SerialNumber.Trim();
            // Literal braces are doubled because the script goes through string.Format, where {0},
            // {1} and {2} are the disk number, the quoted serial and the size. Assert-Target
            // re-reads the disk before each write and aborts if the serial, size, name or safety
            // flags changed. A lone partition at offset 0 covering at least 95 percent of the disk
            // is kept and only given a letter; on an 8,000,000,000-byte disk it must hold at least
            // 7,600,000,000 bytes. Otherwise all partitions are removed, the disk is cleared,
            // initialised as MBR if raw, and given one maximum-size partition.
            string script = string.Format(@"
$n={0};$serial={1};$size=[int64]{2};
$d=Get-Disk -Number $n;
if($d.FriendlyName -notmatch '(?i)Apple.*iPod|iPod' -or $d.SerialNumber.Trim() -ne $serial -or $d.Size -ne $size -or $d.IsBoot -or $d.IsSystem -or $d.IsOffline -or $d.IsReadOnly){{throw 'The iPod identity or safety check changed.'}}
function Assert-Target{{
 $current=Get-Disk -Number $n -ErrorAction Stop;
 if($current.SerialNumber.Trim() -ne $serial -or $current.Size -ne $size -or $current.FriendlyName -notmatch '(?i)iPod' -or $current.IsBoot -or $current.IsSystem -or $current.IsOffline -or $current.IsReadOnly){{throw 'The iPod changed. No further writes will be attempted.'}}
}}
Get-Process iTunes -ErrorAction SilentlyContinue|ForEach-Object{{
 if(!$_.CloseMainWindow() -or !$_.WaitForExit(10000)){{throw 'Close iTunes before preparing storage. No storage changes have been made.'}}
}};
$parts=@(Get-Partition -DiskNumber $n -ErrorAction SilentlyContinue);
$super=@($parts|?{{$_.Offset -eq 0 -and $_.Size -ge [int64]($size*0.95)}});
if($super.Count -eq 1){{
    $p=$super[0];
    if(!$p.DriveLetter -or [int][char]$p.DriveLetter -eq 0){{
        Assert-Target; Add-PartitionAccessPath -DiskNumber $n -PartitionNumber $p.PartitionNumber -AssignDriveLetter;
        $p=Get-Partition -DiskNumber $n -PartitionNumber $p.PartitionNumber;
    }}
}}else{{
    foreach($part in $parts){{Assert-Target;Remove-Partition -DiskNumber $n -PartitionNumber $part.PartitionNumber -Confirm:$false}}
    Assert-Target; Clear-Disk -Number $n -RemoveData -RemoveOEM -Confirm:$false;
    $c=Get-Disk -Number $n;
    if($c.PartitionStyle -eq 'RAW'){{Assert-Target;Initialize-Disk -Number $n -PartitionStyle MBR|Out-Null}}elseif($c.PartitionStyle -ne 'MBR'){{throw ('Unexpected partition style: '+$c.PartitionStyle)}}
    Assert-Target;$p=New-Partition -DiskNumber $n -UseMaximumSize -AssignDriveLetter;
}}
if(!$p.DriveLetter -or [int][char]$p.DriveLetter -eq 0){{throw 'Windows did not assign a drive letter for formatting.'}}
$drive=($p.DriveLetter+':');
Assert-Target;
$mapped=@(Get-Partition -DriveLetter $p.DriveLetter -ErrorAction Stop);
if($mapped.Count -ne 1 -or $mapped[0].DiskNumber -ne $n -or $mapped[0].Offset -ne $p.Offset){{throw 'The formatting drive mapping changed.'}}
$f=Start-Process -FilePath ($env:SystemRoot+'\System32\format.com') -ArgumentList @($drive,'/FS:FAT32','/Q','/A:32K','/V:IPOD','/X','/Y') -Wait -PassThru -WindowStyle Hidden;
if($f.ExitCode -ne 0){{throw ('FAT32 formatting failed: '+$f.ExitCode)}}
$sector=New-Object byte[] 512;$stream=$null;
try{{
    $physical='\\.\PhysicalDrive'+$n;
    $stream=[System.IO.File]::Open($physical,[System.IO.FileMode]::Open,[System.IO.FileAccess]::Read,[System.IO.FileShare]::ReadWrite);
    [void]$stream.Seek([int64]$p.Offset,[System.IO.SeekOrigin]::Begin);
    $read=$stream.Read($sector,0,$sector.Length);
}}finally{{if($null -ne $stream){{$stream.Dispose()}}}}
$fatMarker=[System.Text.Encoding]::ASCII.GetString($sector,82,8);
if($read -ne 512 -or $fatMarker -ne 'FAT32   ' -or $sector[510] -ne 0x55 -or $sector[511] -ne 0xAA){{throw 'The on-disk FAT32 verification did not pass.'}}
$bps=[BitConverter]::ToUInt16($sector,11);$spc=[int]$sector[13];
$reserved=[BitConverter]::ToUInt16($sector,14);$fats=[int]$sector[16];
$total=[BitConverter]::ToUInt32($sector,32);$fatSize=[BitConverter]::ToUInt32($sector,36);
$root=[BitConverter]::ToUInt32($sector,44);
if($bps -notin @(512,1024,2048,4096) -or $spc -lt 1 -or ($spc -band ($spc-1)) -ne 0 -or $reserved -lt 1 -or $fats -notin @(1,2) -or $fatSize -eq 0 -or $root -lt 2 -or [BitConverter]::ToUInt16($sector,17) -ne 0 -or [BitConverter]::ToUInt16($sector,22) -ne 0){{throw 'FAT32 geometry verification failed.'}}
$dataSectors=[int64]$total-$reserved-([int64]$fats*$fatSize);
$clusters=[Math]::Floor($dataSectors/$spc);
if($clusters -lt 65525 -or $clusters -ge 268435445 -or ([int64]$total*$bps) -gt [int64]$p.Size -or ([int64]$fatSize*$bps/4) -lt ($clusters+2) -or ($bps*$spc) -ne 32768){{throw 'FAT32 capacity or allocation verification failed.'}}
'OK|'+$p.DriveLetter+'|'+$p.Size+'|'+($bps*$spc)", target.Number, PowerShellHost.Quote(serial), target.Size);
            // Write scripts here and in RepairAsync pass true, while read-only checks pass false.
            // After format.com writes FAT32 with 32 KB clusters, the script reads the partition's
            // first sector and checks the boot sector: "FAT32   " at byte 82, the 0x55AA
            // signature, power-of-two sectors per cluster and a FAT32-range cluster count.
            // Example: 15,000,000 sectors of 512 bytes, 64 per cluster, 32 reserved and two
            // 1,832-sector FATs give 234,317 clusters, and the FAT holds 234,496 entries, enough
            // for them.
            ScriptResult result = await Task.Run(delegate { return PowerShellHost.Run(script, true); });
            // A good run ends with OK|letter|size|cluster bytes; anything else counts as failure
            // and leaves the Preparing checkpoint in place.
            if (!result.Ok || !result.Output.StartsWith("OK|"))
            {
                eraseButton.Enabled = true; SetStatus("Preparation stopped safely.", red); Log("Preparation failed: " + CleanError(result));
                MessageBox.Show(CleanError(result), "Preparation failed", MessageBoxButtons.OK, MessageBoxIcon.Error); return;
            }
            // Clearing the phrase also disables the erase button through its TextChanged handler.
            eraseConfirm.Text = ""; SetStatus("FAT32 preparation verified. Continue in iTunes.", green); Log("Storage preparation passed: " + result.Output);
            SaveCheckpoint("Prepared");
            if (recoveryMode) ShowPage(2);
            else ShowPrepared(false);
        }

        private async Task OpenITunesAsync(bool restart)
        {
            // Refused after the restore starts, so a restart can't interrupt an iTunes restore.
            if (restoreStarted || repaired) { SetStatus("Keep iTunes open while the restore is active.", amber); return; }
            // Prefers a desktop install and falls back to a Start menu app entry, which is
            // launched through its AppID.
            string script = "\n$paths=@(($env:ProgramFiles+'\\iTunes\\iTunes.exe'),(${env:ProgramFiles(x86)}+'\\iTunes\\iTunes.exe'));\n$path=$paths|Where-Object {Test-Path -LiteralPath $_}|Select-Object -First 1;\n$app=$null;if(!$path){$app=Get-StartApps|Where-Object {$_.Name -eq 'iTunes'}|Select-Object -First 1};\nif(!$path -and !$app){throw 'iTunes was not found. Install iTunes, then reopen this app.'};\n";
            if (restart)
            {
                DialogResult choice = MessageBox.Show("Close and reopen iTunes? Do this only when no restore or sync is running.", "Restart iTunes", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (choice != DialogResult.Yes) return;
                // A graceful close that fails or takes longer than 10 seconds aborts the restart
                // before anything is launched.
                script += "\nGet-Process iTunes -ErrorAction SilentlyContinue|ForEach-Object {\n if(!$_.CloseMainWindow()){throw 'Close iTunes yourself, then use Open iTunes.'};\n if(!$_.WaitForExit(10000)){throw 'iTunes is busy. Close it yourself when its work is finished.'}\n};\n";
            }
            // Polls every 400 ms for up to 12 seconds until an iTunes process appears.
            script += "\nif($path){Start-Process -FilePath $path}else{Start-Process explorer.exe -ArgumentList ('shell:AppsFolder\\'+$app.AppID)};\n$deadline=(Get-Date).AddSeconds(12);\ndo {Start-Sleep -Milliseconds 400;$running=@(Get-Process iTunes -ErrorAction SilentlyContinue)}while($running.Count -eq 0 -and (Get-Date)-lt $deadline);\nif($running.Count -eq 0){throw 'Open iTunes manually; Windows did not confirm it started.'};\n'OK'\n";
            ScriptResult result = await Task.Run(delegate { return PowerShellHost.Run(script, false); });
            Log("iTunes launch: " + result.Output + " " + result.Error);
            // Script failures are logged and shown in the status bar, not thrown.
            SetStatus(result.Ok ? "iTunes is open. Select your iPod there." : "Open iTunes manually. See the support log for details.", result.Ok ? blue : amber);
        }

        private async Task CheckRestoreAsync()
        {
            // Meaningful only in recovery mode before repair; busy or polling means another script
            // is already running.
            if (target == null || repaired || !recoveryMode || busy || polling) return;
            polling = true;
            try
            {
                // Stopped while the script runs so a slow check isn't overlapped by the next tick.
                restoreTimer.Stop();
                ScriptResult result = await Task.Run(delegate { return PowerShellHost.Run(DetectionScript(false), false); });
                if (result.Ok && result.Output.StartsWith("READY|"))
                {
                    // The reply is READY|letter|firmware size|data size, and only the letter is
                    // kept. On success the timer is left stopped, and repair waits for the user to
                    // confirm iTunes has finished.
                    string[] parts = result.Output.Split('|'); restoreDrive = parts.Length > 1 ? parts[1] : null;
                    restoreState.Text = "Restore layout detected on " + restoreDrive + ":  Firmware and healthy FAT32 data partitions are ready.";
                    restoreState.ForeColor = green; repairButton.Enabled = restoreFinished.Checked; SetStatus("iTunes restore layout detected. Do not unplug yet.", green);
                    Log("Restore layout ready: " + result.Output);
                }
                else
                {
                    repairButton.Enabled = false; restoreDrive = null;
                    restoreState.Text = "Waiting for an eligible restore layout. Keep the iPod connected."; restoreState.ForeColor = amber;
                    // Any reply other than READY restarts polling; an exception instead leaves the
                    // timer stopped until Check now is used.
                    restoreTimer.Start();
                }
            }
            catch (Exception ex) { repairButton.Enabled = false; Log(ex.ToString()); SetStatus("Storage check could not finish. Try Check now.", amber); }
            finally { polling = false; }
        }

        private async Task RepairAsync()
        {
            // Needs recovery mode, a known data drive, the ticked finished box and no earlier
            // repair, then a preflight and a Yes/No confirmation.
            if (target == null || string.IsNullOrEmpty(restoreDrive) || !recoveryMode || !restoreFinished.Checked || repaired) return;
            if (!await PreflightAsync(true)) return;
            restoreTimer.Stop(); repairButton.Enabled = false;
            DialogResult answer = MessageBox.Show("Has iTunes finished restoring? Continue only after its restore progress has finished. This applies the adapter workaround.", "Finish repair", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes) return;
            // restoreStarted is set before any write so Back and iTunes restarts stay locked even
            // if the repair fails.
            restoreStarted = true; SaveCheckpoint("Repairing"); SetStatus("Applying the adapter repair. Keep the iPod connected...", amber);
            // The detection script is inserted as {0}, so the repair reuses its identity check and
            // its $disk, $data and $ready variables. It confirms the letter still maps to the data
            // partition, runs bootsect /nt60 with /mbr /force against that volume, then rechecks
            // disk health and the data partition size.
            string script = string.Format(@"
{0}
if($ready -ne $true){{throw 'The restored two-partition layout is no longer ready.'}}
$drive=[string]$data.DriveLetter;$dataPartitionNumber=$data.PartitionNumber;
$mapped=@(Get-Partition -DriveLetter $drive -ErrorAction Stop);
if($mapped.Count -ne 1 -or $mapped[0].DiskNumber -ne $disk.Number -or $mapped[0].Offset -ne $data.Offset){{throw 'The repair drive mapping changed.'}}
$b=Start-Process -FilePath ($env:SystemRoot+'\System32\bootsect.exe') -ArgumentList @('/nt60',($drive+':'),'/mbr','/force') -Wait -PassThru -WindowStyle Hidden;
if($b.ExitCode -ne 0){{throw ('MBR repair failed: '+$b.ExitCode)}}
$d=Get-Disk -Number $disk.Number;$postPartition=Get-Partition -DiskNumber $disk.Number -PartitionNumber $dataPartitionNumber -ErrorAction Stop;
if($d.HealthStatus -ne 'Healthy' -or $postPartition.Size -le 1GB){{throw 'Post-repair disk check failed.'}}
$pnp=(Get-CimInstance Win32_DiskDrive|?{{$_.Index -eq $disk.Number}}|select -First 1 -ExpandProperty PNPDeviceID);
'OK|'+$drive+'|'+$pnp", DetectionCore(), target.Number, PowerShellHost.Quote(target.SerialNumber.Trim()), target.Size);
            ScriptResult result = await Task.Run(delegate { return PowerShellHost.Run(script, true); });
            // Only the last non-empty output line is tested, so earlier output lines don't affect
            // the result.
            string last = result.Output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
            // On failure the button is re-enabled for another attempt, while restoreStarted stays
            // set.
            if (!result.Ok || !last.StartsWith("OK|")) { repairButton.Enabled = true; SetStatus("Repair did not complete. Keep the iPod connected.", red); MessageBox.Show(CleanError(result), "Repair failed", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            // The letter comes from the OK reply, which is the volume the script passed to
            // bootsect.
            repaired = true; restoreDrive = last.Split('|')[1]; SaveCheckpoint("RepairSucceeded");
            await EjectAsync();
        }

        private async Task EjectAsync()
        {
            // Reached after a fresh repair or a resumed one; both paths end on the repair page.
            if (target == null || !repaired || !recoveryMode) return;
            finalTimer.Stop(); retryEject.Visible = false; SetStatus("Ejecting the iPod in Windows...", amber);
            Tuple<bool, string> outcome;
            // An exception from the eject attempt becomes a failed outcome so the page still
            // updates.
            try { outcome = await TryEjectDataVolumeAsync(restoreDrive); }
            catch (Exception ex) { outcome = Tuple.Create(false, ex.Message); }
            if (outcome.Item1)
            {
                finalHero.Text = "IPOD EJECTED\r\nUNPLUG THE IPOD NOW"; finalState.Text = "Wait for OK to disconnect. Unplug, let the iPod reboot, then reconnect and click below."; finalHero.ForeColor = green;
                SetStatus("Eject complete. Check the iPod screen, then disconnect.", green);
            }
            else
            {
                finalHero.Text = "REPAIR COMPLETE\r\nEJECT THE IPOD IN WINDOWS"; finalState.Text = "Eject " + restoreDrive + ": in This PC. Wait for OK to disconnect, unplug, reboot, then reconnect."; finalHero.ForeColor = amber;
                SetStatus("Automatic eject was not confirmed. Use Eject in This PC.", amber);
            }
            // Retry eject appears only after a failure, and reconnect is enabled either way so the
            // final check can proceed.
            retryEject.Visible = !outcome.Item1;
            Log("Explorer eject: " + outcome.Item2);
            ShowPage(3);
            reconnectButton.Enabled = true;
        }

        private async Task<Tuple<bool, string>> TryEjectDataVolumeAsync(string expectedDrive)
        {
            if (target == null) return Tuple.Create(false, "No verified iPod target is available.");
            // Returns a success flag and message rather than throwing; the letter must be a single
            // letter.
            if (string.IsNullOrWhiteSpace(expectedDrive) || expectedDrive.Length != 1 || !char.IsLetter(expectedDrive[0]))
                return Tuple.Create(false, "The verified iPod data drive letter is unavailable.");
            // The script re-verifies disk identity and that a partition over 1 GB still holds the
            // letter, then runs the Explorer Eject verb matched by display name with the &
            // accelerator removed. Every 400 ms for 12 seconds it checks whether Windows still
            // lists a logical disk for the letter or its root folder. The doubled quotes produce a
            // WMI filter such as DeviceID='E:'.
            string script = string.Format(@"
$number={0};$serial={1};$size=[int64]{2};$drive={3};
$disk=Get-Disk -Number $number;
if($disk.FriendlyName -notmatch '(?i)Apple.*iPod|iPod' -or $disk.SerialNumber.Trim() -ne $serial -or $disk.Size -ne $size -or $disk.IsBoot -or $disk.IsSystem){{throw 'The iPod identity changed.'}}
$data=@(Get-Partition -DiskNumber $number -ErrorAction Stop|?{{$_.Size -gt 1GB -and [string]$_.DriveLetter -eq $drive}}|select -First 1);
if($data.Count -ne 1){{throw 'The verified iPod data drive is no longer mounted.'}}
$root=($drive+':\');
$shell=New-Object -ComObject Shell.Application;
$item=$shell.Namespace(17).ParseName($drive+':');
if($null -eq $item){{throw ('Windows Explorer could not find '+$drive+':')}}
$ejectVerb=@($item.Verbs()|?{{$_.Name.Replace('&','').Trim() -eq 'Eject'}}|select -First 1);
if($ejectVerb.Count -ne 1){{throw ('Windows does not offer Eject for '+$drive+':')}}
$ejectVerb[0].DoIt();
$deadline=(Get-Date).AddSeconds(12);$released=$false;
do{{
    Start-Sleep -Milliseconds 400;$logical=@();
    $logical=@(Get-CimInstance Win32_LogicalDisk -Filter (""DeviceID='""+$drive+"":'"") -ErrorAction Stop);
    $released=($logical.Count -eq 0 -and ![System.IO.Directory]::Exists($root));
}}while(!$released -and (Get-Date)-lt $deadline);
if(!$released){{throw ('Windows Explorer did not release '+$drive+': within 12 seconds.')}}
'OK|'+$drive", target.Number, PowerShellHost.Quote(target.SerialNumber.Trim()), target.Size,
    PowerShellHost.Quote(expectedDrive.Substring(0, 1).ToUpperInvariant()));
            ScriptResult result = await Task.Run(delegate { return PowerShellHost.Run(script, false); });
            if (result.Ok && result.Output.StartsWith("OK|")) return Tuple.Create(true, "Windows Explorer sent Eject and the data drive disappeared.");
            return Tuple.Create(false, CleanError(result));
        }

        private async Task CheckFinalAsync()
        {
            // Polling only counts after the user confirms the unplug, so storage seen before the
            // reboot can't complete the wizard.
            if (!repaired || target == null || !disconnectedAfterRepair || busy || polling) return;
            polling = true;
            try
            {
                finalTimer.Stop();
                // The quoted serial is built on the UI thread and captured by the background
                // delegate.
                string targetToken = PowerShellHost.Quote(target.SerialNumber.Trim());
                ScriptResult result = await Task.Run(delegate
                {
                    // Searches all disks by serial rather than reusing target.Number, so the iPod
                    // still matches if Windows numbers it differently after reconnecting. COMPLETE
                    // requires a healthy FAT32 partition over 1 GB with the iPod_Control Device,
                    // iTunes and Music folders; otherwise the reply is ABSENT or CONNECTED.
                    string script = string.Format(@"
$d=@(Get-Disk -ErrorAction SilentlyContinue|?{{$_.FriendlyName -match '(?i)Apple.*iPod|iPod' -and $_.SerialNumber.Trim() -eq {0}}}|select -First 1);
if($d.Count -eq 0){{'ABSENT';exit 0}}
$complete=$false;$drive='';
foreach($p in @(Get-Partition -DiskNumber $d[0].Number -ErrorAction SilentlyContinue)){{if(!$p.DriveLetter -or $p.Size -le 1GB){{continue}};$v=Get-Volume -DriveLetter $p.DriveLetter -ErrorAction SilentlyContinue|select -First 1;$r=($p.DriveLetter+':\');$folders=(Test-Path ($r+'iPod_Control\Device')) -and (Test-Path ($r+'iPod_Control\iTunes')) -and (Test-Path ($r+'iPod_Control\Music'));if($v.FileSystem -eq 'FAT32' -and $v.HealthStatus -eq 'Healthy' -and $folders){{$complete=$true;$drive=$p.DriveLetter;break}}}}
if($complete){{'COMPLETE|'+$drive}}else{{'CONNECTED'}}", targetToken);
                    return PowerShellHost.Run(script, false);
                });
                if (result.Ok && result.Output == "ABSENT")
                {
                    finalHero.Text = "WAITING FOR YOUR IPOD"; finalState.Text = "Reconnect the cable after the iPod finishes restarting."; finalState.ForeColor = amber;
                    SetStatus("Waiting for the iPod to appear in Windows...", amber);
                }
                else if (result.Ok && result.Output.StartsWith("COMPLETE|") && disconnectedAfterRepair)
                {
                    finalTimer.Stop(); SetStatus("Storage checks passed. Finish setup and test playback in iTunes.", green);
                    SaveCheckpoint("Checked");
                    Log("Final reconnect and system-folder verification passed: " + result.Output); ShowPage(4);
                    return;
                }
                else
                {
                    if (result.Ok) { finalHero.Text = "CHECKING YOUR IPOD"; finalState.Text = "The iPod is connected. Waiting for its restored files to become available."; finalState.ForeColor = amber; SetStatus("Connected; checking restored files...", amber); }
                    else { finalState.Text = "Windows could not read the iPod yet. Keep it connected."; SetStatus("Waiting for a successful storage check...", amber); }
                }
                // Restarted after every outcome except COMPLETE, so the page keeps polling every
                // two seconds.
                finalTimer.Start();
            }
            catch (Exception ex) { Log(ex.ToString()); SetStatus("Could not check the returned storage. Keep the iPod connected.", amber); finalTimer.Start(); }
            finally { polling = false; }
        }

        /// <summary>
        /// Appends a READY line with drive letter, firmware size and data size, or WAITING, to the
        /// shared detection prefix.
        /// </summary>
        private string DetectionScript(bool emitOnly) { return DetectionCore() + "if($ready){'READY|'+$data.DriveLetter+'|'+$firmware[0].Size+'|'+$data.Size}else{'WAITING'}"; }
        private string DetectionCore()
        {
            // Aborts if the disk at the target number no longer matches the serial, size and name,
            // or has become a boot or system disk. Firmware is the first partition of 16–128 MB,
            // so an 80 MB one qualifies. Data is the first lettered partition over 1 GB with a
            // healthy FAT32 volume, and $ready needs both. Callers append code that reads $disk,
            // $parts, $firmware, $data and $ready, so renaming these breaks those scripts.
            return string.Format(@"
$disk=Get-Disk -Number {0};
if($disk.FriendlyName -notmatch '(?i)Apple.*iPod|iPod' -or $disk.SerialNumber.Trim() -ne {1} -or $disk.Size -ne [int64]{2} -or $disk.IsBoot -or $disk.IsSystem){{throw 'The iPod identity changed.'}}
$parts=@(Get-Partition -DiskNumber $disk.Number -ErrorAction SilentlyContinue);
$firmware=@($parts|?{{$_.Size -ge 16MB -and $_.Size -le 128MB}}|select -First 1);
$data=$null;$allVolumes=@(Get-Volume -ErrorAction Stop);
foreach($p in $parts){{if(!$p.DriveLetter -or $p.Size -le 1GB){{continue}};$v=$allVolumes|?{{$_.DriveLetter -eq $p.DriveLetter}}|select -First 1;if($v.FileSystem -eq 'FAT32' -and $v.HealthStatus -eq 'Healthy'){{$data=$p;break}}}}
$ready=($firmware.Count -eq 1 -and $null -ne $data);
", target.Number, PowerShellHost.Quote(target.SerialNumber.Trim()), target.Size);
        }
        private string CleanError(ScriptResult result)
        {
            // Uses the error text, else the output, else a default message.
            string message = !string.IsNullOrWhiteSpace(result.Error) ? result.Error : result.Output; if (string.IsNullOrWhiteSpace(message)) message = "The operation did not complete.";
            // PowerShell CLIXML error streams are parsed down to the first S element tagged Error,
            // and its _xHHHH_ escapes are decoded, so _x000D__x000A_ becomes a line break. Parse
            // failures fall back to the raw text.
            if (message.TrimStart().StartsWith("#< CLIXML", StringComparison.OrdinalIgnoreCase))
                try { int xmlStart = message.IndexOf('<', message.IndexOf("CLIXML", StringComparison.OrdinalIgnoreCase) + 6); if (xmlStart >= 0) { var xml = new System.Xml.XmlDocument(); xml.LoadXml(message.Substring(xmlStart)); var node = xml.SelectSingleNode("//*[local-name()='S' and @S='Error']"); if (node != null) message = Regex.Replace(node.InnerText, "_x([0-9A-Fa-f]{4})_", delegate (Match match) { return ((char)Convert.ToInt32(match.Groups[1].Value, 16)).ToString(); }); } } catch { }
            // Returns the first non-empty line that isn't the CLIXML header.
            foreach (string line in message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) { string trimmed = line.Trim(); if (trimmed.Length > 0 && !trimmed.StartsWith("#< CLIXML", StringComparison.OrdinalIgnoreCase)) return trimmed; }
            return message;
        }
        /// <summary>
        /// Divides by 2^30 and rounds to two decimals, so 8,011,120,640 bytes shows as 7.46 GB;
        /// separators follow the current culture.
        /// </summary>
        private static string FormatBytes(long bytes) { return (bytes / 1073741824.0).ToString("N2") + " GB"; }
        private static T FindControl<T>(Control root, string name) where T : Control
        {
            // Depth-first search of the control tree that returns the first control with that name
            // and type, or null.
            foreach (Control child in root.Controls) { if (child.Name == name && child is T) return (T)child; var nested = FindControl<T>(child, name); if (nested != null) return nested; }
            return null;
        }
    }
}
