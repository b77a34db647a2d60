/*
 * Drives the program's UpdateForm against a simulated box whose state is a temp file of key=value
 * lines, named by the MCAP_BOX environment variable. Each Box writes that file, reruns the form's
 * static initializer, shows a new form and stops its check timer, so checks run only when a test
 * calls Pass or PassUntil. Private fields and the protected key handler are reached by reflection,
 * and the indexer edits the state file between passes. Tests run one at a time because the
 * variable, working directory and form statics are process-wide.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MCAPUtil.Tests
{
    /// <summary>
    /// The program's form on a simulated box of stubs/, in the run folder that the build lays out.
    /// The form's upgrade state is static, so each Box starts it anew.
    /// </summary>
    public sealed class Box : IDisposable
    {
        public static readonly string RunFolder = AppDomain.CurrentDomain.BaseDirectory;
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        readonly string stateFile = Path.GetTempFileName();
        public readonly UpdateForm Form;

        public Box(string state, string folder = null)
        {
            // Each "; " becomes a line break, so App's string turns into one key=value line per
            // setting, ending with a newline.
            File.WriteAllText(stateFile, state.Replace("; ", "\n") + "\n");
            Environment.SetEnvironmentVariable("MCAP_BOX", stateFile);
            Directory.SetCurrentDirectory(folder ?? RunFolder);
            // Rerunning the static constructor clears upgrade state left by an earlier Box, and it
            // must happen before the form is built.
            typeof(UpdateForm).TypeInitializer.Invoke(null, null);
            Form = new UpdateForm();
            Form.Show();
            // With the timer stopped, no pass runs unless the test starts it.
            Get<System.Windows.Forms.Timer>("TimerCheck").Stop();
        }

        /// <summary>A box running its application firmware.</summary>
        public static string App(string version, string name = "E300 USB Converter")
        {
            return "mode=application; vid=14E3; pid=0706; name=" + name + "; version=" + version + "; driver=2; eye=open; autoring=0";
        }

        public T Get<T>(string field)
        {
            return (T)typeof(UpdateForm).GetField(field, Any).GetValue(Form);
        }

        public void Set(string field, object value)
        {
            typeof(UpdateForm).GetField(field, Any).SetValue(Form, value);
        }

        public string Output { get { return Get<TextBox>("TextOutput").Text; } }
        public string Device { get { return Get<Label>("DeviceLabel").Text; } }

        public string this[string key]
        {
            get
            {
                // Only the first line for the key counts, and a missing key gives null; matching
                // on "key=" keeps "ver" from matching "version=".
                string line = File.ReadAllLines(stateFile).FirstOrDefault(l => l.StartsWith(key + "="));
                return line == null ? null : line.Substring(key.Length + 1);
            }
            set
            {
                // Every old line for the key is dropped before the new one is appended, so the key
                // is never duplicated.
                var lines = File.ReadAllLines(stateFile).Where(l => !l.StartsWith(key + "=")).ToList();
                lines.Add(key + "=" + value);
                File.WriteAllLines(stateFile, lines);
            }
        }

        /// <summary>One pass of the check, as a device-change message starts it.</summary>
        public void Pass()
        {
            Form.Main_OnDeviceChange(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>Passes, a timer tick apart, until the text box holds text.</summary>
        public void PassUntil(string text, int passes = 25)
        {
            // The loop stops early once the text appears; 25 passes with 500 ms sleeps wait about
            // 12.5 seconds at most.
            for (int i = 0; i < passes && !Output.Contains(text); i++) {
                Pass();
                Thread.Sleep(500);
            }
            Assert.True(Output.Contains(text), "no \"" + text + "\" in:\n" + Output);
        }

        public void Key(Keys keys)
        {
            typeof(Control).GetMethod("OnKeyDown", Any).Invoke(Form, new object[] { new KeyEventArgs(keys) });
        }

        /// <summary>Runs action once, when the text box first shows text.</summary>
        public void When(string text, Action action)
        {
            bool done = false;
            // The handler stays subscribed, but the flag lets the action run only on the first
            // matching change.
            Get<TextBox>("TextOutput").TextChanged += (s, e) => {
                if (!done && Output.Contains(text)) { done = true; action(); }
            };
        }

        public void Dispose()
        {
            Form.Dispose();
            File.Delete(stateFile);
            Directory.SetCurrentDirectory(RunFolder);
        }
    }
}
