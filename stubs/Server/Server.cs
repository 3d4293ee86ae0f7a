// Stand-in for the game operator's update and news server, so the launcher can be run and
// tested on this machine. It serves one folder on 127.0.0.1:
//   GET /manifest.php  the manifest, built at each request from the files under files/
//                      plus the keys of settings.json; NAME.gz is listed as NAME with "gz"
//   GET /files/PATH    a file's bytes, honouring "Range: bytes=N-"
//   GET /news.php      news.json as it stands
// Run: mono Server.exe FOLDER PORT
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace UpdateServer
{
    /// <summary>
    /// The constructor starts the listener and a background thread that takes each request and
    /// hands it to the thread pool, where Answer picks a reply by path and closes the response
    /// whatever happens; Main keeps the process alive by sleeping forever. Manifest reads and
    /// hashes every file on each request, unpacking each .gz in memory, so size and sha256 describe
    /// the unpacked bytes while gzsize gives the stored file's length.
    /// </summary>
    public class Server : IDisposable
    {
        readonly string _root;
        readonly HttpListener _listener = new HttpListener();

        public Server(string root, int port)
        {
            _root = Path.GetFullPath(root);
            _listener.Prefixes.Add("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            string root = args.Length > 0 ? args[0] : ".";
            int port = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 8080;
            new Server(root, port);
            Console.WriteLine("Serving {0} on http://127.0.0.1:{1}/ (Ctrl+C stops)", Path.GetFullPath(root), port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        void Listen()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = _listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(delegate { Answer(c); });
            }
        }

        void Answer(HttpListenerContext c)
        {
            try
            {
                string path = Uri.UnescapeDataString(c.Request.Url.AbsolutePath);
                if (path == "/manifest.php")
                    Send(c, Encoding.UTF8.GetBytes(Manifest()));
                else if (path == "/news.php" && File.Exists(Path.Combine(_root, "news.json")))
                    Send(c, File.ReadAllBytes(Path.Combine(_root, "news.json")));
                else if (path.StartsWith("/files/", StringComparison.Ordinal) && File.Exists(Path.Combine(_root, "files", path.Substring(7))))
                    SendFile(c, Path.Combine(_root, "files", path.Substring(7)));
                else
                    c.Response.StatusCode = 404;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
            finally
            {
                try { c.Response.Close(); } catch (Exception) { }
            }
        }

        static void Send(HttpListenerContext c, byte[] body)
        {
            c.Response.ContentType = "application/json; charset=utf-8";
            c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body, 0, body.Length);
        }

        static void SendFile(HttpListenerContext c, string file)
        {
            using (FileStream fs = File.OpenRead(file))
            {
                long from = 0;
                string range = c.Request.Headers["Range"];
                if (range != null && range.StartsWith("bytes=", StringComparison.Ordinal))
                {
                    from = long.Parse(range.Substring(6).Split('-')[0], CultureInfo.InvariantCulture);
                    c.Response.StatusCode = 206;
                    c.Response.AddHeader("Content-Range", string.Format(CultureInfo.InvariantCulture, "bytes {0}-{1}/{2}", from, fs.Length - 1, fs.Length));
                    fs.Position = from;
                }
                c.Response.ContentType = "application/octet-stream";
                c.Response.ContentLength64 = fs.Length - from;
                fs.CopyTo(c.Response.OutputStream);
            }
        }

        string Manifest()
        {
            var serializer = new JavaScriptSerializer();
            var manifest = new Dictionary<string, object>();
            manifest["version"] = 1;
            string settings = Path.Combine(_root, "settings.json");
            if (File.Exists(settings))
                foreach (var kv in serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(settings)))
                    manifest[kv.Key] = kv.Value;

            var files = new List<object>();
            string dir = Path.Combine(_root, "files");
            if (Directory.Exists(dir))
                foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    string rel = f.Substring(dir.Length + 1).Replace('\\', '/');
                    var entry = new Dictionary<string, object>();
                    if (rel.EndsWith(".gz", StringComparison.Ordinal))
                    {
                        var content = new MemoryStream();
                        using (var gz = new GZipStream(File.OpenRead(f), CompressionMode.Decompress))
                            gz.CopyTo(content);
                        entry["path"] = rel.Substring(0, rel.Length - 3);
                        entry["gz"] = true;
                        entry["gzsize"] = new FileInfo(f).Length;
                        entry["size"] = content.Length;
                        entry["sha256"] = Sha256(content.ToArray());
                    }
                    else
                    {
                        byte[] content = File.ReadAllBytes(f);
                        entry["path"] = rel;
                        entry["size"] = content.LongLength;
                        entry["sha256"] = Sha256(content);
                    }
                    files.Add(entry);
                }
            manifest["files"] = files;
            return serializer.Serialize(manifest);
        }

        static string Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
    }
}
