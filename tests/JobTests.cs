/*
 * Exercises the upgrade utility's form end to end through a Box harness. Each test builds a Box
 * from a semicolon-separated key=value description of a simulated converter (mode, vid, pid, name,
 * version, driver, idcode, checksum, eye, autoring), sometimes with a folder holding its own
 * Upgrade.xml. It then drives the job with Pass or PassUntil, presses keys and buttons, and checks
 * Output, the device label, named controls and members read with Get. Writing through the Box
 * indexer changes the simulated converter between passes, so a test can unplug it, switch its mode
 * or change its version while the job runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MCAPUtil.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Gives each test a fresh, uniquely named folder under the temp path, so a test can write
        /// its own Upgrade.xml without touching the copy in the run folder.
        /// </summary>
        static string TempFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        [Fact]
        public void StartLoadsThePackageAndReportsARejectedEntry()
        {
            string folder = TempFolder();
            // Entry A carries every attribute. Entry B has only profile, vid and id. Only A
            // reaches the MCAP type combo, and B is reported as a skipped entry.
            File.WriteAllText(Path.Combine(folder, "Upgrade.xml"),
                "<package version=\"3.1\" useDfuUtil=\"1\">" +
                "<mcap profile=\"A\" vid=\"0x14E3\" pid=\"0x0706\" id=\"A1\" name=\"A\" LPC3131=\"a.bin\" A3P060=\"\" A3PN060=\"\"/>" +
                "<mcap profile=\"B\" vid=\"0x14E3\" id=\"B1\"/></package>");
            using (var box = new Box("mode=absent", folder)) {
                Assert.Equal("Upgrade Version: 3.1", box.Get<Label>("TextUpgradeVersion").Text);
                Assert.Equal(new object[] { "A" }, box.Get<ComboBox>("ComboMcapType").Items.Cast<object>());
                Assert.Contains("Upgrade package entry skipped", box.Output);
                // The package's useDfuUtil="1" attribute is read into the field of the same name
                // at start-up.
                Assert.Equal(1, box.Get<int>("useDfuUtil"));
            }
            // With no usable entry no profile is known: a box in its bootloader and Get Stats still run.
            File.WriteAllText(Path.Combine(folder, "Upgrade.xml"), "<package version=\"3.1\"><mcap profile=\"B\"/></package>");
            using (var box = new Box("mode=bootloader; driver=2", folder)) {
                box.Pass();
                Assert.Contains("MCAP type not known", box.Output);
                box.Get<Button>("ButtonDiag").PerformClick();
                Assert.Contains("Status Information", box.Output);
            }
        }

        [Fact]
        public void FindsTheBoxAndSearchesAgainWhenItGoes()
        {
            using (var box = new Box("mode=absent")) {
                box.Pass();
                Assert.Equal("No device found", box.Device);
                // These settings make the next pass find an application-mode E200. The device
                // label shows the version with its fixed spacing, and the combo switches to the
                // E200 Converter profile.
                box["mode"] = "application";
                box["vid"] = "14E3";
                box["pid"] = "0706";
                box["name"] = "E200 USB Converter";
                box["version"] = "2.05";
                box.Pass();
                Assert.Equal("E200 Version:      2.05", box.Device);
                Assert.Contains("E200 Version:      2.05", box.Output);
                Assert.Equal("E200 Converter", box.Get<ComboBox>("ComboMcapType").SelectedItem);
                box["mode"] = "absent";
                box.Pass();
                Assert.Equal("No device found", box.Device);
                box["mode"] = "application";
                box["version"] = "2.04";
                // The second detection is awaited with PassUntil rather than a single Pass, and
                // must report the new version 2.04.
                box.PassUntil("E200 Version:      2.04");
            }
        }

        [Fact]
        public void ReportsABoxOfAnotherPackageAndOneThatDoesNotAnswer()
        {
            // The converter name is not in the package, so the job reports a wrong package and
            // leaves the converter in application mode.
            using (var box = new Box(Box.App("1.00", "X9 USB Converter"))) {
                box.Pass();
                Assert.Contains("Wrong upgrade package", box.Output);
                Assert.Equal("application", box["mode"]);
            }
            // An empty version simulates a converter that does not answer. The label is sampled at
            // every text change because "Waiting for response..." is only shown in passing.
            using (var box = new Box(Box.App(""))) {
                var labels = new System.Collections.Generic.List<string>();
                box.Get<Label>("DeviceLabel").TextChanged += (s, e) => labels.Add(box.Device);
                box.Pass();
                Assert.Contains("\r\nWaiting for response...", labels);
            }
        }

        [Fact]
        public void UpToDateBoxIsNotProgrammed()
        {
            // Version 2.05 matches the package, so after two passes the job says no upgrade is
            // needed and never installs drivers.
            using (var box = new Box(Box.App("2.05"))) {
                box.Pass();
                box.Pass();
                Assert.Contains("No Upgrade Required", box.Output);
                Assert.DoesNotContain("Installing Drivers", box.Output);
                Assert.Equal("application", box["mode"]);
            }
        }

        [Fact]
        public void UpgradesTheProcessorFirmwareThroughDfuapp()
        {
            // Replacing the App string's driver=2 with driver=0 brings in the driver install step
            // that opens the expected sequence.
            using (var box = new Box(Box.App("1.00").Replace("driver=2", "driver=0"))) {
                box.PassUntil("Upgrade Complete");
                string output = box.Output;
                string[] steps = { "Installing Drivers...", "Starting the upgrade in: 5..", "MCAP in programming mode",
                    "Downloading E300 Converter Upgrade", "#", "Performing Upgrade...", "E300 Version:      2.05", "Upgrade Complete" };
                // Each step must first appear after the step before it. A missing step gives
                // IndexOf -1, which fails the pair where it follows a step that is present. The
                // lone "#" matches the first progress mark.
                for (int i = 1; i < steps.Length; i++)
                    Assert.True(output.IndexOf(steps[i - 1]) < output.IndexOf(steps[i]), steps[i] + " out of order in:\n" + output);
                Assert.Equal("2.05", box["version"]);
                Assert.Equal("application", box["mode"]);
            }
        }

        [Fact]
        public void RetriesADownloadThatCannotReachTheBoxThreeTimes()
        {
            using (var box = new Box("mode=bootloader; driver=2")) {
                box.Key(Keys.Control | Keys.M);
                // Once "Downloading" appears in the output, the converter is unplugged, so every
                // load attempt fails.
                box.When("Downloading", () => box["mode"] = "absent");
                box.PassUntil("Error with upgrade package");
                // Splitting yields one more piece than there are matches, so three "Loading File"
                // lines give four pieces and a count of 3.
                Assert.Equal(3, box.Output.Split(new[] { "Loading File: E300.bin" }, StringSplitOptions.None).Length - 1);
            }
        }

        [Fact]
        public void AToolThatCannotStartStopsUntilBootIsPressed()
        {
            string folder = TempFolder();
            File.Copy(Path.Combine(Box.RunFolder, "Upgrade.xml"), Path.Combine(folder, "Upgrade.xml"));
            // The forced useDfuUtil=1 and driver=3 lead the job to report an error with the
            // upgrade package. One more pass then leaves the device label asking for a restart.
            using (var box = new Box("mode=bootloader; driver=3", folder)) {
                box.Set("useDfuUtil", 1);
                box.Pass();
                Assert.Contains("Error with upgrade package", box.Output);
                box.Pass();
                Assert.Equal("Error occurred, please restart.", box.Device);
                // Ctrl+M followed by ButtonForce restarts the stopped job. The next pass reports
                // the converter in programming mode.
                box.Key(Keys.Control | Keys.M);
                box.Get<Button>("ButtonForce").PerformClick();
                box.Pass();
                Assert.Equal("MCAP in programming mode", box.Device);
            }
        }

        [Fact]
        public void UpgradesThroughDfuUtil()
        {
            using (var box = new Box("mode=bootloader; vid=14E3; pid=0706; name=E300 USB Converter; version=1.00; driver=3")) {
                box.Set("useDfuUtil", 1);
                box.PassUntil("Upgrade Complete");
                // The dfu-util progress bar must appear in full: 25 '#' characters between
                // brackets.
                Assert.Contains("[" + new string('#', 25) + "]", box.Output);
                Assert.Contains("Done.", box.Output);
                Assert.Equal("2.05", box["version"]);
            }
        }

        [Fact]
        public void WaitsForAndReplacesBootloaderDrivers()
        {
            // With driver=0 the job waits for a driver. Changing driver to 1 lets it continue, but
            // reports the driver as incorrect and replaces it before downloading.
            using (var box = new Box("mode=bootloader; driver=0")) {
                box.Key(Keys.Control | Keys.M);
                box.Pass();
                Assert.Contains("Waiting for Driver...", box.Output);
                box["driver"] = "1";
                box.PassUntil("Downloading E300 Converter Upgrade");
                Assert.Contains("Incorrect Drivers Loaded, installing new drivers...", box.Output);
                Assert.Equal("application", box["mode"]);
                box.PassUntil("Driver Installation Finished");
            }
        }

        [Fact]
        public void ErasesThenProgramsTheFpga()
        {
            // The converter is already at 2.05, so only the FPGA path runs. The checksum starts at
            // 1234 so that a changed value is visible.
            using (var box = new Box(Box.App("2.05") + "; idcode=029121CF; checksum=1234")) {
                box.Pass();
                box.Get<CheckBox>("CheckProgramFPGA").Checked = true;
                box.PassUntil("FPGA Erased");
                Assert.Contains("A3P060 KR FPGA detected", box.Output);
                Assert.Contains("Erasing FPGA...", box.Output);
                box.PassUntil("FPGA Done");
                Assert.Contains("Programming FPGA...#", box.Output);
                Assert.Contains("Verifying FPGA...", box.Output);
                // The expected checksum is the byte sum of the A3P060.stp image kept to 16 bits,
                // in four upper-case hex digits. For example, a sum of 0x12345 becomes "2345".
                int sum = File.ReadAllBytes(Path.Combine(Box.RunFolder, "A3P060.stp")).Sum(b => b) & 0xFFFF;
                Assert.Equal(sum.ToString("X4"), box["checksum"]);
            }
        }

        [Fact]
        public void FpgaImageFollowsTheIdcodeAndAFailedRunIsReported()
        {
            // An idcode that matches no known part ends with "No FPGA detected".
            using (var box = new Box("mode=fpga; idcode=12345678; checksum=FFFF")) {
                box.Get<CheckBox>("CheckProgramFPGA").Checked = true;
                box.Pass();
                Assert.Contains("No FPGA detected", box.Output);
            }
            string image = Path.Combine(Box.RunFolder, "A3PN060.stp");
            // The A3PN060 image is moved aside so the player cannot open it. The finally block
            // restores it even when an assertion fails, because other tests read the run folder.
            File.Move(image, image + ".away");
            try {
                using (var box = new Box("mode=fpga; idcode=029521CF; checksum=FFFF")) {
                    box.Key(Keys.Control | Keys.S);
                    box.Get<CheckBox>("CheckProgramFPGA").Checked = true;
                    box.PassUntil("Error Programming FPGA");
                    Assert.Contains("A3PN060 FPGA detected", box.Output);
                    Assert.Contains("Exit code = 1... Could not open file A3PN060.stp", box.Output);
                    // After a single Ctrl+S, fpga_usb_quick stays 0, as ServiceKeys shows, and the
                    // player arguments carry -u0.
                    Assert.Equal("-v -u0 -aPROGRAM A3PN060.stp", box.Get<System.Diagnostics.Process>("STAPL_Player").StartInfo.Arguments);
                }
            } finally {
                File.Move(image + ".away", image);
            }
        }

        [Fact]
        public void GetStatsShowsTheBoxDiagnosticsAndEyeStatus()
        {
            using (var box = new Box(Box.App("2.05"))) {
                box.Pass();
                box.Get<Button>("ButtonDiag").PerformClick();
                // The status block is compared exactly, including its CRLF line breaks and the
                // dashed underline.
                Assert.Contains("Status Information\r\n------------------\r\nEye: open\r\nFirmware 2.05, auto ring off", box.Output);
            }
        }

        [Fact]
        public void EnableRingsTurnsOnTheBoxAutoRing()
        {
            using (var box = new Box(Box.App("2.05"))) {
                box.Pass();
                box.Key(Keys.Control | Keys.M);
                box.Get<Button>("ButtonAutoRings").PerformClick();
                // The button writes autoring "1" to the simulated converter.
                Assert.Equal("1", box["autoring"]);
            }
        }

        [Fact]
        public void EyeEventShowsInTheEyeLabel()
        {
            using (var box = new Box(Box.App("2.05"))) {
                box.Key(Keys.Control | Keys.M);
                // Two passes run before the eye label shows "open". A later change to the
                // simulated eye appears after one more pass.
                box.Pass();
                box.Pass();
                Assert.Equal("Eye: open", box.Get<Label>("LabelEye").Text);
                box["eye"] = "closed";
                box.Pass();
                Assert.Equal("Eye: closed", box.Get<Label>("LabelEye").Text);
            }
        }

        [Fact]
        public void ServiceKeys()
        {
            using (var box = new Box("mode=absent")) {
                int height = box.Get<TextBox>("TextOutput").Height;
                box.Key(Keys.Control | Keys.M);
                // The second Ctrl+M shows ButtonForce and shrinks the output box by 21 pixels.
                box.Key(Keys.Control | Keys.M);
                Assert.True(box.Get<Button>("ButtonForce").Visible);
                Assert.Equal(height - 21, box.Get<TextBox>("TextOutput").Height);
                box.Key(Keys.Control | Keys.S);
                // The first Ctrl+S leaves fpga_usb_quick at 0, and the second sets it to 1 and
                // announces fast mode.
                Assert.Equal(0, box.Get<int>("fpga_usb_quick"));
                box.Key(Keys.Control | Keys.S);
                Assert.Equal(1, box.Get<int>("fpga_usb_quick"));
                Assert.Contains("Setting Fast mode for FPGA programming", box.Output);
                // Backspace clears the output box.
                box.Key(Keys.Back);
                Assert.Equal("", box.Output);
            }
        }

        [Fact]
        public void StartChecksTheProgramBoxesSoTheNextPassUpgrades()
        {
            using (var box = new Box(Box.App("2.05"))) {
                box.Pass();
                Assert.Contains("No Upgrade Required", box.Output);
                // Restart checks the program boxes, so the next pass moves an up-to-date converter
                // into its bootloader.
                box.Get<Button>("buttonRestart").PerformClick();
                box.Pass();
                Assert.Equal("bootloader", box["mode"]);
            }
        }
    }
}
