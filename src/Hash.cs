/*
 * Computes SHA-256 digests as lowercase hex, either of a file read in 1 MiB chunks or of a
 * string's UTF-8 bytes. Both paths get their hasher from Create and format the digest through Hex.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace OtcLauncher
{
    // SHA-256 helpers, preferring the CryptoServiceProvider implementation.
    internal static class Hash
    {
        /// <summary>
        /// If constructing the CryptoServiceProvider throws, the default SHA256.Create()
        /// implementation is used instead.
        /// </summary>
        private static SHA256 Create()
        {
            try { return new SHA256CryptoServiceProvider(); }
            catch { return SHA256.Create(); }
        }

        /// <summary>SHA-256 of a file, lowercase hex, streamed in 1 MiB blocks.</summary>
        public static string File(string path)
        {
            using (SHA256 sha = Create())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024))
            {
                byte[] buf = new byte[1024 * 1024];
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                    sha.TransformBlock(buf, 0, n, null, 0);
                // The empty final block completes the digest; sha.Hash can only be read after this
                // call.
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return Hex(sha.Hash);
            }
        }

        public static string Text(string s)
        {
            using (SHA256 sha = Create())
                return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(s)));
        }

        public static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            // Two lowercase digits per byte, e.g. byte 10 gives "0a", so a 32-byte digest becomes
            // 64 characters.
            foreach (byte x in b) sb.Append(x.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }
    }
}
