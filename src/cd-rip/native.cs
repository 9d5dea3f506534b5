using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LorriLor.CdRom
{
    // Every Win32 entry point the read backend uses, plus the failure
    // mapping that turns a Win32 error into one of the protocol's failure
    // codes. Errors are well-known Win32 values, mapped by value so this
    // needs no winapi enum.
    internal static class Native
    {
        /// <summary>
        /// Open passes these share flags, so the device is never opened exclusively by this helper.
        /// </summary>
        public const uint GENERIC_READ = 0x80000000;
        public const uint FILE_SHARE_READ = 0x1;
        public const uint FILE_SHARE_WRITE = 0x2;
        public const uint OPEN_EXISTING = 0x3;

        /// <summary>
        /// Device control codes go to DeviceIoControl as they stand; each caller must build the
        /// buffer layout its code expects.
        /// </summary>
        public const uint IOCTL_CDROM_READ_TOC = 0x24000;
        public const uint IOCTL_CDROM_RAW_READ = 0x2403E;
        public const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x2D1400;
        public const uint IOCTL_STORAGE_MEDIA_REMOVAL = 0x2D4804;
        public const uint IOCTL_STORAGE_EJECT_MEDIA = 0x2D4808;
        public const uint FSCTL_LOCK_VOLUME = 0x90018;
        public const uint FSCTL_DISMOUNT_VOLUME = 0x90020;
        public const uint IOCTL_DVD_READ_STRUCTURE = 0x335140;

        /// <summary>
        /// These are compared against Marshal.GetLastWin32Error results in CodeFor and IsGone.
        /// </summary>
        public const int ERROR_FILE_NOT_FOUND = 2;
        public const int ERROR_PATH_NOT_FOUND = 3;
        public const int ERROR_ACCESS_DENIED = 5;
        public const int ERROR_INVALID_HANDLE = 6;
        public const int ERROR_NOT_READY = 21;
        public const int ERROR_SHARING_VIOLATION = 32;
        public const int ERROR_MEDIA_CHANGED = 1110;
        public const int ERROR_NO_MEDIA_IN_DRIVE = 1112;
        public const int ERROR_DEVICE_NOT_CONNECTED = 1167;
        public const int ERROR_UNRECOGNIZED_MEDIA = 1785;

        /// <summary>
        /// SetLastError lets callers fetch the failure with Marshal.GetLastWin32Error, which must
        /// happen before any other P/Invoke call can overwrite it.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security,
            uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[] inBuffer, int inSize,
            byte[] outBuffer, int outSize, out int returned, IntPtr overlapped);

        // Reads go straight into an unmanaged buffer, so the raw sector data
        // needs no managed output array per transfer.
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[] inBuffer, int inSize,
            IntPtr outBuffer, int outSize, out int returned, IntPtr overlapped);

        // Share read+write but never delete, and never an exclusive open:
        // another program reading the same disc must not be locked out.
        public static SafeFileHandle Open(string letter, uint access)
        {
            // The \\.\E: form names the volume device rather than its file system root, which is
            // what the device control calls act on.
            return CreateFile(@"\\.\" + letter, access, FILE_SHARE_READ | FILE_SHARE_WRITE,
                IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
        }

        /// <summary>
        /// A null buffer is passed with size 0, so codes that take no input or no output all go
        /// through this one wrapper.
        /// </summary>
        public static bool Ioctl(SafeFileHandle h, uint code, byte[] input, byte[] output, out int returned)
        {
            return DeviceIoControl(h, code, input, input == null ? 0 : input.Length,
                output, output == null ? 0 : output.Length, out returned, IntPtr.Zero);
        }

        // The closed set of failure codes: no-drive no-disc in-use unreadable
        // io-error.
        public static string CodeFor(int err)
        {
            // Each error value appears in one branch only; any value not listed here,
            // ERROR_INVALID_HANDLE included, falls through to io-error.
            if (err == ERROR_NOT_READY || err == ERROR_NO_MEDIA_IN_DRIVE || err == ERROR_MEDIA_CHANGED)
                return "no-disc";
            if (err == ERROR_UNRECOGNIZED_MEDIA)
                return "unreadable";
            if (err == ERROR_FILE_NOT_FOUND || err == ERROR_PATH_NOT_FOUND || err == ERROR_DEVICE_NOT_CONNECTED)
                return "no-drive";
            if (err == ERROR_ACCESS_DENIED || err == ERROR_SHARING_VIOLATION)
                return "in-use";
            return "io-error";
        }

        // Errors that mean the disc or the drive went away, as opposed to a
        // sector that could not be read.
        public static bool IsGone(int err)
        {
            // ERROR_INVALID_HANDLE counts as gone here even though CodeFor reports it as io-error.
            // Access and sharing errors are not gone, so the read paths retry on them.
            return err == ERROR_NOT_READY || err == ERROR_NO_MEDIA_IN_DRIVE
                || err == ERROR_MEDIA_CHANGED || err == ERROR_DEVICE_NOT_CONNECTED
                || err == ERROR_INVALID_HANDLE;
        }
    }

    // The host protocol is JSON lines over stdout, and every reply this
    // helper builds is small and flat: objects of strings, numbers,
    // booleans, and pre-built arrays. A serializer dependency for that
    // shape alone is never worth it; this is the whole JSON surface.
    internal sealed class Json
    {
        /// <summary>
        /// The opening brace is written up front and the closing one only in ToString, so ToString
        /// can be called repeatedly without changing the builder.
        /// </summary>
        private readonly System.Text.StringBuilder sb = new System.Text.StringBuilder("{");
        private bool first = true;

        /// <summary>
        /// A comma goes before every key except the first. Keys are not checked, so a repeated key
        /// is written twice.
        /// </summary>
        private Json Key(string key)
        {
            if (!first) sb.Append(',');
            first = false;
            Quote(sb, key);
            sb.Append(':');
            return this;
        }

        public Json Str(string key, string value) { Key(key); Quote(sb, value); return this; }
        /// <summary>
        /// Invariant culture keeps the sign and digits plain ASCII whatever the host locale.
        /// </summary>
        public Json Num(string key, long value) { Key(key); sb.Append(value.ToString(System.Globalization.CultureInfo.InvariantCulture)); return this; }
        public Json Bool(string key, bool value) { Key(key); sb.Append(value ? "true" : "false"); return this; }
        /// <summary>
        /// The text is appended unescaped, so the caller must pass one complete JSON value, such as
        /// an array built from other Json objects.
        /// </summary>
        public Json Raw(string key, string raw) { Key(key); sb.Append(raw); return this; }

        public override string ToString() { return sb.ToString() + "}"; }

        public static void Quote(System.Text.StringBuilder sb, string value)
        {
            sb.Append('"');
            string s = value ?? "";
            foreach (char c in s)
            {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c >= ' ' && c <= '~') sb.Append(c);
                else sb.Append("\\u").Append(((int)c).ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
            }
            sb.Append('"');
        }
    }
}
