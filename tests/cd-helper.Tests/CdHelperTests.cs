/*
 * Runs the cd-helper program as a child process against drive folders built under a temporary
 * directory, and checks its JSON reply lines, its exit codes and the WAV files it writes. Each
 * test first lays out drives with Drive or AudioCd. It then runs commands through Run, either
 * directly, through Reply for single-line replies, or through Rip. Results are compared with the
 * constants, with strings built by Ripped, or with byte slices from Audio. All audio comes from
 * the shared Bin array, so expected PCM is simply a slice of it, and Dispose removes the test's
 * folder afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Xunit;

namespace LorriLor.CdRom.Tests
{
    public class CdHelperTests : IDisposable
    {
        /// <summary>
        /// Bytes per raw CD audio sector.
        /// </summary>
        private const int Sector = 2352;
        /// <summary>
        /// Disc length in sectors, so Bin holds 300 × 2352 = 705,600 bytes.
        /// </summary>
        private const int Leadout = 300;
        /// <summary>
        /// Reply lines are compared as whole strings, so these must match the helper's output
        /// character for character, field order included.
        /// </summary>
        private const string BadArgs = "{\"ok\":false,\"code\":\"bad-args\",\"win32\":0}";
        private const string NoDisc = "{\"ok\":false,\"code\":\"no-disc\",\"win32\":21}";

        // The audio CD's sectors: known bytes, the same in every test.
        private static readonly byte[] Bin = MakeBin();

        // This test's drives folder, for the stand-in's CDROM_DRIVES.
        private readonly string root = Path.Combine(Path.GetTempPath(), "cd-helper-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// xUnit builds a new instance for each test, so each test deletes only its own folder; the
        /// existence check covers tests that never created one.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        private static byte[] MakeBin()
        {
            var bin = new byte[Leadout * Sector];
            // A fixed seed yields the same bytes every time Bin is built, so expected audio is
            // recomputed from Bin rather than stored.
            new Random(7).NextBytes(bin);
            return bin;
        }

        // A drive folder holding the given files: name, text, name, text...
        private void Drive(string letter, params string[] files)
        {
            string dir = Path.Combine(root, letter);
            Directory.CreateDirectory(dir);
            // Names and texts pair up, and a trailing name without text is skipped by the i + 1
            // bound. With no files the folder is empty, which the helper reports as no-disc, as F:
            // does in TocFailuresNameTheirCause.
            for (int i = 0; i + 1 < files.Length; i += 2) File.WriteAllText(Path.Combine(dir, files[i]), files[i + 1]);
        }

        // An audio CD: track 1 audio from LBA 0, track 2 data from 250.
        private void AudioCd(string letter, params string[] files)
        {
            Drive(letter, files);
            File.WriteAllBytes(Path.Combine(root, letter, "disc.bin"), Bin);
            // INDEX times are minutes:seconds:frames at 75 frames a second, so 00:03:25 is 3 × 75
            // + 25 = 250, the lba the toc test expects for track 2.
            File.WriteAllText(Path.Combine(root, letter, "disc.cue"), "FILE \"disc.bin\" BINARY\n"
                + "  TRACK 01 AUDIO\n    INDEX 01 00:00:00\n  TRACK 02 MODE1/2352\n    INDEX 01 00:03:25\n");
        }

        // Rips E: into a WAV file; the lines it printed, and the file.
        private int Rip(int lba, int count, out List<string> lines, out byte[] wav)
        {
            string path = Path.Combine(root, "out.wav");
            // The output path is fixed, so a second Rip in one test reuses it; wav is null only if
            // no file exists there afterwards.
            int exit = Run(root, out lines, "rip", "E:", lba.ToString(CultureInfo.InvariantCulture),
                count.ToString(CultureInfo.InvariantCulture), path);
            wav = File.Exists(path) ? File.ReadAllBytes(path) : null;
            return exit;
        }

        private static string Ripped(int count, int suspect, int unreadable, bool c2)
        {
            // Builds the last line of a successful rip, with counts formatted in the invariant
            // culture so the text does not depend on the machine's locale.
            return "{\"ok\":true,\"sectors\":" + count.ToString(CultureInfo.InvariantCulture)
                + ",\"suspect\":" + suspect.ToString(CultureInfo.InvariantCulture)
                + ",\"unreadable\":" + unreadable.ToString(CultureInfo.InvariantCulture)
                + ",\"c2\":" + (c2 ? "true" : "false") + "}";
        }

        private static byte[] Audio(int lba, int count)
        {
            var audio = new byte[count * Sector];
            // Slices Bin at lba × 2352; for example, Audio(5, 45) copies 105,840 bytes starting at
            // offset 11,760. A range past sector 300 throws.
            Array.Copy(Bin, lba * Sector, audio, 0, audio.Length);
            return audio;
        }

        private static byte[] AudioOf(byte[] wav)
        {
            // Drops the 44-byte WAV header that RipWritesWavAfterProgress checks field by field,
            // leaving only the PCM samples.
            var audio = new byte[wav.Length - 44];
            Array.Copy(wav, 44, audio, 0, audio.Length);
            return audio;
        }

        // Runs cd-helper as the host does: one child process per command,
        // its stdout lines read and its exit code returned.
        private static int Run(string drives, out List<string> lines, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet");
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "cd-helper.dll"));
            foreach (string a in args) start.ArgumentList.Add(a);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            // A null drives argument leaves CDROM_DRIVES as inherited; otherwise each subfolder of
            // the given folder serves as one drive letter.
            if (drives != null) start.Environment["CDROM_DRIVES"] = drives;
            lines = new List<string>();
            using (var p = Process.Start(start))
            {
                // Stdout is read to its end before WaitForExit, so a child that prints many
                // progress lines cannot block on a full pipe.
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
            // The exit code is checked first, then that exactly one line was printed, so any
            // progress or extra output fails the test.
            Assert.Equal(exit, Run(drives, out lines, args));
            Assert.Single(lines);
            return lines[0];
        }

        [Fact]
        public void DrivesListsNoOpticalDriveHere()
        {
            // With no drives folder given, the helper lists an empty drive array.
            Assert.Equal("{\"ok\":true,\"drives\":[]}", Reply(null, 0, "drives"));
        }

        [Fact]
        public void BadArgumentsAreRefused()
        {
            // Covers no command at all, an unknown command, a drive given as "12" and a
            // non-numeric count; each one exits with 1.
            Assert.Equal(BadArgs, Reply(null, 1));
            Assert.Equal(BadArgs, Reply(null, 1, "spin", "E:"));
            Assert.Equal(BadArgs, Reply(null, 1, "toc", "12"));
            Assert.Equal(BadArgs, Reply(null, 1, "rip", "E:", "0", "x", "out.wav"));
        }

        [Fact]
        public void TocListsTracksAndLeadout()
        {
            AudioCd("E");
            // The leadout equals the Leadout constant, and track 2 starts at 250, taken from the
            // cue's 00:03:25.
            Assert.Equal("{\"ok\":true,\"first\":1,\"last\":2,\"leadout\":300,\"tracks\":["
                + "{\"n\":1,\"lba\":0,\"audio\":true},{\"n\":2,\"lba\":250,\"audio\":false}]}",
                Reply(root, 0, "toc", "E:"));
        }

        [Fact]
        public void TocFailuresNameTheirCause()
        {
            Drive("F");
            // H: has a cue with no TRACK line and an empty bin, G: has no folder at all, and F: is
            // empty.
            Drive("H", "disc.cue", "REM no track\n", "disc.bin", "");
            Assert.Equal("{\"ok\":false,\"code\":\"no-drive\",\"win32\":2}", Reply(root, 1, "toc", "G:"));
            Assert.Equal(NoDisc, Reply(root, 1, "toc", "F:"));
            Assert.Equal("{\"ok\":false,\"code\":\"unreadable\",\"win32\":1785}", Reply(root, 1, "toc", "H:"));
        }

        [Fact]
        public void RipWritesWavAfterProgress()
        {
            AudioCd("E");
            List<string> lines;
            byte[] wav;
            // Rips sectors 5 through 49.
            Assert.Equal(0, Rip(5, 45, out lines, out wav));
            Assert.Equal(Ripped(45, 0, 0, true), lines[lines.Count - 1]);
            Assert.Equal("P 45 45", lines[lines.Count - 2]);
            // Every line but the last is a progress line, and the one just before the reply
            // reports 45 of 45.
            for (int i = 0; i < lines.Count - 1; i++) Assert.StartsWith("P ", lines[i]);
            Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
            // The RIFF size is 36 plus the data size: 36 + 45 × 2352 = 105,876.
            Assert.Equal(36 + 45 * Sector, BitConverter.ToInt32(wav, 4));
            Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(wav, 8, 8));
            Assert.Equal(16, BitConverter.ToInt32(wav, 16));
            Assert.Equal(1, BitConverter.ToInt16(wav, 20));       // PCM
            Assert.Equal(2, BitConverter.ToInt16(wav, 22));       // stereo
            Assert.Equal(44100, BitConverter.ToInt32(wav, 24));
            // The byte rate is 44,100 samples × 2 channels × 2 bytes = 176,400, which matches the
            // block align of 4 and 16 bits below.
            Assert.Equal(44100 * 4, BitConverter.ToInt32(wav, 28));
            Assert.Equal(4, BitConverter.ToInt16(wav, 32));
            Assert.Equal(16, BitConverter.ToInt16(wav, 34));
            Assert.Equal("data", Encoding.ASCII.GetString(wav, 36, 4));
            Assert.Equal(45 * Sector, BitConverter.ToInt32(wav, 40));
            Assert.Equal(Audio(5, 45), AudioOf(wav));
        }

        [Fact]
        public void ReaderReadsPlainCddaWithoutTrustworthyC2()
        {
            List<string> lines;
            byte[] wav;
            // With a no-c2 file present the rip reports c2 false, while the audio still matches
            // Bin exactly.
            AudioCd("E", "no-c2", "");
            Assert.Equal(0, Rip(10, 30, out lines, out wav));
            Assert.Equal(Ripped(30, 0, 0, false), lines[lines.Count - 1]);
            Assert.Equal(Audio(10, 30), AudioOf(wav));
            // Removes every drive so that the second scenario starts from a new E:.
            Directory.Delete(root, true);
            // Even with every sector from 0 to 299 listed in errors, the rip counts nothing as
            // suspect or unreadable and reports c2 false.
            AudioCd("E", "errors", "0-299 5\n");
            Assert.Equal(0, Rip(10, 30, out lines, out wav));
            Assert.Equal(Ripped(30, 0, 0, false), lines[lines.Count - 1]);
        }

        [Fact]
        public void ReaderRereadsFlaggedAndSilencesUnreadableSectors()
        {
            // Sector 40 is flagged once, 45 on every read, 50 never reads.
            AudioCd("E", "errors", "40 7 0\n45 9\n50 e23\n");
            List<string> lines;
            byte[] wav;
            Assert.Equal(0, Rip(10, 60, out lines, out wav));
            Assert.Equal(Ripped(60, 1, 1, true), lines[lines.Count - 1]);
            byte[] expected = Audio(10, 60);
            // The rip starts at lba 10, so sector 45 lies 35 sectors in; its first 9 bytes are
            // expected inverted, matching the 9 on its errors line.
            for (int i = 0; i < 9; i++) expected[35 * Sector + i] ^= 0xFF;
            // Sector 50 lies 40 sectors in and is expected as zeros, counted as the one unreadable
            // sector; sector 40, 30 sectors in, must match Bin unchanged.
            Array.Clear(expected, 40 * Sector, Sector);
            Assert.Equal(expected, AudioOf(wav));
        }

        [Fact]
        public void RipFailures()
        {
            AudioCd("E", "errors", "60 e21\n");
            List<string> lines;
            byte[] wav;
            // The range 10 to 69 reaches sector 60, and the rip exits with 1 and a no-disc reply
            // as its last line.
            Assert.Equal(1, Rip(10, 60, out lines, out wav));
            Assert.Equal(NoDisc, lines[lines.Count - 1]);
            // 290 + 20 = 310 runs past the 300-sector leadout, so the range is refused as
            // bad-args.
            Assert.Equal(1, Rip(290, 20, out lines, out wav));
            Assert.Equal(BadArgs, lines[lines.Count - 1]);
        }

        [Fact]
        public void EjectOpensTheTray()
        {
            AudioCd("E");
            Drive("F");
            // Ejecting the loaded drive reports locked true and leaves E: reading as no-disc;
            // ejecting the empty F: reports locked false.
            Assert.Equal("{\"ok\":true,\"locked\":true}", Reply(root, 0, "eject", "E:"));
            Assert.Equal(NoDisc, Reply(root, 1, "toc", "E:"));
            Assert.Equal("{\"ok\":true,\"locked\":false}", Reply(root, 0, "eject", "F:"));
        }

        [Fact]
        public void DvdCssReadsCopyrightBytes()
        {
            Drive("D", "disc.dvd", "1 0\n");
            AudioCd("E");
            Drive("F");
            // D: holds a disc.dvd file and reports dvd true with the cpst, protected and region
            // values shown; the audio CD reports dvd false, and the empty F: reports no-disc.
            Assert.Equal("{\"ok\":true,\"dvd\":true,\"cpst\":1,\"protected\":true,\"region\":0}", Reply(root, 0, "dvdcss", "D:"));
            Assert.Equal("{\"ok\":true,\"dvd\":false}", Reply(root, 0, "dvdcss", "E:"));
            Assert.Equal(NoDisc, Reply(root, 1, "dvdcss", "F:"));
        }
    }
}
