using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace LorriLor.CdRom
{
    /// <summary>
    /// Thrown from deep inside the read loops so that a vanished disc aborts the whole rip; Main
    /// turns Error into the reply's code.
    /// </summary>
    internal sealed class DiscGoneException : Exception
    {
        public readonly int Error;
        public DiscGoneException(int error) { Error = error; }
    }

    internal sealed class TocTrack
    {
        public int Number;
        public int Lba;
        public bool Audio;
    }

    /// <summary>
    /// Tracks holds only the entries before the leadout, in the order the drive returned them.
    /// Leadout is the first LBA past the last track.
    /// </summary>
    internal sealed class Toc
    {
        public int First;
        public int Last;
        public int Leadout;
        public readonly List<TocTrack> Tracks = new List<TocTrack>();

        // Raw member layout: 2-byte big-endian length, first track, last
        // track, then one 8-byte descriptor per track with the leadout as
        // the final one. Point 0xAA is the leadout.
        public static Toc Read(SafeFileHandle h, out int err)
        {
            err = 0;
            // 804 bytes is the 4-byte header plus 100 descriptors of 8 bytes each: up to 99 tracks
            // and the leadout. The highest byte read, at 4 + 99 * 8 + 7 = 803, stays inside the
            // buffer.
            var buf = new byte[804];
            int n;
            if (!Native.Ioctl(h, Native.IOCTL_CDROM_READ_TOC, null, buf, out n))
            {
                err = Marshal.GetLastWin32Error();
                return null;
            }
            var toc = new Toc();
            toc.First = buf[2];
            toc.Last = buf[3];
            // For example, First 1 and Last 12 give a count of 12, so 13 descriptors are read, the
            // leadout included.
            int count = toc.Last - toc.First + 1;
            // A TOC response whose point range makes no sense is a disc we
            // cannot use, not a drive fault: report it as unreadable.
            if (toc.First < 1 || count < 1 || count > 99)
            {
                err = Native.ERROR_UNRECOGNIZED_MEDIA;
                return null;
            }
            // Reads count + 1 descriptors. If no point 0xAA turns up earlier, the descriptor after
            // the last track is taken as the leadout.
            for (int i = 0; i <= count; i++)
            {
                int o = 4 + i * 8;
                int control = buf[o + 1] & 0xF;
                int point = buf[o + 2];
                // Converts minute, second and frame to an LBA at 75 frames per second, less the
                // 150-frame pregap. For example, 00:02:00 gives 0 and 01:00:00 gives 4350.
                int lba = ((buf[o + 5] * 60) + buf[o + 6]) * 75 + buf[o + 7] - 150;
                if (point == 0xAA || i == count)
                {
                    toc.Leadout = lba;
                    break;
                }
                // Bit 2 of the control nibble marks a data track, so a clear bit means audio.
                toc.Tracks.Add(new TocTrack {
                    Number = point,
                    Lba = lba,
                    Audio = (control & 4) == 0,
                });
            }
            // A leadout at or before sector 0, or a TOC with no track before the leadout, is
            // reported as unreadable, like the range check above.
            if (toc.Leadout <= 0 || toc.Tracks.Count == 0)
            {
                err = Native.ERROR_UNRECOGNIZED_MEDIA;
                return null;
            }
            return toc;
        }
    }

    // A drive that can report per-sector C2 errors is read that way: one
    // chunk at a time, and only the sectors that reported errors are read
    // once more - the reread only fills a sector in when it comes back
    // with fewer errors than the first read did. A drive without usable
    // C2 data is read as plain CDDA; a chunk the drive refuses is read
    // again sector by sector.
    internal sealed class Reader : IDisposable
    {
        public const int Chunk = 20;  // 20 sectors = 47040 bytes of audio
        public const int AudioBytes = 2352;
        /// <summary>
        /// There is one C2 bit per audio byte: 2352 / 8 = 294 bytes follow each sector in the C2
        /// read mode.
        /// </summary>
        const int C2Bytes = 294;
        const int ModeCdda = 2;
        const int ModeRawWithC2 = 4;

        private readonly SafeFileHandle h;
        private readonly int leadout;
        private readonly IntPtr buf;
        /// <summary>
        /// Set by Probe. After that only ReadRange changes it, and only from on to off; Mode and
        /// Per follow it for every later read.
        /// </summary>
        private bool c2;
        private int c2Sectors;
        private int c2Flagged;
        public int Suspect;     // sectors where C2 errors survived every reread
        public int Unreadable;  // sectors the drive could not read at all

        public bool UsesC2 { get { return c2; } }

        public Reader(SafeFileHandle handle, int discLeadout)
        {
            h = handle;
            leadout = discLeadout;
            // Sized for the larger C2 layout, 20 * (2352 + 294) = 52920 bytes, so a full chunk
            // fits in either mode. The handle is not owned here: Dispose frees only this buffer.
            buf = Marshal.AllocHGlobal(Chunk * (AudioBytes + C2Bytes));
        }

        public void Dispose() { Marshal.FreeHGlobal(buf); }

        private int Mode { get { return c2 ? ModeRawWithC2 : ModeCdda; } }
        /// <summary>
        /// This is the stride between sectors in buf for the current mode: 2646 bytes with C2 and
        /// 2352 without.
        /// </summary>
        private int Per { get { return c2 ? AudioBytes + C2Bytes : AudioBytes; } }

        private bool Raw(int lba, int n, int mode, out int err)
        {
            var input = new byte[16];
            // The 16-byte request holds an 8-byte disc offset counted as 2048 bytes per sector,
            // then the sector count, then the mode. The long cast keeps the offset from
            // overflowing an int from sector 1048576 on. For example, LBA 100 gives an offset of
            // 204800.
            Array.Copy(BitConverter.GetBytes((long)lba * 2048), 0, input, 0, 8);
            Array.Copy(BitConverter.GetBytes(n), 0, input, 8, 4);
            Array.Copy(BitConverter.GetBytes(mode), 0, input, 12, 4);
            // The stride comes from the requested mode rather than from c2, because FlushCache and
            // Reread ask for a mode other than the current one.
            int per = mode == ModeRawWithC2 ? AudioBytes + C2Bytes : AudioBytes;
            int outb;
            bool ok = Native.DeviceIoControl(h, Native.IOCTL_CDROM_RAW_READ, input, 16, buf, n * per, out outb, IntPtr.Zero);
            err = ok ? 0 : Marshal.GetLastWin32Error();
            // A call that succeeds but returns fewer bytes than requested counts as a failure. 23
            // is not a gone error, so callers retry it or fall back to single sectors.
            if (ok && outb < n * per)
            {
                ok = false;
                err = 23; // short transfer: the drive delivered fewer bytes
            }
            return ok;
        }

        /// <summary>
        /// Counts the C2 bytes that have any bit set, so the result runs from 0 to 294. It only
        /// means something when buf was last filled in the C2 layout.
        /// </summary>
        private int Flags(int sector)
        {
            int count = 0;
            int at = sector * (AudioBytes + C2Bytes) + AudioBytes;
            for (int i = 0; i < C2Bytes; i++)
                if (Marshal.ReadByte(buf, at + i) != 0) count++;
            return count;
        }

        /// <summary>
        /// Copies only the audio part; in C2 mode the stride skips the error bytes after each
        /// sector.
        /// </summary>
        private void Take(int sector, byte[] audio, int at)
        {
            Marshal.Copy(IntPtr.Add(buf, sector * Per), audio, at, AudioBytes);
        }

        // The mode is probed with a real raw read with C2 data; a drive
        // that refuses it is plain CDDA. A disc that is genuinely gone
        // propagates instead of being misread as a drive without C2
        // support.
        public void Probe(int lba, int count)
        {
            // Reads at most one chunk from the start of the rip. Its flags are not added to the
            // counters that ReadRange keeps.
            int n = Math.Min(Chunk, count);
            int err;
            c2 = Raw(lba, n, ModeRawWithC2, out err);
            if (!c2)
            {
                if (Native.IsGone(err)) throw new DiscGoneException(err);
                return;
            }
            int flagged = 0;
            for (int s = 0; s < n; s++) if (Flags(s) > 0) flagged++;
            // A drive whose error words flag nearly every sector of the
            // probe has no trustworthy C2 data and is read as plain CDDA.
            if (n >= 8 && flagged * 10 >= n * 9) c2 = false;
        }

        // Reading a sector a couple of seconds away from what is about to
        // be read makes the next read actually step the drive onto the
        // disc instead of answering from its cache. Near the start of the
        // disc the flush read goes forward, kept short of the leadout.
        private void FlushCache(int lba)
        {
            // For example, LBA 100 on a disc whose leadout is 200000 flushes at 4600, and LBA
            // 10000 flushes at 5500. A disc shorter than one chunk gives a negative target, and no
            // flush is done.
            int flush = lba >= 4500 ? lba - 4500 : Math.Min(lba + 4500, leadout - Chunk);
            if (flush < 0) return;
            int err;
            // The result is ignored; the read matters only for its effect on the drive. It
            // overwrites buf, so it must never run between a read and the Take that uses that
            // read.
            Raw(flush, Chunk, ModeCdda, out err);
        }

        public byte[] ReadRange(int lba, int n)
        {
            // A new array starts zeroed, so any sector that is never filled stays silent.
            var audio = new byte[n * AudioBytes];
            if (ReadChunk(lba, n))
            {
                var flagged = new List<int>();
                var flags = new List<int>();
                for (int i = 0; i < n; i++)
                {
                    Take(i, audio, i * AudioBytes);
                    if (!c2) continue;
                    int f = Flags(i);
                    // These counters span the whole rip rather than one chunk, so the judgement
                    // below builds up across calls.
                    c2Sectors++;
                    if (f > 0) { c2Flagged++; flagged.Add(i); flags.Add(f); }
                }
                // Half or more of the sectors flagging means the drive's
                // error-pointer data is not trustworthy on this disc,
                // and re-reading only re-reads the same errors. Plain
                // CDDA is the better read on such a drive. The judgement
                // needs a fair sample before it is made.
                if (c2 && c2Sectors >= 1500 && c2Flagged * 2 >= c2Sectors) c2 = false;
                // Once c2 turns off, this chunk's flagged sectors keep their first read and later
                // chunks are read as plain CDDA. Rereads overwrite buf, which is harmless here
                // because every sector was already taken above.
                if (c2)
                    for (int i = 0; i < flagged.Count; i++)
                        Reread(lba + flagged[i], audio, flagged[i] * AudioBytes, flags[i]);
                return audio;
            }
            // The drive would not read the chunk at all. Going sector by
            // sector recovers the readable part; what cannot be recovered
            // is left silent rather than guessed at.
            for (int i = 0; i < n; i++) ReadSingle(lba + i, audio, i * AudioBytes);
            return audio;
        }

        private bool ReadChunk(int lba, int n)
        {
            // Three tries with no cache flush between them. A gone error stops at once; any other
            // failure leads to the sector-by-sector path.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                int err;
                if (Raw(lba, n, Mode, out err)) return true;
                if (Native.IsGone(err)) throw new DiscGoneException(err);
            }
            return false;
        }

        private void ReadSingle(int lba, byte[] audio, int at)
        {
            for (int attempt = 0; attempt < 5; attempt++)
            {
                int err;
                if (Raw(lba, 1, Mode, out err))
                {
                    // Reread reuses buf, so the sector has to be taken before any reread.
                    Take(0, audio, at);
                    // Plain CDDA has no flags, so no reread happens in that mode.
                    int f = c2 ? Flags(0) : 0;
                    if (f > 0) Reread(lba, audio, at, f);
                    return;
                }
                if (Native.IsGone(err)) throw new DiscGoneException(err);
                FlushCache(lba); // give the drive a fresh look at the disc
            }
            // After five failed attempts the sector is written as zero bytes and counted as
            // unreadable, and the rip goes on.
            Array.Clear(audio, at, AudioBytes);
            Unreadable++;
        }

        // A sector read that came back with error flags is read again, a bounded
        // number of times: the audio is taken only from a read with fewer errors
        // than the one it replaces, and a sector that is still flagged afterwards
        // is counted as suspect.
        private void Reread(int lba, byte[] audio, int at, int flags)
        {
            int best = flags;
            // At most four passes, ending early once a pass comes back with no flags. A pass whose
            // read fails still uses up one of the four.
            for (int pass = 0; pass < 4 && best > 0; pass++)
            {
                FlushCache(lba);
                int err;
                // Always reads with C2 here, whatever the current mode, because the flag count
                // decides which read is kept.
                if (!Raw(lba, 1, ModeRawWithC2, out err))
                {
                    if (Native.IsGone(err)) throw new DiscGoneException(err);
                    continue;
                }
                int f = Flags(0);
                if (f < best)
                {
                    best = f;
                    Take(0, audio, at);
                }
            }
            // A sector counts as suspect once, however many passes it went through.
            if (best > 0) Suspect++;
        }
    }

    // Protocol over stdin/stdout, one JSON object per line.
    //
    //   drives                     -> {"ok","drives":[{"letter","ready","label","fs","vendor","product"}]}
    //   toc  <letter>              -> {"ok","first","last","leadout","tracks":[]}
    //   rip  <letter> <lba> <count> <path>
    //                              -> {"ok","sectors","suspect","unreadable","c2"}
    //                                 plus "P <done> <total>" progress lines
    //   eject <letter>             -> {"ok","locked"} | {"ok":false,"code"}
    //   dvdcss <letter>            -> {"ok","dvd","cpst","protected","region"} | no-disc
    //
    // A disc that vanishes mid-rip is reported as such and the rip stops,
    // same as every other failure: a partial file with a failure fate.
    internal static class Program
    {
        private static int Main(string[] args)
        {
            try
            {
                // No argument gives an empty command, which ends at bad-args. drives is the only
                // command that needs no letter.
                string command = args.Length > 0 ? args[0].ToLowerInvariant() : "";
                if (command == "drives") return Drives();
                string letter = args.Length > 1 ? Letter(args[1]) : null;
                // The letter is checked before any command opens a device.
                if (letter == null) return Fail("bad-args", 0);
                if (command == "toc") return TocCommand(letter);
                if (command == "eject") return Eject(letter);
                if (command == "dvdcss") return DvdCss(letter);
                int start, count;
                if (command == "rip")
                {
                    // The output path is taken as given. The sector range is checked against the
                    // TOC inside Rip.
                    if (args.Length < 5 || !int.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out start)
                        || !int.TryParse(args[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out count))
                        return Fail("bad-args", 0);
                    return Rip(letter, start, count, args[4]);
                }
                return Fail("bad-args", 0);
            }
            catch (DiscGoneException e)
            {
                // Every failure exits with 1; the code in the reply says which failure it was.
                return Fail(Native.CodeFor(e.Error), e.Error);
            }
            catch (Exception e)
            {
                // Any other exception still produces one JSON line, so the host always gets a
                // reply.
                return Done(new Json().Bool("ok", false).Str("code", "error").Str("message", e.Message), false);
            }
        }

        private static int Done(Json json, bool ok)
        {
            Console.WriteLine(json.ToString());
            return ok ? 0 : 1;
        }

        private static int Fail(string code, int win32)
        {
            return Done(new Json().Bool("ok", false).Str("code", code).Num("win32", win32), false);
        }

        // "E" or "E:" or "E:\" -> "E:"; anything else is refused before it
        // can reach CreateFile.
        private static string Letter(string arg)
        {
            // For example, " e:\ " and "E:/" both become "E:", while "EF" and "1" are refused.
            string s = (arg ?? "").Trim().TrimEnd('\\', '/');
            if (s.Length == 1) s += ":";
            if (s.Length != 2 || s[1] != ':' || !char.IsLetter(s[0])) return null;
            return char.ToUpperInvariant(s[0]) + ":";
        }

        private static int Drives()
        {
            var arr = new StringBuilder("[");
            bool first = true;
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType != DriveType.CDRom) continue;
                // DriveInfo names look like E:\, so the first two characters are the letter and
                // the colon.
                string letter = drive.Name.Substring(0, 2).ToUpperInvariant();
                bool ready = false;
                string label = "", fs = "", vendor = "", product = "";
                // IsReady and the volume queries can throw on a drive in an odd state; a throw
                // leaves the default value in place.
                try { ready = drive.IsReady; } catch { }
                if (ready)
                {
                    try { label = drive.VolumeLabel ?? ""; } catch { }
                    try { fs = drive.DriveFormat ?? ""; } catch { }
                }
                // Identity from the storage stack: vendor and product.
                // Best-effort - an empty string when the query is refused.
                Identity(letter, out vendor, out product);
                if (!first) arr.Append(',');
                first = false;
                arr.Append(new Json().Str("letter", letter).Bool("ready", ready).Str("label", label).Str("fs", fs)
                    .Str("vendor", vendor).Str("product", product).ToString());
            }
            arr.Append(']');
            return Done(new Json().Bool("ok", true).Raw("drives", arr.ToString()), true);
        }

        // Every query below is read-only and best-effort: a drive that
        // refuses it simply contributes an empty string, never a failure.
        private static void Identity(string letter, out string vendor, out string product)
        {
            vendor = "";
            product = "";
            // Access 0 opens the device for queries only, without asking for read rights.
            using (var h = Native.Open(letter, 0))
            {
                if (h.IsInvalid) return;
                // STORAGE_PROPERTY_QUERY { StorageDeviceProperty, Standard },
                // then a STORAGE_DEVICE_DESCRIPTOR whose variable data holds
                // the vendor and product as byte offsets into the buffer.
                var query = new byte[12];
                var data = new byte[1024];
                int n;
                // Fewer than 20 bytes means the descriptor does not reach the vendor and product
                // offsets at 12 and 16.
                if (!Native.Ioctl(h, Native.IOCTL_STORAGE_QUERY_PROPERTY, query, data, out n) || n < 20) return;
                vendor = AsciiAt(data, n, BitConverter.ToInt32(data, 12));
                product = AsciiAt(data, n, BitConverter.ToInt32(data, 16));
            }
        }

        private static string AsciiAt(byte[] buffer, int length, int offset)
        {
            // An offset of 0 means the field is absent. The string ends at the first NUL or at
            // length, and surrounding spaces are trimmed.
            if (offset <= 0 || offset >= length) return "";
            int end = offset;
            while (end < length && buffer[end] != 0) end++;
            return Encoding.ASCII.GetString(buffer, offset, end - offset).Trim();
        }

        private static int TocCommand(string letter)
        {
            using (var h = Native.Open(letter, Native.GENERIC_READ))
            {
                if (h.IsInvalid)
                {
                    int err = Marshal.GetLastWin32Error();
                    return Fail(Native.CodeFor(err), err);
                }
                int e;
                Toc toc = Toc.Read(h, out e);
                if (toc == null) return Fail(Native.CodeFor(e), e);
                var arr = new StringBuilder("[");
                for (int i = 0; i < toc.Tracks.Count; i++)
                {
                    var t = toc.Tracks[i];
                    if (i > 0) arr.Append(',');
                    arr.Append(new Json().Num("n", t.Number).Num("lba", t.Lba).Bool("audio", t.Audio).ToString());
                }
                arr.Append(']');
                return Done(new Json().Bool("ok", true)
                    .Num("first", toc.First).Num("last", toc.Last).Num("leadout", toc.Leadout)
                    .Raw("tracks", arr.ToString()), true);
            }
        }

        private static int Rip(string letter, int start, int count, string outPath)
        {
            using (var h = Native.Open(letter, Native.GENERIC_READ))
            {
                if (h.IsInvalid)
                {
                    int err = Marshal.GetLastWin32Error();
                    return Fail(Native.CodeFor(err), err);
                }
                int e;
                Toc toc = Toc.Read(h, out e);
                if (toc == null) return Fail(Native.CodeFor(e), e);
                // The long sum keeps start + count from overflowing. A range may end exactly at
                // the leadout.
                if (start < 0 || count <= 0 || start + (long)count > toc.Leadout) return Fail("bad-args", 0);

                // FileMode.Create replaces any existing file, and FileShare.None keeps other
                // writers and readers out while the rip runs.
                using (var reader = new Reader(h, toc.Leadout))
                using (var f = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                {
                    // The header sizes come from count before any reading, so a rip that stops
                    // early leaves less data than the header states. For example, a count of 20
                    // gives 47040 data bytes and a RIFF size of 47076.
                    WriteWavHeader(f, (long)count * Reader.AudioBytes);
                    // Probe must run before the first ReadRange, because it sets the read mode for
                    // every chunk.
                    reader.Probe(start, count);
                    int done = 0;
                    int lastPct = -1;
                    while (done < count)
                    {
                        int n = Math.Min(Reader.Chunk, count - done);
                        byte[] data = reader.ReadRange(start + done, n);
                        f.Write(data, 0, data.Length);
                        done += n;
                        // pct runs from 0 to 200, and the long product keeps done * 200 from
                        // overflowing. A line is printed only when the value changes, so there are
                        // at most 201 progress lines.
                        int pct = (int)(done * 200L / count); // half-percent steps
                        if (pct != lastPct)
                        {
                            lastPct = pct;
                            Console.WriteLine("P " + done.ToString(CultureInfo.InvariantCulture)
                                + " " + count.ToString(CultureInfo.InvariantCulture));
                        }
                    }
                    // sectors reports the requested count, including sectors written as silence.
                    return Done(new Json().Bool("ok", true).Num("sectors", count)
                        .Num("suspect", reader.Suspect).Num("unreadable", reader.Unreadable)
                        .Bool("c2", reader.UsesC2), true);
                }
            }
        }

        private static void WriteWavHeader(Stream stream, long dataBytes)
        {
            // The writer is not disposed, because that would close the file stream that is still
            // in use; Flush pushes the header out instead.
            var w = new BinaryWriter(stream, Encoding.ASCII);
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size is the file length less 8: the 36 header bytes after this field plus
            // the data.
            w.Write((uint)(36 + dataBytes));
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write((short)1);                  // PCM
            w.Write((short)2);                  // stereo
            w.Write(44100);
            // For 16-bit stereo there are 4 bytes per frame, so the byte rate is 44100 * 4 =
            // 176400. One 2352-byte sector holds 588 frames.
            w.Write(44100 * 4);
            w.Write((short)4);
            w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write((uint)dataBytes);
            w.Flush();
        }

        // Lock first, then dismount so the shell stops holding the volume,
        // then eject; the lock is released when the handle closes either way.
        private static int Eject(string letter)
        {
            using (var h = Native.Open(letter, Native.GENERIC_READ))
            {
                if (h.IsInvalid)
                {
                    int err = Marshal.GetLastWin32Error();
                    return Fail(Native.CodeFor(err), err);
                }
                int n;
                // The shell holds the volume for a moment after a rip, so
                // the lock is tried a few times, spaced out.
                bool locked = false;
                // Ten tries 200 ms apart wait about two seconds at most.
                for (int attempt = 0; attempt < 10 && !locked; attempt++)
                {
                    locked = Native.Ioctl(h, Native.FSCTL_LOCK_VOLUME, null, null, out n);
                    if (locked) break;
                    int err = Marshal.GetLastWin32Error();
                    // With no disc there is nothing to lock, so further waiting would not help.
                    if (err == Native.ERROR_NOT_READY || err == Native.ERROR_NO_MEDIA_IN_DRIVE) break;
                    Thread.Sleep(200);
                }
                // The volume is dismounted only under the lock; without the lock the eject is
                // still attempted.
                if (locked) Native.Ioctl(h, Native.FSCTL_DISMOUNT_VOLUME, null, null, out n);
                // A one-byte zero request lifts any removal lock before the eject. Its result is
                // ignored.
                Native.Ioctl(h, Native.IOCTL_STORAGE_MEDIA_REMOVAL, new byte[] { 0 }, null, out n);
                if (!Native.Ioctl(h, Native.IOCTL_STORAGE_EJECT_MEDIA, null, null, out n))
                {
                    int err = Marshal.GetLastWin32Error();
                    return Fail(Native.CodeFor(err), err);
                }
                // locked tells the host whether the volume was dismounted before the eject.
                return Done(new Json().Bool("ok", true).Bool("locked", locked), true);
            }
        }

        // A DVD's CPST byte says whether it refuses its own commercial
        // sectors by design; the host decides what that means for a rip.
        private static int DvdCss(string letter)
        {
            using (var h = Native.Open(letter, Native.GENERIC_READ))
            {
                if (h.IsInvalid)
                {
                    int err = Marshal.GetLastWin32Error();
                    return Fail(Native.CodeFor(err), err);
                }
                // DVD structure format 1 (copyright descriptor); after the
                // 4-byte header the drive answers the CPST and the region.
                var input = new byte[24];
                // Offset 8 holds the structure format; the zeroed rest asks for offset 0, session
                // 0 and layer 0.
                input[8] = 1;
                // This is the 4-byte header, then the CPST byte at 4 and the region byte at 5.
                var data = new byte[8];
                int n;
                if (!Native.Ioctl(h, Native.IOCTL_DVD_READ_STRUCTURE, input, data, out n))
                {
                    int err = Marshal.GetLastWin32Error();
                    // An audio disc also fails here, so "not a DVD" is the
                    // answer unless the failure is a genuinely absent disc.
                    if (err == Native.ERROR_NOT_READY || err == Native.ERROR_NO_MEDIA_IN_DRIVE)
                        return Fail("no-disc", err);
                    return Done(new Json().Bool("ok", true).Bool("dvd", false), true);
                }
                int cpst = data[4];
                // The region byte is passed on as a number; the host interprets it.
                return Done(new Json().Bool("ok", true).Bool("dvd", true)
                    .Num("cpst", cpst).Bool("protected", cpst != 0)
                    .Num("region", data[5]), true);
            }
        }
    }
}
