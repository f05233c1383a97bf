/*
 * Drives the app through scanning, preparing, inspecting and repairing against a simulated machine
 * that the ipod stub changes with attach, unplug, plug and restore. Results are checked through
 * page numbers, private labels, the checkpoint JSON and the first bytes of the simulated disk
 * image.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace IPodFlashRestore.Tests
{
    public class StorageTests
    {
        /// <summary>
        /// The resume test writes this serial into its seeded checkpoint so that it matches the
        /// attached iPod.
        /// </summary>
        private const string Serial = "000A27001B2C3D4E";

        [Fact]
        public void ScanSelectsOnlyOneOnlineIPodWithASerial()
        {
            using (App app = new App())
            {
                app.Click("Prepare new storage");
                app.Idle();
                // The sequence covers zero, one and two iPods, then one with an empty serial.
                Assert.True(app.Shows("No unique iPod found"));
                Assert.StartsWith("No eligible Apple iPod was found.", app.Field<Label>("deviceDetails").Text);

                app.Ipod("attach", "-Serial", Serial);
                app.Click("Scan again");
                app.Idle();
                Assert.True(app.Shows("Apple iPod found"));
                Assert.Equal("Disk 1     4.00 GB\r\nApple iPod USB Device\r\nSerial: " + Serial, app.Field<Label>("deviceDetails").Text);
                Assert.True(app.On(() => app.Find("Use this iPod").Enabled));

                app.Ipod("attach", "-Serial", "000A270099999999");
                app.Click("Scan again");
                app.Idle();
                Assert.StartsWith("More than one iPod was found.", app.Field<Label>("deviceDetails").Text);
                Assert.False(app.On(() => app.Find("Use this iPod").Enabled));

                // Both attached iPods are removed before a single one is attached with an empty
                // serial, written as "''".
                app.Ipod("unplug");
                app.Ipod("unplug");
                app.Ipod("attach", "-Serial", "''");
                app.Click("Scan again");
                app.Idle();
                Assert.StartsWith("The iPod has no usable device identifier.", app.Field<Label>("deviceDetails").Text);
            }
        }

        [Fact]
        public void EraseAndPrepareFormatsABlankIPodAfterBothConfirmations()
        {
            using (App app = new App())
            {
                app.Ipod("attach", "-Serial", Serial);
                app.Click("Prepare new storage");
                app.Click("Use this iPod");
                app.Until(() => app.Page == 1);
                // A trailing space keeps the phrase from matching, so the button stays disabled
                // until the text is exact.
                app.Type("ERASE IPOD ");
                Assert.False(app.On(() => app.Find("Erase and prepare").Enabled));
                app.Type("ERASE IPOD");
                // With SystemRoot pointed at the test folder, the first attempt ends in a message
                // box answered with OK and the page stays 1; the variable is cleared before the
                // second attempt, which is confirmed with Yes.
                System.Environment.SetEnvironmentVariable("SystemRoot", app.Folder);
                app.Click("Erase and prepare");
                app.Answer("OK");
                System.Environment.SetEnvironmentVariable("SystemRoot", null);
                app.Idle();
                Assert.Equal(1, app.Page);
                app.Click("Erase and prepare");
                app.Answer("Yes");
                app.Idle();
                // Page 6 shows the result, and the checkpoint records the Prepared phase.
                Assert.Equal(6, app.Page);
                Assert.True(app.Shows("STORAGE PREPARED"));
                Assert.Contains("\"Phase\":\"Prepared\"", File.ReadAllText(app.CheckpointPath));
            }
        }

        [Fact]
        public void InspectKeepsExistingStorageInPrepareMode()
        {
            using (App app = new App())
            {
                app.Ipod("attach", "-Serial", Serial);
                // After restore the disk already has a layout, so inspection goes straight to page
                // 6 instead of the erase page.
                app.Ipod("restore");
                app.Click("Prepare new storage");
                app.Click("Use this iPod");
                app.Until(() => app.Page == 6);
                Assert.True(app.Shows("STORAGE ALREADY FORMATTED"));
            }
        }

        [Fact]
        public void InspectStopsWhenTheSerialOfTheDiskChanged()
        {
            using (App app = new App())
            {
                app.Ipod("attach", "-Serial", Serial);
                app.Click("Fix a restore loop");
                app.Idle();
                // The serial changes between the scan and "Use this iPod", so inspection fails,
                // the error box is answered, and the app returns to page 0 with the identity
                // message logged.
                app.Ipod("unplug");
                app.Ipod("attach", "-Serial", "000A270099999999");
                app.Click("Use this iPod");
                app.Answer("OK");
                app.Idle();
                Assert.Equal(0, app.Page);
                Assert.Equal("The operation could not finish. Keep the iPod connected; save the support log.", app.Status);
                Assert.Contains("The iPod identity changed.", app.LogOfThisRun);
            }
        }

        [Fact]
        public void RepairAfterTheRestoreWritesBootCodeAndTheReconnectCheckPasses()
        {
            using (App app = new App())
            {
                app.Ipod("attach", "-Serial", Serial);
                app.Click("Fix a restore loop");
                app.Click("Use this iPod");
                app.Until(() => app.Page == 7);
                Assert.StartsWith("No eligible restored layout was found.", app.Field<Label>("inspectionText").Text);
                app.Click("Continue to iTunes");
                app.Click("I started the restore");
                // The restore is simulated only after the user step, and the app's polling picks
                // up the new layout on D:.
                app.Ipod("restore");
                app.Until(() => app.Field<Label>("restoreState").Text.StartsWith("Restore layout detected on D:"));
                // Finish stays disabled until the progress control is clicked.
                Assert.False(app.On(() => app.Find("Finish repair").Enabled));
                app.Click("iTunes restore progress has finished");
                app.Click("Finish repair");
                app.Answer("Yes");
                app.Until(() => app.Page == 3);
                app.Idle();
                Assert.Contains("\"Phase\":\"RepairSucceeded\"", File.ReadAllText(app.CheckpointPath));
                // The first two bytes of the simulated physical disk must hold these values after
                // the repair.
                Assert.Equal(new byte[] { 0xEB, 0xFE }, BootCode(app));
                Assert.True(app.Shows("IPOD EJECTED\r\nUNPLUG THE IPOD NOW"));
                // The D:\ entry in the stub state is gone after the eject.
                Assert.False(Directory.Exists(Path.Combine(app.Folder, "state", "D:\\")));

                app.Click("I unplugged and reconnected");
                // Unplugging shows the waiting screen, and plugging back in moves to page 4 and
                // the Checked phase.
                app.Ipod("unplug");
                app.Until(() => app.Shows("WAITING FOR YOUR IPOD"));
                app.Ipod("plug");
                app.Until(() => app.Page == 4);
                Assert.Contains("\"Phase\":\"Checked\"", File.ReadAllText(app.CheckpointPath));
            }
        }

        [Fact]
        public void ResumeEjectAfterASavedRepairDoesNotRepairAgain()
        {
            using (App app = new App())
            {
                app.Ipod("attach", "-Serial", Serial);
                app.Ipod("restore");
                Directory.CreateDirectory(Path.GetDirectoryName(app.CheckpointPath));
                // The seeded size of 4294967296 bytes is 4 × 1024³, which the scan shows as "4.00
                // GB".
                File.WriteAllText(app.CheckpointPath, "{\"Serial\":\"" + Serial + "\",\"Size\":\"4294967296\",\"Phase\":\"RepairSucceeded\",\"Version\":\"1.1.4\"}");
                app.Click("Fix a restore loop");
                app.Click("Use this iPod");
                app.Until(() => app.Page == 7);
                Assert.StartsWith("A successful repair was saved for this iPod", app.Field<Label>("inspectionText").Text);
                // The SysInfo file stays open during Resume eject, and the app then shows the
                // eject-in-Windows message; Retry eject is clicked after the handle has been
                // closed.
                using (File.Create(Path.Combine(app.Folder, "state", "volumes", "1-2", "iPod_Control", "Device", "SysInfo")))
                {
                    app.Click("Resume eject");
                    app.Until(() => app.Page == 3);
                    app.Idle();
                    Assert.True(app.Shows("REPAIR COMPLETE\r\nEJECT THE IPOD IN WINDOWS"));
                }
                app.Click("Retry eject");
                app.Idle();
                Assert.True(app.Shows("IPOD EJECTED\r\nUNPLUG THE IPOD NOW"));
                Assert.False(app.Shows("Retry eject"));
                // The disk's first two bytes stay zero, showing that resuming from the saved phase
                // wrote no repair.
                Assert.Equal(new byte[2], BootCode(app));
            }
        }

        [Fact]
        public void OpenAndRestartITunesStartTheStoreApp()
        {
            using (App app = new App())
            {
                app.Ipod("attach");
                app.Click("Fix a restore loop");
                app.Click("Use this iPod");
                app.Click("Continue to iTunes");
                app.Click("Open iTunes");
                app.Idle();
                Assert.Equal("iTunes is open. Select your iPod there.", app.Status);
                // Single asserts exactly one iTunes process; after the restart its process id must
                // differ.
                int first = App.ITunes().Single();
                app.Click("Restart iTunes");
                app.Answer("Yes");
                app.Idle();
                Assert.Equal("iTunes is open. Select your iPod there.", app.Status);
                Assert.NotEqual(first, App.ITunes().Single());
            }
        }

        private static byte[] BootCode(App app)
        {
            byte[] code = new byte[2];
            // The stub keeps the disk image in a state file named after the device path.
            using (FileStream image = File.OpenRead(Path.Combine(app.Folder, "state", "\\\\.\\PhysicalDrive1"))) image.Read(code, 0, 2);
            return code;
        }
    }
}
