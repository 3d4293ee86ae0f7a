/*
 * Fetches text and files over HTTP with HttpWebRequest. The static constructor sets process-wide
 * ServicePointManager options before the first request, and NewRequest gives every request the
 * same agent, timeouts and cache policy. Download streams a response into a partial file, resuming
 * it with a Range request and reporting progress through a callback. EncodePath escapes relative
 * paths for use in URLs.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace OtcLauncher
{
    internal static class Http
    {
        static Http()
        {
            ServicePointManager.DefaultConnectionLimit = 16;
            ServicePointManager.Expect100Continue = false;
            // If the runtime rejects this protocol combination, the existing setting is kept.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch { }
        }

        /// <summary>
        /// The proxy is disabled, GetResponse waits up to 20 s, each stream read waits up to 60 s,
        /// and caching is bypassed so every call reaches the server.
        /// </summary>
        private static HttpWebRequest NewRequest(string url)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.UserAgent = "OTCv8Launcher/1.1";
            r.Proxy = null;
            r.Timeout = 20000;
            r.ReadWriteTimeout = 60000;
            r.KeepAlive = true;
            r.AllowAutoRedirect = true;
            r.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            return r;
        }

        public static string GetString(string url)
        {
            HttpWebRequest req = NewRequest(url);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return r.ReadToEnd();
        }

        public delegate void ProgressCb(long got, long total, double speed);

        /// <summary>
        /// Downloads url to part, resuming an existing partial file when possible.
        /// Progress is reported no more often than every 200ms.
        /// </summary>
        public static void Download(string url, string part, long expectedSize, ProgressCb progress)
        {
            // Resume a partial file unless it is already at least expectedSize,
            // in which case it is discarded and downloaded again.
            long offset = 0;
            if (File.Exists(part))
            {
                FileInfo existing = new FileInfo(part);
                if (expectedSize <= 0 || existing.Length < expectedSize)
                    offset = existing.Length;
                else
                    File.Delete(part);
            }

            HttpWebRequest req = NewRequest(url);
            // Requests the bytes from offset to the end; a server that honours this replies 206
            // PartialContent.
            if (offset > 0) req.AddRange(offset);

            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                bool partial = resp.StatusCode == HttpStatusCode.PartialContent;
                if (offset > 0 && !partial)
                {
                    // Server ignored Range. Truncate and recount from zero.
                    offset = 0;
                }
                // With offset 500 and a 206 reply whose Content-Length is 1500, total is 2000.
                // Without a positive Content-Length it falls back to expectedSize, which may be
                // zero or less when the size is unknown.
                long total = resp.ContentLength > 0
                    ? resp.ContentLength + (partial ? offset : 0)
                    : expectedSize;

                // Append keeps the resumed bytes; Create truncates, which is how the ignored-Range
                // case starts over from zero.
                using (Stream src = resp.GetResponseStream())
                using (FileStream dst = new FileStream(part, offset > 0 ? FileMode.Append : FileMode.Create,
                    FileAccess.Write, FileShare.None, 64 * 1024))
                {
                    byte[] buf = new byte[64 * 1024];
                    long got = offset;
                    System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                    long lastBytes = 0, lastMs = 0;
                    double speed = 0;
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        dst.Write(buf, 0, n);
                        got += n;
                        long ms = sw.ElapsedMilliseconds;
                        if (ms - lastMs >= 200)
                        {
                            // Speed covers only the bytes since the last report: 1,048,576 bytes
                            // over 250 ms gives 4,194,304 B/s. lastBytes is counted from offset,
                            // so resumed bytes never add to the speed.
                            speed = (got - offset - lastBytes) * 1000.0 / Math.Max(1, ms - lastMs);
                            lastBytes = got - offset;
                            lastMs = ms;
                            // Runs synchronously inside the read loop, so a slow callback delays
                            // the next read.
                            progress(got, total, speed);
                        }
                    }
                    // This last report runs even when no 200 ms interval elapsed; with no known
                    // total, got is passed as the total.
                    progress(got, total > 0 ? total : got, speed);
                    // Only enforce the size when a total is known.
                    if (total > 0 && got != total)
                        throw new IOException(string.Format("Incomplete file ({0} of {1} bytes)", got, total));
                }
            }
        }

        /// <summary>
        /// Escapes each segment of a relative path, keeping slashes as separators.
        /// </summary>
        public static string EncodePath(string relPath)
        {
            StringBuilder b = new StringBuilder();
            // Each segment is escaped on its own, so "maps/my map.otbm" becomes
            // "maps/my%20map.otbm". An empty first segment leaves the builder empty, so a leading
            // slash is not kept.
            foreach (string el in relPath.Split('/'))
            {
                if (b.Length > 0) b.Append('/');
                b.Append(Uri.EscapeDataString(el));
            }
            return b.ToString();
        }
    }
}
