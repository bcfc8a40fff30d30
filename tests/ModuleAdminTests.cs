/*
 * Runs the built exe under Mono against a throwaway file-backed registry and checks what it leaves
 * in the emulation key's values.xml. Each test seeds or omits that file, then calls Run with one
 * key sequence per message box the program is expected to show. Run hands WaitForNewBox the window
 * ids of the last answered box so that each key press goes to a box that has newly appeared.
 * xdotool must be on the PATH and able to reach an X display.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace QBORegistryFixAdmin.Tests
{
    /// <summary>
    /// Starts the built exe under Mono as a user would, with its own Mono file-backed registry
    /// (MONO_REGISTRY_PATH), and answers its message boxes with xdotool on the X display.
    /// </summary>
    public class ModuleAdminTests : IDisposable
    {
        /// <summary>
        /// Return triggers the default button; No sends Tab then Return, moving focus to the second
        /// button before pressing it.
        /// </summary>
        private const string Yes = "Return";
        private const string No = "Tab Return";
        private static readonly string[] ListApp = { "IIFImporter.exe", "TransImporterQBO.exe", "eIntegratorQBO.exe", "MeterBillingMgrByPage.exe" };

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own registry folder.
        /// </summary>
        private readonly string registryPath = Path.Combine(Path.GetTempPath(), "qboreg-" + Guid.NewGuid().ToString("N"));
        private readonly string keyPath;

        /// <summary>
        /// On a 32-bit OS the empty segment is skipped by Path.Combine, leaving software\microsoft
        /// directly.
        /// </summary>
        public ModuleAdminTests()
        {
            // Mono keeps one folder per key, its name lowercased, with the values in values.xml.
            keyPath = Path.Combine(registryPath, "LocalMachine", "software",
                Environment.Is64BitOperatingSystem ? "wow6432node" : "", "microsoft", "internet explorer", "main", "featurecontrol", "feature_browser_emulation");
        }

        public void Dispose() => Directory.Delete(registryPath, true);

        [Fact]
        public void YesSetsEveryListedProgramTo11000()
        {
            // Covers both cases: a value already at 11000 must stay, 8000 must be overwritten, and
            // the two absent programs must be added.
            WriteKey(Dword(ListApp[0], 11000), Dword(ListApp[1], 8000));

            Run(Yes, Yes);

            var values = XElement.Load(Path.Combine(keyPath, "values.xml")).Elements();
            // DeepEquals requires the same name, the int type and the text 11000; any extra values
            // in the file are ignored.
            Assert.All(ListApp, app => Assert.Contains(values, value => XNode.DeepEquals(value, Dword(app, 11000))));
        }

        [Fact]
        public void NoEndsBeforeAnyRegistryAccess()
        {
            WriteKey(Dword(ListApp[1], 8000));
            // Compares the raw text, so any rewrite of the file fails the test, even with equal
            // content.
            string before = File.ReadAllText(Path.Combine(keyPath, "values.xml"));

            Run(No);

            Assert.Equal(before, File.ReadAllText(Path.Combine(keyPath, "values.xml")));
        }

        [Fact]
        public void YesWithoutTheKeyReportsAddressNotFoundAndCreatesNothing()
        {
            // Only the registry root exists, so the program finds no key; the second Yes closes
            // the box shown after the confirmation.
            Directory.CreateDirectory(registryPath);

            Run(Yes, Yes);

            Assert.False(Directory.Exists(keyPath));
        }

        private void WriteKey(params XElement[] values)
        {
            Directory.CreateDirectory(keyPath);
            new XElement("values", values).Save(Path.Combine(keyPath, "values.xml"));
        }

        private static XElement Dword(string name, int number) =>
            new XElement("value", new XAttribute("name", name), new XAttribute("type", "int"), number);

        /// <summary>
        /// Starts the program, answers one box per entry of keys, then expects it to have ended:
        /// a box more than expected keeps it running past the wait and fails the test.
        /// </summary>
        private void Run(params string[] keys)
        {
            var start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QBORegistryFixAdmin.exe")) { UseShellExecute = false, RedirectStandardError = true };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registryPath;
            using (Process program = Process.Start(start))
            {
                try
                {
                    // Starts empty so that any visible window counts as the first box.
                    string[] answered = { };
                    foreach (string key in keys)
                    {
                        answered = WaitForNewBox(program, answered);
                        Xdotool("key " + key);
                    }
                    // A box beyond those answered keeps the program waiting and fails this
                    // ten-second wait.
                    Assert.True(program.WaitForExit(10000), "the program did not end after its last box");
                    Assert.True(program.ExitCode == 0, program.StandardError.ReadToEnd());
                }
                finally
                {
                    // Kills the process after a failed assertion so that a leftover box does not
                    // stay on the display for later tests.
                    if (!program.HasExited)
                        program.Kill();
                }
            }
        }

        /// <summary>Waits for visible windows none of which belongs to a box already answered.</summary>
        private static string[] WaitForNewBox(Process program, string[] answered)
        {
            // Polls up to 300 times at 100 ms, about 30 seconds, and gives up early if the program
            // has exited.
            for (int i = 0; i < 300 && !program.HasExited; i++)
            {
                string[] visible = Xdotool("search --onlyvisible --name .").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                // A window id seen before means the previous box has not closed yet, so polling
                // continues.
                if (visible.Length > 0 && !visible.Intersect(answered).Any())
                    return visible;
                Thread.Sleep(100);
            }
            throw new Xunit.Sdk.XunitException("no new message box appeared: " + program.StandardError.ReadToEnd());
        }

        private static string Xdotool(string arguments)
        {
            using (Process xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Reads all output before waiting, so a full pipe cannot block xdotool from
                // exiting.
                string output = xdotool.StandardOutput.ReadToEnd();
                xdotool.WaitForExit();
                return output;
            }
        }
    }
}
