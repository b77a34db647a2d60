using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MCAPUtil.Tests
{
    public class JobTests
    {
        static string TempFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        [Fact]
        public void StartLoadsThePackageAndReportsARejectedEntry()
        {
            string folder = TempFolder();
            File.WriteAllText(Path.Combine(folder, "Upgrade.xml"),
                "<package version=\"3.1\" useDfuUtil=\"1\">" +
                "<mcap profile=\"A\" vid=\"0x14E3\" pid=\"0x0706\" id=\"A1\" name=\"A\" LPC3131=\"a.bin\" A3P060=\"\" A3PN060=\"\"/>" +
                "<mcap profile=\"B\" vid=\"0x14E3\" id=\"B1\"/></package>");
            using (var box = new Box("mode=absent", folder)) {
                Assert.Equal("Upgrade Version: 3.1", box.Get<Label>("TextUpgradeVersion").Text);
                Assert.Equal(new object[] { "A" }, box.Get<ComboBox>("ComboMcapType").Items.Cast<object>());
                Assert.Contains("Upgrade package entry skipped", box.Output);
                Assert.Equal(1, box.Get<int>("useDfuUtil"));
            }
        }

        [Fact]
        public void FindsTheBoxAndSearchesAgainWhenItGoes()
        {
            using (var box = new Box("mode=absent")) {
                box.Pass();
                Assert.Equal("No device found", box.Device);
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
                box.PassUntil("E200 Version:      2.04");
            }
        }

        [Fact]
        public void ReportsABoxOfAnotherPackageAndOneThatDoesNotAnswer()
        {
            using (var box = new Box(Box.App("1.00", "X9 USB Converter"))) {
                box.Pass();
                Assert.Contains("Wrong upgrade package", box.Output);
                Assert.Equal("application", box["mode"]);
            }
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
            using (var box = new Box(Box.App("2.05"))) {
                box.Pass();
                box.Pass();
                Assert.Contains("No Upgrade Required", box.Output);
                Assert.DoesNotContain("Installing Drivers", box.Output);
                Assert.Equal("application", box["mode"]);
            }
        }

        [Fact]
        public void GetStatsShowsTheBoxDiagnosticsAndEyeStatus()
        {
            using (var box = new Box(Box.App("2.05"))) {
                box.Pass();
                box.Get<Button>("ButtonDiag").PerformClick();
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
                Assert.Equal("1", box["autoring"]);
            }
        }

        [Fact]
        public void EyeEventShowsInTheEyeLabel()
        {
            using (var box = new Box(Box.App("2.05"))) {
                box.Key(Keys.Control | Keys.M);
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
                box.Key(Keys.Control | Keys.M);
                Assert.True(box.Get<Button>("ButtonForce").Visible);
                Assert.Equal(height - 21, box.Get<TextBox>("TextOutput").Height);
                box.Key(Keys.Control | Keys.S);
                Assert.Equal(0, box.Get<int>("fpga_usb_quick"));
                box.Key(Keys.Control | Keys.S);
                Assert.Equal(1, box.Get<int>("fpga_usb_quick"));
                Assert.Contains("Setting Fast mode for FPGA programming", box.Output);
                box.Key(Keys.Back);
                Assert.Equal("", box.Output);
            }
        }
    }
}
