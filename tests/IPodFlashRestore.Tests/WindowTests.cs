/*
 * Covers the start page, preview mode, Back navigation, saving the support log and closing the
 * window.
 */
using System.IO;
using Xunit;

namespace IPodFlashRestore.Tests
{
    public class WindowTests
    {
        [Fact]
        public void StartOpensTheChoicePage()
        {
            using (App app = new App())
            {
                Assert.Equal(5, app.Page);
                Assert.True(app.Shows("Get your flash-modded iPod ready"));
                Assert.Equal("Ready to scan for an iPod.", app.Status);
            }
        }

        [Fact]
        public void PreviewShowsThePageWithoutWritingLogOrCheckpoint()
        {
            // "--preview 3" opens page 3 directly, and nothing is appended to the log and no
            // checkpoint is written.
            using (App app = new App("--preview", "3"))
            {
                Assert.Equal(3, app.Page);
                Assert.True(app.Shows("Repair, unplug, and reboot"));
                Assert.True(app.Shows("IPOD EJECTED\r\nUNPLUG THE IPOD NOW"));
                Assert.False(File.Exists(app.CheckpointPath));
                Assert.Equal("", app.LogOfThisRun);
            }
        }

        [Fact]
        public void BackStepsBackUntilARestoreHasStarted()
        {
            using (App app = new App())
            {
                app.Ipod("attach");
                app.Click("Prepare new storage");
                app.Click("Use this iPod");
                app.Until(() => app.Page == 1);
                app.Click("Back");
                Assert.Equal(0, app.Page);
                app.Click("Back");
                Assert.Equal(5, app.Page);

                app.Click("Fix a restore loop");
                app.Click("Use this iPod");
                app.Until(() => app.Page == 7);
                // Back from the erase choice and from the iTunes page returns to page 7, and
                // another Back returns to page 0.
                app.Click("Erase and start over...");
                app.Click("Back");
                Assert.Equal(7, app.Page);
                app.Click("Continue to iTunes");
                app.Click("Back");
                Assert.Equal(7, app.Page);
                app.Click("Back");
                Assert.Equal(0, app.Page);

                app.Click("Use this iPod");
                app.Until(() => app.Page == 7);
                app.Click("Continue to iTunes");
                app.Click("I started the restore");
                // Once the restore has been started, Back only goes to page 2 and no further.
                app.Click("Back");
                Assert.Equal(2, app.Page);
            }
        }

        [Fact]
        public void SaveSupportLogCopiesTheLogOfThisRun()
        {
            using (App app = new App())
            {
                string saved = Path.Combine(app.Folder, "support.txt");
                app.Click("Help / Save support log");
                app.Answer("Save", saved);
                app.Until(() => File.Exists(saved), false);
                Assert.Contains("Started version 1.1.4.", app.LogOfThisRun);
                // The saved file is the whole log file, not only this run's part.
                Assert.Equal(File.ReadAllText(App.LogPath), File.ReadAllText(saved));
            }
        }

        [Fact]
        public void ClosingIsRefusedWhileAnOperationRunsAndFinishCloses()
        {
            using (App app = new App())
            {
                app.Click("Prepare new storage");
                // Close is posted while the scan runs; the window stays open and the status
                // explains why.
                app.Do(app.Form.Close);
                app.Until(() => app.Status == "An operation is running. Keep this app and the iPod connected.");
                Assert.False(app.On(() => app.Form.IsDisposed));
            }
            // Finish in preview mode closes the form, so Dispose returns early after killing any
            // iTunes processes.
            using (App app = new App("--preview", "6"))
            {
                app.Click("Finish");
                app.Until(() => app.Form.IsDisposed, false);
            }
        }
    }
}
