using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace LorriLor.CdRom.Tests
{
    public class CdHelperTests
    {
        // Runs cd-helper as the host does: one child process per command,
        // its stdout lines read and its exit code returned.
        private static int Run(string drives, out List<string> lines, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet");
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "cd-helper.dll"));
            foreach (string a in args) start.ArgumentList.Add(a);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            if (drives != null) start.Environment["CDROM_DRIVES"] = drives;
            lines = new List<string>();
            using (var p = Process.Start(start))
            {
                string line;
                while ((line = p.StandardOutput.ReadLine()) != null) lines.Add(line);
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        // The single reply line of a command that prints nothing else.
        private static string Reply(string drives, int exit, params string[] args)
        {
            List<string> lines;
            Assert.Equal(exit, Run(drives, out lines, args));
            Assert.Single(lines);
            return lines[0];
        }

        [Fact]
        public void DrivesListsNoOpticalDriveHere()
        {
            Assert.Equal("{\"ok\":true,\"drives\":[]}", Reply(null, 0, "drives"));
        }

        [Fact]
        public void BadArgumentsAreRefused()
        {
            string bad = "{\"ok\":false,\"code\":\"bad-args\",\"win32\":0}";
            Assert.Equal(bad, Reply(null, 1));
            Assert.Equal(bad, Reply(null, 1, "spin", "E:"));
            Assert.Equal(bad, Reply(null, 1, "toc", "12"));
            Assert.Equal(bad, Reply(null, 1, "rip", "E:", "0", "x", "out.wav"));
        }
    }
}
