using System.Diagnostics;
using System.IO;
using Xunit;

namespace InstallToolboxControls.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Runs the built program with the given arguments, as a user does, and returns its exit
        /// code and what it printed.
        /// </summary>
        private static (int code, string output) Run(params string[] args)
        {
            string exe = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "InstallToolboxControls.exe");
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", System.Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output);
            }
        }

        [Fact]
        public void FewerThanTwoArgumentsDoNothing()
        {
            Assert.Equal((0, ""), Run());
            Assert.Equal((0, ""), Run("-install"));
        }
    }
}
