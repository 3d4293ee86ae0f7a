using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace OtcLauncher
{
    internal static class Unpack
    {
        /// <summary>
        /// Inflate .gz to dst while hashing the decompressed stream.
        /// GZipStream.Read is a streaming inflate (never materialises the whole
        /// file), so files far beyond 2 GB are safe.
        /// </summary>
        public static string GunzipAndHash(string gzPath, string dst)
        {
            using (SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider())
            using (FileStream src = new FileStream(gzPath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024))
            using (GZipStream gz = new GZipStream(src, CompressionMode.Decompress))
            using (FileStream dstS = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024))
            {
                byte[] buf = new byte[1024 * 1024];
                int n;
                while ((n = gz.Read(buf, 0, buf.Length)) > 0)
                {
                    dstS.Write(buf, 0, n);
                    // Hashes exactly the decompressed bytes written to dst, so the result
                    // describes the unpacked file, not the .gz.
                    sha.TransformBlock(buf, 0, n, null, 0);
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return Hash.Hex(sha.Hash);
            }
        }
    }

    /// <summary>
    /// Formatting of transfer sizes, speeds and durations using
    /// CultureInfo.InvariantCulture so the output does not depend on the user locale.
    /// </summary>
    internal static class Fmt
    {
        public static string Size(long b)
        {
            // Each unit starts at 1024 of the previous one: 1023 gives "1023 B", 1536 gives "1.5
            // KB".
            if (b < 1024) return b + " B";
            if (b < 1024L * 1024) return (b / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KB";
            if (b < 1024L * 1024 * 1024) return (b / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
            // From 1 GiB up, two decimals are shown: 1610612736 gives "1.50 GB".
            return (b / (1024.0 * 1024 * 1024)).ToString("0.00", CultureInfo.InvariantCulture) + " GB";
        }

        public static string Speed(double bytesPerSec)
        {
            if (bytesPerSec <= 0) return "";
            // The fraction is truncated before formatting. A zero or negative speed yields an
            // empty string so nothing is shown.
            return Size((long)bytesPerSec) + "/s";
        }

        public static string Duration(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds <= 0) return "-";
            if (seconds > 24 * 3600) return "-";
            // Seconds are rounded first, so 59.6 becomes "1 min 0 s". With hours present the
            // seconds are dropped: 3725 gives "1 h 2 min".
            int s = (int)Math.Round(seconds);
            if (s < 60) return s + " s";
            int h = s / 3600, m = (s % 3600) / 60, r = s % 60;
            if (h > 0) return h + " h " + m + " min";
            return m + " min " + r + " s";
        }
    }
}
