/*
 * Starts the built assembly under mono once for each of four link argument strings, each of which
 * differs in one place, and requires every process to exit within 30 s; a process still running is
 * killed before the assertion fails.
 */
using System.Diagnostics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OpenProgram2010.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void MalformedLinkStartsNoWindowAndEnds()
        {
            string exe = typeof(Form1).Assembly.Location;
            foreach (string arguments in new[] { "open mfpopen://x/brev.txt/1", "open mfpopen://1/brev.txt/0", "open mfpopen://1/brev.txt", "mfpopen://1/brev.txt/1" })
            {
                using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false }))
                {
                    bool ended = p.WaitForExit(30000);
                    if (!ended) p.Kill();
                    Assert.True(ended, arguments);
                }
            }
        }
    }
}
