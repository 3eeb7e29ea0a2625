/*
 * Runs InstallToolboxControls end to end as a separate process and checks two things: the text it
 * prints, and the toolbox.txt it leaves behind, where each line is a tab name followed by its
 * items, tab-separated. Each test instance gets a random home folder of its own, so no two tests
 * share a toolbox. Seed writes a starting toolbox before a run, and Toolbox reads the result
 * afterwards. One test drives the alert shown while a process named devenv runs. Another calls the
 * program's message filter methods directly through reflection.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

// While one test runs a process named devenv, every other install would stop at the alert.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InstallToolboxControls.Tests
{
    /// <summary>
    /// The control that the tests install: this assembly's only public component type.
    /// </summary>
    public class TestControl : Component
    {
    }

    public class ProgramTests
    {
        /// <summary>
        /// Four folders up from the test binary's folder; the start command is looked up under this
        /// root.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        /// <summary>
        /// The control is this test assembly itself, whose only public component type is
        /// TestControl, so an install adds exactly one item after Pointer.
        /// </summary>
        private static readonly string Control = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallToolboxControls.Tests.dll");

        // Each test keeps its toolbox files in a folder of its own.
        private readonly string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        /// <summary>
        /// Runs the program through the start command, as a user does, and returns its output.
        /// </summary>
        private string Run(params string[] args)
        {
            // Each argument is wrapped in double quotes so that a name with a space, such as My
            // Controls, reaches the program as a single argument.
            var info = new ProcessStartInfo(Path.Combine(Root, "stubs", "run"), string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                // UseShellExecute must be false for the redirections and the EnvironmentVariables
                // setting to take effect.
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Under Mono, LocalApplicationData follows XDG_DATA_HOME, so toolbox.txt lands in this
            // test's folder and not the user's.
            info.EnvironmentVariables["XDG_DATA_HOME"] = home;
            using (var p = Process.Start(info))
            {
                // Output and error are joined, so a message on either stream counts; a nonzero
                // exit fails the test with that text shown.
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, output);
                return output;
            }
        }

        private string ToolboxFile(string version)
        {
            // Mirrors the path that ToolBoxTabs builds: LocalApplicationData, then Microsoft,
            // VisualStudio, the version and toolbox.txt.
            return Path.Combine(home, "Microsoft", "VisualStudio", version, "toolbox.txt");
        }

        private string[] Toolbox(string version = "8.0")
        {
            return File.ReadAllLines(ToolboxFile(version));
        }

        /// <summary>
        /// Seeds only the 8.0 toolbox, one line per tab; the folder is created first because the
        /// random home does not exist yet.
        /// </summary>
        private void Seed(params string[] tabs)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ToolboxFile("8.0")));
            File.WriteAllLines(ToolboxFile("8.0"), tabs);
        }

        private static string Lines(params string[] lines)
        {
            // Every line gets a newline, the last one included, to match output printed line by
            // line: Lines("a", "b") gives "a\nb\n" on Linux.
            return string.Join("", lines.Select(l => l + Environment.NewLine));
        }

        [Fact]
        public void ArgumentChecks()
        {
            Assert.Equal("", Run());
            Assert.Equal("", Run("-install"));
            // Without a control path install stops before starting Visual Studio.
            Assert.Equal("", Run("-install", "My Controls"));
            // No tab was added or removed, so ToolBoxTabs never saved and no file was written.
            Assert.False(File.Exists(ToolboxFile("8.0")));
        }

        [Fact]
        public void InstallAddsTabWithControl()
        {
            // Visual Studio rejects calls while it starts: only the message filter, registered from
            // Main's single-threaded apartment, has them retried.
            Assert.Equal(Lines("Installing...", "Installation successfully completed."), Run("-install", "My Controls", Control));
            // Pointer comes first because ToolBoxTabs.Add starts every new tab with it;
            // TestControl comes from the control assembly.
            Assert.Equal(new[] { "My Controls\tPointer\tTestControl" }, Toolbox());
        }

        [Fact]
        public void InstallOverExistingTabRebuildsIt()
        {
            Seed("My Controls\tPointer\tOld");
            // The existing tab makes ToolBoxTabs.Add throw, so the program uninstalls that tab and
            // installs again, which drops Old.
            Assert.Equal(Lines("Installing...", "Tab name, My Controls already exists.", "Uninstalling...",
                "Uninstallation successfully completed.", "Installing...", "Installation successfully completed."),
                Run("-install", "My Controls", Control));
            Assert.Equal(new[] { "My Controls\tPointer\tTestControl" }, Toolbox());
        }

        [Fact]
        public void InstallOfMissingControlFails()
        {
            string missing = Path.Combine(home, "Missing.dll");
            // The expected message comes from the runtime's own exception for the same path, so
            // the test does not depend on its wording.
            string message = Assert.Throws<FileNotFoundException>(() => Assembly.LoadFrom(missing)).Message;
            Assert.Equal(Lines("Installing...", message), Run("-install", "My Controls", missing));
        }

        [Fact]
        public void RefusesWhileVisualStudioIsOpen()
        {
            Seed("My Controls\tPointer\tOld");
            // A copy of sleep named devenv counts as an open Visual Studio.
            string devenv = Path.Combine(home, "devenv");
            // sleep 60 keeps devenv alive long enough. xdotool waits for a window titled
            // Information and presses Return in it, and timeout fails the step after 30 seconds.
            File.Copy("/bin/sleep", devenv);
            using (Process vs = Process.Start(devenv, "60"))
            {
                try
                {
                    Task<string> install = Task.Run(() => Run("-install", "My Controls", Control));
                    using (Process alert = Process.Start("timeout", "30 xdotool search --sync --name ^Information$ key --window %1 Return"))
                    {
                        alert.WaitForExit();
                        Assert.Equal(0, alert.ExitCode);
                    }
                    Assert.DoesNotContain("Installing...", install.Result);
                }
                finally
                {
                    // Killing devenv in finally ends it even when an assertion fails, so later
                    // tests do not find Visual Studio open.
                    vs.Kill();
                }
            }
            // The refused install left the seeded toolbox untouched.
            Assert.Equal(new[] { "My Controls\tPointer\tOld" }, Toolbox());
        }

        [Fact]
        public void UninstallRemovesTab()
        {
            Seed("My Controls\tPointer\tTestControl", "Other\tPointer");
            Assert.Equal(Lines("Uninstalling...", "Uninstallation successfully completed."), Run("-uninstall", "My Controls"));
            // Only the named tab's line is removed; the other tabs keep their order and items.
            Assert.Equal(new[] { "Other\tPointer" }, Toolbox());
        }

        [Fact]
        public void UninstallOfMissingTabFails()
        {
            Seed("Other\tPointer");
            // This is the text of the ArgumentException from ToolBoxTabs.Item, handed back through
            // the proxy.
            Assert.Equal(Lines("Uninstalling...", "There is no tab named My Controls."), Run("-uninstall", "My Controls"));
            Assert.Equal(new[] { "Other\tPointer" }, Toolbox());
        }

        [Fact]
        public void ProgIdChoosesVersion()
        {
            // The fourth argument is the ProgID; the text after VisualStudio.DTE. becomes the
            // version and so the folder, here 9.0.
            Run("-install", "Nine", Control, "VisualStudio.DTE.9.0");
            Assert.Equal(new[] { "Nine\tPointer\tTestControl" }, Toolbox("9.0"));
            Assert.False(File.Exists(ToolboxFile("8.0")));
            // "-" keeps the default, VisualStudio.DTE.8.0.
            Run("-uninstall", "Nine", "x", "-");
            // The uninstall under 8.0 found no Nine tab there, so the 9.0 toolbox still holds it,
            // as the last assertion shows.
            Run("-install", "Eight", Control, "-");
            Assert.Equal(new[] { "Eight\tPointer\tTestControl" }, Toolbox());
            Assert.Equal(new[] { "Nine\tPointer\tTestControl" }, Toolbox("9.0"));
        }

        [Fact]
        public void MessageFilterAnswers()
        {
            // Passing true makes a missing type fail here; the filter object is then made with its
            // parameterless constructor.
            Type type = Type.GetType("InstallToolboxControls.Program, InstallToolboxControls", true);
            object filter = Activator.CreateInstance(type);
            Func<string, object[], object> call = (name, args) => type.GetMethod(name).Invoke(filter, args);
            // Reject type 2 is "retry later": retry after 200 ms; any other cancels.
            Assert.Equal(200, call("RetryRejectedCall", new object[] { IntPtr.Zero, 0, 2 }));
            Assert.Equal(-1, call("RetryRejectedCall", new object[] { IntPtr.Zero, 0, 1 }));
            Assert.Equal(2, call("MessagePending", new object[] { IntPtr.Zero, 0, 0 }));
            Assert.Equal(0, call("HandleInComingCall", new object[] { 0, IntPtr.Zero, 0, IntPtr.Zero }));
        }
    }
}
